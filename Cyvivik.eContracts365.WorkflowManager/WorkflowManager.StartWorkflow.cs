/*
 * Starts a workflow for a tenant by saving a workflow record, one record per stage and tasks for
 * the first stage's participants, and queuing an XML activity message for each record it creates.
 * The incoming Workflow is copied into a WorkflowEntity (item). That entity is saved first, then
 * updated twice: once after the stages have added their participants, and again after tasks and
 * any out-of-office delegates are settled. The method uses the class's objTableStorage, created on
 * first use, and objQueueStorage and objErrorLog. Any exception is logged together with the
 * serialized workflow and makes the method return false; records already written are not undone
 * here.
 */
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.CounterpartyManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using System;
using System.IO;
using System.Linq;
using System.Resources;
using System.Security;
using System.Text;
using System.Web;
using System.Xml.Serialization;

namespace Cyvivik.eContracts365.WorkflowManager
{
    public partial class WorkflowManager
    {
        /// <summary>
        /// Returns true only when every step has run. workflow.WorkflowStage is enumerated
        /// directly, so it has to be a non-null array, although it may be empty.
        /// </summary>
        public bool StartWorkflow(string tenantID, Workflow workflow)
        {
            try
            {
                #region CREATE WORKFLOW

                // The table handler is created on first use because its GenerateRowKey supplies
                // the workflow's own key. That key also ties the stages, tasks and history entries
                // back to this workflow.
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }
                string rowKey = objTableStorage.GenerateRowKey();
                // The settings are read only once and are used only for the out-of-office
                // delegation decision below, where a null result simply turns delegation off.
                WorkflowSettingsEntity workflowSettings = GetWorkflowSettings(tenantID);

                WorkflowEntity item = new WorkflowEntity();
                item.PartitionKey = tenantID;
                item.RowKey = rowKey;
                item.Object = workflow.Object;
                item.ObjectID = workflow.ObjectID;
                item.ObjectTitle = workflow.ObjectTitle;
                item.WorkflowTitle = workflow.WorkflowTitle;
                item.WorkflowType = workflow.WorkflowType;
                item.CCs = workflow.CCs;
                item.Notes = workflow.Notes;
                item.DurationPerTask = workflow.DurationPerTask;
                // The status is set to "In Progress" here and is compared with "Cancelled" later,
                // before the started notification and the approval-sheet request are sent.
                item.Status = "In Progress";
                item.StartDate = DateTime.UtcNow;
                item.Initiator = workflow.Initiator;
                item.StopIfRejectedByAnyParticipant = workflow.StopIfRejectedByAnyParticipant;
                item.StopIfItemModified = workflow.StopIfItemModified;
                item.ContractArea = workflow.ContractArea;
                item.BusinessArea = workflow.BusinessArea;
                item.BusinessAreaPath = workflow.BusinessAreaPath;
                item.AutoUpdateStatus = workflow.AutoUpdateStatus;
                // A null or empty SendSummary is stored as "No". The task notifications below
                // still pass the raw workflow.SendSummary, not this defaulted value.
                item.SendSummary = ((workflow.SendSummary != null) && (workflow.SendSummary != "")) ? workflow.SendSummary : "No";
                item.TaskRouting = workflow.TaskRouting;
                // Blank flags default to "No", so every later comparison with "Yes" fails for them
                // instead of meeting a null.
                if (!string.IsNullOrEmpty(workflow.IsApprovalSheetConfigured)) item.IsApprovalSheetConfigured = workflow.IsApprovalSheetConfigured;
                else item.IsApprovalSheetConfigured = "No";
                if (!string.IsNullOrEmpty(workflow.ContractApprovalSheetName)) item.ContractApprovalSheetName = workflow.ContractApprovalSheetName;
                else item.ContractApprovalSheetName = "";
                if (!string.IsNullOrEmpty(workflow.IsSummaryDisplayedInWorkflow)) item.IsSummaryDisplayedInWorkflow = workflow.IsSummaryDisplayedInWorkflow;
                else item.IsSummaryDisplayedInWorkflow = "No";
                if (!string.IsNullOrEmpty(workflow.IsSummaryTempInWorkflow)) item.IsSummaryTempInWorkflow = workflow.IsSummaryTempInWorkflow;
                else item.IsSummaryTempInWorkflow = "No";

                // The summary template text is kept only when the flag is exactly "Yes" and text
                // is present. It is moved into a UTF-8 byte field and the string field is emptied,
                // so the entity carries the content only as bytes. For example, "abc" becomes 3
                // bytes and SummaryTempDetails becomes "".
                if (item.IsSummaryTempInWorkflow == "Yes")
                {
                    if (!string.IsNullOrEmpty(workflow.SummaryTempDetails))
                    {
                        item.SummaryTempDetails = workflow.SummaryTempDetails;
                        item.SummaryTempDetailsInBytes = Encoding.UTF8.GetBytes(Convert.ToString((item.SummaryTempDetails != null) ? item.SummaryTempDetails : ""));
                        item.SummaryTempDetails = "";
                    }
                    else
                    {
                        item.SummaryTempDetails = "";
                        item.SummaryTempDetailsInBytes = null;
                    }
                }
                else
                {
                    item.SummaryTempDetails = "";
                    item.SummaryTempDetailsInBytes = null;
                }

                // The additional-docs text is converted the same way, whatever the summary flags
                // say: a non-empty value goes to bytes with the string cleared, and an empty one
                // leaves null bytes.
                if (!string.IsNullOrEmpty(workflow.SummaryAdditionalDocs))
                {
                    item.SummaryAdditionalDocs = workflow.SummaryAdditionalDocs;
                    item.SummaryAdditionalDocsInBytes = Encoding.UTF8.GetBytes(Convert.ToString((item.SummaryAdditionalDocs != null) ? item.SummaryAdditionalDocs : ""));
                    item.SummaryAdditionalDocs = "";
                }
                else
                {
                    item.SummaryAdditionalDocs = "";
                    item.SummaryAdditionalDocsInBytes = null;
                }

                // The workflow row is saved before any stage or task exists, so its Participants
                // are still unset; they are filled in during the stage loop and saved by the later
                // UpdateWorkflow calls.
                AddWorkflow(tenantID, item);

                string contractIDForWorkflow = string.Empty;
                string actionForWorkflow = string.Empty;

                // The object type picks the contract ID and the action name that every queued
                // message below carries. For any other Object value both stay empty strings.
                if (workflow.Object == "Contracts")
                {
                    contractIDForWorkflow = workflow.ObjectID;
                    actionForWorkflow = "ContractApproval";
                }
                else if (workflow.Object == "Documents")
                {
                    DocumentManager.DocumentManager objDocMgr = new DocumentManager.DocumentManager();
                    // For documents, the contract ID comes from the document that FirstDocumentID
                    // picks out of ObjectID.
                    contractIDForWorkflow = objDocMgr.GetDocumentDetails(tenantID, FirstDocumentID(workflow.ObjectID)).ContractID;
                    actionForWorkflow = "DocumentReview";
                }
                else if (workflow.Object == "Requests")
                {
                    contractIDForWorkflow = workflow.ObjectID;
                    actionForWorkflow = "RequestApproval";
                }
                else if (workflow.Object == "Amendments")
                {
                    General.General objTableMgr = new General.General();
                    // Only the first matching amendment is used. When none is found the contract
                    // ID stays empty, but the action is still set.
                    AmendmentsEntity AmendmentDetails = objTableMgr.GetAmendmentDetails(tenantID, workflow.ObjectID).FirstOrDefault();
                    if (AmendmentDetails != null)
                        contractIDForWorkflow = AmendmentDetails.ContractID;
                    actionForWorkflow = "AmendmentApproval";
                }

                // Messages are built as XML strings. Values that come from input or storage are
                // escaped with SecurityElement.Escape, while the fixed action and status literals
                // are added as they are. ActionStartDate uses local time in the current culture's
                // format, unlike the UTC dates stored on the entities.
                string messageElem = string.Empty;
                messageElem += "<Message>";
                messageElem += "<TenantID>" + SecurityElement.Escape(tenantID) + "</TenantID>";
                messageElem += "<ItemTitle>" + SecurityElement.Escape(item.WorkflowTitle) + "</ItemTitle>";
                messageElem += "<ItemID>" + SecurityElement.Escape(item.RowKey) + "</ItemID>";
                // The workflow sits at the top of the hierarchy, so its message has empty parent
                // elements.
                messageElem += "<ParentItemID></ParentItemID>";
                messageElem += "<ParentItemName></ParentItemName>";
                messageElem += "<ContractID>" + SecurityElement.Escape(contractIDForWorkflow) + "</ContractID>";
                messageElem += "<Action>" + actionForWorkflow + "</Action>";
                messageElem += "<User>" + SecurityElement.Escape(item.Initiator) + "</User>";
                messageElem += "<ItemStatus>" + item.Status + "</ItemStatus>";
                messageElem += "<ItemCategory>Workflow</ItemCategory>";
                messageElem += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                messageElem += "<isUpdate>" + false.ToString() + "</isUpdate>";
                messageElem += "<Contract>ContractActivity</Contract>";
                messageElem += "</Message>";

                // objQueueStorage is used as it is, without the lazy creation that objTableStorage
                // gets above.
                objQueueStorage.InsertMessage(messageElem);
                messageElem = "";

                // The history entry records the initiator starting the workflow, with the workflow
                // notes as its description and the shared rowKey as its link.
                WorkflowHistoryEntity objWorkflowHistory = new WorkflowHistoryEntity();
                objWorkflowHistory.WorkflowID = rowKey;
                objWorkflowHistory.Title = workflow.Initiator + " started Workflow";
                objWorkflowHistory.Description = workflow.Notes;
                objWorkflowHistory.User = workflow.Initiator;
                objWorkflowHistory.Type = "Activity";

                AddWorkflowHistory(tenantID, objWorkflowHistory);
                #endregion

                #region CREATE STAGES

                // noOfStage counts the stages processed so far. Only the pass where it is 0, the
                // first stage in array order, gets "In Progress" and a start date.
                int noOfStage = 0;
                // One entity instance is reused for every stage. The shared fields are set once
                // here, and the per-stage fields are overwritten on each pass.
                WorkflowStageEntity objworkflowStageEntity = new WorkflowStageEntity();
                string firstWorkFlowStageId = "";
                string firstWorkFlowStageTitle = "";

                objworkflowStageEntity.PartitionKey = tenantID;
                objworkflowStageEntity.WorkflowID = rowKey;
                objworkflowStageEntity.Status = "Not Started";
                objworkflowStageEntity.Initiator = workflow.Initiator;
                objworkflowStageEntity.StopIfRejectedByAnyParticipant = workflow.StopIfRejectedByAnyParticipant;
                objworkflowStageEntity.StopIfItemModified = workflow.StopIfItemModified;


                foreach (WorkflowStage workflowStage in workflow.WorkflowStage)
                {
                    // The key is prefixed with the stage ID. For example, StageID 2 gives
                    // "Stage2-" followed by a freshly generated key, so each stage row is distinct
                    // even when stage IDs repeat.
                    objworkflowStageEntity.RowKey = ("Stage" + workflowStage.StageID.ToString() + "-") + objTableStorage.GenerateRowKey();
                    objworkflowStageEntity.StageID = workflowStage.StageID;
                    objworkflowStageEntity.StageTitle = workflowStage.StageTitle;
                    objworkflowStageEntity.Participants = workflowStage.Participants;
                    objworkflowStageEntity.Order = workflowStage.Order;
                    // Status and StartDate are reset on every pass so that later stages do not
                    // inherit the first stage's "In Progress" value and start date.
                    objworkflowStageEntity.Status = "Not Started";
                    objworkflowStageEntity.StartDate = new DateTime?();
                    if (noOfStage == 0)
                    {
                        objworkflowStageEntity.Status = "In Progress";
                        objworkflowStageEntity.StartDate = DateTime.UtcNow;
                    }
                    objTableStorage.InsertItem("WorkflowStages", objworkflowStageEntity, true);

                    if (noOfStage == 0)
                    {
                        // The first stage's key and title are recorded once and become the parent
                        // fields of every task message.
                        if (string.IsNullOrEmpty(firstWorkFlowStageId))
                        {
                            firstWorkFlowStageId = objworkflowStageEntity.RowKey;
                            firstWorkFlowStageTitle = objworkflowStageEntity.StageTitle;
                        }
                    }

                    messageElem = string.Empty;
                    messageElem += "<Message>";
                    messageElem += "<TenantID>" + SecurityElement.Escape(tenantID) + "</TenantID>";
                    messageElem += "<ItemTitle>" + SecurityElement.Escape(objworkflowStageEntity.StageTitle) + "</ItemTitle>";
                    messageElem += "<ItemID>" + SecurityElement.Escape(objworkflowStageEntity.RowKey) + "</ItemID>";
                    messageElem += "<ParentItemID>" + SecurityElement.Escape(item.RowKey) + "</ParentItemID>";
                    messageElem += "<ParentItemName>" + SecurityElement.Escape(item.WorkflowTitle) + "</ParentItemName>";
                    messageElem += "<ContractID>" + SecurityElement.Escape(contractIDForWorkflow) + "</ContractID>";
                    messageElem += "<Action>" + actionForWorkflow + "</Action>";
                    messageElem += "<User>" + SecurityElement.Escape(item.Initiator) + "</User>";
                    messageElem += "<ItemStatus>" + objworkflowStageEntity.Status + "</ItemStatus>";
                    messageElem += "<ItemCategory>WorkflowStage</ItemCategory>";
                    messageElem += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                    messageElem += "<isUpdate>" + false.ToString() + "</isUpdate>";
                    messageElem += "<Contract>ContractActivity</Contract>";
                    messageElem += "</Message>";

                    objQueueStorage.InsertMessage(messageElem);
                    messageElem = "";

                    // Participants from all stages are chained with "; ". For example, "a; b"
                    // followed by "c" gives "a; b; c". Duplicates across stages are kept at this
                    // point.
                    if (string.IsNullOrEmpty(item.Participants)) item.Participants = workflowStage.Participants;
                    else item.Participants = item.Participants + "; " + workflowStage.Participants;

                    noOfStage++;
                }

                // This save stores the accumulated participant list before any task is created.
                UpdateWorkflow(tenantID, item,"");

                #endregion

                #region CREATE TASKS

                // One task entity is reused for every assignment. Its RowKey is read after each
                // AddWorkflowTask call, so it holds whatever that call leaves on this shared
                // object.
                WorkflowTaskEntity objWorkflowTask = new WorkflowTaskEntity();
                objWorkflowTask.PartitionKey = tenantID;
                objWorkflowTask.WorkflowID = rowKey;
                objWorkflowTask.Initiator = workflow.Initiator;
                objWorkflowTask.TaskTitle = workflow.WorkflowTitle;
                objWorkflowTask.Notes = workflow.Notes;
                objWorkflowTask.TaskType = "General";
                objWorkflowTask.Status = "In Progress";
                objWorkflowTask.UserViewed = "No";
                objWorkflowTask.StartDate = DateTime.UtcNow;
                if (!string.IsNullOrEmpty(workflow.DurationPerTask))
                {
                    objWorkflowTask.DueDate = DateTime.UtcNow.AddDays(Convert.ToDouble(workflow.DurationPerTask));
                }
                objWorkflowTask.ChangeReqTaskID = "";
                objWorkflowTask.ChangeReqBy = "";
                objWorkflowTask.ReassignTaskID = "";
                objWorkflowTask.ReassignTaskBy = "";
                objWorkflowTask.ContractArea = workflow.ContractArea;
                objWorkflowTask.BusinessArea = workflow.BusinessArea;
                objWorkflowTask.BusinessAreaPath = workflow.BusinessAreaPath;
                objWorkflowTask.DelegatedTaskID = "";

                string delegatedUsers = "";
                // Tasks are created only for the first stage in the array; later stages get none
                // here.
                if (workflow.WorkflowStage.Length > 0)
                {
                    WorkflowStage workflowStage = workflow.WorkflowStage[0];
                    objWorkflowTask.StageID = workflowStage.StageID;
                    // By default, every participant of the stage gets a task. For example, "a; b;
                    // c" produces tasks for a, b and c.
                    string[] strarray = workflowStage.Participants.Split(new char[] { ';' });
                    string firstParticipant = workflowStage.Participants.Trim();

                    // For a serial stage, only the first participant gets a task; the order value
                    // is compared case-insensitively. "a; b; c" splits to "a", and splitting that
                    // again on ';' leaves just one entry.
                    if (workflowStage.Order.ToLower() == "serial")
                    {
                        strarray = workflowStage.Participants.Split(new char[] { ';' }).First().Split(new char[] { ';' });
                        firstParticipant = workflowStage.Participants.Split(new char[] { ';' }).First().Trim();
                    }

                    foreach (string user in strarray)
                    {
                        // Blank entries, such as the one a trailing ';' produces, are skipped.
                        if (!string.IsNullOrEmpty(user.Trim()))
                        {
                            UsersEntity usersEntity = GetUserDetails(tenantID,user.Trim());
                            // Status and assignee are reset for each user, because the shared
                            // entity may still hold the previous user's delegate assignment.
                            objWorkflowTask.Status = "In Progress";
                            objWorkflowTask.AssignTo = user.Trim();

                            // A user who is out of office is delegated only when the tenant
                            // setting is "Reassign to Delegated User" and the user has a delegate.
                            // Otherwise the task goes to the user as usual.
                            if (usersEntity.OutOfOffice == "Yes")
                            {
                                if ((workflowSettings != null) && (workflowSettings.TaskOutOfOffice == "Reassign to Delegated User") && (!string.IsNullOrEmpty(usersEntity.DelegateTo)))
                                {
                                    // Delegation writes two tasks. The first is saved as
                                    // "Delegated" for the original user, and the delegation mail
                                    // goes to the initiator and the CCs joined with ";". The
                                    // second task, assigned to the delegate, links back through
                                    // DelegatedTaskID, and only the delegate receives a task
                                    // notification.
                                    objWorkflowTask.Status = "Delegated";                                    
                                    AddWorkflowTask(tenantID, objWorkflowTask);
                                    SendTaskDelegatedMail(tenantID, objWorkflowTask.TaskTitle, objWorkflowTask.AssignTo, usersEntity.DelegateTo, item.Initiator + ";" + item.CCs, item.RowKey);

                                    objWorkflowTask.Status = "In Progress";
                                    objWorkflowTask.DelegatedTaskID = objWorkflowTask.RowKey;
                                    objWorkflowTask.AssignTo = usersEntity.DelegateTo;
                                    // Each delegate is appended with a leading "; " so the list
                                    // can be merged straight into Participants after the loop.
                                    delegatedUsers += "; " + usersEntity.DelegateTo;
                                    AddWorkflowTask(tenantID, objWorkflowTask);
                                    SendTaskNotification(workflow.Object, workflow.ObjectID, objWorkflowTask, workflow.SendSummary);
                                    // The link is cleared so that the next participant's task does
                                    // not point at this user's delegated task.
                                    objWorkflowTask.DelegatedTaskID = "";
                                }
                                else
                                {
                                    AddWorkflowTask(tenantID, objWorkflowTask);
                                    SendTaskNotification(workflow.Object, workflow.ObjectID, objWorkflowTask, workflow.SendSummary);
                                    objWorkflowTask.DelegatedTaskID = "";
                                }
                            }
                            else
                            {
                                AddWorkflowTask(tenantID, objWorkflowTask);
                                SendTaskNotification(workflow.Object, workflow.ObjectID, objWorkflowTask, workflow.SendSummary);
                                objWorkflowTask.DelegatedTaskID = "";
                            }

                            // One activity message is queued per non-blank participant. In the
                            // delegated case it describes the delegate's "In Progress" task, not
                            // the "Delegated" one, and its parent is the first stage.
                            messageElem = string.Empty;
                            messageElem += "<Message>";
                            messageElem += "<TenantID>" + SecurityElement.Escape(tenantID) + "</TenantID>";
                            messageElem += "<ItemTitle>" + SecurityElement.Escape(objWorkflowTask.TaskTitle) + "</ItemTitle>";
                            messageElem += "<ItemID>" + SecurityElement.Escape(objWorkflowTask.RowKey) + "</ItemID>";
                            messageElem += "<ParentItemID>" + SecurityElement.Escape(firstWorkFlowStageId) + "</ParentItemID>";
                            messageElem += "<ParentItemName>" + SecurityElement.Escape(firstWorkFlowStageTitle) + "</ParentItemName>";
                            messageElem += "<ContractID>" + SecurityElement.Escape(contractIDForWorkflow) + "</ContractID>";
                            messageElem += "<Action>" + actionForWorkflow + "</Action>";
                            messageElem += "<User>" + SecurityElement.Escape(objWorkflowTask.AssignTo) + "</User>";
                            messageElem += "<ItemStatus>" + objWorkflowTask.Status + "</ItemStatus>";
                            messageElem += "<ItemCategory>WorkflowTask</ItemCategory>";
                            messageElem += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                            messageElem += "<isUpdate>" + false.ToString() + "</isUpdate>";
                            messageElem += "<Contract>ContractActivity</Contract>";
                            messageElem += "</Message>";

                            objQueueStorage.InsertMessage(messageElem);
                            messageElem = "";
                        }
                    }
                }

                // When delegation occurred, the delegates are merged into Participants: the list
                // is split on ';', trimmed, cleared of blanks and reduced to distinct entries with
                // case-sensitive comparison. For example, "a; b" plus "; d; a" gives "a; b; d".
                // Without delegation, the stage-concatenated list is kept, including any
                // duplicates.
                if (!string.IsNullOrEmpty(delegatedUsers))
                {
                    string[] strarrayDelegatedUsers = (item.Participants + delegatedUsers).Split(new char[] { ';' });
                    strarrayDelegatedUsers = strarrayDelegatedUsers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray<string>(); ;
                    item.Participants = string.Join("; ", strarrayDelegatedUsers);
                }

                if (item.Status != "Cancelled")
                {
                    // The returned entity replaces item, so any field UpdateItemOnTaskCreated
                    // changes is included in the save below and in the status check that follows.
                    item = UpdateItemOnTaskCreated(item, item.Participants, true);
                    SendWorkflowNotificationStarted(item);
                }
                // The second save runs whatever the status, persisting the merged participants and
                // the changes from UpdateItemOnTaskCreated.
                UpdateWorkflow(tenantID, item,"");
                #endregion
                
                // An approval-sheet request is queued only for a contract approval that has a
                // configured sheet and is not cancelled. It uses item.ObjectID as the contract ID
                // and goes to the separate "contracts" queue. The document name is the sheet name,
                // "_" and the workflow key, for example "Sheet1_" followed by the row key.
                if((item.WorkflowType == "Contract Approval") && (item.IsApprovalSheetConfigured == "Yes") && (item.Status != "Cancelled"))
                {
                    messageElem = "";                    
                    messageElem += "<Message>";
                    messageElem += "<TenantID>" + SecurityElement.Escape(item.PartitionKey) + "</TenantID>";
                    messageElem += "<ContractID>" + SecurityElement.Escape(item.ObjectID) + "</ContractID>";
                    messageElem += "<WorkflowID>" + SecurityElement.Escape(item.RowKey) + "</WorkflowID>";
                    messageElem += "<User>" + SecurityElement.Escape(item.Initiator) + "</User>";
                    messageElem += "<ContractApprovalSheet>" + SecurityElement.Escape(item.ContractApprovalSheetName) + "</ContractApprovalSheet>";
                    messageElem += "<DocumentName>" + SecurityElement.Escape(item.ContractApprovalSheetName + "_" + item.RowKey) + "</DocumentName>";
                    messageElem += "<Contract>CreateContractApprovalSheetTemplate</Contract>";
                    messageElem += "</Message>";
                    QueueStorageHandler queueStorage = new QueueStorageHandler("contracts");
                    queueStorage.InsertMessage(messageElem);
                    messageElem = "";
                }

                return true;
            }
            catch (Exception ex)
            {
                // The error logger is created on first use, just like the table handler.
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                // Serialize workflow for logging purpose
                StringWriter sw = new StringWriter();
                // The whole incoming workflow is serialized to XML and attached to the log entry,
                // so the failing input can be inspected.
                XmlSerializer x = new XmlSerializer(workflow.GetType());
                x.Serialize(sw, workflow);
                string workflowXml = sw.ToString();

                objErrorLog.LogError(ex, "WorkflowManager : StartWorkflow", tenantID, LogPriority.High.ToString(), ModuleType.WorkflowMgr.ToString(), LogType.Error.ToString(), workflowXml);
                // A failure is reported only through this false return and the log entry; rows and
                // messages written before the exception remain.
                return false;
            }
        }
    }
}
