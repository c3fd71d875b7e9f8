/*
 * Reads and writes issue records in the Azure Table named "Issues", keyed by tenant or account ID
 * as PartitionKey and issue ID as RowKey. Each method follows the same pattern: re-create the
 * storage or log helper if its field is null, build a TableQuery or entity, call the storage
 * wrapper, and catch every exception. On failure, the error is logged with the method name and
 * arguments. Readers then return null, and writers return false.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvivik.eContracts365.General
{
    public class IssueManager
    {
        /// <summary>
        /// Shared storage helper used by every method; each method re-creates it when it is null
        /// before use.
        /// </summary>
        TableStorageHandler objTableStorage = new TableStorageHandler();
        /// <summary>
        /// Error logger used only inside catch blocks; it is null-checked again there so that
        /// logging can still run.
        /// </summary>
        eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();

        public IssueManager()
        {
            objTableStorage = new TableStorageHandler();
            objErrorLog = new eContracts365ErrorLog();
        }

        public void Dispose()
        {
            new IssueManager();

            this.objTableStorage.Dispose();
        }

        /// <summary>
        /// Returns every issue in the tenant's partition, in the order the table returns them. The
        /// query is lazy, so it runs when the caller enumerates it. A storage error during that
        /// enumeration is therefore raised to the caller and not caught here. Returns null if
        /// building the reference or query throws.
        /// </summary>
        public IEnumerable<IssuesEntity> GetIssues(string tenantID)
        {
            IEnumerable<IssuesEntity> objIssueList = null;
            try
            {

                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable _TableReference = objTableStorage.GetTableReference("Issues");
                // The table is created on first read, so an empty tenant gets an empty sequence
                // rather than a missing-table error.
                _TableReference.CreateIfNotExists();

                TableQuery<IssuesEntity> _TableQuery = new TableQuery<IssuesEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID));

                objIssueList = _TableReference.ExecuteQuery(_TableQuery);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "IssueManager : GetIssues", tenantID, LogPriority.High.ToString(), ModuleType.CoreFramework.ToString(), LogType.Error.ToString());
            }
            return objIssueList;
        }

        /// <summary>
        /// startIndex is a 1-based page number. Paging is done in memory over the whole partition
        /// after it is downloaded, not by the table service.
        /// </summary>
        public IEnumerable<IssuesEntity> GetIssues(string tenantID, int pageSize, int startIndex)
        {
            IEnumerable<IssuesEntity> objIssueList = null;
            // Example: startIndex 3, pageSize 10 gives skipRows 20, so rows 21 to 30 are taken. If
            // startIndex is 0 or less, skipRows is zero or negative, and Skip then skips nothing.
            int skipRows = (startIndex - 1) * pageSize;
            try
            {

                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable _TableReference = objTableStorage.GetTableReference("Issues");
                _TableReference.CreateIfNotExists();

                TableQuery<IssuesEntity> _TableQuery = new TableQuery<IssuesEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID));

                // Skip and Take run before the sort, so rows are paged in the table's own key
                // order. Only the rows inside the selected page are then sorted by IssueName.
                objIssueList = OrderByHelper.OrderBy(_TableReference.ExecuteQuery(_TableQuery).Skip(skipRows).Take(pageSize), "IssueName");
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "IssueManager : GetIssues", tenantID, LogPriority.High.ToString(), ModuleType.CoreFramework.ToString(), LogType.Error.ToString(), Convert.ToString(pageSize), Convert.ToString(startIndex));
            }
            return objIssueList;
        }

        /// <summary>
        /// Looks up one issue by its full key (PartitionKey plus RowKey). Returns null when no row
        /// matches, and also when an exception is caught.
        /// </summary>
        public IssuesEntity GetIssueDetails(string tenantID, string issueID)
        {
            IssuesEntity objIssue = null;
            try
            {

                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable _TableReference = objTableStorage.GetTableReference("Issues");
                _TableReference.CreateIfNotExists();

                TableQuery<IssuesEntity> _TableQuery = new TableQuery<IssuesEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID), "and", TableQuery.GenerateFilterCondition("RowKey", "eq", issueID)));

                IEnumerable<IssuesEntity> objIssueList = _TableReference.ExecuteQuery(_TableQuery);

                // The Count check guards an empty result; when no row matches, objIssue stays
                // null.
                if (objIssueList.Count() > 0)
                    objIssue = objIssueList.FirstOrDefault();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "IssueManager : GetIssueDetails", tenantID, LogPriority.High.ToString(), ModuleType.CoreFramework.ToString(), LogType.Error.ToString(), issueID);
            }
            return objIssue;
        }

        /// <summary>
        /// Filters the tenant's partition by the ContractID column. This check runs inside the
        /// table service, but it is not a key lookup.
        /// </summary>
        public IEnumerable<IssuesEntity> GetIssuesByContractID(string tenantID, string contractID)
        {
            IEnumerable<IssuesEntity> objIssueList = null;
            try
            {

                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable _TableReference = objTableStorage.GetTableReference("Issues");
                _TableReference.CreateIfNotExists();

                TableQuery<IssuesEntity> _TableQuery = new TableQuery<IssuesEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID), "and", TableQuery.GenerateFilterCondition("ContractID", "eq", contractID)));

                objIssueList = _TableReference.ExecuteQuery(_TableQuery);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "IssueManager : GetIssuesByContractID", tenantID, LogPriority.High.ToString(), ModuleType.CoreFramework.ToString(), LogType.Error.ToString(), contractID);
            }
            return objIssueList;
        }
        /// <summary>
        /// The Resolved value is stored and compared as a string. The argument must equal the
        /// stored text exactly; for example, "true" does not match "True".
        /// </summary>
        public IEnumerable<IssuesEntity> GetIssuesByResolvedStatus(string tenantID, string isResolved)


        {
            IEnumerable<IssuesEntity> objIssueList = null;
            try
            {

                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable _TableReference = objTableStorage.GetTableReference("Issues");
                _TableReference.CreateIfNotExists();

                TableQuery<IssuesEntity> _TableQuery = new TableQuery<IssuesEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID), "and", TableQuery.GenerateFilterCondition("Resolved", "eq", isResolved)));

                objIssueList = _TableReference.ExecuteQuery(_TableQuery);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "IssueManager : GetIssuesByResolvedStatus", tenantID, LogPriority.High.ToString(), ModuleType.CoreFramework.ToString(), LogType.Error.ToString(), isResolved);
            }
            return objIssueList;
        }

        /// <summary>
        /// Returns issues in the tenant's partition whose Resolved value equals status and whose
        /// AssignTo value equals assignedto.
        /// </summary>
        public IEnumerable<IssuesEntity> GetIssuesByAssignedToStatus(string tenantID, string status, string assignedto)
        {
            IEnumerable<IssuesEntity> objIssueList = null;
            try
            {

                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable _TableReference = objTableStorage.GetTableReference("Issues");
                _TableReference.CreateIfNotExists();

                TableQuery<IssuesEntity> _TableQuery = new TableQuery<IssuesEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID), "and", TableQuery.GenerateFilterCondition("Resolved", "eq", status)));
                // TableQuery.Where replaces the filter rather than adding to it. So the existing
                // FilterString is combined with the AssignTo condition by hand, giving
                // PartitionKey and Resolved and AssignTo.
                _TableQuery = _TableQuery.Where(TableQuery.CombineFilters(_TableQuery.FilterString, "and", TableQuery.GenerateFilterCondition("AssignTo", "eq", assignedto)));
                objIssueList = _TableReference.ExecuteQuery(_TableQuery);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "IssueManager : GetIssuesByAssignedToStatus", tenantID, LogPriority.High.ToString(), ModuleType.CoreFramework.ToString(), LogType.Error.ToString(), status, assignedto);
            }
            return objIssueList;
        }

        /// <summary>
        /// Stores a new issue under the given account. The caller's entity object is changed in
        /// place: its keys are overwritten before the insert.
        /// </summary>
        public bool CreateIssue(string accountID, IssuesEntity issueRecord)
        {
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                issueRecord.PartitionKey = accountID;
                // RowKey always comes from the storage helper, so any RowKey the caller set is
                // discarded.
                issueRecord.RowKey = objTableStorage.GenerateRowKey();
                objTableStorage.InsertItem("Issues", issueRecord, true);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                // The failing record is serialized to XML so the log holds its full contents.
                // Write failures are logged as Critical, while most reads are logged as High.
                System.IO.StringWriter sw = new System.IO.StringWriter();
                System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(issueRecord.GetType());
                xs.Serialize(sw, issueRecord);
                objErrorLog.LogError(ex, "IssueManager : CreateIssue", accountID, LogPriority.Critical.ToString(), ModuleType.CoreFramework.ToString(), LogType.Error.ToString(), sw.ToString());
                return false;
            }
        }

        /// <summary>
        /// Changes only the Resolved column of one issue, identified by accountID and issueID,
        /// without reading it first.
        /// </summary>
        public bool UpdateIssueStatus(string accountID, string issueID, string status)
        {
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                // The entity carries just the two keys and Resolved, so the other columns are not
                // part of the request.
                DynamicTableEntity objIssues = new DynamicTableEntity(accountID, issueID);
                objIssues.Properties["Resolved"] = new EntityProperty(status);
                // The wildcard ETag matches any stored version, so the write goes through even if
                // the row changed since the caller last read it.
                objIssues.ETag = "*";
                objTableStorage.Merge("Issues", objIssues, true);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "IssueManager : UpdateIssueStatus", accountID, LogPriority.Critical.ToString(), ModuleType.CoreFramework.ToString(), LogType.Error.ToString(), issueID, status);
                return false;
            }
        }

        /// <summary>
        /// Sends the caller's entity with its keys forced to accountID and issueID. As in
        /// UpdateIssueStatus, the wildcard ETag makes the write unconditional.
        /// </summary>
        public bool UpdateIssue(string accountID, string issueID, IssuesEntity issueRecord)
        {
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                issueRecord.PartitionKey = accountID;
                issueRecord.RowKey = issueID;
                issueRecord.ETag = "*";
                objTableStorage.Merge("Issues", issueRecord, true);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                System.IO.StringWriter sw = new System.IO.StringWriter();
                System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(issueRecord.GetType());
                xs.Serialize(sw, issueRecord);
                objErrorLog.LogError(ex, "IssueManager : UpdateIssue", accountID, LogPriority.Critical.ToString(), ModuleType.CoreFramework.ToString(), LogType.Error.ToString(), issueID, sw.ToString());
                return false;
            }
        }

        /// <summary>
        /// Unlike UpdateIssue, the ETag is left as the caller set it, so the outcome depends on the
        /// ETag the record carries. This failure is logged as High, not Critical.
        /// </summary>
        public bool ReplaceIssue(string accountID, string issueID, IssuesEntity issueRecord)
        {
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                issueRecord.PartitionKey = accountID;
                issueRecord.RowKey = issueID;
                objTableStorage.Replace("Issues", issueRecord, true);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                System.IO.StringWriter sw = new System.IO.StringWriter();
                System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(issueRecord.GetType());
                xs.Serialize(sw, issueRecord);
                objErrorLog.LogError(ex, "IssueManager : ReplaceIssue", accountID, LogPriority.High.ToString(), ModuleType.CoreFramework.ToString(), LogType.Error.ToString(), issueID , sw.ToString());
                return false;
            }
        }

        /// <summary>
        /// Reads the issue by its full key first, then passes the fetched entity to Delete.
        /// </summary>
        public bool DeleteIssue(string tenantID, string issueID)
        {
            try
            {
                IssuesEntity objIssue = null;
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable _TableReference = objTableStorage.GetTableReference("Issues");
                _TableReference.CreateIfNotExists();

                TableQuery<IssuesEntity> _TableQuery = new TableQuery<IssuesEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID), "and", TableQuery.GenerateFilterCondition("RowKey", "eq", issueID)));

                // First throws when no row matches. That exception is caught below, so deleting a
                // missing issue is logged and returns false.
                objIssue = _TableReference.ExecuteQuery(_TableQuery).First();
                objTableStorage.Delete("Issues", objIssue, true);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "IssueManager : DeleteIssue", tenantID, LogPriority.Critical.ToString(), ModuleType.CoreFramework.ToString(), LogType.Error.ToString(), issueID);
                return false;
            }
        }
    }
}
