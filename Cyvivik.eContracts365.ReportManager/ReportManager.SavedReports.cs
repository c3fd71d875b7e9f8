/*
 * Reads and writes saved report records in the UserSavedReports table, where the account or tenant
 * ID is the PartitionKey and the report ID is the RowKey, and builds a pending-activity list from
 * the Workflows and DocumentInSignature tables. Each method that talks to storage first creates
 * the shared tbl handler if it is null; the query methods then get a table reference and create
 * the table if it is missing. Queries start with an equality filter on the partition and add
 * further equality filters, some of them only when their argument is non-empty. Exceptions are
 * caught and logged through the shared objErrorLog, which is created on first use. After a
 * failure, readers return null, false or a partial list, and writers return false.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Cyvivik.eContracts365.ReportManager
{
    public partial class ReportManager
    {
        /// <summary>
        /// To Get Contract Activity details.
        /// </summary>
        /// <param name="accountID">string</param>
        /// <returns>List<ContractPendingActivity></returns>
        public List<ContractPendingActivity> ContractPendingActivity(string accountID)
        {
            // Starts as an empty list, so a failure in the first query still returns an empty list
            // instead of null. ret is reassigned only after the Union completes, so a failure in
            // the second query returns the review items already collected.
            List<ContractPendingActivity> ret = new List<ContractPendingActivity>();
            try
            {
                // tbl is a field shared by every method in this class part and is created on first
                // use; later calls reuse the same handler.
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                Microsoft.WindowsAzure.Storage.Table.CloudTable tbl1 = tbl.GetTableReference("Workflows");
                // Creating the table when it is missing lets the query run against a new account's
                // storage and return no rows instead of failing on an absent table.
                tbl1.CreateIfNotExists();
                string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                string filterStatus = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("Status", QueryComparisons.Equal, "In Progress"), TableOperators.Or, TableQuery.GenerateFilterCondition("Status", QueryComparisons.Equal, "Stopped"));
                string filterWorkflowTypeReview = TableQuery.GenerateFilterCondition("WorkflowType", QueryComparisons.Equal, "Document Review");

                filter = TableQuery.CombineFilters(filter, TableOperators.And, filterStatus);
                // For accountID "A1" the final filter reads ((PartitionKey eq 'A1') and ((Status
                // eq 'In Progress') or (Status eq 'Stopped'))) and (WorkflowType eq 'Document
                // Review'). CombineFilters wraps each side in parentheses, which keeps the Or
                // grouped inside the And.
                filter = TableQuery.CombineFilters(filter, TableOperators.And, filterWorkflowTypeReview);

                TableQuery<WorkflowEntity> queryWorkflow = new TableQuery<WorkflowEntity>().Where(filter);
                var queryWorkflow1 = tbl1.ExecuteQuery(queryWorkflow);

                // Each matching workflow becomes a "Review" item; ActivityType, status, parent and
                // object fields are copied from the workflow row.
                ret = queryWorkflow1.Select(u => new ContractPendingActivity
                {
                    RowKey = u.RowKey,
                    WorkflowTitle = "Review",
                    ActivityType = u.WorkflowType,
                    Status = u.Status,
                    ParentObj = u.ParObject,
                    ParentObjID = u.ParObjectID,
                    Object = u.Object,
                    ObjectID = u.ObjectID
                }).ToList();

                tbl1 = tbl.GetTableReference("DocumentInSignature");
                tbl1.CreateIfNotExists();
                string filterReview = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // Signature rows are matched only on partition and the "In Progress" status; no
                // Stopped status and no type condition apply here.
                filterReview = TableQuery.CombineFilters(filterReview, TableOperators.And, TableQuery.GenerateFilterCondition("Status", QueryComparisons.Equal, "In Progress"));

                TableQuery<DocumentInSignature> query = new TableQuery<DocumentInSignature>().Where(filterReview);
                var signature = tbl1.ExecuteQuery(query);

                // Signature rows become "Sign" items with empty activity, parent and object
                // fields, and ObjectID carries the contract ID. They follow the review items, and
                // Union drops any elements that ContractPendingActivity's equality treats as
                // duplicates.
                ret = ret.Union(signature.Select(u => new ContractPendingActivity
                {
                    RowKey = u.RowKey,
                    WorkflowTitle = "Sign",
                    ActivityType = "",
                    Status = u.Status,
                    ParentObj = "",
                    ParentObjID = "",
                    Object = "",
                    ObjectID = u.ContractID,
                })).ToList();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logged with Critical priority; the method still returns whatever ret held when
                // the exception occurred.
                objErrorLog.LogError(ex, "ReportManager : GetContractActivity", accountID, LogPriority.Critical.ToString(), ModuleType.Contracts.ToString(), LogType.Error.ToString());
            }
            return ret;
        }

        /// <summary>
        /// Get UserSavedReports
        /// </summary>
        /// <param name="tenantID">string</param>
        /// <returns>IEnumerable<UserSavedReportsEntity></returns>
        public IEnumerable<UserSavedReportsEntity> GetUserSavedReports(string tenantID)
        {
            // Stays null if the reference, table creation or query setup throws, so callers
            // receive null rather than an empty sequence on failure.
            IEnumerable<UserSavedReportsEntity> ret = null;
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                Microsoft.WindowsAzure.Storage.Table.CloudTable userSavedReportstable = tbl.GetTableReference("UserSavedReports");
                userSavedReportstable.CreateIfNotExists();
                // Filters only on PartitionKey, so every saved report of the tenant is returned
                // regardless of ReportFor, creator or business area.
                TableQuery<UserSavedReportsEntity> query = new TableQuery<UserSavedReportsEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID));
                // The sequence from ExecuteQuery is returned without ToList, so the storage rows
                // are fetched when the caller enumerates it.
                ret = userSavedReportstable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : GetUserSavedReports", tenantID, LogPriority.Critical.ToString(), ModuleType.Reports.ToString(), LogType.Error.ToString());
            }
            return ret;
        }

        /// <summary>
        /// Get User saved reports by parent
        /// </summary>
        /// <param name="tenantID"></param>
        /// <param name="parentname"></param>
        /// <returns></returns>
        public IEnumerable<UserSavedReportsEntity> GetUserSavedReportsByParent(string tenantID, string parentname)
        {
            IEnumerable<UserSavedReportsEntity> ret = null;
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                Microsoft.WindowsAzure.Storage.Table.CloudTable userSavedReportstable = tbl.GetTableReference("UserSavedReports");
                userSavedReportstable.CreateIfNotExists();
                // Both conditions are exact, case-sensitive equality matches, so parentname must
                // equal the stored ParentReportName character for character.
                TableQuery<UserSavedReportsEntity> query = new TableQuery<UserSavedReportsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID),
                                                                                                                                    TableOperators.And,
                                                                                                                                    TableQuery.GenerateFilterCondition("ParentReportName", QueryComparisons.Equal, parentname)));
                ret = userSavedReportstable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : GetUserSavedReportsByParent", tenantID, LogPriority.Critical.ToString(), ModuleType.Reports.ToString(), LogType.Error.ToString());
            }
            return ret;
        }

        /// <summary>
        /// Validate if Report Name is unique
        /// </summary>
        /// <param name="accountId">string</param>
        /// <param name="reportName">string</param>
        /// <returns>bool</returns>
        public bool IsSavedReportNamePresent(string accountId, string reportFor, string reportName)
        {
            // Defaults to false, which is also the result when anything throws, so a storage
            // failure reads as "name not present".
            bool ret = false;
            IEnumerable<UserSavedReportsEntity> savedReportRecordsList = null;
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                Microsoft.WindowsAzure.Storage.Table.CloudTable userSavedDashboardWidgetstable = tbl.GetTableReference("UserSavedReports");
                userSavedDashboardWidgetstable.CreateIfNotExists();

                string filter = TableQuery.GenerateFilterCondition("ReportFor", QueryComparisons.Equal, reportFor);
                string filterPartition = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountId);
                // The query narrows the results to the account's reports for the given ReportFor
                // value. The name itself is compared afterwards in memory, where trimming and case
                // folding are possible.
                string filterforAccount = TableQuery.CombineFilters(filterPartition, TableOperators.And, filter);

                TableQuery<UserSavedReportsEntity> query = new TableQuery<UserSavedReportsEntity>().Where(filterforAccount);

                savedReportRecordsList = userSavedDashboardWidgetstable.ExecuteQuery(query);

                // Count() walks the query results; an empty result leaves ret false without
                // running the name comparison.
                if (savedReportRecordsList != null && savedReportRecordsList.Count() != 0)
                {
                    // Both sides are lowercased and trimmed, so " Q1 Report" and "q1 report "
                    // count as the same name. A null reportName or stored ReportName throws when
                    // the match is counted, and the catch then leaves the result false.
                    var savedReport = savedReportRecordsList.Where(x => x.ReportName.ToLower().Trim() == reportName.ToLower().Trim());
                    if (savedReport != null && savedReport.Count() != 0)
                        ret = true;
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The log entry carries reportFor and reportName as extra values, along with the
                // account ID.
                objErrorLog.LogError(ex, "ReportManager : IsSavedReportNamePresent", accountId, LogPriority.Critical.ToString(), ModuleType.UserClassification.ToString(), LogType.Error.ToString(), reportFor, reportName);
            }
            return ret;
        }

        /// <summary>
        /// Validate if Report Name is unique
        /// </summary>
        /// <param name="accountId">string</param>
        /// <param name="reportName">string</param>
        /// <returns>bool</returns>
        public bool IsSavedReportNamePresent(string accountId, string reportFor, string reportName, string businessAreaPath)
        {
            bool ret = false;
            IEnumerable<UserSavedReportsEntity> savedReportRecordsList = null;
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                Microsoft.WindowsAzure.Storage.Table.CloudTable userSavedDashboardWidgetstable = tbl.GetTableReference("UserSavedReports");
                userSavedDashboardWidgetstable.CreateIfNotExists();

                string filter = TableQuery.GenerateFilterCondition("ReportFor", QueryComparisons.Equal, reportFor);
                string filterPartition = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountId);
                string filterforAccount = TableQuery.CombineFilters(filterPartition, TableOperators.And, filter);

                // A null or empty businessAreaPath adds no condition, so the name is checked
                // across every business area of that ReportFor. Otherwise, only reports stored
                // with exactly that path are compared.
                if (!string.IsNullOrEmpty(businessAreaPath))
                {
                    filterforAccount = TableQuery.CombineFilters(filterforAccount, TableOperators.And, TableQuery.GenerateFilterCondition("BusinessAreaPath", QueryComparisons.Equal, businessAreaPath));
                }

                TableQuery<UserSavedReportsEntity> query = new TableQuery<UserSavedReportsEntity>().Where(filterforAccount);

                savedReportRecordsList = userSavedDashboardWidgetstable.ExecuteQuery(query);

                if (savedReportRecordsList != null && savedReportRecordsList.Count() != 0)
                {
                    // Same trimmed, case-insensitive comparison as the three-argument overload,
                    // applied to the possibly narrower result set.
                    var savedReport = savedReportRecordsList.Where(x => x.ReportName.ToLower().Trim() == reportName.ToLower().Trim());
                    if (savedReport != null && savedReport.Count() != 0)
                        ret = true;
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : IsSavedReportNamePresent", accountId, LogPriority.Critical.ToString(), ModuleType.UserClassification.ToString(), LogType.Error.ToString(), reportFor, reportName);
            }
            return ret;
        }

        /// <summary>
        /// Get user saved reports
        /// </summary>
        /// <param name="tenantID"></param>
        /// <param name="reportFor"></param>
        /// <param name="userID"></param>
        /// <returns></returns>
        public IEnumerable<UserSavedReportsEntity> GetUserSavedReports(string tenantID, string reportFor, string userID, string businessAreaPath)
        {
            // Null on failure, as in the one-argument GetUserSavedReports.
            IEnumerable<UserSavedReportsEntity> ret = null;
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                Microsoft.WindowsAzure.Storage.Table.CloudTable userSavedReportstable = tbl.GetTableReference("UserSavedReports");
                userSavedReportstable.CreateIfNotExists();
                string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);
                // reportFor is always applied: an empty value still adds the condition ReportFor
                // eq '' and matches only rows stored with an empty ReportFor.
                filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("ReportFor", QueryComparisons.Equal, reportFor));

                // userID and businessAreaPath are optional narrowing filters, and an empty value
                // means every creator or every area. For tenant "T1", reportFor "R", userID "" and
                // path "P", the filter is ((PartitionKey eq 'T1') and (ReportFor eq 'R')) and
                // (BusinessAreaPath eq 'P').
                if (!string.IsNullOrEmpty(userID))
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("CreatedBy", QueryComparisons.Equal, userID));
                }

                if (!string.IsNullOrEmpty(businessAreaPath))
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("BusinessAreaPath", QueryComparisons.Equal, businessAreaPath));
                }

                TableQuery<UserSavedReportsEntity> query = new TableQuery<UserSavedReportsEntity>().Where(filter);
                ret = userSavedReportstable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : GetUserSavedReports", tenantID, LogPriority.Critical.ToString(), ModuleType.UserClassification.ToString(), LogType.Error.ToString(), reportFor, userID);
            }
            return ret;
        }

        /// <summary>
        /// Returns User Saved Report details
        /// </summary>
        /// <param name="tenantID">string</param>
        /// <param name="reportID">string</param>
        /// <returns>UserSavedReportEntity</returns>
        public UserSavedReportsEntity GetUserSavedReportDetails(string tenantID, string reportID)
        {
            // Null both when no report matches and when the lookup fails, so callers can't tell
            // the two apart from the result alone.
            UserSavedReportsEntity ret = null;
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                Microsoft.WindowsAzure.Storage.Table.CloudTable userSavedReportstable = tbl.GetTableReference("UserSavedReports");
                userSavedReportstable.CreateIfNotExists();
                // PartitionKey together with RowKey identifies at most one entity, so this query
                // yields zero or one row.
                TableQuery<UserSavedReportsEntity> query = new TableQuery<UserSavedReportsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID),
                                                                                                                                TableOperators.And,
                                                                                                                                TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, reportID)));

                IEnumerable<UserSavedReportsEntity> result = userSavedReportstable.ExecuteQuery(query);
                // Count() runs the query first; FirstOrDefault then takes the single row if one
                // was found.
                if (result.Count() > 0)
                    ret = result.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : GetUserSavedReportDetails", tenantID, LogPriority.Critical.ToString(), ModuleType.Reports.ToString(), LogType.Error.ToString(), reportID);
            }
            return ret;
        }

        /// <summary>
        /// Create User Saved Report
        /// </summary>
        /// <param name="accountID">string</param>
        /// <param name="savedReportRecord">UserSavedReportsEntity</param>
        /// <returns>bool</returns>
        public bool CreateUserSavedReport(string accountID, UserSavedReportsEntity savedReportRecord)
        {
            try
            {
                if (tbl == null)
                    tbl = new TableStorageHandler();

                // Null or empty values in the three business-area fields are replaced by empty
                // strings before saving, so the stored record holds "" rather than null for them.
                if (string.IsNullOrEmpty(savedReportRecord.BusinessAreaPath))
                    savedReportRecord.BusinessAreaPath = "";

                if (string.IsNullOrEmpty(savedReportRecord.SelectedBusinessArea))
                    savedReportRecord.SelectedBusinessArea = "";

                if (string.IsNullOrEmpty(savedReportRecord.SelectedBusinessAreaIds))
                    savedReportRecord.SelectedBusinessAreaIds = "";

                // The caller's record is modified in place. Its keys and timestamps are
                // overwritten, so any PartitionKey or RowKey already set on it is ignored, and the
                // account ID becomes the partition that every reader here filters on.
                savedReportRecord.PartitionKey = accountID;
                savedReportRecord.RowKey = tbl.GenerateRowKey();
                // Created and Modified come from two separate UtcNow reads and may differ by a few
                // ticks.
                savedReportRecord.Created = DateTime.UtcNow;
                savedReportRecord.Modified = DateTime.UtcNow;
                tbl.InsertItem("UserSavedReports", savedReportRecord, true);

                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // On failure the whole record is serialized to XML and attached to the
                // Low-priority log entry. The method then returns false instead of rethrowing.
                StringWriter stringwriter = new StringWriter();
                var serializer = new XmlSerializer(savedReportRecord.GetType());
                serializer.Serialize(stringwriter, savedReportRecord);
                objErrorLog.LogError(ex, "ReportManager : CreateUserSavedReport", accountID, LogPriority.Low.ToString(), ModuleType.UserClassification.ToString(), LogType.Error.ToString(), stringwriter.ToString());
                return false;
            }

        }

        /// <summary>
        /// Update User Saved Report.
        /// </summary>
        /// <param name="accountID">string</param>
        /// <param name="reportID">string</param>
        /// <param name="savedReportRecord">UserSavedReportsEntity</param>
        /// <returns>bool</returns>
        public bool UpdateUserSavedReport(string accountID, string reportID, UserSavedReportsEntity savedReportRecord)
        {
            try
            {
                if (tbl == null)
                    tbl = new TableStorageHandler();

                if (string.IsNullOrEmpty(savedReportRecord.BusinessAreaPath))
                    savedReportRecord.BusinessAreaPath = "";

                if (string.IsNullOrEmpty(savedReportRecord.SelectedBusinessArea))
                    savedReportRecord.SelectedBusinessArea = "";

                if (string.IsNullOrEmpty(savedReportRecord.SelectedBusinessAreaIds))
                    savedReportRecord.SelectedBusinessAreaIds = "";

                // The row to change is chosen by accountID and reportID, not by any keys already
                // on the record; the record passed in is modified in place.
                savedReportRecord.PartitionKey = accountID;
                savedReportRecord.RowKey = reportID;
                // An ETag of "*" makes the merge unconditional, so it applies to whatever version
                // is stored, without matching a previously read version.
                savedReportRecord.ETag = "*";

                tbl.Merge("UserSavedReports", savedReportRecord, true);

                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter stringwriter = new StringWriter();
                var serializer = new XmlSerializer(savedReportRecord.GetType());
                serializer.Serialize(stringwriter, savedReportRecord);
                // The log entry carries reportID and the XML form of the record, so the attempted
                // change can be inspected.
                objErrorLog.LogError(ex, "ReportManager : UpdateUserSavedReport", accountID, LogPriority.Low.ToString(), ModuleType.UserClassification.ToString(), LogType.Error.ToString(), reportID, stringwriter.ToString());
                return false;
            }
        }

        /// <summary>
        /// Delete User Saved Report.
        /// </summary>
        /// <param name="tenantID">string</param>
        /// <param name="reportID">string</param>
        /// <returns>bool</returns>
        public bool DeleteUserSavedReport(string tenantID, string reportID)
        {
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                Microsoft.WindowsAzure.Storage.Table.CloudTable userSavedReportstable = tbl.GetTableReference("UserSavedReports");
                userSavedReportstable.CreateIfNotExists();
                // Reading the row by PartitionKey and RowKey first gives Delete the stored entity,
                // including the ETag read from storage.
                TableQuery<UserSavedViewsEntity> query = new TableQuery<UserSavedViewsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID),
                                                                                                                                TableOperators.And,
                                                                                                                                TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, reportID)));

                // First() throws when no row matches, so deleting a report that doesn't exist is
                // logged and returns false.
                UserSavedViewsEntity userSavedReportRecord = userSavedReportstable.ExecuteQuery(query).First();
                tbl.Delete("UserSavedReports", userSavedReportRecord, true);
                return true;

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : DeleteUserSavedReport", tenantID, LogPriority.Low.ToString(), ModuleType.Reports.ToString(), LogType.Error.ToString(), reportID);
                return false;
            }
        }

        /// <summary>
        /// Get all contracts with Request ID.
        /// </summary>
        /// <param name="tenantID">string</param>
        /// <returns>IEnumerable<ContractsEntity></returns>
        public IEnumerable<ContractsEntity> GetRelatedContractsForRequests(string tenantID)
        {
            // Stays null if the cache read or the filtering throws.
            IEnumerable<ContractsEntity> relatedContracts = null;
            try
            {
                // Contracts come from ContractCache for the tenant rather than from a table query
                // in this class.
                CacheManager.ContractCache conCache = new CacheManager.ContractCache();
                var allContracts = conCache.GetContractCache(tenantID).ToList();
                // Keeps only contracts with a non-empty RelatedRequestID, newest Timestamp first,
                // and ToList fixes the result before it is returned. Example: A (RelatedRequestID
                // "R1", older), B (null) and C ("R2", newer) return C then A.
                relatedContracts = allContracts.Where(c => !string.IsNullOrEmpty(c.RelatedRequestID)).
                    OrderByDescending(a => a.Timestamp).ToList();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logged as a Critical Contracts error with an empty extra value.
                objErrorLog.LogError(ex, "ReportManager : GetRelatedContractsForRequests", tenantID, LogPriority.Critical.ToString(), ModuleType.Contracts.ToString(), LogType.Error.ToString(), "");
            }
            return relatedContracts;
        }

    }
}
