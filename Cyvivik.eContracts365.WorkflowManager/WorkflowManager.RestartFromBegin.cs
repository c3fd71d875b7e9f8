/*
 * Restarts an existing workflow by closing its current record and creating a fresh copy that
 * begins again at its first stage. The code works out the related contract ID and the queue action
 * name from the workflow's object type. It then marks the old workflow Restarted, cancels its
 * tasks, and adds a new workflow record under a new row key. The old stages are copied under that
 * key, and tasks are created for the first stage's participants, with out-of-office delegation.
 * Each change is also posted as an XML message through the shared queue handler. The order matters
 * because the method parameter keeps the old workflow ID while objWorkflow.RowKey switches to the
 * new one.
 */
using System;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.Table;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using Cyvivik.eContracts365.TableEntities;
using System.Security.Claims;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.RequestManager;
namespace Cyvivik.eContracts365.WorkflowManager
{
    public partial class WorkflowManager
    {
        #region "Workflows"
        /// <summary>
        /// Returns true when the restart runs through or no workflow is found, and false when any
        /// step throws. RestartedBy, when empty, falls back to the workflow's Initiator in both
        /// history entries.
        /// </summary>
        public bool RestartWorkflowFromBegin(string tenantID, string workflowID, string notes, string RestartedBy = "")
        {
            try
            {
                // The table storage handler is created lazily on first use, because the row key
                // generation and stage merge/insert below call it directly.
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }
                WorkflowEntity objWorkflow = null;

                //Get Workflow "Restarted" Details 
                objWorkflow = GetWorkflowDetail(tenantID, workflowID);
                // A missing workflow skips all work, yet the method still returns true.
                if (objWorkflow != null)
                {
                    // If Object matches none of the four types, both values stay empty and every
                    // queue message carries empty ContractID and Action tags.
                    string strContractID = string.Empty;
                    string strActionName = string.Empty;
                    if (objWorkflow.Object == "Contracts")
                    {
                        strContractID = objWorkflow.ObjectID;
                        strActionName = "ContractApproval";
                    }
                    else if (objWorkflow.Object == "Documents")
                    {
                        DocumentManager.DocumentManager objDocumentManager = new DocumentManager.DocumentManager();
                        // For document workflows the contract ID comes from the details of the
                        // document returned by FirstDocumentID for the workflow's ObjectID, rather
                        // than from ObjectID itself.
                        strContractID = objDocumentManager.GetDocumentDetails(tenantID, FirstDocumentID(objWorkflow.ObjectID)).ContractID;
                        strActionName = "DocumentReview";
                    }
                    else if (objWorkflow.Object == "Requests")
                    {
                        strContractID = objWorkflow.ObjectID;
                        strActionName = "RequestApproval";
                    }
                    else if (objWorkflow.Object == "Amendments")
                    {
                        General.General objGeneral = new General.General();
                        AmendmentsEntity objAmendments = objGeneral.GetAmendmentDetails(tenantID, objWorkflow.ObjectID).FirstOrDefault();
                        // When no amendment is found the contract ID stays empty, but the action
                        // name is still set.
                        if (objAmendments != null) strContractID = objAmendments.ContractID;
                        strActionName = "AmendmentApproval";
                    }

                    // The old record is closed and saved while RowKey still holds the old ID. It
                    // must happen before the row key is replaced below, or the update would target
                    // the new record instead.
                    objWorkflow.Status = "Restarted";
                    objWorkflow.CompletedDate = DateTime.UtcNow;
                    UpdateWorkflow(tenantID, objWorkflow);

                    #region "Send Queue Message to Restarted Sercifces"
                    // isUpdate is "True" here because this message reports a status change on the
                    // existing workflow. The messages for newly created records below send
                    // "False".
                    string WorkflowItemMessage = "";
                    WorkflowItemMessage += "<Message>";
                    WorkflowItemMessage += "<TenantID>" + tenantID + "</TenantID>";
                    WorkflowItemMessage += "<ItemID>" + objWorkflow.RowKey + "</ItemID>";
                    WorkflowItemMessage += "<ContractID>" + strContractID + "</ContractID>";
                    WorkflowItemMessage += "<Action>" + strActionName + "</Action>";
                    WorkflowItemMessage += "<ItemStatus>" + objWorkflow.Status + "</ItemStatus>";
                    WorkflowItemMessage += "<ItemCategory>Workflow</ItemCategory>";
                    WorkflowItemMessage += "<isUpdate>" + true.ToString() + "</isUpdate>";
                    WorkflowItemMessage += "<Contract>ContractActivity</Contract>";
                    WorkflowItemMessage += "</Message>";
                    objQueueStorage.InsertMessage(WorkflowItemMessage);
                    WorkflowItemMessage = "";
                    #endregion

                    //Get Workflow Settings 
                    WorkflowSettingsEntity objWorkflowSetting = GetWorkflowSettings(tenantID);

                    //Create History for workflow restarted 
                    WorkflowHistoryEntity objNewHistorys = new WorkflowHistoryEntity();
                    // The restart history entry is attached to the old workflow ID, with the
                    // caller's notes as its description.
                    objNewHistorys.WorkflowID = workflowID;
                    if (string.IsNullOrEmpty(RestartedBy))
                        objNewHistorys.Title = objWorkflow.Initiator + " restarted Workflow";
                    else
                        objNewHistorys.Title = RestartedBy + " restarted Workflow";
                    objNewHistorys.Description = notes;
                    if (string.IsNullOrEmpty(RestartedBy))
                        objNewHistorys.User = objWorkflow.Initiator;
                    else
                        objNewHistorys.User = RestartedBy;
                    objNewHistorys.Type = "Activity";
                    AddWorkflowHistory(tenantID, objNewHistorys);//Add RestartedHistory for workflow

                    //Get list of  WorkflowTask 
                    IEnumerable<WorkflowTaskEntity> colWorkflowTasks = null;
                    // Each task returned for the old workflow with the "Stopped" argument is set
                    // to Cancelled, saved, and reported with its own update message.
                    colWorkflowTasks = GetWorkflowTasks(tenantID, workflowID, "", "Stopped");
                    foreach (WorkflowTaskEntity objTask in colWorkflowTasks)
                    {
                        //cancel all workflow task
                        objTask.Status = "Cancelled";
                        objTask.CompletedDate = DateTime.UtcNow;
                        UpdateWorkflowTask(tenantID, objTask);

                        #region "Send Queue Message to Restarted Sercifces"
                        WorkflowItemMessage = string.Empty;
                        WorkflowItemMessage += "<Message>";
                        WorkflowItemMessage += "<TenantID>" + tenantID + "</TenantID>";
                        WorkflowItemMessage += "<ItemID>" + objTask.RowKey + "</ItemID>";
                        WorkflowItemMessage += "<ContractID>" + strContractID + "</ContractID>";
                        WorkflowItemMessage += "<Action>" + strActionName + "</Action>";
                        WorkflowItemMessage += "<ItemStatus>" + objTask.Status + "</ItemStatus>";
                        WorkflowItemMessage += "<ItemCategory>WorkflowTask</ItemCategory>";
                        WorkflowItemMessage += "<isUpdate>" + true.ToString() + "</isUpdate>";
                        WorkflowItemMessage += "<Contract>ContractActivity</Contract>";
                        WorkflowItemMessage += "</Message>";
                        objQueueStorage.InsertMessage(WorkflowItemMessage);
                        WorkflowItemMessage = "";
                        #endregion
                    }

                    // A new row key makes AddWorkflow create a second workflow record instead of
                    // overwriting the old one. From here on, objWorkflow.RowKey is the new ID,
                    // while workflowID still names the old workflow.
                    string strRowKey = objTableStorage.GenerateRowKey();
                    objWorkflow.RowKey = strRowKey;
                    objWorkflow.Status = "In Progress";
                    objWorkflow.StartDate = DateTime.UtcNow;
                    AddWorkflow(tenantID, objWorkflow);
                    // starting history for dorp-down History
                    //Create History for workflow started 
                    WorkflowHistoryEntity objStartingHistorys = new WorkflowHistoryEntity();
                    // The start history belongs to the new workflow, so it uses the new row key
                    // and has an empty description.
                    objStartingHistorys.WorkflowID = strRowKey;
                    if (string.IsNullOrEmpty(RestartedBy))
                        objStartingHistorys.Title = objWorkflow.Initiator + " started Workflow";
                    else
                        objStartingHistorys.Title = RestartedBy + " started Workflow";
                    objStartingHistorys.Description = "";
                    if (string.IsNullOrEmpty(RestartedBy))
                        objStartingHistorys.User = objWorkflow.Initiator;
                    else
                        objStartingHistorys.User = RestartedBy;
                    objStartingHistorys.Type = "Activity";
                    AddWorkflowHistory(tenantID, objStartingHistorys);//Add StartedHistory for workflow

                    #region "Send Queue Message to Restarted Sercifces"
                    WorkflowItemMessage = string.Empty;
                    WorkflowItemMessage += "<Message>";
                    WorkflowItemMessage += "<TenantID>" + tenantID + "</TenantID>";
                    // Titles and user names pass through SecurityElement.Escape so that characters
                    // such as & or < do not break the XML message. The ParentItem tags stay empty
                    // because a workflow has no parent item.
                    WorkflowItemMessage += "<ItemTitle>" + System.Security.SecurityElement.Escape(objWorkflow.WorkflowTitle) + "</ItemTitle>";
                    WorkflowItemMessage += "<ItemID>" + objWorkflow.RowKey + "</ItemID>";
                    WorkflowItemMessage += "<ParentItemID></ParentItemID>";
                    WorkflowItemMessage += "<ParentItemName></ParentItemName>";
                    WorkflowItemMessage += "<ContractID>" + strContractID + "</ContractID>";
                    WorkflowItemMessage += "<Action>" + strActionName + "</Action>";
                    WorkflowItemMessage += "<User>" + System.Security.SecurityElement.Escape(objWorkflow.Initiator) + "</User>";
                    WorkflowItemMessage += "<ItemStatus>" + objWorkflow.Status + "</ItemStatus>";
                    WorkflowItemMessage += "<ItemCategory>Workflow</ItemCategory>";
                    WorkflowItemMessage += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                    WorkflowItemMessage += "<isUpdate>" + false.ToString() + "</isUpdate>";
                    WorkflowItemMessage += "<Contract>ContractActivity</Contract>";
                    WorkflowItemMessage += "</Message>";
                    objQueueStorage.InsertMessage(WorkflowItemMessage);
                    WorkflowItemMessage = "";
                    #endregion

                    // These values hold the first new stage's row key and title, which become the
                    // parent reference in each new task's queue message.
                    string strWorkflowStageRowKey = "";
                    string strWorkflowStageID = "";
                    string strWorkflowStageTitle = "";

                    //create new workflow stage  
                    IEnumerable<WorkflowStageEntity> colWorkflowStages = GetWorkflowStages(tenantID, workflowID, "");
                    if (colWorkflowStages.Count() > 0)
                    {
                        string strParticipants = string.Empty;
                        int i = 0;
                        foreach (WorkflowStageEntity objWorkflowStage in colWorkflowStages)
                        {
                            // change stopped status to cancelled
                            if (objWorkflowStage.Status == "Stopped") {
                                objWorkflowStage.Status = "Cancelled";
                                objTableStorage.Merge("WorkflowStages", objWorkflowStage, true);
                            }

                            objWorkflowStage.WorkflowID = objWorkflow.RowKey;
                            // Each copied stage gets a unique key built from its stage number and
                            // a generated key. For example, StageID 2 gives "Stage2-" followed by
                            // the generated key.
                            objWorkflowStage.RowKey = "Stage" + objWorkflowStage.StageID.ToString() + "-" + objTableStorage.GenerateRowKey();
                            // Only the first stage in the collection starts as In Progress and the
                            // rest are Not Started, though every copy receives the current time as
                            // StartDate.
                            if (i == 0)
                            {
                                objWorkflowStage.Status = "In Progress";
                                objWorkflowStage.StartDate = DateTime.UtcNow;
                            }
                            else
                            {
                                objWorkflowStage.Status = "Not Started";
                                objWorkflowStage.StartDate = DateTime.UtcNow;
                            }
                            // Participants of all stages are joined with ";". For example, "a;b"
                            // and "c" give "a;b;c". This combined list later replaces the
                            // workflow's participant list.
                            if (string.IsNullOrEmpty(strParticipants))
                                strParticipants = objWorkflowStage.Participants;
                            else
                                strParticipants = strParticipants + ";" + objWorkflowStage.Participants;


                            objTableStorage.InsertItem("WorkflowStages", objWorkflowStage, true);

                            // The first stage's key and title are captured only once, so later
                            // stages cannot overwrite the parent used for task messages.
                            if (i == 0)
                            {
                                if (string.IsNullOrEmpty(strWorkflowStageRowKey))
                                {
                                    strWorkflowStageRowKey = objWorkflowStage.RowKey;
                                    strWorkflowStageTitle = objWorkflowStage.StageTitle;
                                }
                            }

                            #region "Send Queue Message to Restarted Sercifces"
                            WorkflowItemMessage = string.Empty;
                            WorkflowItemMessage += "<Message>";
                            WorkflowItemMessage += "<TenantID>" + tenantID + "</TenantID>";
                            WorkflowItemMessage += "<ItemTitle>" + System.Security.SecurityElement.Escape(objWorkflowStage.StageTitle) + "</ItemTitle>";
                            WorkflowItemMessage += "<ItemID>" + objWorkflowStage.RowKey + "</ItemID>";
                            WorkflowItemMessage += "<ParentItemID>" + objWorkflow.RowKey + "</ParentItemID>";
                            WorkflowItemMessage += "<ParentItemName>" + System.Security.SecurityElement.Escape(objWorkflow.WorkflowTitle) + "</ParentItemName>";
                            WorkflowItemMessage += "<ContractID>" + strContractID + "</ContractID>";
                            WorkflowItemMessage += "<Action>" + strActionName + "</Action>";
                            WorkflowItemMessage += "<User>" + System.Security.SecurityElement.Escape(objWorkflow.Initiator) + "</User>";
                            WorkflowItemMessage += "<ItemStatus>" + objWorkflowStage.Status + "</ItemStatus>";
                            WorkflowItemMessage += "<ItemCategory>WorkflowStage</ItemCategory>";
                            WorkflowItemMessage += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                            WorkflowItemMessage += "<isUpdate>" + false.ToString() + "</isUpdate>";
                            WorkflowItemMessage += "<Contract>ContractActivity</Contract>";
                            WorkflowItemMessage += "</Message>";
                            objQueueStorage.InsertMessage(WorkflowItemMessage);
                            WorkflowItemMessage = "";
                            #endregion

                            i++;
                        }
                        // One task object is reused for every participant of the starting stage.
                        // Only AssignTo, Status and DelegatedTaskID change between additions.
                        WorkflowTaskEntity objNewTask = new WorkflowTaskEntity();
                        objNewTask.PartitionKey = tenantID;
                        objNewTask.WorkflowID = objWorkflow.RowKey;
                        objNewTask.Initiator = objWorkflow.Initiator;
                        objNewTask.TaskTitle = objWorkflow.WorkflowTitle;
                        objNewTask.Notes = objWorkflow.Notes;
                        objNewTask.TaskType = "General";
                        objNewTask.Status = "In Progress";
                        objNewTask.UserViewed = "No";
                        objNewTask.StartDate = DateTime.UtcNow;
                        // DurationPerTask is read as a number of days. For example, "3" sets the
                        // due date three days from now. A value that is not numeric throws, and
                        // the method ends in the catch with false.
                        if (!string.IsNullOrEmpty(objWorkflow.DurationPerTask))
                        {
                            objNewTask.DueDate = DateTime.UtcNow.AddDays(Convert.ToDouble(objWorkflow.DurationPerTask));
                        }
                        objNewTask.ChangeReqTaskID = "";
                        objNewTask.ChangeReqBy = "";
                        objNewTask.ReassignTaskID = "";
                        objNewTask.ReassignTaskBy = "";
                        objNewTask.ContractArea = objWorkflow.ContractArea;
                        objNewTask.BusinessArea = objWorkflow.BusinessArea;
                        objNewTask.BusinessAreaPath = objWorkflow.BusinessAreaPath;
                        // The first stage in the collection supplies the StageID and the
                        // participants who receive tasks now.
                        WorkflowStageEntity objNextStage = colWorkflowStages.First();
                        objNewTask.StageID = objNextStage.StageID;
                        string[] arrParticipants = objNextStage.Participants.Split(';');
                        // For a serial stage only the first name in the semicolon list gets a
                        // task. For example, "a;b;c" leaves just "a", and parallel stages keep
                        // every name.
                        if (objNextStage.Order.ToLower() == "serial")
                        {
                            arrParticipants = objNextStage.Participants.Split(';').First().Split(';');
                        }
                        // This call runs with the workflow's current participant list. The call
                        // after the stage block runs again with the rebuilt list before saving.
                        objWorkflow = UpdateItemOnTaskCreated(objWorkflow, objWorkflow.Participants, true);

                        string DelegatedUsers = "";

                        //Create task for the "In Progress" task stage 
                        foreach (string strAssignTo in arrParticipants)
                        {
                            // Empty entries, such as the one a trailing ";" produces, are skipped,
                            // and names are trimmed before lookup and assignment.
                            if (!string.IsNullOrEmpty(strAssignTo))
                            {
                                //Check for OutOfOffice for the participant 
                                UsersEntity objUser = GetUserDetails(tenantID, strAssignTo.Trim());
                                objNewTask.AssignTo = strAssignTo.Trim();
                                if (objUser.OutOfOffice == "Yes")
                                {
                                    // Delegation happens only when the tenant setting is "Reassign
                                    // to Delegated User" and the user has a delegate. Otherwise an
                                    // out-of-office participant is still assigned the task
                                    // directly.
                                    if (objWorkflowSetting != null && objWorkflowSetting.TaskOutOfOffice == "Reassign to Delegated User" && !string.IsNullOrEmpty(objUser.DelegateTo))
                                    {
                                        // A Delegated task is first stored for the original
                                        // assignee and a mail is sent. The same object is then
                                        // switched to the delegate as In Progress, linked through
                                        // DelegatedTaskID, and the delegate's name is collected
                                        // with a leading "; ".
                                        objNewTask.Status = "Delegated";
                                        AddWorkflowTask(tenantID, objNewTask);
                                        //Send Task Delegated mail
                                        SendTaskDelegatedMail(tenantID, objNewTask.TaskTitle, objNewTask.AssignTo, objUser.DelegateTo, objWorkflow.Initiator + ";" + objWorkflow.CCs, objWorkflow.RowKey);

                                        objNewTask.Status = "In Progress";
                                        objNewTask.DelegatedTaskID = objNewTask.RowKey;
                                        objNewTask.AssignTo = objUser.DelegateTo;
                                        DelegatedUsers = DelegatedUsers + "; " + objUser.DelegateTo;
                                    }
                                }
                                // This adds the participant's task, or the delegate's task after a
                                // delegation, and the notification uses the workflow's SendSummary
                                // value.
                                AddWorkflowTask(tenantID, objNewTask);

                                //Send Notification Mail 
                                SendTaskNotification(objWorkflow.Object, objWorkflow.ObjectID, objNewTask, objWorkflow.SendSummary);
                                // DelegatedTaskID is cleared so the next participant's task does
                                // not carry the previous delegation link.
                                objNewTask.DelegatedTaskID = "";

                                #region "Send Queue Message to Restarted Sercifces"
                                WorkflowItemMessage = string.Empty;
                                WorkflowItemMessage += "<Message>";
                                WorkflowItemMessage += "<TenantID>" + tenantID + "</TenantID>";
                                WorkflowItemMessage += "<ItemTitle>" + System.Security.SecurityElement.Escape(objNewTask.TaskTitle) + "</ItemTitle>";
                                WorkflowItemMessage += "<ItemID>" + objNewTask.RowKey + "</ItemID>";
                                // The task's parent in the message is the first copied stage,
                                // captured during the stage loop.
                                WorkflowItemMessage += "<ParentItemID>" + strWorkflowStageRowKey + "</ParentItemID>";
                                WorkflowItemMessage += "<ParentItemName>" + System.Security.SecurityElement.Escape(strWorkflowStageTitle) + "</ParentItemName>";
                                WorkflowItemMessage += "<ContractID>" + strContractID + "</ContractID>";
                                WorkflowItemMessage += "<Action>" + strActionName + "</Action>";
                                WorkflowItemMessage += "<User>" + System.Security.SecurityElement.Escape(objNewTask.AssignTo) + "</User>";
                                WorkflowItemMessage += "<ItemStatus>" + objNewTask.Status + "</ItemStatus>";
                                WorkflowItemMessage += "<ItemCategory>WorkflowTask</ItemCategory>";
                                WorkflowItemMessage += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                                WorkflowItemMessage += "<isUpdate>" + false.ToString() + "</isUpdate>";
                                WorkflowItemMessage += "<Contract>ContractActivity</Contract>";
                                WorkflowItemMessage += "</Message>";
                                objQueueStorage.InsertMessage(WorkflowItemMessage);
                                WorkflowItemMessage = "";
                                #endregion
                            }
                        }

                        // The four branches rebuild Participants from the stage list, or from the
                        // existing list when the stages named nobody, adding any delegates. Empty
                        // and repeated names are removed and the rest joined with "; ". Example:
                        // "a;b" plus "; c" splits into "a", "b", " c" and becomes "a; b; c".
                        if (!string.IsNullOrEmpty(DelegatedUsers))
                        {
                            if (!string.IsNullOrEmpty(strParticipants))
                            {
                                string[] arrParticipantsTemp = (strParticipants + DelegatedUsers).Split(';');
                                arrParticipantsTemp = arrParticipantsTemp.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                                objWorkflow.Participants = string.Join("; ", arrParticipantsTemp);
                            }
                            else
                            {
                                string[] arrParticipantsTemp = (objWorkflow.Participants + DelegatedUsers).Split(';');
                                arrParticipantsTemp = arrParticipantsTemp.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                                objWorkflow.Participants = string.Join("; ", arrParticipantsTemp);
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(strParticipants))
                            {
                                string[] arrParticipantsTemp = strParticipants.Split(';');
                                arrParticipantsTemp = arrParticipantsTemp.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                                objWorkflow.Participants = string.Join("; ", arrParticipantsTemp);
                            }
                            else
                            {
                                string[] arrParticipantsTemp = (objWorkflow.Participants).Split(';');
                                arrParticipantsTemp = arrParticipantsTemp.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                                objWorkflow.Participants = string.Join("; ", arrParticipantsTemp);
                            }
                        }
                    }
                    //Update ItemParticipants in the Workflow 
                    objWorkflow = UpdateItemOnTaskCreated(objWorkflow, objWorkflow.Participants, true);
                    UpdateWorkflow(tenantID, objWorkflow);

                    // Only contract approval workflows with an approval sheet configured queue a
                    // request on the "contracts" queue. The document name joins the sheet name and
                    // the new workflow key with "_".
                    if (objWorkflow.WorkflowType == "Contract Approval" && objWorkflow.IsApprovalSheetConfigured == "Yes")
                    {
                        string strApprovalSheetMessage = "";
                        strApprovalSheetMessage += "<Message>";
                        strApprovalSheetMessage += "<TenantID>" + objWorkflow.PartitionKey + "</TenantID>";
                        strApprovalSheetMessage += "<ContractID>" + objWorkflow.ObjectID + "</ContractID>";
                        strApprovalSheetMessage += "<WorkflowID>" + objWorkflow.RowKey + "</WorkflowID>";
                        strApprovalSheetMessage += "<User>" + System.Security.SecurityElement.Escape(objWorkflow.Initiator) + "</User>";
                        strApprovalSheetMessage += "<ContractApprovalSheet>" + System.Security.SecurityElement.Escape(objWorkflow.ContractApprovalSheetName) + "</ContractApprovalSheet>";
                        strApprovalSheetMessage += "<DocumentName>" + System.Security.SecurityElement.Escape(objWorkflow.ContractApprovalSheetName + "_" + objWorkflow.RowKey) + "</DocumentName>";
                        strApprovalSheetMessage += "<Contract>CreateContractApprovalSheetTemplate</Contract>";
                        strApprovalSheetMessage += "</Message>";
                        QueueStorageHandler objContractQueueStorage = new QueueStorageHandler("contracts");
                        objContractQueueStorage.InsertMessage(strApprovalSheetMessage);
                        strApprovalSheetMessage = "";
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // The error log is created lazily. The workflow ID and notes are logged with the
                // exception. Records and messages already written before the failure are not
                // rolled back, and the method returns false.
                if (objErrorLog == null)
                {
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "WorkflowManager : RestartWorkflowFromBegin", tenantID, ErrorLogManager.LogPriority.HIGH.ToString(), ErrorLogManager.ModuleType.WORKFLOW.ToString(), ErrorLogManager.LogType.BACKGROUND.ToString(), new string[] { workflowID, notes });
                return false;
            }
        }
        #endregion

    }
}
