// Stand-in for the modeling application's data set: its elements, support tables, fields,
// scenarios, calculation options and the hydraulic engine's results. In memory, with only what
// the component calls and what the host needs to fill it.
using System;
using System.Collections.Generic;

using Syrofen.Calculations.Pressure.Domain;
using Syrofen.Domain;
using Syrofen.Domain.ModelingObjects;
using Syrofen.Support;
using Syrofen.Support.Support;
using Syrofen.Support.Units;

namespace Syrofen.Domain
{
    public enum StandardDomainSupportTypes
    {
        DataSource,
        OPCDataSource
    }

    public enum StandardDomainElementTypes
    {
        Junction,
        PressureJunction,
        ConventionalTank,
        Reservoir,
        CustomerMeter,
        Pipe,
        Pump,
        VariableSpeedPump,
        FlowControlValve,
        GeneralPurposeValve,
        PressureBreakerValve,
        PressureReducingValve,
        PressureSustainingValve,
        ThrottleControlValve
    }

    /// <summary>
    /// Names the standard element types, as fields are registered under these names.
    /// </summary>
    public static class StandardDomainElementTypeName
    {
        public static string GetStandardDomainElementTypeName(int domainElementTypeID)
        {
            return ((StandardDomainElementTypes)domainElementTypeID).ToString();
        }
    }

    /// <summary>
    /// A model's data: its elements, support tables, fields, scenarios and engines.
    /// </summary>
    public interface IDomainDataSet
    {
        SupportElementManager SupportElementManager(int supportElementTypeID);

        bool Exists(int id);

        int DomainElementTypeID(int id);

        FieldManager FieldManager { get; }

        IModelingElementManager DomainElementManager(int domainElementTypeID);

        ScenarioManager ScenarioManager { get; }

        NumericalEngine NumericalEngine(string engineName);
    }

    /// <summary>
    /// An open project.
    /// </summary>
    public interface IDomainProject
    {
        IDomainDataSet DomainDataSet { get; }
    }

    /// <summary>
    /// A scenario, naming the calculation options record it uses with each engine.
    /// </summary>
    public interface IScenario
    {
        int CalculationOptionsID(string engineName);
    }

    /// <summary>
    /// A result field with a value per element, scenario and time step.
    /// </summary>
    public interface IResultTimeVariantField
    {
        object GetValue(int elementID, int scenarioID, int timeStepIndex);

        string Label { get; }
    }

    /// <summary>
    /// A field whose values are stored in one unit.
    /// </summary>
    public interface IUnitizedField
    {
        UnitConversionManager.UnitIndex StorageUnitIndex { get; }
    }

    /// <summary>
    /// In-memory data set. All IDs, of elements, support records, scenarios and calculation
    /// options, are given by NewID.
    /// </summary>
    public class DomainDataSet : IDomainDataSet, IModelingElementManager
    {
        public int NewID()
        {
            return ++m_lastID;
        }

        public int AddElement(StandardDomainElementTypes elementType)
        {
            int id = NewID();
            m_elementTypeIDs[id] = (int)elementType;
            return id;
        }

        public SupportElementManager SupportElementManager(int supportElementTypeID)
        {
            if (!m_supportElementManagers.ContainsKey(supportElementTypeID))
            {
                m_supportElementManagers[supportElementTypeID] = new SupportElementManager();
            }
            return m_supportElementManagers[supportElementTypeID];
        }

        public bool Exists(int id)
        {
            return m_elementTypeIDs.ContainsKey(id);
        }

        public int DomainElementTypeID(int id)
        {
            return m_elementTypeIDs[id];
        }

        /// <summary>
        /// All element types are held in this one data set, so it manages each of them.
        /// </summary>
        public IModelingElementManager DomainElementManager(int domainElementTypeID)
        {
            return this;
        }

        public NumericalEngine NumericalEngine(string engineName)
        {
            if (!m_engines.ContainsKey(engineName))
            {
                m_engines[engineName] = new NumericalEngine();
            }
            return m_engines[engineName];
        }

        public FieldManager FieldManager { get { return m_fieldManager; } }

        public ScenarioManager ScenarioManager { get { return m_scenarioManager; } }

        IDomainDataSet IModelingElementManager.DomainDataSet { get { return this; } }

        private int m_lastID;
        private Dictionary<int, int> m_elementTypeIDs = new Dictionary<int, int>();
        private Dictionary<int, SupportElementManager> m_supportElementManagers = new Dictionary<int, SupportElementManager>();
        private Dictionary<string, NumericalEngine> m_engines = new Dictionary<string, NumericalEngine>();
        private FieldManager m_fieldManager = new FieldManager();
        private ScenarioManager m_scenarioManager = new ScenarioManager();
    }

    /// <summary>
    /// In-memory project.
    /// </summary>
    public class DomainProject : IDomainProject
    {
        public DomainProject(IDomainDataSet domainDataSet)
        {
            m_domainDataSet = domainDataSet;
        }

        public IDomainDataSet DomainDataSet { get { return m_domainDataSet; } }

        private IDomainDataSet m_domainDataSet;
    }

    /// <summary>
    /// The data set's element fields, by field, data set and element type name, and its result
    /// fields, by field, engine and data set name.
    /// </summary>
    public class FieldManager
    {
        /// <summary>
        /// The element field, or null where none was defined.
        /// </summary>
        public IField DomainElementField(string fieldName, string dataSetName, string elementTypeName)
        {
            IField field;
            m_domainElementFields.TryGetValue((fieldName, dataSetName, elementTypeName), out field);
            return field;
        }

        /// <summary>
        /// The result field, or null where none was defined.
        /// </summary>
        public IResultTimeVariantField ResultField(string fieldName, string engineName, string dataSetName)
        {
            IResultTimeVariantField field;
            m_resultFields.TryGetValue((fieldName, engineName, dataSetName), out field);
            return field;
        }

        public void AddDomainElementField(string fieldName, string dataSetName, string elementTypeName, IField field)
        {
            m_domainElementFields[(fieldName, dataSetName, elementTypeName)] = field;
        }

        public void AddResultField(string fieldName, string engineName, string dataSetName, IResultTimeVariantField field)
        {
            m_resultFields[(fieldName, engineName, dataSetName)] = field;
        }

        private Dictionary<(string, string, string), IField> m_domainElementFields = new Dictionary<(string, string, string), IField>();
        private Dictionary<(string, string, string), IResultTimeVariantField> m_resultFields = new Dictionary<(string, string, string), IResultTimeVariantField>();
    }

    /// <summary>
    /// In-memory result field. A value that was not stored reads as null.
    /// </summary>
    public class ResultField : IResultTimeVariantField
    {
        public ResultField(string label)
        {
            m_label = label;
        }

        public object GetValue(int elementID, int scenarioID, int timeStepIndex)
        {
            object value;
            m_values.TryGetValue((elementID, scenarioID, timeStepIndex), out value);
            return value;
        }

        public void SetValue(int elementID, int scenarioID, int timeStepIndex, object value)
        {
            m_values[(elementID, scenarioID, timeStepIndex)] = value;
        }

        public string Label { get { return m_label; } }

        private string m_label;
        private Dictionary<(int, int, int), object> m_values = new Dictionary<(int, int, int), object>();
    }

    /// <summary>
    /// In-memory result field whose values are stored in one unit.
    /// </summary>
    public class UnitizedResultField : ResultField, IUnitizedField
    {
        public UnitizedResultField(string label, UnitConversionManager.UnitIndex storageUnitIndex)
            : base(label)
        {
            m_storageUnitIndex = storageUnitIndex;
        }

        public UnitConversionManager.UnitIndex StorageUnitIndex { get { return m_storageUnitIndex; } }

        private UnitConversionManager.UnitIndex m_storageUnitIndex;
    }

    /// <summary>
    /// The data set's scenarios and each engine's calculation options records.
    /// </summary>
    public class ScenarioManager
    {
        public object Element(int scenarioID)
        {
            return m_scenarios[scenarioID];
        }

        public CalculationOptionsManager CalculationOptionsManager(string engineName)
        {
            if (!m_calculationOptionsManagers.ContainsKey(engineName))
            {
                m_calculationOptionsManagers[engineName] = new CalculationOptionsManager();
            }
            return m_calculationOptionsManagers[engineName];
        }

        public void AddScenario(int scenarioID, Scenario scenario)
        {
            m_scenarios[scenarioID] = scenario;
        }

        private Dictionary<int, Scenario> m_scenarios = new Dictionary<int, Scenario>();
        private Dictionary<string, CalculationOptionsManager> m_calculationOptionsManagers = new Dictionary<string, CalculationOptionsManager>();
    }

    /// <summary>
    /// In-memory scenario.
    /// </summary>
    public class Scenario : IScenario
    {
        public int CalculationOptionsID(string engineName)
        {
            return m_calculationOptionsIDs[engineName];
        }

        public void SetCalculationOptionsID(string engineName, int calculationOptionsID)
        {
            m_calculationOptionsIDs[engineName] = calculationOptionsID;
        }

        private Dictionary<string, int> m_calculationOptionsIDs = new Dictionary<string, int>();
    }

    /// <summary>
    /// One engine's table of calculation options records.
    /// </summary>
    public class CalculationOptionsManager : SupportElementManager
    {
        public IField CalculationOptionsField(string name)
        {
            return SupportElementField(name);
        }
    }

    /// <summary>
    /// A numerical engine, with the results of its last runs.
    /// </summary>
    public class NumericalEngine
    {
        public WaterResultDataConnection ResultDataConnection { get { return m_resultDataConnection; } }

        private WaterResultDataConnection m_resultDataConnection = new WaterResultDataConnection();
    }
}

namespace Syrofen.Domain.ModelingObjects
{
    /// <summary>
    /// Manages the elements of one type in a data set.
    /// </summary>
    public interface IModelingElementManager
    {
        IDomainDataSet DomainDataSet { get; }
    }
}

namespace Syrofen.Calculations.Pressure.Domain
{
    public enum EpaNetEngine_CalculationTypeEnum
    {
        SteadyState,
        EPS
    }

    /// <summary>
    /// The hydraulic engine's results: the times of each scenario's result time steps.
    /// </summary>
    public class WaterResultDataConnection
    {
        /// <summary>
        /// The time steps as seconds from the simulation start; empty where the scenario has no results.
        /// </summary>
        public double[] TimeStepsInSeconds(int scenarioID)
        {
            double[] timeSteps;
            return m_timeStepsInSeconds.TryGetValue(scenarioID, out timeSteps) ? timeSteps : new double[0];
        }

        public void SetTimeStepsInSeconds(int scenarioID, double[] timeStepsInSeconds)
        {
            m_timeStepsInSeconds[scenarioID] = timeStepsInSeconds;
        }

        private Dictionary<int, double[]> m_timeStepsInSeconds = new Dictionary<int, double[]>();
    }

    /// <summary>
    /// Reads the hydraulic engine's settings of a scenario.
    /// </summary>
    public static class ActiveEngineLibrary
    {
        /// <summary>
        /// The StartDateTime option of the scenario's EpaNetEngine calculation options.
        /// </summary>
        public static DateTime GetSimulationStartDateTime(IDomainDataSet domainDataSet, int scenarioID)
        {
            int calculationOptionsID = ((IScenario)domainDataSet.ScenarioManager.Element(scenarioID)).CalculationOptionsID("EpaNetEngine");
            return (DateTime)domainDataSet.ScenarioManager.CalculationOptionsManager("EpaNetEngine").CalculationOptionsField("StartDateTime").GetValue(calculationOptionsID);
        }
    }
}
