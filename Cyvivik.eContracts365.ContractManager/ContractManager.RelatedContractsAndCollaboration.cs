/*
 * Reads and writes Azure Table storage rows for links between contracts and for contract
 * collaboration, and counts contracts per active contract type. Related-contract links are stored
 * as pairs of rows, one per direction. The delete and update methods therefore act on a row and
 * then on its mirror, found either through RelatedRowKey or by swapping the two contract IDs.
 * Every method creates the shared objTableStorage handler and objErrorLog logger on first use, so
 * callers need no setup call beforehand. Failures are caught and logged with the tenant or account
 * and the keys involved, then returned as false, null or an empty list instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;
using System.Text;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.CacheManager;
using System.Web.Caching;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {
        #region Public Methods

        /// <summary>
        /// Finds the link row in the tenant's partition whose ContractID and RelatedContractID both
        /// match, with the three conditions ANDed into one filter string. Returns null when no row
        /// matches and also when the query throws, so callers cannot tell a missing link from a
        /// storage error. If several rows match, only the first one the service returns is used.
        /// </summary>
        public RelatedContractsEntity GetRelatedContractDetail(string tenantID, string contractid, string relatedContractID)
        {
            RelatedContractsEntity relatedContractDetail = null;

            try
            {
                // The handler is created on first use and then kept in the shared field, so later
                // calls from any method of this class reuse it.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objCloudTable = objTableStorage.GetTableReference("RelatedContracts");

                // CreateIfNotExists means a lookup against a new storage account returns no row
                // instead of failing on a missing table.
                objCloudTable.CreateIfNotExists();

                string partitionFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);

                string ContractFilter = TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractid);

                string combinedFilter = TableQuery.CombineFilters(partitionFilter, TableOperators.And, ContractFilter);

                combinedFilter = TableQuery.CombineFilters(combinedFilter, TableOperators.And, TableQuery.GenerateFilterCondition("RelatedContractID", QueryComparisons.Equal, relatedContractID));
                
                TableQuery<RelatedContractsEntity> query = new TableQuery<RelatedContractsEntity>().Where(combinedFilter);

                // ExecuteQuery is lazy; FirstOrDefault forces the request here, inside the try,
                // and stops after the first matching row.
                relatedContractDetail = objCloudTable.ExecuteQuery(query).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // Both IDs are passed so the failed pair can be found in the log; this lookup logs
                // High priority while the delete methods log Low.
                objErrorLog.LogError(ex, "ContractManager : GetRelatedContractDetail", tenantID, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.Error.ToString(),contractid, relatedContractID);
            }

            return relatedContractDetail;
        }     

        /// <summary>
        /// Removes a link given only the related contract ID, using the two-argument
        /// GetRelatedContractDetail overload, and then removes the mirror row whose key is stored
        /// in RelatedRowKey. Returns true once the first row is deleted, even when no mirror row is
        /// found. Returns false when nothing matched or a storage call threw before that delete.
        /// </summary>
        public bool DeleteRelatedContract(string tenantID, string relatedContractID)
        {
            bool isDeleted = false;

            try
            {
                RelatedContractsEntity relatedContractsEntity = null;

                relatedContractsEntity = GetRelatedContractDetail(tenantID, relatedContractID);

                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                if (relatedContractsEntity != null)
                {
                    // RelatedRowKey is read before the delete so the mirror can still be located
                    // afterwards; a row with RowKey A and RelatedRowKey B leads to a second lookup
                    // passed B.
                    var rowkey = relatedContractsEntity.RelatedRowKey;
                    objTableStorage.Delete("RelatedContracts", relatedContractsEntity);
                    
                    relatedContractsEntity = GetRelatedContractDetail(tenantID, rowkey);

                    if (relatedContractsEntity != null)
                    {
                        objTableStorage.Delete("RelatedContracts", relatedContractsEntity);
                    }
                   
                    // Set only inside the found branch, so when no row matches the method deletes
                    // nothing and returns false.
                    isDeleted = true;
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : DeleteRelatedContract", tenantID, LogPriority.Low.ToString(), ModuleType.Contracts.ToString(), LogType.Error.ToString(), relatedContractID);
            }

            return isDeleted;
        }


        /// <summary>
        /// Removes the link between contractid and relatedContractID in both directions: the
        /// forward row is matched with the IDs as given, and the reverse row with the same IDs
        /// swapped. The reverse row is only looked for after the forward row was deleted, so a pair
        /// where only the reverse row remains is left in place. If deleting the reverse row throws,
        /// the method still returns true because the flag was already set.
        /// </summary>
        public bool DeleteRelatedContract(string tenantID, string contractid, string relatedContractID)
        {
            bool isDeleted = false;

            try
            {
                RelatedContractsEntity relatedContractsEntity = null;

                relatedContractsEntity = GetRelatedContractDetail(tenantID, contractid, relatedContractID);

                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                if (relatedContractsEntity != null)
                {
                    objTableStorage.Delete("RelatedContracts", relatedContractsEntity);                    
                    isDeleted = true;
                }

                if (isDeleted)
                {
                    RelatedContractsEntity reverseRelatedContract = null;

                    // Swapping the arguments finds the mirror: for a forward row with ContractID X
                    // and RelatedContractID Y, this looks for ContractID Y and RelatedContractID
                    // X.
                    reverseRelatedContract = GetRelatedContractDetail(tenantID, relatedContractID, contractid);

                    if (objTableStorage == null)
                    {
                        objTableStorage = new TableStorageHandler();
                    }

                    if (reverseRelatedContract != null)
                    {
                        objTableStorage.Delete("RelatedContracts", reverseRelatedContract);
                        isDeleted = true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : DeleteRelatedContract", tenantID, LogPriority.Low.ToString(), ModuleType.Contracts.ToString(), LogType.Error.ToString(), contractid, relatedContractID);
            }

            return isDeleted;
        }


        /// <summary>
        /// Writes the caller's link row and then its mirror from the same entity object, keeping
        /// both directions in step. The entity is changed in place, so after the call it holds the
        /// mirror's keys and relationship type, not the values passed in. If the first merge
        /// throws, the mirror is not touched; if the second throws, the first write stays and false
        /// is returned.
        /// </summary>
        public bool UpdateRelatedContract(string tenantID, RelatedContractsEntity relatedContractsEntity)
        {
            bool isUpdated = false;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                relatedContractsEntity.PartitionKey = tenantID;
                // An ETag of * makes the merge unconditional, so a concurrent change to the stored
                // row is overwritten rather than rejected.
                relatedContractsEntity.ETag = "*";

                objTableStorage.Merge("RelatedContracts", relatedContractsEntity);
                
                // Swapping RowKey and RelatedRowKey points the same entity at the mirror row:
                // RowKey A with RelatedRowKey B becomes RowKey B with RelatedRowKey A.
                string rowKey =  relatedContractsEntity.RowKey;
                relatedContractsEntity.RowKey = relatedContractsEntity.RelatedRowKey;
                relatedContractsEntity.RelatedRowKey = rowKey;

                // The relationship type is inverted for the other side: Master Contract and
                // Sub-Contract swap, Original and Duplicate swap. Any other value, null included,
                // is written to the mirror unchanged.
                if (relatedContractsEntity.RelationshipType == "Master Contract")
                    relatedContractsEntity.RelationshipType = "Sub-Contract";
                else if (relatedContractsEntity.RelationshipType == "Sub-Contract")
                    relatedContractsEntity.RelationshipType = "Master Contract";
                else if (relatedContractsEntity.RelationshipType == "Original")
                    relatedContractsEntity.RelationshipType = "Duplicate";
                else if (relatedContractsEntity.RelationshipType == "Duplicate")
                    relatedContractsEntity.RelationshipType = "Original";

                objTableStorage.Merge("RelatedContracts", relatedContractsEntity);            
                
                isUpdated = true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : UpdateRelatedContract", tenantID, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.Error.ToString());
            }

            return isUpdated;
        }

        /// <summary>
        /// Merges only the given row, with PartitionKey forced to the tenant and an unconditional
        /// ETag of *. Unlike UpdateRelatedContract it does not swap keys or write the mirror row,
        /// so the mirror is left as it was.
        /// </summary>
        public bool UpdateRelatedContractTitle(string tenantID, RelatedContractsEntity relatedContractsEntity)
        {
            bool isUpdated = false;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                relatedContractsEntity.PartitionKey = tenantID;
                relatedContractsEntity.ETag = "*";

                objTableStorage.Merge("RelatedContracts", relatedContractsEntity);

                isUpdated = true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : UpdateRelatedContractTitle", tenantID, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.Error.ToString());
            }

            return isUpdated;
        }

        /// <summary>
        /// Get all ContractCollaborationComment by ContractCollaborationID
        /// </summary>
        public IEnumerable<ContractCollaborationComment> GetContractCollaborationComment(string accountId, string collaborationId)
        {
            // Stays null when the query setup throws, so callers must allow for null as well as
            // for an empty sequence.
            IEnumerable<ContractCollaborationComment> contractCollaborationComment = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objCloudTable = objTableStorage.GetTableReference("ContractCollaborationComment");

                objCloudTable.CreateIfNotExists();

                string partitionFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountId);

                // Despite the variable name, this filters on the ContractCollaborationID property
                // and not on RowKey, so every comment row of that collaboration within the
                // account's partition matches.
                string rowKeyFilter = TableQuery.GenerateFilterCondition("ContractCollaborationID", QueryComparisons.Equal, collaborationId);

                string combinedFilter = TableQuery.CombineFilters(partitionFilter, TableOperators.And, rowKeyFilter);
                              
                TableQuery<ContractCollaborationComment> query = new TableQuery<ContractCollaborationComment>().Where(combinedFilter);

                // ExecuteQuery returns a lazy sequence: the storage request runs when the caller
                // enumerates it, so errors raised then are not caught or logged here, and each new
                // enumeration queries the table again.
                contractCollaborationComment = objCloudTable.ExecuteQuery(query);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : GetContractCollaborationComment", accountId, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.Error.ToString(), collaborationId);

            }

            return contractCollaborationComment;
        }

        /// <summary>
        /// Create New Contract Collaboration Comment
        /// </summary>
        public bool CreateContractCollaborationComment(string accountId, ContractCollaborationComment contractCollaborationComment)
        {
            bool isCreated = false;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                contractCollaborationComment.PartitionKey = accountId;
                contractCollaborationComment.RowKey = objTableStorage.GenerateRowKey();
                contractCollaborationComment.PostDate = DateTime.UtcNow;

                objTableStorage.InsertItem("ContractCollaborationComment", contractCollaborationComment);
                
                isCreated = true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : CreateContractCollaborationComment", accountId, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.Error.ToString());
            }

            return isCreated;
        }

        /// <summary>
        /// Get Contract Collaboration Detail by collaborationId
        /// </summary>
        public ContractCollaboration GetContractCollaborationDetail(string accountId, string collaborationId)
        {
            ContractCollaboration contractCollaboration = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objCloudTable = objTableStorage.GetTableReference("ContractCollaboration");

                objCloudTable.CreateIfNotExists();

                string partitionFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountId);

                string rowKeyFilter = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, collaborationId);

                string combinedFilter = TableQuery.CombineFilters(partitionFilter, TableOperators.And, rowKeyFilter);
                               
                TableQuery<ContractCollaboration> query = new TableQuery<ContractCollaboration>().Where(combinedFilter);

                contractCollaboration = objCloudTable.ExecuteQuery(query).FirstOrDefault();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : GetContractCollaborationDetail", accountId, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.Error.ToString(), collaborationId);
            }

            return contractCollaboration;
        }

        /// <summary>
        /// Complete Contract Collaboration User
        /// </summary>
        public bool CompleteContractCollaborationUser(string accountId, ContractCollaborationUser contractCollaborationUser)
        {
            bool isCompleted = false;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                contractCollaborationUser.PartitionKey = accountId;
                contractCollaborationUser.Modified = DateTime.UtcNow;

                objTableStorage.Replace("ContractCollaborationUser", contractCollaborationUser);

                isCompleted = true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : CompleteContractCollaborationUser", accountId, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.Error.ToString());
            }

            return isCompleted;
        }

        /// <summary>
        /// Get Contract Collaboration Users by collaborationId and status
        /// </summary>
        public IEnumerable<ContractCollaborationUser> GetContractCollaborationUserStatus(string accountId, string collaborationId, string status)
        {
             IEnumerable<ContractCollaborationUser> contractCollaborationUser = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objCloudTable = objTableStorage.GetTableReference("ContractCollaborationUser");

                objCloudTable.CreateIfNotExists();

                string partitionFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountId);

                string contractFilter = TableQuery.GenerateFilterCondition("ContractCollaborationID", QueryComparisons.Equal, collaborationId);

                string combinedFilter = TableQuery.CombineFilters(partitionFilter, TableOperators.And, contractFilter);

                // A null or empty status leaves the Status condition off, so every user of the
                // collaboration is returned.
                if (!string.IsNullOrEmpty(status))
                {
                    combinedFilter = TableQuery.CombineFilters(combinedFilter, TableOperators.And, TableQuery.GenerateFilterCondition("Status", QueryComparisons.Equal, status));
                }

                TableQuery<ContractCollaborationUser> query = new TableQuery<ContractCollaborationUser>().Where(combinedFilter);

                contractCollaborationUser = objCloudTable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : GetContractCollaborationUserStatus", accountId, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.Error.ToString(), collaborationId, status);
            }

            return contractCollaborationUser;
        }

        /// <summary>
        /// Complete Contract Collaboration
        /// </summary>
        public bool CompleteContractCollaboration(string accountId, ContractCollaboration contractCollaboration)
        {
            bool isCompleted = false;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                contractCollaboration.PartitionKey = accountId;
                contractCollaboration.Modified = DateTime.UtcNow;

                objTableStorage.Replace("ContractCollaboration", contractCollaboration);

                isCompleted = true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : CompleteContractCollaboration", accountId, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.Error.ToString());
            }

            return isCompleted;
        }

        /// <summary>
        /// Get Contract Collaboration User by accountId, emailID and code
        /// </summary>
        public ContractCollaborationUser GetContractCollaborationUser(string accountId, string emailID, string code)
        {
            ContractCollaborationUser contractCollaborationUser = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objCloudTable = objTableStorage.GetTableReference("ContractCollaborationUser");

                objCloudTable.CreateIfNotExists();

                string rowKeyFilter = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, code);

                string emailFilter = TableQuery.GenerateFilterCondition("EmailID", QueryComparisons.Equal, emailID);

                string combinedFilter1 = TableQuery.CombineFilters(rowKeyFilter, TableOperators.And, emailFilter);

                string partitionFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountId);

                string combinedFilter = TableQuery.CombineFilters(partitionFilter, TableOperators.And, combinedFilter1);
                               
                TableQuery<ContractCollaborationUser> query = new TableQuery<ContractCollaborationUser>().Where(combinedFilter);

                // FirstOrDefault runs the query inside the try, so storage errors here are logged
                // and turned into a null result.
                contractCollaborationUser = objCloudTable.ExecuteQuery(query).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : GetContractCollaborationUser", accountId, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.Error.ToString(), emailID, code);
            }

            return contractCollaborationUser;
        }

        /// <summary>
        /// To get top contract type
        /// </summary>
        public IEnumerable<ContractTypeCount> GetTopContractType(string accountID)
        {

            IEnumerable<ContractTypeCount> contractTypeCount = null;

            List<ContractTypeCount> lstcontractTypeCount = new List<ContractTypeCount>();

            IEnumerable<ContractTypesEntity> lstContractTypes = null;

            try
            {
                IEnumerable<ContractsEntity> contracts = null;

                lstContractTypes = objUtilityManager.GetEntitiesByAccountID<ContractTypesEntity>(accountID, "ContractTypes");

                // Only active types are kept, ordered by name; contracts whose type is not among
                // them are dropped by the join below.
                lstContractTypes = lstContractTypes.Where(c => c.Active).OrderBy(c => c.ContractType);

                // The Select is lazy and sets Metadata on the entity objects themselves, decoding
                // MetadataInBytes as UTF-8 or using an empty string when it is null. It runs again
                // each time lstContractTypes is enumerated, here once by Count() and again by the
                // join.
                lstContractTypes = lstContractTypes.Select(c =>
                    {
                        c.Metadata = c.MetadataInBytes != null ? Encoding.UTF8.GetString(c.MetadataInBytes) : "";
                        return c;
                    });


                // Count() enumerates the filtered sequence; when it is zero, no contracts are
                // loaded and the empty list is returned.
                if (lstContractTypes != null && lstContractTypes.Count() > 0)
                {

                    contracts = GetContracts(accountID);

                    // The join keeps a contract once for each active type entry with the same
                    // ContractType name, so duplicate names among the active types would count
                    // such contracts more than once. Groups are ordered by count, descending; ties
                    // keep the order in which their types first appear among the contracts.
                    var query = from category in contracts
                                    join prod in lstContractTypes
                                    on category.ContractType equals prod.ContractType
                                    group category by category.ContractType into prodGroup
                                    orderby prodGroup.Count() descending
                                    select new { ContractType = prodGroup.Key, Count = prodGroup.Count() };


                    int iterationCount = 0;

                    foreach (var choice in query)
                    {
                        ContractTypeCount objContractTypeCount = new ContractTypeCount();
                        objContractTypeCount.ContractType = choice.ContractType;
                        objContractTypeCount.Count = choice.Count;
                        // The check lets iterationCount run from 0 to 11, so twelve entries are
                        // added; with fifteen groups, the thirteenth sees iterationCount 12 and
                        // the loop stops.
                        if (iterationCount <= 11)
                        {                           
                            lstcontractTypeCount.Add(objContractTypeCount);
                            iterationCount++;
                        }
                        else
                        {
                            break;
                        }
                    }                   
                }
            }

            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : GetTopContractType", accountID, LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.Error.ToString());
            }

            // Assigned after the catch so the caller gets the list built so far even when an
            // exception stopped the loop partway.
            contractTypeCount = lstcontractTypeCount;
            return contractTypeCount;

        }  

        #endregion

    }
}
