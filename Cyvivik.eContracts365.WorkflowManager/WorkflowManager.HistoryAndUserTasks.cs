/*
 * Reads workflow history and workflow task entities from table storage for one tenant or account,
 * and marks a task as viewed when its details are fetched. Each method lazily creates the shared
 * objTableStorage and objErrorLog fields on first use. It builds a filter that starts with a
 * PartitionKey match on the tenant or account ID and adds optional equality clauses. It then
 * refines, sorts and pages the results in memory. Exceptions are logged with the call's arguments
 * and not rethrown, so callers get null or a partly built sequence instead of an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;

namespace Cyvivik.eContracts365.WorkflowManager
{
    /// <summary>
    /// This class provides methods which handles all workflows
    /// </summary>
    public partial class WorkflowManager
    {
        #region Workflows
        /// <summary>
        /// Gets workflow history
        /// </summary>
        /// <param name="tenantID">eContract tenant ID</param>
        /// <param name="workflowID">eContract workflow ID</param>
        /// <returns>List of workflow history</returns>
        public IEnumerable<WorkflowHistoryEntity> GetWorkflowHistory(string tenantID, string workflowID)
        {
            IEnumerable<WorkflowHistoryEntity> workflowHistory = null;
            try
            {
                // The storage handler is created on first use and kept in the field, so later
                // calls on this instance reuse it.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable tableReference = objTableStorage.GetTableReference("WorkflowHistory");
                // The table is created if it is missing, so a query against a fresh store finds an
                // empty table instead of failing.
                tableReference.CreateIfNotExists();
                // PartitionKey holds the tenant ID, so every row returned belongs to that tenant;
                // an empty workflowID returns the history of all the tenant's workflows.
                string query = TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID);
                if (!string.IsNullOrEmpty(workflowID))
                {
                    query = TableQuery.CombineFilters(query, "and", TableQuery.GenerateFilterCondition("WorkflowID", "eq", workflowID));
                }
                var rangeQuery = new TableQuery<WorkflowHistoryEntity>().Where(query);
                // Entries are ordered oldest first by the storage Timestamp.
                workflowHistory = tableReference.ExecuteQuery(rangeQuery).OrderBy(a => a.Timestamp);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "WorkflowManager : GetWorkflowHistory",
               tenantID, LogPriority.Medium.ToString(), ModuleType.Workflow.ToString(), LogType.Exception.ToString(), new string[] { workflowID });
            }
            // Stays null when the query setup throws, because the error is logged rather than
            // rethrown.
            return workflowHistory;
        }
        #endregion

        #region Tasks
        /// <summary>
        /// Gets user tasks
        /// </summary>
        /// <param name="tenantID">eContract tenant ID</param>
        /// <param name="businessAreaLocation">Business area location</param>
        /// <param name="assignTo">User for whom tasks to be fetched</param>
        /// <param name="status">Task status type</param>
        /// <param name="pageSize"></param>
        /// <param name="startIndex"></param>
        /// <returns></returns>
        public IEnumerable<WorkflowTaskEntity> GetUserTasks(string tenantID, string businessAreaLocation, string assignTo, string status, int? pageSize, int? startIndex)
        {
            IEnumerable<WorkflowTaskEntity> taskList = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable tableReference = objTableStorage.GetTableReference("WorkflowTasks");
                tableReference.CreateIfNotExists();
                // AssignTo and Status filters are added only when given, each joined with "and",
                // so empty values widen the query instead of matching blank columns.
                string query = TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID);
                if (!string.IsNullOrEmpty(assignTo))
                {
                    query = TableQuery.CombineFilters(query, "and", TableQuery.GenerateFilterCondition("AssignTo", "eq", assignTo));
                }
                if (!string.IsNullOrEmpty(status))
                {
                    query = TableQuery.CombineFilters(query, "and", TableQuery.GenerateFilterCondition("Status", "eq", status));
                }
                var rangeQuery = new TableQuery<WorkflowTaskEntity>().Where(query);
                // The default order is newest first by storage Timestamp.
                taskList = tableReference.ExecuteQuery(rangeQuery).OrderByDescending(a => a.Timestamp);

                // A location of "All" or empty skips the filter. Otherwise the match is a prefix
                // test, so "Legal" also keeps paths such as "Legal/Contracts", and the list is
                // reordered by DueDate, latest first.
                if (!string.IsNullOrEmpty(businessAreaLocation) && (businessAreaLocation != "All"))
                {
                    taskList = taskList.Where(d => d.BusinessAreaPath.StartsWith(businessAreaLocation)).OrderByDescending(a => a.DueDate);
                }

                #region pagination
                // Paging runs only when both values are present and non-zero; otherwise the whole
                // filtered list is returned.
                if (pageSize != null && startIndex != null)
                {
                    if (pageSize != 0 && startIndex != 0)
                    {
                        //fetch number of records from stating point
                        int startingPoint = (Convert.ToInt32(startIndex) - 1) * Convert.ToInt32(pageSize);
                        //fetch range of records
                        taskList = taskList.Skip(startingPoint).Take(Convert.ToInt32(pageSize)).OrderBy(a => a.DueDate);
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "WorkflowManager : GetUserTasks",
               tenantID, LogPriority.Medium.ToString(), ModuleType.Workflow.ToString(), LogType.Exception.ToString(), new string[] { businessAreaLocation, assignTo, status, Convert.ToString(pageSize), Convert.ToString(startIndex) });
            }
            return taskList;
        }

        /// <summary>
        /// Gets filtered user tasks of account
        /// </summary>
        /// <param name="AccountID"></param>
        /// <param name="AssignTo"></param>
        /// <param name="SearchKeyword"></param>
        /// <param name="CustomQuery"></param>
        /// <param name="SortBy"></param>
        /// <param name="Orderby"></param>
        /// <param name="pageSize"></param>
        /// <param name="startIndex"></param>
        /// <returns></returns>
        public IEnumerable<WorkflowTaskEntity> GetFilteredUserTasks(string accountID, string assignTo, string searchKeyword, string customQuery, string sortBy, string orderBy, int? pageSize, int? startIndex, string HidePastDatesTasks = "No")
        {
            IEnumerable<WorkflowTaskEntity> taskList = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable tableReference = objTableStorage.GetTableReference("WorkflowTasks");
                tableReference.CreateIfNotExists();
                // customFilter collects the OR clauses for one key at a time and is cleared after
                // each key is merged into query.
                string customFilter = string.Empty;
                string query = TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID);
                if (!string.IsNullOrEmpty(assignTo))
                {
                    query = TableQuery.CombineFilters(query, "and", TableQuery.GenerateFilterCondition("AssignTo", "eq", assignTo));
                }

                #region custom filter
                List<string> flitersKeyList = new List<string>();
                // customQuery has the form "key:v1,v2;key2:v3". Values of one key are joined with
                // "or", and each key's group is joined to the query with "and". For example,
                // "Status:Open,Closed;TaskType:Review" gives the account match and (Status Open or
                // Closed) and TaskType Review.
                if (!string.IsNullOrEmpty(customQuery))
                {
                    string[] flitersList = customQuery.Split(';');
                    foreach (string customFilters in flitersList)
                    {
                        // When a segment has no colon, First and Last are the same text, so the
                        // key and the value are the whole segment.
                        string key = customFilters.Split(':').First();
                        string[] innerFilters = customFilters.Split(':').Last().Split(',');
                        foreach (string filter in innerFilters)
                        {
                            // Empty values and "All" add no clause, so a key listing only "All"
                            // does not restrict the query.
                            if (!string.IsNullOrEmpty(filter) && filter != "All")
                            {
                                if (string.IsNullOrEmpty(customFilter))
                                {
                                    customFilter = TableQuery.GenerateFilterCondition(key, QueryComparisons.Equal, filter);
                                }
                                else
                                {
                                    customFilter = TableQuery.CombineFilters(customFilter, TableOperators.Or, TableQuery.GenerateFilterCondition(key, QueryComparisons.Equal, filter));
                                }
                            }
                        }
                        if (!string.IsNullOrEmpty(customFilter))
                        {
                            query = TableQuery.CombineFilters(query, "and", customFilter);
                            // Resetting here keeps the next key's values from being ORed into this
                            // key's group.
                            customFilter = string.Empty;
                        }
                    }
                }
                #endregion

                var rangeQuery = new TableQuery<WorkflowTaskEntity>().Where(query);
                taskList = tableReference.ExecuteQuery(rangeQuery);

                if (HidePastDatesTasks == "Yes")
                {
                    // Keeps only tasks due today or later, comparing against the current UTC date
                    // at midnight.
                    taskList = taskList.Where(u => u.DueDate >= DateTime.UtcNow.Date);
                }

                #region search
                if (!string.IsNullOrEmpty(searchKeyword))
                {
                    // The keyword is matched case-insensitively as a substring of any of these
                    // seven text fields; one match is enough to keep the task.
                    taskList = taskList.Where(u => u.ChangeReqBy.ToLower().Contains(searchKeyword.ToLower()) ||
                           u.Initiator.ToLower().Contains(searchKeyword.ToLower()) ||
                           u.Notes.ToLower().Contains(searchKeyword.ToLower()) ||
                           u.Comment.ToLower().Contains(searchKeyword.ToLower()) ||
                           u.TaskTitle.ToLower().Contains(searchKeyword.ToLower()) ||
                           u.TaskType.ToLower().Contains(searchKeyword.ToLower()) ||
                           u.Status.ToLower().Contains(searchKeyword.ToLower()));
                }
                #endregion

                #region sorting
                if (!string.IsNullOrEmpty(sortBy))
                {
                    if (string.IsNullOrEmpty(orderBy))
                    {
                        // The sort direction defaults to ascending when none is given.
                        orderBy = "ASC";
                    }
                    // ToList runs the table query and the in-memory filters at this point. The
                    // string-based OrderBy receives an expression such as "DueDate ASC", with the
                    // direction uppercased.
                    taskList = taskList.ToList().OrderBy(sortBy + " " + orderBy.ToUpper());
                }
                else
                {
                    // With no sort column, tasks are ordered by DueDate, latest first.
                    taskList = taskList.ToList().OrderByDescending(o => o.DueDate);
                }
                #endregion

                #region pagination
                // Paging applies only when both values are present and non-zero, as in
                // GetUserTasks: startIndex is a 1-based page number.
                if (pageSize != null && startIndex != null && pageSize != 0 && startIndex != 0)
                {
                    // Unlike GetUserTasks, the page keeps the sort order chosen above and is not
                    // re-sorted.
                    taskList = taskList.Skip((Convert.ToInt32(startIndex) - 1) * Convert.ToInt32(pageSize)).Take(Convert.ToInt32(pageSize));
                }
                #endregion
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "WorkflowManager : GetFilteredUserTasks",
               accountID, LogPriority.Medium.ToString(), ModuleType.Workflow.ToString(), LogType.Exception.ToString(), new string[] { assignTo, searchKeyword, customQuery, sortBy, orderBy, Convert.ToString(pageSize), Convert.ToString(startIndex) });
            }
            return taskList;
        }

        /// <summary>
        /// Gets task details with help of task id
        /// </summary>
        /// <param name="tenantID"></param>
        /// <param name="taskID"></param>
        /// <returns></returns>
        public WorkflowTaskEntity GetTaskDetails(string tenantID, string taskID)
        {
            WorkflowTaskEntity workFlowTask = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable tableReference = objTableStorage.GetTableReference("WorkflowTasks");
                tableReference.CreateIfNotExists();
                string query = TableQuery.GenerateFilterCondition("PartitionKey", "eq", tenantID);
                // PartitionKey and RowKey together identify one entity, so the result has at most
                // one task.
                query = TableQuery.CombineFilters(query, "and", TableQuery.GenerateFilterCondition("RowKey", "eq", taskID));
                var rangeQuery = new TableQuery<WorkflowTaskEntity>().Where(query);
                var result = tableReference.ExecuteQuery(rangeQuery);
                // Count() runs the query, and FirstOrDefault takes the single match.
                if (result.Count() > 0)
                    workFlowTask = result.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "WorkflowManager : GetTaskDetails",
                tenantID, LogPriority.Medium.ToString(), ModuleType.Workflow.ToString(), LogType.Exception.ToString(), new string[] { taskID });
            }
            finally
            {
                // This runs after a successful read whether or not anything later fails. Fetching
                // details records that the user viewed the task by setting UserViewed and saving
                // it through UpdateWorkflowTask. If the task was not found or the read threw,
                // nothing is saved.
                if (workFlowTask != null)
                {
                    workFlowTask.UserViewed = "Yes";
                    UpdateWorkflowTask(tenantID, workFlowTask);
                }
            }
            // The returned entity already carries UserViewed set to "Yes" when a task was found.
            return workFlowTask;
        }
        #endregion

    }
}
