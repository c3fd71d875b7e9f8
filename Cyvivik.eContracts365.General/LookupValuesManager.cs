/*
 * Reads and writes per-account lookup data in Azure Table storage: feature rows in the Features
 * table and active contract types in the ContractTypes table, with the account ID as the
 * PartitionKey in the rows the code queries. Each method gets a table reference from the shared
 * storage handler, creates the table if needed, then runs one query or one operation. Any
 * exception is caught and logged through the shared error log, and the method returns null, false
 * or its default instead of throwing. Saving the feature with row key "11" through
 * UpdateFeatureEntity also adds or removes a "Project" lookup field on contract and request fields
 * and on every contract and request type. The storage handler and error log are re-created on
 * demand if they have been set to null.
 */
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        /// <summary>
        /// Helpers shared by every method. The methods check objTableStorage and objErrorLog for
        /// null before use and re-create them, so a method still works after either field has been
        /// set to null.
        /// </summary>
        TableStorageHandler objTableStorage = new TableStorageHandler();
        eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
        General objGeneral = new General();
        ContractManager.ContractManager objConMng = new ContractManager.ContractManager();
        UtilityManager.UtilityManager objUtilityManager = new UtilityManager.UtilityManager();

        /// <summary>
        /// Builds fresh instances of the storage handler, error log, General helper and utility
        /// manager, replacing the ones assigned in the field initializers.
        /// </summary>
        public LookupValuesManager()
        {
            objTableStorage = new TableStorageHandler();
            objErrorLog = new eContracts365ErrorLog();
            objGeneral = new General();
            objUtilityManager = new UtilityManager.UtilityManager();
        }

        /// <summary>
        /// Releases the storage handler and the General helper. The other helper fields are left as
        /// they are.
        /// </summary>
        public void Dispose()
        {
            LookupValuesManager lookupValMng = new LookupValuesManager();
            objTableStorage.Dispose();
            objGeneral.Dispose();
        }

        //GetAllFeatures used to fetch all Feature Entities
        public IEnumerable<FeaturesEntity> GetAllFeatures(string accountID)
        {
            // Stays null if the query throws, so callers must handle a null result as well as an
            // empty list.
            IEnumerable<FeaturesEntity> featuresEntitys = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("Features");
                // Called before every query, so reading a new account whose table does not exist
                // yet yields an empty result rather than a not-found error. Each call costs one
                // extra round trip to storage.
                table.CreateIfNotExists();
                // Filtering on PartitionKey alone returns every feature row for this account.
                TableQuery<FeaturesEntity> query = new TableQuery<FeaturesEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                // ToList runs the query once and buffers the rows in memory. The sort by
                // FeatureName uses the default string comparer.
                featuresEntitys = table.ExecuteQuery(query).OrderBy(f => f.FeatureName).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The log source is built by reflection as "ClassName : MethodName". Read failures
                // are logged at Medium priority and writes at Low.
                objErrorLog.LogError(ex, MethodInfo.GetCurrentMethod().DeclaringType.Name + " : " + MethodInfo.GetCurrentMethod().Name, accountID, LogPriority.Medium.ToString(), ModuleType.LookupContractManager.ToString(), LogType.Table.ToString());
            }

            return featuresEntitys;
        }
    
        //GetFeaturesByName used to fetch Data by FeatureName
        public FeaturesEntity GetFeaturesByName(string accountID, string featureName)
        {
            FeaturesEntity featuresEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("Features");
                table.CreateIfNotExists();
                // Matches on both the account partition and the FeatureName property. If several
                // rows share a name, only the first one returned is used.
                TableQuery<FeaturesEntity> query = new TableQuery<FeaturesEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("FeatureName", QueryComparisons.Equal, featureName)));
                IEnumerable<FeaturesEntity> featuresEntitys = table.ExecuteQuery(query);
                // When nothing matches, featuresEntity stays null, so a missing feature and a
                // failed query both return null.
                if (featuresEntitys.Count() > 0)
                    featuresEntity = featuresEntitys.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, MethodInfo.GetCurrentMethod().DeclaringType.Name + " : " + MethodInfo.GetCurrentMethod().Name, accountID, LogPriority.Medium.ToString(), ModuleType.LookupContractManager.ToString(), LogType.Table.ToString(), featureName);
            }
            return featuresEntity;
        }

        //GetFeaturesByRowKey used to fetch Data byRowKey
        public FeaturesEntity GetFeaturesByRowKey(string accountID, string rowKey)
        {
            IEnumerable<FeaturesEntity> featuresEntities = null;
            // Starts as an empty entity, so a thrown exception returns this blank object. A query
            // that succeeds but finds no row returns null from FirstOrDefault.
            FeaturesEntity featuresEntity = new FeaturesEntity();
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("Features");
                table.CreateIfNotExists();
                // PartitionKey plus RowKey identify at most one row, so the list holds zero or one
                // entity.
                TableQuery<FeaturesEntity> query = new TableQuery<FeaturesEntity>().Where(TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And,
                    TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, rowKey)));
                featuresEntities = table.ExecuteQuery(query).ToList();
                featuresEntity = featuresEntities.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, MethodInfo.GetCurrentMethod().DeclaringType.Name + " : " + MethodInfo.GetCurrentMethod().Name, accountID, LogPriority.Medium.ToString(), ModuleType.LookupContractManager.ToString(), LogType.Table.ToString(), rowKey);
            }
            return featuresEntity;
        }

        //used to update Feature Entity

        public bool AddFeatureEntity(string accountID, FeaturesEntity featuresEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("Features");
                table.CreateIfNotExists();
                // ETag "*" makes the merge unconditional, so it overwrites whatever is stored
                // without a concurrency check. A Merge does not create a row, so a missing row
                // makes storage return an error, which is logged, and the method returns false.
                featuresEntity.ETag = "*";
                TableOperation operation = TableOperation.Merge(featuresEntity);
                table.Execute(operation);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Serializes the failing entity to XML so the log entry records exactly what was
                // being written.
                StringWriter stringWriter = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(featuresEntity.GetType());
                serializer.Serialize(stringWriter, featuresEntity);
                string entityString = stringWriter.ToString();
                objErrorLog.LogError(ex, MethodInfo.GetCurrentMethod().DeclaringType.Name + " : " + MethodInfo.GetCurrentMethod().Name, accountID, LogPriority.Low.ToString(), ModuleType.LookupContractManager.ToString(), LogType.Table.ToString(), entityString);
            }
            return false;
        }

        /// <summary>
        /// Insert fails if a row with the same PartitionKey and RowKey already exists. In that case
        /// the error is logged and false is returned. The caller must set both keys on the entity
        /// beforehand, because accountID here only goes to the log.
        /// </summary>
        public bool ImportFeatureEntity(string accountID, FeaturesEntity featuresEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("Features");
                table.CreateIfNotExists();
                TableOperation operation = TableOperation.Insert(featuresEntity);
                table.Execute(operation);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter stringWriter = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(featuresEntity.GetType());
                serializer.Serialize(stringWriter, featuresEntity);
                string entityString = stringWriter.ToString();
                objErrorLog.LogError(ex, MethodInfo.GetCurrentMethod().DeclaringType.Name + " : " + MethodInfo.GetCurrentMethod().Name, accountID, LogPriority.Low.ToString(), ModuleType.LookupContractManager.ToString(), LogType.Table.ToString(), entityString);
            }
            return false;
        }

        public bool UpdateFeatureEntity(string accountID, string rowKey, FeaturesEntity featuresEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("Features");
                table.CreateIfNotExists();
                // The keys on the passed entity are overwritten from the arguments, so the
                // caller's object is changed as a side effect.
                featuresEntity.PartitionKey = accountID;
                featuresEntity.RowKey = rowKey;
                featuresEntity.ETag = "*";
                TableOperation operation = TableOperation.Merge(featuresEntity);
                table.Execute(operation);

                // Only the feature stored under row key "11" triggers the Project field cascade.
                // It passes the entity's Status, which the cascade compares to "on". The cascade
                // logs its own errors and never throws, so this method still returns true even if
                // the cascade fails.
                if (rowKey == "11")
                {
                    AddProjectReleatedFeature(accountID, featuresEntity.Status);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter stringWriter = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(featuresEntity.GetType());
                serializer.Serialize(stringWriter, featuresEntity);
                string entityString = stringWriter.ToString();
                objErrorLog.LogError(ex, MethodInfo.GetCurrentMethod().DeclaringType.Name + " : " + MethodInfo.GetCurrentMethod().Name, accountID, LogPriority.Low.ToString(), ModuleType.LookupContractManager.ToString(), LogType.Table.ToString(), rowKey, entityString);
            }
            return false;
        }


        /// <summary>
        /// Makes the "Project" lookup field match the feature state. When isON equals "on" in any
        /// letter case, it creates whichever of the contract field and the request field is missing
        /// and attaches each new field to every existing contract or request type. For any other
        /// value, it detaches "Project" from every type and then deletes both field definitions.
        /// </summary>
        private void AddProjectReleatedFeature(string accountID, string isON)
        {
            try
            {
                RequestManager.RequestManager objRequestManager = new RequestManager.RequestManager();
                // Both field definitions and both type lists are loaded before the branch, so
                // either branch can use them. The delete calls read RowKey from these entities.
                ContractFieldsEntity contractField = GetContractFieldbyFieldName(accountID, "Project");
                RequestFieldsEntity requestField = objUtilityManager.GetSingleEntity<RequestFieldsEntity>(accountID, "RequestFields", "FieldName", "Project");

                IEnumerable<ContractTypesEntity> contractTypes = GetContractTypesAll(accountID);
                IEnumerable<RequestTypesEntity> requestTypes = objUtilityManager.GetEntitiesByAccountID<RequestTypesEntity>(accountID, "RequestTypes");

                if (isON.ToLower() == "on")
                {
                    // A field that already exists is left unchanged and is not re-attached to the
                    // types. Only a newly created field is added to every contract type.
                    if (contractField == null)
                    {
                        contractField = new ContractFieldsEntity();
                        contractField.FieldName = "Project";
                        contractField.FieldType = "Lookup";
                        contractField.FieldDisplayName = "Project";
                        contractField.FieldGroup = "Primary Fields";
                        contractField.Description = "Project";
                        contractField.FieldHelp = "true";
                        contractField.FeaturedMetadata = "";
                        contractField.HelpText = "Project";
                        contractField.ChoiceValues = "";
                        contractField.DefaultField = "true";
                        // Field properties are stored as strings, so Order, Required and Visible
                        // hold text such as "100" and "true", not numbers or booleans.
                        contractField.Order = "100";
                        contractField.Required = "true";
                        contractField.Visible = "true";
                        AddContractField(accountID, contractField);

                        // Uses the contract types returned by GetContractTypesAll.
                        foreach (ContractTypesEntity ct in contractTypes)
                        {
                            AddFieldToContractType(accountID, ct.RowKey, contractField);

                        }
                    }

                    if (requestField == null)
                    {
                        requestField = new RequestFieldsEntity();
                        requestField.FieldName = "Project";
                        requestField.FieldType = "Lookup";
                        requestField.FieldDisplayName = "Project";
                        requestField.FieldGroup = "Primary Fields";
                        requestField.Description = "Project";
                        requestField.FieldHelp = "true";
                        requestField.HelpText = "Project";
                        requestField.ChoiceValues = "";
                        requestField.DefaultField = "true";
                        requestField.Order = "100";
                        requestField.Required = "true";
                        requestField.Visible = "true";
                        objRequestManager.AddRequestField(accountID, requestField);

                        foreach (RequestTypesEntity rt in requestTypes)
                        {
                            objRequestManager.AddFieldToRequestType(accountID, rt.RowKey, requestField);
                        }
                    }
                }
                else
                {
                    // The field is removed from each contract type before its definition is
                    // deleted, and the request side follows the same order.
                    foreach (ContractTypesEntity ct in contractTypes)
                    {
                        RemoveFieldFromContractType(accountID, ct.RowKey, "Project");
                    }
                    DeleteContractField(accountID, contractField.RowKey);

                    foreach (RequestTypesEntity rt in requestTypes)
                    {
                        objRequestManager.RemoveFieldFromRequestType(accountID, rt.RowKey, "Project");
                    }
                    objRequestManager.DeleteRequestField(accountID, requestField.RowKey);
                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, MethodInfo.GetCurrentMethod().DeclaringType.Name + " : " + MethodInfo.GetCurrentMethod().Name, accountID, LogPriority.Medium.ToString(), ModuleType.LookupContractManager.ToString(), LogType.Table.ToString(), isON);
            }
        }

        /// <summary>
        /// Returns only active contract types for the account, sorted by ContractType. Returns null
        /// if the query throws.
        /// </summary>
        public IEnumerable<ContractTypesEntity> GetContractTypes(string accountID)
        {
            IEnumerable<ContractTypesEntity> contractTypeEntites = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("ContractTypes");
                cloudTable.CreateIfNotExists();

                //Query Contract Types
                TableQuery<ContractTypesEntity> contractTypesQuery = new TableQuery<ContractTypesEntity>().Where(
                    TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And,
                    TableQuery.GenerateFilterConditionForBool("Active", QueryComparisons.Equal, true)));
                // ToList runs the storage query immediately. The OrderBy after it stays deferred
                // until the result is enumerated.
                contractTypeEntites = (cloudTable.ExecuteQuery(contractTypesQuery)).ToList().OrderBy(a => a.ContractType);

                // Select is deferred, so MetadataInBytes is decoded each time the caller
                // enumerates the result, and each pass decodes again into the same entity objects.
                contractTypeEntites = contractTypeEntites.Select(c =>
                {
                    // Metadata is stored as UTF-8 bytes, and a null byte array becomes an empty
                    // string.
                    c.Metadata = (c.MetadataInBytes != null) ? Encoding.UTF8.GetString(c.MetadataInBytes) : "";
                    return c;
                });
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, MethodInfo.GetCurrentMethod().DeclaringType.Name + " : " + MethodInfo.GetCurrentMethod().Name, accountID, LogPriority.Medium.ToString(), ModuleType.ContractManager.ToString(), LogType.Table.ToString());
            }
            return contractTypeEntites;
        }


        /// <summary>
        /// Adds an in-memory contract area filter to the same active-type query. A type is kept if
        /// its ContractArea is empty, meaning it applies everywhere, or if it equals contractArea
        /// exactly. For example, with contractArea "Legal", types with area "" or "Legal" are kept
        /// and a type with area "Sales" is dropped.
        /// </summary>
        public IEnumerable<ContractTypesEntity> GetContractTypes(string accountID, string contractArea)
        {
            IEnumerable<ContractTypesEntity> contractTypeEntites = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("ContractTypes");
                cloudTable.CreateIfNotExists();

                //Query Contract Types
                TableQuery<ContractTypesEntity> contractTypesQuery = new TableQuery<ContractTypesEntity>().Where(
                    TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And,
                    TableQuery.GenerateFilterConditionForBool("Active", QueryComparisons.Equal, true)));
                // The area filter runs on the client after all active rows for the account are
                // fetched. The comparison is case-sensitive and ordinal.
                contractTypeEntites = (cloudTable.ExecuteQuery(contractTypesQuery).Where(a => (a.ContractArea.Count() == 0) || a.ContractArea == contractArea).ToList()).OrderBy(a => a.ContractType);

                contractTypeEntites = contractTypeEntites.Select(c =>
                {
                    c.Metadata = (c.MetadataInBytes != null) ? Encoding.UTF8.GetString(c.MetadataInBytes) : "";
                    return c;
                });
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, MethodInfo.GetCurrentMethod().DeclaringType.Name + " : " + MethodInfo.GetCurrentMethod().Name, accountID, LogPriority.Medium.ToString(), ModuleType.ContractManager.ToString(), LogType.Table.ToString(), contractArea);
            }
            return contractTypeEntites;
        }

        /// <summary>
        /// Returns only active types whose ContractArea is empty, that is, types not tied to any
        /// area, sorted by ContractType. Returns null if the query throws.
        /// </summary>
        public IEnumerable<ContractTypesEntity> GetContractTypesExcludeContractArea(string accountID)
        {
            IEnumerable<ContractTypesEntity> contractTypeEntites = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("ContractTypes");
                cloudTable.CreateIfNotExists();

                //Query Contract Types
                TableQuery<ContractTypesEntity> contractTypesQuery = new TableQuery<ContractTypesEntity>().Where(
                    TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And,
                    TableQuery.GenerateFilterConditionForBool("Active", QueryComparisons.Equal, true)));
                
                // Count() on the string counts its characters, so only an empty ContractArea
                // passes. An area of "Legal" has 5 characters and is dropped.
                contractTypeEntites = (cloudTable.ExecuteQuery(contractTypesQuery).Where(a => a.ContractArea.Count() == 0).ToList()).OrderBy(a => a.ContractType);

                // The decoding is deferred in the same way as in GetContractTypes, so the metadata
                // is filled in when the caller enumerates the result.
                contractTypeEntites = contractTypeEntites.Select(c =>
                {
                    c.Metadata = (c.MetadataInBytes != null) ? Encoding.UTF8.GetString(c.MetadataInBytes) : "";
                    return c;
                });
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, MethodInfo.GetCurrentMethod().DeclaringType.Name + " : " + MethodInfo.GetCurrentMethod().Name, accountID, LogPriority.Medium.ToString(), ModuleType.ContractManager.ToString(), LogType.Table.ToString());
            }
            return contractTypeEntites;
        }
    }
}
