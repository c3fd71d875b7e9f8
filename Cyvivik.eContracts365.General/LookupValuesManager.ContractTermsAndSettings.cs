/*
 * Reads and writes contract terms, keyword lists, account settings and document-library settings
 * in Azure Table Storage, as one part of the LookupValuesManager partial class. Every method
 * creates the shared objTableStorage handler on first use. On any exception it creates the shared
 * objErrorLog if needed and logs the error instead of rethrowing, so callers get null or false
 * rather than an exception. Readers get a CloudTable, create it if missing, filter on PartitionKey
 * (the account ID) plus other columns, and sort the rows in memory. Writers set keys on the entity
 * they are given and pass it to the handler; on failure they serialize the entity to XML for the
 * log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;

using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;

using Microsoft.WindowsAzure.Storage.Table;

using System.Diagnostics.Contracts;
using System.Security.Cryptography.X509Certificates;
using Cyvivik.eContracts365.ErrorLogManager;

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {

        /// <summary>
        /// Returns every term of one contract within the account's partition, newest Timestamp
        /// first. It returns null when storage fails and an empty sequence when nothing matches, so
        /// callers must handle both cases.
        /// </summary>
        public IEnumerable<ContractTermsEntity> GetContractTerms(string accountID, string contractid)
        {
            // Stays null if any step in the try block throws, which is how failure reaches the
            // caller.
            IEnumerable<ContractTermsEntity> results = null;
            
            
            try
            {
                
                // The handler is a field shared by all methods of the class, so the first call
                // creates it and later calls reuse it.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();   
                }

                CloudTable table = objTableStorage.GetTableReference("ContractTerms");
                // Creating the table if missing lets a first query against new storage return no
                // rows instead of failing on an absent table.
                table.CreateIfNotExists();

                // PartitionKey holds the account ID, so this filter keeps the query inside one
                // account's partition; ContractID is an ordinary property column, not a key.
                string filter1 = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);   
                string filter2 = TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractid);
                
                // CombineFilters wraps each condition in parentheses, giving for example
                // (PartitionKey eq 'A1') and (ContractID eq 'C7').
                TableQuery<ContractTermsEntity> query = new TableQuery<ContractTermsEntity>().Where
                    (
                            TableQuery.CombineFilters(filter1, "and", filter2)                
                    );

                // ToList pulls every page of results while still inside the try block, so storage
                // errors are caught and logged here. The descending sort over the list is deferred
                // and runs when the caller enumerates it. Timestamp is the service-maintained
                // last-write time.
                results = table.ExecuteQuery(query).ToList().OrderByDescending(a => a.Timestamp);

            }
            catch (Exception ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractTerms", accountID,  LogPriority.Low.ToString(), ModuleType.Data.ToString(), LogType.Error.ToString(), contractid);
            }

            return results;
        }

        /// <summary>
        /// Fetches one term by account, contract and term ID. PartitionKey plus RowKey identify at
        /// most one entity, so the extra ContractID condition only means that a term stored under a
        /// different contract yields null.
        /// </summary>
        public ContractTermsEntity GetContractTermDetails(string accountID, string contractID, string contracttermID)
        {
            ContractTermsEntity objResponse = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable table = objTableStorage.GetTableReference("ContractTerms");
                table.CreateIfNotExists();

                string filter1 = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                string filter2 = TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID);
                string filter3 = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, contracttermID);


                // The nesting gives ((PartitionKey eq …) and (ContractID eq …)) and (RowKey eq …),
                // with all three conditions required.
                string combinedfilters = TableQuery.CombineFilters(TableQuery.CombineFilters(filter1, "and", filter2), "and", filter3);

                TableQuery<ContractTermsEntity> query = new TableQuery<ContractTermsEntity>().Where(combinedfilters);

                IEnumerable<ContractTermsEntity> results = table.ExecuteQuery(query);

                // If no entity matches, objResponse keeps its null value.
                if (results.Count() > 0)
                    objResponse = results.First();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractTermDetails", accountID, LogPriority.Low.ToString(), ModuleType.Data.ToString(), LogType.Error.ToString(), contractID, contracttermID);
            }


            return objResponse;
        }

        /// <summary>
        /// Returns one contract's terms in a single category, sorted by TermTitle ascending; null
        /// on failure.
        /// </summary>
        public IEnumerable<ContractTermsEntity> GetContractTermsByCategory(string accountID, string contractID, string category)
        {
            IEnumerable<ContractTermsEntity> results = null;


            try
            {
                
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable table = objTableStorage.GetTableReference("ContractTerms");
                table.CreateIfNotExists();

                string filter1 = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                string filter2 = TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID);
                // Table Storage compares strings exactly, so the category must match the stored
                // value character for character, including case.
                string filter3 = TableQuery.GenerateFilterCondition("TermCategory", QueryComparisons.Equal, category);

                string combinedfilters = TableQuery.CombineFilters(TableQuery.CombineFilters(filter1, "and", filter2), "and", filter3);

                TableQuery<ContractTermsEntity> query = new TableQuery<ContractTermsEntity>().Where(combinedfilters);                   

                // As in GetContractTerms, ToList runs the query inside the try block and the
                // ordering is applied lazily when the caller enumerates.
                results = table.ExecuteQuery(query).ToList().OrderBy(a => a.TermTitle);

            }
            catch (Exception ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractTermsByCategory", accountID, LogPriority.Low.ToString(), ModuleType.Data.ToString(), LogType.Error.ToString(), contractID, category);
            }

            return results;
        }

        /// <summary>
        /// An overload without a contract ID that returns the account's terms in one category
        /// across all of its contracts, sorted by TermTitle.
        /// </summary>
        public IEnumerable<ContractTermsEntity> GetContractTermsByCategory(string accountID, string category)
        {
            IEnumerable<ContractTermsEntity> results = null;


            try
            {

                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable table = objTableStorage.GetTableReference("ContractTerms");
                table.CreateIfNotExists();

                string filter1 = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                string filter2 = TableQuery.GenerateFilterCondition("TermCategory", QueryComparisons.Equal, category);

                string combinedfilters = TableQuery.CombineFilters(filter1, "and", filter2);

                TableQuery<ContractTermsEntity> query = new TableQuery<ContractTermsEntity>().Where(combinedfilters);

                results = table.ExecuteQuery(query).ToList().OrderBy(a => a.TermTitle);

            }
            catch (Exception ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The log entry carries only the category here, because this overload has no
                // contract ID.
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractTermsByCategory", accountID, LogPriority.Low.ToString(), ModuleType.Data.ToString(), LogType.Error.ToString(), category);
            }

            return results;
        }

        /// <summary>
        /// Fills in the keys and bookkeeping fields on the caller's entity, then inserts it. The
        /// caller's object is changed in place, so after a successful return it holds the generated
        /// RowKey, which serves as the term ID used by the update, replace and delete methods.
        /// </summary>
        public void CreateContractTerm(string accountID, string contractID, ContractTermsEntity contractTerm)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                //Create a Row Key for the New Blob
                contractTerm.PartitionKey = accountID;
                // A new RowKey comes from the handler on every call, so calling this twice with
                // the same entity inserts two separate terms.
                contractTerm.RowKey = objTableStorage.GenerateRowKey();

                //Set the ContractID in ContractTerm
                contractTerm.ContractID = contractID;
                // Created and Modified are read from two separate UtcNow calls, so they may differ
                // by a tiny amount.
                contractTerm.Created = DateTime.UtcNow;
                contractTerm.Modified = DateTime.UtcNow;

                objTableStorage.InsertItem("ContractTerms", contractTerm, true);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The failed entity is serialized to XML so the log records what was being
                // written. Write failures are logged as Critical, while read failures are logged
                // as Low.
                StringWriter sw = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(contractTerm.GetType());
                serializer.Serialize(sw, contractTerm);
                objErrorLog.LogError(ex, "LookupValuesManager : CreateContractTerm", accountID, LogPriority.Critical.ToString(), ModuleType.Data.ToString(), LogType.Error.ToString(), contractID, sw.ToString());
            }
        }

        /// <summary>
        /// Inserts the entity exactly as given and sets no keys, ContractID or timestamps. The
        /// caller must already have set PartitionKey and RowKey, and accountID and contractID are
        /// used only in the error log.
        /// </summary>
        public void ImportContractTerm(string accountID, string contractID, ContractTermsEntity contractTerm)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                objTableStorage.InsertItem("ContractTerms", contractTerm, true);
            }
            catch (Exception ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter sw = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(contractTerm.GetType());
                serializer.Serialize(sw, contractTerm);
                objErrorLog.LogError(ex, "LookupValuesManager : ImportContractTerm", accountID, LogPriority.Critical.ToString(), ModuleType.Data.ToString(), LogType.Error.ToString(), contractID, sw.ToString());
            }

        }

        /// <summary>
        /// Points the entity at the stored term through its keys and merges it into that term, so
        /// stored properties the entity does not carry are kept. The wildcard ETag makes the merge
        /// unconditional: it overwrites even if someone changed the term after the caller read it.
        /// Modified is not refreshed here.
        /// </summary>
        public void UpdateContractTerm(string accountID, string contractID, string termID, ContractTermsEntity contractTerm)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                contractTerm.PartitionKey = accountID;
                contractTerm.RowKey = termID;

                //For Concurrency Issues!
                contractTerm.ETag = "*";

                //Set the ContractID in ContractTerm
                contractTerm.ContractID = contractID;

                // ContractID was set just above, so the merge also writes the given contract ID
                // onto the term.
                objTableStorage.Merge("ContractTerms", contractTerm, true);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter sw = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(contractTerm.GetType());
                serializer.Serialize(sw, contractTerm);
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateContractTerm", accountID, LogPriority.Critical.ToString(), ModuleType.Data.ToString(), LogType.Error.ToString(), contractID, termID, sw.ToString());
            }
        }

        /// <summary>
        /// Same unconditional merge as the overload above, but ContractID is left as the caller set
        /// it on the entity. Its log entry therefore omits the contract ID.
        /// </summary>
        public void UpdateContractTerm(string accountID, string termID, ContractTermsEntity contractTerm)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                contractTerm.PartitionKey = accountID;
                contractTerm.RowKey = termID;

                //For Concurrency Issues!
                contractTerm.ETag = "*";

                objTableStorage.Merge("ContractTerms", contractTerm, true);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter sw = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(contractTerm.GetType());
                serializer.Serialize(sw, contractTerm);
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateContractTerm", accountID, LogPriority.Critical.ToString(), ModuleType.Data.ToString(), LogType.Error.ToString(), termID, sw.ToString());
            }
        }

        /// <summary>
        /// Replaces the whole stored term with the given entity instead of merging into it. Unlike
        /// the update methods, no wildcard ETag is set here, so whatever ETag the entity already
        /// carries goes to the handler.
        /// </summary>
        public void ReplaceContractTerm(string accountID, string contractID, string termID, ContractTermsEntity contractTerm)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                contractTerm.PartitionKey = accountID;
                contractTerm.RowKey = termID;
                
                //Set the ContractID in ContractTerm
                contractTerm.ContractID = contractID;

                // ContractID is set before the replace so the new version stays linked to the
                // given contract.
                objTableStorage.Replace("ContractTerms", contractTerm, true);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter sw = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(contractTerm.GetType());
                serializer.Serialize(sw, contractTerm);
                objErrorLog.LogError(ex, "LookupValuesManager : ReplaceContractTerm", accountID, LogPriority.Critical.ToString(), ModuleType.Data.ToString(), LogType.Error.ToString(), contractID, termID, sw.ToString());
            }
        }

        /// <summary>
        /// Looks up the stored term first so the handler receives an entity with its keys and ETag.
        /// Because that lookup also requires a matching ContractID, a wrong contract ID or a
        /// missing term leads to a null entity being passed to Delete. Any resulting error is
        /// logged here, not thrown.
        /// </summary>
        public void DeleteContractTerm(string accountID, string contractID, string termID)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // GetContractTermDetails catches its own errors and returns null, so a lookup
                // failure surfaces only through the Delete call that follows.
                ContractTermsEntity entity = GetContractTermDetails(accountID, contractID, termID);

                objTableStorage.Delete("ContractTerms", entity, true);
                
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteContractTerm", accountID, LogPriority.Critical.ToString(), ModuleType.Data.ToString(), LogType.Error.ToString(), contractID, termID);
            }
        }

        /// <summary>
        /// The query has no filter, so it returns every row in ContractKeywords sorted by Keyword.
        /// accountID is used only for the error log.
        /// </summary>
        public IEnumerable<ContractKeywordsEntity> GetContractKeywords(string accountID)
        {
            IEnumerable<ContractKeywordsEntity> results = null;


            try
            {

                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable table = objTableStorage.GetTableReference("ContractKeywords");
                table.CreateIfNotExists();

                // A TableQuery with no Where clause matches all rows in every partition.
                TableQuery<ContractKeywordsEntity> query = new TableQuery<ContractKeywordsEntity>();

                results = table.ExecuteQuery(query).ToList().OrderBy(a => a.Keyword);

            }
            catch (Exception ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractKeywords", accountID, LogPriority.Low.ToString(), ModuleType.Keywords.ToString(), LogType.Error.ToString());
            }

            return results;
        }

        /// <summary>
        /// Like GetContractKeywords, but reads the AlertKeywords table. It also returns all rows
        /// sorted by Keyword and uses accountID only for logging.
        /// </summary>
        public IEnumerable<AlertKeywordsEntity> GetAlertKeywords(string accountID)
        {
            IEnumerable<AlertKeywordsEntity> results = null;


            try
            {

                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable table = objTableStorage.GetTableReference("AlertKeywords");
                table.CreateIfNotExists();

                TableQuery<AlertKeywordsEntity> query = new TableQuery<AlertKeywordsEntity>();

                results = table.ExecuteQuery(query).ToList().OrderBy(a => a.Keyword);

            }
            catch (Exception ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetAlertKeywords", accountID, LogPriority.Low.ToString(), ModuleType.AlertSchedular.ToString(), LogType.Error.ToString());
            }

            return results;
        }
        
        /// <summary>
        /// Returns the first entity in the account's partition of the Settings table, whatever its
        /// RowKey. It returns null when the account has no row or the read fails.
        /// </summary>
        public SettingsEntity GetSettings(string accountID)
        {
            SettingsEntity objResponse = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable table = objTableStorage.GetTableReference("Settings");
                table.CreateIfNotExists();

                string filter1 = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                TableQuery<SettingsEntity> query = new TableQuery<SettingsEntity>().Where(filter1);

                IEnumerable<SettingsEntity> results = table.ExecuteQuery(query);

                // When several rows share the partition, which one comes first follows the
                // service's ordering by RowKey.
                if (results.Count() > 0)
                    objResponse = results.First();

            }
            catch (Exception ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetSettings", accountID, LogPriority.Low.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString());
            }


            return objResponse;
        }
        
        /// <summary>
        /// Writes the settings with MergeOrInsert, so a missing row is created and an existing one
        /// keeps properties the entity does not send. Keys are not set here, so the entity must
        /// carry its PartitionKey and RowKey; accountID is used only for logging. Returns true once
        /// the handler returns, and false after logging a failure.
        /// </summary>
        public Boolean UpdateSettings(string accountID, SettingsEntity setting)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                objTableStorage.MergeOrInsert("Settings", setting, true);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter sw = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(setting.GetType());
                serializer.Serialize(sw, setting);
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateSettings", accountID, LogPriority.Critical.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(), sw.ToString());

                return false;
            }
        }

        /// <summary>
        /// Returns the first entity in the account's partition of the DocumentSettings table. It
        /// returns null when the account has no row or the read fails.
        /// </summary>
        public DocumentLibrarySettingEntity GetDocumentSettings(string accountID)
        {
            DocumentLibrarySettingEntity objResponse = null; 
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable table = objTableStorage.GetTableReference("DocumentSettings");
                table.CreateIfNotExists();

                string filter1 = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                TableQuery<DocumentLibrarySettingEntity> query = new TableQuery<DocumentLibrarySettingEntity>().Where(filter1);

                IEnumerable<DocumentLibrarySettingEntity> results = table.ExecuteQuery(query);

                // The Count check already guarantees a row exists, so FirstOrDefault returns the
                // same first entity that First would.
                if (results.Count() > 0)
                    objResponse = results.FirstOrDefault();

            }
            catch (Exception ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetDocumentSettings", accountID, LogPriority.Low.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString());
            }

            return objResponse;
        }

    }
}
