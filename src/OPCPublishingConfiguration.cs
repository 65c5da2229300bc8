using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Syrofen.Support.Support;
using Syrofen.Domain;
using Syrofen.SCADA.Domain;
using Syrofen.SCADA.Domain.OPC;
using Syrofen.Support.Units;
using Syrofen.Calculations.Pressure.Domain;
using Syrofen.Domain.ModelingObjects;

namespace Syrofen.Water.OPCResultsPublishing
{
    /// <summary>
    /// OPCPublishingConfiguration 
    /// 
    /// Handles reading the OPC publishing configuration from the target project
    /// </summary>
    public class OPCPublishingConfiguration
    {
        public OPCPublishingConfiguration(IDomainDataSet domainDataSet)
        {
            m_domainDataSet = domainDataSet;
        }

        /// <summary>
        /// Read the OPCDataSource for this project 
        /// </summary>
        /// <returns>OPC Data Source or null if no connection is present</returns>
        public OPCDataSource ReadOPCDataSource()
        {
            // Only asyncronous OPC data connections are supported for writing by OPC Publishing.
            ISupportElementManager dsSupportManager = DomainDataSet.SupportElementManager((int)StandardDomainSupportTypes.DataSource);
            
            // We should at most have one record, check this and log an error if we have more
            // since we will only be operating on one server connection
            Support.HmIDCollection theIDList = dsSupportManager.ElementIDs();

            if (theIDList.Count == 0)
            {
                return null;
            }
            if (theIDList.Count > 1)
            {
                // Rejects more than one data source instead of picking one, so publishing stops
                // until only one remains.
                EventLogger.Instance.LogEvent(Support.TextManager.Current["hwo_MoreThanOneOPCConnectionNotSupported"], true);
                return null;
            }

            string uncServerName = string.Empty;

            // Get the scada data source
            int dataSourceID = theIDList[0];

            // These casts assume the SCADAConnectSimulator fields exist with these value types.
            // Only the reads inside the try below are caught.
            string serverName = (string)dsSupportManager.SupportElementField("SCADAConnectSimulator_Server").GetValue(dataSourceID);
            IField serverTypeField = dsSupportManager.SupportElementField("SCADAConnectSimulator_UseLocalMachine");
            try
            {

                bool useLocalMachine = (bool)serverTypeField.GetValue(dataSourceID);

                // When the flag is false, uncServerName stays an empty string.
                if (useLocalMachine == true)
                {
                    // assume local machine because UseLocalMachine = true
                    uncServerName = (string)dsSupportManager.SupportElementField("SCADAConnectSimulator_ComputerName").GetValue(dataSourceID);
                }

                // Get the data source connection object
                return (OPCDataSource)OPCScadaFactory.NewOPCDataSourceWithAsyncWriting(uncServerName, serverName, dataSourceID);
            }
            catch
            {
                EventLogger.Instance.LogEvent(Support.TextManager.Current["hwo_IncorrectDatabaseSchemaCouldNotRead"], true);
                return null;
            }
        }

        /// <summary>
        /// Read the OPC publishing configuration.  Create a OPCPublishingItem for each valid record.  Any
        /// invalid records are filtered out and not returned in the list.
        /// </summary>
        /// <returns>
        /// List of currently valid OPCPublishingItems.  This means that underlying database information
        /// was still present at the time of request.  If the target element or OPC connection is deleted during
        /// the publishing event, the record could still throw an InvalidRecordIndexException and need to be trapped.
        /// </returns>
        public List<OPCPublishingItem> ReadPublishingConfiguration(OPCDataSource opcDataSource)
        {
            ISupportElementManager supportManager = DomainDataSet.SupportElementManager((int)StandardDomainSupportTypes.OPCDataSource);

            Support.HmIDCollection theIDList = supportManager.ElementIDs();

            var itemList = new List<OPCPublishingItem>(theIDList.Count);
            
            if (theIDList.Count == 0)
            {
                return itemList;
            }

            // Parse each record 
            for (int idIndex = 0; idIndex < theIDList.Count; idIndex++)
            {
                try
                {
                    int theID = theIDList[idIndex];

                    // Only records with the Enabled field set to true are published.
                    bool enabled = (bool)supportManager.SupportElementField("OPCPublishingResult_Enabled").GetValue(theID);
                    if (enabled == false)
                    {
                        continue;
                    }

                    // Get target element ID
                    Support.IField idField = supportManager.SupportElementField("OPCPublishingResult_TargetElementID");
                    int targetElementID = 0;
                    object recValue = idField.GetValue(theID);
                    if (recValue != null)
                    {
                        // A null target ID stays zero, which IsValid only accepts for the DateTime
                        // attribute.
                        targetElementID = (int)recValue;
                    }

                    // Target result attribute
                    Support.IField publishedAttributeTypeField = supportManager.SupportElementField("PublishedAttributeType");
                    PublishedAttributeType resultAttribute = (PublishedAttributeType)publishedAttributeTypeField.GetValue(theID);

                    // OPC tag to pubish the result to
                    string tagName = (string)supportManager.SupportElementField("OPCPublishingResult_Tag").GetValue(theID);

                    // Get publishing unit for this result field from the OPC data source
                    Unit fieldUnit = GetPublishingUnitFromOPCConnection((IEnumeratedField)publishedAttributeTypeField, resultAttribute, opcDataSource.ID);

                    // The same data source is passed to every item. Its ID also chooses which data
                    // source record the publishing units are read from.
                    var item = new OPCPublishingItem(DomainDataSet,
                                                     targetElementID,
                                                     opcDataSource,
                                                     tagName,
                                                     resultAttribute,
                                                     fieldUnit);

                    // Add if the item is valid - updates cached values for item
                    if (item.IsValid())
                    {
                        itemList.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure on one record, whether a bad cast, a deleted row or a
                    // NotImplementedException from validation, drops that record alone and is
                    // logged with its exception message.
                    EventLogger.Instance.LogEvent(ex.Message, true);
                }
            }

            return itemList;
        }
        
        /// <summary>
        /// If the XML notes element contains the OPC field data definition 
        /// return the target field name used to set the storage units for 
        /// the result value recieved from the Database
        /// </summary>
        /// <param name="xml">XML to parse</param>
        /// <returns>The name of the data source field that holds the publishing unit, or an empty string</returns>
        private static string GetOPCStorageUnitFieldName(string xml)
        {
            string unitFieldName = string.Empty;

            // Empty or missing notes carry no unit.
            if (string.IsNullOrEmpty(xml))
            {
                return unitFieldName;
            }

            XmlDocument notesDocument = new XmlDocument();
            // Setting a null resolver stops external entities in member notes from being fetched
            // while parsing.
            notesDocument.XmlResolver = null;
            notesDocument.LoadXml(xml);

            // Only the first child node is checked. Notes that start with a declaration or
            // comment, or are not an OPCFieldData element, give an empty name. Malformed notes
            // make LoadXml throw.
            XmlElement de = notesDocument.FirstChild as XmlElement;
            if (de != null && de.Name == "OPCFieldData" &&
                de.HasAttribute("StorageUnitFieldName"))
            {
                return de.Attributes["StorageUnitFieldName"].Value;
            }

            return unitFieldName;
        }

        /// <summary>
        /// Get the publishing unit for a published attribute type from 
        /// the OPC data source connection Storage unit information field 
        /// which is in the Published Attribute Type enumerated list.
        /// </summary>
        /// <param name="publishedAttributeTypeField">Field holding a PublishedAttributeType value</param>
        /// <param name="resultAttribute">Result attribute to return conversion for</param>
        /// <param name="opcScadaSourceID">Database ID for the target OPC source connection</param>
        /// <returns>The Unit conversion for the result</returns>
        private Unit GetPublishingUnitFromOPCConnection(IEnumeratedField publishedAttributeTypeField, PublishedAttributeType resultAttribute, int opcScadaSourceID)
        {
            IEnumeratedTypeMember[] members = publishedAttributeTypeField.FieldType.GetEnumeratedTypeMembers();

            // Falls back to the first member when no member has this value, so its notes then
            // choose the unit.
            IEnumeratedTypeMember foundMember = members[0];

            for (int idx = 0; idx < members.Length; idx++)
            {
                if (members[idx].EnumerationValue == (int)resultAttribute)
                {
                    foundMember = members[idx];
                    break;
                }
            }


            String storageUnitFieldname = GetOPCStorageUnitFieldName(foundMember.Notes);

            // An empty name means no unit. ReadResultValue then publishes the stored value without
            // converting it.
            if (string.IsNullOrEmpty(storageUnitFieldname))
            {
                // We'll need to handle the read without a conversion
                return Unit.None;
            }

            // The member notes name a field on the data source record that holds a unit index.
            // That index is then resolved to the publishing unit.
            Support.Units.UnitConversionManager.UnitIndex elementStoreUnits =
                (Support.Units.UnitConversionManager.UnitIndex)Convert.ToInt32(DomainDataSet.SupportElementManager((int)StandardDomainSupportTypes.DataSource).SupportElementField(storageUnitFieldname).GetValue(opcScadaSourceID));

            return UnitConversionManager.Current.UnitAt(elementStoreUnits);
        }


        private IDomainDataSet DomainDataSet { get { return m_domainDataSet; } }

        private IDomainDataSet m_domainDataSet;

        private OPCDataSource m_opcPublishingConnection;
    }
}
