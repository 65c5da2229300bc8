/*
 * Tests how OPCPublishingConfiguration reads the sample model's SCADA data source and publishing
 * records, and how OPCPublishingItem.IsValid rejects bad records. Each test starts from a new
 * SampleModel given by HostTest, changes one field or adds one record, and then checks both the
 * result and the event log that HostTest captures from the console. Expected messages are built
 * through TextManager, which returns the key itself when no string table holds it, so the
 * assertions hold whether or not the texts are loaded. The last test publishes a whole time step
 * to the model's OPC server.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

using Syrofen.Domain;
using Syrofen.SCADA.Domain.OPC;
using Syrofen.Support;
using Syrofen.Support.Support;
using Syrofen.Support.Units;
using Xunit;

namespace Syrofen.Water.OPCResultsPublishing.Tests
{
    /// <summary>
    /// Reading the data source and the publishing records, and checking each record.
    /// </summary>
    public class ConfigurationTests : HostTest
    {
        [Fact]
        public void ReadOPCDataSource_NoDataSource_GivesNull()
        {
            // A new, empty DomainDataSet has no data-source records at all.
            Assert.Null(new OPCPublishingConfiguration(new DomainDataSet()).ReadOPCDataSource());
        }

        [Fact]
        public void ReadOPCDataSource_TwoDataSources_GivesNullAndLogsAnError()
        {
            // The sample model already holds the data source Model.DataSourceID, so this second
            // record makes two, and neither is picked.
            Model.DataSources.AddElement(Model.DataSet.NewID(), ("SCADAConnectSimulator_Server", "Other.OPCServer"));

            Assert.Null(new OPCPublishingConfiguration(Model.DataSet).ReadOPCDataSource());
            // EventLogger writes "ERROR: " or "INFO: " before each message, so the expected line
            // carries the same prefix.
            Assert.Contains("ERROR: " + TextManager.Current["hwo_MoreThanOneOPCConnectionNotSupported"], Log);
        }

        /// <summary>
        /// A record whose UseLocalMachine value is null reads the same as one where the value was
        /// never stored, because Field.GetValue gives null in both cases.
        /// </summary>
        [Fact]
        public void ReadOPCDataSource_UnreadableSettings_GivesNullAndLogsAnError()
        {
            ((Field)Model.DataSources.SupportElementField("SCADAConnectSimulator_UseLocalMachine")).SetValue(Model.DataSourceID, null);

            Assert.Null(new OPCPublishingConfiguration(Model.DataSet).ReadOPCDataSource());
            Assert.Contains("ERROR: " + TextManager.Current["hwo_IncorrectDatabaseSchemaCouldNotRead"], Log);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ReadOPCDataSource_OneDataSource_GivesTheAsyncSourceForItsServer(bool useLocalMachine)
        {
            ((Field)Model.DataSources.SupportElementField("SCADAConnectSimulator_UseLocalMachine")).SetValue(Model.DataSourceID, useLocalMachine);

            OPCDataSource source = new OPCPublishingConfiguration(Model.DataSet).ReadOPCDataSource();

            Assert.Equal(Model.DataSourceID, source.ID);
            var connection = Assert.IsType<OPCAsyncDataConnection>(source.Connection);
            Assert.Equal("Sample.OPCServer", connection.OPCServerName);
            // With UseLocalMachine set, the connection targets this machine by name; otherwise its
            // host name is empty.
            Assert.Equal(useLocalMachine ? Environment.MachineName : string.Empty, connection.HostName);
        }

        [Fact]
        public void ReadPublishingConfiguration_GivesTheEnabledValidRecordsWithTheirPublishingUnits()
        {
            // An enabled DateTime record on a junction, which validation rejects with the "not
            // implemented" error checked below, so it is missing from the result.
            Model.AddPublishingRecord(true, Model.JunctionID, PublishedAttributeType.DateTime, "J-1.DateTime");
            var config = new OPCPublishingConfiguration(Model.DataSet);

            var items = config.ReadPublishingConfiguration(config.ReadOPCDataSource());

            // Records come back in the model's order, with the new junction DateTime record and
            // the pipe record that has no OPC tag both left out.
            Assert.Equal(new[] { "J-1.Pressure", "P-1.Flow", "PMP-1.Status", "Model.DateTime" }, items.Select(item => item.OPCTagName));
            Assert.Same(UnitConversionManager.Current.UnitAt(UnitConversionManager.UnitIndex.PoundsPerSquareInch), items[0].PublishingUnit);
            Assert.Same(UnitConversionManager.Current.UnitAt(UnitConversionManager.UnitIndex.LitersPerSecond), items[1].PublishingUnit);
            // Pump status has no unit, and Unit.None has size 1.0, so ConvertFrom leaves its value
            // unchanged.
            Assert.Same(Unit.None, items[2].PublishingUnit);
            // At time step 0 the junction pressure reads 49.7817 in the record's psi unit,
            // compared to four decimal places; PublishingTests expects the same value at step 0.
            Assert.Equal(49.7817, (double)items[0].ReadResultValue(Model.ScenarioID, 0), 4);
            Assert.Contains("ERROR: " + TextManager.Current["OPCPublisherMissingOpcTag", new[] { Model.PipeID.ToString() }], Log);
            Assert.Contains("ERROR: ValidateResultAttributeForElementType for Attribute Type DateTime not implemented", Log);
        }

        [Theory]
        [InlineData("")]
        [InlineData("<?xml version=\"1.0\"?><OPCFieldData/>")]
        [InlineData("<!-- no unit --><OPCFieldData/>")]
        public void ReadPublishingConfiguration_MemberNotesWithNoLeadingUnitElement_GiveTheRecordWithNoUnit(string notes)
        {
            // AddField replaces the model's PublishedAttributeType field, so PumpStatus becomes
            // its only member, with these notes.
            var attributeField = new EnumeratedField();
            attributeField.FieldType.AddMember((int)PublishedAttributeType.PumpStatus, notes);
            Model.PublishingRecords.AddField("PublishedAttributeType", attributeField);
            Model.AddPublishingRecord(true, Model.PumpID, PublishedAttributeType.PumpStatus, "PMP-1.Status");
            var config = new OPCPublishingConfiguration(Model.DataSet);

            var item = Assert.Single(config.ReadPublishingConfiguration(config.ReadOPCDataSource()));

            Assert.Equal("PMP-1.Status", item.OPCTagName);
            Assert.Same(Unit.None, item.PublishingUnit);
        }

        [Theory]
        [InlineData("missing", PublishedAttributeType.NodePressure, "OPCPublisherMissingTargetElement")]
        [InlineData("deleted", PublishedAttributeType.NodePressure, "OPCPublisherDeletedTargetElement")]
        [InlineData("inactive", PublishedAttributeType.NodePressure, "OPCPublisherInactiveTargetElement")]
        [InlineData("unsupported type", PublishedAttributeType.NodePressure, "OPCPublisherInvalidTargetElementType")]
        [InlineData("junction", PublishedAttributeType.None, "OPCPublisherMissingResultAttribute")]
        [InlineData("junction", PublishedAttributeType.PipeFlow, "OPCPublisherInvalidResultAttribute")]
        [InlineData("junction", PublishedAttributeType.NodeHGL, null)]
        public void IsValid_InvalidRecord_IsRejectedWithItsMessage(string target, PublishedAttributeType attribute, string messageKey)
        {
            // "missing" uses ID 0, "deleted" a fresh ID that has no element, "inactive" a junction
            // added as inactive, and "unsupported type" an element of type 99; every other case
            // uses the sample junction.
            int targetID = target == "missing" ? 0
                : target == "deleted" ? Model.DataSet.NewID()
                : target == "inactive" ? Model.AddElement(StandardDomainElementTypes.Junction, false)
                : target == "unsupported type" ? Model.AddElement((StandardDomainElementTypes)99, true)
                : Model.JunctionID;
            var config = new OPCPublishingConfiguration(Model.DataSet);
            var item = new OPCPublishingItem(Model.DataSet, targetID, config.ReadOPCDataSource(), "Tag", attribute, Unit.None);

            Assert.False(item.IsValid());
            // Only the invalid-attribute message takes the attribute name before the ID; the
            // others take just the ID.
            string[] args = attribute == PublishedAttributeType.PipeFlow ? new[] { attribute.ToString(), targetID.ToString() } : new[] { targetID.ToString() };
            // A NodeHGL record on a junction is invalid but logs nothing, so the log must be
            // empty; Trim removes the line break that WriteLine adds.
            Assert.Equal(messageKey == null ? string.Empty : "ERROR: " + TextManager.Current[messageKey, args], Log.Trim());
        }

        [Fact]
        public void IsValid_VariableSpeedPumpSpeed_IsValidAndPublishes()
        {
            int pumpID = Model.AddElement(StandardDomainElementTypes.VariableSpeedPump, true);
            // The speed results hold 0.9 and then 0.85, so time step 1 should publish the second
            // value.
            Model.AddResults("IdahoPumpResults", "IdahoPumpResults_ResultRelativeSpeed", new ResultField("Relative Speed"), pumpID, 0.9, 0.85);
            Model.AddPublishingRecord(true, pumpID, PublishedAttributeType.PumpSpeed, "VSP-1.Speed");
            // The tag must exist on the server before the publish, or the write has no target.
            Model.Server.AddTag("VSP-1.Speed", VarEnum.VT_R8);

            OPCResultsPublisher.Instance.PublishTimeStep(Model.DataSet, Model.ScenarioID, 1);

            Assert.Equal(0.85, Model.Server.Tag("VSP-1.Speed").Value);
        }
    }
}
