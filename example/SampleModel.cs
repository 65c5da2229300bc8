/*
 * Builds a whole in-memory model: a project made current in an application object, one EPS
 * scenario with two time steps, and a junction, pipe and pump with results at each step. It also
 * adds one SCADA data source, a set of OPC publishing records and a running OPC server with tags.
 * The constructor must work in this order, because the results need the scenario ID and the
 * records need the element IDs. The public Add methods take every ID from the data set's one NewID
 * counter.
 */
using System;
using System.Resources;
using System.Runtime.InteropServices;

using Syrofen.Calculations.Pressure.Domain;
using Syrofen.Domain;
using Syrofen.Framework.Application;
using Syrofen.SCADA.Domain.OPC;
using Syrofen.Support;
using Syrofen.Support.Support;
using Syrofen.Support.Units;

namespace Syrofen.Water.OPCResultsPublishing.Example
{
    /// <summary>
    /// Does the modeling application's part on the stand-in: adds the component's string table,
    /// builds a junction, a pipe and a pump with the results of one EPS scenario, fills the SCADA
    /// publishing records and starts the OPC server they name.
    /// </summary>
    public class SampleModel
    {
        public const string ServerName = "Sample.OPCServer";

        public static readonly DateTime StartDateTime = new DateTime(2026, 6, 1, 6, 0, 0);

        public SampleModel()
        {
            // The table is static, so every construction adds the same ResourceManager again.
            TextManager.Current.AddStringTable(m_stringTable);
            m_project = new DomainProject(m_dataSet);
            // Makes the project reachable from the application object, which Program passes to
            // PublishTimeStep.
            m_application.ProjectManager.CurrentProject = m_project;

            // One EPS scenario with hourly results
            m_scenarioID = AddScenario(EpaNetEngine_CalculationTypeEnum.EPS);
            // Two steps, at 0 and 3600 seconds from the start, so time step indexes 0 and 1 fall
            // one hour apart.
            m_dataSet.NumericalEngine("EpaNetEngine").ResultDataConnection.SetTimeStepsInSeconds(m_scenarioID, new double[] { 0.0, 3600.0 });

            // NewID starts from 1. AddScenario took 1 for the options record and 2 for the
            // scenario, so the junction, pipe and pump get 3, 4 and 5.
            m_junctionID = AddElement(StandardDomainElementTypes.Junction, true);
            m_pipeID = AddElement(StandardDomainElementTypes.Pipe, true);
            m_pumpID = AddElement(StandardDomainElementTypes.Pump, true);
            // Each value's position is its time step index. Here the junction reads 35.0 at step 0
            // and 33.5 at step 1, stored in metres of water.
            AddResults("IdahoPressureNodeResults", "IdahoPressureNodeResults_NodePressure",
                new UnitizedResultField("Pressure", UnitConversionManager.UnitIndex.MetersH2O), m_junctionID, 35.0, 33.5);
            AddResults("IdahoPipeResults", "IdahoPipeResults_PipeDischarge",
                new UnitizedResultField("Flow", UnitConversionManager.UnitIndex.CubicMetersPerSecond), m_pipeID, 0.012, 0.015);
            // A plain ResultField with no storage unit, holding true at step 0 and false at step
            // 1.
            AddResults("IdahoClosableElementResults", "IdahoClosableElementResults_IsOpen",
                new ResultField("Is Open"), m_pumpID, true, false);

            // The one SCADA data source, publishing pressures in psi, flows in L/s and lengths in feet
            m_dataSourceID = m_dataSet.NewID();
            // The machine name and server name match the key that OPCServer.Start uses below, so a
            // connection opened from them finds that server.
            DataSources.AddElement(m_dataSourceID,
                ("SCADAConnectSimulator_Server", ServerName),
                ("SCADAConnectSimulator_UseLocalMachine", true),
                ("SCADAConnectSimulator_ComputerName", Environment.MachineName),
                ("SCADAConnectSimulator_PressureUnit", (int)UnitConversionManager.UnitIndex.PoundsPerSquareInch),
                ("SCADAConnectSimulator_FlowUnit", (int)UnitConversionManager.UnitIndex.LitersPerSecond),
                ("SCADAConnectSimulator_LengthUnit", (int)UnitConversionManager.UnitIndex.Feet));

            // Each attribute's member notes name the data source field that holds its publishing unit
            var attributeField = new EnumeratedField();
            foreach (PublishedAttributeType attribute in Enum.GetValues(typeof(PublishedAttributeType)))
            {
                string name = attribute.ToString();
                // The tests run in order and the first match wins. NodePressure and
                // PumpDischargePressure map to the pressure unit, PipeFlow and NodeDemand to flow,
                // and NodeHGL and TankLevel to length. PipeVelocity, PumpStatus and DateTime fall
                // through to an empty field name.
                string unitFieldName = name.Contains("Pressure") ? "SCADAConnectSimulator_PressureUnit"
                    : name.Contains("Flow") || name == "NodeDemand" ? "SCADAConnectSimulator_FlowUnit"
                    : name.Contains("HGL") || name == "TankLevel" ? "SCADAConnectSimulator_LengthUnit"
                    : string.Empty;
                attributeField.FieldType.AddMember((int)attribute, "<OPCFieldData StorageUnitFieldName=\"" + unitFieldName + "\"/>");
            }
            // Registered under the same name that AddPublishingRecord uses for each record's
            // attribute value.
            PublishingRecords.AddField("PublishedAttributeType", attributeField);

            AddPublishingRecord(true, m_junctionID, PublishedAttributeType.NodePressure, "J-1.Pressure");
            AddPublishingRecord(true, m_pipeID, PublishedAttributeType.PipeFlow, "P-1.Flow");
            AddPublishingRecord(true, m_pumpID, PublishedAttributeType.PumpStatus, "PMP-1.Status");
            // Target 0 is never an ID from NewID, so this record names no element.
            AddPublishingRecord(true, 0, PublishedAttributeType.DateTime, "Model.DateTime");
            // Disabled, though the server has a J-1.Demand tag.
            AddPublishingRecord(false, m_junctionID, PublishedAttributeType.NodeDemand, "J-1.Demand");
            // Enabled but with an empty tag name, and the server has no tag for it.
            AddPublishingRecord(true, m_pipeID, PublishedAttributeType.PipeVelocity, string.Empty);

            // Registered under (machine name, ServerName), replacing any server started before
            // under that key. A data source only finds a tag whose name and variant type both
            // match, so each tag's type must match its value.
            m_server = OPCServer.Start(Environment.MachineName, ServerName);
            m_server.AddTag("J-1.Pressure", VarEnum.VT_R8);
            m_server.AddTag("P-1.Flow", VarEnum.VT_R8);
            m_server.AddTag("PMP-1.Status", VarEnum.VT_BOOL);
            // The date-time goes out as a string (BSTR).
            m_server.AddTag("Model.DateTime", VarEnum.VT_BSTR);
            m_server.AddTag("J-1.Demand", VarEnum.VT_R8);
        }

        /// <summary>
        /// Adds a scenario of that calculation type, starting at StartDateTime.
        /// </summary>
        public int AddScenario(EpaNetEngine_CalculationTypeEnum calculationType)
        {
            int calculationOptionsID = m_dataSet.NewID();
            // Sets both the calculation type and the start time.
            // ActiveEngineLibrary.GetSimulationStartDateTime later reads StartDateTime through the
            // scenario's EpaNetEngine options ID.
            m_dataSet.ScenarioManager.CalculationOptionsManager("EpaNetEngine").AddElement(calculationOptionsID,
                ("CalculationType", calculationType),
                ("StartDateTime", StartDateTime));

            var scenario = new Scenario();
            scenario.SetCalculationOptionsID("EpaNetEngine", calculationOptionsID);
            // Each call uses two IDs, one for the options record and one for the scenario.
            int scenarioID = m_dataSet.NewID();
            m_dataSet.ScenarioManager.AddScenario(scenarioID, scenario);
            return scenarioID;
        }

        /// <summary>
        /// Adds an element, marked active or not in the HMI active topology.
        /// </summary>
        public int AddElement(StandardDomainElementTypes elementType, bool isActive)
        {
            int elementID = m_dataSet.AddElement(elementType);
            string elementTypeName = StandardDomainElementTypeName.GetStandardDomainElementTypeName((int)elementType);
            // One field is shared by all elements of a type. The first element of that type
            // creates it, and later ones reuse it and only set their own value.
            IField isActiveField = m_dataSet.FieldManager.DomainElementField("HMIActiveTopologyIsActive", "HMIActiveTopology", elementTypeName);
            if (isActiveField == null)
            {
                isActiveField = new Field();
                m_dataSet.FieldManager.AddDomainElementField("HMIActiveTopologyIsActive", "HMIActiveTopology", elementTypeName, isActiveField);
            }
            ((Field)isActiveField).SetValue(elementID, isActive);
            return elementID;
        }

        /// <summary>
        /// Adds an engine result field holding an element's results of the EPS scenario, one value
        /// per time step.
        /// </summary>
        public void AddResults(string resultDataSetName, string resultFieldName, ResultField field, int elementID, params object[] values)
        {
            // Values go in under m_scenarioID, so call this only after the constructor has set it.
            m_dataSet.FieldManager.AddResultField(resultFieldName, "EpaNetEngine", resultDataSetName, field);
            for (int timeStepIndex = 0; timeStepIndex < values.Length; timeStepIndex++)
            {
                field.SetValue(elementID, m_scenarioID, timeStepIndex, values[timeStepIndex]);
            }
        }

        /// <summary>
        /// Adds an OPC publishing record.
        /// </summary>
        public int AddPublishingRecord(bool enabled, int targetElementID, PublishedAttributeType attribute, string tagName)
        {
            int recordID = m_dataSet.NewID();
            // The attribute is stored as its int value, matching the member keys added to the
            // PublishedAttributeType field.
            PublishingRecords.AddElement(recordID,
                ("OPCPublishingResult_Enabled", enabled),
                ("OPCPublishingResult_TargetElementID", targetElementID),
                ("PublishedAttributeType", (int)attribute),
                ("OPCPublishingResult_Tag", tagName));
            return recordID;
        }

        public DomainDataSet DataSet { get { return m_dataSet; } }

        public DomainProject Project { get { return m_project; } }

        public DomainApplicationModel Application { get { return m_application; } }

        public OPCServer Server { get { return m_server; } }

        /// <summary>
        /// The data set makes this manager on the first request and returns the same one after, so
        /// every read sees the same records.
        /// </summary>
        public SupportElementManager DataSources { get { return m_dataSet.SupportElementManager((int)StandardDomainSupportTypes.DataSource); } }

        /// <summary>
        /// Publishing records are kept in the OPCDataSource support table.
        /// </summary>
        public SupportElementManager PublishingRecords { get { return m_dataSet.SupportElementManager((int)StandardDomainSupportTypes.OPCDataSource); } }

        public int ScenarioID { get { return m_scenarioID; } }

        public int JunctionID { get { return m_junctionID; } }

        public int PipeID { get { return m_pipeID; } }

        public int PumpID { get { return m_pumpID; } }

        public int DataSourceID { get { return m_dataSourceID; } }

        /// <summary>
        /// Loaded from the publisher's assembly, so the publisher's strings resolve in this
        /// program.
        /// </summary>
        private static ResourceManager m_stringTable = new ResourceManager("Syrofen.Water.OPCResultsPublishing.OPCResultsPublishingStrings", typeof(OPCResultsPublisher).Assembly);

        private DomainDataSet m_dataSet = new DomainDataSet();
        private DomainProject m_project;
        private DomainApplicationModel m_application = new DomainApplicationModel();
        private OPCServer m_server;
        private int m_scenarioID;
        private int m_junctionID;
        private int m_pipeID;
        private int m_pumpID;
        private int m_dataSourceID;
    }
}
