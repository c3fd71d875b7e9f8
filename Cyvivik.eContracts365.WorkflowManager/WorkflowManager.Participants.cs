/*
 * Applies an edited list of workflow stages to a stored workflow. Each incoming stage that has
 * participants is either inserted as a new "WorkflowStages" row or merged into the existing row,
 * and non-completed stages left unmatched are deleted. The workflow's own participant list is then
 * rebuilt from every stage. For a stage already in progress, the merged list keeps the active
 * assignee and drops assignees of linked change-request, reassign, escalate and delegate tasks who
 * are not on the stored stage list. When the first incoming stage is parallel and already stored,
 * participants taken from it get tasks at once, and out-of-office users can be routed to their
 * delegate.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.CounterpartyManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using System.IO;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Cyvivik.eContracts365.WorkflowManager
{
    public partial class WorkflowManager
    {
        #region Workflow Participants

        /// <summary>
        /// Participant lists are ";"-separated strings. Every merge below splits them, trims each
        /// entry, drops blanks, de-duplicates and joins them with "; ". Errors are caught and
        /// logged, so the caller gets no exception, and rows already written stay written.
        /// </summary>
        public void UpdateWorkflowParticipants(string accountID, string workflowID, WorkflowStage[] workflowStage)
        {
            try
            {
                // i counts every incoming item, including ones skipped for empty participants.
                // Only i == 0, the first item, gets the parallel handling.
                int i = 0;
                // iStage is the stage number actually written: the first item's StageID, then one
                // more for each following item, whatever StageIDs those items carry.
                int iStage = 0;
                WorkflowStageEntity objItem = null;
                WorkflowEntity objWorkflow = null;

                objWorkflow = GetWorkflowDetail(accountID, workflowID);
                // Settings are read once here and are consulted only after the loop, to decide
                // whether an out-of-office participant's task goes to their delegate. Null
                // settings mean no delegation.
                WorkflowSettingsEntity objSettings = GetWorkflowSettings(accountID);

                // newParti stays empty unless the first stage is an existing parallel stage, and
                // tasks are created after the loop only when newParti is non-empty.
                string[] currParti = new string[0];
                string[] newParti = new string[0];

                // An empty stage array writes nothing: no stage is deleted and the workflow
                // participants are not rebuilt.
                if (workflowStage.Count() > 0) //Some stages are there
                {
                    // Only stages not yet "Completed" are candidates for deletion. Each one
                    // matched by an incoming stage is taken off this list inside the loop, and
                    // whatever remains is deleted after it.
                    List<WorkflowStageEntity> existingStages = GetWorkflowStages(accountID, workflowID, "").ToList();
                    existingStages = (from n in existingStages
                                      where n.Status != "Completed"
                                      select n).ToList();

                    foreach (WorkflowStage item in workflowStage)
                    {
                        // Example: StageIDs 3, 7, 9 give iStage 3, 4, 5. A first StageID of 0
                        // leaves iStage at 0, so the next item's StageID is used in its place.
                        if (iStage == 0)
                        {
                            iStage = item.StageID;
                        }
                        else
                        {
                            iStage = iStage + 1;
                        }
                        // Items with blank participants are skipped, so a matching stored stage is
                        // not taken off existingStages and will be deleted.
                        if (string.IsNullOrEmpty(item.Participants) == false)
                        {
                            WorkflowStageEntity existingStage = existingStages.Where(c => c.StageID == iStage).FirstOrDefault();

                            // The stored stage is re-read by number. A null result means this
                            // stage number is new for the workflow.
                            objItem = GetWorkflowStageDetail(accountID, workflowID, iStage.ToString());
                            if (objItem == null)
                            {
                                // A new stage starts as "Not Started" with both stop rules set to
                                // "No". It takes the workflow's initiator and stores the incoming
                                // participant string as given, untrimmed.
                                objItem = new WorkflowStageEntity();
                                objItem.PartitionKey = accountID;
                                objItem.RowKey = "Stage" + iStage.ToString() + "-" + objTableStorage.GenerateRowKey();
                                objItem.WorkflowID = workflowID;
                                objItem.Status = "Not Started";
                                objItem.Initiator = objWorkflow.Initiator;
                                objItem.StopIfRejectedByAnyParticipant = "No";
                                objItem.StopIfItemModified = "No";
                                objItem.StageID = iStage;
                                objItem.StageTitle = item.StageTitle;
                                objItem.Participants = item.Participants;
                                objItem.Order = item.Order;
                                // A new stage gets no tasks here and does not set newParti, even
                                // when it is the first parallel stage.
                                objTableStorage.InsertItem("WorkflowStages", objItem);
                            }
                            else
                            {
                                // Keeping the matched stage off existingStages is what saves it
                                // from the delete pass after the loop. The parallel handling below
                                // applies only to the first incoming item.
                                if (existingStage != null)
                                    existingStages.Remove(existingStage);
                                //For parallel stage modification
                                if (item.Order == "Parallel" && i == 0)
                                {
                                    //Get current participants - Source
                                    if (objItem.Status == "Not Started")
                                    {
                                        // For a parallel stage that has not started, newParti
                                        // becomes every incoming participant, trimmed and
                                        // de-duplicated, not only those missing from the stage.
                                        // Each of them gets a task after the loop.
                                        currParti = item.Participants.Split(';');
                                        currParti = (from p in currParti where !string.IsNullOrEmpty(p.Trim()) select p.Trim()).Distinct().ToArray();
                                        //Current List

                                        newParti = currParti;
                                        // Example: stored "a; b" and incoming "b; c" give "a; b;
                                        // b; c", which the normalizing step below reduces to a, b,
                                        // c.
                                        currParti = (objItem.Participants + "; " + item.Participants).Split(';');

                                    }
                                    else if (objItem.Status == "In Progress")
                                    {
                                        // Tasks are read for the StageID the caller passed in, not
                                        // for iStage.
                                        IEnumerable<WorkflowTaskEntity> objTasks = GetWorkflowTasks(accountID, workflowID, item.StageID.ToString(), "");
                                        if (objTasks.Count() > 0)
                                        {
                                            // For a parallel stage in progress, newParti is the
                                            // incoming participants minus those already on the
                                            // stage, so only added people get tasks. Example:
                                            // stored "a; b" and incoming "b; c" give newParti c.
                                            newParti = (from p in item.Participants.Split(';')
                                                        where !string.IsNullOrEmpty(p.Trim())
                                                        select p.Trim()).Distinct().ToArray().Except((from p in objItem.Participants.Split(';')
                                                                                                       where !string.IsNullOrEmpty(p.Trim())
                                                                                                       select p.Trim()).Distinct().ToArray()).ToArray();

                                            // The active task is the first one still "In Progress"
                                            // or "Change Requested". Its assignee is kept on the
                                            // stage even if the caller's list omits them.
                                            WorkflowTaskEntity objActiveTask = objTasks.Where(t => t.Status == "In Progress" || t.Status == "Change Requested").FirstOrDefault();
                                            // IndexOf is a substring test on the whole stored
                                            // string, not a match against individual entries.
                                            if (objItem.Participants.IndexOf(objActiveTask.AssignTo) >= 0)
                                            {
                                                currParti = (objItem.Participants + "; " + item.Participants).Split(';');
                                            }
                                            else
                                            {
                                                // When the active assignee is not on the stored
                                                // list, they are placed between the stored and
                                                // incoming participants.
                                                currParti = (objItem.Participants + "; " + objActiveTask.AssignTo + "; " + item.Participants).Split(';');
                                            }
                                            //CRed = Change requested, RCRed = Req Change request
                                            List<WorkflowTaskEntity> objCRedTasks = objTasks.Where(t => t.Status == "Change Requested").ToList();
                                            // For each "Change Requested" task, the task linked
                                            // back through ChangeReqTaskID is found. If its
                                            // assignee is not on the stored stage list, they are
                                            // removed from the merged list, so that person is not
                                            // carried into the stage participants.
                                            foreach (WorkflowTaskEntity CRtask in objCRedTasks)
                                            {
                                                WorkflowTaskEntity objRCRedTask = objTasks.Where(t => t.ChangeReqTaskID == CRtask.RowKey).FirstOrDefault();
                                                if (objItem.Participants.IndexOf(objRCRedTask.AssignTo) < 0)
                                                {
                                                    // The list is normalized before filtering because
                                                    // the exact comparison below would miss entries with
                                                    // surrounding spaces from the "; " separators.
                                                    currParti = (from p in currParti
                                                                 where !string.IsNullOrEmpty(p.Trim())
                                                                 select p.Trim()).Distinct().ToArray();
                                                    currParti = (from val in currParti
                                                                 where val != objRCRedTask.AssignTo
                                                                 select val).ToArray();
                                                }
                                            }
                                            //R = Reassigned, RR = Re-assigned Request
                                            List<WorkflowTaskEntity> objReassignedTasks = objTasks.Where(t => t.Status == "Reassigned").ToList();
                                            // The same removal for reassignments: the task whose
                                            // ReassignTaskID points at a "Reassigned" task holds
                                            // the new assignee.
                                            foreach (WorkflowTaskEntity RAtask in objReassignedTasks)
                                            {
                                                WorkflowTaskEntity objRRATask = objTasks.Where(t => t.ReassignTaskID == RAtask.RowKey).FirstOrDefault();
                                                if (objItem.Participants.IndexOf(objRRATask.AssignTo) < 0)
                                                {
                                                    currParti = (from p in currParti
                                                                 where !string.IsNullOrEmpty(p.Trim())
                                                                 select p.Trim()).Distinct().ToArray();
                                                    currParti = (from val in currParti
                                                                 where val != objRRATask.AssignTo
                                                                 select val).ToArray();
                                                }
                                            }
                                            //E = Escalated, RE = Re-escalated
                                            List<WorkflowTaskEntity> objEscalatedTasks = objTasks.Where(t => t.Status == "Escalated").ToList();
                                            // The same removal for escalations, following
                                            // EscalatedTaskID back to an "Escalated" task.
                                            foreach (WorkflowTaskEntity RAtask in objEscalatedTasks)
                                            {
                                                WorkflowTaskEntity objRRATask = objTasks.Where(t => t.EscalatedTaskID == RAtask.RowKey).FirstOrDefault();
                                                if (objItem.Participants.IndexOf(objRRATask.AssignTo) < 0)
                                                {
                                                    currParti = (from p in currParti
                                                                 where !string.IsNullOrEmpty(p.Trim())
                                                                 select p.Trim()).Distinct().ToArray();
                                                    currParti = (from val in currParti
                                                                 where val != objRRATask.AssignTo
                                                                 select val).ToArray();
                                                }
                                            }
                                            //D = Delegated, RD = Re-Delegated
                                            List<WorkflowTaskEntity> objDelegatedTasks = objTasks.Where(t => t.Status == "Delegated").ToList();
                                            // The same removal for delegations, following
                                            // DelegatedTaskID back to a "Delegated" task.
                                            foreach (WorkflowTaskEntity Dtask in objDelegatedTasks)
                                            {
                                                WorkflowTaskEntity objRCRedTask = objTasks.Where(t => t.DelegatedTaskID == Dtask.RowKey).FirstOrDefault();
                                                if (objItem.Participants.IndexOf(objRCRedTask.AssignTo) < 0)
                                                {
                                                    currParti = (from p in currParti
                                                                 where !string.IsNullOrEmpty(p.Trim())
                                                                 select p.Trim()).Distinct().ToArray();
                                                    currParti = (from val in currParti
                                                                 where val != objRCRedTask.AssignTo
                                                                 select val).ToArray();
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // No tasks exist yet for the stage, so it is treated
                                            // as not started and takes the incoming list alone,
                                            // dropping the stored participants.
                                            objItem.Status = "Not Started";
                                            currParti = item.Participants.Split(';');
                                        }
                                    }
                                    else
                                        currParti = (objItem.Participants + "; " + item.Participants).Split(';');

                                    // Final normalize: for example, " a ; ;b; a" becomes a, b and
                                    // is stored as "a; b".
                                    currParti = (from p in currParti where !string.IsNullOrEmpty(p.Trim()) select p.Trim()).Distinct().ToArray();

                                    objItem.Participants = string.Join("; ", currParti);
                                }
                                else
                                {
                                    // For a sequential or non-first stage that has not started,
                                    // the incoming list replaces the stored one entirely.
                                    if (objItem.Status == "Not Started")
                                        currParti = item.Participants.Split(';');
                                    else if (objItem.Status == "In Progress")
                                    {
                                        // For a stage in progress, participants before the active
                                        // one are kept, the active one stays, and the incoming
                                        // list replaces everyone after.
                                        IEnumerable<WorkflowTaskEntity> objTasks = GetWorkflowTasks(accountID, workflowID, item.StageID.ToString(), "");
                                        if (objTasks.Count() > 0)
                                        {
                                            WorkflowTaskEntity objActiveTask = objTasks.Where(t => t.Status == "In Progress" || t.Status == "Change Requested").FirstOrDefault();
                                            if (objItem.Participants.IndexOf(objActiveTask.AssignTo) >= 0)
                                            {
                                                // Example: stored "a; b; c", active b, incoming "d;
                                                // e". The prefix "a; " plus "; b; " plus "d; e"
                                                // normalizes to a, b, d, e, so c drops out. newParti
                                                // is not set here, so no tasks are created for d or
                                                // e.
                                                currParti = (objItem.Participants.Substring(0, objItem.Participants.IndexOf(objActiveTask.AssignTo)) + "; " + objActiveTask.AssignTo + "; " + item.Participants).Split(';');
                                            }
                                            else
                                            {
                                                // The active assignee is missing from the stored
                                                // list, so there is no prefix to cut, and the
                                                // stored, active and incoming lists are all merged.
                                                currParti = (objItem.Participants + "; " + objActiveTask.AssignTo + "; " + item.Participants).Split(';');
                                            }

                                            //CRed = Change requested, RCRed = Req Change request
                                            List<WorkflowTaskEntity> objCRedTasks = objTasks.Where(t => t.Status == "Change Requested").ToList();
                                            // The four removal passes below match the parallel
                                            // branch: assignees of linked follow-up tasks who are
                                            // not on the stored list are dropped.
                                            foreach (WorkflowTaskEntity CRtask in objCRedTasks)
                                            {
                                                WorkflowTaskEntity objRCRedTask = objTasks.Where(t => t.ChangeReqTaskID == CRtask.RowKey).FirstOrDefault();
                                                if (objItem.Participants.IndexOf(objRCRedTask.AssignTo) < 0)
                                                {
                                                    currParti = (from p in currParti
                                                                 where !string.IsNullOrEmpty(p.Trim())
                                                                 select p.Trim()).Distinct().ToArray();
                                                    currParti = (from val in currParti
                                                                 where val != objRCRedTask.AssignTo
                                                                 select val).ToArray();
                                                }
                                            }
                                            //R = Reassigned, RR = Re-assigned Request
                                            List<WorkflowTaskEntity> objReassignedTasks = objTasks.Where(t => t.Status == "Reassigned").ToList();
                                            foreach (WorkflowTaskEntity RAtask in objReassignedTasks)
                                            {
                                                WorkflowTaskEntity objRRATask = objTasks.Where(t => t.ReassignTaskID == RAtask.RowKey).FirstOrDefault();
                                                if (objItem.Participants.IndexOf(objRRATask.AssignTo) < 0)
                                                {
                                                    currParti = (from p in currParti
                                                                 where !string.IsNullOrEmpty(p.Trim())
                                                                 select p.Trim()).Distinct().ToArray();
                                                    currParti = (from val in currParti
                                                                 where val != objRRATask.AssignTo
                                                                 select val).ToArray();
                                                }
                                            }
                                            //E = Escalated, RE = Re-escalated
                                            List<WorkflowTaskEntity> objEscalatedTasks = objTasks.Where(t => t.Status == "Escalated").ToList();
                                            foreach (WorkflowTaskEntity RAtask in objEscalatedTasks)
                                            {
                                                WorkflowTaskEntity objRRATask = objTasks.Where(t => t.EscalatedTaskID == RAtask.RowKey).FirstOrDefault();
                                                if (objItem.Participants.IndexOf(objRRATask.AssignTo) < 0)
                                                {
                                                    currParti = (from p in currParti
                                                                 where !string.IsNullOrEmpty(p.Trim())
                                                                 select p.Trim()).Distinct().ToArray();
                                                    currParti = (from val in currParti
                                                                 where val != objRRATask.AssignTo
                                                                 select val).ToArray();
                                                }
                                            }
                                            //D = Delegated, RD = Re-Delegated
                                            List<WorkflowTaskEntity> objDelegatedTasks = objTasks.Where(t => t.Status == "Delegated").ToList();
                                            foreach (WorkflowTaskEntity Dtask in objDelegatedTasks)
                                            {
                                                WorkflowTaskEntity objRCRedTask = objTasks.Where(t => t.DelegatedTaskID == Dtask.RowKey).FirstOrDefault();
                                                if (objItem.Participants.IndexOf(objRCRedTask.AssignTo) < 0)
                                                {
                                                    currParti = (from p in currParti
                                                                 where !string.IsNullOrEmpty(p.Trim())
                                                                 select p.Trim()).Distinct().ToArray();
                                                    currParti = (from val in currParti
                                                                 where val != objRCRedTask.AssignTo
                                                                 select val).ToArray();
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // With no tasks yet, the stage is reset to "Not
                                            // Started" and uses the incoming list alone.
                                            objItem.Status = "Not Started";
                                            currParti = item.Participants.Split(';');
                                        }

                                    }
                                    else
                                        currParti = (objItem.Participants + "; " + item.Participants).Split(';');
                                    // Any other status merges the stored and incoming lists. This
                                    // normalize then runs for every path.
                                    currParti = (from p in currParti where !string.IsNullOrEmpty(p.Trim()) select p.Trim()).Distinct().ToArray();
                                    objItem.Participants = string.Join("; ", currParti);
                                }

                                objItem.StageTitle = item.StageTitle;
                                objItem.Order = item.Order;
                                // Merge writes the title, the order and the recomputed
                                // participants. Any status reset made above is saved with it.
                                objTableStorage.Merge("WorkflowStages", objItem);
                            }
                        }
                        // This is incremented even for skipped items, so a skipped first item
                        // means no stage gets parallel handling.
                        i = i + 1;
                    }

                    if (objTableStorage == null)
                    {
                        objTableStorage = new TableStorageHandler();
                    }
                    // Deletes every non-completed stage not matched above, including stages beyond
                    // the new count and those whose incoming item had no participants.
                    foreach (WorkflowStageEntity existingStage in existingStages)
                    {
                        objTableStorage.Delete("WorkflowStages", existingStage);
                    }

                    // Stages are read again after the writes and deletes, completed ones included,
                    // so the workflow list becomes the union of all current stage participants.
                    IEnumerable<WorkflowStageEntity> objItems = GetWorkflowStages(accountID, workflowID, "");
                    string[] strPart = objItems.Select(s => s.Participants).ToArray();
                    strPart = string.Join(";", strPart).Split(';');
                    strPart = (from n in strPart where !string.IsNullOrEmpty(n.Trim()) select n.Trim()).Distinct().ToArray();

                    //Update Participants to the Workflow Entity also
                    objWorkflow.Participants = string.Join("; ", strPart);
                    // The workflow row is saved here even when no tasks are created below.
                    UpdateWorkflow(accountID, objWorkflow, "");

                    //Create First Task on Same Document
                    WorkflowTaskEntity objTask = new WorkflowTaskEntity();
                    objTask.PartitionKey = accountID;
                    objTask.WorkflowID = workflowID;
                    // The task template uses the first incoming item's StageID. It is used only
                    // when newParti is non-empty.
                    objTask.StageID = workflowStage[0].StageID;
                    objTask.Initiator = objWorkflow.Initiator;
                    objTask.TaskTitle = objWorkflow.WorkflowTitle;
                    objTask.Notes = objWorkflow.Notes;
                    objTask.TaskType = "General";
                    objTask.Status = "In Progress";
                    objTask.UserViewed = "No";
                    objTask.StartDate = DateTime.UtcNow;
                    if (string.IsNullOrEmpty(objWorkflow.DurationPerTask) == false)
                    {
                        // DurationPerTask is read as a number of days; for example, "3" puts the
                        // due date 72 hours after now.
                        objTask.DueDate = DateTime.UtcNow.AddDays(Convert.ToDouble(objWorkflow.DurationPerTask));
                    }
                    objTask.BusinessArea = objWorkflow.BusinessArea;
                    objTask.ContractArea = objWorkflow.ContractArea;
                    objTask.BusinessAreaPath = objWorkflow.BusinessAreaPath;
                    objTask.ChangeReqTaskID = "";
                    objTask.ChangeReqBy = "";
                    objTask.ReassignTaskID = "";
                    objTask.ReassignTaskBy = "";


                    // Tasks are created only for newParti, which only the first-stage parallel
                    // branch fills.
                    if (newParti.Length > 0)
                    {
                        string strDelegateMembers = "";

                        foreach (string strWorkflowParticipant in newParti)
                        {
                            if (!string.IsNullOrEmpty(strWorkflowParticipant))
                            {
                                UsersEntity objUserAssignedTo = GetUserDetails(accountID, strWorkflowParticipant.Trim());
                                objTask.AssignTo = strWorkflowParticipant.Trim();
                                // An out-of-office user's task goes to their delegate only when
                                // the account setting is "Reassign to Delegated User" and a
                                // delegate is named. Otherwise the task goes to the user as
                                // normal.
                                if (objUserAssignedTo.OutOfOffice == "Yes")
                                {
                                    if (objSettings != null && objSettings.TaskOutOfOffice == "Reassign to Delegated User" && string.IsNullOrEmpty(objUserAssignedTo.DelegateTo) == false)
                                    {
                                        objTask.Status = "Delegated";
                                        // A "Delegated" task is recorded first for the original
                                        // participant, and the delegation mail also goes to the
                                        // initiator and the CCs.
                                        AddWorkflowTask(accountID, objTask);
                                        SendTaskDelegatedMail(accountID, objTask.TaskTitle, objTask.AssignTo, objUserAssignedTo.DelegateTo, objWorkflow.Initiator + ";" + objWorkflow.CCs, objWorkflow.RowKey);

                                        objTask.Status = "In Progress";
                                        // DelegatedTaskID takes objTask.RowKey as it stands after
                                        // the Delegated insert, linking the delegate's task to it.
                                        // This is the link the removal passes above follow.
                                        objTask.DelegatedTaskID = objTask.RowKey;
                                        objTask.AssignTo = objUserAssignedTo.DelegateTo;
                                        strDelegateMembers = strDelegateMembers + "; " + objUserAssignedTo.DelegateTo;
                                    }
                                }
                                // Called once per participant. For a delegated participant this is
                                // the second insert, now assigned to the delegate.
                                AddWorkflowTask(accountID, objTask);
                                SendTaskNotification(objWorkflow.Object, objWorkflow.ObjectID, objTask, objWorkflow.SendSummary);
                                // objTask is reused for every participant, so the delegation link
                                // is cleared before the next one. Status is already back to "In
                                // Progress".
                                objTask.DelegatedTaskID = "";
                            }
                        }
                        if (!string.IsNullOrEmpty(strDelegateMembers))
                        {
                            // Delegates are added to the workflow participant list.
                            // strDelegateMembers starts with "; ", and the split and blank filter
                            // absorb that empty entry.
                            currParti = (objWorkflow.Participants + strDelegateMembers).Split(';');
                            currParti = (from n in currParti where n.Trim() != "" select n.Trim()).Distinct().ToArray();
                            objWorkflow.Participants = string.Join("; ", currParti);
                        }
                        // The item is updated with the newParti names, not the delegates. The
                        // workflow is then saved a second time, with the delegates included.
                        UpdateItemOnTaskCreated(objWorkflow, string.Join(";", newParti), false);
                        UpdateWorkflow(accountID, objWorkflow, "");
                    }
                }
            }
            catch (Exception ex)
            {
                // The error log is created on first use and kept for later calls.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                var stringwriter = new System.IO.StringWriter();
                var serializer = new XmlSerializer(workflowStage.GetType());
                // The incoming stage array is serialized to XML, so the log entry carries the
                // exact input that failed.
                serializer.Serialize(stringwriter, workflowStage);
                string res = stringwriter.ToString();
                // Logged as High priority and Critical type, keyed by account and workflow. The
                // exception is not rethrown.
                objErrorLog.LogError(ex, "WorkflowManager : UpdateWorkflowParticipants", accountID, LogPriority.High.ToString(), ModuleType.WorkflowManager.ToString(), LogType.Critical.ToString(), workflowID, res);
            }
        }
        #endregion
    }
}
