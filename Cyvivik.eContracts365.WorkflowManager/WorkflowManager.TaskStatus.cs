/*
 * Applies one decision on a workflow task and drives the workflow on from it. The task is saved
 * with the new status first. The workflow, its current stage and the tenant's settings then choose
 * a branch. Approve, review, reject and cancel may stop the workflow, finish the stage or
 * workflow, or open tasks for the next participant or stage. Reassign, escalate and change request
 * move the task to a new assignee, and Closed reopens the task that asked for changes. Each step
 * writes table rows, queues XML activity messages, adds history and sends mail in sequence, with
 * no rollback if a later step fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Microsoft.WindowsAzure.Storage.Table;
using System.Security.Cryptography;
using System.Xml.Linq;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.DocumentManager;

namespace Cyvivik.eContracts365.WorkflowManager
{
    public partial class WorkflowManager
    {
        /// <summary>
        /// reassignTo is read only by the Reassigned branch, escalateTo only by Escalated, and
        /// changeRequestTo only by Change Requested. A non-empty getNotification overwrites the
        /// task's GetAlertAfterReassign before the first save, and that flag later decides whether
        /// the initiator is left out of alerts. autoCancelled equal to "Auto" makes "Auto" the
        /// acting user in history titles and notices instead of the task's assignee. The method
        /// returns nothing; a failure shows up only as an entry in the error log.
        /// </summary>
        public void UpdateWorkflowTaskStatus(string accountID, string taskID, string status, string comments, string reassignTo, string changeRequestTo, string getNotification = ""
            ,string escalateTo = "",string autoCancelled = "")
        {
            // All the work below runs inside this single try, so an exception at any step ends the
            // whole update at that point and goes to the catch at the bottom. Writes, queue
            // messages and mails issued before that step are not undone.
            try
            {
                // One buffer is shared by every queue message built below. It is emptied after
                // each InsertMessage, and again before each new message, so no message starts with
                // text left over from the previous one.
                string messageDetails = "";
                WorkflowTaskEntity workflowTask = null;
                workflowTask = GetTaskDetails(accountID, taskID);
                // Type, assignee and change-request link are copied before anything changes the
                // record. Later branches overwrite fields on workflowTask or replace it with
                // another record, yet the Closed branch and several notices still need the values
                // the task had when the call came in.
                string taskType = workflowTask.TaskType;
                string prevAssignTo = workflowTask.AssignTo;
                string changeReqTaskID = workflowTask.ChangeReqTaskID;
                if (workflowTask != null)
                {
                    bool isPreventFurtherApprovalsOrReviewOnParallelWorkflowRejection = false;
                    bool isPreventFurtherApprovalsOrReviewOnSerialWorkflowRejection = false;
                    bool shouldRecordItemActivity = false;

                    // The tenant's host URL is used only as the SPHostUrl query value in the
                    // "Workflow Details" link of the CC mails. When no account record is found it
                    // stays empty, and the link is still sent without it.
                    AccountManager.AccountManager accountManager = new AccountManager.AccountManager();
                    string SPHostUrl = string.Empty;
                    AccountsEntity accounts = accountManager.GetAccountDetail(accountID);
                    if (accounts != null)
                        SPHostUrl = accounts.HostURL;

                    string orderUpdatedBy = "";
                    // The acting user is the assignee as stored, taken before any branch reassigns
                    // the task. Example: an "Auto" call that cancels a task produces the history
                    // title "Auto cancelled" instead of one naming the assignee.
                    orderUpdatedBy = autoCancelled == "Auto" ? "Auto" : workflowTask.AssignTo;

                    // The decision is stored on the task before the workflow is read. Every
                    // status, including ones no branch below handles, therefore at least records
                    // status, comment and a UTC completion time.
                    workflowTask.Status = status;
                    workflowTask.Comment = comments;
                    workflowTask.CompletedDate = DateTime.UtcNow;
                    // An empty getNotification leaves the stored GetAlertAfterReassign value as it
                    // was.
                    if (!string.IsNullOrEmpty(getNotification))
                    {
                        workflowTask.GetAlertAfterReassign = getNotification;
                    }
                    // This is the only UpdateWorkflowTask write of the incoming task's own status.
                    // Later branches that change this object again pass it to AddWorkflowTask
                    // rather than back to UpdateWorkflowTask.
                    UpdateWorkflowTask(accountID, workflowTask);

                    // The string form of StageID is used for the stage and task lookups below. The
                    // numeric StageID stays on the task record for the "next stage" arithmetic.
                    string stageID = workflowTask.StageID.ToString();
                    string workflowID = workflowTask.WorkflowID;
                    WorkflowEntity workflow = null;
                    IEnumerable<WorkflowStageEntity> workflowStages = null;
                    workflow = GetWorkflowDetail(accountID, workflowID);
                    string itemID = string.Empty;
                    string applicationName = string.Empty;
                    WorkflowStageEntity workflowStage = null;
                    // The workflow's Object picks both the contract ID that queue messages carry
                    // and the Action name they are filed under. Example: a "Requests" workflow
                    // uses its own ObjectID with "RequestApproval". Any Object value not listed
                    // here leaves itemID empty, and every activity message in this method is
                    // skipped for it.
                    if (workflow.Object == "Contracts")
                    {
                        itemID = workflow.ObjectID;
                        applicationName = "ContractApproval";
                    }
                    else if (workflow.Object == "Documents")
                    {
                        DocumentManager.DocumentManager docsMgr = new DocumentManager.DocumentManager();
                        // Only the first document named in ObjectID is looked up, through
                        // FirstDocumentID. If that document is not found, itemID stays empty for a
                        // Documents workflow, while applicationName is still set.
                        DocumentEntity document = docsMgr.GetDocumentDetails(accountID, FirstDocumentID(workflow.ObjectID));
                        if (document != null)
                            itemID = document.ContractID;
                        applicationName = "DocumentReview";
                    }
                    else if (workflow.Object == "Requests")
                    {
                        itemID = workflow.ObjectID;
                        applicationName = "RequestApproval";
                    }
                    else if (workflow.Object == "Amendments")
                    {
                        General.General obj = new General.General();
                        // An amendment workflow is reported under the contract of the first
                        // amendment record returned for its ObjectID. With no amendment record,
                        // itemID stays empty.
                        AmendmentsEntity objAms = obj.GetAmendmentDetails(accountID, workflow.ObjectID).FirstOrDefault();
                        if (objAms != null)
                            itemID = objAms.ContractID;
                        applicationName = "AmendmentApproval";
                    }

                    // This first queue message records the decided task (ItemID is its RowKey)
                    // moving to its new status, filed under category WorkflowTask. The values are
                    // concatenated into the XML text as they are.
                    if (!string.IsNullOrEmpty(itemID))
                    {
                        messageDetails += "<Message>";
                        messageDetails += "<TenantID>" + accountID + "</TenantID>";
                        messageDetails += "<ItemID>" + workflowTask.RowKey + "</ItemID>";
                        messageDetails += "<ContractID>" + itemID + "</ContractID>";
                        messageDetails += "<Action>" + applicationName + "</Action>";
                        messageDetails += "<ItemStatus>" + workflowTask.Status + "</ItemStatus>";
                        messageDetails += "<ItemCategory>WorkflowTask</ItemCategory>";
                        // bool.ToString() writes "True" or "False" with a capital first letter.
                        // Update messages use True, and the messages for newly created tasks
                        // further down use False.
                        messageDetails += "<isUpdate>" + (true).ToString() + "</isUpdate>";
                        messageDetails += "<Contract>ContractActivity</Contract>";
                        messageDetails += "</Message>";
                        objQueueStorage.InsertMessage(messageDetails);
                    }

                    // The variable is cleared again here because it is reused by the
                    // approval-sheet and stage messages below.
                    messageDetails = "";

                    // All stages are read so their count can be compared with the finishing
                    // StageID. Stages are treated as numbered 1 to N in order, so a StageID equal
                    // to the count marks the last stage.
                    workflowStages = GetWorkflowStages(accountID, workflowID, "");
                    workflowStage = null;
                    workflowStage = GetWorkflowStageDetail(accountID, workflowID, stageID);
                    // Participants is a ';'-separated list in stage order. Each entry is trimmed
                    // so that a list written as "a; b; c" becomes ["a","b","c"] and the serial
                    // position lookup below can match exact names.
                    string[] taskUsersArray = workflowStage.Participants.Split(';').Select(u => u.Trim()).ToArray();

                    // WorkflowEnd may contain both marker texts. Each marker turns on
                    // stop-on-reject only for stages of the matching order, and a missing settings
                    // record leaves both off.
                    WorkflowSettingsEntity objWorkflowSettings = GetWorkflowSettings(accountID);
                    if (objWorkflowSettings != null && objWorkflowSettings.WorkflowEnd.Contains("Serial-When a Participant Rejects") == true)
                    {
                        isPreventFurtherApprovalsOrReviewOnSerialWorkflowRejection = true;
                    }
                    if (objWorkflowSettings != null && objWorkflowSettings.WorkflowEnd.Contains("Parallel-When a Participant Rejects") == true)
                    {
                        isPreventFurtherApprovalsOrReviewOnParallelWorkflowRejection = true;
                    }
                    // Order is lower-cased for this test, so any casing of serial or parallel
                    // matches. Example: a Serial stage, in a tenant whose WorkflowEnd contains the
                    // serial marker, sets shouldRecordItemActivity, and a Rejected decision on it
                    // then stops the whole workflow below.
                    if ((workflowStage.Order.ToLower() == "serial") & isPreventFurtherApprovalsOrReviewOnSerialWorkflowRejection)
                    {
                        shouldRecordItemActivity = true;
                    }
                    if ((workflowStage.Order.ToLower() == "parallel") & isPreventFurtherApprovalsOrReviewOnParallelWorkflowRejection)
                    {
                        shouldRecordItemActivity = true;
                    }

                    //workflow task approved
                    if ((status == "Approved" || status == "Rejected" || status == "Reviewed") || status == "Cancelled")
                    {

                        // When stop-on-reject applies, a rejection is recorded and handed to
                        // StopWorkflow. Every other terminal decision falls to the else branch,
                        // including a rejection when stop-on-reject is off, and counts as this
                        // participant's turn being finished, which may advance the stage.
                        if (status == "Rejected" & shouldRecordItemActivity)
                        {
                            WorkflowHistoryEntity workflowHistory = new WorkflowHistoryEntity();
                            workflowHistory.WorkflowID = workflowID;
                            // The title carries a second phrase after "~". Example: assignee "u1"
                            // rejecting gives "u1 rejected~Workflow stopped".
                            workflowHistory.Title = orderUpdatedBy + " " + (status.ToLower()) + "~Workflow stopped";
                            workflowHistory.Description = comments;
                            workflowHistory.User = orderUpdatedBy;
                            workflowHistory.Type = "Activity";
                            AddWorkflowHistory(accountID, workflowHistory);

                            // After StopWorkflow, nothing else runs for this decision: there is no
                            // stage or workflow completion, no next task and no completion notice.
                            StopWorkflow(accountID, workflow.RowKey, "Approval task rejected by " + orderUpdatedBy, orderUpdatedBy);
                        }
                        else
                        {

                            WorkflowHistoryEntity workflowHistory = new WorkflowHistoryEntity();
                            workflowHistory.WorkflowID = workflowID;
                            // Example: "u1" approving writes the title "u1 approved", and a
                            // cancellation on the auto path writes "Auto cancelled".
                            workflowHistory.Title = orderUpdatedBy + " " + (status.ToLower());
                            workflowHistory.Description = comments;
                            workflowHistory.User = orderUpdatedBy;
                            workflowHistory.Type = "Activity";
                            AddWorkflowHistory(accountID, workflowHistory);
                            // Only approvals and reviews tell the related item that a task
                            // finished. Cancellations, and rejections that do not stop the
                            // workflow, skip this call but still reach the stage logic below.
                            if (status == "Approved" || status == "Reviewed")//trigger item wf complete
                            {
                                UpdateItemOnTaskComplete(workflow, orderUpdatedBy);
                            }

                            //updating document with approval sheet on approve
                            if (status == "Approved" && workflow.WorkflowType == "Contract Approval" && workflow.IsApprovalSheetConfigured == "Yes")
                            {
                                // SummaryTempDetails is expected to hold XML with Metadata
                                // elements. Every "&" becomes "&amp;" before parsing, because
                                // XDocument.Parse throws on a bare ampersand, and that would end
                                // the whole update in the catch.
                                string sumDetails = Convert.ToString(workflow.SummaryTempDetails);
                                if (!string.IsNullOrEmpty(sumDetails))
                                {
                                    sumDetails = sumDetails.Replace("&", "&amp;");
                                    // An empty or missing summary skips the approval-sheet
                                    // message. A text that is not XML makes Parse throw and ends
                                    // the update after the history entry and the item update above
                                    // were already written.
                                    XDocument xml = XDocument.Parse(sumDetails);
                                    if (xml.Root != null)
                                    {
                                        // Each Metadata child of the root becomes an anonymous
                                        // row. A missing DocumentID, DocumentName or DocumentURL
                                        // element yields null for that field rather than an error,
                                        // because the string cast of a null XElement returns null.
                                        var metaDataRows = from r in xml.Root.Elements("Metadata")
                                                           select new
                                                            {
                                                               DocumentID = (string)r.Element("DocumentID"),
                                                               DocumentName = (string)r.Element("DocumentName"),
                                                               DocumentURl = (string)r.Element("DocumentURL")
                                                            };
                                        // metaDataRows is a deferred query, so each FirstOrDefault
                                        // call here and below runs over the XML again and yields
                                        // an equal first row. Only that first row is sent, even
                                        // when the summary lists several documents.
                                        if (metaDataRows.FirstOrDefault() != null)
                                        {
                                            messageDetails = "";
                                            messageDetails += "<Message>";
                                            messageDetails += "<TenantID>" + workflow.PartitionKey + "</TenantID>";
                                            messageDetails += "<ContractID>" + workflow.ObjectID + "</ContractID>";
                                            messageDetails += "<WorkflowID>" + workflow.RowKey + "</WorkflowID>";
                                            // The user name goes through SecurityElement.Escape,
                                            // so characters such as &, < or quotes in it are
                                            // written as entities and do not break the XML
                                            // message.
                                            messageDetails += "<User>" + System.Security.SecurityElement.Escape(orderUpdatedBy) + "</User>";
                                            messageDetails += "<DocumentID>" + metaDataRows.FirstOrDefault().DocumentID + "</DocumentID>";
                                            messageDetails += "<DocumentName>" + metaDataRows.FirstOrDefault().DocumentName + "</DocumentName>";
                                            messageDetails += "<DocumentURl>" + metaDataRows.FirstOrDefault().DocumentURl + "</DocumentURl>";
                                            messageDetails += "<Contract>UpdateContractApprovalSheetDoc</Contract>";
                                            messageDetails += "</Message>";
                                            objQueueStorage.InsertMessage(messageDetails);
                                            messageDetails = "";
                                        }
                                    }
                                }
                            }

                            // In a serial stage the next participant is found by position in the
                            // stage list, so the lookup needs the assignee the task ended with
                            // after following its links. The three loops below walk from record to
                            // record through ReassignTaskID, EscalatedTaskID and DelegatedTaskID,
                            // which the Reassigned, Escalated and delegation steps of this method
                            // set from a record's RowKey. A task with none of these links is used
                            // as it is.
                            if (workflowStage.Order == "Serial")
                            {
                                if (workflowTask.TaskType == "Reassign")
                                {
                                    // Each pass loads the record named by the link that matches
                                    // the current TaskType, and otherwise the one named by
                                    // DelegatedTaskID. The loop stops at the first record whose
                                    // own type link is empty and whose DelegatedTaskID is empty.
                                    // That record's AssignTo and StageID are then used below.
                                    while ((workflowTask.TaskType == "Reassign" && !string.IsNullOrEmpty(workflowTask.ReassignTaskID)) || !string.IsNullOrEmpty(workflowTask.DelegatedTaskID) || (!string.IsNullOrEmpty(workflowTask.EscalatedTaskID) && workflowTask.TaskType == "Escalate"))
                                    {
                                        if (workflowTask.TaskType == "Reassign")
                                        {
                                            workflowTask = GetTaskDetails(accountID, workflowTask.ReassignTaskID);
                                        }
                                        else if(workflowTask.TaskType == "Escalate")
                                        {
                                            workflowTask = GetTaskDetails(accountID, workflowTask.EscalatedTaskID);
                                        }
                                        else if (!string.IsNullOrEmpty(workflowTask.DelegatedTaskID))
                                        {
                                            workflowTask = GetTaskDetails(accountID, workflowTask.DelegatedTaskID);
                                        }
                                    }
                                }
                                else if (workflowTask.TaskType == "Escalate")
                                {
                                    // This is the same walk entered from an escalated task. The
                                    // checks are listed escalate-first, but all three kinds of
                                    // link are still followed.
                                    while ((!string.IsNullOrEmpty(workflowTask.EscalatedTaskID) && workflowTask.TaskType == "Escalate") || (!string.IsNullOrEmpty(workflowTask.ReassignTaskID) && workflowTask.TaskType == "Reassign") || !string.IsNullOrEmpty(workflowTask.DelegatedTaskID))
                                    {
                                        if (workflowTask.TaskType == "Escalate")
                                        {
                                            workflowTask = GetTaskDetails(accountID, workflowTask.EscalatedTaskID);
                                        }
                                        else if(workflowTask.TaskType == "Reassign")
                                        {
                                            workflowTask = GetTaskDetails(accountID, workflowTask.ReassignTaskID);
                                        }
                                        else if (!string.IsNullOrEmpty(workflowTask.DelegatedTaskID))
                                        {
                                            workflowTask = GetTaskDetails(accountID, workflowTask.DelegatedTaskID);
                                        }
                                    }
                                }
                                else if (!string.IsNullOrEmpty(workflowTask.DelegatedTaskID))
                                {
                                    // Entered for a task of another type that carries a delegation
                                    // link. This loop keeps going only on a delegation link or a
                                    // reassign link, so a record reached with just an escalation
                                    // link ends it.
                                    while (!string.IsNullOrEmpty(workflowTask.DelegatedTaskID) || (workflowTask.TaskType == "Reassign" && !string.IsNullOrEmpty(workflowTask.ReassignTaskID)))
                                    {
                                        if (workflowTask.TaskType == "Reassign")
                                        {
                                            workflowTask = GetTaskDetails(accountID, workflowTask.ReassignTaskID);
                                        }
                                        else if (workflowTask.TaskType == "Escalate")
                                        {
                                            workflowTask = GetTaskDetails(accountID, workflowTask.EscalatedTaskID);
                                        }
                                        else if (!string.IsNullOrEmpty(workflowTask.DelegatedTaskID))
                                        {
                                            workflowTask = GetTaskDetails(accountID, workflowTask.DelegatedTaskID);
                                        }
                                    }
                                }

                                // After the walk, DelegatedTaskID on workflowTask is empty,
                                // because every loop runs while it is set. post is the walked-to
                                // assignee's position in the trimmed stage list, compared exactly
                                // and case-sensitively, or -1 if absent. Example: ["a","b","c"]
                                // with assignee "b" gives post 1, so "c" is next. Assignee "c"
                                // gives post 2, and 2 + 1 equals the length, so the stage is done.
                                int post = Array.FindIndex(taskUsersArray, item => item.Trim() == workflowTask.AssignTo);
                                // Split always returns at least one entry, so a missing name (post
                                // -1) never counts as the last position. It falls to the else
                                // branch, which hands the task to the first listed participant.
                                if (taskUsersArray.Length == (post + 1))
                                {
                                    //a single stage has been completed
                                    workflowStage.Status = "Completed";
                                    workflowStage.CompletedDate = DateTime.UtcNow;
                                    // The stage entity read above is merged back into the
                                    // WorkflowStages table with status Completed and a UTC
                                    // completion time.
                                    objTableStorage.Merge("WorkflowStages", workflowStage);
                                    // This stage-level message has the same shape as the task
                                    // update message, but ItemID is the stage RowKey and
                                    // ItemCategory is WorkflowStage.
                                    if (!string.IsNullOrEmpty(itemID))
                                    {
                                        messageDetails = string.Empty;
                                        messageDetails += "<Message>";
                                        messageDetails += "<TenantID>" + accountID + "</TenantID>";
                                        messageDetails += "<ItemID>" + workflowStage.RowKey + "</ItemID>";
                                        messageDetails += "<ContractID>" + itemID + "</ContractID>";
                                        messageDetails += "<Action>" + applicationName + "</Action>";
                                        messageDetails += "<ItemStatus>" + workflowStage.Status + "</ItemStatus>";
                                        messageDetails += "<ItemCategory>WorkflowStage</ItemCategory>";
                                        messageDetails += "<isUpdate>" + (true).ToString() + "</isUpdate>";
                                        messageDetails += "<Contract>ContractActivity</Contract>";
                                        messageDetails += "</Message>";
                                        objQueueStorage.InsertMessage(messageDetails);
                                    }
                                    messageDetails = "";

                                    // Example: with 3 stages, finishing StageID 3 completes the
                                    // workflow, while StageID 2 opens stage 3 in the else branch.
                                    // StageID here comes from the walked-to record.
                                    if (workflowStages.Count() == workflowTask.StageID)
                                    {
                                        //all stages has been complete
                                        workflow.Status = "Completed";
                                        workflow.CompletedDate = DateTime.UtcNow;
                                        UpdateWorkflow(workflow.PartitionKey, workflow);

                                        // Settings are read again here. When no settings record
                                        // exists, no completion notice is sent.
                                        WorkflowSettingsEntity settings = GetWorkflowSettings(accountID);
                                        if (settings != null)
                                        {
                                            // With the "All Participants" option, the recipients
                                            // are the workflow participants up to and including
                                            // the finishing assignee, plus the initiator. Without
                                            // that option, only the workflow initiator is mailed,
                                            // and only if GetAlertAfterReassign is not "No" or the
                                            // task's initiator differs from the workflow's.
                                            if (settings.AllAlertWorkflowCompletion.Contains("All Participants") == true)
                                            {
                                                // Example: Participants "a; b; c", finishing
                                                // assignee "b", initiator "i". FindIndex gives 1,
                                                // Take(2) gives [a, b], and the recipient text
                                                // becomes "a;b;i". A name not in the list gives
                                                // index -1 and Take(0), which leaves only the
                                                // initiator.
                                                int currIndx = Array.FindIndex(workflow.Participants.Split(';'), item => item.Trim() == workflowTask.AssignTo);
                                                List<string> array = workflow.Participants.Split(';').Select(u => u.Trim()).Take(currIndx + 1).ToList();
                                                array.Add(workflow.Initiator);
                                                // When GetAlertAfterReassign is "No", the task's
                                                // initiator is removed from the list, ignoring case.
                                                // Distinct then removes exact duplicates before the
                                                // names are joined with ";".
                                                if (workflowTask.GetAlertAfterReassign == "No")
                                                {
                                                    array = array.Where(p => !string.Equals(p, workflowTask.Initiator, StringComparison.InvariantCultureIgnoreCase)).ToList();
                                                }
                                                string toEmail = string.Join(";", array.Distinct());
                                                // The notice is built from the walked-to task
                                                // record, with the incoming status and
                                                // orderUpdatedBy as the person who acted. The empty
                                                // seventh argument is the slot that the reassign,
                                                // escalate and change-request branches fill with
                                                // their own action text.
                                                SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, toEmail, "", orderUpdatedBy);
                                            }
                                            else if (workflowTask.GetAlertAfterReassign != "No" || workflowTask.Initiator != workflow.Initiator)
                                                SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, workflow.Initiator, "", orderUpdatedBy);
                                        }

                                        // This workflow-level message uses the workflow RowKey as
                                        // ItemID, category Workflow, and status Completed.
                                        if (!string.IsNullOrEmpty(itemID))
                                        {
                                            messageDetails = string.Empty;
                                            messageDetails += "<Message>";
                                            messageDetails += "<TenantID>" + accountID + "</TenantID>";
                                            messageDetails += "<ItemID>" + workflow.RowKey + "</ItemID>";
                                            messageDetails += "<ContractID>" + itemID + "</ContractID>";
                                            messageDetails += "<Action>" + applicationName + "</Action>";
                                            messageDetails += "<ItemStatus>" + workflow.Status + "</ItemStatus>";
                                            messageDetails += "<ItemCategory>Workflow</ItemCategory>";
                                            messageDetails += "<isUpdate>" + (true).ToString() + "</isUpdate>";
                                            messageDetails += "<Contract>ContractActivity</Contract>";
                                            messageDetails += "</Message>";
                                            objQueueStorage.InsertMessage(messageDetails);
                                        }
                                        messageDetails = "";

                                        // This call comes last, after the workflow row, the
                                        // notices and the queue message, and tells the related
                                        // item that the whole workflow has finished.
                                        UpdateItemOnWorkflowComplete(workflow);
                                    }
                                    else
                                    {
                                        //go to next stage
                                        workflowStage = GetWorkflowStageDetail(accountID, workflowID, (workflowTask.StageID + 1).ToString());
                                        // The next stage is the row whose ID is StageID + 1
                                        // written as a string. Example: finishing stage 2 loads
                                        // stage "3", marks it In Progress with a UTC start time
                                        // and merges it back.
                                        workflowStage.Status = "In Progress";
                                        workflowStage.StartDate = DateTime.UtcNow;
                                        objTableStorage.Merge("WorkflowStages", workflowStage);
                                        if (!string.IsNullOrEmpty(itemID))
                                        {
                                            messageDetails = string.Empty;
                                            messageDetails += "<Message>";
                                            messageDetails += "<TenantID>" + accountID + "</TenantID>";
                                            messageDetails += "<ItemID>" + workflowStage.RowKey + "</ItemID>";
                                            messageDetails += "<ContractID>" + itemID + "</ContractID>";
                                            messageDetails += "<Action>" + applicationName + "</Action>";
                                            messageDetails += "<ItemStatus>" + workflowStage.Status + "</ItemStatus>";
                                            messageDetails += "<ItemCategory>WorkflowStage</ItemCategory>";
                                            messageDetails += "<isUpdate>" + (true).ToString() + "</isUpdate>";
                                            messageDetails += "<Contract>ContractActivity</Contract>";
                                            messageDetails += "</Message>";
                                            objQueueStorage.InsertMessage(messageDetails);
                                        }
                                        messageDetails = "";

                                        // The new stage's list is split without trimming. Names
                                        // are trimmed one by one in the loop below, and empty
                                        // entries are skipped there. Example: "a; b;" gives ["a",
                                        // " b", ""], and the last entry creates no task.
                                        taskUsersArray = workflowStage.Participants.Split(';');

                                        string workflowStageParticipants = workflowStage.Participants;

                                        // A serial stage starts with only its first participant.
                                        // Splitting that first entry again always yields a
                                        // one-entry array, since it holds no ';'. Example: "a; b;
                                        // c" leaves ["a"] and workflowStageParticipants "a". A
                                        // parallel stage keeps every entry, so each participant
                                        // gets a task at once.
                                        if (workflowStage.Order.ToLower() == "serial")
                                        {
                                            taskUsersArray = taskUsersArray.First().Split(';');
                                            workflowStageParticipants = taskUsersArray.First();
                                        }

                                        // One template entity is filled once and reused for every
                                        // participant in the loop. Between the AddWorkflowTask
                                        // calls, only AssignTo, Status and DelegatedTaskID change
                                        // on it.
                                        WorkflowTaskEntity workflowTaskNew = new WorkflowTaskEntity();
                                        workflowTaskNew.PartitionKey = accountID;
                                        workflowTaskNew.WorkflowID = workflowID;
                                        workflowTaskNew.StageID = workflowTask.StageID + 1;
                                        workflowTaskNew.Initiator = workflow.Initiator;
                                        workflowTaskNew.TaskTitle = workflow.WorkflowTitle;
                                        workflowTaskNew.Notes = workflow.Notes;
                                        workflowTaskNew.TaskType = "General";
                                        workflowTaskNew.Status = "In Progress";
                                        workflowTaskNew.UserViewed = "No";
                                        workflowTaskNew.StartDate = DateTime.UtcNow;
                                        if (!string.IsNullOrEmpty(workflow.DurationPerTask))
                                        {
                                            workflowTaskNew.DueDate = DateTime.UtcNow.AddDays(Convert.ToDouble(workflow.DurationPerTask));
                                        }
                                        // The change-request and reassign fields start empty, so
                                        // the new task carries no such links from the finished
                                        // one.
                                        workflowTaskNew.ChangeReqTaskID = "";
                                        workflowTaskNew.ChangeReqBy = "";
                                        workflowTaskNew.ReassignTaskID = "";
                                        workflowTaskNew.ReassignTaskBy = "";
                                        workflowTaskNew.ContractArea = workflow.ContractArea;
                                        workflowTaskNew.BusinessArea = workflow.BusinessArea;
                                        workflowTaskNew.BusinessAreaPath = workflow.BusinessAreaPath;

                                        string conDelParticipants = "";
                                        // For each named participant there are two cases. An
                                        // out-of-office user gets two records when the tenant's
                                        // TaskOutOfOffice is "Reassign to Delegated User" and the
                                        // user has a DelegateTo: a "Delegated" record in their own
                                        // name and an "In Progress" record for the delegate.
                                        // Everyone else gets a single "In Progress" record.
                                        foreach (string items in taskUsersArray)
                                        {
                                            if (!string.IsNullOrEmpty(items))
                                            {
                                                // The user record supplies OutOfOffice and
                                                // DelegateTo. It is looked up by the trimmed
                                                // participant name, and that same trimmed name
                                                // becomes the assignee.
                                                UsersEntity user = GetUserDetails(accountID, items.Trim());
                                                workflowTaskNew.AssignTo = items.Trim();

                                                if (user.OutOfOffice == "Yes")
                                                {
                                                    if (objWorkflowSettings != null && objWorkflowSettings.TaskOutOfOffice == "Reassign to Delegated User" && !string.IsNullOrEmpty(user.DelegateTo))
                                                    {
                                                        workflowTaskNew.Status = "Delegated";
                                                        // The Delegated record is added first. The
                                                        // delegation mail then receives the task title, the
                                                        // absent user, the delegate, and the initiator
                                                        // joined with the workflow CCs by ';'.
                                                        AddWorkflowTask(accountID, workflowTaskNew);
                                                        SendTaskDelegatedMail(accountID, workflowTaskNew.TaskTitle, workflowTaskNew.AssignTo, user.DelegateTo, workflow.Initiator + ";" + workflow.CCs, workflow.RowKey);

                                                        // The template is switched to the delegate.
                                                        // DelegatedTaskID takes the template's RowKey as it
                                                        // stands after the Delegated add, so the delegate's
                                                        // record points back to it. Example: delegate "d"
                                                        // makes conDelParticipants "; d", and a second
                                                        // delegate "e" extends it to "; d; e".
                                                        workflowTaskNew.Status = "In Progress";
                                                        workflowTaskNew.DelegatedTaskID = workflowTaskNew.RowKey;
                                                        workflowTaskNew.AssignTo = user.DelegateTo;
                                                        conDelParticipants = conDelParticipants + "; " + user.DelegateTo; // delimiter is written for getting each user value while splitting
                                                    }
                                                }


                                                // This is the record the assignee, or the delegate,
                                                // works on. It is added whether or not a Delegated
                                                // record was written just before.
                                                AddWorkflowTask(accountID, workflowTaskNew);
                                                // The alert is skipped only when the finished task's
                                                // GetAlertAfterReassign is "No" and the new assignee
                                                // is that task's initiator. Example: with the flag
                                                // "No" and initiator "i", a new assignee "i" gets no
                                                // mail, while a new assignee "a" does.
                                                if (workflowTask.GetAlertAfterReassign != "No" || workflowTask.Initiator != workflowTaskNew.AssignTo)
                                                {
                                                    SendTaskNotification(workflow.Object, workflow.ObjectID, workflowTaskNew, workflow.SendSummary);
                                                }

                                                // The link is cleared so that the next participant
                                                // of a parallel stage is not added with this
                                                // participant's delegation link.
                                                workflowTaskNew.DelegatedTaskID = "";

                                                if (!string.IsNullOrEmpty(itemID))
                                                {
                                                    messageDetails = string.Empty;
                                                    messageDetails += "<Message>";
                                                    messageDetails += "<TenantID>" + accountID + "</TenantID>";
                                                    // This create message (isUpdate False) links the new
                                                    // task to its stage through ParentItemID and
                                                    // ParentItemName. The title, stage name and user are
                                                    // escaped with SecurityElement.Escape.
                                                    messageDetails += "<ItemTitle>" + System.Security.SecurityElement.Escape(workflowTaskNew.TaskTitle) + "</ItemTitle>";
                                                    messageDetails += "<ItemID>" + workflowTaskNew.RowKey + "</ItemID>";
                                                    messageDetails += "<ParentItemID>" + workflowStage.RowKey + "</ParentItemID>";
                                                    messageDetails += "<ParentItemName>" + System.Security.SecurityElement.Escape(workflowStage.StageTitle) + "</ParentItemName>";
                                                    messageDetails += "<ContractID>" + itemID + "</ContractID>";
                                                    messageDetails += "<Action>" + applicationName + "</Action>";
                                                    messageDetails += "<User>" + System.Security.SecurityElement.Escape(workflowTaskNew.AssignTo) + "</User>";
                                                    messageDetails += "<ItemStatus>" + workflowTaskNew.Status + "</ItemStatus>";
                                                    messageDetails += "<ItemCategory>WorkflowTask</ItemCategory>";
                                                    // ActionStartDate is DateTime.Now in the default
                                                    // string format, which is the server's local time,
                                                    // while the task's own dates are set from UtcNow.
                                                    messageDetails += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                                                    messageDetails += "<isUpdate>" + (false).ToString() + "</isUpdate>";
                                                    messageDetails += "<Contract>ContractActivity</Contract>";
                                                    messageDetails += "</Message>";
                                                    objQueueStorage.InsertMessage(messageDetails);
                                                }
                                                messageDetails = "";
                                            }
                                        }

                                        // The item receives the stage's participant text as read,
                                        // which for a serial stage is just the first name, rather
                                        // than the delegates who may hold the tasks.
                                        UpdateItemOnTaskCreated(workflow, workflowStageParticipants, false);

                                        // Delegates are folded into the workflow's participant
                                        // list: concatenate, split on ';', trim, drop blanks, keep
                                        // the first of each exact duplicate, and join with "; ".
                                        // Example: "a; b" plus "; d; b" gives "a; b; d".
                                        if (!string.IsNullOrEmpty(conDelParticipants))
                                        {
                                            string[] Participantsarray = (workflow.Participants + conDelParticipants).Split(';');
                                            Participantsarray = Participantsarray.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                                            workflow.Participants = String.Join("; ", Participantsarray);
                                        }
                                        // The workflow is saved whether or not delegates were
                                        // added.
                                        UpdateWorkflow(accountID, workflow);

                                        WorkflowSettingsEntity settings = GetWorkflowSettings(accountID);
                                        if (settings != null)
                                        {
                                            // Recipients come from the updated Participants list.
                                            // Delegates appended above sit after the existing
                                            // names, so they fall outside the Take prefix unless
                                            // they were already listed before the finishing
                                            // assignee.
                                            if (settings.AllAlertWorkflowCompletion.Contains("All Participants") == true)
                                            {
                                                int currIndx = Array.FindIndex(workflow.Participants.Split(';'), item => item.Trim() == workflowTask.AssignTo);
                                                List<string> array = workflow.Participants.Split(';').Select(u => u.Trim()).Take(currIndx + 1).ToList();
                                                array.Add(workflow.Initiator);
                                                if (workflowTask.GetAlertAfterReassign == "No")
                                                {
                                                    array = array.Where(p => !string.Equals(p, workflowTask.Initiator, StringComparison.InvariantCultureIgnoreCase)).ToList();
                                                }
                                                string toEmail = string.Join(";", array.Distinct());
                                                SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, toEmail, "", orderUpdatedBy);
                                            }
                                            else if (workflowTask.GetAlertAfterReassign != "No" || workflowTask.Initiator != workflow.Initiator)
                                                SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, workflow.Initiator, "", orderUpdatedBy);
                                        }

                                    }
                                }
                                else
                                {
                                    // The next participant in the same serial stage takes over.
                                    // The walked-to record is reset and reused as that
                                    // participant's task: status, dates, the change-request and
                                    // reassign fields, the comment and TaskType are set afresh.
                                    workflowTask.Status = "In Progress";
                                    workflowTask.StartDate = DateTime.UtcNow;
                                    if (!string.IsNullOrEmpty(workflow.DurationPerTask))
                                    {
                                        workflowTask.DueDate = DateTime.UtcNow.AddDays(Convert.ToDouble(workflow.DurationPerTask));
                                    }
                                    workflowTask.ChangeReqTaskID = "";
                                    workflowTask.ChangeReqBy = "";
                                    workflowTask.ReassignTaskID = "";
                                    workflowTask.ReassignTaskBy = "";
                                    workflowTask.Comment = "";
                                    workflowTask.CompletedDate = null; // Reset Complete Date from previous one
                                    workflowTask.TaskType = "General";
                                    workflowTask.UserViewed = "No";
                                    // The next assignee is the entry after the finished one.
                                    // Example: ["a","b","c"] with post 0 gives "b", and post -1
                                    // gives "a". post + 1 is always inside the array here, because
                                    // the case where it equals the length was handled above.
                                    workflowTask.AssignTo = taskUsersArray[post + 1].Trim();

                                    UsersEntity user = GetUserDetails(accountID, workflowTask.AssignTo);
                                    string conDelParticipants = "";
                                    // This is the same out-of-office delegation as for a new
                                    // stage, applied to the single next participant.
                                    if (user.OutOfOffice == "Yes")
                                    {
                                        if (objWorkflowSettings != null && objWorkflowSettings.TaskOutOfOffice == "Reassign to Delegated User" && !string.IsNullOrEmpty(user.DelegateTo))
                                        {
                                            workflowTask.Status = "Delegated";
                                            AddWorkflowTask(accountID, workflowTask);

                                            SendTaskDelegatedMail(accountID, workflowTask.TaskTitle, workflowTask.AssignTo, user.DelegateTo, workflow.Initiator + ";" + workflow.CCs, workflow.RowKey);

                                            workflowTask.Status = "In Progress";
                                            workflowTask.DelegatedTaskID = workflowTask.RowKey;
                                            workflowTask.AssignTo = user.DelegateTo;
                                            conDelParticipants = conDelParticipants + "; " + user.DelegateTo;
                                        }
                                    }

                                    // The reset record is handed to AddWorkflowTask, creating the
                                    // task for the next participant, or for the delegate when
                                    // delegation applied.
                                    AddWorkflowTask(accountID, workflowTask);

                                    if (!string.IsNullOrEmpty(itemID))
                                    {
                                        messageDetails = string.Empty;
                                        messageDetails += "<Message>";
                                        messageDetails += "<TenantID>" + accountID + "</TenantID>";
                                        messageDetails += "<ItemTitle>" + System.Security.SecurityElement.Escape(workflowTask.TaskTitle) + "</ItemTitle>";
                                        messageDetails += "<ItemID>" + workflowTask.RowKey + "</ItemID>";
                                        messageDetails += "<ParentItemID>" + workflowStage.RowKey + "</ParentItemID>";
                                        messageDetails += "<ParentItemName>" + System.Security.SecurityElement.Escape(workflowStage.StageTitle) + "</ParentItemName>";
                                        messageDetails += "<ContractID>" + itemID + "</ContractID>";
                                        messageDetails += "<Action>" + applicationName + "</Action>";
                                        messageDetails += "<User>" + System.Security.SecurityElement.Escape(workflowTask.AssignTo) + "</User>";
                                        messageDetails += "<ItemStatus>" + workflowTask.Status + "</ItemStatus>";
                                        messageDetails += "<ItemCategory>WorkflowTask</ItemCategory>";
                                        messageDetails += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                                        messageDetails += "<isUpdate>" + (false).ToString() + "</isUpdate>";
                                        messageDetails += "<Contract>ContractActivity</Contract>";
                                        messageDetails += "</Message>";
                                        objQueueStorage.InsertMessage(messageDetails);
                                    }
                                    messageDetails = "";

                                    // This check reads the reset record, whose
                                    // GetAlertAfterReassign was carried over unchanged from the
                                    // walked-to task.
                                    if (workflowTask.GetAlertAfterReassign != "No" || workflowTask.Initiator != workflowTask.AssignTo)
                                    {
                                        SendTaskNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary);
                                    }


                                    // For a serial hand-off, the item is told about the single new
                                    // assignee, which is the delegate when delegation applied.
                                    UpdateItemOnTaskCreated(workflow, workflowTask.AssignTo, false);

                                    if (!string.IsNullOrEmpty(conDelParticipants))
                                    {
                                        string[] Participantsarray = (workflow.Participants + conDelParticipants).Split(';');
                                        Participantsarray = Participantsarray.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                                        workflow.Participants = String.Join("; ", Participantsarray);
                                    }
                                    UpdateWorkflow(accountID, workflow);

                                    WorkflowSettingsEntity settings = GetWorkflowSettings(accountID);
                                    if (settings != null)
                                    {
                                        // The decided task is read again by taskID, so the notice
                                        // and its recipients come from the stored record of the
                                        // task that was decided, not from the object now reset for
                                        // the next participant.
                                        WorkflowTaskEntity currentTask = GetTaskDetails(accountID, taskID);
                                        if (settings.AllAlertWorkflowCompletion.Contains("All Participants") == true)
                                        {
                                            // Example: Participants "a; b; c" with the decided
                                            // task assigned to "a" gives index 0, so Take(1)
                                            // yields [a], and the initiator is added.
                                            int currIndx = Array.FindIndex(workflow.Participants.Split(';'), item => item.Trim() == currentTask.AssignTo);
                                            List<string> array = workflow.Participants.Split(';').Select(u => u.Trim()).Take(currIndx + 1).ToList();
                                            array.Add(workflow.Initiator);
                                            // The "No" flag is read from the reset record, which
                                            // still carries the decided task's value. The
                                            // initiator removed is the one on the re-read record.
                                            if (workflowTask.GetAlertAfterReassign == "No")
                                            {
                                                array = array.Where(p => !string.Equals(p, currentTask.Initiator, StringComparison.InvariantCultureIgnoreCase)).ToList();
                                            }
                                            string toEmail = string.Join(";", array.Distinct());
                                            // The person who completed the task is named from the
                                            // stage list at the finished position, or as the
                                            // history actor when the name was not found there.
                                            SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, currentTask, workflow.SendSummary, status, toEmail, "", post >= 0 ? taskUsersArray[post].Trim() : orderUpdatedBy);
                                        }
                                        else if (workflowTask.GetAlertAfterReassign != "No" || workflowTask.Initiator != workflow.Initiator)
                                            SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, currentTask, workflow.SendSummary, status, workflow.Initiator, "", post >= 0 ? taskUsersArray[post].Trim() : orderUpdatedBy);
                                    }
                                    // The link is cleared only in memory. Nothing below saves
                                    // workflowTask again in this call.
                                    workflowTask.DelegatedTaskID = "";

                                }
                            }
                            else
                            {
                                // In a parallel stage, a reassigned task is followed back one step
                                // through ReassignTaskID. StageID, the notice's task and the
                                // GetAlertAfterReassign flag then come from that record.
                                // Escalation and delegation links are not followed here.
                                if (workflowTask.TaskType == "Reassign")
                                {
                                    workflowTask = GetTaskDetails(accountID, workflowTask.ReassignTaskID);
                                }

                                IEnumerable<WorkflowTaskEntity> workflowTasks = null;
                                // The stage counts as complete when the lookup for "In Progress"
                                // tasks of this stage returns nothing. The decided task's new
                                // status was saved at the start of the method, before this lookup.
                                // Example: with three parallel tasks, the first two decisions only
                                // send notices, and the third completes the stage.
                                workflowTasks = GetWorkflowTasks(accountID, workflowID, stageID, "In Progress");
                                if (workflowTasks.Count() == 0)
                                {
                                    //all stage tasks are complete
                                    workflowStage.Status = "Completed";
                                    workflowStage.CompletedDate = DateTime.UtcNow;
                                    // The stage is marked Completed and merged back exactly as
                                    // when a serial stage ends.
                                    objTableStorage.Merge("WorkflowStages", workflowStage);
                                    if (!string.IsNullOrEmpty(itemID))
                                    {
                                        messageDetails = string.Empty;
                                        messageDetails += "<Message>";
                                        messageDetails += "<TenantID>" + accountID + "</TenantID>";
                                        messageDetails += "<ItemID>" + workflowStage.RowKey + "</ItemID>";
                                        messageDetails += "<ContractID>" + itemID + "</ContractID>";
                                        messageDetails += "<Action>" + applicationName + "</Action>";
                                        messageDetails += "<ItemStatus>" + workflowStage.Status + "</ItemStatus>";
                                        messageDetails += "<ItemCategory>WorkflowStage</ItemCategory>";
                                        messageDetails += "<isUpdate>" + (true).ToString() + "</isUpdate>";
                                        messageDetails += "<Contract>ContractActivity</Contract>";
                                        messageDetails += "</Message>";
                                        objQueueStorage.InsertMessage(messageDetails);
                                    }
                                    messageDetails = "";

                                    // The last-stage test is the same count comparison as for
                                    // serial stages. Example: with 2 stages, finishing a parallel
                                    // stage 2 completes the workflow.
                                    if (workflowStages.Count() == workflowTask.StageID)
                                    {
                                        //all stages has been complete
                                        workflow.Status = "Completed";
                                        workflow.CompletedDate = DateTime.UtcNow;
                                        UpdateWorkflow(workflow.PartitionKey, workflow);

                                        WorkflowSettingsEntity settings = GetWorkflowSettings(accountID);
                                        if (settings != null)
                                        {
                                            // For parallel stages there is no position cut-off.
                                            // All participants worked at the same time, so every
                                            // listed name plus the initiator is a recipient.
                                            if (settings.AllAlertWorkflowCompletion.Contains("All Participants") == true)
                                            {
                                                // Entries are split here without trimming, so
                                                // Distinct treats "b" and " b" as different names.
                                                List<string> array = workflow.Participants.Split(';').ToList();
                                                array.Add(workflow.Initiator);
                                                if (workflowTask.GetAlertAfterReassign == "No")
                                                {
                                                    array = array.Where(p => !string.Equals(p, workflowTask.Initiator, StringComparison.InvariantCultureIgnoreCase)).ToList();
                                                }
                                                string toEmail = string.Join(";", array.Distinct());
                                                SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, toEmail, "", orderUpdatedBy);
                                            }
                                            else if (workflowTask.GetAlertAfterReassign != "No" || workflowTask.Initiator != workflow.Initiator)
                                                SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, workflow.Initiator, "", orderUpdatedBy);
                                        }

                                        if (!string.IsNullOrEmpty(itemID))
                                        {
                                            messageDetails = string.Empty;
                                            messageDetails += "<Message>";
                                            messageDetails += "<TenantID>" + accountID + "</TenantID>";
                                            messageDetails += "<ItemID>" + workflow.RowKey + "</ItemID>";
                                            messageDetails += "<ContractID>" + itemID + "</ContractID>";
                                            messageDetails += "<Action>" + applicationName + "</Action>";
                                            messageDetails += "<ItemStatus>" + workflow.Status + "</ItemStatus>";
                                            messageDetails += "<ItemCategory>Workflow</ItemCategory>";
                                            messageDetails += "<isUpdate>" + (true).ToString() + "</isUpdate>";
                                            messageDetails += "<Contract>ContractActivity</Contract>";
                                            messageDetails += "</Message>";
                                            objQueueStorage.InsertMessage(messageDetails);
                                        }
                                        messageDetails = "";

                                        UpdateItemOnWorkflowComplete(workflow);
                                    }
                                    else
                                    {
                                        //go to next stage
                                        workflowStage = GetWorkflowStageDetail(accountID, workflowID, (workflowTask.StageID + 1).ToString());
                                        // The next stage starts the same way as in the serial
                                        // branch: stage StageID + 1 is opened, and its tasks are
                                        // created from one template.
                                        workflowStage.Status = "In Progress";
                                        workflowStage.StartDate = DateTime.UtcNow;
                                        objTableStorage.Merge("WorkflowStages", workflowStage);
                                        if (!string.IsNullOrEmpty(itemID))
                                        {
                                            messageDetails = string.Empty;
                                            messageDetails += "<Message>";
                                            messageDetails += "<TenantID>" + accountID + "</TenantID>";
                                            messageDetails += "<ItemID>" + workflowStage.RowKey + "</ItemID>";
                                            messageDetails += "<ContractID>" + itemID + "</ContractID>";
                                            messageDetails += "<Action>" + applicationName + "</Action>";
                                            messageDetails += "<ItemStatus>" + workflowStage.Status + "</ItemStatus>";
                                            messageDetails += "<ItemCategory>WorkflowStage</ItemCategory>";
                                            messageDetails += "<isUpdate>" + (true).ToString() + "</isUpdate>";
                                            messageDetails += "<Contract>ContractActivity</Contract>";
                                            messageDetails += "</Message>";
                                            objQueueStorage.InsertMessage(messageDetails);
                                        }
                                        messageDetails = "";

                                        // As above, a serial next stage keeps only its first
                                        // participant, and a parallel one keeps all.
                                        taskUsersArray = workflowStage.Participants.Split(';');

                                        string workflowStageParticipants = workflowStage.Participants;

                                        if (workflowStage.Order.ToLower() == "serial")
                                        {
                                            taskUsersArray = taskUsersArray.First().Split(';');
                                            workflowStageParticipants = taskUsersArray.First();
                                        }

                                        // The template takes the initiator, title, notes and
                                        // business areas from the workflow, and its stage number
                                        // is one past the finished task's.
                                        WorkflowTaskEntity workflowTaskNew = new WorkflowTaskEntity();
                                        workflowTaskNew.PartitionKey = accountID;
                                        workflowTaskNew.WorkflowID = workflowID;
                                        workflowTaskNew.StageID = workflowTask.StageID + 1;
                                        workflowTaskNew.Initiator = workflow.Initiator;
                                        workflowTaskNew.TaskTitle = workflow.WorkflowTitle;
                                        workflowTaskNew.Notes = workflow.Notes;
                                        workflowTaskNew.TaskType = "General";
                                        workflowTaskNew.Status = "In Progress";
                                        workflowTaskNew.UserViewed = "No";
                                        workflowTaskNew.StartDate = DateTime.UtcNow;
                                        if (!string.IsNullOrEmpty(workflow.DurationPerTask))
                                        {
                                            workflowTaskNew.DueDate = DateTime.UtcNow.AddDays(Convert.ToDouble(workflow.DurationPerTask));
                                        }
                                        workflowTaskNew.ChangeReqTaskID = "";
                                        workflowTaskNew.ChangeReqBy = "";
                                        workflowTaskNew.ReassignTaskID = "";
                                        workflowTaskNew.ReassignTaskBy = "";
                                        workflowTaskNew.ContractArea = workflow.ContractArea;
                                        workflowTaskNew.BusinessArea = workflow.BusinessArea;
                                        workflowTaskNew.BusinessAreaPath = workflow.BusinessAreaPath;

                                        string conDelParticipants = "";
                                        // Each participant goes through the same out-of-office
                                        // delegation, add, alert and create-message sequence as in
                                        // the serial branch.
                                        foreach (string items in taskUsersArray)
                                        {
                                            if (!string.IsNullOrEmpty(items))
                                            {
                                                UsersEntity user = GetUserDetails(accountID, items.Trim());
                                                workflowTaskNew.AssignTo = items.Trim();

                                                if (user.OutOfOffice == "Yes")
                                                {
                                                    if (objWorkflowSettings != null && objWorkflowSettings.TaskOutOfOffice == "Reassign to Delegated User" && !string.IsNullOrEmpty(user.DelegateTo))
                                                    {
                                                        workflowTaskNew.Status = "Delegated";
                                                        AddWorkflowTask(accountID, workflowTaskNew);
                                                        SendTaskDelegatedMail(accountID, workflowTaskNew.TaskTitle, workflowTaskNew.AssignTo, user.DelegateTo, workflow.Initiator + ";" + workflow.CCs, workflow.RowKey);

                                                        workflowTaskNew.Status = "In Progress";
                                                        workflowTaskNew.DelegatedTaskID = workflowTaskNew.RowKey;
                                                        workflowTaskNew.AssignTo = user.DelegateTo;
                                                        conDelParticipants = conDelParticipants + "; " + user.DelegateTo;
                                                    }
                                                }

                                                // This is the record the participant, or the
                                                // delegate, works on after any Delegated record.
                                                AddWorkflowTask(accountID, workflowTaskNew);
                                                if (workflowTask.GetAlertAfterReassign != "No" || workflowTask.Initiator != workflowTaskNew.AssignTo)
                                                {
                                                    SendTaskNotification(workflow.Object, workflow.ObjectID, workflowTaskNew, workflow.SendSummary);
                                                }


                                                if (!string.IsNullOrEmpty(itemID))
                                                {
                                                    messageDetails = string.Empty;
                                                    messageDetails += "<Message>";
                                                    messageDetails += "<TenantID>" + accountID + "</TenantID>";
                                                    messageDetails += "<ItemTitle>" + System.Security.SecurityElement.Escape(workflowTaskNew.TaskTitle) + "</ItemTitle>";
                                                    messageDetails += "<ItemID>" + workflowTaskNew.RowKey + "</ItemID>";
                                                    messageDetails += "<ParentItemID>" + workflowStage.RowKey + "</ParentItemID>";
                                                    messageDetails += "<ParentItemName>" + System.Security.SecurityElement.Escape(workflowStage.StageTitle) + "</ParentItemName>";
                                                    messageDetails += "<ContractID>" + itemID + "</ContractID>";
                                                    messageDetails += "<Action>" + applicationName + "</Action>";
                                                    messageDetails += "<User>" + System.Security.SecurityElement.Escape(workflowTaskNew.AssignTo) + "</User>";
                                                    messageDetails += "<ItemStatus>" + workflowTaskNew.Status + "</ItemStatus>";
                                                    messageDetails += "<ItemCategory>WorkflowTask</ItemCategory>";
                                                    messageDetails += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                                                    messageDetails += "<isUpdate>" + (false).ToString() + "</isUpdate>";
                                                    messageDetails += "<Contract>ContractActivity</Contract>";
                                                    messageDetails += "</Message>";
                                                    objQueueStorage.InsertMessage(messageDetails);
                                                }
                                                messageDetails = "";

                                            }
                                        }

                                        // As in the serial branch, the item receives the stage's
                                        // participant text as read.
                                        UpdateItemOnTaskCreated(workflow, workflowStageParticipants, false);

                                        if (!string.IsNullOrEmpty(conDelParticipants))
                                        {
                                            string[] Participantsarray = (workflow.Participants + conDelParticipants).Split(';');
                                            Participantsarray = Participantsarray.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                                            workflow.Participants = String.Join("; ", Participantsarray);
                                        }
                                        UpdateWorkflow(accountID, workflow);

                                        WorkflowSettingsEntity settings = GetWorkflowSettings(accountID);
                                        if (settings != null)
                                        {
                                            if (settings.AllAlertWorkflowCompletion.Contains("All Participants") == true)
                                            {
                                                // The full participant list plus the initiator is
                                                // used, as for parallel stages elsewhere in this
                                                // method.
                                                List<string> array = workflow.Participants.Split(';').ToList();
                                                array.Add(workflow.Initiator);
                                                if (workflowTask.GetAlertAfterReassign == "No")
                                                {
                                                    array = array.Where(p => !string.Equals(p, workflowTask.Initiator, StringComparison.InvariantCultureIgnoreCase)).ToList();
                                                }
                                                string toEmail = string.Join(";", array.Distinct());
                                                SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, toEmail, "", orderUpdatedBy);
                                            }
                                            else if (workflowTask.GetAlertAfterReassign != "No" || workflowTask.Initiator != workflow.Initiator)
                                                SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, workflow.Initiator, "", orderUpdatedBy);
                                        }
                                    }
                                }
                                else
                                {
                                    // Some tasks of this parallel stage are still open. Nothing
                                    // advances; only the completion notice for this decision is
                                    // sent.
                                    WorkflowSettingsEntity settings = GetWorkflowSettings(accountID);
                                    if (settings != null)
                                    {
                                        if (settings.AllAlertWorkflowCompletion.Contains("All Participants") == true)
                                        {
                                            // Example: Participants "a; b" with initiator "i" and
                                            // the flag not "No" gives "a; b;i" after joining. The
                                            // second entry keeps its leading space because the
                                            // split is not trimmed here.
                                            List<string> array = workflow.Participants.Split(';').ToList();
                                            array.Add(workflow.Initiator);
                                            if (workflowTask.GetAlertAfterReassign == "No")
                                            {
                                                array = array.Where(p => !string.Equals(p, workflowTask.Initiator, StringComparison.InvariantCultureIgnoreCase)).ToList();
                                            }
                                            string toEmail = string.Join(";", array.Distinct());
                                            SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, toEmail, "", orderUpdatedBy);
                                        }
                                        else if (workflowTask.GetAlertAfterReassign != "No" || workflowTask.Initiator != workflow.Initiator)
                                            SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, workflow.Initiator, "", orderUpdatedBy);
                                    }
                                }
                            }
                        }
                    }
                    //workflow task reassigned
                    else if (status == "Reassigned")
                    {
                        // Reassignment starts by reading mail formatting from the tenant's
                        // AccountSetting record, falling back to the defaults here when the record
                        // or a field is missing.
                        string dateFormat = "MM/dd/yyyy";
                        string notificationEmail = "no-reply@mailer.example";
                        string emailHeader = "";
                        string emailFooter = "";
                        string emailFooterUrl = "";
                        // The same AccountSetting lookup and defaults are repeated in the
                        // Escalated and Change Requested branches.
                        AccountSettingEntity objAccountSetting = objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(accountID, "AccountSetting");
                        if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.DateFormat))
                            dateFormat = objAccountSetting.DateFormat.ToLower().Replace("mm", "MM");
                        if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.NotificationEmail))
                        {
                            // The tenant's own sender address replaces the default only when
                            // CompanyBrandingFeature is on.
                            if (objAccountSetting.CompanyBrandingFeature == true)
                                notificationEmail = objAccountSetting.NotificationEmail;
                        }
                        if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.EmailHeader))
                        {
                            emailHeader = objAccountSetting.EmailHeader;
                        }
                        if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.EmailFooter))
                        {
                            emailFooter = objAccountSetting.EmailFooter;
                        }
                        if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.EmailFooterUrl))
                        {
                            emailFooterUrl = objAccountSetting.EmailFooterUrl;
                        }

                        // The new assignee joins the workflow participants through the same split,
                        // trim and dedupe pass. Example: "a; b" with reassignTo " c " gives "a; b;
                        // c", while reassigning to "a" leaves "a; b".
                        workflow.Participants = workflow.Participants + "; " + reassignTo.Trim();
                        string[] Participantsarray = workflow.Participants.Split(';');
                        Participantsarray = Participantsarray.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                        workflow.Participants = String.Join("; ", Participantsarray);
                        workflowTask.Status = "In Progress";
                        workflowTask.UserViewed = "No";
                        workflowTask.StartDate = DateTime.UtcNow;
                        if (!string.IsNullOrEmpty(workflow.DurationPerTask))
                        {
                            workflowTask.DueDate = DateTime.UtcNow.AddDays(Convert.ToDouble(workflow.DurationPerTask));
                        }
                        workflowTask.ChangeReqTaskID = "";
                        workflowTask.ChangeReqBy = "";
                        // The moved task records where it came from. ReassignTaskID is the
                        // record's RowKey and ReassignTaskBy the previous assignee. The serial
                        // walk follows this link when the reassigned task is later decided, and
                        // the history title uses ReassignTaskBy.
                        workflowTask.ReassignTaskID = workflowTask.RowKey;
                        workflowTask.ReassignTaskBy = workflowTask.AssignTo;
                        workflowTask.AssignTo = reassignTo.Trim();
                        workflowTask.Notes = workflow.Notes;
                        workflowTask.TaskType = "Reassign";
                        workflowTask.CompletedDate = null; // Reset Complete Date from previous one
                        string conDelParticipants = "";
                        UsersEntity user = GetUserDetails(accountID, reassignTo.Trim());
                        workflowTask.AssignTo = reassignTo.Trim();
                        // Out-of-office handling here also queues a create message for the
                        // Delegated record, before the delegation mail.
                        if (user.OutOfOffice == "Yes")
                        {
                            if (objWorkflowSettings != null && objWorkflowSettings.TaskOutOfOffice == "Reassign to Delegated User" && !string.IsNullOrEmpty(user.DelegateTo))
                            {
                                workflowTask.Status = "Delegated";
                                AddWorkflowTask(accountID, workflowTask);
                                // This message describes the Delegated record, so it is written
                                // with status "Delegated" and the original assignee as User.
                                if (!string.IsNullOrEmpty(itemID))
                                {
                                    messageDetails = string.Empty;
                                    messageDetails += "<Message>";
                                    messageDetails += "<TenantID>" + accountID + "</TenantID>";
                                    messageDetails += "<ItemTitle>" + System.Security.SecurityElement.Escape(workflowTask.TaskTitle) + "</ItemTitle>";
                                    messageDetails += "<ItemID>" + workflowTask.RowKey + "</ItemID>";
                                    messageDetails += "<ParentItemID>" + workflowStage.RowKey + "</ParentItemID>";
                                    messageDetails += "<ParentItemName>" + System.Security.SecurityElement.Escape(workflowStage.StageTitle) + "</ParentItemName>";
                                    messageDetails += "<ContractID>" + itemID + "</ContractID>";
                                    messageDetails += "<Action>" + applicationName + "</Action>";
                                    messageDetails += "<User>" + System.Security.SecurityElement.Escape(workflowTask.AssignTo) + "</User>";
                                    messageDetails += "<ItemStatus>" + workflowTask.Status + "</ItemStatus>";
                                    messageDetails += "<ItemCategory>WorkflowTask</ItemCategory>";
                                    messageDetails += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                                    messageDetails += "<isUpdate>" + (false).ToString() + "</isUpdate>";
                                    messageDetails += "<Contract>ContractActivity</Contract>";
                                    messageDetails += "</Message>";
                                    objQueueStorage.InsertMessage(messageDetails);
                                }
                                messageDetails = "";
                                SendTaskDelegatedMail(accountID, workflowTask.TaskTitle, workflowTask.AssignTo, user.DelegateTo, workflow.Initiator + ";" + workflow.CCs, workflow.RowKey);

                                workflowTask.Status = "In Progress";
                                workflowTask.DelegatedTaskID = workflowTask.RowKey;
                                workflowTask.AssignTo = user.DelegateTo;
                                conDelParticipants = conDelParticipants + "; " + user.DelegateTo; // delimiter is written for getting each user value while splitting
                            }
                        }


                        // The reassigned task is added through AddWorkflowTask after any Delegated
                        // record, assigned to the new user or to the delegate.
                        AddWorkflowTask(accountID, workflowTask);
                        // The rule is the same as for stage hand-offs: no alert only when the flag
                        // is "No" and the new assignee is the task's initiator.
                        if (workflowTask.GetAlertAfterReassign != "No" || workflowTask.Initiator != workflowTask.AssignTo)
                        {
                            SendTaskNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary);
                        }
                        // The link is cleared in memory after the add. The queue message and
                        // notices below do not use it.
                        workflowTask.DelegatedTaskID = "";
                        if (!string.IsNullOrEmpty(conDelParticipants))
                        {
                            Participantsarray = (workflow.Participants + conDelParticipants).Split(';');
                            Participantsarray = Participantsarray.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                            workflow.Participants = String.Join("; ", Participantsarray);
                        }
                        // The workflow is saved with the participant list, which now includes the
                        // new assignee and any delegate.
                        UpdateWorkflow(accountID, workflow);

                        if (!string.IsNullOrEmpty(itemID))
                        {
                            messageDetails = string.Empty;
                            messageDetails += "<Message>";
                            messageDetails += "<TenantID>" + accountID + "</TenantID>";
                            messageDetails += "<ItemTitle>" + System.Security.SecurityElement.Escape(workflowTask.TaskTitle) + "</ItemTitle>";
                            messageDetails += "<ItemID>" + workflowTask.RowKey + "</ItemID>";
                            messageDetails += "<ParentItemID>" + workflowStage.RowKey + "</ParentItemID>";
                            messageDetails += "<ParentItemName>" + System.Security.SecurityElement.Escape(workflowStage.StageTitle) + "</ParentItemName>";
                            messageDetails += "<ContractID>" + itemID + "</ContractID>";
                            messageDetails += "<Action>" + applicationName + "</Action>";
                            messageDetails += "<User>" + System.Security.SecurityElement.Escape(workflowTask.AssignTo) + "</User>";
                            messageDetails += "<ItemStatus>" + workflowTask.Status + "</ItemStatus>";
                            messageDetails += "<ItemCategory>WorkflowTask</ItemCategory>";
                            messageDetails += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                            messageDetails += "<isUpdate>" + (false).ToString() + "</isUpdate>";
                            messageDetails += "<Contract>ContractActivity</Contract>";
                            messageDetails += "</Message>";
                            objQueueStorage.InsertMessage(messageDetails);
                        }
                        messageDetails = "";
                        if (workflowTask.GetAlertAfterReassign != "No" || workflowTask.Initiator != workflowTask.AssignTo)
                        {
                            SendTaskNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary);
                        }

                        WorkflowSettingsEntity settings = GetWorkflowSettings(accountID);
                        if (settings != null)
                        {
                            // Reassign notices carry "Reassigned" as the action text and the
                            // assignee captured at the start as the person the task left. This
                            // test compares Order exactly with "Serial".
                            if (workflowStage.Order == "Serial")
                            {
                                if (settings.AllAlertWorkflowCompletion.Contains("All Participants") == true)
                                {
                                    // Example: "a; b" reassigned from a to c becomes "a; b; c". c
                                    // is at index 2, so a, b, c and the initiator are mailed.
                                    int currIndx = Array.FindIndex(workflow.Participants.Split(';'), item => item.Trim() == workflowTask.AssignTo);
                                    List<string> array = workflow.Participants.Split(';').Select(u => u.Trim()).Take(currIndx + 1).ToList();
                                    array.Add(workflow.Initiator);
                                    if (workflowTask.GetAlertAfterReassign == "No")
                                    {
                                        array = array.Where(p => !string.Equals(p, workflowTask.Initiator, StringComparison.InvariantCultureIgnoreCase)).ToList();
                                    }
                                    string toEmail = string.Join(";", array.Distinct());
                                    SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, toEmail, "Reassigned", prevAssignTo);
                                }
                                else if (workflowTask.GetAlertAfterReassign != "No" || workflowTask.Initiator != workflow.Initiator)
                                    SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, workflow.Initiator, "Reassigned", prevAssignTo);
                            }
                            else
                            {
                                if (settings.AllAlertWorkflowCompletion.Contains("All Participants") == true)
                                {
                                    List<string> array = workflow.Participants.Split(';').ToList();
                                    array.Add(workflow.Initiator);
                                    if (workflowTask.GetAlertAfterReassign == "No")
                                    {
                                        array = array.Where(p => !string.Equals(p, workflowTask.Initiator, StringComparison.InvariantCultureIgnoreCase)).ToList();
                                    }
                                    string toEmail = string.Join(";", array.Distinct());
                                    SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, toEmail, "Reassigned", prevAssignTo);
                                }
                                else if (workflowTask.GetAlertAfterReassign != "No" || workflowTask.Initiator != workflow.Initiator)
                                    SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, workflow.Initiator, "Reassigned", prevAssignTo);
                            }
                        }
                        // The item is told about the new assignee, which is the delegate if one
                        // took over.
                        UpdateItemOnTaskCreated(workflow, workflowTask.AssignTo, false);//trigger item update

                        WorkflowHistoryEntity objWorkflowHistory = new WorkflowHistoryEntity();
                        objWorkflowHistory.WorkflowID = workflowID;
                        // Example: reassigning from a to c writes "Task reassigned from a to c".
                        // With delegation, the name after "to" is the delegate.
                        objWorkflowHistory.Title = "Task reassigned from " + workflowTask.ReassignTaskBy + " to " + workflowTask.AssignTo ?? "";
                        objWorkflowHistory.Description = comments;
                        objWorkflowHistory.User = orderUpdatedBy;
                        objWorkflowHistory.Type = "Activity";
                        AddWorkflowHistory(accountID, objWorkflowHistory);

                        // CC mail: the workflow CCs are split, trimmed and de-duplicated before
                        // being resolved.
                        string[] userArray = workflow.CCs.Split(';');
                        userArray = userArray.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();

                        // GetUserFromGroupAndUser returns a Hashtable, and one mail is sent for
                        // each entry. The entry's value and key are passed on as they are, and the
                        // joined CC list goes in as another argument.
                        Hashtable userListObj = new Hashtable();
                        userListObj = GetUserFromGroupAndUser(workflow.PartitionKey, String.Join("; ", userArray));

                        // The link carries an empty TaskID value, the workflow RowKey and the
                        // tenant host URL. The mail body is just the history title followed by the
                        // link.
                        string mailContent = objWorkflowHistory.Title + "<br/><br/><a href='" + SiteUrl + "/Activity/TaskDetails?TaskID=&WorkflowID=" + workflow.RowKey + "&SPHostUrl=" + SPHostUrl + "'>Workflow Details</a>";
                        foreach (DictionaryEntry de in userListObj)
                        {
                            // With an empty CCs list, the resolved table is expected to have no
                            // entries, and no mail goes out.
                            objUtilityManager.SendEmail(notificationEmail, de.Value.ToString(), de.Key.ToString(), String.Join("; ", userArray), "Task Reassigned", mailContent, dateFormat, "", true, emailHeader, emailFooter, emailFooterUrl);
                        }
                    }
                    //workflow task escalated
                    else if (status == "Escalated")
                    {
                        string dateFormat = "MM/dd/yyyy";
                        string notificationEmail = "no-reply@mailer.example";
                        string emailHeader = "";
                        string emailFooter = "";
                        string emailFooterUrl = "";
                        AccountSettingEntity objAccountSetting = objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(accountID, "AccountSetting");
                        if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.DateFormat))
                            dateFormat = objAccountSetting.DateFormat.ToLower().Replace("mm", "MM");
                        if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.NotificationEmail))
                        {
                            if (objAccountSetting.CompanyBrandingFeature == true)
                                notificationEmail = objAccountSetting.NotificationEmail;
                        }
                        if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.EmailHeader))
                        {
                            emailHeader = objAccountSetting.EmailHeader;
                        }
                        if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.EmailFooter))
                        {
                            emailFooter = objAccountSetting.EmailFooter;
                        }
                        if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.EmailFooterUrl))
                        {
                            emailFooterUrl = objAccountSetting.EmailFooterUrl;
                        }

                        // Escalation uses the same participant merge. Example: "a; b" with
                        // escalateTo "m" gives "a; b; m".
                        workflow.Participants = workflow.Participants + "; " + escalateTo.Trim();
                        string[] Participantsarray = workflow.Participants.Split(';');
                        Participantsarray = Participantsarray.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                        workflow.Participants = String.Join("; ", Participantsarray);
                        workflowTask.Status = "In Progress";
                        workflowTask.UserViewed = "No";
                        workflowTask.StartDate = DateTime.UtcNow;
                        if (!string.IsNullOrEmpty(workflow.DurationPerTask))
                        {
                            workflowTask.DueDate = DateTime.UtcNow.AddDays(Convert.ToDouble(workflow.DurationPerTask));
                        }
                        workflowTask.ChangeReqTaskID = "";
                        workflowTask.ChangeReqBy = "";
                        // The serial walk follows EscalatedTaskID for tasks of type "Escalate".
                        // EscalatedTaskBy keeps the previous assignee for the history title.
                        // Reassign links are cleared so the walk does not take that path from this
                        // record.
                        workflowTask.EscalatedTaskID = workflowTask.RowKey;
                        workflowTask.EscalatedTaskBy = workflowTask.AssignTo;
                        workflowTask.ReassignTaskID = "";
                        workflowTask.ReassignTaskBy = "";
                        workflowTask.AssignTo = escalateTo.Trim();
                        workflowTask.Notes = workflow.Notes;
                        // Escalate is the TaskType that makes the walk use EscalatedTaskID.
                        workflowTask.TaskType = "Escalate";
                        workflowTask.CompletedDate = null; // Reset Complete Date from previous one
                        string conDelParticipants = "";
                        UsersEntity user = GetUserDetails(accountID, escalateTo.Trim());
                        workflowTask.AssignTo = escalateTo.Trim();
                        if (user.OutOfOffice == "Yes")
                        {
                            if (objWorkflowSettings != null && objWorkflowSettings.TaskOutOfOffice == "Reassign to Delegated User" && !string.IsNullOrEmpty(user.DelegateTo))
                            {
                                workflowTask.Status = "Delegated";
                                // As with reassignment, a Delegated record and its create message
                                // are written before the delegation mail.
                                AddWorkflowTask(accountID, workflowTask);
                                if (!string.IsNullOrEmpty(itemID))
                                {
                                    messageDetails = string.Empty;
                                    messageDetails += "<Message>";
                                    messageDetails += "<TenantID>" + accountID + "</TenantID>";
                                    messageDetails += "<ItemTitle>" + System.Security.SecurityElement.Escape(workflowTask.TaskTitle) + "</ItemTitle>";
                                    messageDetails += "<ItemID>" + workflowTask.RowKey + "</ItemID>";
                                    messageDetails += "<ParentItemID>" + workflowStage.RowKey + "</ParentItemID>";
                                    messageDetails += "<ParentItemName>" + System.Security.SecurityElement.Escape(workflowStage.StageTitle) + "</ParentItemName>";
                                    messageDetails += "<ContractID>" + itemID + "</ContractID>";
                                    messageDetails += "<Action>" + applicationName + "</Action>";
                                    messageDetails += "<User>" + System.Security.SecurityElement.Escape(workflowTask.AssignTo) + "</User>";
                                    messageDetails += "<ItemStatus>" + workflowTask.Status + "</ItemStatus>";
                                    messageDetails += "<ItemCategory>WorkflowTask</ItemCategory>";
                                    messageDetails += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                                    messageDetails += "<isUpdate>" + (false).ToString() + "</isUpdate>";
                                    messageDetails += "<Contract>ContractActivity</Contract>";
                                    messageDetails += "</Message>";
                                    objQueueStorage.InsertMessage(messageDetails);
                                }
                                messageDetails = "";
                                SendTaskDelegatedMail(accountID, workflowTask.TaskTitle, workflowTask.AssignTo, user.DelegateTo, workflow.Initiator + ";" + workflow.CCs, workflow.RowKey);

                                workflowTask.Status = "In Progress";
                                workflowTask.DelegatedTaskID = workflowTask.RowKey;
                                workflowTask.AssignTo = user.DelegateTo;
                                conDelParticipants = conDelParticipants + "; " + user.DelegateTo; // delimiter is written for getting each user value while splitting
                            }
                        }
                        // The escalated task is added through AddWorkflowTask, assigned to the
                        // escalation target or to the delegate.
                        AddWorkflowTask(accountID, workflowTask);
                        workflowTask.DelegatedTaskID = "";
                        if (!string.IsNullOrEmpty(conDelParticipants))
                        {
                            Participantsarray = (workflow.Participants + conDelParticipants).Split(';');
                            Participantsarray = Participantsarray.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                            workflow.Participants = String.Join("; ", Participantsarray);
                        }
                        // The workflow is saved with the escalation target and any delegate in
                        // Participants.
                        UpdateWorkflow(accountID, workflow);


                        if (!string.IsNullOrEmpty(itemID))
                        {
                            messageDetails = string.Empty;
                            messageDetails += "<Message>";
                            messageDetails += "<TenantID>" + accountID + "</TenantID>";
                            messageDetails += "<ItemTitle>" + System.Security.SecurityElement.Escape(workflowTask.TaskTitle) + "</ItemTitle>";
                            messageDetails += "<ItemID>" + workflowTask.RowKey + "</ItemID>";
                            messageDetails += "<ParentItemID>" + workflowStage.RowKey + "</ParentItemID>";
                            messageDetails += "<ParentItemName>" + System.Security.SecurityElement.Escape(workflowStage.StageTitle) + "</ParentItemName>";
                            messageDetails += "<ContractID>" + itemID + "</ContractID>";
                            messageDetails += "<Action>" + applicationName + "</Action>";
                            messageDetails += "<User>" + System.Security.SecurityElement.Escape(workflowTask.AssignTo) + "</User>";
                            messageDetails += "<ItemStatus>" + workflowTask.Status + "</ItemStatus>";
                            messageDetails += "<ItemCategory>WorkflowTask</ItemCategory>";
                            messageDetails += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                            messageDetails += "<isUpdate>" + (false).ToString() + "</isUpdate>";
                            messageDetails += "<Contract>ContractActivity</Contract>";
                            messageDetails += "</Message>";
                            objQueueStorage.InsertMessage(messageDetails);
                        }
                        messageDetails = "";

                        // The new-task notice for an escalation is sent without the
                        // GetAlertAfterReassign check used in the reassign path.
                        SendTaskNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary);
                        WorkflowSettingsEntity settings = GetWorkflowSettings(accountID);
                        if (settings != null)
                        {
                            // Escalation notices carry "Escalated" and the assignee captured at
                            // the start. Unlike other branches, the initiator is always left out
                            // of the All Participants list, and the initiator-only notice is sent
                            // without a flag check.
                            if (workflowStage.Order == "Serial")
                            {
                                if (settings.AllAlertWorkflowCompletion.Contains("All Participants") == true)
                                {
                                    int currIndx = Array.FindIndex(workflow.Participants.Split(';'), item => item.Trim() == workflowTask.AssignTo);
                                    List<string> array = workflow.Participants.Split(';').Select(u => u.Trim()).Take(currIndx + 1).ToList();
                                    array.Add(workflow.Initiator);
                                    // The task's initiator is removed whatever the
                                    // GetAlertAfterReassign value is.
                                    array = array.Where(p => !string.Equals(p, workflowTask.Initiator, StringComparison.InvariantCultureIgnoreCase)).ToList();
                                    string toEmail = string.Join(";", array.Distinct());
                                    SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, toEmail, "Escalated", prevAssignTo);
                                }
                                else
                                    SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, workflow.Initiator, "Escalated", prevAssignTo);
                            }
                            else
                            {
                                if (settings.AllAlertWorkflowCompletion.Contains("All Participants") == true)
                                {
                                    List<string> array = workflow.Participants.Split(';').ToList();
                                    array.Add(workflow.Initiator);
                                    array = array.Where(p => !string.Equals(p, workflowTask.Initiator, StringComparison.InvariantCultureIgnoreCase)).ToList();
                                    string toEmail = string.Join(";", array.Distinct());
                                    SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, toEmail, "Escalated", prevAssignTo);
                                }
                                else
                                    SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, workflow.Initiator, "Escalated", prevAssignTo);
                            }
                        }
                        UpdateItemOnTaskCreated(workflow, workflowTask.AssignTo, false);

                        WorkflowHistoryEntity objWorkflowHistory = new WorkflowHistoryEntity();
                        objWorkflowHistory.WorkflowID = workflowID;
                        // Example: escalating from a to m writes "Task escalated from a to m".
                        // With delegation, the name after "to" is the delegate.
                        objWorkflowHistory.Title = "Task escalated from " + workflowTask.EscalatedTaskBy + " to " + workflowTask.AssignTo ?? "";
                        objWorkflowHistory.Description = comments;
                        objWorkflowHistory.User = orderUpdatedBy;
                        objWorkflowHistory.Type = "Activity";
                        AddWorkflowHistory(accountID, objWorkflowHistory);

                        // The CC list is resolved and mailed the same way as for reassignment,
                        // with the subject "Task Escalated".
                        string[] userArrays = workflow.CCs.Split(';');
                        userArrays = userArrays.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();

                        Hashtable userListObjs = new Hashtable();
                        userListObjs = GetUserFromGroupAndUser(workflow.PartitionKey, String.Join("; ", userArrays));

                        // The link format is the same as in the reassign mail.
                        string mailContents = objWorkflowHistory.Title + "<br/><br/><a href='" + SiteUrl + "/Activity/TaskDetails?TaskID=&WorkflowID=" + workflow.RowKey + "&SPHostUrl=" + SPHostUrl + "'>Workflow Details</a>";
                        foreach (DictionaryEntry de in userListObjs)
                        {
                            objUtilityManager.SendEmail(notificationEmail, de.Value.ToString(), de.Key.ToString(), String.Join("; ", userArrays), "Task Escalated", mailContents, dateFormat, "", true, emailHeader, emailFooter, emailFooterUrl);
                        }
                    }
                    //workflow task sent change requested
                    else if (status == "Change Requested")
                    {
                        // A change request sends the task to changeRequestTo and links it back
                        // through ChangeReqTaskID, so that a later Closed status can reopen the
                        // task it came from.
                        string dateFormat = "MM/dd/yyyy";
                        string notificationEmail = "no-reply@mailer.example";
                        string emailHeader = "";
                        string emailFooter = "";
                        string emailFooterUrl = "";
                        AccountSettingEntity objAccountSetting = objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(accountID, "AccountSetting");
                        if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.DateFormat))
                            dateFormat = objAccountSetting.DateFormat.ToLower().Replace("mm", "MM");
                        if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.NotificationEmail))
                        {
                            if (objAccountSetting.CompanyBrandingFeature == true)
                                notificationEmail = objAccountSetting.NotificationEmail;
                        }
                        if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.EmailHeader))
                        {
                            emailHeader = objAccountSetting.EmailHeader;
                        }
                        if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.EmailFooter))
                        {
                            emailFooter = objAccountSetting.EmailFooter;
                        }
                        if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.EmailFooterUrl))
                        {
                            emailFooterUrl = objAccountSetting.EmailFooterUrl;
                        }

                        // Example: the title "Review terms" becomes "Change Request: Review
                        // terms". A second change request on that record would add the prefix
                        // again.
                        workflowTask.TaskTitle = "Change Request: " + workflowTask.TaskTitle;
                        workflowTask.Status = "In Progress";
                        workflowTask.UserViewed = "No";
                        workflowTask.StartDate = DateTime.UtcNow;
                        if (!string.IsNullOrEmpty(workflow.DurationPerTask))
                        {
                            workflowTask.DueDate = DateTime.UtcNow.AddDays(Convert.ToDouble(workflow.DurationPerTask));
                        }
                        // The Closed branch reads ChangeReqTaskID, captured at the top as
                        // changeReqTaskID, to find the task to reopen. ChangeReqBy keeps the
                        // person who asked for the changes.
                        workflowTask.ChangeReqTaskID = workflowTask.RowKey;
                        workflowTask.ChangeReqBy = workflowTask.AssignTo;
                        workflowTask.ReassignTaskID = "";
                        workflowTask.ReassignTaskBy = "";
                        // The workflow record is not saved in this branch, so Participants stays
                        // as it was.
                        workflowTask.AssignTo = changeRequestTo.Trim();
                        workflowTask.Notes = workflow.Notes;
                        workflowTask.TaskType = "Change Request";
                        workflowTask.CompletedDate = null; // Reset Complete Date from previous one
                        string conDelParticipants = "";
                        UsersEntity user = GetUserDetails(accountID, changeRequestTo.Trim());
                        workflowTask.AssignTo = changeRequestTo.Trim();
                        // Delegation follows the same steps as in the reassign and escalate
                        // branches, including a create message for the Delegated record.
                        if (user.OutOfOffice == "Yes")
                        {
                            if (objWorkflowSettings != null && objWorkflowSettings.TaskOutOfOffice == "Reassign to Delegated User" && !string.IsNullOrEmpty(user.DelegateTo))
                            {
                                workflowTask.Status = "Delegated";
                                AddWorkflowTask(accountID, workflowTask);
                                if (!string.IsNullOrEmpty(itemID))
                                {
                                    messageDetails = string.Empty;
                                    messageDetails += "<Message>";
                                    messageDetails += "<TenantID>" + accountID + "</TenantID>";
                                    messageDetails += "<ItemTitle>" + System.Security.SecurityElement.Escape(workflowTask.TaskTitle) + "</ItemTitle>";
                                    messageDetails += "<ItemID>" + workflowTask.RowKey + "</ItemID>";
                                    messageDetails += "<ParentItemID>" + workflowStage.RowKey + "</ParentItemID>";
                                    messageDetails += "<ParentItemName>" + System.Security.SecurityElement.Escape(workflowStage.StageTitle) + "</ParentItemName>";
                                    messageDetails += "<ContractID>" + itemID + "</ContractID>";
                                    messageDetails += "<Action>" + applicationName + "</Action>";
                                    messageDetails += "<User>" + System.Security.SecurityElement.Escape(workflowTask.AssignTo) + "</User>";
                                    messageDetails += "<ItemStatus>" + workflowTask.Status + "</ItemStatus>";
                                    messageDetails += "<ItemCategory>WorkflowTask</ItemCategory>";
                                    messageDetails += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                                    messageDetails += "<isUpdate>" + (false).ToString() + "</isUpdate>";
                                    messageDetails += "<Contract>ContractActivity</Contract>";
                                    messageDetails += "</Message>";
                                    objQueueStorage.InsertMessage(messageDetails);
                                }
                                messageDetails = "";
                                SendTaskDelegatedMail(accountID, workflowTask.TaskTitle, workflowTask.AssignTo, user.DelegateTo, workflow.Initiator + ";" + workflow.CCs, workflow.RowKey);

                                workflowTask.Status = "In Progress";
                                workflowTask.DelegatedTaskID = workflowTask.RowKey;
                                workflowTask.AssignTo = user.DelegateTo;
                                conDelParticipants = conDelParticipants + "; " + user.DelegateTo;
                            }
                        }
                        // The change-request task is added through AddWorkflowTask, assigned to
                        // changeRequestTo or to the delegate.
                        AddWorkflowTask(accountID, workflowTask);
                        workflowTask.DelegatedTaskID = "";
                        if (!string.IsNullOrEmpty(itemID))
                        {
                            messageDetails = string.Empty;
                            messageDetails += "<Message>";
                            messageDetails += "<TenantID>" + accountID + "</TenantID>";
                            messageDetails += "<ItemTitle>" + System.Security.SecurityElement.Escape(workflowTask.TaskTitle) + "</ItemTitle>";
                            messageDetails += "<ItemID>" + workflowTask.RowKey + "</ItemID>";
                            messageDetails += "<ParentItemID>" + workflowStage.RowKey + "</ParentItemID>";
                            messageDetails += "<ParentItemName>" + System.Security.SecurityElement.Escape(workflowStage.StageTitle) + "</ParentItemName>";
                            messageDetails += "<ContractID>" + itemID + "</ContractID>";
                            messageDetails += "<Action>" + applicationName + "</Action>";
                            messageDetails += "<User>" + System.Security.SecurityElement.Escape(workflowTask.AssignTo) + "</User>";
                            messageDetails += "<ItemStatus>" + workflowTask.Status + "</ItemStatus>";
                            messageDetails += "<ItemCategory>WorkflowTask</ItemCategory>";
                            messageDetails += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                            messageDetails += "<isUpdate>" + (false).ToString() + "</isUpdate>";
                            messageDetails += "<Contract>ContractActivity</Contract>";
                            messageDetails += "</Message>";
                            objQueueStorage.InsertMessage(messageDetails);
                        }
                        messageDetails = "";

                        // Change-request notices carry "Change Request:" followed by the trimmed
                        // changeRequestTo, together with the assignee captured at the start.
                        WorkflowSettingsEntity settings = GetWorkflowSettings(accountID);
                        if (settings != null)
                        {
                            if (workflowStage.Order == "Serial")
                            {
                                if (settings.AllAlertWorkflowCompletion.Contains("All Participants") == true)
                                {
                                    // Serial recipients leave out the person asked for changes.
                                    // Example: "a; b; c" with changeRequestTo "b" gives [a, c]
                                    // plus the initiator.
                                    List<string> array = workflow.Participants.Split(';').Where(x => x.Trim() != changeRequestTo.Trim()).Select(u => u.Trim()).ToList();
                                    array.Add(workflow.Initiator);
                                    if (workflowTask.GetAlertAfterReassign == "No")
                                    {
                                        array = array.Where(p => !string.Equals(p, workflowTask.Initiator, StringComparison.InvariantCultureIgnoreCase)).ToList();
                                    }
                                    string toEmail = string.Join(";", array.Distinct());
                                    // Example: changeRequestTo " b " gives the action text "Change
                                    // Request:b".
                                    SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, toEmail, "Change Request:" + changeRequestTo.Trim(), prevAssignTo);
                                }
                                else if (workflowTask.GetAlertAfterReassign != "No" || workflowTask.Initiator != workflow.Initiator)
                                    SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, workflow.Initiator, "Change Request:" + changeRequestTo.Trim(), prevAssignTo);
                            }
                            else
                            {
                                if (settings.AllAlertWorkflowCompletion.Contains("All Participants") == true)
                                {
                                    // For other stage orders, every listed participant, including
                                    // the person asked for changes, is a recipient.
                                    List<string> array = workflow.Participants.Split(';').ToList();
                                    array.Add(workflow.Initiator);
                                    if (workflowTask.GetAlertAfterReassign == "No")
                                    {
                                        array = array.Where(p => !string.Equals(p, workflowTask.Initiator, StringComparison.InvariantCultureIgnoreCase)).ToList();
                                    }
                                    string toEmail = string.Join(";", array.Distinct());
                                    SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, toEmail, "Change Request:" + changeRequestTo.Trim(), prevAssignTo);
                                }
                                else if (workflowTask.GetAlertAfterReassign != "No" || workflowTask.Initiator != workflow.Initiator)
                                    SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, workflow.Initiator, "Change Request:" + changeRequestTo.Trim(), prevAssignTo);
                            }
                        }

                        WorkflowHistoryEntity objWorkflowHistory = new WorkflowHistoryEntity();
                        objWorkflowHistory.WorkflowID = workflowID;
                        // Example: "u1" asking for changes writes "u1 submitted a change request".
                        objWorkflowHistory.Title = orderUpdatedBy + " submitted a change request";
                        objWorkflowHistory.Description = comments;
                        objWorkflowHistory.User = orderUpdatedBy;
                        objWorkflowHistory.Type = "Activity";
                        AddWorkflowHistory(accountID, objWorkflowHistory);

                        // CC recipients are resolved and mailed as in the other branches, with the
                        // subject "Task Change Requested".
                        string[] userArray = workflow.CCs.Split(';');
                        userArray = userArray.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();

                        Hashtable userListObj = new Hashtable();
                        userListObj = GetUserFromGroupAndUser(workflow.PartitionKey, String.Join("; ", userArray));

                        string mailContent = objWorkflowHistory.Title + "<br/><br/><a href='" + SiteUrl + "/Activity/TaskDetails?TaskID=&WorkflowID=" + workflow.RowKey + "&SPHostUrl=" + SPHostUrl + "'>Workflow Details</a>";
                        foreach (DictionaryEntry de in userListObj)
                        {
                            objUtilityManager.SendEmail(notificationEmail, de.Value.ToString(), de.Key.ToString(), String.Join("; ", userArray), "Task Change Requested", mailContent, dateFormat, "", true, emailHeader, emailFooter, emailFooterUrl);
                        }
                    }
                    //workflow task complete change reg
                    else if (status == "Closed")
                    {
                        // Closing a change request reopens the task named by the closed task's
                        // ChangeReqTaskID, read before any change. That task goes back to In
                        // Progress and unviewed. The closed task keeps the Closed status saved at
                        // the start, and no stage or workflow advance happens.
                        workflowTask = GetTaskDetails(accountID, changeReqTaskID);
                        workflowTask.Status = "In Progress";
                        workflowTask.UserViewed = "No";
                        // Only status and the viewed flag are changed before saving. The reopened
                        // task keeps its assignee, dates and links.
                        UpdateWorkflowTask(accountID, workflowTask);
                        // This update message is about the reopened task, so ItemID is its RowKey
                        // and ItemStatus is In Progress.
                        if (!string.IsNullOrEmpty(itemID))
                        {
                            messageDetails = string.Empty;
                            messageDetails += "<Message>";
                            messageDetails += "<TenantID>" + accountID + "</TenantID>";
                            messageDetails += "<ItemID>" + workflowTask.RowKey + "</ItemID>";
                            messageDetails += "<ContractID>" + itemID + "</ContractID>";
                            messageDetails += "<Action>" + applicationName + "</Action>";
                            messageDetails += "<ItemStatus>" + workflowTask.Status + "</ItemStatus>";
                            messageDetails += "<ItemCategory>WorkflowTask</ItemCategory>";
                            messageDetails += "<isUpdate>" + (true).ToString() + "</isUpdate>";
                            messageDetails += "<Contract>ContractActivity</Contract>";
                            messageDetails += "</Message>";
                            objQueueStorage.InsertMessage(messageDetails);
                        }
                        messageDetails = "";

                        WorkflowSettingsEntity settings = GetWorkflowSettings(accountID);
                        if (settings != null)
                        {
                            // From here on, workflowTask is the reopened task, so the flag and
                            // initiator used below are that task's values.
                            if (workflowStage.Order == "Serial")
                            {
                                if (settings.AllAlertWorkflowCompletion.Contains("All Participants") == true)
                                {
                                    // Serial recipients leave out the person who handled the
                                    // change request, who is the closed task's assignee at the
                                    // start.
                                    List<string> array = workflow.Participants.Split(';').Where(x => x.Trim() != prevAssignTo.Trim()).Select(u => u.Trim()).ToList();
                                    array.Add(workflow.Initiator);
                                    if (workflowTask.GetAlertAfterReassign == "No")
                                    {
                                        array = array.Where(p => !string.Equals(p, workflowTask.Initiator, StringComparison.InvariantCultureIgnoreCase)).ToList();
                                    }
                                    string toEmail = string.Join(";", array.Distinct());
                                    // The action text joins the closed task's type and that
                                    // person. Example: a "Change Request" task handled by "b"
                                    // gives "Change Request:b".
                                    SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, toEmail, taskType + ":" + prevAssignTo, prevAssignTo);
                                }
                                else if (workflowTask.GetAlertAfterReassign != "No" || workflowTask.Initiator != workflow.Initiator)
                                    SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, workflow.Initiator, taskType + ":" + prevAssignTo, prevAssignTo);
                            }
                            else
                            {
                                if (settings.AllAlertWorkflowCompletion.Contains("All Participants") == true)
                                {
                                    // For other stage orders, all listed participants and the
                                    // initiator are recipients.
                                    List<string> array = workflow.Participants.Split(';').ToList();
                                    array.Add(workflow.Initiator);
                                    if (workflowTask.GetAlertAfterReassign == "No")
                                    {
                                        array = array.Where(p => !string.Equals(p, workflowTask.Initiator, StringComparison.InvariantCultureIgnoreCase)).ToList();
                                    }
                                    string toEmail = string.Join(";", array.Distinct());
                                    SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, toEmail, taskType + ":" + prevAssignTo, prevAssignTo);
                                }
                                else if (workflowTask.GetAlertAfterReassign != "No" || workflowTask.Initiator != workflow.Initiator)
                                    SendTaskCompletionNotification(workflow.Object, workflow.ObjectID, workflowTask, workflow.SendSummary, status, workflow.Initiator, taskType + ":" + prevAssignTo, prevAssignTo);
                            }
                        }

                        WorkflowHistoryEntity objWorkflowHistory = new WorkflowHistoryEntity();
                        objWorkflowHistory.WorkflowID = workflowID;
                        // Example: "b" closing the request writes "b completed change request.".
                        // No CC mail is sent for this step.
                        objWorkflowHistory.Title = orderUpdatedBy + " completed change request.";
                        objWorkflowHistory.Description = comments;
                        objWorkflowHistory.User = orderUpdatedBy;
                        objWorkflowHistory.Type = "Activity";
                        AddWorkflowHistory(accountID, objWorkflowHistory);
                    }

                }
            }
            catch (Exception ex)
            {
                // The logger is created on first use. The exception is logged with high priority
                // and the call's arguments, then swallowed, so callers see a normal return, and
                // any writes, messages and mails made before the failure stay in place.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The context passed to the log includes taskID, status, comments, reassignTo and
                // changeRequestTo, but not escalateTo or getNotification.
                objErrorLog.LogError(ex, "WorkflowManager : UpdateWorkflowTaskStatus", accountID, LogPriority.High.ToString(), ModuleType.Workflow.ToString(), LogType.API.ToString(), taskID, status, comments, reassignTo, changeRequestTo);
            }
        }
    }
}
