/*
 * Cancels a stored workflow. The workflow, its open tasks and its open stages are marked
 * "Cancelled", a history entry is written, and XML status messages are queued so the linked
 * contract, document, request or amendment can reflect the change. The workflow is loaded first,
 * and its Object value picks the contract ID and action name that every task, stage and workflow
 * message carries. Tasks and stages are then updated status by status, the workflow itself is
 * saved, and a single branch updates the linked item. That branch can roll the item's status back
 * through GetContractStatus or GetRequestStatus and records a user activity with UserID "Auto".
 * Any exception is logged and turns the result into false, but steps already done before it stay
 * done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Web;

namespace Cyvivik.eContracts365.WorkflowManager
{
    using Microsoft.WindowsAzure.Storage.Queue;
    using Cyvivik.eContracts365.StorageHandler;
    using Cyvivik.eContracts365.TableEntities;
    using Cyvivik.eContracts365.ErrorLogManager;
    using Cyvivik.eContracts365.RequestManager;

    public partial class WorkflowManager
    {
        /// <summary>
        /// After canceling the workflow the corresponding tasks and stages are cancelled
        /// Parameter for this method are tenant id and workflow id is required also Cancal by User
        /// Returns true when the operation completed, false when an error was logged
        /// </summary>
        public bool CancelWorkflow(string tenantID, string workflowID, string notes, string cancelby)
        {
            // Constructed outside the try block, so an exception from this constructor reaches the
            // caller instead of being logged and turned into false.
            ContractManager.ContractManager objConMgr = new ContractManager.ContractManager();
            try
            {
                // The stage loops further down call Merge on this handler directly, so it has to
                // exist before they run.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                WorkflowEntity objWorkflow = null;

                // When no workflow is found, every step below is skipped and the method still
                // returns true, so true does not prove that anything was cancelled.
                objWorkflow = GetWorkflowDetail(tenantID, workflowID);
                if (objWorkflow != null)
                {
                    // Both values are set once here and then written into every task, stage and
                    // workflow message. For an Object value other than the four handled below,
                    // both stay empty in those messages.
                    string strContractID = string.Empty, strAction = string.Empty;
                    // For example, Object "Contracts" with ObjectID "C1" gives ContractID "C1" and
                    // Action "ContractApproval" in each queued message.
                    if (objWorkflow.Object == "Contracts")
                    {
                        strContractID = objWorkflow.ObjectID;
                        strAction = "ContractApproval";
                    }
                    else if (objWorkflow.Object == "Documents")
                    {
                        DocumentManager.DocumentManager objDocMgr = new DocumentManager.DocumentManager();
                        // Here the first document ID of ObjectID is looked up. If the lookup
                        // returns null, ContractID stays empty in the queue messages.
                        DocumentEntity objDocument = objDocMgr.GetDocumentDetails(tenantID, FirstDocumentID(objWorkflow.ObjectID));
                        if (objDocument!=null)
                            strContractID = objDocument.ContractID;
                        strAction = "DocumentReview";
                    }
                    else if (objWorkflow.Object == "Requests")
                    {
                        // For requests, the request's own key goes into the ContractID field of
                        // the messages.
                        strContractID = objWorkflow.ObjectID;
                        strAction = "RequestApproval";
                    }
                    else if (objWorkflow.Object == "Amendments")
                    {
                        General.General objGeneral = new General.General();
                        // FirstOrDefault takes the first amendment returned for ObjectID. When
                        // none is returned, the result is null and ContractID stays empty.
                        AmendmentsEntity objAmendent = objGeneral.GetAmendmentDetails(tenantID, objWorkflow.ObjectID).FirstOrDefault();

                        if (objAmendent !=
                            null)
                            strContractID = objAmendent.ContractID;
                        strAction = "AmendmentApproval";
                    }
                    
                    // An empty or null cancelby falls back to the initiator. Otherwise the
                    // initiator is overwritten with the canceller, so the saved workflow names who
                    // cancelled it. From here on both values are equal, which the history title
                    // and the User tags rely on.
                    if (string.IsNullOrEmpty(cancelby))
                        cancelby = objWorkflow.Initiator;
                    else
                        objWorkflow.Initiator = cancelby;

                    // Only set in memory here and saved later by UpdateWorkflow. If a step in
                    // between throws, the stored workflow keeps its old status while the task and
                    // stage changes already made remain.
                    objWorkflow.Status = "Cancelled";

                    WorkflowHistoryEntity objWorkflowHistory = new WorkflowHistoryEntity();
                    objWorkflowHistory.WorkflowID = workflowID;
                    // With cancelby "Ann", the title reads "Workflow cancelled by Ann", and User
                    // holds the same value.
                    objWorkflowHistory.Title = "Workflow cancelled by " + objWorkflow.Initiator;
                    objWorkflowHistory.Description = notes;
                    objWorkflowHistory.User = objWorkflow.Initiator;
                    objWorkflowHistory.Type = "Activity";

                    // Written before any task or stage is touched, so the entry exists even if a
                    // later step fails.
                    AddWorkflowHistory(tenantID, objWorkflowHistory);

                    IEnumerable<WorkflowTaskEntity> tasksIEnumerable = null;

                    // Tasks are cancelled in three passes, one for each source status: "In
                    // Progress", "Change Requested" and "Stopped". Tasks in any other status keep
                    // it. The empty third argument is passed through as given.
                    tasksIEnumerable = GetWorkflowTasks(tenantID, workflowID, "", "In Progress");
                    string strMessage = string.Empty;
                    // Each task is saved first and then gets its own queue message. ItemStatus is
                    // read after the assignment, so it always says "Cancelled".
                    foreach (WorkflowTaskEntity objTask in tasksIEnumerable)
                    {
                        objTask.Status = "Cancelled";
                        UpdateWorkflowTask(tenantID, objTask);

                        // Workflow Task in Queue -- change workflow status in contract/document/request/amendments 
                        strMessage = string.Empty;
                        strMessage += "<Message>";
                        strMessage += "<TenantID>" + tenantID + "</TenantID>";
                        strMessage += "<ItemID>" + objTask.RowKey + "</ItemID>";
                        strMessage += "<ContractID>" + strContractID + "</ContractID>";
                        strMessage += "<Action>" + strAction + "</Action>";
                        strMessage += "<ItemStatus>" + objTask.Status + "</ItemStatus>";
                        strMessage += "<ItemCategory>WorkflowTask</ItemCategory>";
                        // Concatenating a bool uses its ToString, so the tag holds "True" with a
                        // capital T; the queue consumer has to accept that form.
                        strMessage += "<isUpdate>" + true + "</isUpdate>";
                        strMessage += "<Contract>ContractActivity</Contract>";
                        strMessage += "</Message>";
                        objQueueStorage.InsertMessage(strMessage);
                        strMessage = "";
                    }

                    // Same update and message shape as the pass above; only the status filter
                    // differs.
                    tasksIEnumerable = GetWorkflowTasks(tenantID, workflowID, "", "Change Requested");
                    foreach (WorkflowTaskEntity objTask in tasksIEnumerable)
                    {
                        objTask.Status = "Cancelled";
                        UpdateWorkflowTask(tenantID, objTask);

                        // Workflow Task in Queue -- change workflow status in contract/document/request/amendments 
                        strMessage = string.Empty;
                        strMessage += "<Message>";
                        strMessage += "<TenantID>" + tenantID + "</TenantID>";
                        strMessage += "<ItemID>" + objTask.RowKey + "</ItemID>";
                        strMessage += "<ContractID>" + strContractID + "</ContractID>";
                        strMessage += "<Action>" + strAction + "</Action>";
                        strMessage += "<ItemStatus>" + objTask.Status + "</ItemStatus>";
                        strMessage += "<ItemCategory>WorkflowTask</ItemCategory>";
                        strMessage += "<isUpdate>" + true + "</isUpdate>";
                        strMessage += "<Contract>ContractActivity</Contract>";
                        strMessage += "</Message>";
                        objQueueStorage.InsertMessage(strMessage);
                        strMessage = "";
                    }

                    // Third task pass, for tasks that were halted.
                    tasksIEnumerable = GetWorkflowTasks(tenantID, workflowID, "", "Stopped");
                    foreach (WorkflowTaskEntity objTask in tasksIEnumerable)
                    {
                        objTask.Status = "Cancelled";
                        UpdateWorkflowTask(tenantID, objTask);

                        // Workflow Task in Queue -- change workflow status in contract/document/request/amendments 
                        strMessage = string.Empty;
                        strMessage += "<Message>";
                        strMessage += "<TenantID>" + tenantID + "</TenantID>";
                        strMessage += "<ItemID>" + objTask.RowKey + "</ItemID>";
                        strMessage += "<ContractID>" + strContractID + "</ContractID>";
                        strMessage += "<Action>" + strAction + "</Action>";
                        strMessage += "<ItemStatus>" + objTask.Status + "</ItemStatus>";
                        strMessage += "<ItemCategory>WorkflowTask</ItemCategory>";
                        strMessage += "<isUpdate>" + true + "</isUpdate>";
                        strMessage += "<Contract>ContractActivity</Contract>";
                        strMessage += "</Message>";
                        objQueueStorage.InsertMessage(strMessage);
                        strMessage = "";
                    }

                    IEnumerable<WorkflowStageEntity> stagesIEnumerable = null;

                    // Only "In Progress" and "Stopped" stages are cancelled. Each is merged
                    // straight into the "WorkflowStages" table, with the third argument passed
                    // through as given, rather than through an update helper as the tasks are.
                    stagesIEnumerable = GetWorkflowStages(tenantID, workflowID, "In Progress");
                    foreach (WorkflowStageEntity objStage in stagesIEnumerable)
                    {
                        objStage.Status = "Cancelled";
                        objTableStorage.Merge("WorkflowStages", objStage, true);

                        // Workflow Stage in Queue -- change workflow status in contract/document/request/amendments 
                        strMessage = string.Empty;
                        strMessage += "<Message>";
                        strMessage += "<TenantID>" + tenantID + "</TenantID>";
                        strMessage += "<ItemID>" + objStage.RowKey + "</ItemID>";
                        strMessage += "<ContractID>" + strContractID + "</ContractID>";
                        strMessage += "<Action>" + strAction + "</Action>";
                        strMessage += "<ItemStatus>" + objStage.Status + "</ItemStatus>";
                        // ItemCategory "WorkflowStage" lets the consumer tell these messages apart
                        // from task messages, which share ContractID and Action.
                        strMessage += "<ItemCategory>WorkflowStage</ItemCategory>";
                        strMessage += "<isUpdate>" + true + "</isUpdate>";
                        strMessage += "<Contract>ContractActivity</Contract>";
                        strMessage += "</Message>";
                        objQueueStorage.InsertMessage(strMessage);
                        strMessage = "";
                    }

                    // Second stage pass, for stages that were halted.
                    stagesIEnumerable = GetWorkflowStages(tenantID, workflowID, "Stopped");
                    foreach (WorkflowStageEntity objStage in stagesIEnumerable)
                    {
                        objStage.Status = "Cancelled";
                        objTableStorage.Merge("WorkflowStages", objStage, true);

                        // Workflow Stage in Queue -- change workflow status in contract/document/request/amendments 
                        strMessage = string.Empty;
                        strMessage += "<Message>";
                        strMessage += "<TenantID>" + tenantID + "</TenantID>";
                        strMessage += "<ItemID>" + objStage.RowKey + "</ItemID>";
                        strMessage += "<ContractID>" + strContractID + "</ContractID>";
                        strMessage += "<Action>" + strAction + "</Action>";
                        strMessage += "<ItemStatus>" + objStage.Status + "</ItemStatus>";
                        strMessage += "<ItemCategory>WorkflowStage</ItemCategory>";
                        strMessage += "<isUpdate>" + true + "</isUpdate>";
                        strMessage += "<Contract>ContractActivity</Contract>";
                        strMessage += "</Message>";
                        objQueueStorage.InsertMessage(strMessage);
                        strMessage = "";
                    }

                    // Saves Status "Cancelled" together with any Initiator change made above. The
                    // workflow message below is queued only after this call returns.
                    UpdateWorkflow(tenantID, objWorkflow, "");

                    // Inserted workflow stauts for upadted in the specific area
                    strMessage = string.Empty;
                    strMessage += "<Message>";
                    strMessage += "<TenantID>" + tenantID + "</TenantID>";
                    // The workflow's own RowKey plus ItemCategory "Workflow" mark this as the
                    // message for the workflow itself.
                    strMessage += "<ItemID>" + objWorkflow.RowKey + "</ItemID>";
                    strMessage += "<ContractID>" + strContractID + "</ContractID>";
                    strMessage += "<Action>" + strAction + "</Action>";
                    strMessage += "<ItemStatus>" + objWorkflow.Status + "</ItemStatus>";
                    strMessage += "<ItemCategory>Workflow</ItemCategory>";
                    strMessage += "<isUpdate>" + true + "</isUpdate>";
                    strMessage += "<Contract>ContractActivity</Contract>";
                    strMessage += "</Message>";
                    objQueueStorage.InsertMessage(strMessage);
                    strMessage = "";

                    // Contract workflow canceling then update the workflow status
                    if (objWorkflow.WorkflowType == "Contract Approval")
                    {
                        // At most one of the following branches runs. Contract Approval, Document
                        // Review and Amendment Approval are chosen by WorkflowType, while the
                        // request branch tests Object == "Requests".
                        ContractsEntity objContract = null;
                        string _ProStatus = "";
                        objContract = GetContractDetails(tenantID, objWorkflow.ObjectID);

                        if (objContract != null)
                        {
                            // The status is saved before any change so the comparison further down
                            // can tell whether it moved. PreviousStatus is overwritten even when
                            // the status ends up the same.
                            _ProStatus = objContract.Status;
                            objContract.PreviousStatus = objContract.Status;
                            // Example: AutoUpdateStatus "Yes", IsFinalized "No" and Status
                            // "Awaiting Approval" recompute the status from ObjectStatus. If
                            // IsFinalized is "Yes", the status stays and no status messages are
                            // sent.
                            if (objWorkflow.AutoUpdateStatus == "Yes" && objContract.IsFinalized != "Yes" && objContract.Status == "Awaiting Approval")
                            {
                                objContract.Status = GetContractStatus(tenantID, objContract, objWorkflow.ObjectStatus);
                            }
                            // Set whether or not the status changed, and saved together with it in
                            // one update.
                            objContract.ApprovalWorkflow = "Cancelled";
                            objContract.Modified = DateTime.Now;
                            UpdateContract(tenantID, objContract.RowKey, objContract);

                                // Both messages are sent only when the status really changed. If
                                // GetContractStatus returns the same value, neither is queued.
                                if (objContract.Status != _ProStatus)
                                {
                                    // Push the message to create contract message in queue
                                    strMessage = "";
                                    strMessage += "<Message>";
                                    // The tenant here comes from the contract's PartitionKey, not
                                    // from the tenantID argument.
                                    strMessage += "<TenantID>" + objContract.PartitionKey + "</TenantID>";
                                    strMessage += "<ContractID>" + objContract.RowKey + "</ContractID>";
                                    strMessage += "<PrevStatus>" + _ProStatus + "</PrevStatus>";
                                    strMessage += "<CurStatus>" + objContract.Status + "</CurStatus>";
                                    strMessage += "<Contract>StatusUpdated</Contract>";
                                    strMessage += "</Message>";
                                    objConMgr.AddContractMessage(strMessage);
                                    strMessage = "";

                                    // Push the status change to the activity queue
                                    strMessage = string.Empty;
                                    strMessage += "<Message>";
                                    strMessage += "<TenantID>" + tenantID + "</TenantID>";
                                    // Free-text values go through SecurityElement.Escape, so
                                    // characters such as & or < become entity references and the
                                    // message stays well-formed XML.
                                    strMessage += "<ItemTitle>" + SecurityElement.Escape(objContract.ContractTitle) + "</ItemTitle>";
                                    strMessage += "<ItemID>" + objContract.RowKey + "</ItemID>";
                                    strMessage += "<ParentItemID></ParentItemID>";
                                    strMessage += "<ParentItemName></ParentItemName>";
                                    strMessage += "<ContractID>" + objContract.RowKey + "</ContractID>";
                                    strMessage += "<Action>ContractCreation</Action>";
                                    strMessage += "<User>" + SecurityElement.Escape(cancelby) + "</User>";
                                    strMessage += "<ItemStatus>" + objContract.Status + "</ItemStatus>";

                                    // Finalized contracts report under ContractStatus; all others
                                    // report under PipelineStatus.
                                    if (objContract.IsFinalized != "Yes")
                                        strMessage += "<ItemCategory>PipelineStatus</ItemCategory>";
                                    else
                                        strMessage += "<ItemCategory>ContractStatus</ItemCategory>";

                                    // DateTime.Now is converted with the current culture's default
                                    // format, in local time.
                                    strMessage += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                                    strMessage += "<isUpdate>" + false + "</isUpdate>";
                                    strMessage += "<Contract>ContractActivity</Contract>";
                                    strMessage += "</Message>";

                                    objQueueStorage.InsertMessage(strMessage);
                                    strMessage = "";
                                }

                            // Recorded whenever the contract was found, whether or not its status
                            // changed.
                            UserActivityEntity objUserActEntity = new UserActivityEntity();
                            objUserActEntity.ActionType = "Workflow";
                            objUserActEntity.Activity = "Contract approval cancelled : " + objContract.ContractTitle;
                            objUserActEntity.Object = "Contract";
                            objUserActEntity.ObjectID = objContract.RowKey;
                            objUserActEntity.ParentObject = "";
                            objUserActEntity.ParentObjectID = "";
                            objUserActEntity.UserID = "Auto";
                            General.UserActivityManager objUActMgr = new General.UserActivityManager();
                            objUActMgr.CreateUserActivity(tenantID, objUserActEntity);
                        }
                    }
                    else if (objWorkflow.WorkflowType == "Document Review")
                    {                        
                        // One activity object serves every document in the loop. Fields set in an
                        // earlier pass carry over, so ParentObject and ParentObjectID from the
                        // first contract-linked document stay on the activities of later
                        // documents.
                        UserActivityEntity objUserActEntity = new UserActivityEntity();
                        objUserActEntity.ActionType = "Workflow";
                        objUserActEntity.Object = "Document";
                        objUserActEntity.UserID = "Auto";

                        General.UserActivityManager objUActMgr = new General.UserActivityManager();

                        // _count lets only the first document with a non-empty ContractID update a
                        // contract. For "D1;D2" both linked to one contract, the contract is
                        // processed once, for D1.
                        int _count = 0;
                        ContractManager.ContractManager obj = new ContractManager.ContractManager();
                        ContractsEntity _ContEntity = null;
                        DocumentManager.DocumentManager objDocMgr = new DocumentManager.DocumentManager();
                        DocumentEntity objDocument = null;
                        // Stays true once any primary document has been seen. It only matters
                        // while _count is still 0, so a primary document found after the contract
                        // update has no effect on it.
                        bool _isPrimary = false;
                        // ObjectID is a semicolon-separated list. For example, "D1; ;D2;" gives D1
                        // and D2 after trimming, and the blank entries are skipped.
                        var arrDocIds = objWorkflow.ObjectID.Split(';');
                        foreach (string strDIds in arrDocIds)
                        {
                            if (!string.IsNullOrEmpty(strDIds.Trim()))
                            {
                                objDocument = null;
                                _ContEntity = null;


                                // Documents are looked up under the workflow's PartitionKey, while
                                // the updates below use tenantID.
                                objDocument = objDocMgr.GetDocumentDetails(objWorkflow.PartitionKey, strDIds.Trim());

                                if (objDocument != null)
                                {
                                    // The document returns to ObjectStatus only while it is still
                                    // "Awaiting Review" and auto update is on. Otherwise only
                                    // ReviewWorkflow changes.
                                    if (objDocument.DocumentStatus == "Awaiting Review" && objWorkflow.AutoUpdateStatus == "Yes")
                                    {
                                        objDocument.DocumentStatus = objWorkflow.ObjectStatus;
                                    }

                                    if (objDocument.IsPrimary == "Yes")
                                    {
                                        _isPrimary = true;
                                    }
                                    objDocument.ReviewWorkflow = "Cancelled";

                                    // for an amendment document update all the documents with the same document url
                                    if (objDocument.AmendmentID != null && objDocument.AmendmentID != "")
                                    {
                                        // Every document sharing this DocumentUrl receives the
                                        // status and the cancellation. If the query returns
                                        // nothing, no document is saved in this branch.
                                        IEnumerable<DocumentEntity> entityAmendDoc = null;
                                        entityAmendDoc = objDocMgr.GetAllDocumentsByDocumentUrl(tenantID, objDocument.DocumentUrl);
                                        if (entityAmendDoc.Count() > 0)
                                        {
                                            foreach (DocumentEntity objDoc in entityAmendDoc)
                                            {
                                                // Every copy takes its status from the loaded
                                                // document, so all of them end up with the same
                                                // value.
                                                objDoc.DocumentStatus = objDocument.DocumentStatus;
                                                objDoc.ReviewWorkflow = "Cancelled";
                                                UpdateDocument(tenantID, objDoc.RowKey, objDoc);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        UpdateDocument(tenantID, objDocument.RowKey, objDocument);
                                    }
                                    // For example, "Document Review cancelled : Lease.pdf".
                                    objUserActEntity.Activity = objWorkflow.WorkflowType + " cancelled : " + objDocument.DocumentName;
                                    objUserActEntity.ObjectID = objDocument.RowKey;

                                    if (!string.IsNullOrEmpty(objDocument.ContractID) && _count == 0)
                                    {
                                        _count++;
                                        // Uses the five-argument ContractManager lookup, unlike
                                        // the contract branch, which calls this class's own
                                        // GetContractDetails.
                                        _ContEntity = obj.GetContractDetails(objWorkflow.PartitionKey, "", objDocument.ContractID, "", "");
                                        bool isStatusUpdated = false;
                                        // A primary document forces the rollback even when auto
                                        // update is off. Example: AutoUpdateStatus "No", an
                                        // IsPrimary "Yes" document and a contract in "Awaiting
                                        // Review" that is not finalized give a recomputed status.
                                        if ((objWorkflow.AutoUpdateStatus == "Yes" || _isPrimary) && _ContEntity.IsFinalized != "Yes")
                                        {
                                            if (_ContEntity.Status == "Awaiting Review")
                                            {
                                                // PreviousStatus is set only when the status
                                                // actually changes here, unlike the contract branch,
                                                // where it is always set.
                                                _ContEntity.PreviousStatus = _ContEntity.Status;
                                                _ContEntity.Status = GetContractStatus(tenantID, _ContEntity, objWorkflow.ObjectStatus);
                                                isStatusUpdated = true;
                                            }
                                        }

                                        // The contract's ApprovalWorkflow field is what gets
                                        // marked cancelled here, even though this is a review
                                        // workflow.
                                        _ContEntity.ApprovalWorkflow = "Cancelled";
                                        _ContEntity.Modified = DateTime.Now;
                                        UpdateContract(tenantID, _ContEntity.RowKey, _ContEntity);

                                        // Only the activity-queue message is sent. No
                                        // AddContractMessage call happens in this branch.
                                        if (isStatusUpdated)
                                        {
                                            strMessage = string.Empty;
                                            strMessage += "<Message>";
                                            strMessage += "<TenantID>" + tenantID + "</TenantID>";
                                            strMessage += "<ItemTitle>" + SecurityElement.Escape(_ContEntity.ContractTitle) + "</ItemTitle>";
                                            strMessage += "<ItemID>" + _ContEntity.RowKey + "</ItemID>";
                                            strMessage += "<ParentItemID></ParentItemID>";
                                            strMessage += "<ParentItemName></ParentItemName>";
                                            strMessage += "<ContractID>" + _ContEntity.RowKey + "</ContractID>";
                                            strMessage += "<Action>ContractCreation</Action>";
                                            strMessage += "<User>" + SecurityElement.Escape(cancelby) + "</User>";
                                            strMessage += "<ItemStatus>" + _ContEntity.Status + "</ItemStatus>";

                                            if (_ContEntity.IsFinalized != "Yes")
                                                strMessage += "<ItemCategory>PipelineStatus</ItemCategory>";
                                            else
                                                strMessage += "<ItemCategory>ContractStatus</ItemCategory>";

                                            strMessage += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                                            strMessage += "<isUpdate>" + false + "</isUpdate>";
                                            strMessage += "<Contract>ContractActivity</Contract>";
                                            strMessage += "</Message>";

                                            objQueueStorage.InsertMessage(strMessage);
                                            strMessage = "";
                                        }

                                        objUserActEntity.ParentObject = "Contract";
                                        objUserActEntity.ParentObjectID = objDocument.ContractID;                                        
                                    }
                                    // One activity is recorded for each document that was found,
                                    // under the workflow's PartitionKey.
                                    objUActMgr.CreateUserActivity(objWorkflow.PartitionKey, objUserActEntity);
                                }
                            }
                        }
                    }
                    else if (objWorkflow.Object == "Requests")
                    {
                        RequestEntity objRequest = null;
                        objRequest = GetRequestDetails(tenantID, objWorkflow.ObjectID, "");

                        if (objRequest != null)
                        {
                            bool isStatusUpdated = false;
                            // Unlike contracts, requests have no finalization check: auto update
                            // plus "Awaiting Approval" is enough for the rollback.
                            if (objWorkflow.AutoUpdateStatus == "Yes" && objRequest.Status == "Awaiting Approval")
                            {
                                objRequest.Status = GetRequestStatus(tenantID, objRequest, objWorkflow.ObjectStatus);
                                isStatusUpdated = true;
                            }

                            objRequest.ApprovalWorkflow = "Cancelled";
                            objRequest.Modified = DateTime.Now;

                            // The request manager field is created on first use and then reused.
                            if (objReqMng == null)
                            {
                                objReqMng = new RequestManager();
                            }
                            objReqMng.UpdateRequest(tenantID, objWorkflow.ObjectID, objRequest);

                            if (isStatusUpdated)
                            {
                                // Push the status change to the activity queue
                                strMessage = string.Empty;
                                strMessage += "<Message>";
                                strMessage += "<TenantID>" + objWorkflow.PartitionKey + "</TenantID>";
                                // A space follows the escaped title inside the tag, so consumers
                                // receive the title with a trailing space unless they trim it.
                                strMessage += "<ItemTitle>" + SecurityElement.Escape(objRequest.RequestTitle) + " </ItemTitle>";
                                strMessage += "<ItemID>" + objRequest.RowKey + "</ItemID>";
                                strMessage += "<ParentItemID></ParentItemID>";
                                strMessage += "<ParentItemName></ParentItemName>";
                                // The request's own key fills ContractID, matching the task and
                                // stage messages above.
                                strMessage += "<ContractID>" + objRequest.RowKey + "</ContractID>";
                                strMessage += "<Action>ContractCreation</Action>";
                                strMessage += "<User>" + SecurityElement.Escape(cancelby) + "</User>";
                                strMessage += "<ItemStatus>" + objRequest.Status + "</ItemStatus>";
                                strMessage += "<ItemCategory>RequestStatus</ItemCategory>";
                                strMessage += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                                strMessage += "<isUpdate>" + false + "</isUpdate>";
                                strMessage += "<Contract>ContractActivity</Contract>";
                                strMessage += "</Message>";

                                objQueueStorage.InsertMessage(strMessage);
                                strMessage = "";
                            }

                            UserActivityEntity objUserActEntity = new UserActivityEntity();
                            objUserActEntity.ActionType = "Workflow";
                            objUserActEntity.Activity = objWorkflow.WorkflowType + " cancelled : " + objRequest.RequestTitle;
                            objUserActEntity.Object = "Request";
                            objUserActEntity.ObjectID = objRequest.RowKey;
                            objUserActEntity.ParentObject = "";
                            objUserActEntity.ParentObjectID = "";
                            objUserActEntity.UserID = "Auto";
                            General.UserActivityManager objUActMgr = new General.UserActivityManager();
                            objUActMgr.CreateUserActivity(tenantID, objUserActEntity);
                        }
                    }
                    else if (objWorkflow.WorkflowType == "Amendment Approval")
                    {
                        // For amendments, only ApprovalWorkflow changes. There is no status
                        // rollback and no extra queue message; the workflow message above already
                        // carried the amendment's ContractID.
                        General.General objGeneralMgr = new General.General();
                        AmendmentsEntity objAmendment = null;
                        objAmendment = objGeneralMgr.GetAmendmentDetails(tenantID, objWorkflow.ObjectID).FirstOrDefault();

                        if (objAmendment != null)
                        {
                            objAmendment.ApprovalWorkflow = "Cancelled";
                            objAmendment.Modified = System.DateTime.Now;
                            objGeneralMgr.UpdateAmendment(tenantID, objAmendment.RowKey, objAmendment);

                            UserActivityEntity objUserActEntity = new UserActivityEntity();
                            objUserActEntity.ActionType = "Workflow";
                            // The amendment's ContractTitle names it in the activity, and the
                            // parent is the contract it belongs to.
                            objUserActEntity.Activity = "Amendment Approval cancelled : " + objAmendment.ContractTitle;
                            objUserActEntity.Object = "Amendment";
                            objUserActEntity.ObjectID = objAmendment.RowKey;
                            objUserActEntity.ParentObject = "Contract";
                            objUserActEntity.ParentObjectID = objAmendment.ContractID;
                            objUserActEntity.UserID = "Auto";
                            General.UserActivityManager objUActMgr = new General.UserActivityManager();
                            objUActMgr.CreateUserActivity(tenantID, objUserActEntity);
                        }
                    }
                }

                // Also reached when no workflow was found, or when no branch matched the workflow.
                return true;
            }
            catch (Exception ex)
            {
                // The error logger is created on first use and kept for later calls.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // Logged with High priority and the arguments. If the failure happened after the
                // initiator fallback above, cancelby here already holds the initiator and not the
                // value passed in.
                objErrorLog.LogError(ex, "WorkflowManager : CancelWorkflow", tenantID, LogPriority.High.ToString(),
                    ModuleType.WebService.ToString(), LogType.Exception.ToString(), new string[] { workflowID, notes, cancelby });

                // Changes made before the exception, such as saved tasks and queued messages, are
                // not undone.
                return false;
            }
        }

    }
}
