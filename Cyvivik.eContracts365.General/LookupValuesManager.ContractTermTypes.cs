/*
 * Reads and updates per-account lookup records kept in table storage: contract term types,
 * contract type names, contract fields, label categories, document templates and contract approval
 * sheets. Each method first creates the shared objTableStorage handler if it is still null, then
 * works against a named table; the query methods filter on PartitionKey equal to the account ID,
 * so one account's rows sit in one partition. Exceptions are caught and passed to objErrorLog,
 * which is likewise created on first use, and the method then returns its default value instead of
 * throwing. DeleteContractFieldForContractRole relies on GetContractFieldDetailsForContractRole to
 * find the row it removes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.ErrorLogManager;

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        /// <summary>
        /// Get all Contract Term Types
        /// </summary>
        public IEnumerable<ContractTermTypeEntity> GetContractTermTypesAll(String accountID)
        {
            // Stays null if anything in the try block throws, so callers get null rather than an
            // empty sequence on a storage failure.
            IEnumerable<ContractTermTypeEntity> objContractTermTypes = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new Cyvivik.eContracts365.StorageHandler.TableStorageHandler();
                }

                // CreateIfNotExists makes a missing table give an empty result instead of an
                // error, at the cost of an extra storage request on every call.
                CloudTable table = objTableStorage.GetTableReference("ContractTermTypes");                
                table.CreateIfNotExists();
                TableQuery<ContractTermTypeEntity> query = new TableQuery<ContractTermTypeEntity>()
                                                        .Where(TableQuery.GenerateFilterCondition("PartitionKey",
                                                                    QueryComparisons.Equal, accountID));

                // ToList runs the query inside the try block, so storage errors are caught and
                // logged here. OrderBy is deferred, but it sorts this in-memory list in ascending
                // ContractTermName order and makes no further storage requests.
                objContractTermTypes = table.ExecuteQuery(query).ToList().OrderBy(a => a.ContractTermName);

                
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The account ID goes to the log, which ties the failure to its partition.
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractTermTypesAll", accountID, LogPriority.High.ToString(),
                    ModuleType.Contract.ToString(), LogType.Storage.ToString());
            }
           
            return objContractTermTypes;
        }
        /// <summary>
        /// To Get a particular Contract Term Type Detail
        /// </summary>
        public ContractTermTypeEntity GetContractTermTypeDetails(String accountID, String contractTypeID)
        {
            ContractTermTypeEntity objContractTermType = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new Cyvivik.eContracts365.StorageHandler.TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("ContractTermTypes"); 
                table.CreateIfNotExists();
                // PartitionKey plus RowKey identify at most one entity, so the contractTypeID
                // argument is matched against RowKey.
                var query = new TableQuery<ContractTermTypeEntity>()
                    .Where(TableQuery.CombineFilters(
                             TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                             TableOperators.And,
                             TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, contractTypeID)
                        ));
                var queryResult = table.ExecuteQuery(query);
                // First throws InvalidOperationException when nothing matches. The catch below
                // logs it, so an unknown ID returns null and also leaves a High priority log
                // entry.
                objContractTermType = queryResult.First();
                
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractTermTypeDetails", accountID, LogPriority.High.ToString(),
                    ModuleType.Contract.ToString(), LogType.Storage.ToString(),contractTypeID);
            }
            return objContractTermType;
        }
        /// <summary>
        /// Update Term Type
        /// </summary>
        public void UpdateContractTermType(String accountID, String contractTermTypeID,ContractTermTypeEntity contractTermType)
        {
            
            // accountID and contractTermTypeID are used only for logging; the entity's own
            // PartitionKey and RowKey decide which row Merge changes.
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new Cyvivik.eContracts365.StorageHandler.TableStorageHandler();
                }
                // A null entity is skipped without writing anything and without logging.
                if (contractTermType != null)
                    objTableStorage.Merge("ContractTermTypes", contractTermType, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The entity is serialized to XML so the log entry records the values that failed
                // to merge, along with the ID.
                System.IO.StringWriter writer = new System.IO.StringWriter();
                System.Xml.Serialization.XmlSerializer xmlObject = new System.Xml.Serialization.XmlSerializer(contractTermType.GetType());
                xmlObject.Serialize(writer, contractTermType);
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateContractTermType", accountID, LogPriority.Medium.ToString(),
                        ModuleType.Contract.ToString(), LogType.Storage.ToString(), contractTermTypeID, writer.ToString());
            }
        }
        /// <summary>
        /// Get Contract Trem Type detail - the first four items
        /// used by Contract Header
        /// </summary>
        public List<ContractTermTypeEntity> GetContractTermTypeLookup(String accountID)
        {
            // Stays null if the failure happens before the four-slot list is created, and the
            // catch block's log call checks for that case.
            List<ContractTermTypeEntity> objContractTermTypes = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new Cyvivik.eContracts365.StorageHandler.TableStorageHandler();
                }
                if (objTableStorage != null)
                {
                    if (objTableStorage != null)
                    {
                        // Builds its own table client from the storage account instead of calling
                        // the handler's GetTableReference as the other methods do, but it reads
                        // the same ContractTermTypes table.
                        CloudStorageAccount storageAccount = objTableStorage.GetCloudStorageAccount();
                        CloudTableClient tableClient = storageAccount.CreateCloudTableClient();
                        CloudTable table = tableClient.GetTableReference("ContractTermTypes");
                        table.CreateIfNotExists();
                        // Only rows whose isEnabled property is true are returned for this
                        // account.
                        TableQuery<ContractTermTypeEntity> query =new TableQuery<ContractTermTypeEntity>()
                         .Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey",
                                                        QueryComparisons.Equal, accountID), TableOperators.And,
                                                         TableQuery.GenerateFilterConditionForBool("isEnabled", "eq", true)));
                        // ToArray runs the query once, and the loop below walks this in-memory
                        // copy.
                        IEnumerable<ContractTermTypeEntity> queryR = table.ExecuteQuery(query).ToArray();
                        
                        // Four fixed slots set the display order: Renewable, Fixed Term, Evergreen
                        // / Perpetual, Executed / Performance.
                        objContractTermTypes = new List<ContractTermTypeEntity>() { null, null, null, null };
                        if (queryR != null)
                        {
                            foreach (ContractTermTypeEntity val in queryR)
                            {
                                // Names must match exactly, including case and spacing. Any other
                                // term name is ignored. If two enabled rows share a name, the one
                                // enumerated later overwrites the earlier one in its slot.
                                switch (val.ContractTermName)
                                {
                                    case "Renewable":
                                        objContractTermTypes[0] = val;
                                        break;
                                    case "Fixed Term":
                                        objContractTermTypes[1] = val;
                                        break;
                                    case "Evergreen / Perpetual":
                                        objContractTermTypes[2] = val;
                                        break;
                                    case "Executed / Performance":
                                        objContractTermTypes[3] = val;
                                        break;
                                }
                            }
                        }

                        // Removes slots that no enabled row filled while keeping the order.
                        // Example: if only Fixed Term and Executed / Performance are enabled, the
                        // slots [null, FT, null, EP] become [FT, EP].
                        objContractTermTypes = objContractTermTypes.Where(flist => flist != null).ToList();
                    }
                }
                
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logs the term names placed so far, or an empty array if the list was never
                // created.
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractTermTypeLookup", accountID, LogPriority.High.ToString(),
                    ModuleType.Contract.ToString(), LogType.Storage.ToString(), 
                    objContractTermTypes == null ? new string[0] :
                    objContractTermTypes.Where(u => u != null).Select(u => u.ContractTermName).ToArray());
            }
            return objContractTermTypes;
        }
        /// <summary>
        /// Get Contract Type names
        /// </summary>
        public IEnumerable<ContractTypesEntity> GetContractTypesNames(string accountID)
        {
            // Created before the try block, so this method never returns null. On a failure
            // partway through paging, the caller gets the pages already gathered.
            List<ContractTypesEntity> _lstAllQueryResults = new List<ContractTypesEntity>();
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new Cyvivik.eContracts365.StorageHandler.TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("ContractTypes"); 
                table.CreateIfNotExists();
                // SelectColumns asks the service only for the ContractType property, and the
                // filter keeps only rows whose Active flag is true.
                TableQuery<ContractTypesEntity> query = new TableQuery<ContractTypesEntity>() { SelectColumns = new List<string>() { "ContractType" } }
                .Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey",
                                                    QueryComparisons.Equal, accountID), TableOperators.And,
                                                     TableQuery.GenerateFilterConditionForBool("Active", "eq", true)));
                // Segmented querying returns one page of results and a continuation token per
                // request. The loop follows tokens until the service returns null, so every
                // matching row across all pages is collected.
                TableContinuationToken token = null;
                do
                {
                    var queryResult = table.ExecuteQuerySegmented(query, token);
                    token = queryResult.ContinuationToken;
                    _lstAllQueryResults.AddRange(queryResult.Results);
                }
                while (token != null);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractTypesNames", accountID, LogPriority.High.ToString(),
                    ModuleType.Contract.ToString(), LogType.Storage.ToString());
            }
            return _lstAllQueryResults;
        }
        /// <summary>
        /// Finds the field's row by name and then deletes it. A failure in the lookup is logged by
        /// GetContractFieldDetailsForContractRole itself, which returns null in that case.
        /// </summary>
        public void DeleteContractFieldForContractRole(string accountID, string FieldName)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new Cyvivik.eContracts365.StorageHandler.TableStorageHandler();
                }
                ContractFieldsEntity ocf = GetContractFieldDetailsForContractRole(accountID, FieldName);
                objTableStorage.Delete("ContractFields", ocf, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : DeleteContractFieldForContractRole", accountID, LogPriority.Medium.ToString(),
                        ModuleType.Contract.ToString(), LogType.Storage.ToString(), FieldName);
            }
        }
        /// <summary>
        /// Matches on the FieldName property rather than RowKey. Several rows in the account could
        /// match, and only the first one the service returns is used.
        /// </summary>
        public ContractFieldsEntity GetContractFieldDetailsForContractRole(string accountID, string FieldName)
        {
            ContractFieldsEntity oreturn = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new Cyvivik.eContracts365.StorageHandler.TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("ContractFields"); 
                table.CreateIfNotExists();
                var query = new TableQuery<ContractFieldsEntity>()
                    .Where(TableQuery.CombineFilters(
                             TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                             TableOperators.And,
                             TableQuery.GenerateFilterCondition("FieldName", QueryComparisons.Equal, FieldName)
                        ));
                var queryResult = table.ExecuteQuery(query);
                // The Count check makes a missing field return null without throwing or logging.
                // Count and First each enumerate the lazy query result.
                if (queryResult.Count() > 0)
                 oreturn = queryResult.First();
                
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFieldDetailsForContractRole", accountID, LogPriority.High.ToString(),
                    ModuleType.Contract.ToString(), LogType.Storage.ToString(), FieldName);
            }
            return oreturn;
        }


        /// <summary>
        /// Get Contract Type tail by ID
        /// Used to check the validation in Add/delete/ Update Metadata of the Contract Case Form
        /// and of Manage Term Types
        /// </summary>
        public ContractTermTypeEntity GetContractTermTypesById(String accountID, String TermTypeID)
        {
            // Same lookup as GetContractTermTypeDetails, filtering on PartitionKey and RowKey.
            ContractTermTypeEntity ContractTermTypes = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new Cyvivik.eContracts365.StorageHandler.TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("ContractTermTypes");
                table.CreateIfNotExists();
                var query = new TableQuery<ContractTermTypeEntity>()
                    .Where(TableQuery.CombineFilters(
                             TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                             TableOperators.And,
                             TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, TermTypeID)
                        ));
                var queryResult = table.ExecuteQuery(query);
                
                // With no match, First throws. The catch logs it without the TermTypeID, and the
                // method returns null.
                ContractTermTypes = queryResult.First();
               
              
              
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractTermTypesById", accountID, LogPriority.High.ToString(),
                    ModuleType.Contract.ToString(), LogType.Storage.ToString());
            }
            return ContractTermTypes;
        }
        /// <summary>
        /// Get all LabelCategories for an account
        /// </summary>
        public IEnumerable<LabelCategoryEntity> GetAllLabelCategories(String accountID)
        {
            IEnumerable<LabelCategoryEntity> objLabelCategory = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new Cyvivik.eContracts365.StorageHandler.TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("LabelCategory"); 
                table.CreateIfNotExists();
                TableQuery<LabelCategoryEntity> query = new TableQuery<LabelCategoryEntity>()
                                                        .Where(TableQuery.GenerateFilterCondition("PartitionKey",
                                                                    QueryComparisons.Equal, accountID));
                // Rows are sorted by LabelCategory in memory after ToList runs the query inside
                // the try block.
                objLabelCategory = table.ExecuteQuery(query).ToList().OrderBy(a => a.LabelCategory);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logged under the Label module, unlike the contract lookups above.
                objErrorLog.LogError(ex, "LookupValuesManager : GetAllLabelCategories", accountID, LogPriority.High.ToString(),
                    ModuleType.Label.ToString(), LogType.Storage.ToString());
            }
            return objLabelCategory;
        }

        /// <summary>
        /// Get label category details by ID
        /// </summary>
        public LabelCategoryEntity GetLabelCategoryDetailsByID(String accountID, string CategoryID)
        {
            LabelCategoryEntity objLabelCategory = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new Cyvivik.eContracts365.StorageHandler.TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("LabelCategory");
                table.CreateIfNotExists();
                TableQuery<LabelCategoryEntity> query = new TableQuery<LabelCategoryEntity>()
                                                        .Where(TableQuery.CombineFilters
                                                        (
                                                        TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                                                        TableOperators.And,
                                                        TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, CategoryID)
                                                        )
                                                        );
                var queryResult = table.ExecuteQuery(query);
                // The Count guard returns null for an unknown CategoryID without logging.
                if (queryResult.Count() > 0)
                    objLabelCategory = queryResult.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetLabelCategoryDetailsByID", accountID, LogPriority.High.ToString(),
                    ModuleType.LabelCategory.ToString(), LogType.Storage.ToString(), CategoryID);
            }
            return objLabelCategory;
        }

        /// <summary>
        /// To check the Template Name already exists
        /// </summary>
        public bool CheckSumDocumentTemplateNameExists(string accountID, string vDocumentTemplateName)
        {
            // Stays false unless at least one template in the account has a matching name.
            bool bFlag = false;
            IEnumerable<DocumentTemplateEntity> objDocumentTemplate = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new Cyvivik.eContracts365.StorageHandler.TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("TemplateSummery");
                table.CreateIfNotExists();
                TableQuery<DocumentTemplateEntity> query = new TableQuery<DocumentTemplateEntity>()
                                                        .Where(TableQuery.GenerateFilterCondition("PartitionKey",
                                                                    QueryComparisons.Equal, accountID));
                // Reads every template row in the account's partition, then compares names in
                // memory.
                objDocumentTemplate = table.ExecuteQuery(query).ToList();
                // The comparison ignores case and leading or trailing spaces; for example, " Lease
                // " matches "lease". Where is deferred, so the comparison actually runs when the
                // count below enumerates it, outside the try block.
                objDocumentTemplate = objDocumentTemplate.Where(s => s.TemplateName.ToLower().Trim().Equals(vDocumentTemplateName.ToLower().Trim()));
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : CheckSumDocumentTemplateNameExists", accountID, LogPriority.Medium.ToString(),
                    ModuleType.DocumentBuilder.ToString(), LogType.Storage.ToString(),vDocumentTemplateName);
            }
            // After a storage failure objDocumentTemplate is still null, so the method reports
            // false, the same result as for a name that does not exist.
            if (objDocumentTemplate != null)
            {
                if (objDocumentTemplate.ToList().Count > 0)
                {
                    bFlag = true;
                }
            }
            return bFlag;

        }
        /// <summary>
        /// To Get All available Contract ApprovalSheets
        /// </summary>
        public IEnumerable<ContractApprovalSheetsEntity> GetContractApprovalSheetsAll(String accountID)
        {
            // Null is returned if the query throws.
            IEnumerable<ContractApprovalSheetsEntity> objContractApprovalSheet = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new Cyvivik.eContracts365.StorageHandler.TableStorageHandler();
                }

                CloudTable table = objTableStorage.GetTableReference("ContractApprovalSheets"); 
                table.CreateIfNotExists();
                TableQuery<ContractApprovalSheetsEntity> query = new TableQuery<ContractApprovalSheetsEntity>()
                                                        .Where(TableQuery.GenerateFilterCondition("PartitionKey",
                                                                    QueryComparisons.Equal, accountID));

                // ToList runs the query inside the try block, and the in-memory rows are ordered
                // by ContractType.
                objContractApprovalSheet = table.ExecuteQuery(query).ToList().OrderBy(a => a.ContractType);

                // Select is lazy. Metadata is filled from the stored UTF-8 bytes only when the
                // caller enumerates the result, and again on every later enumeration, writing into
                // the same entity objects each time.
                objContractApprovalSheet = objContractApprovalSheet.Select(c =>
                {
                    // Null MetadataInBytes gives an empty Metadata string rather than null.
                    c.Metadata = c.MetadataInBytes != null ? System.Text.Encoding.UTF8.GetString(c.MetadataInBytes) : "";
                    return c;
                });

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractApprovalSheetsAll", accountID, LogPriority.High.ToString(),
                    ModuleType.Contract.ToString(), LogType.Storage.ToString());
            }
           
            // Decoding errors that happen during later enumeration come up in the caller, because
            // this try block has already ended.
            return objContractApprovalSheet;
        }
    }
}
