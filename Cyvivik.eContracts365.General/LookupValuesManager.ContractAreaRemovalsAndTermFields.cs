/*
 * Removes one document type or document template from a tenant's top-level business areas in Azure
 * Table storage, then carries that removal into the request types and contract types those
 * business areas name. It also inserts, merge-updates, reads and deletes term field rows, and
 * reads term sheet rows. Both removal methods filter the BusinessAreas table, rewrite the
 * semicolon-joined list on each matching row, and collect the request and contract type names of
 * every changed row so that those related rows can be edited afterwards. Term field and term sheet
 * rows use the account ID as partition key and an entity ID as row key, and update and delete
 * first read the stored row through GetTermFieldDetails. Failures are caught and logged through
 * the lazily created objErrorLog field rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.ReportManager;
using System.Runtime.Serialization.Json;

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        #region Methods

        /// <summary>
        /// Strips businessArea.DocumentTypes from every other top-level business area of the
        /// account that lists it, then from the related request and contract types. It also hands
        /// the general manager a message describing the change. Rows are merged one at a time as
        /// they are processed. An exception therefore stops the run part way, leaving the rows
        /// already merged in their new state, and the catch block logs the exception.
        /// </summary>
        private void RemoveDocumentTypeFromContractArea(string accountID, BusinessAreasEntity businessArea)
        {
            IEnumerable<BusinessAreasEntity> businessAreaEntities = null;
            try
            {
                List<string> AllRequestTypeCollection = new List<string>();
                List<string> AllContractTypeCollection = new List<string>();
                List<string> businessArea_Names = new List<string>();

                TableStorageHandler objTableStorage = new TableStorageHandler();
                CloudTable tblContractArea = objTableStorage.GetTableReference("BusinessAreas");
                tblContractArea.CreateIfNotExists();

                if (objTableStorage == null) objTableStorage = new TableStorageHandler();

                businessArea.PartitionKey = accountID;
                // The filter is RowKey not "0", partition equal to the account, and
                // ParentBusinessAreaID equal to "0". It then adds a "not equal" clause for each
                // name in businessArea.BusinessAreaName, so the areas named by the caller are
                // skipped. For example, "Sales;Legal" adds two clauses, excluding both areas.
                string query = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.NotEqual, "0");
                query = TableQuery.CombineFilters(query, TableOperators.And, TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                query = TableQuery.CombineFilters(query, TableOperators.And, TableQuery.GenerateFilterCondition("ParentBusinessAreaID", QueryComparisons.Equal, "0"));
                foreach (string strBusinessAreaName in businessArea.BusinessAreaName.Split(';'))
                {
                    query = TableQuery.CombineFilters(query, TableOperators.And, TableQuery.GenerateFilterCondition("BusinessAreaName", QueryComparisons.NotEqual, strBusinessAreaName));
                }
                var businessAreaQuery = new TableQuery<BusinessAreasEntity>().Where(query);
                // Results are sorted by name, so rows are merged and their names collected in
                // alphabetical order.
                businessAreaEntities = tblContractArea.ExecuteQuery(businessAreaQuery).OrderBy(loc => loc.BusinessAreaName);
                foreach (BusinessAreasEntity businessAreasEntity in businessAreaEntities)
                {
                    // This test is a case-insensitive substring check on the whole joined string.
                    // The Remove call below drops only the first list element that equals the
                    // value exactly. A null DocumentTypes on a row throws here and ends the run in
                    // the catch block.
                    if (businessAreasEntity.DocumentTypes.ToLower().Contains(businessArea.DocumentTypes.ToLower()))
                    {
                        // Splits on ";" with no trimming. For example, "NDA;MSA;SOW" with "MSA"
                        // removed becomes "NDA;SOW".
                        List<string> updatedDocumentTypes = businessAreasEntity.DocumentTypes.Split(';').ToList();
                        updatedDocumentTypes.Remove(businessArea.DocumentTypes);
                        businessAreasEntity.DocumentTypes = string.Join(";", updatedDocumentTypes.ToArray());
                        objTableStorage.Merge("BusinessAreas", businessAreasEntity, true);

                        // Collects this area's name for the ContractArea element of the message
                        // sent after the scan.
                        businessArea_Names.Add(businessAreasEntity.BusinessAreaName);

                        // Turns " ; " separators into ";", then drops empty entries and
                        // duplicates. For example, "Buy ; Sell;;Buy" becomes ["Buy","Sell"]. A
                        // null RequestType counts as empty and adds nothing.
                        string strrequestTypeString = (businessAreasEntity.RequestType ?? "").Replace(" ; ", ";");
                        string[] AllrequestTypeArray = strrequestTypeString.Split(';');
                        AllrequestTypeArray = AllrequestTypeArray.Where(str => !string.IsNullOrEmpty(str)).Distinct().ToArray();
                        foreach (string requestTypeString in AllrequestTypeArray)
                        {
                            AllRequestTypeCollection.Add(requestTypeString);
                        }
                        // The same normalisation is applied to ContractType. Names collected from
                        // different areas can repeat here; they are made distinct after the scan.
                        string strcontractTypeString = (businessAreasEntity.ContractType ?? "").Replace(" ; ", ";");
                        string[] AllcontractTypeArray = strcontractTypeString.Split(';');
                        AllcontractTypeArray = AllcontractTypeArray.Where(cstr => !string.IsNullOrEmpty(cstr)).Distinct().ToArray();
                        foreach (string contractTypeString in AllcontractTypeArray)
                        {
                            AllContractTypeCollection.Add(contractTypeString);
                        }
                    }
                }
                // The message is built only when at least one business area was changed.
                // ContractArea holds the distinct changed names joined with ";", OldDocumentType
                // holds the removed type, and NewDocumentType is "0". The XML is assembled by
                // plain string concatenation.
                if (businessArea_Names.Count() > 0)
                {
                    businessArea_Names = businessArea_Names.Distinct().ToArray().ToList();
                    if (businessArea_Names.Count() > 0)
                    {
                        string biz_area_names = string.Join(";", businessArea_Names.ToArray());
                        General objGeneralManager = new General();
                        String strMessage = "";
                        strMessage += "<Message>";
                        strMessage += "<TenantID>" + accountID + "</TenantID>";
                        strMessage += "<NewDocumentType>0</NewDocumentType>";
                        strMessage += "<OldDocumentType>" + businessArea.DocumentTypes + "</OldDocumentType>";
                        strMessage += "<ContractArea>" + biz_area_names + "</ContractArea>";
                        strMessage += "<RelationalData>DocumentType</RelationalData>";
                        strMessage += "<Operation>UpdateConReqDocument</Operation>";
                        strMessage += "</Message>";
                        objGeneralManager.AddMessage(strMessage);
                    }
                }
                // Request types are reloaded from storage only when some changed area named at
                // least one. Only rows whose RequestType is in the collected set are edited.
                if (AllRequestTypeCollection.Count() > 0)
                {
                    AllRequestTypeCollection = AllRequestTypeCollection.Distinct().ToArray().ToList();
                    if (AllRequestTypeCollection.Count() > 0)
                    {
                        IEnumerable<RequestTypesEntity> lstRequestTypes = null;
                        RequestManager.RequestManager objRequestManager = new RequestManager.RequestManager();
                        // Reads every RequestTypes row of the account through the shared
                        // objUtilityManager field. The filtering below is done in memory on the
                        // returned list.
                        lstRequestTypes = objUtilityManager.GetEntitiesByAccountID<RequestTypesEntity>(accountID, "RequestTypes");
                        var lstNewUpdatedRequestTypes = lstRequestTypes.Where(i => AllRequestTypeCollection.Contains(i.RequestType)).ToArray();
                        foreach (RequestTypesEntity requestTypesEntity in lstNewUpdatedRequestTypes)
                        {
                            // Before the merge, the Metadata string is copied into MetadataInBytes
                            // as UTF-8 and Metadata is blanked. A null Metadata becomes an empty
                            // byte array.
                            requestTypesEntity.MetadataInBytes =
                                    System.Text.Encoding.UTF8.GetBytes(Convert.ToString(requestTypesEntity.Metadata != null ? requestTypesEntity.Metadata : ""));
                            requestTypesEntity.Metadata = "";
                            // Here " ; " is normalised before splitting, unlike the business area
                            // list above. A null DocumentType throws and is handled by the catch
                            // block.
                            List<string> updatedDocumentTypes = requestTypesEntity.DocumentType.Replace(" ; ", ";").Split(';').ToList();
                            updatedDocumentTypes.Remove(businessArea.DocumentTypes);
                            requestTypesEntity.DocumentType = string.Join(";", updatedDocumentTypes.ToArray());
                            objTableStorage.Merge("RequestTypes", requestTypesEntity, true);
                        }
                    }
                }
                // Contract types are handled the same way, using the list returned by
                // GetContractTypesAll for the account and matching on ContractType.
                if (AllContractTypeCollection.Count() > 0)
                {
                    AllContractTypeCollection = AllContractTypeCollection.Distinct().ToArray().ToList();
                    if (AllContractTypeCollection.Count() > 0)
                    {
                        IEnumerable<ContractTypesEntity> lstLocalContractTypes = null;
                        lstLocalContractTypes = GetContractTypesAll(accountID);
                        var lstSelectedLocalContractTypes = lstLocalContractTypes.Where(i => AllContractTypeCollection.Contains(i.ContractType)).ToArray();
                        foreach (ContractTypesEntity contractTypesEntity in lstSelectedLocalContractTypes)
                        {
                            contractTypesEntity.MetadataInBytes =
                                    System.Text.Encoding.UTF8.GetBytes(Convert.ToString(contractTypesEntity.Metadata != null ? contractTypesEntity.Metadata : ""));
                            contractTypesEntity.Metadata = "";
                            List<string> updatedDocumentTypes = contractTypesEntity.DocumentType.Replace(" ; ", ";").Split(';').ToList();
                            updatedDocumentTypes.Remove(businessArea.DocumentTypes);
                            contractTypesEntity.DocumentType = string.Join(";", updatedDocumentTypes.ToArray());
                            objTableStorage.Merge("ContractTypes", contractTypesEntity, true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The caller's businessArea, with its PartitionKey already set to the account, is
                // serialised to XML. It is passed as context to a Low priority TenantSetUp log
                // entry.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter stringwriter = new StringWriter();
                var serializer = new XmlSerializer(businessArea.GetType());
                serializer.Serialize(stringwriter, businessArea);
                objErrorLog.LogError(e, "RequestManager : RemoveDocumentTypeFromContractArea", accountID, LogPriority.Low.ToString(), ModuleType.TenantSetUp.ToString(), LogType.Utilities.ToString(), stringwriter.ToString());
            }

        }
        /// <summary>
        /// Works like RemoveDocumentTypeFromContractArea, but acts on DocumentTemplates and on the
        /// DocumentTemplate fields of request and contract types. It sends no message afterwards.
        /// </summary>
        private void RemoveDocumetTemplateFromContractArea(string accountID, BusinessAreasEntity businessArea)
        {
            IEnumerable<BusinessAreasEntity> businessAreaEntities = null;
            try
            {
                List<string> AllRequestTypeCollection = new List<string>();
                List<string> AllContractTypeCollection = new List<string>();
                TableStorageHandler objTableStorage = new TableStorageHandler();
                CloudTable tblContractArea = objTableStorage.GetTableReference("BusinessAreas");
                tblContractArea.CreateIfNotExists();

                if (objTableStorage == null) objTableStorage = new TableStorageHandler();

                businessArea.PartitionKey = accountID;
                string query = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.NotEqual, "0");
                query = TableQuery.CombineFilters(query, TableOperators.And, TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                query = TableQuery.CombineFilters(query, TableOperators.And, TableQuery.GenerateFilterCondition("ParentBusinessAreaID", QueryComparisons.Equal, "0"));
                foreach (string strBusinessAreaName in businessArea.BusinessAreaName.Split(';'))
                {
                    query = TableQuery.CombineFilters(query, TableOperators.And, TableQuery.GenerateFilterCondition("BusinessAreaName", QueryComparisons.NotEqual, strBusinessAreaName));
                }
                var businessAreaQuery = new TableQuery<BusinessAreasEntity>().Where(query);
                businessAreaEntities = tblContractArea.ExecuteQuery(businessAreaQuery).OrderBy(loc => loc.BusinessAreaName);
                foreach (BusinessAreasEntity businessAreasEntity in businessAreaEntities)
                {
                    // A null DocumentTemplates on a business area is skipped instead of throwing.
                    // A null businessArea.DocumentTemplates still throws on ToLower and ends the
                    // run in the catch block.
                    if (businessAreasEntity.DocumentTemplates != null && businessAreasEntity.DocumentTemplates.ToLower().Contains(businessArea.DocumentTemplates.ToLower()))
                    {
                        // The template list is split on ";" without trimming. An entry is dropped
                        // only when it equals businessArea.DocumentTemplates exactly; for example,
                        // "T1;T2" with "T2" removed becomes "T1".
                        List<string> updatedDocumentTypes = businessAreasEntity.DocumentTemplates.Split(';').ToList();
                        updatedDocumentTypes.Remove(businessArea.DocumentTemplates);
                        businessAreasEntity.DocumentTemplates = string.Join(";", updatedDocumentTypes.ToArray());
                        objTableStorage.Merge("BusinessAreas", businessAreasEntity, true);

                        // The pattern " ; " contains no regex metacharacters, so Regex.Replace
                        // here gives the same result as a plain string replace.
                        string strrequestTypeString = Regex.Replace(businessAreasEntity.RequestType ?? "", @" ; ", ";");
                        string[] AllrequestTypeArray = strrequestTypeString.Split(';');
                        AllrequestTypeArray = AllrequestTypeArray.Where(str => !string.IsNullOrEmpty(str)).Distinct().ToArray();
                        foreach (string requestTypeString in AllrequestTypeArray)
                        {
                            AllRequestTypeCollection.Add(requestTypeString);
                        }
                        string strcontractTypeString = Regex.Replace(businessAreasEntity.ContractType ?? "", @" ; ", ";");
                        string[] AllcontractTypeArray = strcontractTypeString.Split(';');
                        AllcontractTypeArray = AllcontractTypeArray.Where(cstr => !string.IsNullOrEmpty(cstr)).Distinct().ToArray();
                        foreach (string contractTypeString in AllcontractTypeArray)
                        {
                            AllContractTypeCollection.Add(contractTypeString);
                        }
                    }
                }
                // Each matching request type gets its Metadata moved into MetadataInBytes and the
                // removed template taken out of its DocumentTemplate list. The row is then merged
                // back.
                if (AllRequestTypeCollection.Count() > 0)
                {
                    AllRequestTypeCollection = AllRequestTypeCollection.Distinct().ToArray().ToList();
                    if (AllRequestTypeCollection.Count() > 0)
                    {
                        IEnumerable<RequestTypesEntity> lstRequestTypes = null;
                        RequestManager.RequestManager objRequestManager = new RequestManager.RequestManager();
                        lstRequestTypes = objUtilityManager.GetEntitiesByAccountID<RequestTypesEntity>(accountID, "RequestTypes");
                        var lstNewUpdatedRequestTypes = lstRequestTypes.Where(i => AllRequestTypeCollection.Contains(i.RequestType)).ToArray();
                        foreach (RequestTypesEntity requestTypesEntity in lstNewUpdatedRequestTypes)
                        {
                            requestTypesEntity.MetadataInBytes =
                                    System.Text.Encoding.UTF8.GetBytes(Convert.ToString(requestTypesEntity.Metadata != null ? requestTypesEntity.Metadata : ""));
                            requestTypesEntity.Metadata = "";
                            // A null DocumentTemplate on a request type throws. Rows of that table
                            // already merged keep their change, and the rest are not processed.
                            List<string> updatedDocumentTypes = Regex.Replace(requestTypesEntity.DocumentTemplate, @" ; ", ";").Split(';').ToList();
                            updatedDocumentTypes.Remove(businessArea.DocumentTemplates);
                            requestTypesEntity.DocumentTemplate = string.Join(";", updatedDocumentTypes.ToArray());
                            objTableStorage.Merge("RequestTypes", requestTypesEntity, true);
                        }
                    }
                }
                // Contract types from GetContractTypesAll whose name appears in the collected set
                // are edited in the same way and merged into ContractTypes.
                if (AllContractTypeCollection.Count() > 0)
                {
                    AllContractTypeCollection = AllContractTypeCollection.Distinct().ToArray().ToList();
                    if (AllContractTypeCollection.Count() > 0)
                    {
                        IEnumerable<ContractTypesEntity> lstLocalContractTypes = null;
                        lstLocalContractTypes = GetContractTypesAll(accountID);
                        var lstSelectedLocalContractTypes = lstLocalContractTypes.Where(i => AllContractTypeCollection.Contains(i.ContractType)).ToArray();
                        foreach (ContractTypesEntity contractTypesEntity in lstSelectedLocalContractTypes)
                        {
                            contractTypesEntity.MetadataInBytes =
                                    System.Text.Encoding.UTF8.GetBytes(Convert.ToString(contractTypesEntity.Metadata != null ? contractTypesEntity.Metadata : ""));
                            contractTypesEntity.Metadata = "";
                            List<string> updatedDocumentTypes = Regex.Replace(contractTypesEntity.DocumentTemplate, @" ; ", ";").Split(';').ToList();
                            updatedDocumentTypes.Remove(businessArea.DocumentTemplates);
                            contractTypesEntity.DocumentTemplate = string.Join(";", updatedDocumentTypes.ToArray());
                            objTableStorage.Merge("ContractTypes", contractTypesEntity, true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The caller's businessArea is serialised to XML as context for a Low priority
                // TenantSetUp log entry.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter stringwriter = new StringWriter();
                var serializer = new XmlSerializer(businessArea.GetType());
                serializer.Serialize(stringwriter, businessArea);
                objErrorLog.LogError(e, "RequestManager : RemoveDocumetTemplateFromContractArea", accountID, LogPriority.Low.ToString(), ModuleType.TenantSetUp.ToString(), LogType.Utilities.ToString(), stringwriter.ToString());
            }

        }
        /// <summary>
        /// Inserts a new term field under the account partition with a freshly generated row key.
        /// It returns true after InsertItem returns, and false after any exception, which is logged
        /// with the serialised entity. The caller's entity is changed in place, so it holds the new
        /// keys and timestamps afterwards.
        /// </summary>
        public bool AddTermField(string accountID, TermFieldsEntity termFieldsEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                termFieldsEntity.PartitionKey = accountID;
                termFieldsEntity.RowKey = objTableStorage.GenerateRowKey();
                // Created and Modified come from two separate DateTime.UtcNow reads, so they can
                // differ by a tick or so.
                termFieldsEntity.Created = DateTime.UtcNow;
                termFieldsEntity.Modified = DateTime.UtcNow;
                objTableStorage.InsertItem("TermFields", termFieldsEntity, true);
                return true;
            }
            catch (Exception e)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter stringwriter = new StringWriter();
                var serializer = new XmlSerializer(termFieldsEntity.GetType());
                serializer.Serialize(stringwriter, termFieldsEntity);
                objErrorLog.LogError(e, "LookupValuesManager : AddTermField", accountID, LogPriority.Medium.ToString(), ModuleType.UserManagement.ToString(), LogType.Utilities.ToString(), stringwriter.ToString());
                return false;
            }
        }
        /// <summary>
        /// Merges the caller's entity over the stored term field identified by accountID and
        /// entityID. Created and CreatedBy are preserved from the stored row, Modified is set to
        /// now, and ModifiedBy is blanked.
        /// </summary>
        public void UpdateTermField(string accountID, string entityID, TermFieldsEntity termFieldsEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                termFieldsEntity.PartitionKey = accountID;
                termFieldsEntity.RowKey = entityID;
                // In Azure Table storage, the wildcard ETag makes the merge unconditional. It is
                // applied whatever changes were made to the row since it was read.
                termFieldsEntity.ETag = "*";
                // If no stored row matches, this returns null. The next line then throws, so
                // nothing is merged and the exception is logged with the serialised entity and
                // entityID.
                TermFieldsEntity tempTermFieldsEntity = GetTermFieldDetails(accountID, entityID);
                termFieldsEntity.Created = tempTermFieldsEntity.Created;
                termFieldsEntity.CreatedBy = tempTermFieldsEntity.CreatedBy;
                termFieldsEntity.Modified = DateTime.UtcNow;
                termFieldsEntity.ModifiedBy = "";
                objTableStorage.Merge("TermFields", termFieldsEntity, true);
            }
            catch (Exception e)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter stringwriter = new StringWriter();
                var serializer = new XmlSerializer(termFieldsEntity.GetType());
                serializer.Serialize(stringwriter, termFieldsEntity);
                objErrorLog.LogError(e, "LookupValuesManager : UpdateTermField", accountID, LogPriority.Medium.ToString(), ModuleType.UserManagement.ToString(), LogType.Utilities.ToString(), entityID,
                                                                                            stringwriter.ToString());
            }
        }
        /// <summary>
        /// Point lookup on the TermFields table by partition key and row key. It returns the
        /// matching entity, or null when none exists or when an error was logged.
        /// </summary>
        public TermFieldsEntity GetTermFieldDetails(string accountID, string entityID)
        {
            TermFieldsEntity termFieldsEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable EntityTable = objTableStorage.GetTableReference("TermFields");
                // The table is created on first use, so a lookup against a store without the table
                // yields null instead of a missing-table error.
                EntityTable.CreateIfNotExists();
                var EntityQuery = new TableQuery<TermFieldsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                                                                     TableOperators.And,
                                                                     TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, entityID)));
                IEnumerable<TermFieldsEntity> entities = EntityTable.ExecuteQuery(EntityQuery);
                // Count() enumerates the lazy query result. FirstOrDefault then takes the single
                // row, which a partition plus row key filter can match at most once.
                if (entities.Count() > 0)
                    termFieldsEntity = entities.FirstOrDefault();
            }
            catch (Exception e)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(e, "LookupValuesManager : GetTermFieldDetails", accountID, LogPriority.Low.ToString(), ModuleType.UserManagement.ToString(), LogType.Utilities.ToString(), entityID);
            }
            return termFieldsEntity;
        }
        /// <summary>
        /// Reads the stored row first, so Delete receives the entity as stored, with its keys and
        /// ETag. Any exception is logged with a Low priority and the entityID.
        /// </summary>
        public void DeleteTermField(string accountID, string entityID)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                TermFieldsEntity termFieldsEntity = GetTermFieldDetails(accountID, entityID);
                objTableStorage.Delete("TermFields", termFieldsEntity, true);
            }
            catch (Exception e)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(e, "LookupValuesManager : DeleteTermField", accountID, LogPriority.Low.ToString(), ModuleType.UserManagement.ToString(), LogType.Utilities.ToString(), entityID);
            }
        }
        /// <summary>
        /// Same point lookup as GetTermFieldDetails, but on the TermSheets table. It returns null
        /// when no row matches or when an exception is caught and logged.
        /// </summary>
        public TermSheetEntity GetTermSheetDetails(string accountID, string entityID)
        {
            TermSheetEntity termSheetEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable EntityTable = objTableStorage.GetTableReference("TermSheets");
                // The TermSheets table is created if absent before it is queried.
                EntityTable.CreateIfNotExists();
                var EntityQuery = new TableQuery<TermSheetEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                                                                     TableOperators.And,
                                                                     TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, entityID)));
                IEnumerable<TermSheetEntity> entities = EntityTable.ExecuteQuery(EntityQuery);
                if (entities.Count() > 0)
                    termSheetEntity = entities.FirstOrDefault();
            }
            catch (Exception e)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(e, "LookupValuesManager : GetTermSheetDetails", accountID, LogPriority.Low.ToString(), ModuleType.UserManagement.ToString(), LogType.Utilities.ToString(), entityID);
            }
            return termSheetEntity;
        }
        #endregion
    }
}
