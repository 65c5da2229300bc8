using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;

using Syrofen.Framework.Application;
using Syrofen.Support.Support;
using Syrofen.SCADA.Domain;
using Syrofen.SCADA.Domain.OPC;
using Syrofen.Domain;
using Syrofen.Support.Units;
using Syrofen.Domain.ModelingObjects;
using Syrofen.Calculations.Pressure.Domain;

namespace Syrofen.Water.OPCResultsPublishing
{
    /// <summary>
    /// Represents a particular Hammer domain value (a result) that should be published to a particular 
    /// SCADA OPC Tag.
    /// </summary>
    public class OPCPublishingItem
    {
        /// <summary>
        /// Holds one configured mapping from a model element result to an OPC tag. Only the
        /// constructor arguments are stored here; the result field, storage unit, element type and
        /// signal variant type stay unset until IsValid succeeds, so IsValid must run before
        /// ReadResultValue or SignalVarType are used.
        /// </summary>
        public OPCPublishingItem(IDomainDataSet domainDataSet,
                                 int targetElementID,
                                 OPCDataSource opcSource,
                                 string opcTagName,
                                 PublishedAttributeType attributeType,
                                 Unit publishingUnit)
        {
            m_domainDataSet = domainDataSet;
            m_targetElementID = targetElementID;
            m_opcSource = opcSource;
            m_opcTagName = opcTagName;
            m_attributeType = attributeType;
            m_publishingUnit = publishingUnit;
        }

        /// <summary>
        /// Read the model result value being published by this item.
        /// </summary>
        /// <param name="scenarioID">Scearnio ID representing the result set</param>
        /// <param name="currentTimeStepIndex">Time step index into the result set</param>
        /// <returns>long, double, or string</returns>
        public object ReadResultValue(int scenarioID, int currentTimeStepIndex)
        {
            // ResultField is only set by a successful IsValid, so an item that was never
            // validated, or failed validation, always yields null here.
            if (ResultField != null)
            {
                // Read result value from the Hammer domain.
                object outValue = ResultField.GetValue(TargetElementID, scenarioID, currentTimeStepIndex);

                // Convert the result value if needed before publishing
                if (outValue != null && StorageUnit != Unit.None && StorageUnit != PublishingUnit && PublishingUnit != Unit.None)
                {
                    // Conversion only happens when both units are known and differ. The value is
                    // forced to double, so the boxed type handed to OPC changes from whatever the
                    // field returned to double.
                    outValue = PublishingUnit.ConvertFrom(Convert.ToDouble(outValue), StorageUnit);
                }
                // Any NaN here is left as it is; the publisher rejects NaN values before writing.
                return outValue;
            }
            return null;
        }

        /// <summary>
        /// Determine if this configuration item is valid.  Checks to make sure the database references are not deleted, the 
        /// data source is still enabled, etc.
        /// </summary>
        /// <returns>True if the item is valid.</returns>
        public bool IsValid()
        {
            // Checks run in dependency order: the element type ID is only read once the element is
            // known to exist, and the result field lookup needs both the element type and the
            // attribute. The first failing check logs its own message and returns false.
            bool valid = true;

            //
            // Validate OPC Tag Name - This must be set
            //
            string msg;
            // A missing tag does not return at once. The checks below still run, but valid stays
            // false, so the item is rejected whatever they find.
            if (string.IsNullOrEmpty(OPCTagName))
            {
                msg = Support.TextManager.Current["OPCPublisherMissingOpcTag", new string[] { TargetElementID.ToString() }];
                EventLogger.Instance.LogEvent(msg, true);
                valid = false;
            }
            else if (TargetElementID == 0 && m_attributeType == PublishedAttributeType.DateTime)
            {
                // Special case: The "0" ID and "DateTime" publishing attribute is used to support publishing the current date time.
                return true;
            }

            //
            // Validate TargetElementID - This must point to a valid element in 
            //                            the Hammer domain.
            //
            if( TargetElementID <= 0 )
            {
                // Zero and negative IDs both fail here; the only ID zero allowed through is the
                // DateTime case above.
                msg = Support.TextManager.Current["OPCPublisherMissingTargetElement"];
                EventLogger.Instance.LogEvent(msg, true);
                return false;
            }
            else if (DomainDataSet.Exists(TargetElementID) == false)
            {
                msg = Support.TextManager.Current["OPCPublisherDeletedTargetElement"];
                EventLogger.Instance.LogEvent(msg, true);
                return false;
            }
            
            // Cached here because the later element type checks and the result field lookup all
            // depend on it.
            m_targetElementTypeID = DomainDataSet.DomainElementTypeID(TargetElementID);
            // A field that is missing counts as inactive, so the item is rejected. If the field is
            // present, its value is cast straight to bool.
            if (!CheckIfTargetElementIsActive(TargetElementID, TargetElementTypeID))
            {
                msg = Support.TextManager.Current["OPCPublisherInactiveTargetElement", new string[] { TargetElementID.ToString() }];
                EventLogger.Instance.LogEvent(String.Format(msg, TargetElementID), true);
                return false;
            }

            //
            // Validate the domain type of the target element.  Currently only 
            // Junctions, Storage nodes, Pipelines, Pumps, and Valves support
            // result publishing to the SCADA system.
            //
            if (ValidateElementTypeForPublishing(TargetElementTypeID) == false)
            {
                msg = Support.TextManager.Current["OPCPublisherInvalidTargetElementType", new string[] { TargetElementID.ToString() }];
                EventLogger.Instance.LogEvent(String.Format(msg, TargetElementID), true);
                return false;
            }

            //
            // Validate the result attribute value
            //
            if (m_attributeType == PublishedAttributeType.None)
            {
                msg = Support.TextManager.Current["OPCPublisherMissingResultAttribute", new string[] { TargetElementID.ToString() }];
                EventLogger.Instance.LogEvent(String.Format(msg, TargetElementID), true);
                return false;
            }

            // Runs after the None check because the switch inside throws NotImplementedException
            // for any attribute it does not list. The configuration reader catches that exception
            // and logs it.
            if (ValidateResultAttributeForElementType(m_attributeType, TargetElementTypeID) == false)
            {
                msg = Support.TextManager.Current["OPCPublisherInvalidResultAttribute", 
                            new string[] { m_attributeType.ToString(), TargetElementID.ToString() }];
                EventLogger.Instance.LogEvent(String.Format(msg, TargetElementID), true);
                return false;
            }

            
            //
            // Verify the assigned OPCDataSource 
            //
            // NOTE: It would be ideal to verify that the data source is still
            //       valid (not deleted from the database after this object was
            //       created, but the UI doesn't make this practical to check.
            //
            if (OPCSource == null)
            {
                // No message is logged on this path, unlike the other rejections.
                return false;
            }
            
            //
            // Look up the result field reference for the result field name
            //
            string resultDataSetName;
            // This also sets m_signalVarType, which is VT_BOOL for status attributes and VT_R8
            // otherwise. WriteSignals later checks tag types against that value.
            string resultFieldName = GetResultFieldNameFromResultAttribute(m_attributeType, TargetElementTypeID, out resultDataSetName, out m_signalVarType);
            this.m_resultField = GetResultFieldForResultAttribute(resultFieldName, 
                                                                  resultDataSetName, 
                                                                  TargetElementTypeID);
            // This can be null when the engine has no field under the mapped data set and field
            // names. The item is then dropped without a message.
            if (ResultField == null)
            {
                return false;
            }

            //
            // Determine the StorageUnit from the result field, so the unit
            // conversion can be performed later.
            //
            m_storageUnit = GetStorageUnit(ResultField);

            return valid;
        }

        #region internal properties
        
        public int TargetElementID { get { return m_targetElementID; } }

        public OPCDataSource OPCSource { get { return m_opcSource; } }

        public string OPCTagName { get { return m_opcTagName; } }

        /// <summary>
        /// Null until IsValid reaches the result field lookup.
        /// </summary>
        public IResultTimeVariantField ResultField {  get { return m_resultField; } }

        /// <summary>
        /// Unit.None both before IsValid sets it and when the field is not unitized; in either case
        /// ReadResultValue skips conversion.
        /// </summary>
        public Unit StorageUnit { get { return m_storageUnit; } }

        public Unit PublishingUnit { get { return m_publishingUnit; } }

        /// <summary>
        /// Defaults to the enum's zero value until IsValid sets it.
        /// </summary>
        public VarEnum SignalVarType { get { return m_signalVarType; } }

        /// <summary>
        /// Returns true if the element is marked as active by the HMI topology plugin
        /// </summary>
        /// <param name="targetElementID">target element ID</param>
        /// <param name="targetElementType">target type ID</param>
        /// <returns>True if the element is marked as Active for this project</returns>
        private bool CheckIfTargetElementIsActive(int targetElementID, int targetElementType)
        {
            // The HMIActiveTopology field is looked up per element type, so the type name has to
            // match the one the field was registered under.
            string domainTypeName = StandardDomainElementTypeName.GetStandardDomainElementTypeName(targetElementType);
            IField isActiveField = DomainDataSet.FieldManager.DomainElementField("HMIActiveTopologyIsActive", "HMIActiveTopology", domainTypeName);
            return isActiveField != null && (bool)isActiveField.GetValue(targetElementID);
        }

        /// <summary>
        /// Get a reference to the result field manager and field for the target
        /// attribute type.
        /// </summary>
        /// <returns>The result field object.</returns>
        private IResultTimeVariantField GetResultFieldForResultAttribute(string resultFieldName, string resultDataSetName, int targetElementType)
        {
            IModelingElementManager domainManager = DomainDataSet.DomainElementManager(targetElementType);

            // Result fields are always looked up under the "EpaNetEngine" engine. The cast throws
            // if the returned field is not time variant.
            return (IResultTimeVariantField)domainManager.DomainDataSet.FieldManager.ResultField(
                resultFieldName,
                "EpaNetEngine",
                resultDataSetName);
        }

        /// <summary>
        /// Determine the storage unit of the result field, or Unit.None if the
        /// field is not unitized.
        /// </summary>
        /// <param name="resultField">The result field.</param>
        /// <returns>The storage unit of the result field.</returns>
        private static Unit GetStorageUnit(IResultTimeVariantField resultField)
        {
            Unit storageUnit = Unit.None;
            // Only unitized fields have a storage unit; other fields keep Unit.None, which turns
            // off conversion on read.
            if (resultField is IUnitizedField)
            {
                storageUnit = UnitConversionManager.Current.UnitAt(((IUnitizedField)resultField).StorageUnitIndex);
            }
            return storageUnit;
        }

        /// <summary>
        /// Determine the result data set name to use with the target 
        /// object.
        /// </summary>
        /// <param name="resultAttribute">Either pressure or flow, each pump or valve only supports one result</param>
        /// <param name="domainElementType">HammerElement type operated on.</param>
        /// <param name="varType">A Variant type for writing to the OPC Tag</param>
        /// <returns>The result field name.</returns>
        private static string GetResultFieldNameFromResultAttribute(PublishedAttributeType resultAttribute, int domainElementType, out string resultDataSetName, out VarEnum varType)
        {
            // Maps each attribute to a fixed pair of result data set and field. Attributes that
            // share a case, such as TankHGL and NodeHGL, read the same engine field, and the
            // element type decides which element's value comes back.
            string resultFieldName = String.Empty;
            resultDataSetName = String.Empty;
            // VT_R8 applies to every case except PumpStatus and ValveStatus.
            varType = VarEnum.VT_R8; // By default, most results are doubles

            // This ordering must match the values in the
            // enumerated type PublishedAttributeType.  As this switch statement
            // is intentionally kept like a ordered lookup table to make it
            // easy to verify and maintain.

            switch (resultAttribute)
            {
                case PublishedAttributeType.TankHGL:
                case PublishedAttributeType.NodeHGL:
                    resultDataSetName = "IdahoNodeResults";
                    resultFieldName = "IdahoNodeResults_NodeHgl";
                    break;          
                case PublishedAttributeType.NodePressure:
                    resultDataSetName = "IdahoPressureNodeResults";
                    resultFieldName = "IdahoPressureNodeResults_NodePressure";
                    break;
                case PublishedAttributeType.PipeFlow:
                    resultDataSetName = "IdahoPipeResults";
                    resultFieldName = "IdahoPipeResults_PipeDischarge";
                    break;
                case PublishedAttributeType.PipeVelocity:
                    resultDataSetName = "IdahoPipeResults";
                    resultFieldName = "IdahoPipeResults_PipeVelocity";
                    break;
                case PublishedAttributeType.PumpDischargePressure:
                    resultDataSetName = "IdahoPumpResults";
                    resultFieldName = "IdahoPumpResults_DischargePressure";
                    break;
                case PublishedAttributeType.PumpFlow:
                    resultDataSetName = "IdahoPumpResults";
                    resultFieldName = "IdahoPumpResults_ResultDischarge";
                    break;
                case PublishedAttributeType.PumpHead:
                    resultDataSetName = "IdahoPumpResults";
                    resultFieldName = "IdahoPumpResults_ResultPumpHead";
                    break;
                case PublishedAttributeType.PumpSpeed:
                    resultDataSetName = "IdahoPumpResults";
                    resultFieldName = "IdahoPumpResults_ResultRelativeSpeed";
                    break;
                case PublishedAttributeType.PumpStatus:
                case PublishedAttributeType.ValveStatus:
                    resultDataSetName = "IdahoClosableElementResults";
                    resultFieldName = "IdahoClosableElementResults_IsOpen";
                    // The engine's IsOpen result is published as a boolean tag for both pumps and
                    // valves.
                    varType = VarEnum.VT_BOOL;
                    break;
                case PublishedAttributeType.PressureSetting:
                    resultDataSetName = "IdahoPressureValveResults";
                    resultFieldName = "IdahoPressureValveResults_CalculatedPressureSetting";
                    break;
                case PublishedAttributeType.FlowSetting:
                    resultDataSetName = "IdahoFcvResults";
                    resultFieldName = "IdahoFcvResults_CalculatedFlowSetting";
                    break;
                case PublishedAttributeType.RelativeClosure:
                    resultDataSetName = "IdahoTcvResults";
                    resultFieldName = "IdahoTcvResults_CalculatedRelativeClosure";
                    break;
                case PublishedAttributeType.PumpSuctionPressure:
                    resultDataSetName = "IdahoPumpResults";
                    resultFieldName = "IdahoPumpResults_IntakePressure";
                    break;
                case PublishedAttributeType.TankInFlow:
                case PublishedAttributeType.ReservoirInFlow:
                    resultDataSetName = "IdahoStorageResults";
                    resultFieldName = "IdahoStorageResults_NetInflow";
                    break;
                case PublishedAttributeType.TankOutFlow:
                case PublishedAttributeType.ReservoirOutFlow:
                    resultDataSetName = "IdahoStorageResults";
                    resultFieldName = "IdahoStorageResults_Outflow";
                    break;
                case PublishedAttributeType.TankLevel:
                    resultDataSetName = "IdahoConventionalTankResults";
                    resultFieldName = "IdahoConventionalTankResults_CalculatedTankLevel";
                    break;
                case PublishedAttributeType.ValveFlow:
                    resultDataSetName = "IdahoValveResults";
                    resultFieldName = "IdahoValveResults_ValveDischarge";
                    break;
                case PublishedAttributeType.ValveFromPressure:
                    resultDataSetName = "IdahoValveResults";
                    resultFieldName = "IdahoValveResults_ValveFromPressure";
                    break;
                case PublishedAttributeType.ValveToPressure:
                    resultDataSetName = "IdahoValveResults";
                    resultFieldName = "IdahoValveResults_ValveToPressure";
                    break;
                case PublishedAttributeType.NodeDemand:
                    resultDataSetName = "IdahoDemandNodeResults";
                    resultFieldName = "IdahoDemandNodeResults_NodeDemand";
                    break;
                case PublishedAttributeType.NodeAge:
                case PublishedAttributeType.TankAge:
                    resultDataSetName = "IdahoWaterQualityResults";
                    resultFieldName = "IdahoWaterQualityResults_CalculatedAge";
                    break;
                case PublishedAttributeType.NodeConcentration:
                case PublishedAttributeType.TankConcentration:
                    resultDataSetName = "IdahoWaterQualityResults";
                    resultFieldName = "IdahoWaterQualityResults_CalculatedConcentration";
                    break;
                case PublishedAttributeType.NodeTrace:
                case PublishedAttributeType.TankTrace:
                    resultDataSetName = "IdahoWaterQualityResults";
                    resultFieldName = "IdahoWaterQualityResults_CalculatedTrace";
                    break;
                default:
                    // Attributes not listed here, including None, throw. IsValid guards against
                    // None before calling this method.
                    throw new NotImplementedException(String.Format("GetResultFieldNameFromResultAttribute for Attribute Type {0} not implemented",resultAttribute.ToString()));
            }

            return resultFieldName;
        }

        /// <summary>
        /// Determine if the result attribute is valid for the target element type.
        /// For example, a 'None' type is not valid.
        /// </summary>
        /// <param name="resultAttribute">A published result attribute.</param>
        /// <returns>True if the result attribute is valid for the target element.</returns>
        private bool ValidateResultAttributeForElementType(PublishedAttributeType resultAttribute, int domainElementTypeID)
        {
            // Each attribute is only allowed on certain element types. This list has to agree with
            // ValidateElementTypeForPublishing: a type that is missing there never gets this far.
            switch (resultAttribute)
            {
                case PublishedAttributeType.NodePressure:
                case PublishedAttributeType.NodeHGL:
                case PublishedAttributeType.NodeDemand:
                case PublishedAttributeType.NodeAge:
                case PublishedAttributeType.NodeConcentration:
                case PublishedAttributeType.NodeTrace:
                    if (domainElementTypeID == (int)StandardDomainElementTypes.Junction ||
                        domainElementTypeID == (int)StandardDomainElementTypes.PressureJunction)                        
                    {
                        return true;
                    }

                    break;
                case PublishedAttributeType.TankLevel:
                case PublishedAttributeType.TankHGL:
                case PublishedAttributeType.TankInFlow:
                case PublishedAttributeType.TankOutFlow:
                case PublishedAttributeType.TankAge:
                case PublishedAttributeType.TankConcentration:
                case PublishedAttributeType.TankTrace:
                    // Tank attributes are also accepted on CustomerMeter elements.
                    if (domainElementTypeID == (int)StandardDomainElementTypes.ConventionalTank ||
                        domainElementTypeID == (int)StandardDomainElementTypes.CustomerMeter )
                    {
                        return true;
                    }
                    break;
                case PublishedAttributeType.PipeFlow:
                case PublishedAttributeType.PipeVelocity:
                    if (domainElementTypeID == (int)StandardDomainElementTypes.Pipe)
                    {
                        return true;
                    }
                    break;
                case PublishedAttributeType.PumpSpeed:
                case PublishedAttributeType.PumpStatus:
                case PublishedAttributeType.PumpFlow:
                case PublishedAttributeType.PumpHead:
                case PublishedAttributeType.PumpSuctionPressure:
                case PublishedAttributeType.PumpDischargePressure:
                    if (domainElementTypeID == (int)StandardDomainElementTypes.Pump ||
                        domainElementTypeID == (int)StandardDomainElementTypes.VariableSpeedPump)
                    {
                        return true;
                    }
                    break;
                case PublishedAttributeType.ValveStatus:
                case PublishedAttributeType.ValveFlow:
                case PublishedAttributeType.ValveFromPressure:
                case PublishedAttributeType.ValveToPressure:
                    // GeneralPurposeValve only supports the generic valve attributes; it has no
                    // setting attribute of its own below.
                    switch (domainElementTypeID)
                    {
                        case (int)StandardDomainElementTypes.FlowControlValve:
                        case (int)StandardDomainElementTypes.GeneralPurposeValve:
                        case (int)StandardDomainElementTypes.PressureBreakerValve:
                        case (int)StandardDomainElementTypes.PressureReducingValve:
                        case (int)StandardDomainElementTypes.PressureSustainingValve:
                        case (int)StandardDomainElementTypes.ThrottleControlValve:
                            return true;
                    }
                    break;
                case PublishedAttributeType.PressureSetting:
                    if (domainElementTypeID == (int)StandardDomainElementTypes.PressureBreakerValve ||
                        domainElementTypeID == (int)StandardDomainElementTypes.PressureReducingValve ||
                        domainElementTypeID == (int)StandardDomainElementTypes.PressureSustainingValve )
                    {
                        return true;
                    }
                    break;
                case PublishedAttributeType.FlowSetting:
                    if (domainElementTypeID == (int)StandardDomainElementTypes.FlowControlValve)
                    {
                        return true;
                    }
                    break;
                case PublishedAttributeType.RelativeClosure:
                    if (domainElementTypeID == (int)StandardDomainElementTypes.ThrottleControlValve)
                    {
                        return true;
                    }
                    break;                 
                case PublishedAttributeType.ReservoirInFlow:        
                case PublishedAttributeType.ReservoirOutFlow:
                    if (domainElementTypeID == (int)StandardDomainElementTypes.Reservoir)
                    {
                        return true;
                    }
                    break;
                default:
                    // None reaches this throw only when it is not checked first; IsValid checks
                    // for None before calling this method.
                    throw new NotImplementedException(String.Format("ValidateResultAttributeForElementType for Attribute Type {0} not implemented", resultAttribute.ToString()));
            }

            return false;
        }

        /// <summary>
        /// Determine if the target element type results are supported for 
        /// publishing.
        /// </summary>
        /// <returns>True if the target element result are supported.</returns>
        private bool ValidateElementTypeForPublishing(int domainElementTypeID)
        {
            // The element types allowed to publish anything at all. A type missing here fails
            // IsValid with an invalid-element-type message.
            switch (domainElementTypeID)
            {
                case (int)StandardDomainElementTypes.Pump:
                case (int)StandardDomainElementTypes.VariableSpeedPump:
                case (int)StandardDomainElementTypes.FlowControlValve:
                case (int)StandardDomainElementTypes.GeneralPurposeValve:
                case (int)StandardDomainElementTypes.PressureBreakerValve:
                case (int)StandardDomainElementTypes.PressureReducingValve:
                case (int)StandardDomainElementTypes.PressureSustainingValve:
                case (int)StandardDomainElementTypes.ThrottleControlValve:
                case (int)StandardDomainElementTypes.Junction:
                case (int)StandardDomainElementTypes.PressureJunction:
                case (int)StandardDomainElementTypes.Reservoir:
                case (int)StandardDomainElementTypes.ConventionalTank:
                case (int)StandardDomainElementTypes.Pipe:
                case (int)StandardDomainElementTypes.CustomerMeter:
                    return true;
            }

            return false;
        }
        #endregion internal properties

        #region private data members

        private IDomainDataSet m_domainDataSet;
        private int m_targetElementID;
        private int m_targetElementTypeID;
        private PublishedAttributeType m_attributeType;
        private OPCDataSource m_opcSource;
        private string m_opcTagName;
        private IResultTimeVariantField m_resultField;
        private VarEnum m_signalVarType;
        private Unit m_storageUnit;
        private Unit m_publishingUnit;
        #endregion

        private IDomainDataSet DomainDataSet { get { return m_domainDataSet; } }
        private int TargetElementTypeID { get { return m_targetElementTypeID; } }
    }

    /// <summary>
    /// Class used to invoke publishing when the simulation results are available.
    /// </summary>
    public class OPCResultsPublisher
    {
        /// <summary>
        /// Private constructor to hide the public implicit constructor
        /// </summary>
        private OPCResultsPublisher() { }

        /// <summary>
        /// Removes any cached data source for the closed project
        /// </summary>
        /// <param name="domainProject">Project being closed</param>
        public void HandleProjectClosing(IDomainProject domainProject)
        {
            // Closes the cached connection before it is dropped from the cache, so a data source
            // created later does not leave the old one open.
            OPCDataSource dataSource = GetActiveDataSource(domainProject);

            if (dataSource == null)
            {
                return;
            }

            // Projects with no cached data source return early above, so nothing is closed or
            // removed for them.
            if (dataSource.Connection.IsOpen)
            {
                dataSource.Connection.Close();
            }

            OpcConnectionCache.Remove(domainProject);
        }

        /// <summary>
        /// Remove any cached OPC Data Source if the HMI connection is changed
        /// </summary>
        /// <param name="domainProject">project being updated</param>
        public void HandleConnectionChanged(IDomainProject domainProject)
        {
            // The cached source is dropped, so the next publish reads the changed connection
            // settings again from the project.
            HandleProjectClosing(domainProject);
        }

        /// <summary>
        /// Returns the active OPCDataSource ID for the current project 
        /// or zero if the project does not use OPC publishing for
        /// results.
        /// </summary>
        /// <param name="domainProject">project being accessed</param>
        /// <returns>ID of the active OPCDataSource for this project</returns>
        public int GetActiveConnectionID(IDomainProject domainProject)
        {
            OPCDataSource opcDataSource = GetActiveDataSource(domainProject);

            // Returns zero when nothing is cached for this project, even if the project does have
            // an OPC data source.
            return opcDataSource != null ?
                opcDataSource.ID : 0;
        }

        /// <summary>
        /// Called when a new timeStepIndex result is selected in the UI.  This
        /// helper method loads the project current OPC publishing configutation
        /// and publishes the selected time step results.  Publishing is only 
        /// invoked for extended period simulation.
        /// </summary>
        /// <param name="applicationModel">Current project application model</param>
        /// <param name="scenarioID">Scenario current being viewed</param>
        /// <param name="timeStepIndex">Current result being viewed</param>
        public void PublishTimeStep(IDomainApplicationModel applicationModel, int scenarioID, int timeStepIndex)
        {
            // The scenario ID passed in is read against the current project's data set, not any
            // other open project.
            IDomainProject currentProject = (IDomainProject)applicationModel.ProjectManager.CurrentProject;
            IDomainDataSet domainDataSet = currentProject.DomainDataSet;

            int calculationOptionsRecID = ((IScenario)domainDataSet.ScenarioManager.Element(scenarioID)).CalculationOptionsID("EpaNetEngine");
            // The cast assumes the CalculationType field holds an EpaNetEngine_CalculationTypeEnum
            // value.
            EpaNetEngine_CalculationTypeEnum calcType = (EpaNetEngine_CalculationTypeEnum)domainDataSet.ScenarioManager.CalculationOptionsManager("EpaNetEngine").CalculationOptionsField("CalculationType").GetValue(calculationOptionsRecID);

            // Extended period simulation only support OPC publishing at this time.
            if (calcType != EpaNetEngine_CalculationTypeEnum.EPS)
            {
                return;
            }

            // Two variables are used so the code can tell afterwards whether the shared
            // PublishTimeStep created a new source. Only a newly created one is added to the
            // cache.
            var cachedDataSource = GetActiveDataSource(currentProject);
            var scadaDataSource = cachedDataSource;
            
            PublishTimeStep(applicationModel, domainDataSet, ref scadaDataSource, scenarioID, timeStepIndex);

            // A source the worker read on its own is cached here, even when publishing stopped
            // later because there were no items or the connection would not open.
            if (cachedDataSource == null && scadaDataSource != null)
            {
                OpcConnectionCache.Add(currentProject, scadaDataSource);
            }
        }

        /// <summary>
        /// Called to publish a single time step of results.
        /// </summary>
        /// <param name="domainDataSet"></param>
        /// <param name="scenarioID"></param>
        /// <param name="timeStepIndex"></param>
        public void PublishTimeStep(IDomainDataSet domainDataSet, int scenarioID, int timeStepIndex)
        {
            // This overload repeats the EPS check from the one above, because it can be called
            // without an application model.
            int calculationOptionsRecID = ((IScenario)domainDataSet.ScenarioManager.Element(scenarioID)).CalculationOptionsID("EpaNetEngine");
            EpaNetEngine_CalculationTypeEnum calcType = (EpaNetEngine_CalculationTypeEnum)domainDataSet.ScenarioManager.CalculationOptionsManager("EpaNetEngine").CalculationOptionsField("CalculationType").GetValue(calculationOptionsRecID);

            // Extended period simulation only support OPC publishing at this time.
            if (calcType != EpaNetEngine_CalculationTypeEnum.EPS)
            {
                return;
            }

            // Nothing is cached on this path, so the data source and its connection are read again
            // on every call, and the connection is closed after it.
            OPCDataSource scadaDataSource = null;
            PublishTimeStep(null, domainDataSet, ref scadaDataSource, scenarioID, timeStepIndex);
            if (scadaDataSource != null && scadaDataSource.Connection.IsOpen)
            {
                scadaDataSource.Connection.Close();
            }
        }

        private void PublishTimeStep(IDomainApplicationModel applicationModel,
                                     IDomainDataSet domainDataSet, ref OPCDataSource opcDataSource,
                                     int scenarioID, int timeStepIndex)
        {
            // Load the OPC publishing configuration.
            OPCPublishingConfiguration config = new OPCPublishingConfiguration(domainDataSet);

            // A cached source is reused as it is; only when none is passed in is the configuration
            // read again.
            if (opcDataSource == null)
            {
                opcDataSource = config.ReadOPCDataSource();
                if (opcDataSource == null)
                {
                    // Error messages were already logged by the configuration reader method
                    return;
                }
            }

            // Cast taken before the item check, so it assumes every data source carries an
            // OPCDataSourceConnection.
            OPCDataSourceConnection connection = (OPCDataSourceConnection)opcDataSource.Connection;
            List<OPCPublishingItem> publishingItems = config.ReadPublishingConfiguration(opcDataSource);
            // Returning early here means the connection is never opened when there is nothing to
            // publish.
            if (publishingItems.Count == 0)
            {
                return;
            }

            // At this point we know SCADA Publishing is a valid configuration and we should track a feature
            // so after the extended runs, we can confirm to customers usage is occurring.
            if (applicationModel != null)
            {
                applicationModel.LicensedFeatureSet.FeatureTrackingMark(FeatureTrackingGUIDs.ScadaPublishingOnTimeStepChange);
            }

            // Open the OPC connection
            if (connection.IsOpen == false)
            {
                // A second IsOpen check follows because a failed Open is detected by the state
                // afterwards, not by an exception.
                connection.Open();
            }
            if (connection.IsOpen == false)
            {
                string msg = Support.TextManager.Current["OPCPublisherOpenConnectionError", new string[] { connection.OPCServerName, connection.HostName }];
                EventLogger.Instance.LogEvent(msg, true);
                return;
            }

            // Build up the set of tags that need to be published
            var outTagList = new List<string>(publishingItems.Count);
            // These three lists are parallel: index i in each refers to the same tag. Any removal
            // has to touch all three together.
            var outVarTypeList = new List<VarEnum>(publishingItems.Count);
            var outValueList = new List<object>(publishingItems.Count);

            // Add all the valid tags and values for this publishing request.  Sets that can't be resolved
            // have an error logged.
            foreach (OPCPublishingItem item in publishingItems)
            {
                string errorMsg;

                // Hard code the DateTime publishing to TargetElementID zero.
                if (item.TargetElementID != 0)
                {
                    // IsValid has already accepted every item here, so ResultField is set.
                    object outValue = item.ReadResultValue(scenarioID, timeStepIndex);
                    if (outValue != null && double.IsNaN(Convert.ToDouble(outValue)) == false)
                    {
                        outTagList.Add(item.OPCTagName);
                        outVarTypeList.Add(item.SignalVarType);
                        outValueList.Add(outValue);
                    }
                    else
                    {
                        // Null and NaN results are both logged as "not available" for that
                        // element, and the tag is skipped.
                        errorMsg = Support.TextManager.Current["OPCPublisherResultNotAvailable", 
                            new string[] { item.ResultField.Label, item.TargetElementID.ToString() }];
                        EventLogger.Instance.LogEvent(errorMsg, true);
                    }
                }
                else 
                {
                    // An item with ID zero only passes IsValid when it is the DateTime attribute,
                    // so this branch always publishes the simulated time as a string.
                    outTagList.Add(item.OPCTagName);
                    outVarTypeList.Add(VarEnum.VT_BSTR);
                    outValueList.Add(GetSimulationDateTime(domainDataSet,scenarioID,timeStepIndex));
                }
            }

            // Return if no valid tags are included.  This can happen if all the
            // targetElementID values are not valid.
            if (outTagList.Count == 0)
            {
                return;
            }

            // Write the signals to the OPC server
            WriteSignals(domainDataSet, opcDataSource, outTagList, outVarTypeList, outValueList, scenarioID, timeStepIndex);
        }

        private void WriteSignals(IDomainDataSet domainDataSet, OPCDataSource opcDataSource,
            List<string> signalNames, List<VarEnum> signalVarTypes, List<object> signalValues,
            int scenarioID, int timeStepIndex)
        {
            // Log the name/value pairs in the event log
            string outMsg;

            // Current date time for the publishing event
            string dtMsg = GetSimulationDateTime(domainDataSet, scenarioID, timeStepIndex);

            // Check if the signals already exist on the server
            int[] invalidSigArray;
            // Signals are only pre-checked when the async connection set up correctly. If that
            // setup failed, every tag goes straight to the write.
            if (((OPCAsyncDataConnection)opcDataSource.Connection).AsyncInitializeFailed == false 
                && opcDataSource.CheckSignals(signalNames.ToArray(),
                                              signalVarTypes.ToArray(),
                                              out invalidSigArray) == false)
            {
                // Remove the items that are not on the OPC server
                for (int i = invalidSigArray.Length - 1; i >= 0; i--)
                {
                    // The invalid indices come ascending, so walking backwards keeps the positions
                    // still to be removed stable.
                    signalNames.RemoveAt(invalidSigArray[i]);
                    signalVarTypes.RemoveAt(invalidSigArray[i]);
                    signalValues.RemoveAt(invalidSigArray[i]);
                }
            }

            // Check to make sure there are any valid signals after the 
            // invalid ones were removed.
            if (signalValues.Count == 0)
            {
                return;
            }

            // Only the overall success is checked. A failed write is logged once with the
            // simulated time and is not retried.
            if (opcDataSource.WriteSignalsAsync(signalNames.ToArray(), signalVarTypes.ToArray(), signalValues.ToArray()) == false)
            {             
                outMsg = Support.TextManager.Current["OPCPublisherWriteError", new string[] { dtMsg }];
                EventLogger.Instance.LogEvent(outMsg, true);
                return;
            }

            outMsg = Support.TextManager.Current["OPCPublisherSignalsPublished",
                new string[] { signalNames.Count.ToString(), dtMsg }];
            EventLogger.Instance.LogEvent(outMsg, false);
        }

        /// <summary>
        /// Returns the the cached OPCDataSource for the project or null if no datasource has been established
        /// </summary>
        /// <param name="domainProject">project being accessed - only used to make sure only one connection is active 
        /// at a time. Don't reference the data source, see comment below.</param>
        /// <returns></returns>
        private OPCDataSource GetActiveDataSource(IDomainProject domainProject)
        {
            // Entries only enter the cache through the public PublishTimeStep and only leave it
            // through HandleProjectClosing.
            if (OpcConnectionCache.ContainsKey(domainProject))
            {
                return OpcConnectionCache[domainProject];
            }

            // NOTE: We have determined that users of OPC publishing update the dataconnection while
            //       a project is open, so its never a good idea to cache the data connection, since 
            //       it might have been deleted.  Since the OPC servers have their host/name values
            //       updated and it might be multiple data source records, we don't have a good way
            //       to protect against that.

            return null;
        }

        /// <summary>
        /// Gets the DateTime of the simulation being published as a string
        /// </summary>
        /// <param name="domainDataSet">current domain dataset</param>
        /// <param name="scenarioID">The scenario</param>
        /// <param name="timeStepIndex">Result time step index</param>
        /// <returns>A string formatted with the current culture short date/short time information</returns>
        private string GetSimulationDateTime(IDomainDataSet domainDataSet, int scenarioID, int timeStepIndex)
        {
            // The time steps are offsets in seconds from the simulation start. For example, a
            // start of 06:00 plus 3600 seconds gives 07:00.
            double[] simTimes = ((WaterResultDataConnection)domainDataSet.NumericalEngine("EpaNetEngine").ResultDataConnection).TimeStepsInSeconds(scenarioID);
            DateTime currentTime = ActiveEngineLibrary.GetSimulationStartDateTime(domainDataSet, scenarioID);

            // With no time steps stored, the start time alone is returned. Otherwise timeStepIndex
            // must be inside the array, or this throws.
            if (simTimes.Length > 0)
            {
                currentTime = currentTime.AddSeconds(simTimes[timeStepIndex]);
            }

            // "g" is the culture's short date and short time, so the published string depends on
            // the current thread's culture.
            return currentTime.ToString("g", Thread.CurrentThread.CurrentCulture);
        }

        /// <summary>
        /// Map to quickly lookup the open OPC Connections per project
        /// </summary>
        IDictionary<IDomainProject, OPCDataSource> m_opcConnectionCache;

        /// <summary>
        /// This property contains active SCADA OPC Data Sources for each opened project.
        /// </summary>
        private IDictionary<IDomainProject,OPCDataSource> OpcConnectionCache
        {
            get
            {
                if( m_opcConnectionCache == null )
                {
                    // Created lazily and not thread safe; the singleton below is also created
                    // lazily without a lock.
                    m_opcConnectionCache = new Dictionary<IDomainProject, OPCDataSource>(5);
                }
                return m_opcConnectionCache;
            }
        }

        #region Singleton
        /// <summary>
        /// Static singleton instance
        /// </summary>
        private static OPCResultsPublisher m_instance;

        /// <summary>
        /// Static instance accessor
        /// </summary>
        public static OPCResultsPublisher Instance
        {
            get
            {
                if (m_instance == null)
                {
                    m_instance = new OPCResultsPublisher();
                }

                return m_instance;
            }
        }
        #endregion
    }
}
