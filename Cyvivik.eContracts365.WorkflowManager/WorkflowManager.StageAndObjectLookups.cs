/*
 * Looks up single records in Azure Table storage by tenant. The tenant ID is the partition key,
 * and each lookup adds further equality filters. Both methods lazily create the shared table
 * handler and error logger fields on first use. Any exception is logged with the tenant and the
 * lookup keys, then swallowed, so callers get null both for "not found" and for a failure.
 */
using System;
using System.Linq;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;

namespace Cyvivik.eContracts365.WorkflowManager
{
    /// <summary>
    /// This will has all methods related to Workflows
    /// </summary>
    public partial class WorkflowManager
    {
        #region Workflow Stage

        /// <summary>
        /// This method will get particular workflow state from DB
        /// </summary>
        /// <param name="tenantID">Tenant ID</param>
        /// <param name="stageID">Stage ID</param>
        /// <returns></returns>

        public WorkflowStageEntity GetWorkflowStageById(string tenantID, string stageID)
        {
            // Stays null unless a matching row is read, so this null is what callers see for a
            // miss or a caught exception.
            WorkflowStageEntity objWorkflowStage = null;
            try
            {
                // Created on demand because the field is shared with the class's other methods,
                // which may or may not have set it already.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var tabClient = objTableStorage.GetTableReference("WorkflowStages");
                // Ensures the table exists before querying, so a fresh storage account yields an
                // empty result instead of a missing-table error.
                tabClient.CreateIfNotExists();

                // With tenant "T1" and stage "S1" the filter becomes "(PartitionKey eq 'T1') and
                // (RowKey eq 'S1')", a point lookup that matches at most one row.
                TableQuery<WorkflowStageEntity> queryCondition = new TableQuery<WorkflowStageEntity>().Where(
                TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal,tenantID),
                TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal,stageID)));
                var queryResult = tabClient.ExecuteQuery(queryCondition);


                // An empty result skips the assignment and leaves the method returning null.
                if (queryResult.Count() > 0)
                    objWorkflowStage = queryResult.FirstOrDefault();
            }
            catch (Exception e)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(e, "WorkflowManager : GetWorkflowStageById", tenantID, LogPriority.MEDIUM.ToString(),
                    ModuleType.ASTRACK.ToString(), LogType.DB.ToString(), stageID);
            }
            return objWorkflowStage;
        }

        #endregion

        #region Get Workflows

        /// <summary>
        /// This method will get the workflow of an object with the given status from DB
        /// </summary>
        /// <param name="tenantID">Tenant ID</param>
        /// <param name="wobject">Workflow object name</param>
        /// <param name="wobjectid">Workflow object ID</param>
        /// <param name="status">Workflow status</param>
        public WorkflowEntity GetWorkflowByObjectAndStatus(string tenantID, string wobject, string wobjectid, string status)
        {
            WorkflowEntity objWorkflow = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var tabClient = objTableStorage.GetTableReference("Workflows");
                tabClient.CreateIfNotExists();

                // Later calls wrap this string, giving ((PartitionKey and Object) and ObjectID)
                // and Status. Every value must match exactly.
                string CombineFilterQuery = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), TableOperators.And, TableQuery.GenerateFilterCondition("Object", QueryComparisons.Equal, wobject));
                CombineFilterQuery = TableQuery.CombineFilters(CombineFilterQuery, TableOperators.And, TableQuery.GenerateFilterCondition("ObjectID", QueryComparisons.Equal, wobjectid));
                CombineFilterQuery = TableQuery.CombineFilters(CombineFilterQuery, TableOperators.And, TableQuery.GenerateFilterCondition("Status", QueryComparisons.Equal, status));
                TableQuery<WorkflowEntity> queryCondition = new TableQuery<WorkflowEntity>().Where(CombineFilterQuery);

                var queryResult = tabClient.ExecuteQuery(queryCondition);
                // First throws when nothing matches, so a miss goes through the catch below, is
                // logged, and returns null. If several rows match, only the first one returned by
                // the service is used.
                objWorkflow = queryResult.First();
            }
            catch (Exception e)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logs the object name and ID but not the status, so log entries for different
                // statuses of one object look alike.
                objErrorLog.LogError(e, "WorkflowManager : GetWorkflowByObjectAndStatus", tenantID, LogPriority.MEDIUM.ToString(),
                    ModuleType.ASTRACK.ToString(), LogType.DB.ToString(), wobject,wobjectid);
            }
            return objWorkflow;
        }

        #endregion 

    }
}
