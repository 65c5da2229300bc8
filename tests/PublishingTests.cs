/*
 * Checks OPCResultsPublisher.Instance.PublishTimeStep end to end against the sample model's
 * in-memory OPC server, by reading tag values back after each publish. Publishing through
 * Model.Application caches the project's active connection, visible through GetActiveConnectionID,
 * and records feature usage; publishing through Model.DataSet does neither.
 * HandleConnectionChanged clears that cache, so a changed server setting takes effect only on the
 * next read of the data source. Expected times are built from SampleModel.StartDateTime, with time
 * step 1 at 3600 seconds after it.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

using Syrofen.Calculations.Pressure.Domain;
using Syrofen.Domain;
using Syrofen.Framework.Application;
using Syrofen.SCADA.Domain.OPC;
using Syrofen.Support;
using Syrofen.Water.OPCResultsPublishing.Example;
using Xunit;

namespace Syrofen.Water.OPCResultsPublishing.Tests
{
    /// <summary>
    /// Publishing a time step through OPCResultsPublisher, and its connection cache.
    /// </summary>
    public class PublishingTests : HostTest
    {
        [Fact]
        public void PublishTimeStep_ThroughTheApplication_WritesEachConvertedResultAndCachesTheSource()
        {
            // Time step 1 reads 47.6482 for J-1.Pressure, while step 0 reads 49.7817 in the tests
            // that publish step 0.
            OPCResultsPublisher.Instance.PublishTimeStep(Model.Application, Model.ScenarioID, 1);

            Assert.Equal(47.6482, (double)TagValue("J-1.Pressure"), 4);
            Assert.Equal(15.0, (double)TagValue("P-1.Flow"), 9);
            Assert.Equal(false, TagValue("PMP-1.Status"));
            Assert.Equal(TimeText(3600), TagValue("Model.DateTime"));
            // The server has a J-1.Demand tag, but this publish leaves it unwritten.
            Assert.Null(TagValue("J-1.Demand"));
            Assert.Contains(FeatureTrackingGUIDs.ScadaPublishingOnTimeStepChange, Model.Application.LicensedFeatureSet.Marks);
            // The count of 4 matches the four tags written above.
            Assert.Contains("INFO: " + TextManager.Current["OPCPublisherSignalsPublished", new[] { "4", TimeText(3600) }], Log);
            // After a publish through the application, the cache holds the data source record's
            // ID; 0 means nothing is cached.
            Assert.Equal(Model.DataSourceID, OPCResultsPublisher.Instance.GetActiveConnectionID(Model.Project));
        }

        [Fact]
        public void PublishTimeStep_SteadyStateScenario_PublishesNothing()
        {
            // A steady-state scenario writes no tag and caches no connection.
            int steadyStateID = Model.AddScenario(EpaNetEngine_CalculationTypeEnum.SteadyState);

            OPCResultsPublisher.Instance.PublishTimeStep(Model.Application, steadyStateID, 0);

            Assert.All(Model.Server.Tags, tag => Assert.Null(tag.Value));
            Assert.Equal(0, OPCResultsPublisher.Instance.GetActiveConnectionID(Model.Project));
        }

        [Fact]
        public void PublishTimeStep_ThroughTheDataSet_PublishesWithNoCacheAndNoUsageMark()
        {
            OPCResultsPublisher.Instance.PublishTimeStep(Model.DataSet, Model.ScenarioID, 0);

            Assert.Equal(49.7817, (double)TagValue("J-1.Pressure"), 4);
            Assert.Equal(true, TagValue("PMP-1.Status"));
            Assert.Equal(TimeText(0), TagValue("Model.DateTime"));
            Assert.Empty(Model.Application.LicensedFeatureSet.Marks);
            Assert.Equal(0, OPCResultsPublisher.Instance.GetActiveConnectionID(Model.Project));
        }

        [Fact]
        public void HandleConnectionChanged_ForgetsTheCachedSource_SoTheNextPublishReadsItAgain()
        {
            OPCResultsPublisher.Instance.PublishTimeStep(Model.Application, Model.ScenarioID, 0);
            // The second server gets the same tag names and types, so a write to it would find
            // each tag.
            OPCServer secondServer = OPCServer.Start(Environment.MachineName, "Second.OPCServer");
            foreach (OPCTag tag in Model.Server.Tags)
            {
                secondServer.AddTag(tag.Name, tag.VarType);
            }
            ((Field)Model.DataSources.SupportElementField("SCADAConnectSimulator_Server")).SetValue(Model.DataSourceID, "Second.OPCServer");

            // The cached connection still points at the first server, so this publish ignores the
            // new server name.
            OPCResultsPublisher.Instance.PublishTimeStep(Model.Application, Model.ScenarioID, 1);
            Assert.Null(secondServer.Tag("J-1.Pressure").Value);

            OPCResultsPublisher.Instance.HandleConnectionChanged(Model.Project);
            Assert.Equal(0, OPCResultsPublisher.Instance.GetActiveConnectionID(Model.Project));

            // With the cache cleared, the data source is read again and the second server now gets
            // the value.
            OPCResultsPublisher.Instance.PublishTimeStep(Model.Application, Model.ScenarioID, 1);
            Assert.Equal(47.6482, (double)secondServer.Tag("J-1.Pressure").Value, 4);
        }

        [Fact]
        public void PublishTimeStep_TagMissingOnTheServer_WritesTheOtherTags()
        {
            // This server, under the sample server's name, has no P-1.Flow tag; the assertions
            // read this instance, and only three signals are counted.
            OPCServer server = OPCServer.Start(Environment.MachineName, SampleModel.ServerName);
            server.AddTag("J-1.Pressure", VarEnum.VT_R8);
            server.AddTag("PMP-1.Status", VarEnum.VT_BOOL);
            server.AddTag("Model.DateTime", VarEnum.VT_BSTR);

            OPCResultsPublisher.Instance.PublishTimeStep(Model.DataSet, Model.ScenarioID, 0);

            Assert.Equal(49.7817, (double)server.Tag("J-1.Pressure").Value, 4);
            Assert.Equal(true, server.Tag("PMP-1.Status").Value);
            Assert.Equal(TimeText(0), server.Tag("Model.DateTime").Value);
            Assert.Contains("INFO: " + TextManager.Current["OPCPublisherSignalsPublished", new[] { "3", TimeText(0) }], Log);
        }

        [Fact]
        public void PublishTimeStep_ServerNotRunning_LogsTheOpenConnectionError()
        {
            ((Field)Model.DataSources.SupportElementField("SCADAConnectSimulator_Server")).SetValue(Model.DataSourceID, "Stopped.OPCServer");

            OPCResultsPublisher.Instance.PublishTimeStep(Model.DataSet, Model.ScenarioID, 0);

            Assert.Contains("ERROR: " + TextManager.Current["OPCPublisherOpenConnectionError", new[] { "Stopped.OPCServer", Environment.MachineName }], Log);
            Assert.All(Model.Server.Tags, tag => Assert.Null(tag.Value));
        }

        [Theory]
        [InlineData(StandardDomainElementTypes.Pump, PublishedAttributeType.PumpStatus, VarEnum.VT_BOOL, "Is Open")]
        [InlineData(StandardDomainElementTypes.Junction, PublishedAttributeType.NodePressure, VarEnum.VT_R8, "Pressure")]
        public void PublishTimeStep_NoStoredResult_LogsItAsNotAvailable(StandardDomainElementTypes elementType, PublishedAttributeType attribute, VarEnum varType, string label)
        {
            // The added element has no stored results, so its record cannot publish while the
            // other records still do.
            int elementID = Model.AddElement(elementType, true);
            Model.AddPublishingRecord(true, elementID, attribute, "Element-2");
            Model.Server.AddTag("Element-2", varType);

            OPCResultsPublisher.Instance.PublishTimeStep(Model.DataSet, Model.ScenarioID, 0);

            Assert.Contains("ERROR: " + TextManager.Current["OPCPublisherResultNotAvailable", new[] { label, elementID.ToString() }], Log);
            Assert.Null(TagValue("Element-2"));
            Assert.Equal(49.7817, (double)TagValue("J-1.Pressure"), 4);
        }

        private object TagValue(string name)
        {
            return Model.Server.Tag(name).Value;
        }

        private static string TimeText(double seconds)
        {
            // Both the expected text and the culture come from this run, so the comparison does
            // not depend on the machine's locale.
            return SampleModel.StartDateTime.AddSeconds(seconds).ToString("g", CultureInfo.CurrentCulture);
        }
    }
}
