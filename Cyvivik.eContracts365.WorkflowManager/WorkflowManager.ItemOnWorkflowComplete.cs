/*
 * Applies the result of a finished workflow to the item it ran on: a contract approval or renewal,
 * one or more documents, one or more amendments, or a request. It first reads the workflow
 * settings and the first "In Progress" stage to set existCompleted, which says whether rejected
 * tasks still let the item be marked Completed. The branch for the workflow type then counts
 * rejected tasks, sets the item's workflow field and, when AutoUpdateStatus is "Yes", its status,
 * and saves it. After the save it writes a user-activity row and, for a status change, an XML
 * message for the "contracts" queue. Writes happen one after another with no rollback, and any
 * exception is logged through the shared objErrorLog instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Web;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.WorkflowManager
{
    public partial class WorkflowManager
    {
        #region Private Methods
        /// <summary>
        /// Uses workflow.PartitionKey as the tenant key for every read and write, and as TenantID
        /// in the queue messages. workflow.ObjectID is a single contract or request key, or a
        /// semicolon-separated list of document or amendment keys, depending on the branch taken.
        /// The method returns nothing; the caller sees a normal return even if a step failed part
        /// way.
        /// </summary>
        private void UpdateItemOnWorkflowComplete(WorkflowEntity workflow)
        {
            // Everything below runs inside this try, so a failure at any step leaves the writes
            // already made in place and skips the remaining ones.
            try
            {
                // existCompleted starts false and becomes true only through the stage checks
                // below. The two allow flags record whether the serial or parallel "When a
                // Participant Rejects" end rule is absent from the settings.
                bool existCompleted = false; bool allowDecline = false; bool allowDeclineParallel = false;
                string workflowOrder = string.Empty;
                // This list is used only by the Contract Approval branch, which filters the tasks
                // locally. The other branches pass "Rejected" to GetWorkflowTasks instead.
                List<string> RejectedStatus = new List<string> { "Cancelled", "Rejected", "Stopped" };
                // Settings are keyed by the tenant alone, so every workflow of one tenant gets the
                // same end rules.
                WorkflowSettingsEntity settingsEntity = GetWorkflowSettings(workflow.PartitionKey);
                // The check is a substring test on WorkflowEnd. If WorkflowEnd is "Parallel-When a
                // Participant Rejects", allowDecline becomes true and allowDeclineParallel stays
                // false. With no settings row, both flags become true.
                if (settingsEntity == null || !(settingsEntity.WorkflowEnd.Contains("Serial-When a Participant Rejects")))
                {
                    allowDecline = true;
                }
                if (settingsEntity == null || !(settingsEntity.WorkflowEnd.Contains("Parallel-When a Participant Rejects")))
                {
                    allowDeclineParallel = true;
                }
                // Loads all stages of this workflow, with the workflow RowKey as the second
                // argument and an empty third argument.
                IEnumerable<WorkflowStageEntity> workflowStages = GetWorkflowStages(workflow.PartitionKey, workflow.RowKey, "");
                if (workflowStages != null && workflowStages.Count() > 0)
                {
                    // Only the first stage whose Status is exactly "In Progress" supplies the
                    // order; the break stops the search there. If no stage is in progress,
                    // workflowOrder stays empty.
                    foreach(WorkflowStageEntity stage in workflowStages)
                    {
                        if(stage.Status == "In Progress")
                        {
                            workflowOrder = stage.Order;
                            break;
                        }
                    }
                    // An empty order leaves existCompleted false. The later branches then handle
                    // the empty order themselves by marking the workflow field Completed even when
                    // tasks were rejected.
                    if(!string.IsNullOrEmpty(workflowOrder))
                    {
                        // The comparison ignores case, so "Serial" and "SERIAL" both match. Any
                        // order other than serial or parallel leaves existCompleted false. For
                        // bool operands the single & gives the same result as &&. Example: order
                        // "Serial" with the serial reject rule configured gives allowDecline
                        // false, so existCompleted stays false.
                        if(workflowOrder.ToLower() == "serial" & allowDecline)
                        {
                            existCompleted = true;
                        }
                        if (workflowOrder.ToLower() == "parallel" & allowDeclineParallel)
                        {
                            existCompleted = true;
                        }
                    }
                }
                // The four type checks are tried before the Object check, so a workflow on
                // "Requests" reaches its branch only when its type is none of these four. If
                // nothing matches, the method writes nothing at all.
                if (workflow.WorkflowType == "Contract Approval")
                {
                    ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
                    ContractsEntity contractsEntityCA = null;
                    // Here ObjectID is the contract key. The contract found is changed in memory
                    // and saved once, further down.
                    contractsEntityCA = objContractManager.GetContractDetails(workflow.PartitionKey, "", workflow.ObjectID, "", "");
                    IEnumerable<WorkflowTaskEntity> resultSet = GetWorkflowTasks(workflow.PartitionKey, workflow.RowKey, "", "");
                    // Where is deferred, so every Count() below runs the filter again over the
                    // task set. A task counts as rejected when its Status is Cancelled, Rejected
                    // or Stopped.
                    resultSet = resultSet.Where(x => RejectedStatus.Contains(x.Status));
                    // With no rejected tasks, ApprovalWorkflow becomes Completed. With rejected
                    // tasks, it becomes Completed only if existCompleted is true or no stage was
                    // in progress. Otherwise it keeps its stored value. Example: one Rejected task
                    // while the in-progress stage is "Parallel" and the parallel reject rule is
                    // set, so ApprovalWorkflow is left unchanged.
                    if (resultSet.Count() == 0)
                    {
                        contractsEntityCA.ApprovalWorkflow = "Completed";
                    }
                    else
                    {
                        if (existCompleted)
                        {
                            contractsEntityCA.ApprovalWorkflow = "Completed";
                        }
                        else if (string.IsNullOrEmpty(workflowOrder))
                        {
                            contractsEntityCA.ApprovalWorkflow = "Completed";
                        }
                    }
                    // Set only where Status really changes, and it alone decides whether the
                    // activity message is queued. The contract itself is saved in either case.
                    bool updateContract = false;
                    // Status is changed only when auto update is on and the contract is not
                    // finalized. PreviousStatus records the old status whenever Status is
                    // changed.
                    if (workflow.AutoUpdateStatus == "Yes" && contractsEntityCA.IsFinalized != "Yes")
                    {
                        // Contracts in any status other than "Awaiting Approval" keep their
                        // status, even when the workflow finished cleanly.
                        if (contractsEntityCA.Status == "Awaiting Approval")
                        {
                            if (resultSet.Count() == 0)
                            {
                                // The alert is built before Status is overwritten, so its Undo
                                // link carries the old status, here "Awaiting Approval", for the
                                // page to restore.
                                contractsEntityCA.StatusChangedAlert = "The status of this contract was automatically updated to 'Approved'. [<span class='right-float'><a href='javascript:void(0)' onclick='UndoStatus(\"" + contractsEntityCA.Status + "\")'>Undo</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='ManageStatus()'>Manage Status</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='CloseStatusChangedAlert()'>Close</a></span>]";
                                contractsEntityCA.PreviousStatus = contractsEntityCA.Status;
                                contractsEntityCA.Status = "Approved";
                                updateContract = true;
                            }
                            else
                            {
                                // With rejected tasks the status changes only when existCompleted
                                // is true. If only the empty-order rule applied above,
                                // ApprovalWorkflow is Completed but Status stays "Awaiting
                                // Approval".
                                if (existCompleted)
                                {
                                    contractsEntityCA.PreviousStatus = contractsEntityCA.Status;
                                    // The new status comes from GetContractStatus, which receives
                                    // the workflow's ObjectStatus. No alert is written on this
                                    // path.
                                    contractsEntityCA.Status = GetContractStatus(workflow.PartitionKey, contractsEntityCA, workflow.ObjectStatus);
                                    contractsEntityCA.ApprovalWorkflow = "Completed";
                                    updateContract = true;
                                }
                            }
                        }
                    }
                    // The contract is saved with a fresh UTC Modified stamp whether or not
                    // anything above changed it.
                    contractsEntityCA.Modified = DateTime.UtcNow;
                    objContractManager.UpdateContract(workflow.PartitionKey, workflow.ObjectID, contractsEntityCA, true);

                    // The activity row is written for every completed contract approval, with
                    // "Auto" as the user and no parent object.
                    UserActivityEntity userActivity = new UserActivityEntity();
                    userActivity.ActionType = "Workflow";
                    userActivity.Activity = "Contract approval completed : " + contractsEntityCA.ContractTitle;
                    userActivity.Object = "Contract";
                    userActivity.ObjectID = contractsEntityCA.RowKey;
                    userActivity.ParentObject = "";
                    userActivity.ParentObjectID = "";
                    userActivity.UserID = "Auto";
                    General.UserActivityManager objUserActivity = new General.UserActivityManager();
                    objUserActivity.CreateUserActivity(workflow.PartitionKey, userActivity);
                    // The queue message is sent only after the contract save above has returned,
                    // so any failure in that save stops the message.
                    if (updateContract)
                    {
                    string contractActivityObject = string.Empty;
                    // The XML is built by string concatenation. Only the title and status go
                    // through SecurityElement.Escape, which replaces the XML special characters &,
                    // <, >, " and '. The tenant key and RowKey are inserted as they are.
                    contractActivityObject += "<Message>";
                    contractActivityObject += "<TenantID>" + workflow.PartitionKey + "</TenantID>";
                    contractActivityObject += "<ItemTitle>" + SecurityElement.Escape(contractsEntityCA.ContractTitle) + "</ItemTitle>";
                    contractActivityObject += "<ItemID>" + contractsEntityCA.RowKey + "</ItemID>";
                    contractActivityObject += "<ParentItemID></ParentItemID>";
                    contractActivityObject += "<ParentItemName></ParentItemName>";
                    contractActivityObject += "<ContractID>" + contractsEntityCA.RowKey + "</ContractID>";
                    // The message is marked as a ContractCreation action with isUpdate "False".
                    // ItemID and ContractID both carry the contract RowKey.
                    contractActivityObject += "<Action>ContractCreation</Action>";
                    contractActivityObject += "<User>Auto</User>";
                    contractActivityObject += "<ItemStatus>" + SecurityElement.Escape(contractsEntityCA.Status) + "</ItemStatus>";
                    // ItemCategory follows the contract's IsFinalized value as it is held in
                    // memory at this point.
                    if (contractsEntityCA.IsFinalized != "Yes") contractActivityObject += "<ItemCategory>PipelineStatus</ItemCategory>"; else
                        contractActivityObject += "<ItemCategory>ContractStatus</ItemCategory>";
                    // DateTime.Now is local time, formatted by the current culture when
                    // concatenated, unlike the UTC Modified stamp saved above.
                    contractActivityObject += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                    contractActivityObject += "<isUpdate>" + false.ToString() + "</isUpdate>";
                    contractActivityObject += "<Contract>ContractActivity</Contract>";
                    contractActivityObject += "</Message>";
                    // A new handler for the "contracts" queue is created for each message.
                    QueueStorageHandler contractsQueueStorageHandler = new QueueStorageHandler("contracts");
                    contractsQueueStorageHandler.InsertMessage(contractActivityObject);
                    contractActivityObject = "";
                    }
                }
                else if (workflow.WorkflowType == "Renewal Approval")
                {
                    ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
                    ContractsEntity contractsEntityCA = null;
                    contractsEntityCA = objContractManager.GetContractDetails(workflow.PartitionKey, "", workflow.ObjectID, "", "");
                    // Captured before any change in this branch, so the queue message's PrevStatus
                    // reports the status as it was when the workflow finished.
                    string previousContractStatus = contractsEntityCA.Status; 
                    // Any task returned for the "Rejected" filter blocks the renewal dates, the
                    // status change and the history row below. RenewWorkflow and the queue message
                    // are written anyway.
                    IEnumerable<WorkflowTaskEntity> resultSet = GetWorkflowTasks(workflow.PartitionKey, workflow.RowKey, "", "Rejected");
                    // A renewal changes Status only when no task was rejected and the contract is
                    // not finalized. RenewWorkflow and the queue message are written regardless
                    // of rejections; the renewal dates and the history row only without them.
                    if (resultSet.Count() == 0 && contractsEntityCA.IsFinalized != "Yes")
                    {
                        // The old status goes into the Undo link before Status becomes "Renewed",
                        // in the same way as the approval alert.
                        contractsEntityCA.StatusChangedAlert = "The status of this contract was automatically updated to 'Renewed'. [<span class='right-float'><a href='javascript:void(0)' onclick='UndoStatus(\"" + contractsEntityCA.Status + "\")'>Undo</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='ManageStatus()'>Manage Status</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='CloseStatusChangedAlert()'>Close</a></span>]";
                        contractsEntityCA.PreviousStatus = contractsEntityCA.Status;
                        contractsEntityCA.RenewWorkflow = "Renewed";
                        contractsEntityCA.RenewWorkflow = "Renewed";
                        contractsEntityCA.Status = "Renewed";
                    }
                    contractsEntityCA.RenewWorkflow = "Renewed";
                    ContractRenewalEntity contractRenewalEntity = null;
                    // The renewal settings supply the new end and next-renewal dates. If the
                    // settings entity is null, or EndDate has no value on the next line, an
                    // exception is thrown and logged by the outer catch, and the contract is not
                    // saved.
                    contractRenewalEntity = objContractManager.GetRenewalSettingDetails(workflow.PartitionKey, workflow.ObjectID);
                    string RenewedFor;
                    // RenewedFor defaults to today through the renewal EndDate. If the contract
                    // already has a RenewalDate, the range becomes that date through
                    // NextRenewalDate instead.
                    RenewedFor = DateTime.Now.Date.ToShortDateString() + "-" + contractRenewalEntity.EndDate.Value.Date.ToShortDateString();
                    if(contractsEntityCA.RenewalDate.HasValue)
                    {
                        // This reads the contract's RenewalDate before the line below replaces it
                        // with NextRenewalDate, so the range starts at the renewal date that is
                        // now being used up.
                        RenewedFor = contractsEntityCA.RenewalDate.Value.Date.ToShortDateString() + "-" + contractRenewalEntity.NextRenewalDate.Value.Date.ToShortDateString();
                    }
                    // Without rejections the renewal moves the contract forward: the last-renewed
                    // stamp, the next renewal date, the flags and the term end date.
                    if (resultSet.Count() == 0)
                    {
                        contractsEntityCA.LastRenewedDate = DateTime.UtcNow;
                        contractsEntityCA.RenewalDate = contractRenewalEntity.NextRenewalDate;
                        contractsEntityCA.IsRenewed = "Yes";
                        contractsEntityCA.Renewable = "Yes";
                        // Counts down remaining renewals but never below zero. Example: 3 becomes
                        // 2, and 0 stays 0.
                        if(contractsEntityCA.RenewalRemaining >0) contractsEntityCA.RenewalRemaining = contractsEntityCA.RenewalRemaining -1;
                        contractsEntityCA.TermEndDate = contractRenewalEntity.EndDate;
                    }
                    // Saved whether or not a rejection blocked the changes, so RenewWorkflow
                    // "Renewed" and the Modified stamp are always stored.
                    contractsEntityCA.Modified = DateTime.UtcNow;
                    objContractManager.UpdateContract(workflow.PartitionKey, workflow.ObjectID, contractsEntityCA, true);

                    if (resultSet.Count() == 0)
                    {
                        // The history row copies its contract key, renewal type and user fields
                        // from the renewal settings. ApprovedBy and Notified are left empty.
                        RenewalHistoryEntity objRenewalHistoryEntity = new RenewalHistoryEntity();
                        objRenewalHistoryEntity.ContractID = contractRenewalEntity.ContractID;
                        objRenewalHistoryEntity.RenewalType = contractRenewalEntity.RenewalType;
                        objRenewalHistoryEntity.RenewedFor = RenewedFor;
                        objRenewalHistoryEntity.RenewedBy = contractRenewalEntity.ModifiedBy;
                        objRenewalHistoryEntity.ApprovedBy =  "";
                        objRenewalHistoryEntity.Status = "Renewed";
                        objRenewalHistoryEntity.Notified = "";
                        objRenewalHistoryEntity.CreatedBy = contractRenewalEntity.ModifiedBy;
                        objRenewalHistoryEntity.ModifiedBy = contractRenewalEntity.ModifiedBy;
                        objContractManager.UpdateorInsertRenewalHistory(workflow.PartitionKey, objRenewalHistoryEntity);
                    }

                    // Queued whether or not a task was rejected. CurStatus is the fixed text
                    // "Renewed", and the ContractID is taken from the workflow's ObjectID.
                    QueueStorageHandler contractQueueStorageHandler = new QueueStorageHandler("contracts");
                    string contractRenewalObject = "";
                    contractRenewalObject += "<Message>";
                    contractRenewalObject += "<TenantID>" + workflow.PartitionKey + "</TenantID>";
                    contractRenewalObject += "<ContractID>" + workflow.ObjectID + "</ContractID>";
                    contractRenewalObject += "<PrevStatus>" + SecurityElement.Escape(previousContractStatus) + "</PrevStatus>";
                    contractRenewalObject += "<CurStatus>Renewed</CurStatus>";
                    contractRenewalObject += "<Contract>StatusUpdated</Contract>";
                    contractRenewalObject += "</Message>";
                    contractQueueStorageHandler.InsertMessage(contractRenewalObject);
                    contractRenewalObject = "";

                    // Written for every completed renewal workflow, rejected or not, after the
                    // queue message.
                    UserActivityEntity userActivity = new UserActivityEntity();
                    userActivity.ActionType = "Workflow";
                    userActivity.Activity = "Renewal approval completed : " + contractsEntityCA.ContractTitle;
                    userActivity.Object = "Contract";
                    userActivity.ObjectID = contractsEntityCA.RowKey;
                    userActivity.ParentObject = "";
                    userActivity.ParentObjectID = "";
                    userActivity.UserID = "Auto";
                    General.UserActivityManager objUserActivity = new General.UserActivityManager();
                    objUserActivity.CreateUserActivity(workflow.PartitionKey, userActivity);
                }
                else if (workflow.WorkflowType == "Document Review")
                {
                    // One activity object is reused for every document in the list. Activity and
                    // ObjectID are overwritten on each pass, while ParentObject, once set, stays
                    // set on later passes.
                    UserActivityEntity userActivity = new UserActivityEntity();
                    userActivity.ActionType = "Workflow";
                    userActivity.Object = "Document";
                    userActivity.UserID = "Auto";
                    General.UserActivityManager objUserActivity = new General.UserActivityManager();
                    // Makes the contract handling below run for at most one document: the first
                    // one that has a ContractID.
                    int countActivity = 0;
                    ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
                    ContractsEntity contractsEntityDR = null;
                    DocumentManager.DocumentManager objDocumentManager = new DocumentManager.DocumentManager();
                    DocumentEntity documentEntity = null;
                    // Becomes "Yes" once a primary document has been processed and never resets.
                    // Only documents handled before the contract step can turn it on.
                    string isPrimaryDocCompleted = "";
                    // ObjectID holds document keys separated by semicolons. Blank or
                    // whitespace-only entries are skipped, so "a; ;b;" processes "a" and "b". Keys
                    // are trimmed before lookup.
                    foreach (string eachDocumentID in workflow.ObjectID.Split(';'))
                    {
                        if (!string.IsNullOrEmpty(eachDocumentID.Trim()))
                        {
                            documentEntity = null;
                            contractsEntityDR = null;
                            // A document key with no stored row gives a documentEntity that the
                            // code uses without a null check. The outer catch would then log the
                            // error and stop the remaining documents.
                            documentEntity = objDocumentManager.GetDocumentDetails(workflow.PartitionKey, eachDocumentID.Trim());
                            if (documentEntity.IsPrimary == "Yes") isPrimaryDocCompleted = "Yes";
                            // The same task query is run again for each document, so every
                            // document in the list sees the same rejection count.
                            IEnumerable<WorkflowTaskEntity> resultSet = GetWorkflowTasks(workflow.PartitionKey, workflow.RowKey, "", "Rejected");
                            // Same rule as for contract approval: Completed with no rejections, or
                            // with rejections when existCompleted is true or no stage was in
                            // progress.
                            if (resultSet.Count() == 0)
                            {
                                documentEntity.ReviewWorkflow = "Completed";
                            }
                            else
                            {
                                if (existCompleted)
                                {
                                    documentEntity.ReviewWorkflow = "Completed";
                                }
                                else if (string.IsNullOrEmpty(workflowOrder))
                                {
                                    documentEntity.ReviewWorkflow = "Completed";
                                }
                            }
                            string previousDocumentStatus = string.Empty; bool isDocumentUpdated = false;
                            // Document status changes only from "Awaiting Review", and only when
                            // AutoUpdateStatus is "Yes".
                            if(documentEntity.DocumentStatus == "Awaiting Review" && workflow.AutoUpdateStatus == "Yes")
                            {
                                previousDocumentStatus = documentEntity.DocumentStatus;
                                if (resultSet.Count() == 0)
                                {
                                    documentEntity.DocumentStatus = "Reviewed";
                                    isDocumentUpdated = true;
                                }
                                else
                                {
                                    // Taking the workflow's ObjectStatus does not set
                                    // isDocumentUpdated, so no status message is sent for this
                                    // path.
                                    if (existCompleted)
                                    {
                                        documentEntity.DocumentStatus = workflow.ObjectStatus;
                                    }
                                }
                            }
                            // A document with an AmendmentID is not saved directly. Every document
                            // sharing its DocumentUrl gets its status and ReviewWorkflow copied
                            // and is saved instead. If that query returns no rows, nothing is
                            // saved for this document.
                            if (!string.IsNullOrEmpty(documentEntity.AmendmentID))
                            {
                                IEnumerable<DocumentEntity> linkedDocuments = objDocumentManager.GetAllDocumentsByDocumentUrl(workflow.PartitionKey, documentEntity.DocumentUrl);
                                if (linkedDocuments.Count() > 0)
                                {
                                    foreach (DocumentEntity linkedDocument in linkedDocuments)
                                    {
                                        linkedDocument.DocumentStatus = documentEntity.DocumentStatus;
                                        linkedDocument.ReviewWorkflow = documentEntity.ReviewWorkflow;
                                        objDocumentManager.UpdateDocument(workflow.PartitionKey, linkedDocument.RowKey, linkedDocument);
                                    }
                                }
                            }
                            else
                            {
                                // A document without an AmendmentID is saved as changed above.
                                objDocumentManager.UpdateDocument(workflow.PartitionKey, documentEntity.RowKey, documentEntity);
                            }
                            if (isDocumentUpdated)
                            {
                                // isDocumentUpdated is set only when the status went from
                                // "Awaiting Review" to "Reviewed", so this comparison is always
                                // true when it is reached.
                                if (previousDocumentStatus != documentEntity.DocumentStatus)
                                {
                                    ContractManager.ContractManager objContractMessageManager = new ContractManager.ContractManager();
                                    string contractDocumentObject = "";
                                    contractDocumentObject += "<Message>";
                                    contractDocumentObject += "<TenantID>" + workflow.PartitionKey + "</TenantID>";
                                    contractDocumentObject += "<DocumentURL>" + SecurityElement.Escape(documentEntity.DocumentUrl) + "</DocumentURL>";
                                    contractDocumentObject += "<DocumentID>" + documentEntity.RowKey + "</DocumentID>";
                                    contractDocumentObject += "<ContractID>" + documentEntity.ContractID + "</ContractID>";
                                    contractDocumentObject += "<PrevStatus>" + SecurityElement.Escape(previousDocumentStatus) + "</PrevStatus>";
                                    contractDocumentObject += "<CurStatus>" + SecurityElement.Escape(documentEntity.DocumentStatus) + "</CurStatus>";
                                    contractDocumentObject += "<Contract>DocumentStatusUpdated</Contract>";
                                    contractDocumentObject += "</Message>";
                                    // Unlike the contract messages, this one is handed to
                                    // ContractManager.AddContractMessage rather than put on a
                                    // queue here. URL and statuses are escaped; keys are not.
                                    objContractMessageManager.AddContractMessage(contractDocumentObject);
                                }
                            }

                            //updating core metadata in office

                            AccountManager.AccountManager objAccountManager = new AccountManager.AccountManager();
                            // The user is looked up by the document's ModifiedBy value. If no user
                            // is found, or the user has no refresh token, an empty token is passed
                            // to the oAuthManager.
                            UsersEntity usersEntity = objAccountManager.GetUserDetails(workflow.PartitionKey, "", "", documentEntity.ModifiedBy);
                            string refreshToken = ""; if (usersEntity != null) { if (!string.IsNullOrEmpty(usersEntity.RefreshToken)) refreshToken = usersEntity.RefreshToken; }
                            oAuthManager.oAuthManager objOAuthManager = new oAuthManager.oAuthManager(refreshToken);
                            // The returned refId decides whether the second metadata call runs. An
                            // empty refId skips it.
                            string refId = objOAuthManager.UpdateDocumentCoreMetadataInO365(workflow.PartitionKey, documentEntity.ContractID, documentEntity.DocumentUrl, "", "", documentEntity, documentEntity.ModifiedBy);
                            // The empty catch discards any failure of UpdateDocumentMeta, so it
                            // never stops the loop or reaches the error log.
                            try { if (!string.IsNullOrEmpty(refId) && documentEntity != null) objOAuthManager.UpdateDocumentMeta(workflow.PartitionKey, refId, documentEntity); } catch { }

                            // The activity text uses the workflow type, so it reads "Document
                            // Review completed : " followed by the document name.
                            userActivity.Activity = workflow.WorkflowType + " completed : " + documentEntity.DocumentName;
                            userActivity.ObjectID = documentEntity.RowKey;
                            // countActivity goes up even when AutoUpdateStatus is not "Yes". A
                            // later document with a ContractID therefore never triggers the
                            // contract step.
                            if (!string.IsNullOrEmpty(documentEntity.ContractID) && countActivity == 0)
                            {
                                countActivity++;
                                if (workflow.AutoUpdateStatus == "Yes")
                                {
                                    contractsEntityDR = objContractManager.GetContractDetails(workflow.PartitionKey, "", documentEntity.ContractID, "", "");
                                    // The contract is updated only if it is not finalized and a
                                    // primary document has already been seen. If the first
                                    // document with a ContractID comes before the primary one, the
                                    // contract is left untouched.
                                    if (contractsEntityDR.IsFinalized != "Yes" && isPrimaryDocCompleted == "Yes")
                                    {
                                        bool updateContractStatus = false;
                                        IEnumerable<WorkflowTaskEntity> resultSetDR = GetWorkflowTasks(workflow.PartitionKey, workflow.RowKey, "", "Rejected");
                                        // The contract's status changes only from "Awaiting
                                        // Review". The decision uses the document loop's
                                        // resultSet, which was built from the same query.
                                        if (contractsEntityDR.Status == "Awaiting Review")
                                        {
                                            if (resultSet.Count() == 0)
                                            {
                                                contractsEntityDR.StatusChangedAlert = "The status of this contract was automatically updated to 'Reviewed'. [<span class='right-float'><a href='javascript:void(0)' onclick='UndoStatus(\"" + contractsEntityDR.Status + "\")'>Undo</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='ManageStatus()'>Manage Status</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='CloseStatusChangedAlert()'>Close</a></span>]";
                                                contractsEntityDR.PreviousStatus = contractsEntityDR.Status;
                                                contractsEntityDR.Status = "Reviewed";
                                                updateContractStatus = true;
                                            }
                                            else
                                            {
                                                if (existCompleted)
                                                {
                                                    // On this path the status comes from
                                                    // GetContractStatus with ParObjectStatus, not
                                                    // ObjectStatus. PreviousStatus and the alert are not
                                                    // set here.
                                                    contractsEntityDR.Status = GetContractStatus(workflow.PartitionKey, contractsEntityDR, workflow.ParObjectStatus);
                                                    updateContractStatus = true;
                                                }
                                            }
                                        }
                                        // The save runs whether or not the status changed, and
                                        // stamps the workflow Initiator as ModifiedBy.
                                        contractsEntityDR.Modified = DateTime.UtcNow;
                                        contractsEntityDR.ModifiedBy = workflow.Initiator;
                                        objContractManager.UpdateContract(workflow.PartitionKey, documentEntity.ContractID, contractsEntityDR, true);
                                        // The activity message has the same layout as the contract
                                        // approval message, with the contract's title, key and new
                                        // status.
                                        if (updateContractStatus)
                                        {
                                            string contractActivityObject = string.Empty;
                                            contractActivityObject += "<Message>";
                                            contractActivityObject += "<TenantID>" + workflow.PartitionKey + "</TenantID>";
                                            contractActivityObject += "<ItemTitle>" + SecurityElement.Escape(contractsEntityDR.ContractTitle) + "</ItemTitle>";
                                            contractActivityObject += "<ItemID>" + contractsEntityDR.RowKey + "</ItemID>";
                                            contractActivityObject += "<ParentItemID></ParentItemID>";
                                            contractActivityObject += "<ParentItemName></ParentItemName>";
                                            contractActivityObject += "<ContractID>" + contractsEntityDR.RowKey + "</ContractID>";
                                            contractActivityObject += "<Action>ContractCreation</Action>";
                                            contractActivityObject += "<User>Auto</User>";
                                            contractActivityObject += "<ItemStatus>" + SecurityElement.Escape(contractsEntityDR.Status) + "</ItemStatus>";
                                            if (contractsEntityDR.IsFinalized != "Yes") contractActivityObject += "<ItemCategory>PipelineStatus</ItemCategory>"; else
                                                contractActivityObject += "<ItemCategory>ContractStatus</ItemCategory>";
                                            contractActivityObject += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                                            contractActivityObject += "<isUpdate>" + false.ToString() + "</isUpdate>";
                                            contractActivityObject += "<Contract>ContractActivity</Contract>";
                                            contractActivityObject += "</Message>";
                                            QueueStorageHandler contractsQueueStorageHandler = new QueueStorageHandler("contracts");
                                            contractsQueueStorageHandler.InsertMessage(contractActivityObject);
                                        }
                                    }
                                    // The parent link is set only for the document that triggered
                                    // the contract step. It stays on the shared activity object
                                    // for the documents after it.
                                    userActivity.ParentObject = "Contract";
                                    userActivity.ParentObjectID = documentEntity.ContractID;
                                }
                            }
                            // One activity row is written per processed document.
                            objUserActivity.CreateUserActivity(workflow.PartitionKey, userActivity);
                        }
                    }
                }
                else if (workflow.WorkflowType == "Amendment Approval")
                {
                    UserActivityEntity userActivity = new UserActivityEntity();
                    userActivity.ActionType = "Workflow";
                    userActivity.Object = "Amendment";
                    userActivity.UserID = "Auto";
                    General.UserActivityManager objUserActivity = new General.UserActivityManager();
                    int countActivity = 0;
                    ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
                    ContractsEntity contractsEntityDR = null;
                    General.General objGeneral = new General.General();
                    AmendmentsEntity amendmentsEntity = null;
                    // Amendment keys are split and trimmed the same way as document keys. Blank
                    // entries are skipped.
                    foreach (string eachAmendmentID in workflow.ObjectID.Split(';'))
                    {
                        if (!string.IsNullOrEmpty(eachAmendmentID.Trim()))
                        {
                            amendmentsEntity = null;
                            contractsEntityDR = null;
                            // When nothing matches, FirstOrDefault yields null and the next
                            // property access throws. The outer catch logs it, and later keys in
                            // the list are not processed.
                            amendmentsEntity = objGeneral.GetAmendmentDetails(workflow.PartitionKey, eachAmendmentID.Trim()).FirstOrDefault();

                            // Run again for each amendment, with the same "Rejected" filter used
                            // for documents.
                            IEnumerable<WorkflowTaskEntity> resultSet = GetWorkflowTasks(workflow.PartitionKey, workflow.RowKey, "", "Rejected");
                            if (resultSet.Count() == 0)
                            {
                                amendmentsEntity.ApprovalWorkflow = "Completed";
                            }
                            else
                            {
                                if (existCompleted)
                                {
                                    amendmentsEntity.ApprovalWorkflow = "Completed";
                                }
                                else if (string.IsNullOrEmpty(workflowOrder))
                                {
                                    amendmentsEntity.ApprovalWorkflow = "Completed";
                                }
                            }

                            string previousAmendmentStatus = string.Empty;
                            // Unlike documents, an amendment's status changes whatever its current
                            // value is, as long as AutoUpdateStatus is "Yes". Without rejections
                            // it becomes "Approved". With rejections and existCompleted, it takes
                            // the workflow's ObjectStatus.
                            if (workflow.AutoUpdateStatus == "Yes")
                            {
                                previousAmendmentStatus = amendmentsEntity.Status;
                                if (resultSet.Count() == 0)
                                {
                                    amendmentsEntity.Status = "Approved";
                                }
                                else
                                {
                                    if (existCompleted)
                                    {
                                        amendmentsEntity.Status = workflow.ObjectStatus;
                                    }
                                }
                            }
                            // The amendment is always saved, whether or not its fields changed.
                            objGeneral.UpdateAmendment(workflow.PartitionKey, amendmentsEntity.RowKey, amendmentsEntity);

                            userActivity.Activity = workflow.WorkflowType + " completed : " + amendmentsEntity.AmendmentTitle;
                            // As with documents, only the first amendment that has a ContractID
                            // can update the contract. The counter rises even without auto update.
                            userActivity.ObjectID = amendmentsEntity.RowKey; if (!string.IsNullOrEmpty(amendmentsEntity.ContractID) && countActivity == 0)
                            {
                                countActivity++;
                                if (workflow.AutoUpdateStatus == "Yes")
                                {
                                    contractsEntityDR = objContractManager.GetContractDetails(workflow.PartitionKey, "", amendmentsEntity.ContractID, "", "");
                                    // No primary-item requirement applies here. A contract that is
                                    // not finalized is enough.
                                    if (contractsEntityDR.IsFinalized != "Yes")
                                    {
                                        bool updateContractStatus = false;
                                        IEnumerable<WorkflowTaskEntity> resultSetDR = GetWorkflowTasks(workflow.PartitionKey, workflow.RowKey, "", "Rejected");
                                        // The contract changes only from "Awaiting Approval": to
                                        // "Approved" with an Undo alert when nothing was rejected,
                                        // or to GetContractStatus with ParObjectStatus when
                                        // existCompleted is true.
                                        if (contractsEntityDR.Status == "Awaiting Approval")
                                        {
                                            if (resultSet.Count() == 0)
                                            {
                                                contractsEntityDR.StatusChangedAlert = "The status of this contract was automatically updated to 'Approved'. [<span class='right-float'><a href='javascript:void(0)' onclick='UndoStatus(\"" + contractsEntityDR.Status + "\")'>Undo</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='ManageStatus()'>Manage Status</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='CloseStatusChangedAlert()'>Close</a></span>]";
                                                contractsEntityDR.PreviousStatus = contractsEntityDR.Status;
                                                contractsEntityDR.Status = "Approved";
                                                updateContractStatus = true;
                                            }
                                            else
                                            {
                                                if (existCompleted)
                                                {
                                                    contractsEntityDR.Status = GetContractStatus(workflow.PartitionKey, contractsEntityDR, workflow.ParObjectStatus);
                                                    updateContractStatus = true;
                                                }
                                            }
                                        }
                                        contractsEntityDR.Modified = DateTime.UtcNow;
                                        contractsEntityDR.ModifiedBy = workflow.Initiator;
                                        // The contract is saved under the amendment's ContractID,
                                        // stamped with the Initiator, even when its status did not
                                        // change.
                                        objContractManager.UpdateContract(workflow.PartitionKey, amendmentsEntity.ContractID, contractsEntityDR, true);
                                        if (updateContractStatus)
                                        {
                                            string contractActivityObject = string.Empty;
                                            contractActivityObject += "<Message>";
                                            contractActivityObject += "<TenantID>" + workflow.PartitionKey + "</TenantID>";
                                            contractActivityObject += "<ItemTitle>" + SecurityElement.Escape(contractsEntityDR.ContractTitle) + "</ItemTitle>";
                                            contractActivityObject += "<ItemID>" + contractsEntityDR.RowKey + "</ItemID>";
                                            contractActivityObject += "<ParentItemID></ParentItemID>";
                                            contractActivityObject += "<ParentItemName></ParentItemName>";
                                            contractActivityObject += "<ContractID>" + contractsEntityDR.RowKey + "</ContractID>";
                                            contractActivityObject += "<Action>ContractCreation</Action>";
                                            contractActivityObject += "<User>Auto</User>";
                                            contractActivityObject += "<ItemStatus>" + SecurityElement.Escape(contractsEntityDR.Status) + "</ItemStatus>";
                                            if (contractsEntityDR.IsFinalized != "Yes") contractActivityObject += "<ItemCategory>PipelineStatus</ItemCategory>"; else
                                                contractActivityObject += "<ItemCategory>ContractStatus</ItemCategory>";
                                            contractActivityObject += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                                            contractActivityObject += "<isUpdate>" + false.ToString() + "</isUpdate>";
                                            contractActivityObject += "<Contract>ContractActivity</Contract>";
                                            contractActivityObject += "</Message>";
                                            QueueStorageHandler contractsQueueStorageHandler = new QueueStorageHandler("contracts");
                                            contractsQueueStorageHandler.InsertMessage(contractActivityObject);
                                        }
                                    }
                                    userActivity.ParentObject = "Contract";
                                    userActivity.ParentObjectID = amendmentsEntity.ContractID;
                                }
                            }
                            // One activity row is written per processed amendment.
                            objUserActivity.CreateUserActivity(workflow.PartitionKey, userActivity);
                        }
                    }
                }
                else if (workflow.Object == "Requests")
                {
                    RequestEntity requestEntity = null;
                    // Here ObjectID is the single request key.
                    requestEntity = GetRequestDetails(workflow.PartitionKey, workflow.ObjectID, "");
                    IEnumerable<WorkflowTaskEntity> resultSet = GetWorkflowTasks(workflow.PartitionKey, workflow.RowKey, "", "Rejected");
                    bool updateRequest = false;
                    // Workflow types other than "Request Approval" and "Request Review" leave the
                    // request's fields unchanged apart from Modified, which is still stamped and
                    // saved.
                    if (workflow.WorkflowType == "Request Approval")
                    {
                        // ApprovalWorkflow follows the same Completed rule as the contract,
                        // document and amendment branches.
                        if (resultSet.Count() == 0)
                        {
                            requestEntity.ApprovalWorkflow = "Completed";
                        }
                        else
                        {
                            if (existCompleted)
                            {
                                requestEntity.ApprovalWorkflow = "Completed";
                            }
                            else if (string.IsNullOrEmpty(workflowOrder))
                            {
                                requestEntity.ApprovalWorkflow = "Completed";
                            }
                        }
                        // A request's status changes only from "Awaiting Approval": to "Approved"
                        // without rejections, or to GetRequestStatus with ObjectStatus when
                        // existCompleted is true. PreviousStatus is recorded on both paths.
                        if (workflow.AutoUpdateStatus == "Yes" && requestEntity.Status == "Awaiting Approval")
                        {
                            if (resultSet.Count() == 0)
                            {
                                requestEntity.PreviousStatus = requestEntity.Status;
                                requestEntity.Status = "Approved";
                                updateRequest = true;
                            }
                            else
                            {
                                if (existCompleted)
                                {
                                    requestEntity.PreviousStatus = requestEntity.Status;
                                    requestEntity.Status = GetRequestStatus(workflow.PartitionKey, requestEntity, workflow.ObjectStatus);
                                    updateRequest = true;
                                }
                            }
                        }
                    }
                    else if(workflow.WorkflowType == "Request Review")
                    {
                        // ReviewWorkflow follows the same Completed rule as the approval case.
                        if (resultSet.Count() == 0)
                        {
                            requestEntity.ReviewWorkflow = "Completed";
                        }
                        else
                        {
                            if (existCompleted)
                            {
                                requestEntity.ReviewWorkflow = "Completed";
                            }
                            else if (string.IsNullOrEmpty(workflowOrder))
                            {
                                requestEntity.ReviewWorkflow = "Completed";
                            }
                        }
                        // The review case mirrors approval, starting from "Awaiting Review" and
                        // setting "Reviewed" when nothing was rejected.
                        if (workflow.AutoUpdateStatus == "Yes" && requestEntity.Status == "Awaiting Review")
                        {
                            if (resultSet.Count() == 0)
                            {
                                requestEntity.PreviousStatus = requestEntity.Status;
                                requestEntity.Status = "Reviewed";
                                updateRequest = true;
                            }
                            else if (existCompleted)
                            {
                                requestEntity.PreviousStatus = requestEntity.Status;
                                requestEntity.Status = GetRequestStatus(workflow.PartitionKey, requestEntity, workflow.ObjectStatus);
                                updateRequest = true;
                            }
                        }
                    }
                    requestEntity.Modified = DateTime.UtcNow;
                    // objReqMng is a class field. It is created on first use and then reused by
                    // later calls on the same WorkflowManager.
                    if (objReqMng == null)
                    {
                        objReqMng = new RequestManager.RequestManager();
                    }
                    // The request is always saved here, before the optional message.
                    objReqMng.UpdateRequest(workflow.PartitionKey, workflow.ObjectID, requestEntity);
                    if (updateRequest)
                    {
                        string contractActivityObject = string.Empty;
                        contractActivityObject += "<Message>";
                        contractActivityObject += "<TenantID>" + workflow.PartitionKey + "</TenantID>";
                        // The title is escaped and followed by a space inside the closing tag.
                        // ContractID carries the request's RowKey.
                        contractActivityObject += "<ItemTitle>" + SecurityElement.Escape(requestEntity.RequestTitle) + " </ItemTitle>";
                        contractActivityObject += "<ItemID>" + requestEntity.RowKey + "</ItemID>";
                        contractActivityObject += "<ParentItemID></ParentItemID>";
                        contractActivityObject += "<ParentItemName></ParentItemName>";
                        contractActivityObject += "<ContractID>" + requestEntity.RowKey + "</ContractID>";
                        contractActivityObject += "<Action>ContractCreation</Action>";
                        // Unlike the contract messages, User is the escaped workflow Initiator
                        // rather than "Auto".
                        contractActivityObject += "<User>" + SecurityElement.Escape(workflow.Initiator) + "</User>";
                        contractActivityObject += "<ItemStatus>" + SecurityElement.Escape(requestEntity.Status) + "</ItemStatus>";
                        // ItemCategory is fixed as RequestStatus here, not chosen by a finalized
                        // flag.
                        contractActivityObject += "<ItemCategory>RequestStatus</ItemCategory>";
                        contractActivityObject += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                        contractActivityObject += "<isUpdate>" + false.ToString() + "</isUpdate>";
                        contractActivityObject += "<Contract>ContractActivity</Contract>";
                        contractActivityObject += "</Message>";
                        QueueStorageHandler contractsQueueStorageHandler = new QueueStorageHandler("contracts");
                        contractsQueueStorageHandler.InsertMessage(contractActivityObject);
                        contractActivityObject = "";
                    }
                    // Written for every request workflow reaching this branch, whether or not the
                    // status changed.
                    UserActivityEntity userActivity = new UserActivityEntity();
                    userActivity.ActionType = "Workflow";
                    userActivity.Activity = workflow.WorkflowType + " completed : " + requestEntity.RequestTitle;
                    userActivity.Object = "Request";
                    userActivity.ObjectID = requestEntity.RowKey;
                    userActivity.ParentObject = "";
                    userActivity.ParentObjectID = "";
                    userActivity.UserID = "Auto";
                    General.UserActivityManager objUserActivity = new General.UserActivityManager();
                    objUserActivity.CreateUserActivity(workflow.PartitionKey, userActivity);
                }
            }
            catch (Exception error)
            {
                // objErrorLog is a class field that is created the first time an error occurs and
                // reused afterwards.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The error is logged as Critical under the ActivityManager module and is not
                // rethrown.
                objErrorLog.LogError(error, "WorkflowManager : UpdateItemOnTaskComplete", "", LogPriority.Critical.ToString(), ModuleType.ActivityManager.ToString(), LogType.ExceptionLog.ToString(), new string[] { "", "", "", "", "" });
            }
        }
        #endregion
    }
}
