/*
 * Stops a running workflow and restarts a stopped one for a tenant. StopWorkflow reads the
 * tenant's workflow settings and the workflow record, works out which contract the workflow
 * belongs to and which action name to report, and marks the workflow, its in-progress tasks and
 * its in-progress stages as "Stopped". Each of these changes is posted as an XML message through
 * objQueueStorage. It then writes a history entry and, depending on the workflow's type, updates
 * the linked contract, documents, request or amendments and records user activity. RestartWorkflow
 * reads the same settings to choose between continuing from the stop point and starting over. Both
 * methods catch any exception, log it through the shared objErrorLog, and return false instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using System.Net.Mail;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.CounterpartyManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.oAuthManager;
using System.Web.Configuration;
using Cyvivik.eContracts365.RequestManager;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Storage.Blob.Protocol;
using System.Diagnostics;
using Microsoft.Azure;

namespace Cyvivik.eContracts365.WorkflowManager
{
    public partial class WorkflowManager
    {
        #region Workflow

        /// <summary>
        /// Returns true whenever no exception escapes, including when the workflow cannot be found
        /// and nothing is changed. Any exception partway through returns false, but the writes and
        /// queue messages already made before it remain in place.
        /// </summary>
        public bool StopWorkflow(string tenantID, string workflowID, string notes, string stopBy)
        {
            try
            {
                // The table handler is created on first use because the stage loop further down
                // saves stages through objTableStorage.Merge directly.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // allowStage ends up true only when the first in-progress stage runs in a mode
                // that the tenant's WorkflowEnd setting does not mark as ending on rejection.
                // Later, when rejected tasks exist and stopBy is given, it decides whether the
                // approval is still marked completed.
                bool allowStage = false;
                bool allowTasks = false;
                bool allowStages = false;
                string status = string.Empty;

                // Task statuses that count as a rejection when deciding whether the approval
                // finished cleanly.
                List<string> RejectedStatus = new List<string>() { "Cancelled", "Rejected", "Stopped" };
                
                var workflowSettings = GetWorkflowSettings(tenantID);
                // With no settings at all, both flags become true. Example: WorkflowEnd
                // "Serial-When a Participant Rejects" gives allowTasks false and allowStages true.
                // Contains is a case-sensitive substring test, so the setting text must match
                // exactly.
                if (workflowSettings == null || !workflowSettings.WorkflowEnd.Contains("Serial-When a Participant Rejects"))
                {
                    allowTasks = true;
                }
                if (workflowSettings == null || !workflowSettings.WorkflowEnd.Contains("Parallel-When a Participant Rejects"))
                {
                    allowStages = true;
                }

                #region Get Workflow Details

                WorkflowEntity objWorkflow = null;
                // When this returns null, the whole stop sequence below is skipped and the method
                // still returns true.
                objWorkflow = GetWorkflowDetail(tenantID, workflowID);

                #endregion

                if (objWorkflow != null)
                {
                    string itemID = string.Empty;
                    string actionID = string.Empty;
                    // itemID holds the contract the workflow relates to and is sent as ContractID
                    // in every queue message. actionID names the action in those messages.
                    // Contracts and requests use the workflow's own ObjectID. Documents and
                    // amendments look up their record and take its ContractID, and itemID stays
                    // empty if that lookup returns nothing. An unrecognised Object leaves both
                    // values empty.
                    if (objWorkflow.Object == "Contracts")
                    {
                        itemID = objWorkflow.ObjectID;
                        actionID = "ContractApproval";
                    }
                    else if (objWorkflow.Object == "Documents")
                    {
                        DocumentManager.DocumentManager objDocMng = new DocumentManager.DocumentManager();
                        // For document workflows ObjectID can hold several semicolon-separated
                        // IDs, as the document loop below shows. Only the first one is used to
                        // find the contract here.
                        var docDetails = objDocMng.GetDocumentDetails(tenantID, FirstDocumentID(objWorkflow.ObjectID));
                        if (docDetails != null)
                            itemID = docDetails.ContractID;
                        actionID = "DocumentReview";
                    }
                    else if (objWorkflow.Object == "Requests")
                    {
                        itemID = objWorkflow.ObjectID;
                        actionID = "RequestApproval";
                    }
                    else if (objWorkflow.Object == "Amendments")
                    {
                        General.General objGen = new General.General();
                        // Only the first amendment record returned is used to find the contract.
                        AmendmentsEntity objAmds = objGen.GetAmendmentDetails(tenantID, objWorkflow.ObjectID).FirstOrDefault();
                        if (objAmds != null)
                            itemID = objAmds.ContractID;
                        actionID = "AmendmentApproval";
                    }
                    #region Workflow Stages

                    // With an empty filter, all stages are read. The first stage found with status
                    // "In Progress" supplies its Order value, and the loop stops there.
                    IEnumerable<WorkflowStageEntity> stages = GetWorkflowStages(tenantID, workflowID, "");
                    if (stages != null && stages.Count() > 0)
                    {
                        foreach (WorkflowStageEntity stage in stages)
                        {
                            if (stage.Status == "In Progress")
                            {
                                status = stage.Order;
                                break;
                            }
                        }
                        // Order is lowercased before comparison, so "Serial" and "SERIAL" behave
                        // the same. Example: Order "Parallel" with allowStages false leaves
                        // allowStage false. Order "Serial" with allowTasks true sets it to true.
                        // If no stage is in progress, allowStage stays false.
                        if (!string.IsNullOrEmpty(status))
                        {
                            if (status.ToLower() == "serial" && allowTasks)
                            {
                                allowStage = true;
                            }
                            if (status.ToLower() == "parallel" && allowStages)
                            {
                                allowStage = true;
                            }
                        }
                    }

                    #endregion

                    // The status is set before the update and the queue message, so the message
                    // carries "Stopped". The status text names stopBy, or the workflow's Initiator
                    // when stopBy is empty.
                    objWorkflow.Status = "Stopped";
                    string strWorkflowStatus = "";
                    if (!string.IsNullOrEmpty(stopBy))
                        strWorkflowStatus = "rejected by " + stopBy + " and has been Stopped";
                    else
                        strWorkflowStatus = "rejected by " + objWorkflow.Initiator + " and has been Stopped";
                    UpdateWorkflow(tenantID, objWorkflow, strWorkflowStatus);
                    string strSBXml = string.Empty;

                    // isUpdate true and ItemCategory Workflow mark this message as an update to
                    // the workflow item identified by its RowKey.
                    strSBXml += "<Message>";
                    strSBXml += "<TenantID>" + tenantID + "</TenantID>";
                    strSBXml += "<ItemID>" + objWorkflow.RowKey + "</ItemID>";
                    strSBXml += "<ContractID>" + itemID + "</ContractID>";
                    strSBXml += "<Action>" + actionID + "</Action>";
                    strSBXml += "<ItemStatus>" + objWorkflow.Status + "</ItemStatus>";
                    strSBXml += "<ItemCategory>Workflow</ItemCategory>";
                    strSBXml += "<isUpdate>" + true.ToString() + "</isUpdate>";
                    strSBXml += "<Contract>ContractActivity</Contract>";
                    strSBXml += "</Message>";
                    objQueueStorage.InsertMessage(strSBXml);
                    strSBXml = "";
                    #region Workflow History

                    // The history entry uses the same fallback as the status text: stopBy if
                    // given, otherwise the Initiator. The caller's notes become the description.
                    WorkflowHistoryEntity objHistory = new WorkflowHistoryEntity();
                    objHistory.WorkflowID = workflowID;
                    if (!string.IsNullOrEmpty(stopBy))
                    {
                        objHistory.Title = "Workflow stopped by " + stopBy;
                        objHistory.User = stopBy;
                    }
                    else
                    {
                        objHistory.Title = "Workflow stopped by " + objWorkflow.Initiator;
                        objHistory.User = objWorkflow.Initiator;
                    }
                    objHistory.Description = notes;
                    objHistory.Type = "Activity";
                    AddWorkflowHistory(tenantID, objHistory);

                    #endregion

                    #region Workflow Tasks

                    IEnumerable<WorkflowTaskEntity> inProgressTasks = null;
                    // The fourth argument filters by status, so only tasks currently "In Progress"
                    // are stopped. Tasks in any other state keep their status. Each stopped task
                    // is saved and then reported with category WorkflowTask.
                    inProgressTasks = GetWorkflowTasks(tenantID, workflowID, "", "In Progress");
                    foreach (WorkflowTaskEntity task in inProgressTasks)
                    {
                        task.Status = "Stopped";
                        UpdateWorkflowTask(tenantID, task);
                        strSBXml = string.Empty;

                        strSBXml += "<Message>";
                        strSBXml += "<TenantID>" + tenantID + "</TenantID>";
                        strSBXml += "<ItemID>" + task.RowKey + "</ItemID>";
                        strSBXml += "<ContractID>" + itemID + "</ContractID>";
                        strSBXml += "<Action>" + actionID + "</Action>";
                        strSBXml += "<ItemStatus>" + task.Status + "</ItemStatus>";
                        strSBXml += "<ItemCategory>WorkflowTask</ItemCategory>";
                        strSBXml += "<isUpdate>" + true.ToString() + "</isUpdate>";
                        strSBXml += "<Contract>ContractActivity</Contract>";
                        strSBXml += "</Message>";
                        objQueueStorage.InsertMessage(strSBXml);
                        strSBXml = "";
                    }

                    #endregion

                    #region Workflow Stages

                    IEnumerable<WorkflowStageEntity> inProgressStages = null;
                    // Here the second filter argument is a status, unlike the earlier call with
                    // "". Each in-progress stage is saved through a merge on the WorkflowStages
                    // table and then reported with category WorkflowStage.
                    inProgressStages = GetWorkflowStages(tenantID, workflowID, "In Progress");
                    foreach (WorkflowStageEntity stage in inProgressStages)
                    {
                        stage.Status = "Stopped";
                        objTableStorage.Merge("WorkflowStages", stage, true);
                        strSBXml = string.Empty;

                        strSBXml += "<Message>";
                        strSBXml += "<TenantID>" + tenantID + "</TenantID>";
                        strSBXml += "<ItemID>" + stage.RowKey + "</ItemID>";
                        strSBXml += "<ContractID>" + itemID + "</ContractID>";
                        strSBXml += "<Action>" + actionID + "</Action>";
                        strSBXml += "<ItemStatus>" + stage.Status + "</ItemStatus>";
                        strSBXml += "<ItemCategory>WorkflowStage</ItemCategory>";
                        strSBXml += "<isUpdate>" + true.ToString() + "</isUpdate>";
                        strSBXml += "<Contract>ContractActivity</Contract>";
                        strSBXml += "</Message>";
                        objQueueStorage.InsertMessage(strSBXml);
                        strSBXml = "";
                    }

                    #endregion

                    #region Contract Approval

                    // Contract, document and amendment workflows are chosen by WorkflowType. The
                    // request branch below is chosen by Object instead. At most one branch runs.
                    if (objWorkflow.WorkflowType == "Contract Approval")
                    {
                        ContractsEntity objContract = null;
                        objContract = GetContractDetails(tenantID, objWorkflow.ObjectID);
                        if (objContract != null)
                        {
                            // All tasks are read by passing the workflow's PartitionKey and RowKey
                            // as tenant and workflow IDs with both filters empty, then narrowed to
                            // rejected statuses. "Stopped" is one of those statuses, so tasks
                            // saved as Stopped above count as rejected once they are read back
                            // with that status.
                            IEnumerable<WorkflowTaskEntity> rejectedTasks = GetWorkflowTasks(objWorkflow.PartitionKey, objWorkflow.RowKey, "", "");
                            rejectedTasks = rejectedTasks.Where(x => RejectedStatus.Contains(x.Status));
                            // Example: with zero rejected tasks, ApprovalWorkflow becomes
                            // "Completed". With one or more, it becomes "Completed" only when
                            // stopBy is given and allowStage is true. An empty stopBy leaves the
                            // field unchanged.
                            if (rejectedTasks.Count() == 0)
                            {
                                objContract.ApprovalWorkflow = "Completed";
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(stopBy))
                                {

                                }
                                else if (allowStage)
                                {
                                    objContract.ApprovalWorkflow = "Completed";
                                }
                            }
                            bool isUpdate = false;
                            // Automatic status changes apply only when the workflow has
                            // AutoUpdateStatus "Yes" and the contract is not finalized.
                            // PreviousStatus is set to "Approved" whenever this condition holds,
                            // even if the status itself ends up unchanged.
                            if (objWorkflow.AutoUpdateStatus == "Yes" && objContract.IsFinalized != "Yes")
                            {
                                objContract.PreviousStatus = "Approved";
                                if (objContract.Status == "Awaiting Approval")
                                {
                                    if (rejectedTasks.Count() == 0)
                                    {
                                        // The alert is built before Status is overwritten, so the
                                        // Undo link carries the old status, "Awaiting Approval".
                                        objContract.StatusChangedAlert = "The status of this contract was automatically updated to 'Approved'. [<span class='right-float'><a href='javascript:void(0)' onclick='UndoStatus(\"" + objContract.Status + "\")'>Undo</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='ManageStatus()'>Manage Status</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='CloseStatusChangedAlert()'>Close</a></span>]";
                                        objContract.Status = "Approved";
                                        objContract.ApprovalWorkflow = "Completed";
                                        isUpdate = true;
                                    }
                                    else
                                    {
                                        if (string.IsNullOrEmpty(stopBy))
                                        {

                                        }
                                        else if (allowStage)
                                        {
                                            // On a stop with rejections, the new status comes from
                                            // GetContractStatus using the workflow's ObjectStatus
                                            // instead of a fixed value.
                                            objContract.Status = GetContractStatus(objWorkflow.PartitionKey, objContract, objWorkflow.ObjectStatus);
                                            objContract.ApprovalWorkflow = "Completed";
                                            isUpdate = true;
                                        }
                                    }
                                }
                            }
                            // The contract is saved on every pass through this branch, so at least
                            // its Modified time changes even when no status changed.
                            objContract.Modified = DateTime.Now;
                            UpdateContract(tenantID, objWorkflow.ObjectID, objContract);
                            // A second message is sent only when the status actually changed.
                            // isUpdate false here marks it as a new activity item about the
                            // contract's status, not an update to the workflow item.
                            if (isUpdate)
                            {
                                strSBXml = string.Empty;

                                strSBXml += "<Message>";
                                strSBXml += "<TenantID>" + tenantID + "</TenantID>";
                                // The contract title and the user are free text, so they are
                                // escaped with SecurityElement.Escape before being placed in the
                                // XML.
                                strSBXml += "<ItemTitle>" + System.Security.SecurityElement.Escape(objContract.ContractTitle) + "</ItemTitle>";
                                strSBXml += "<ItemID>" + objContract.RowKey + "</ItemID>";
                                strSBXml += "<ParentItemID></ParentItemID>";
                                strSBXml += "<ParentItemName></ParentItemName>";
                                strSBXml += "<ContractID>" + objContract.RowKey + "</ContractID>";
                                strSBXml += "<Action>ContractCreation</Action>";
                                strSBXml += "<User>" + System.Security.SecurityElement.Escape(stopBy) + "</User>";
                                strSBXml += "<ItemStatus>" + objContract.Status + "</ItemStatus>";
                                if (objContract.IsFinalized != "Yes")
                                    strSBXml += "<ItemCategory>PipelineStatus</ItemCategory>";
                                else
                                    strSBXml += "<ItemCategory>ContractStatus</ItemCategory>";
                                strSBXml += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                                strSBXml += "<isUpdate>" + false.ToString() + "</isUpdate>";
                                strSBXml += "<Contract>ContractActivity</Contract>";
                                strSBXml += "</Message>";
                                objQueueStorage.InsertMessage(strSBXml);
                                strSBXml = "";
                            }

                            #region Contract Activity

                            // The contract activity record is attributed to "Auto", not to the
                            // person who stopped the workflow.
                            UserActivityEntity objUserActivity = new UserActivityEntity();
                            objUserActivity.ActionType = "Workflow";
                            objUserActivity.Activity = "Contract approval stopped : " + objContract.ContractTitle;
                            objUserActivity.Object = "Contract";
                            objUserActivity.ObjectID = objContract.RowKey;
                            objUserActivity.ParentObject = "";
                            objUserActivity.ParentObjectID = "";
                            objUserActivity.UserID = "Auto";
                            UserActivityManager objUserActivityMng = new UserActivityManager();
                            objUserActivityMng.CreateUserActivity(tenantID, objUserActivity);

                            #endregion
                        }
                    }

                    #endregion

                    #region Document Review

                    else if (objWorkflow.WorkflowType == "Document Review")
                    {
                        #region Document Review Activity

                        // A single activity object is reused for every document. Only its Activity
                        // and ObjectID change on each pass, so once the parent contract is set it
                        // stays on all later entries.
                        UserActivityEntity objUserActivity = new UserActivityEntity();
                        objUserActivity.ActionType = "Workflow";
                        objUserActivity.Object = "Document";
                        objUserActivity.UserID = "Auto";
                        UserActivityManager objUserActivityMng = new UserActivityManager();
                        int i = 0;
                        ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
                        ContractsEntity objContracts = null;
                        DocumentManager.DocumentManager objDocMng = new DocumentManager.DocumentManager();
                        DocumentEntity objDocument = null;
                        // ObjectID is a semicolon-separated list, and blank entries are skipped.
                        // Example: "d1; d2;" yields "d1" and "d2" after trimming.
                        foreach (string id in objWorkflow.ObjectID.Split(';'))
                        {
                            if (!string.IsNullOrEmpty(id.Trim()))
                            {
                                objDocument = null;
                                objContracts = null;
                                objDocument = objDocMng.GetDocumentDetails(objWorkflow.PartitionKey, id.Trim());
                                if (objDocument != null)
                                {
                                    objUserActivity.Activity = objWorkflow.WorkflowType + " stopped : " + objDocument.DocumentName;
                                    objUserActivity.ObjectID = objDocument.RowKey;
                                    // The counter i lets only the first document that has a
                                    // ContractID load that contract and set the parent link.
                                    // Documents after it do not reload it.
                                    if (!string.IsNullOrEmpty(objDocument.ContractID) && i == 0)
                                    {
                                        i++;
                                        objContracts = objContractManager.GetContractDetails(objWorkflow.PartitionKey, "", objDocument.ContractID, "", "");
                                        objUserActivity.ParentObject = "Contract";
                                        objUserActivity.ParentObjectID = objDocument.ContractID;

                                        // The contract is touched only when auto-update is on, it
                                        // is not finalized, its status is "Awaiting Review" and
                                        // the workflow has a ParObjectStatus. Only Modified is
                                        // changed before saving, so the contract's status is left
                                        // as it was.
                                        if (objWorkflow.AutoUpdateStatus == "Yes" && objContracts.IsFinalized != "Yes" && objContracts.Status == "Awaiting Review" && !string.IsNullOrEmpty(objWorkflow.ParObjectStatus))
                                        {
                                            objContracts.Modified = DateTime.Now;
                                            UpdateContract(tenantID, objDocument.ContractID, objContracts);
                                        }
                                    }
                                    // One activity entry is written per document found, under the
                                    // workflow's PartitionKey as tenant.
                                    objUserActivityMng.CreateUserActivity(objWorkflow.PartitionKey, objUserActivity);
                                }
                            }
                        }

                        #endregion
                    }

                    #endregion

                    #region Request Approval

                    else if (objWorkflow.Object == "Requests")
                    {
                        #region Request Activity

                        RequestEntity objReq = null;
                        // The request branch does nothing if the request record cannot be found,
                        // including logging no activity.
                        objReq = GetRequestDetails(tenantID, objWorkflow.ObjectID, "");
                        if (objReq != null)
                        {
                            IEnumerable<WorkflowTaskEntity> reqtasks = GetWorkflowTasks(objWorkflow.PartitionKey, objWorkflow.RowKey, "", "");
                            // Rejection is counted the same way as for contracts: any task with
                            // status Cancelled, Rejected or Stopped.
                            reqtasks = reqtasks.Where(x => RejectedStatus.Contains(x.Status));
                            // Only a "Request Approval" workflow changes the request. Activity is
                            // logged below for any request workflow.
                            if (objWorkflow.WorkflowType == "Request Approval")
                            {
                                bool isUpdate = false;
                                if (reqtasks.Count() == 0)
                                {
                                    objReq.ApprovalWorkflow = "Completed";
                                }
                                else
                                {
                                    if (string.IsNullOrEmpty(stopBy))
                                    {

                                    }
                                    else if (allowStage)
                                    {
                                        objReq.ApprovalWorkflow = "Completed";
                                    }
                                }
                                // The request's status is changed only while it is still "Awaiting
                                // Approval". PreviousStatus keeps that old value in both outcomes.
                                if (objWorkflow.AutoUpdateStatus == "Yes" && objReq.Status == "Awaiting Approval")
                                {
                                    if (reqtasks.Count() == 0)
                                    {
                                        objReq.PreviousStatus = objReq.Status;
                                        objReq.Status = "Approved";
                                        objReq.ApprovalWorkflow = "Completed";
                                        isUpdate = true;
                                    }
                                    else
                                    {
                                        if (string.IsNullOrEmpty(stopBy))
                                        {

                                        }
                                        else if (allowStage)
                                        {
                                            objReq.PreviousStatus = objReq.Status;
                                            // On a stop with rejections, the new status comes from
                                            // GetRequestStatus using the workflow's ObjectStatus.
                                            // ApprovalWorkflow was already set above under the
                                            // same stopBy and allowStage test.
                                            objReq.Status = GetRequestStatus(objWorkflow.PartitionKey, objReq, objWorkflow.ObjectStatus);
                                            isUpdate = true;
                                        }
                                    }
                                }
                                objReq.Modified = DateTime.Now;
                                // The request manager is created only on first use, and the same
                                // instance is kept for later calls.
                                if (objReqMng == null)
                                {
                                    objReqMng = new RequestManager.RequestManager();
                                }
                                // The request is saved even when only Modified changed.
                                objReqMng.UpdateRequest(tenantID, objWorkflow.ObjectID, objReq);
                                if (isUpdate)
                                {
                                    strSBXml = string.Empty;

                                    strSBXml += "<Message>";
                                    // The tenant here is taken from the workflow's PartitionKey.
                                    // The request's RowKey fills both the ItemID and ContractID
                                    // fields, and the message is categorised as RequestStatus.
                                    strSBXml += "<TenantID>" + objWorkflow.PartitionKey + "</TenantID>";
                                    strSBXml += "<ItemTitle>" + System.Security.SecurityElement.Escape(objReq.RequestTitle) + " </ItemTitle>";
                                    strSBXml += "<ItemID>" + objReq.RowKey + "</ItemID>";
                                    strSBXml += "<ParentItemID></ParentItemID>";
                                    strSBXml += "<ParentItemName></ParentItemName>";
                                    strSBXml += "<ContractID>" + objReq.RowKey + "</ContractID>";
                                    strSBXml += "<Action>ContractCreation</Action>";
                                    strSBXml += "<User>" + System.Security.SecurityElement.Escape(stopBy) + "</User>";
                                    strSBXml += "<ItemStatus>" + objReq.Status + "</ItemStatus>";
                                    strSBXml += "<ItemCategory>RequestStatus</ItemCategory>";
                                    strSBXml += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                                    strSBXml += "<isUpdate>" + false.ToString() + "</isUpdate>";
                                    strSBXml += "<Contract>ContractActivity</Contract>";
                                    strSBXml += "</Message>";
                                    objQueueStorage.InsertMessage(strSBXml);
                                    strSBXml = "";
                                }
                            }

                            // One activity entry is logged for the request, attributed to "Auto",
                            // whatever its workflow type.
                            UserActivityEntity objUserActivity = new UserActivityEntity();
                            objUserActivity.ActionType = "Workflow";
                            objUserActivity.Activity = objWorkflow.WorkflowType + " stopped : " + objReq.RequestTitle;
                            objUserActivity.Object = "Request";
                            objUserActivity.ObjectID = objReq.RowKey;
                            objUserActivity.ParentObject = "";
                            objUserActivity.ParentObjectID = "";
                            objUserActivity.UserID = "Auto";
                            UserActivityManager objUserActivityMng = new UserActivityManager();
                            objUserActivityMng.CreateUserActivity(tenantID, objUserActivity);
                        }

                        #endregion
                    }

                    #endregion

                    #region Amendment Approval

                    else if (objWorkflow.WorkflowType == "Amendment Approval")
                    {
                        #region Amendment Activity

                        // As with documents, one activity object is reused across all amendments
                        // in the list.
                        UserActivityEntity objUserActivity = new UserActivityEntity();
                        objUserActivity.ActionType = "Workflow";
                        objUserActivity.Object = "Amendment";
                        objUserActivity.UserID = "Auto";
                        UserActivityManager objUserActivityMng = new UserActivityManager();
                        int i = 0;
                        ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
                        General.General objGen = new General.General();
                        AmendmentsEntity objAmendment = null;
                        // The rejected-task set is computed once before the loop and applies
                        // equally to every amendment in ObjectID.
                        IEnumerable<WorkflowTaskEntity> amdtasks = GetWorkflowTasks(objWorkflow.PartitionKey, objWorkflow.RowKey, "", "");
                        amdtasks = amdtasks.Where(x => RejectedStatus.Contains(x.Status));
                        foreach (string id in objWorkflow.ObjectID.Split(';'))
                        {
                            if (!string.IsNullOrEmpty(id.Trim()))
                            {
                                objAmendment = null;
                                objAmendment = objGen.GetAmendmentDetails(objWorkflow.PartitionKey, id.Trim()).FirstOrDefault();
                                // IDs that return no amendment are skipped, with no save and no
                                // activity entry.
                                if (objAmendment != null)
                                {
                                    if (amdtasks.Count() == 0)
                                    {
                                        objAmendment.ApprovalWorkflow = "Completed";
                                    }
                                    else
                                    {
                                        if (string.IsNullOrEmpty(stopBy))
                                        {

                                        }
                                        else if (allowStage)
                                        {
                                            objAmendment.ApprovalWorkflow = "Completed";
                                        }
                                    }
                                    objUserActivity.Activity = objWorkflow.WorkflowType + " stopped : " + objAmendment.AmendmentTitle;
                                    objUserActivity.ObjectID = objAmendment.RowKey;
                                    // Both branches set the parent to the amendment's own
                                    // contract, so every activity entry links to its contract. The
                                    // counter i only records that the first one was seen.
                                    if (!string.IsNullOrEmpty(objAmendment.ContractID) && i == 0)
                                    {
                                        i++;
                                        objUserActivity.ParentObject = "Contract";
                                        objUserActivity.ParentObjectID = objAmendment.ContractID;
                                    }
                                    else
                                    {
                                        objUserActivity.ParentObject = "Contract";
                                        objUserActivity.ParentObjectID = objAmendment.ContractID;
                                    }
                                    if (objWorkflow.AutoUpdateStatus == "Yes")
                                    {
                                        // With auto-update on and no rejected tasks, the amendment
                                        // becomes "Approved".
                                        if (amdtasks.Count() == 0)
                                        {
                                            objAmendment.Status = "Approved";
                                            objAmendment.ApprovalWorkflow = "Completed";
                                        }
                                        else
                                        {
                                            if (string.IsNullOrEmpty(stopBy))
                                            {

                                            }
                                            else if (allowStage)
                                            {
                                                // objWorkflow.Status was set to "Stopped" at the
                                                // start of the method, so on a stop with rejections
                                                // the amendment's status becomes "Stopped".
                                                objAmendment.Status = objWorkflow.Status;
                                                objAmendment.ApprovalWorkflow = "Completed";
                                            }
                                        }
                                    }
                                    // Each amendment is saved before its activity entry is
                                    // written, under the workflow's PartitionKey as tenant.
                                    objGen.UpdateAmendment(objWorkflow.PartitionKey, objAmendment.RowKey, objAmendment);
                                    objUserActivityMng.CreateUserActivity(objWorkflow.PartitionKey, objUserActivity);
                                }
                            }
                        }

                        #endregion
                    }

                    #endregion
                }
                return true;
            }
            catch (Exception ex)
            {
                // The error logger is created on first use. The failure is logged as Critical
                // together with the workflow ID, notes and stopBy, and the method returns false.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "WorkflowManager : StopWorkflow", tenantID, LogPriority.Critical.ToString(), ModuleType.Workflow.ToString(), LogType.Both.ToString(), workflowID, notes, stopBy);
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Which restart path runs depends on the tenant's WorkflowRestart setting, matched
        /// exactly. With no settings, or any other value, nothing happens and the method still
        /// returns true. Restartedby defaults to an empty string.
        /// </summary>
        public bool RestartWorkflow(string tenantID, string workflowID, string notes, string Restartedby = "")
        {
            try
            {
                WorkflowSettingsEntity objSetting = null;
                objSetting = GetWorkflowSettings(tenantID);
                if (objSetting != null)
                {
                    if (objSetting.WorkflowRestart == "Continue from where previously left")
                    {
                        // The result of the delegated restart is not checked, so this method
                        // returns true unless it throws.
                        RestartWorkflowFromStop(tenantID, workflowID, notes, Restartedby);
                    }
                    else if (objSetting.WorkflowRestart == "Restart from beginning")
                    {
                        RestartWorkflowFromBegin(tenantID, workflowID, notes, Restartedby);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // As in StopWorkflow, any exception is logged as Critical with the workflow ID and
                // notes, and the method returns false.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "WorkflowManager : RestartWorkflow", tenantID, LogPriority.Critical.ToString(), ModuleType.Workflow.ToString(), LogType.Both.ToString(), workflowID, notes);
                return false;
            }
        }
    }
}
