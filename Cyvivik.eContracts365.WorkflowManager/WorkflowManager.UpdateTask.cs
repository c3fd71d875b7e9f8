/*
 * Merges changes to an existing workflow task into the "WorkflowTasks" table for an account; on
 * failure it logs the error with an XML copy of the task and does not rethrow.
 */
using System;

namespace Cyvivik.eContracts365.WorkflowManager
{
    using Cyvivik.eContracts365.ErrorLogManager;
    using Cyvivik.eContracts365.General;
    using Cyvivik.eContracts365.StorageHandler;
    using Cyvivik.eContracts365.TableEntities;
    using System.Xml.Serialization;
    using System.IO;


    public partial class WorkflowManager
    {
        //Method to Update Existing WorkflowTask
        public void UpdateWorkflowTask(string accountID, WorkflowTaskEntity workflowTask)
        {
            try
            {
                // Overwrites any caller-set partition key, so the row is addressed under this
                // account.
                workflowTask.PartitionKey = accountID;
                objTableStorage.Merge("WorkflowTasks", workflowTask, true);
            }
            catch (Exception ex)
            {
                // The error logger is created on first failure, then reused.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The XML copy records the exact data that failed to merge.
                StringWriter writer = new StringWriter();
                XmlSerializer ser = new XmlSerializer(workflowTask.GetType());
                ser.Serialize(writer, workflowTask);
                string strException = writer.ToString();
                objErrorLog.LogError(ex, "WorkflowManager : UpdateWorkflowTask", accountID, LogPriority.High.ToString(),
                    ModuleType.ContractManager.ToString(), LogType.ExternalServiceOutput.ToString(), strException);
            }
        }
    }
}
