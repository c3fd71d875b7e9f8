/*
 * Stores and queries contract clause data for one tenant at a time in Azure Table storage. Clause
 * groups live in ClauseGroup, clause texts and their alternatives in ClauseLanguage, comments in
 * ClauseComments and tag records in ClauseTagging, and the tenant or account ID is the
 * PartitionKey for every row these methods write or query. Inserts take a fresh RowKey from the
 * shared TableStorageHandler and return it, updates merge onto a RowKey the caller supplies, and
 * lookups filter on the server by PartitionKey plus RowKey or other properties, with some
 * narrowing and sorting done in memory afterwards. Tag records carry XML in Tags whose language
 * elements list clause RowKeys, which the template methods near the end parse and resolve into
 * clauses. Methods catch their own exceptions, log them through the shared error logger and report
 * failure through the return value rather than by throwing.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Cyvivik.eContracts365.ClauseManager
{
    /// <summary>
    /// Methods share only the two fields below and keep no other state between calls, so they can
    /// be called in any order on one instance.
    /// </summary>
    public class ClauseManager
    {
        /// <summary>
        /// The gateway to all four tables; each method checks it for null and rebuilds it before
        /// use.
        /// </summary>
        private TableStorageHandler objTableStorage = new TableStorageHandler();
        /// <summary>
        /// Receives caught exceptions with a "ClauseManager : Method" location, the tenant and
        /// context values such as keys, search values or the serialized entity.
        /// </summary>
        private eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();

        #region Parameterachi Constructor
        public ClauseManager()
        {
            // Each instance gets its own handler and logger, so two ClauseManager objects do not
            // share storage or logging objects.
            objTableStorage = new TableStorageHandler();
            objErrorLog = new eContracts365ErrorLog();
        }
        #endregion
        #region Clause Group Methods
        /// <summary>
        /// Create Clause Group Item.
        /// </summary>
        /// <param name="clauseGroup">clauseGroup</param>
        /// <returns>RowKey</returns>
        public string CreateClauseGroup(string tenantID, ClauseGroupEntity clauseGroup)
        {
            try
            {
                // This null check comes before any table access, so the calls below can use the
                // handler directly.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The tenant ID replaces any PartitionKey the caller set, and the next line
                // replaces any RowKey, so callers cannot choose the key and learn it only from the
                // return value.
                clauseGroup.PartitionKey = tenantID;
                clauseGroup.RowKey = objTableStorage.GenerateRowKey();
                objTableStorage.InsertItem("ClauseGroup", clauseGroup);
                // The generated key is the group ID that UpdateClauseGroup, GetClauseGroupDetails
                // and DeleteClauseGroup expect later.
                return clauseGroup.RowKey;
            }
            catch (Exception ex)
            {
                // The logger gets the same lazy rebuild as the handler, so the failure path can
                // always log.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // On failure the whole entity is written out as XML with XmlSerializer and
                // attached to the log entry, so the log shows the values that did not save.
                StringWriter Outputdb = new StringWriter();
                var DBserializer = new XmlSerializer(clauseGroup.GetType());
                DBserializer.Serialize(Outputdb, clauseGroup);
                objErrorLog.LogError(ex, "ClauseManager : CreateClauseGroup", tenantID, LogPriority.CRITICAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(), Outputdb.ToString());
                // An empty string means the insert failed and was logged; callers must check for
                // it before using the result as a RowKey.
                return "";
            }
        }

        /// <summary>
        /// Update Clause Group Item.
        /// </summary>
        /// <param name="clauseGroup">clauseGroup</param>
        /// <returns>Return True or False</returns>
        public bool UpdateClauseGroup(string tenantID, string groupID, ClauseGroupEntity clauseGroupEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // Tenant and groupID decide which row is written, whatever keys the entity carried
                // in.
                clauseGroupEntity.PartitionKey = tenantID;
                clauseGroupEntity.RowKey = groupID;
                // In Azure Table storage the wildcard ETag "*" matches any stored version of the
                // row, so the write goes ahead even if someone changed the row after the caller
                // read it.
                clauseGroupEntity.ETag = "*";
                objTableStorage.Merge("ClauseGroup", clauseGroupEntity);
                // True only means the handler's Merge returned without throwing; any exception
                // becomes false below.
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter Outputdb = new StringWriter();
                var DBserializer = new XmlSerializer(clauseGroupEntity.GetType());
                DBserializer.Serialize(Outputdb, clauseGroupEntity);
                objErrorLog.LogError(ex, "ClauseManager : UpdateClauseGroup", tenantID, LogPriority.CRITICAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(), groupID ,Outputdb.ToString());
                return false;
            }
        }

        /// <summary>
        /// Get List of Clause Group Item.
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns>List of Clauses</returns>
        public IEnumerable<ClauseGroupEntity> GetClauseGroups(string accountID)
        {
            // Stays null if anything below throws, so on failure callers get null, not an empty
            // sequence, and must check for it.
            IEnumerable<ClauseGroupEntity> clauseGroupEntities = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseGroup");
                // Creating the table on demand lets a read against a fresh store return no rows
                // instead of failing because the table is missing.
                objTable.CreateIfNotExists();

                // Filtering on PartitionKey alone returns every group of the account; TableQuery
                // builds the OData text, here PartitionKey eq '<accountID>'.
                var query = new TableQuery<ClauseGroupEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID));
                // ExecuteQuery returns a sequence that is read from storage page by page only when
                // the caller enumerates it, so errors raised while reading rows come up in the
                // caller, not in this catch.
                clauseGroupEntities = objTable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Read failures are logged at NORMAL priority, while failed writes and deletes
                // here mostly log at CRITICAL.
                objErrorLog.LogError(ex, "ClauseManager : GetClauseGroups", accountID, LogPriority.NORMAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString());
            }
            return clauseGroupEntities;
        }

        /// <summary>
        /// Get List of Clause Group Item.
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns>List of Clauses</returns>
        public IEnumerable<ClauseGroupEntity> GetClauseGroupsCreatedOrModifiedBy(string accountID,string userName)
        {
            IEnumerable<ClauseGroupEntity> clauseGroupEntities = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseGroup");
                objTable.CreateIfNotExists();

                // A row matches when it is in the account and the user is its ModifiedBy or its
                // CreatedBy, so a group created by A and last modified by B is returned for both A
                // and B.
                var query = new TableQuery<ClauseGroupEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID),
                        "and", TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("ModifiedBy", "eq", userName),
                        "or", TableQuery.GenerateFilterCondition("CreatedBy", "eq", userName))));
                clauseGroupEntities = objTable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ClauseManager : GetClauseGroupsCreatedOrModifiedBy", accountID, LogPriority.NORMAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString());
            }
            return clauseGroupEntities;
        }

        /// <summary>
        /// Get Clause Group Details
        /// </summary>
        /// <param name="AccountID">Account ID</param>
        /// <returns></returns>
        public ClauseGroupEntity GetClauseGroupDetails(string tenantID, string groupID)
        {
            ClauseGroupEntity clauseGroupEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseGroup");
                objTable.CreateIfNotExists();

                // Fixing both PartitionKey and RowKey selects a single row by its full key.
                var query = new TableQuery<ClauseGroupEntity>().Where(
                     TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID), "and",
                      TableQuery.GenerateFilterCondition("RowKey", "eq", groupID)));

                // FirstOrDefault gives null when no group has this ID, the same value a failure
                // leaves, so null alone does not tell the two apart.
                clauseGroupEntity = objTable.ExecuteQuery(query).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ClauseManager : GetClauseGroupDetails", tenantID, LogPriority.NORMAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(),groupID);
            }
            return clauseGroupEntity;
        }
        #endregion
        #region Clause Methods
        /// <summary>
        /// Create Clause Item.
        /// </summary>
        /// <param name="clauseLanguage">clauseLanguage</param>
        /// <returns>RowKey</returns>
        public string CreateClauseItem(string tenantID, ClauseLanguageEntity clauseLanguage)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // Clause items use the same key scheme as groups: tenant as PartitionKey and a new
                // RowKey from the handler that becomes the clause ID.
                clauseLanguage.PartitionKey = tenantID;
                clauseLanguage.RowKey = objTableStorage.GenerateRowKey();
                // ClauseLanguage holds main clauses and alternatives alike; the methods below
                // treat a row whose ParentLanguageID is empty as a main clause and the rows
                // pointing at its RowKey as its alternatives.
                objTableStorage.InsertItem("ClauseLanguage", clauseLanguage);
                return clauseLanguage.RowKey;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter Outputdb = new StringWriter();
                var DBserializer = new XmlSerializer(clauseLanguage.GetType());
                DBserializer.Serialize(Outputdb, clauseLanguage);
                objErrorLog.LogError(ex, "ClauseManager : CreateClauseItem", tenantID, LogPriority.CRITICAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(), Outputdb.ToString());
                // Empty string signals a failed, logged insert.
                return "";
            }
        }

        /// <summary>
        /// Update ClauseLanguageEntity Item.
        /// </summary>
        /// <param name="clauseLanguage">clauseLanguage</param>
        /// <returns>Return True or False</returns>
        public bool UpdateClauseItem(string tenantID, string itemID, ClauseLanguageEntity clauseLanguageEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The caller's itemID, not any RowKey on the entity, picks the clause row that is
                // written.
                clauseLanguageEntity.PartitionKey = tenantID;
                clauseLanguageEntity.RowKey = itemID;
                // Wildcard ETag as in UpdateClauseGroup, so no check is made for edits made since
                // the caller read the clause.
                clauseLanguageEntity.ETag = "*";
                objTableStorage.Merge("ClauseLanguage", clauseLanguageEntity);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter Outputdb = new StringWriter();
                var DBserializer = new XmlSerializer(clauseLanguageEntity.GetType());
                DBserializer.Serialize(Outputdb, clauseLanguageEntity);
                objErrorLog.LogError(ex, "ClauseManager : UpdateClauseItem", tenantID, LogPriority.CRITICAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(), itemID ,Outputdb.ToString());
                // False covers every failure of the merge, including a missing row if the handler
                // reports one by throwing.
                return false;
            }
        }

        /// <summary>
        /// Get All Clauses in a Group
        /// </summary>
        /// <param name="AccountID">Account ID</param>
        /// <returns></returns>
        public IEnumerable<ClauseLanguageEntity> GetClauseItemsInGroup(string accountID, string groupID)
        {
            // Null is returned both on failure and when GetAllClauseItems itself failed.
            IEnumerable<ClauseLanguageEntity> clauseGroupEntities = null;
            try
            {
                // Loads every clause of the account and keeps those whose GroupsID contains
                // groupID; if GetAllClauseItems failed and returned null, Where throws
                // ArgumentNullException, which is logged here before null is returned.
                clauseGroupEntities = GetAllClauseItems(accountID).Where(a => a.GroupsID.Contains(groupID));
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ClauseManager : GetClauseItemsInGroup", accountID, LogPriority.NORMAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(),groupID);
            }
            return clauseGroupEntities;
        }

        /// <summary>
        /// Get Clause Item Details
        /// </summary>
        /// <param name="AccountID">Account ID</param>
        /// <returns></returns>
        public ClauseLanguageEntity GetClauseItemDetails(string tenantID, string itemID)
        {
            ClauseLanguageEntity clauseLanguageEntity = null;
            // No fallback value is set; null comes back when the clause is absent or the read
            // failed.
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseLanguage");
                objTable.CreateIfNotExists();

                var query = new TableQuery<ClauseLanguageEntity>().Where(
                     TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID), "and",
                      TableQuery.GenerateFilterCondition("RowKey", "eq", itemID)));

                // GetClauseLanguageBytagctypeandtemp calls this once per tagged RowKey and adds
                // whatever comes back, null included.
                clauseLanguageEntity = objTable.ExecuteQuery(query).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ClauseManager : GetClauseItemDetails", tenantID, LogPriority.NORMAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(), itemID);
                // Returning null here matches the value the variable already holds, so callers see
                // the same result for a missing clause and a failed read.
                return null;
            }
            return clauseLanguageEntity;
        }
        #endregion
        #region Clause Comment Methods
        /// <summary>
        /// Create Clause Comment Item.
        /// </summary>
        /// <param name="clauseGroup">clauseLanguageEntity</param>
        /// <returns>RowKey</returns>
        public string CreateClauseComment(string tenantID, ClauseCommentsEntity clauseCommentEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // Comments take the same keys as groups and clauses: tenant as PartitionKey and a
                // generated RowKey returned as the comment ID.
                clauseCommentEntity.PartitionKey = tenantID;
                clauseCommentEntity.RowKey = objTableStorage.GenerateRowKey();
                objTableStorage.InsertItem("ClauseComments", clauseCommentEntity);
                return clauseCommentEntity.RowKey;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter Outputdb = new StringWriter();
                var DBserializer = new XmlSerializer(clauseCommentEntity.GetType());
                DBserializer.Serialize(Outputdb, clauseCommentEntity);
                objErrorLog.LogError(ex, "ClauseManager : CreateClauseComment", tenantID, LogPriority.CRITICAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(), Outputdb.ToString());
                // Empty string signals a failed, logged insert.
                return "";
            }
        }

        /// <summary>
        /// Update Clause Comment Item.
        /// </summary>
        /// <param name="clauseLanguageEntity">clauseCommentsEntity</param>
        /// <returns>Return True or False</returns>
        public bool UpdateClauseComment(string tenantID, string commentID, ClauseCommentsEntity clauseCommentsEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The tenant and commentID select the comment row that is written.
                clauseCommentsEntity.PartitionKey = tenantID;
                clauseCommentsEntity.RowKey = commentID;
                // Wildcard ETag as in the other updates, so concurrent changes are not detected.
                clauseCommentsEntity.ETag = "*";
                objTableStorage.Merge("ClauseComments", clauseCommentsEntity);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter Outputdb = new StringWriter();
                var DBserializer = new XmlSerializer(clauseCommentsEntity.GetType());
                DBserializer.Serialize(Outputdb, clauseCommentsEntity);
                objErrorLog.LogError(ex, "ClauseManager : UpdateClauseComment", tenantID, LogPriority.CRITICAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(), commentID,Outputdb.ToString());
                return false;
            }
        }

        /// <summary>
        /// Get Clause Comment Details
        /// </summary>
        /// <param name="AccountID">Account ID</param>
        /// <returns></returns>
        public ClauseCommentsEntity GetClauseCommentDetails(string tenantID, string commentID)
        {
            ClauseCommentsEntity clauseCommentsEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseComments");
                objTable.CreateIfNotExists();

                var query = new TableQuery<ClauseCommentsEntity>().Where(
                     TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID), "and",
                      TableQuery.GenerateFilterCondition("RowKey", "eq", commentID)));

                // At most one comment has this full key; null means it was not found or the read
                // failed.
                clauseCommentsEntity = objTable.ExecuteQuery(query).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ClauseManager : GetClauseGroupDetails", tenantID, LogPriority.NORMAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(), commentID);
            }
            return clauseCommentsEntity;
        }
        #endregion
        #region Clause And Alternative method
        /// <summary>
        /// Get All Clauses & Alternative Clauses
        /// </summary>
        /// <param name="AccountID">Account ID</param>
        /// <returns></returns>
        public IEnumerable<ClauseLanguageEntity> GetClauseAndAlternativeClause(string tenantID, string itemID)
        {
            // Null on failure; otherwise the clause row, if present, and its alternatives.
            IEnumerable<ClauseLanguageEntity> clauseItemEntities = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseLanguage");
                objTable.CreateIfNotExists();

                // Matches the clause itself by RowKey or its alternatives by ParentLanguageID; for
                // itemID C1 the final filter is PartitionKey eq tenant and (RowKey eq C1 or
                // ParentLanguageID eq C1).
                string filterItem = TableQuery.GenerateFilterCondition("RowKey", "eq", itemID);
                string filterParentItem = TableQuery.GenerateFilterCondition("ParentLanguageID", "eq", itemID);
                string combinedFilter = TableQuery.CombineFilters(filterItem, "or", filterParentItem);
                string filterTenantID = TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID);
                // The tenant condition wraps the whole OR, so rows from another tenant's partition
                // are excluded even if their keys match.
                string filterTenantIDWithCombine = TableQuery.CombineFilters(filterTenantID, "and", combinedFilter);


                var query = new TableQuery<ClauseLanguageEntity>().Where(filterTenantIDWithCombine);

                // The clause and its alternatives come back in one unsorted sequence; callers tell
                // them apart by ParentLanguageID, which is empty on the main clause.
                clauseItemEntities = objTable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ClauseManager : GetClauseAndAlternativeClause", tenantID, LogPriority.NORMAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(), itemID);
                return null;
            }
            return clauseItemEntities;
        }

        /// <summary>
        /// Get All Clause Item Details
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ClauseLanguageEntity> GetAllClauseItems(string accountID)
        {
            // Null on failure, which GetClauseItemsInGroup depends on detecting through the
            // exception its Where call then raises.
            IEnumerable<ClauseLanguageEntity> clauseItemEntities = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseLanguage");
                objTable.CreateIfNotExists();

                // The whole ClauseLanguage partition of the account, main clauses and alternatives
                // alike.
                var query = new TableQuery<ClauseLanguageEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID));

                clauseItemEntities = objTable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ClauseManager : GetAllClauseItems", accountID, LogPriority.NORMAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString());
            }
            return clauseItemEntities;
        }
        #endregion

        #region Tag Clause
        /// <summary>
        /// Inserts a tag record under a generated RowKey, returning that key or an empty string
        /// when the insert fails and is logged.
        /// </summary>
        public string TagClause(string tenantID, ClauseTagEntity clauseTagEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // The table reference is used only to create the table; the insert itself goes
                // through the handler by table name.
                var objTable = objTableStorage.GetTableReference("ClauseTagging");
                objTable.CreateIfNotExists();

                // Tenant as PartitionKey and a fresh RowKey, which TagClauseupdate later needs as
                // TaggId.
                clauseTagEntity.PartitionKey = tenantID;
                clauseTagEntity.RowKey = objTableStorage.GenerateRowKey();
                objTableStorage.InsertItem("ClauseTagging", clauseTagEntity);
                return clauseTagEntity.RowKey;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter Outputdb = new StringWriter();
                var DBserializer = new XmlSerializer(clauseTagEntity.GetType());
                DBserializer.Serialize(Outputdb, clauseTagEntity);
                // This failure is logged at NORMAL priority, unlike the other inserts here, which
                // log at CRITICAL.
                objErrorLog.LogError(ex, "ClauseManager : TagClause", tenantID, LogPriority.NORMAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(), Outputdb.ToString());
                return "";
            }
        }
        #endregion

        #region Delete Comment
        /// <summary>
        /// Returns true once the comment is removed and false when it is missing or the delete
        /// fails.
        /// </summary>
        public bool DeleteComment(string tenantID, string commentID)
        {
            try
            {
                ClauseCommentsEntity clauseCommentsEntity = null;
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseComments");
                objTable.CreateIfNotExists();

                var query = new TableQuery<ClauseCommentsEntity>().Where(
                     TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID), "and",
                      TableQuery.GenerateFilterCondition("RowKey", "eq", commentID)));

                // First, unlike FirstOrDefault, throws InvalidOperationException when no comment
                // matches, so a missing comment goes to the catch and yields false.
                clauseCommentsEntity = objTable.ExecuteQuery(query).First();

                // The row is read before it is removed, so the entity handed to Delete is the one
                // just fetched from the table.
                objTableStorage.Delete("ClauseComments", clauseCommentsEntity);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ClauseManager : DeleteComment", tenantID, LogPriority.CRITICAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(), commentID);
                return false;
            }
        }
        #endregion

        #region Clause Comments
        /// <summary>
        /// Get Clause Comment Details
        /// </summary>
        /// <param name="AccountID">Account ID</param>
        /// <returns></returns>
        public IEnumerable<ClauseCommentsEntity> GetClauseComments(string tenantID, string objectid, string commenttype, string contractid)
        {
            // Null on failure; otherwise a deferred sequence that applies the filters below when
            // enumerated.
            IEnumerable<ClauseCommentsEntity> clauseCommentsEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseComments");
                objTable.CreateIfNotExists();

                // QueryComparisons.Equal and TableOperators.And are the same "eq" and "and"
                // strings written literally elsewhere, so both styles produce identical filters.
                var objectfilter = TableQuery.GenerateFilterCondition("ObjectID", QueryComparisons.Equal, objectid);
                var commenttypefilter = TableQuery.GenerateFilterCondition("CommentType", QueryComparisons.Equal, commenttype);
                var combinedFilter1 = TableQuery.CombineFilters(objectfilter, TableOperators.And, commenttypefilter);
                var filterTenantID = TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID);
                // Tenant, ObjectID and CommentType are all matched on the server; only the
                // contract narrowing below runs in memory.
                var filterTenantIDWithCombine = TableQuery.CombineFilters(filterTenantID, "and", combinedFilter1);

                var query = new TableQuery<ClauseCommentsEntity>().Where(filterTenantIDWithCombine);

                clauseCommentsEntity = objTable.ExecuteQuery(query);

                // Applied only when contractid has text; the argument is trimmed but ContractID is
                // compared as stored, so " C1 " finds a comment whose ContractID is "C1".
                if (!string.IsNullOrEmpty(contractid))
                {
                    clauseCommentsEntity = from a in clauseCommentsEntity
                                           where a.ContractID == contractid.Trim()
                                           select a;
                }

                if (clauseCommentsEntity != null)
                {
                    // Newest first by Timestamp, the time the table service last wrote each row;
                    // ordering buffers all matching rows when the result is enumerated.
                    clauseCommentsEntity = from a in clauseCommentsEntity
                                           orderby a.Timestamp descending
                                           select a; 
                }
                
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The log entry carries all three lookup values so a failed query can be matched
                // to its request.
                objErrorLog.LogError(ex, "ClauseManager : GetClauseComments", tenantID, LogPriority.NORMAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(), objectid, commenttype,contractid);
            }
            return clauseCommentsEntity;
        }
        /// <summary>
        /// Get List of Clause Comments Item Created or Modified By.
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns>List of Clauses</returns>
        public IEnumerable<ClauseCommentsEntity> GetClauseCommentsCreatedOrModifiedBy(string tenantID,string userName)
        {
            // Null on failure, otherwise the user's comments in the tenant.
            IEnumerable<ClauseCommentsEntity> clauseCommentsEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseComments");
                objTable.CreateIfNotExists();

                // Same creator-or-modifier filter as for groups: tenant and (ModifiedBy eq user or
                // CreatedBy eq user).
                var query = new TableQuery<ClauseCommentsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID),
                        "and", TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("ModifiedBy", "eq", userName),
                        "or", TableQuery.GenerateFilterCondition("CreatedBy", "eq", userName))));
                clauseCommentsEntity = objTable.ExecuteQuery(query);
                if (clauseCommentsEntity != null)
                {
                    // Sorted newest first by Timestamp, like GetClauseComments.
                    clauseCommentsEntity = from a in clauseCommentsEntity
                                           orderby a.Timestamp descending
                                           select a;
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ClauseManager : GetClauseComments", tenantID, LogPriority.NORMAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(),userName);
            }
            return clauseCommentsEntity;
        }
        #endregion

        #region GetClauseTaggByGroupID
        /// <summary>
        /// Returns one tag record of the given type for a group, or null when none matches or the
        /// read fails.
        /// </summary>
        public ClauseTagEntity GetClauseTaggByGroupID(string accountID, string GroupID, string Type)
        {
            ClauseTagEntity clauseTagEntity = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseTagging");
                objTable.CreateIfNotExists();

                // Type is trimmed but GroupID is compared as given; calling Trim on a null Type
                // throws inside the try, so that case is logged and null is returned.
                string filterItem = TableQuery.GenerateFilterCondition("ObjectType", "eq", Type.Trim());
                string filterParentItem = TableQuery.GenerateFilterCondition("GroupID", "eq", GroupID);
                string combinedFilter = TableQuery.CombineFilters(filterItem, "and", filterParentItem);
                string filterTenantID = TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID);
                string filterTenantIDWithCombine = TableQuery.CombineFilters(filterTenantID, "and", combinedFilter);


                var query = new TableQuery<ClauseTagEntity>().Where(filterTenantIDWithCombine);
                // If several tag records share the type and group, only the first row the service
                // returns is used.
                clauseTagEntity = objTable.ExecuteQuery(query).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ClauseManager : GetClauseTaggByGroupID", accountID, LogPriority.NORMAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(), GroupID,Type);
            }
            return clauseTagEntity;
        }
        #endregion
        #region
        /// <summary>
        /// Merges changes into the tag record whose RowKey is TaggId, creating the table first if
        /// needed, and returns false when the merge throws.
        /// </summary>
        public bool TagClauseupdate(string tenantID, string TaggId, ClauseTagEntity clauseTagEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseTagging");
                objTable.CreateIfNotExists();
                clauseTagEntity.PartitionKey = tenantID;
                clauseTagEntity.RowKey = TaggId;
                // Wildcard ETag as in the other updates, so the record is written whatever version
                // is stored.
                clauseTagEntity.ETag = "*";
                objTableStorage.Merge("ClauseTagging", clauseTagEntity);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter Outputdb = new StringWriter();
                var DBserializer = new XmlSerializer(clauseTagEntity.GetType());
                DBserializer.Serialize(Outputdb, clauseTagEntity);
                objErrorLog.LogError(ex, "ClauseManager : TagClauseupdate", tenantID, LogPriority.CRITICAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(),TaggId, Outputdb.ToString());
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Every comment of one CommentType in the tenant, unsorted and without the ObjectID or
        /// contract narrowing that GetClauseComments applies; null on failure.
        /// </summary>
        public IEnumerable<ClauseCommentsEntity> GetCommentTypeClauseCommentDetails(string tenantID, string commenttype)
        {
            IEnumerable<ClauseCommentsEntity> clauseCommentsEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseComments");
                objTable.CreateIfNotExists();


                var query = new TableQuery<ClauseCommentsEntity>().Where(
                     TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID), "and",
                      TableQuery.GenerateFilterCondition("CommentType", "eq", commenttype)));
                clauseCommentsEntity = objTable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ClauseManager : GetCommentTypeClauseCommentDetails", tenantID, LogPriority.NORMAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(), commenttype);
            }
            return clauseCommentsEntity;
        }

        #region GetClauseTaggByObjectType
        /// <summary>
        /// All tag records of one ObjectType in the account, null on failure;
        /// GetClauseByContractTemplate calls this with "ContractTemplate".
        /// </summary>
        public IEnumerable<ClauseTagEntity> GetClauseTaggByObjectType(string accountID, string ObjectType)
        {
            IEnumerable<ClauseTagEntity> clauseTagEntity = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseTagging");
                objTable.CreateIfNotExists();


                var query = new TableQuery<ClauseTagEntity>().Where(
                     TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID), "and",
                     TableQuery.GenerateFilterCondition("ObjectType", "eq", ObjectType.Trim())));
                clauseTagEntity = objTable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ClauseManager : GetClauseTaggByObjectType", accountID, LogPriority.NORMAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(), ObjectType);
            }
            return clauseTagEntity;
        }
        #endregion
        #region GetClauseTaggCreatedOrModifiedBy
        /// <summary>
        /// Tag records the user created or last modified, by the same OR filter as the other
        /// created-or-modified queries; not sorted, null on failure.
        /// </summary>
        public IEnumerable<ClauseTagEntity> GetClauseTaggCreatedOrModifiedBy(string accountID, string userName)
        {
            IEnumerable<ClauseTagEntity> clauseTagEntity = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseTagging");
                objTable.CreateIfNotExists();

                var query = new TableQuery<ClauseTagEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID),
                        "and", TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("ModifiedBy", "eq", userName),
                        "or", TableQuery.GenerateFilterCondition("CreatedBy", "eq", userName))));
                clauseTagEntity = objTable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ClauseManager : GetClauseTaggCreatedOrModifiedBy", accountID, LogPriority.NORMAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(),userName);
            }
            return clauseTagEntity;
        }
        #endregion

        /// <summary>
        /// Full-text search over the tenant's clauses, newest first; null on failure.
        /// </summary>
        public IEnumerable<ClauseLanguageEntity> GetClauseItemDetailsBySearchKey(string tenantID, string searchkey)
        {
            IEnumerable<ClauseLanguageEntity> clauseLanguageEntities = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseLanguage");
                objTable.CreateIfNotExists();

                // Only the tenant filter runs on the server; the text search below runs in memory
                // over the whole partition.
                var query = new TableQuery<ClauseLanguageEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID));
                clauseLanguageEntities = objTable.ExecuteQuery(query);
                // Case-insensitive substring search: both sides are lowered and a row matches when
                // any of eleven fields contains the key, checked left to right until one does; for
                // searchkey "Pay", a LanguageTitle of "Payment Terms" matches because "payment
                // terms" contains "pay".
                clauseLanguageEntities = clauseLanguageEntities.Where(x => x.LanguageTitle.ToLower().Contains(searchkey.ToLower()) || x.LanguageText.ToLower().Contains(searchkey.ToLower())
                || x.Keywords.ToLower().Contains(searchkey.ToLower()) || x.Instruction.ToLower().Contains(searchkey.ToLower()) || x.Description.ToLower().Contains(searchkey.ToLower())
                || x.IsRelatedClause.ToLower().Contains(searchkey.ToLower()) || x.ModifiedBy.ToLower().Contains(searchkey.ToLower()) || x.CreatedBy.ToLower().Contains(searchkey.ToLower())
                || x.MutuallyExclusiveWith.ToLower().Contains(searchkey.ToLower()) || x.MutuallyInclusiveWith.ToLower().Contains(searchkey.ToLower()) || x.TermCategory.ToLower().Contains(searchkey.ToLower()));
                if (clauseLanguageEntities != null)
                {
                    // Newest first by Timestamp; the search and the sort both run only when the
                    // caller enumerates the result.
                    clauseLanguageEntities = from a in clauseLanguageEntities
                                             orderby a.Timestamp descending
                                             select a;
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ClauseManager : GetClauseItemDetailsBySearchKey", tenantID, LogPriority.NORMAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(), searchkey);
            }
            return clauseLanguageEntities;
        }
        /// <summary>
        /// get all tag
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns></returns>
        public IEnumerable<ClauseTagEntity> GetClauseAllTag(string accountID)
        {
            // Null on failure; GetClauseLanguageBytagctypeandtemp iterates this result directly.
            IEnumerable<ClauseTagEntity> clauseTagEntity = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseTagging");
                objTable.CreateIfNotExists();


                // Every tag record of the account, of any ObjectType.
                var query = new TableQuery<ClauseTagEntity>().Where(
                     TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID));
                clauseTagEntity = objTable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ClauseManager : GetClauseAllTag", accountID, LogPriority.NORMAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString());
            }
            return clauseTagEntity;
        }
        #region Delete Interaction
        /// <summary>
        /// Returns true after deleting the group row and false when it is missing or the delete
        /// fails; only the ClauseGroup row is removed, and clause rows that refer to the group are
        /// left as they are.
        /// </summary>
        public bool DeleteClauseGroup(string tenantID,string groupid)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseGroup");
                objTable.CreateIfNotExists();
                var query = new TableQuery<ClauseGroupEntity>().Where(
                   TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID), "and", TableQuery.GenerateFilterCondition("RowKey", "eq", groupid)));

                // First throws when no group has this ID, so a missing group goes to the catch and
                // yields false.
                objTableStorage.Delete("ClauseGroup", objTable.ExecuteQuery(query).First());
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ClauseManager : DeleteClauseGroup", tenantID, LogPriority.CRITICAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(), groupid);
                return false;
            }
        }
        /// <summary>
        /// Deletes one clause, together with its alternatives when it is a main clause; false on
        /// any failure.
        /// </summary>
        public bool DeleteClauseLanguageByLanguageID(string tenantID, string Languageid)
        {
            try
            {
                ClauseLanguageEntity clauselanguage = null;
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseLanguage");
                objTable.CreateIfNotExists();


                var query = new TableQuery<ClauseLanguageEntity>().Where(
                       TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID), "and", TableQuery.GenerateFilterCondition("RowKey", "eq", Languageid)));
                // FirstOrDefault gives null for an unknown ID, and reading ParentLanguageID on it
                // then throws, so a missing clause also ends in the catch and returns false.
                clauselanguage = objTable.ExecuteQuery(query).FirstOrDefault();
                // An empty ParentLanguageID marks a main clause, whose alternatives are deleted
                // first; an alternative is removed alone. A null ParentLanguageID is not equal to
                // "" and is handled like an alternative.
                if (clauselanguage.ParentLanguageID == "")
                {
                    // The bool result is not used: if removing alternatives fails, that method
                    // logs its own error and the clause itself is still deleted below.
                    DeleteClauseLanguageByParentID(tenantID, clauselanguage.RowKey);
                }
                objTableStorage.Delete("ClauseLanguage", clauselanguage);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ClauseManager : DeleteClauseLanguageByLanguageID", tenantID, LogPriority.CRITICAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(), Languageid);
                return false;
            }
        }
        /// <summary>
        /// Deletes every clause in the tenant whose ParentLanguageID equals the given ID, one
        /// delete call per row, and returns true also when none exist.
        /// </summary>
        public bool DeleteClauseLanguageByParentID(string tenantID,string parentlanguageid)
        {
            try
            {
                IEnumerable<ClauseLanguageEntity> clauseLanguageEntities = null;
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseLanguage");
                objTable.CreateIfNotExists();

                var query = new TableQuery<ClauseLanguageEntity>().Where(
                       TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID), "and", TableQuery.GenerateFilterCondition("ParentLanguageID", "eq", parentlanguageid)));
                clauseLanguageEntities = objTable.ExecuteQuery(query);
                // Count() runs the query once and the foreach runs it again, so the rows are read
                // from the table twice.
                if (clauseLanguageEntities != null && clauseLanguageEntities.Count() > 0)
                {
                    foreach (ClauseLanguageEntity Obj in clauseLanguageEntities)
                    {
                        // If a delete throws partway, rows already removed stay removed and the
                        // method returns false.
                        objTableStorage.Delete("ClauseLanguage", Obj);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ClauseManager : DeleteClauseLanguageByParentID", tenantID, LogPriority.CRITICAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(), parentlanguageid);
                return false;
            }
        }
        /// <summary>
        /// Returns the alternatives of one clause, without the clause itself, unlike
        /// GetClauseAndAlternativeClause; null on failure.
        /// </summary>
        public IEnumerable<ClauseLanguageEntity> GetLanguageByParentLanguageID(string tenantID, string parentid)
        {
            IEnumerable<ClauseLanguageEntity> clauseLanguageEntities = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseLanguage");
                objTable.CreateIfNotExists();
                var query = new TableQuery<ClauseLanguageEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID),
                          "and", TableQuery.GenerateFilterCondition("ParentLanguageID", "eq", parentid)));
                clauseLanguageEntities = objTable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ClauseManager : GetLanguageByParentLanguageID", tenantID, LogPriority.NORMAL.ToString(), ModuleType.APP.ToString(), LogType.FILE.ToString(), parentid);
            }
            return clauseLanguageEntities;
        }
        /// <summary>
        /// Collects the full clauses listed in every tag record whose ObjectValue contains any of
        /// the ';'-separated values.
        /// </summary>
        public List<ClauseLanguageEntity> GetClauseLanguageBytagctypeandtemp(string tenantID, string contracttypeandtemp)
        {
            var lstclauselanguage = new List<ClauseLanguageEntity>();
            IEnumerable<ClauseLanguageEntity> listclause = null;
            IEnumerable<ClauseTagEntity> objclausetag = null;
            // Split runs before the try, so a null argument throws to the caller instead of being
            // logged; the parts are used untrimmed.
            var contractTypeAndTemplateParts = contracttypeandtemp.Split(';');
            try
            {
                // If GetClauseAllTag failed and returned null, the foreach below throws, which is
                // logged, and the empty list is returned.
                objclausetag = GetClauseAllTag(tenantID);
                foreach (var obk in objclausetag)
                {
                    int count = 0;
                    foreach (var strvalue in contractTypeAndTemplateParts)
                    {
                        // Substring test on ObjectValue: with "Lease;Sales", a tag whose
                        // ObjectValue is "Sales Agreement" matches on "Sales". An empty part, as a
                        // trailing ';' produces, is contained in every string and so matches every
                        // tag.
                        if (obk.ObjectValue.Contains(strvalue) && count == 0)
                        {
                            var objvalue = Convert.ToString(obk.Tags);
                            // Tags holds XML; Parse throws on malformed text, which stops the
                            // whole loop and keeps only the clauses gathered so far.
                            XDocument xDoc = XDocument.Parse(objvalue);
                            if (xDoc.Root != null)
                            {
                                // Each language child of the root gives one clause key from its
                                // RowKey element; a missing RowKey element gives a null key.
                                listclause = xDoc.Root.Elements("language").Select(r => new ClauseLanguageEntity
                                {
                                    RowKey = ((string)r.Element("RowKey")),

                                }).ToList();
                            }

                            if (listclause.Count() > 0)
                            {
                                foreach (var obj in listclause)
                                {
                                    if (obj != null)
                                    {
                                        // Each key costs one table lookup; an unknown key yields
                                        // null, which is added as is, and a clause listed by
                                        // several tags is added once per tag.
                                        var item = GetClauseItemDetails(tenantID, obj.RowKey);
                                        lstclauselanguage.Add(item);
                                    }
                                }
                            }
                            // A tag's clauses are added once, however many of the values match it.
                            count++;
                        }
                    }                   
                    count = 0;
                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "General : GetClauseLanguageBytagctypeandtemp", tenantID, contracttypeandtemp);
                
            }
            // After a failure the clauses collected before it are still returned, so the list may
            // be partial.
            return lstclauselanguage;
        }
        /// <summary>
        /// Clauses the user created or last modified, by the same OR filter as the other
        /// created-or-modified queries; the result is not sorted.
        /// </summary>
        public IEnumerable<ClauseLanguageEntity> GetClauseLanguageCreatedOrModifiedBy(string tenantID, string userName)
        {
            IEnumerable<ClauseLanguageEntity> lstclauselanguage = new List<ClauseLanguageEntity>();
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var objTable = objTableStorage.GetTableReference("ClauseLanguage");
                objTable.CreateIfNotExists();
                
                var query = new TableQuery<ClauseLanguageEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID), "and", TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("ModifiedBy", "eq", userName),
                    "or", TableQuery.GenerateFilterCondition("CreatedBy", "eq", userName))));
                lstclauselanguage = objTable.ExecuteQuery(query);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "General : GetClauseLanguageBytagctypeandtemp", tenantID, userName);
                // Returns null on failure even though the variable starts as an empty list.
                return null;
            }
            return lstclauselanguage;
        }
        /// <summary>
        /// Returns the RowKeys of clauses marked Required for one contract template, gathered from
        /// the account's ContractTemplate tag records.
        /// </summary>
        public List<string> GetClauseByContractTemplate(string accountid, string contracttemplate)
        {
            IEnumerable<ClauseTagEntity> objclausetag = null;
            var objreurnlist = new List<string>();
            try
            {
                objclausetag = GetClauseTaggByObjectType(accountid, "ContractTemplate");
                // A null result from a failed read makes Count() throw, which is logged, and the
                // empty list is returned.
                if (objclausetag.Count() > 0)
                {
                    // ObjectValue holds a ';'-separated list whose parts are trimmed and must
                    // equal contracttemplate exactly, so "NDA; MSA" matches "MSA" but not "MS";
                    // this is stricter than the substring test in
                    // GetClauseLanguageBytagctypeandtemp.
                    objclausetag = objclausetag.Where(a => a.ObjectValue.Split(';').Any(p => p.Trim() == contracttemplate));
                    if (objclausetag.Count() != 0)
                    {
                        foreach (var ok in objclausetag)
                        {
                            IEnumerable<ClauseLanguageEntity> listclause = null;
                            var objvalue = Convert.ToString(ok.Tags);
                            XDocument xDoc = XDocument.Parse(objvalue);
                            if (xDoc.Root != null)
                            {

                                // Each language element yields its RowKey and, in Status, the text
                                // of its seletedoption element; these entities only carry the two
                                // values and are not written anywhere.
                                listclause = xDoc.Root.Elements("language").Select(r => new ClauseLanguageEntity
                                {
                                    RowKey = ((string)r.Element("RowKey")),
                                    Status = ((string)r.Element("seletedoption")),

                                }).ToList();
                                foreach (var ikl in listclause)
                                {
                                    if (ikl != null)
                                    {

                                        // Only the exact, case-sensitive value "Required" is kept;
                                        // a clause required by several matching tags appears once
                                        // per tag.
                                        if (ikl.Status == "Required")
                                        {
                                            objreurnlist.Add(ikl.RowKey);

                                        }
                                    }
                                }
                            }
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
                objErrorLog.LogError(ex, "ClauseManager : GetClauseByContractTemplate", accountid, contracttemplate);

            }
            // Holds the keys gathered before any failure, so it may be partial or empty, but it is
            // never null.
            return objreurnlist;
        }
        #endregion
    }
}
