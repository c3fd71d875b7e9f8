/*
 * Reads and writes Azure Table Storage rows for contract renewal history, contract activities,
 * related contracts and copy links, and queues a message when a contract's status changes. Most
 * methods lazily create the shared objTableStorage and objErrorLog fields, get a table by name,
 * create it if it does not exist, and filter on PartitionKey equal to the account or tenant ID.
 * Failures are caught and logged with the method name and account ID. Readers then return null,
 * and writers return false or nothing, so callers see a failure only as null or false. The
 * copy-link and term updates read the whole contract record first, change some fields and write it
 * back. The nested CloudExtensions class gives static exact-match lookups by contract title or
 * number that use no instance state.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General.Constants;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.IO;
using System.Xml.Serialization;
using LinqKit;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {
        /// <summary>
        /// Returns every renewal history row stored under the account's partition in
        /// ContractRenewalHistory, or null on error.
        /// </summary>
        public IEnumerable<RenewalHistoryEntity> GetRenewalHistoryAll(string accountID)
        {
            // Stays null unless the query finds at least one row, so both "no history" and "query
            // failed" reach the caller as null.
            IEnumerable<RenewalHistoryEntity> RenewalHistory = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("ContractRenewalHistory");
                // Creating the table on first use lets a new account be queried before anything
                // has been written for it, without a missing-table error.
                cloudTable.CreateIfNotExists();

                TableQuery<RenewalHistoryEntity> lstContractDetails = new TableQuery<RenewalHistoryEntity>()
                    .Where(TableQuery.GenerateFilterCondition(TableConstants.PartitionKey, QueryComparisons.Equal, accountID));
                var lstRenewalHistory = cloudTable.ExecuteQuery(lstContractDetails);

                // Count() walks the query result only to test for emptiness. An empty result
                // leaves RenewalHistory null instead of returning an empty sequence.
                if (lstRenewalHistory.Count() > 0)
                    RenewalHistory = lstRenewalHistory;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The logged method name differs from the method's own name, so searches of the
                // error log should use the name logged here.
                objErrorLog.LogError(ex, "ContractManager : GetRenewalHistoryDetails", accountID, LogPriority.High.ToString(), ModuleType.BL.ToString(), LogType.Exception.ToString());
            }

            return RenewalHistory;
        }
        /// <summary>
        /// Inserts or updates one activity row in ContractActivities under the account's partition.
        /// It returns true once MergeOrInsert returns and false after logging any exception.
        /// </summary>
        public bool AddUpdateContractActivityEntity(string accountID, ContractActivitiesEntity contractActivitiesEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // The caller's PartitionKey is always replaced, so an activity can only be stored
                // under the account passed in.
                contractActivitiesEntity.PartitionKey = accountID;
                // A null RowKey means a new activity and gets a generated key. A caller that keeps
                // an existing RowKey makes MergeOrInsert merge into that same row instead of
                // adding one.
                if (contractActivitiesEntity.RowKey == null)
                    contractActivitiesEntity.RowKey = objTableStorage.GenerateRowKey();

                TableResult response = objTableStorage.MergeOrInsert("ContractActivities", contractActivitiesEntity);

                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The entity is serialized to XML and attached to the log entry, so the values
                // that failed to save can be seen there.
                StringWriter sw = new StringWriter();
                XmlSerializer xs = new XmlSerializer(contractActivitiesEntity.GetType());
                xs.Serialize(sw, contractActivitiesEntity);
                string strEntity = sw.ToString();
                objErrorLog.LogError(ex, "ContractManager : AddUpdateContractActivityEntity", accountID, LogPriority.High.ToString(), ModuleType.BL.ToString(), LogType.Exception.ToString(), strEntity);
                return false;
            }
        }
        /// <summary>
        /// Returns all activity rows in the account's partition, with no other filter. Unlike
        /// GetRenewalHistoryAll, an empty result is returned as it is and null means only that an
        /// exception was logged.
        /// </summary>
        public IEnumerable<ContractActivitiesEntity> getContractActivitiesAll(string accountID)
        {
            IEnumerable<ContractActivitiesEntity> ContractDetails = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("ContractActivities");
                cloudTable.CreateIfNotExists();
                string filterPartitionkey = TableQuery.GenerateFilterCondition(TableConstants.PartitionKey, QueryComparisons.Equal, accountID);
                TableQuery<ContractActivitiesEntity> lstContractDetails = new TableQuery<ContractActivitiesEntity>()
                    .Where(filterPartitionkey);
                ContractDetails = cloudTable.ExecuteQuery(lstContractDetails);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : getContractActivitiesAll", accountID, LogPriority.High.ToString(), ModuleType.BL.ToString(), LogType.Exception.ToString());
            }
            return ContractDetails;
        }
        /// <summary>
        /// Builds the query from optional filters. PartitionKey = accountID is always applied, and
        /// each non-empty argument adds one And clause on its column.
        /// </summary>
        public IEnumerable<ContractActivitiesEntity> getContractActivities(string accountID, string contractID,
            string actionType, string itemCategory, string itemStatus)
        {
            IEnumerable<ContractActivitiesEntity> ContractDetails = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("ContractActivities");
                cloudTable.CreateIfNotExists();
                string filterPartitionkey = TableQuery.GenerateFilterCondition(TableConstants.PartitionKey, QueryComparisons.Equal, accountID);
                // Null and empty arguments are treated alike and add no clause. For example,
                // contractID "C1", actionType "Edit" and the other two empty give PartitionKey eq
                // account and ContractID eq 'C1' and Action eq 'Edit'.
                if (!string.IsNullOrEmpty(contractID))
                {
                    filterPartitionkey = TableQuery.CombineFilters(filterPartitionkey, TableOperators.And, TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID));
                }
                if (!string.IsNullOrEmpty(actionType))
                {
                    filterPartitionkey = TableQuery.CombineFilters(filterPartitionkey, TableOperators.And, TableQuery.GenerateFilterCondition("Action", QueryComparisons.Equal, actionType));
                }
                if (!string.IsNullOrEmpty(itemCategory))
                {
                    filterPartitionkey = TableQuery.CombineFilters(filterPartitionkey, TableOperators.And, TableQuery.GenerateFilterCondition("ItemCategory", QueryComparisons.Equal, itemCategory));
                }
                if (!string.IsNullOrEmpty(itemStatus))
                {
                    filterPartitionkey = TableQuery.CombineFilters(filterPartitionkey, TableOperators.And, TableQuery.GenerateFilterCondition("ItemStatus", QueryComparisons.Equal, itemStatus));
                }

                TableQuery<ContractActivitiesEntity> lstContractDetails = new TableQuery<ContractActivitiesEntity>()
                    .Where(filterPartitionkey);
                // An empty match returns an empty sequence. Null is returned only after an
                // exception has been logged.
                ContractDetails = cloudTable.ExecuteQuery(lstContractDetails);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : getContractActivities", accountID, LogPriority.High.ToString(), ModuleType.BL.ToString(), LogType.Exception.ToString());
            }
            return ContractDetails;
        }

        /// <summary>
        /// Stores the given text in the contract's TermCommentsXML field and saves the contract
        /// through UpdateContract. It returns true, or false after logging.
        /// </summary>
        public bool UpdateContractTermActivity(string accountid, string contractid, string contractterm)
        {
            try
            {
                // Update contract Term/commentsXml in contract record
                // so that we can display latest contract terms activity once contract det page reloaded
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The full record is fetched first so that UpdateContract receives every existing
                // field along with the changed one.
                IContractsEntity newfields = GetContractDetailsAll(accountid, contractid);

                // The key is tested first so that a record that already has TermCommentsXML is
                // overwritten in place, while one without it gets the field added.
                if (newfields.ContainsKey("TermCommentsXML"))
                    newfields["TermCommentsXML"].StringValue = contractterm;
                else
                    newfields.Add("TermCommentsXML", contractterm);

                UpdateContract(accountid, contractid,
                    newfields, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The contract ID is logged as extra detail, so the failed record can be found
                // from the log.
                objErrorLog.LogError(ex, "ContractManager : UpdateContractTermActivity", accountid,
                    LogPriority.Normal.ToString(), ModuleType.BL.ToString(), LogType.Exception.ToString(), contractid);
                return false;
            }
            // Reached only when no exception was thrown; a failure is logged and returns false.
            return true;
        }

        /// <summary>
        /// Merges the given related-contract row into RelatedContracts under the tenant's
        /// partition. It returns nothing, so failures show only in the error log.
        /// </summary>
        public void UpdateRelatedContractRecord(string tenantID, RelatedContractsEntity relatedContractsEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                relatedContractsEntity.PartitionKey = tenantID;
                // A wildcard ETag makes the merge apply whatever version of the row is stored, so
                // it does not fail when another writer changed the row first.
                relatedContractsEntity.ETag = "*";
                TableResult response = objTableStorage.Merge("RelatedContracts", relatedContractsEntity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : UpdateRelatedContractRecord", tenantID, LogPriority.High.ToString(), ModuleType.BL.ToString(), LogType.Exception.ToString());
            }
        }

        /// <summary>
        /// Queues a status-change message for related contracts, and only when the previous status
        /// is non-empty and differs from the record's current status.
        /// </summary>
        public void UpdateRelatedContractStatus(string accountID, ContractsEntity contractRecord, string PreStatus)
        {
            try
            {
                // For example, PreStatus "Draft" with Status "Active" sends a message, while an
                // empty PreStatus or PreStatus equal to Status sends nothing.
                if (PreStatus != contractRecord.Status && !string.IsNullOrEmpty(PreStatus))
                {
                    //Insert Message
                    string strMsg = "";
                    // The message is built as an XML string, with the contract ID taken from the
                    // record's RowKey. The Contract element holds the fixed action name
                    // StatusUpdatedForRelatedContract.
                    strMsg += "<Message>";
                    strMsg += "<TenantID>" + accountID + "</TenantID>";
                    strMsg += "<ContractID>" + contractRecord.RowKey + "</ContractID>";
                    strMsg += "<CurStatus>" + contractRecord.Status + "</CurStatus>";
                    strMsg += "<PreStatus>" + PreStatus + "</PreStatus>";
                    strMsg += "<Contract>StatusUpdatedForRelatedContract</Contract>";
                    strMsg += "</Message>";
                    // The work is handed to the queue here instead of updating the related records
                    // in this method.
                    objQueueStorage.InsertMessage(strMsg);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : UpdateRelatedContractStatus", accountID, LogPriority.Normal.ToString(),
                    ModuleType.BL.ToString(), LogType.Exception.ToString(), "");
            }
        }

        /// <summary>
        /// Returns the related-contract rows in the account's partition whose RelatedContractID
        /// matches, newest first, or null after a logged exception.
        /// </summary>
        public IEnumerable<RelatedContractsEntity> GetRelatedContractWithRelatedContractID(string accountID, string relatedContractID)
        {
            IEnumerable<RelatedContractsEntity> relatedContractsEntities = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("RelatedContracts");
                cloudTable.CreateIfNotExists();

                string strFilterSearch = TableQuery.CombineFilters(
                                                                TableQuery.GenerateFilterCondition(TableConstants.PartitionKey, QueryComparisons.Equal, accountID),
                                                                TableOperators.And,
                                                                TableQuery.GenerateFilterCondition("RelatedContractID", QueryComparisons.Equal, relatedContractID)
                                                                    );

                TableQuery<RelatedContractsEntity> lstRelatedContracts = new TableQuery<RelatedContractsEntity>()
                    .Where(strFilterSearch);
                //Ordering by Timestamp so that the latest record is available as first record. 
                relatedContractsEntities = cloudTable.ExecuteQuery(lstRelatedContracts).OrderByDescending(obj => obj.Timestamp);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetRelatedContractWithRelatedContractID", accountID, LogPriority.High.ToString(), ModuleType.BL.ToString(), LogType.Exception.ToString(), relatedContractID);
            }
            return relatedContractsEntities;
        }

        /// <summary>
        /// Writes the copy-link ID, validity text, expiry, creation time and a fresh UTC Modified
        /// time onto an existing contract, then merges it back into Contracts.
        /// </summary>
        public void UpdateContractCopyLink(string accountid, string contractid, string copylinkid, string copylinkvalidity, DateTime? copylinkvalid, DateTime copylinkCreated)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // A null or empty validity is saved as the text "no expire", so the stored field
                // is never empty after this call.
                if (string.IsNullOrEmpty(copylinkvalidity))
                    copylinkvalidity = "no expire";

                // Read current record! and then update fields!
                ContractsEntity ce = GetContractDetails(accountid, "", contractid, "", "");
                // A null copylinkvalid is written as it is, so the contract keeps no expiry date.
                ce.CopyLinkId = copylinkid;
                ce.CopyLinkValidTill = copylinkvalid;
                ce.CopyLinkValidity = copylinkvalidity;
                ce.CopyLinkCreated = copylinkCreated;
                ce.Modified = DateTime.UtcNow;

                // MergeOrInsert writes the record read above, so every field of that record is
                // sent back along with the changed ones.
                TableResult response = objTableStorage.MergeOrInsert("Contracts", ce);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : UpdateContractCopyLink", accountid, LogPriority.Normal.ToString(),
                                ModuleType.BL.ToString(), LogType.Exception.ToString(), contractid);
            }
        }

        /// <summary>
        /// Finds a contract by its CopyLinkId alone, with no partition filter, so the query looks
        /// across every account's partition.
        /// </summary>
        public ContractsEntity GetContractsByCopyLinkId(string copylinkid)
        {
            ContractsEntity ContractDetails = null;
            try
            {
                CloudTable cloudTable = objTableStorage.GetTableReference("Contracts");
                cloudTable.CreateIfNotExists();

                string filter1 = TableQuery.GenerateFilterCondition("CopyLinkId", QueryComparisons.Equal, copylinkid);

                TableQuery<ContractsEntity> copyLinkQuery = new TableQuery<ContractsEntity>()
                    .Where(filter1);
                // FirstOrDefault returns the first matching row, or null when no contract has that
                // link ID.
                ContractDetails = cloudTable.ExecuteQuery(copyLinkQuery).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // No account is known at this point, so the account and detail fields of the log
                // entry are empty strings.
                objErrorLog.LogError(ex, "ContractManager : GetContractsByCopyLinkId", "", LogPriority.High.ToString(), ModuleType.BL.ToString(), LogType.Exception.ToString(), "");
            }
            return ContractDetails;
        }

        /// <summary>
        /// Static helpers that open their own table handler on each call, so they need no
        /// ContractManager instance or shared fields.
        /// </summary>
        public static class CloudExtensions
        {
            /// <summary>
            /// Returns rows in the given partition whose column equals either the raw search string
            /// or a cleaned copy of it. A null or empty search returns null.
            /// </summary>
            public static IEnumerable<TElement> EqualContractTitle<TElement>(string tableName, string partitionKey, string searchStr, string columnName = "ContractTitle")
                             where TElement : ITableEntity, new()
            {
                TableStorageHandler table = new TableStorageHandler();
                CloudTable tableExpires = table.GetTableReference(tableName);
                tableExpires.CreateIfNotExists();
                // The table is created before the search string is checked, so even a call that
                // returns null for an empty search makes sure the table exists.
                if (string.IsNullOrEmpty(searchStr))
                    return null;

                // The filter for the raw value is built before any cleaning, so an exact stored
                // match is still found whatever the cleaning changes.
                string searchExpression = TableQuery.GenerateFilterCondition(columnName, QueryComparisons.Equal, searchStr);
                string cleanedSearchStr = System.Text.RegularExpressions.Regex.Replace(searchStr, @"/[\*\|\,\""\:\<\>\[\}\{\}\'\(\)\&\#\%\.\-\!]/g", "");
                // Double quotes are replaced by a backslash followed by a quote, and the next line
                // removes every forward slash.
                cleanedSearchStr = cleanedSearchStr.Replace("\"", "\\\"");
                cleanedSearchStr = cleanedSearchStr.Replace("/", "");
                cleanedSearchStr = System.Text.RegularExpressions.Regex.Replace(cleanedSearchStr, @"/\//g", "");
                cleanedSearchStr = System.Text.RegularExpressions.Regex.Replace(cleanedSearchStr, @"/\s\s+/g", " ").Trim();


                string cleanedSearchExpression = TableQuery.GenerateFilterCondition(columnName, QueryComparisons.Equal, cleanedSearchStr);

                // If cleaning leaves the string unchanged, both sides of this Or are the same
                // condition and the results match a plain equality search.
                string combinedFilter = TableQuery.CombineFilters(searchExpression, TableOperators.Or, cleanedSearchExpression);

                string fullSearchExpression = TableQuery.CombineFilters
                    (TableQuery.GenerateFilterCondition(TableConstants.PartitionKey, QueryComparisons.Equal, partitionKey),
                    TableOperators.And, combinedFilter);

                TableQuery<TElement> query1 = new TableQuery<TElement>().Where(fullSearchExpression);
                return tableExpires.ExecuteQuery(query1);
            }

            /// <summary>
            /// Returns rows in the given partition whose column equals the search string exactly,
            /// with no cleaned alternative. A null or empty search returns null after the table has
            /// been created.
            /// </summary>
            public static IEnumerable<TElement> EqualContractNumber<TElement>(string tableName, string partitionKey, string searchStr, string columnName = "ContractNumber")
                             where TElement : ITableEntity, new()
            {
                TableStorageHandler table = new TableStorageHandler();
                CloudTable tableExpires = table.GetTableReference(tableName);
                tableExpires.CreateIfNotExists();
                if (string.IsNullOrEmpty(searchStr))
                    return null;

                string searchExpression = TableQuery.GenerateFilterCondition(columnName, QueryComparisons.Equal, searchStr);

                string fullSearchExpression = TableQuery.CombineFilters
                    (TableQuery.GenerateFilterCondition(TableConstants.PartitionKey, QueryComparisons.Equal, partitionKey),
                    TableOperators.And, searchExpression);

                TableQuery<TElement> query1 = new TableQuery<TElement>().Where(fullSearchExpression);
                return tableExpires.ExecuteQuery(query1);
            }
        }


    }
    

}
