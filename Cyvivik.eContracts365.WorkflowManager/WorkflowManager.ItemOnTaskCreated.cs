/*
 * Updates the item a workflow runs on when a task is created for it, then returns the same
 * workflow entity with its object and parent-object fields filled. UpdateItemOnTaskCreated
 * branches on workflow.Object: one contract, a semicolon list of documents, one request, or a
 * semicolon list of amendments. Each branch merges the task assignees into the item's approver or
 * reviewer list and saves it. The contract, document and amendment branches also widen contract
 * permissions and queue XML permission messages. For a new workflow the in-progress flag is set
 * and the status may be moved automatically, and JsStringContent escapes the old status that goes
 * into the HTML Undo link of a contract status alert.
 */
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace Cyvivik.eContracts365.WorkflowManager
{
    public partial class WorkflowManager
    {
        #region Internal update methods based on workflow

        /// <summary>
        /// Takes the workflow and the semicolon-separated users of the new task. Statuses,
        /// in-progress flags and the workflow's ObjectStatus and ParObject fields are set only when
        /// isNewWorkflow is true. The workflow object is changed in place and returned, even after
        /// a failure, so the caller gets whatever fields were set before the exception. Items saved
        /// before a failure stay saved; nothing is rolled back.
        /// </summary>
        private WorkflowEntity UpdateItemOnTaskCreated(WorkflowEntity workflow, string assignedTo, bool isNewWorkflow)
        {
            // Any exception in any branch is caught at the end and logged as critical, and the
            // method then returns normally.
            try
            {
                // workflow.Object selects the branch. A value matching none of the four names
                // leaves every item untouched and returns the workflow as passed in.
                if (workflow.Object == "Contracts")
                {
                    // Status as loaded, kept so the end of the branch can tell whether a
                    // StatusUpdated message and a contract activity must be queued.
                    string prevCStatus = "";

                    ContractManager.ContractManager objContractMng = new ContractManager.ContractManager();
                    ContractsEntity objCM = null;

                    // Loads the contract named by workflow.ObjectID within the tenant held in
                    // PartitionKey; the other filters are passed empty. A null result skips the
                    // whole branch, so nothing is saved or queued.
                    objCM = objContractMng.GetContractDetails(workflow.PartitionKey, "", workflow.ObjectID, "", "");

                    if (objCM != null)
                    {
                        prevCStatus = objCM.Status;
                        // Activity logging, the in-progress flag and the automatic status move
                        // happen only for a new workflow. Later tasks only widen approvers,
                        // permissions and CC users.
                        if (isNewWorkflow)
                        {
                            UserActivityEntity objUA = new UserActivityEntity();
                            objUA.ActionType = "Workflow";
                            objUA.Object = "Contract";
                            objUA.ObjectID = objCM.RowKey;
                            objUA.ParentObject = "";
                            objUA.ParentObjectID = "";
                            objUA.UserID = workflow.Initiator;
                            General.UserActivityManager UActivityMng = new General.UserActivityManager();
                            // Only the two approval types set the activity text, the in-progress
                            // flag and the workflow fields; for any other WorkflowType the
                            // activity is still written, with just the fields set above.
                            switch (workflow.WorkflowType)
                            {
                                case "Contract Approval":
                                    objUA.Activity = "Contract approval started : " + objCM.ContractTitle;
                                    objCM.ApprovalWorkflow = "In Progress";
                                    // ObjectStatus records the contract's status before any
                                    // automatic change below, and the empty ParObject fields mark
                                    // the contract as having no parent item.
                                    workflow.ObjectStatus = objCM.Status;
                                    workflow.ParObject = "";
                                    workflow.ParObjectID = "";
                                    // The status moves only when the workflow asks for automatic
                                    // updates and the contract is not finalized. A finalized
                                    // contract keeps its status, so no StatusUpdated message
                                    // follows.
                                    if (workflow.AutoUpdateStatus == "Yes" && objCM.IsFinalized != "Yes")
                                    {
                                        // The alert HTML must be built before Status is
                                        // overwritten, because its Undo link carries the old
                                        // status. JsStringContent escapes it so quotes in a status
                                        // cannot break out of the onclick attribute or the
                                        // JavaScript string. PreviousStatus keeps the same old
                                        // value.
                                        objCM.StatusChangedAlert = "The status of this contract was automatically updated to 'Awaiting Approval'. [<span class='right-float'><a href='javascript:void(0)' onclick='UndoStatus(\"" + JsStringContent(objCM.Status) + "\")'>Undo</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='ManageStatus()'>Manage Status</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='CloseStatusChangedAlert()'>Close</a></span>]";
                                        objCM.PreviousStatus = objCM.Status;
                                        objCM.Status = "Awaiting Approval";
                                    }
                                    break;
                                case "Renewal Approval":
                                    objUA.Activity = "Renewal approval started : " + objCM.ContractTitle;
                                    objCM.ApprovalWorkflow = "In Progress";
                                    workflow.ObjectStatus = objCM.Status;
                                    workflow.ParObject = "";
                                    workflow.ParObjectID = "";
                                    if (workflow.AutoUpdateStatus == "Yes" && objCM.IsFinalized != "Yes")
                                    {
                                        // Same pattern as the approval case, but the target status
                                        // is 'Up for Renewal'; the old status again goes into the
                                        // Undo link before it is replaced.
                                        objCM.StatusChangedAlert = "The status of this contract was automatically updated to 'Up for Renewal'. [<span class='right-float'><a href='javascript:void(0)' onclick='UndoStatus(\"" + JsStringContent(objCM.Status) + "\")'>Undo</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='ManageStatus()'>Manage Status</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='CloseStatusChangedAlert()'>Close</a></span>]";
                                        objCM.PreviousStatus = objCM.Status;
                                        objCM.Status = "Up for Renewal";
                                    }
                                    break;
                            }

                            // The activity is written before the contract save, so it stays
                            // recorded even if the save below throws.
                            UActivityMng.CreateUserActivity(workflow.PartitionKey, objUA);
                            objCM.ModifiedBy = workflow.Initiator;
                        }

                        // Merges the task assignees into Approvers. The joined string is split on
                        // ';', blanks are dropped, entries are trimmed and duplicates are removed
                        // with a case-sensitive comparison, keeping first-seen order. For example,
                        // Approvers 'a; b' and assignedTo 'b;c' give 'a; b; c'. This runs on every
                        // task, whether or not the workflow is new.
                        string[] arrApprovers = (objCM.Approvers + ";" + assignedTo).Split(';');
                        arrApprovers = arrApprovers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                        objCM.Approvers = String.Join("; ", arrApprovers);

                        // With standard permissions every assignee is added to read-write access,
                        // using the same split, trim and de-duplicate merge as the approvers.
                        if (objCM.CustomPermission == "No")
                        {
                            string[] arrRW = (objCM.ReadWritePermissions + ";" + assignedTo).Split(';');
                            arrRW = arrRW.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                            objCM.ReadWritePermissions = String.Join("; ", arrRW);                           
                        }
                        else
                        {
                            // With custom permissions an assignee is added to read-write only if
                            // no permission list names them yet, so an existing grant is neither
                            // widened nor duplicated. For example, with assignedTo 'x;y' and 'y'
                            // already read-only, only 'x' joins ReadWritePermissions and 'y' stays
                            // read-only.
                            string[] arrNewUsers = assignedTo.Split(';').ToArray();
                            arrNewUsers = arrNewUsers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();

                            List<string> newARUsers = new List<string>();
                            foreach (string au in arrNewUsers)
                            {
                                // Each of the three lists is re-split and trimmed for every
                                // assignee. The match is exact and case-sensitive, so 'User' and
                                // 'user' count as different people.
                                if ((!objCM.FullControlPermissions.Split(';').Where(FCUL => !string.IsNullOrEmpty(FCUL)).Select(FCUL => FCUL.Trim()).Distinct().ToArray().Contains(au))
                                    && (!objCM.ReadWritePermissions.Split(';').Where(RWUL => !string.IsNullOrEmpty(RWUL)).Select(RWUL => RWUL.Trim()).Distinct().ToArray().Contains(au))
                                    && (!objCM.ReadOnlyPermissions.Split(';').Where(ROUL=> !string.IsNullOrEmpty(ROUL)).Select(ROUL => ROUL.Trim()).Distinct().ToArray().Contains(au)))
                                {
                                    newARUsers.Add(au);
                                }
                            }

                            arrApprovers = (objCM.ReadWritePermissions + ";" + String.Join(";", newARUsers)).Split(';');
                            arrApprovers = arrApprovers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                            objCM.ReadWritePermissions = String.Join("; ", arrApprovers);

                        }

                        // ModifiedBy is set here on every task, replacing the value written in the
                        // new-workflow block above.
                        objCM.Modified = DateTime.UtcNow;
                        objCM.ModifiedBy = workflow.Initiator;

                        // Adds the workflow's CC users to the contract, trimmed and de-duplicated.
                        // Any CC user not already named in a permission list then gets read-only
                        // access. The permission users are collected after the read-write update
                        // above, so a CC user who is also an assignee keeps read-write only.
                        // Example: CCs 'p;q' with 'q' already full control appends only 'p' to
                        // ReadOnlyPermissions.
                        objCM.CCUsers = objCM.CCUsers + ";" + workflow.CCs;
                        objCM.CCUsers = String.Join(";", objCM.CCUsers.Split(';').Where(CC => !String.IsNullOrEmpty(CC)).Select(CC => CC.Trim()).Distinct().ToArray());
                        string[] vstrPermissionUsers = (objCM.FullControlPermissions + ";" + objCM.ReadWritePermissions + ";" + objCM.ReadOnlyPermissions).Split(';').Where(PU => !String.IsNullOrEmpty(PU)).Select(PU => PU.Trim()).Distinct().ToArray();
                        objCM.ReadOnlyPermissions = objCM.ReadOnlyPermissions + ";" + String.Join(";", objCM.CCUsers.Split(';').Except(vstrPermissionUsers));

                        // The contract is saved before any message is queued; if the save throws,
                        // the outer catch skips every message below.
                        objContractMng.UpdateContract(workflow.PartitionKey, workflow.ObjectID, objCM, true);

                        //queue update
                        QueueStorageHandler objQueueStorageHanlder = new QueueStorageHandler("documentautomation");

                        // The DocumentPermission message on the documentautomation queue names
                        // only the tenant and the contract; the document URL and ID elements are
                        // left empty.
                        string message = "";
                        message += "<Message>";
                        message += "<TenantID>" + workflow.PartitionKey + "</TenantID>";
                        message += "<DocumentURL></DocumentURL>";
                        message += "<DocumentID></DocumentID>";
                        message += "<ContractID>" + objCM.RowKey + "</ContractID>";
                        message += "<Document>DocumentPermission</Document>";
                        message += "</Message>";

                        objQueueStorageHanlder.InsertMessage(message);

                        // Records a PermissionUpdated contract message under the user in
                        // ModifiedBy, which is the workflow initiator at this point.
                        objContractMng.AddContractMessage(workflow.PartitionKey, workflow.ObjectID, "PermissionUpdated", objCM.ModifiedBy);

                        // True only when the automatic status move above changed the value. For
                        // example, a contract already at 'Awaiting Approval' that starts an
                        // approval compares equal and sends nothing.
                        if (objCM.Status != prevCStatus)
                        {
                            // Queues a StatusUpdated contract message carrying both the old and
                            // the new status.
                            string cntMessage = "";
                            cntMessage += "<Message>";
                            cntMessage += "<TenantID>" + workflow.PartitionKey + "</TenantID>";
                            cntMessage += "<ContractID>" + objCM.RowKey + "</ContractID>";
                            // Status strings pass through SecurityElement.Escape so characters
                            // such as '&' or '<' do not break the XML message.
                            cntMessage += "<PrevStatus>" + System.Security.SecurityElement.Escape(prevCStatus) + "</PrevStatus>";
                            cntMessage += "<CurStatus>" + System.Security.SecurityElement.Escape(objCM.Status) + "</CurStatus>";
                            cntMessage += "<Contract>StatusUpdated</Contract>";
                            cntMessage += "</Message>";
                            objContractMng.AddContractMessage(cntMessage);

                            cntMessage = "";

                            //Add contract activity
                            cntMessage = string.Empty;
                            // The second message, the contract activity, goes to the 'contracts'
                            // queue. ItemCategory is PipelineStatus for a contract not yet
                            // finalized and ContractStatus otherwise.
                            cntMessage += "<Message>";
                            cntMessage += "<TenantID>" + workflow.PartitionKey + "</TenantID>";
                            cntMessage += "<ItemTitle>" + System.Security.SecurityElement.Escape(objCM.ContractTitle) + "</ItemTitle>";
                            cntMessage += "<ItemID>" + objCM.RowKey + "</ItemID>";
                            cntMessage += "<ParentItemID></ParentItemID>";
                            cntMessage += "<ParentItemName></ParentItemName>";
                            cntMessage += "<ContractID>" + objCM.RowKey + "</ContractID>";
                            cntMessage += "<Action>ContractCreation</Action>";
                            cntMessage += "<User>" + System.Security.SecurityElement.Escape(workflow.Initiator) + "</User>";
                            cntMessage += "<ItemStatus>" + System.Security.SecurityElement.Escape(objCM.Status) + "</ItemStatus>";
                            if (objCM.IsFinalized != "Yes")
                                cntMessage += "<ItemCategory>PipelineStatus</ItemCategory>";
                            else
                                cntMessage += "<ItemCategory>ContractStatus</ItemCategory>";

                            // DateTime.Now is written in server local time with the current
                            // culture's default format.
                            cntMessage += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                            cntMessage += "<isUpdate>" + false.ToString() + "</isUpdate>";
                            cntMessage += "<Contract>ContractActivity</Contract>";
                            cntMessage += "</Message>";

                            QueueStorageHandler objCQSH = new QueueStorageHandler("contracts");
                            objCQSH.InsertMessage(cntMessage);

                            cntMessage = "";
                        }
                    }
                }
                //end of Contract flow

                //Documents flow
                else if (workflow.Object == "Documents")
                {
                    //queue update
                    QueueStorageHandler objQueueStorageHanlder = new QueueStorageHandler("documentautomation");

                    // One activity entity serves every document in the list. For a new workflow,
                    // each document overwrites its Activity, Object and ObjectID before the entity
                    // is written at the end of that document's pass.
                    UserActivityEntity objUA = new UserActivityEntity();
                    objUA.ActionType = "Workflow";
                    objUA.UserID = workflow.Initiator;
                    General.UserActivityManager UActivityMng = new General.UserActivityManager();

                    //Documents
                    DocumentManager.DocumentManager objDocumentManager = new DocumentManager.DocumentManager();

                    ContractManager.ContractManager objContractMng = new ContractManager.ContractManager();
                    ContractsEntity objCM = null; ;
                    // State shared across the document loop. intCount limits contract handling to
                    // the first document with a ContractID. isPrimary turns 'Yes' once any
                    // processed document is primary and stays that way. isDocStChanged and
                    // prevDStatus track the automatic status move.
                    int intCount = 0;
                    string isPrimary = "No";
                    string prevDStatus = string.Empty;
                    bool isDocStChanged = false;

                    // workflow.ObjectID holds semicolon-separated document IDs. Blank entries are
                    // skipped, IDs are trimmed, and an ID with no stored document is passed over
                    // without error.
                    foreach (string DocId in workflow.ObjectID.Split(';'))
                    {
                        if (!string.IsNullOrEmpty(DocId.Trim()))
                        {
                            DocumentEntity objDM = null;

                            objDM = objDocumentManager.GetDocumentDetails(workflow.PartitionKey, DocId.Trim());

                            if (objDM != null)
                            {
                                if (isNewWorkflow)
                                {
                                    // ObjectStatus is filled from a document only while it is
                                    // still empty, so the first document found sets it and a value
                                    // set earlier is kept.
                                    if (string.IsNullOrEmpty(workflow.ObjectStatus))
                                        workflow.ObjectStatus = objDM.DocumentStatus;

                                    objDM.ReviewWorkflow = "In Progress";
                                    // With automatic updates every document moves to 'Awaiting
                                    // Review', and its old status is kept for the status message
                                    // below.
                                    if (workflow.AutoUpdateStatus == "Yes")
                                    {
                                        isDocStChanged = true;
                                        prevDStatus = objDM.DocumentStatus;
                                        objDM.DocumentStatus = "Awaiting Review";
                                    }

                                    if (objDM.IsPrimary == "Yes")
                                        isPrimary = "Yes";

                                    objUA.Activity = "Document review started : " + objDM.DocumentName;
                                    objUA.Object = "Document";
                                    objUA.ObjectID = objDM.RowKey;
                                }

                                // Merges the assignees into the document's Reviewers with the same
                                // split, trim and de-duplicate steps used for contracts.
                                string[] arrReviewers = (objDM.Reviewers + ";" + assignedTo).Split(';');
                                arrReviewers = arrReviewers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                                objDM.Reviewers = String.Join("; ", arrReviewers);

                                // A document tied to an amendment is saved through every document
                                // that shares its URL. Each of those gets this document's status
                                // and reviewers, and its ReviewWorkflow is set to 'Cancelled'. The
                                // document itself is saved here only if it is among those
                                // returned, and no CC users are merged in this branch.
                                if (objDM.AmendmentID != null && objDM.AmendmentID != "")
                                {
                                    IEnumerable<DocumentEntity> objDocuments = null;
                                    objDocuments = objDocumentManager.GetAllDocumentsByDocumentUrl(workflow.PartitionKey, objDM.DocumentUrl);

                                    if (objDocuments.Count() > 0)
                                    {
                                        foreach (var cd in objDocuments)
                                        {
                                            cd.DocumentStatus = objDM.DocumentStatus;
                                            cd.ReviewWorkflow = "Cancelled";
                                            cd.Reviewers = objDM.Reviewers;
                                            cd.Modified = DateTime.UtcNow;
                                            cd.ModifiedBy = workflow.Initiator;
                                            objDocumentManager.UpdateDocument(workflow.PartitionKey, cd.RowKey, cd);
                                        }
                                    }
                                }
                                else
                                {
                                    // Other documents are saved directly. CC users are merged onto
                                    // the document only when it has no contract. For a linked
                                    // document, the CCs go to the contract in the block below, and
                                    // only for the first linked document in the list.
                                    objDM.Modified = DateTime.UtcNow;
                                    objDM.ModifiedBy = workflow.Initiator;

                                    if (string.IsNullOrEmpty(objDM.ContractID))
                                    {
                                        objDM.CCUsers = objDM.CCUsers + ";" + workflow.CCs;
                                        objDM.CCUsers = String.Join(";", objDM.CCUsers.Split(';').Where(CC => !String.IsNullOrEmpty(CC)).Select(CC => CC.Trim()).Distinct().ToArray());
                                    }
                                    
                                    objDocumentManager.UpdateDocument(workflow.PartitionKey, DocId.Trim(), objDM);
                                }

                                if (isDocStChanged)
                                {
                                    // A DocumentStatusUpdated message is queued only when the
                                    // automatic move changed this document's status; a document
                                    // already at 'Awaiting Review' sends none. The contract ID may
                                    // be empty for a stand-alone document.
                                    if (prevDStatus != objDM.DocumentStatus)
                                    {
                                        ContractManager.ContractManager cm = new ContractManager.ContractManager();
                                        string cntMessage = "";
                                        cntMessage += "<Message>";
                                        cntMessage += "<TenantID>" + workflow.PartitionKey + "</TenantID>";
                                        cntMessage += "<DocumentURL>" + objDM.DocumentUrl + "</DocumentURL>";
                                        cntMessage += "<DocumentID>" + objDM.RowKey + "</DocumentID>";
                                        cntMessage += "<ContractID>" + objDM.ContractID + "</ContractID>";
                                        cntMessage += "<PrevStatus>" + System.Security.SecurityElement.Escape(prevDStatus) + "</PrevStatus>";
                                        cntMessage += "<CurStatus>" + System.Security.SecurityElement.Escape(objDM.DocumentStatus) + "</CurStatus>";
                                        cntMessage += "<Contract>DocumentStatusUpdated</Contract>";
                                        cntMessage += "</Message>";
                                        cm.AddContractMessage(cntMessage);
                                    }
                                }

                                //Get User Details
                                AccountManager.AccountManager objAM = new AccountManager.AccountManager();
                                // Looks up the user in the document's ModifiedBy to get a refresh
                                // token for the O365 calls. A missing user or token leaves the
                                // token empty, and the oAuthManager is still built with it.
                                UsersEntity objUserEntity = objAM.GetUserDetails(workflow.PartitionKey, "", "", objDM.ModifiedBy);

                                string refreshToken = "";
                                if (objUserEntity != null)
                                {
                                    if (!String.IsNullOrEmpty(objUserEntity.RefreshToken))
                                        refreshToken = objUserEntity.RefreshToken;
                                }

                                oAuthManager.oAuthManager objO365Manager = new oAuthManager.oAuthManager(refreshToken);
                                // UpdateDocumentCoreMetadataInO365 sits outside the inner try, so
                                // if it fails the outer catch ends the whole method. The follow-up
                                // UpdateDocumentMeta runs only when a non-empty ID comes back; if
                                // it fails, the error is logged and the loop goes on to the next
                                // document.
                                string docId = objO365Manager.UpdateDocumentCoreMetadataInO365(
                                        workflow.PartitionKey
                                        , objDM.ContractID
                                        , objDM.DocumentUrl
                                        , ""
                                        , ""
                                        , objDM
                                        , objDM.ModifiedBy);
                                try
                                {
                                    if (!string.IsNullOrEmpty(docId) && objDM != null)
                                        objO365Manager.UpdateDocumentMeta(workflow.PartitionKey, docId, objDM);
                                }
                                catch (Exception ex)
                                {
                                    if (objErrorLog == null)
                                    {
                                        objErrorLog = new eContracts365ErrorLog();
                                    }

                                    //Logged as ERROR and Module as 105
                                    objErrorLog.LogError(ex, "WorkflowManager : UpdateItemOnTaskCreated", "", LogPriority.Critical.ToString(), ModuleType._105.ToString(), LogType._201.ToString(), new string[] { "", "", "", "", "" });
                                }
                                    

                                // Only the first document with a ContractID updates a contract.
                                // intCount is raised at once, so later linked documents in the
                                // list skip this block even if they name another contract.
                                if (!string.IsNullOrEmpty(objDM.ContractID) && intCount == 0)
                                {
                                    bool isSCHanged = false;

                                    //When document is associated to a contract
                                    intCount = intCount + 1;
                                    objCM = null;
                                    objCM = objContractMng.GetContractDetails(workflow.PartitionKey, "", objDM.ContractID, "", "");

                                    if (isNewWorkflow)
                                    {
                                        objUA.ParentObject = "Contract";
                                        objUA.ParentObjectID = objDM.ContractID;

                                        // The contract moves to 'Awaiting Review' only for a new
                                        // workflow with automatic updates, when a primary document
                                        // has been seen so far and the contract is not finalized.
                                        // isPrimary reflects only the documents processed up to
                                        // and including this one.
                                        if (workflow.AutoUpdateStatus == "Yes" && isPrimary == "Yes" && objCM.IsFinalized != "Yes")
                                        {
                                            objCM.StatusChangedAlert = "The status of this contract was automatically updated to 'Awaiting Review'. [<span class='right-float'><a href='javascript:void(0)' onclick='UndoStatus(\"" + JsStringContent(objCM.Status) + "\")'>Undo</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='ManageStatus()'>Manage Status</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='CloseStatusChangedAlert()'>Close</a></span>]";
                                            objCM.PreviousStatus = objCM.Status;
                                            objCM.Status = "Awaiting Review";
                                            objCM.Modified = DateTime.UtcNow;
                                            objCM.ModifiedBy = workflow.Initiator;
                                            isSCHanged = true;
                                        }

                                        // The workflow records the contract as its parent item,
                                        // with the contract's status after any automatic move.
                                        workflow.ParObject = "Contracts";
                                        workflow.ParObjectID = objDM.ContractID;
                                        workflow.ParObjectStatus = objCM.Status;
                                    }

                                    // Contract Reviewers become the union of the contract's own
                                    // reviewers, this document's merged reviewers and the
                                    // assignees, trimmed and de-duplicated.
                                    arrReviewers = (objCM.Reviewers + ";" + objDM.Reviewers + ";" + assignedTo).Split(';');
                                    arrReviewers = arrReviewers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                                    objCM.Reviewers = String.Join("; ", arrReviewers);

                                    // Assignee access follows the same two rules as the contract
                                    // flow. With standard permissions, every assignee is added to
                                    // read-write. With custom ones, only users absent from every
                                    // list are added.
                                    if (objCM.CustomPermission == "No")
                                    {
                                        arrReviewers = (objCM.ReadWritePermissions + ";" + assignedTo).Split(';');
                                        arrReviewers = arrReviewers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                                        objCM.ReadWritePermissions = String.Join("; ", arrReviewers);
                                    }
                                    else
                                    {
                                        string[] arrNewUsers = assignedTo.Split(';').ToArray();
                                        arrNewUsers = arrNewUsers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();

                                        List<string> newARUsers = new List<string>();
                                        foreach (string au in arrNewUsers)
                                        {
                                            if ((!objCM.FullControlPermissions.Split(';').Where(FCUL => !string.IsNullOrEmpty(FCUL)).Select(FCUL => FCUL.Trim()).Distinct().ToArray().Contains(au))
                                                && (!objCM.ReadWritePermissions.Split(';').Where(RWUL => !string.IsNullOrEmpty(RWUL)).Select(RWUL => RWUL.Trim()).Distinct().ToArray().Contains(au))
                                                && (!objCM.ReadOnlyPermissions.Split(';').Where(ROUL => !string.IsNullOrEmpty(ROUL)).Select(ROUL => ROUL.Trim()).Distinct().ToArray().Contains(au)))
                                            {
                                                newARUsers.Add(au);
                                            }
                                        }

                                        arrReviewers = (objCM.ReadWritePermissions + ";" + String.Join(";", newARUsers)).Split(';');
                                        arrReviewers = arrReviewers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                                        objCM.ReadWritePermissions = String.Join("; ", arrReviewers);
                                    }
                                    
                                    objCM.Modified = DateTime.Now;
                                    // CC users are merged into the contract, and those without any
                                    // permission get read-only access, as in the contract flow.
                                    objCM.CCUsers = objCM.CCUsers + ";" + workflow.CCs;
                                    objCM.CCUsers = String.Join(";", objCM.CCUsers.Split(';').Where(CC => !String.IsNullOrEmpty(CC)).Select(CC => CC.Trim()).Distinct().ToArray());
                                    string[] vstrPermissionUsers = (objCM.FullControlPermissions + ";" + objCM.ReadWritePermissions + ";" + objCM.ReadOnlyPermissions).Split(';').Where(PU => !String.IsNullOrEmpty(PU)).Select(PU => PU.Trim()).Distinct().ToArray();
                                    objCM.ReadOnlyPermissions = objCM.ReadOnlyPermissions + ";" + String.Join(";", objCM.CCUsers.Split(';').Except(vstrPermissionUsers));

                                    // Saved under the document's ContractID, which is the key the
                                    // contract was loaded with.
                                    objContractMng.UpdateContract(workflow.PartitionKey, objDM.ContractID, objCM, true);

                                    // Only an automatic contract status move queues a contract
                                    // activity, and here the user is recorded as 'Auto' rather
                                    // than the initiator.
                                    if (isSCHanged)
                                    {
                                        string cntMessage = string.Empty;
                                        cntMessage += "<Message>";
                                        cntMessage += "<TenantID>" + workflow.PartitionKey + "</TenantID>";
                                        cntMessage += "<ItemTitle>" + System.Security.SecurityElement.Escape(objCM.ContractTitle) + "</ItemTitle>";
                                        cntMessage += "<ItemID>" + objCM.RowKey + "</ItemID>";
                                        cntMessage += "<ParentItemID></ParentItemID>";
                                        cntMessage += "<ParentItemName></ParentItemName>";
                                        cntMessage += "<ContractID>" + objCM.RowKey + "</ContractID>";
                                        cntMessage += "<Action>ContractCreation</Action>";
                                        cntMessage += "<User>Auto</User>";
                                        cntMessage += "<ItemStatus>" + System.Security.SecurityElement.Escape(objCM.Status) + "</ItemStatus>";
                                        if (objCM.IsFinalized != "Yes")
                                            cntMessage += "<ItemCategory>PipelineStatus</ItemCategory>";
                                        else
                                            cntMessage += "<ItemCategory>ContractStatus</ItemCategory>";

                                        cntMessage += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                                        cntMessage += "<isUpdate>" + false.ToString() + "</isUpdate>";
                                        cntMessage += "<Contract>ContractActivity</Contract>";
                                        cntMessage += "</Message>";

                                        QueueStorageHandler objCQSH = new QueueStorageHandler("contracts");
                                        objCQSH.InsertMessage(cntMessage);
                                    }
                                }

                                //queue update
                                string message = "";
                                // Every document, whether or not it touched a contract, queues a
                                // DocumentPermission message with its URL, its ID and its contract
                                // ID.
                                message += "<Message>";
                                message += "<TenantID>" + workflow.PartitionKey + "</TenantID>";
                                message += "<DocumentURL>" + objDM.DocumentUrl + "</DocumentURL>";
                                message += "<DocumentID>" + objDM.RowKey + "</DocumentID>";
                                message += "<ContractID>" + objDM.ContractID + "</ContractID>";
                                message += "<Document>DocumentPermission</Document>";
                                message += "</Message>";

                                objQueueStorageHanlder.InsertMessage(message);

                                // The activity is written once per document, after that document's
                                // saves and messages.
                                UActivityMng.CreateUserActivity(workflow.PartitionKey, objUA);
                            }
                        }
                    }
                }
                //end of Documents flow

                //Requests flow
                else if (workflow.Object == "Requests")
                {
                    RequestEntity objReq = null; ;

                    // Loads the single request named by workflow.ObjectID. Unlike the document and
                    // amendment flows, ObjectID is not split here.
                    objReq = GetRequestDetails(workflow.PartitionKey, workflow.ObjectID, "");

                    if (isNewWorkflow)
                    {
                        // For a new workflow the starting request status is kept on the workflow
                        // and the parent fields are cleared.
                        workflow.ObjectStatus = objReq.Status;
                        workflow.ParObject = "";
                        workflow.ParObjectID = "";
                    }

                    // A request activity is logged on every task, not only for a new workflow, and
                    // the workflow type is the first part of its text.
                    UserActivityEntity objUA = new UserActivityEntity();
                    objUA.ActionType = "Workflow";
                    objUA.Activity = workflow.WorkflowType + " started : " + objReq.RequestTitle;
                    objUA.Object = "Request";
                    objUA.ObjectID = objReq.RowKey;
                    objUA.ParentObject = "";
                    objUA.ParentObjectID = "";
                    objUA.UserID = workflow.Initiator;
                    General.UserActivityManager UActivityMng = new General.UserActivityManager();
                    UActivityMng.CreateUserActivity(workflow.PartitionKey, objUA);

                    bool isSChanged = false;
                    // Only 'Request Approval' and 'Request Review' change approvers, reviewers or
                    // status; for any other type, only Modified is updated before the request is
                    // saved.
                    if (workflow.WorkflowType == "Request Approval")
                    {
                        string[] arrApprovers = (objReq.Approvers + ";" + assignedTo).Split(';');
                        arrApprovers = arrApprovers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                        objReq.Approvers = String.Join("; ", arrApprovers);

                        if (isNewWorkflow)
                        {
                            objReq.ApprovalWorkflow = "In Progress";

                            if (workflow.AutoUpdateStatus == "Yes")
                            {
                                objReq.PreviousStatus = objReq.Status;
                                // A completed request keeps its status, but isSChanged is still
                                // set. The activity message is then queued with 'Completed' as the
                                // item status, and PreviousStatus holds that same value.
                                if(objReq.Status != "Completed")
                                {
                                    objReq.Status = "Awaiting Approval";
                                }
                                isSChanged = true;
                            }
                        }
                    }
                    else if (workflow.WorkflowType == "Request Review")
                    {
                        string[] arrReviewers = (objReq.Reviewers + ";" + assignedTo).Split(';');
                        arrReviewers = arrReviewers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                        objReq.Reviewers = String.Join("; ", arrReviewers);

                        if (isNewWorkflow)
                        {
                            objReq.ReviewWorkflow = "In Progress";

                            if (workflow.AutoUpdateStatus == "Yes")
                            {
                                objReq.PreviousStatus = objReq.Status;
                                // The review case moves the status to 'Awaiting Review' whenever
                                // automatic updates are on, whatever the current status is.
                                objReq.Status = "Awaiting Review";
                                isSChanged = true;
                            }
                        }
                    }

                    objReq.Modified = DateTime.Now;
                    // The request manager is created on first use and reused afterwards.
                    if(objReqMng == null)
                    {
                        objReqMng = new RequestManager.RequestManager();

                    }
                    objReqMng.UpdateRequest(workflow.PartitionKey, workflow.ObjectID, objReq);

                    // isSChanged is true whenever the automatic update ran, so this activity is
                    // queued even when the status value did not change.
                    if (isSChanged)
                    {
                        //Add Request activity
                        string cntMessage = string.Empty;
                        cntMessage = string.Empty;
                        cntMessage += "<Message>";
                        cntMessage += "<TenantID>" + workflow.PartitionKey + "</TenantID>";
                        cntMessage += "<ItemTitle>" + System.Security.SecurityElement.Escape(objReq.RequestTitle) + " </ItemTitle>";
                        cntMessage += "<ItemID>" + objReq.RowKey + "</ItemID>";
                        cntMessage += "<ParentItemID></ParentItemID>";
                        cntMessage += "<ParentItemName></ParentItemName>";
                        // The ContractID element carries the request's own RowKey and ItemCategory
                        // is RequestStatus, so requests use the same 'contracts' queue message
                        // shape as contracts.
                        cntMessage += "<ContractID>" + objReq.RowKey + "</ContractID>";
                        cntMessage += "<Action>ContractCreation</Action>";
                        cntMessage += "<User>" + System.Security.SecurityElement.Escape(workflow.Initiator) + "</User>";
                        cntMessage += "<ItemStatus>" + System.Security.SecurityElement.Escape(objReq.Status) + "</ItemStatus>";
                        cntMessage += "<ItemCategory>RequestStatus</ItemCategory>";

                        cntMessage += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                        cntMessage += "<isUpdate>" + false.ToString() + "</isUpdate>";
                        cntMessage += "<Contract>ContractActivity</Contract>";
                        cntMessage += "</Message>";

                        QueueStorageHandler objCQSH = new QueueStorageHandler("contracts");
                        objCQSH.InsertMessage(cntMessage);

                        cntMessage = "";
                    }
                }
                //end of Requests flow
                //Amendments flow
                else if (workflow.Object == "Amendments")
                {
                    //queue update
                    QueueStorageHandler objQueueStorageHanlder = new QueueStorageHandler("documentautomation");

                    UserActivityEntity objUA = new UserActivityEntity();
                    objUA.ActionType = "Workflow";
                    objUA.UserID = workflow.Initiator;
                    General.UserActivityManager UActivityMng = new General.UserActivityManager();

                    // Amendments are loaded and saved through General.General; each ID resolves to
                    // the first matching amendment or is skipped when none is found.
                    General.General objGM = new General.General();

                    ContractManager.ContractManager objContractMng = new ContractManager.ContractManager();
                    ContractsEntity objCM = null; ;
                    int intCount = 0;
                    string prevAStatus = string.Empty;

                    // workflow.ObjectID holds semicolon-separated amendment IDs; blank entries are
                    // skipped and IDs are trimmed before the lookup.
                    foreach (string DocId in workflow.ObjectID.Split(';'))
                    {
                        if (!string.IsNullOrEmpty(DocId.Trim()))
                        {
                            AmendmentsEntity objAM = null;

                            objAM = objGM.GetAmendmentDetails(workflow.PartitionKey, DocId.Trim()).FirstOrDefault();

                            if (objAM != null)
                            {
                                if (isNewWorkflow)
                                {
                                    if (string.IsNullOrEmpty(workflow.ObjectStatus))
                                        workflow.ObjectStatus = objAM.Status;

                                    objAM.ApprovalWorkflow = "In Progress";
                                    // With automatic updates every amendment moves to 'Awaiting
                                    // Approval'; no status message is queued for it in this
                                    // branch.
                                    if (workflow.AutoUpdateStatus == "Yes")
                                    {
                                        prevAStatus = objAM.Status;
                                        objAM.Status = "Awaiting Approval";
                                    }
                                    
                                    objUA.Activity = "Amendment approval started : " + objAM.AmendmentTitle;
                                    objUA.Object = "Amendment";
                                    objUA.ObjectID = objAM.RowKey;
                                }

                                // Amendment approvers are merged with the assignees on every task,
                                // using the same split, trim and de-duplicate steps.
                                string[] arrApprovers = (objAM.Approvers + ";" + assignedTo).Split(';');
                                arrApprovers = arrApprovers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                                objAM.Approvers = String.Join("; ", arrApprovers);
                                
                                objAM.Modified = DateTime.UtcNow;
                                objAM.ModifiedBy = workflow.Initiator;

                                // CC users go onto the amendment only when it has no contract; a
                                // linked amendment's CCs go to the contract below.
                                if (string.IsNullOrEmpty(objAM.ContractID))
                                {
                                    objAM.CCUsers = objAM.CCUsers + ";" + workflow.CCs;
                                    objAM.CCUsers = String.Join(";", objAM.CCUsers.Split(';').Where(CC => !String.IsNullOrEmpty(CC)).Select(CC => CC.Trim()).Distinct().ToArray());
                                }

                                objGM.UpdateAmendment(workflow.PartitionKey, DocId.Trim(), objAM);
                                
                                //Get User Details
                                AccountManager.AccountManager objUserMng = new AccountManager.AccountManager();
                                UsersEntity objUserEntity = objUserMng.GetUserDetails(workflow.PartitionKey, "", "", objAM.ModifiedBy);

                                string refreshToken = "";
                                if (objUserEntity != null)
                                {
                                    if (!String.IsNullOrEmpty(objUserEntity.RefreshToken))
                                        refreshToken = objUserEntity.RefreshToken;
                                }

                                // As with documents, only the first amendment with a ContractID
                                // updates a contract. The automatic move to 'Awaiting Approval'
                                // needs a new workflow, automatic updates and a contract that is
                                // not finalized, but no primary flag.
                                if (!string.IsNullOrEmpty(objAM.ContractID) && intCount == 0)
                                {

                                    //When amendment is associated to a contract
                                    intCount = intCount + 1;
                                    objCM = null;
                                    objCM = objContractMng.GetContractDetails(workflow.PartitionKey, "", objAM.ContractID, "", "");

                                    if (isNewWorkflow)
                                    {
                                        objUA.ParentObject = "Contract";
                                        objUA.ParentObjectID = objAM.ContractID;

                                        if (workflow.AutoUpdateStatus == "Yes" && objCM.IsFinalized != "Yes")
                                        {
                                            objCM.StatusChangedAlert = "The status of this contract was automatically updated to 'Awaiting Approval'. [<span class='right-float'><a href='javascript:void(0)' onclick='UndoStatus(\"" + JsStringContent(objCM.Status) + "\")'>Undo</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='ManageStatus()'>Manage Status</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='CloseStatusChangedAlert()'>Close</a></span>]";
                                            objCM.PreviousStatus = objCM.Status;
                                            objCM.Status = "Awaiting Approval";
                                            objCM.Modified = DateTime.UtcNow;
                                            objCM.ModifiedBy = workflow.Initiator;
                                        }

                                        workflow.ParObject = "Contracts";
                                        workflow.ParObjectID = objAM.ContractID;
                                        workflow.ParObjectStatus = objCM.Status;
                                    }

                                    // Contract Approvers become the union of the contract's own
                                    // approvers, this amendment's merged approvers and the
                                    // assignees.
                                    arrApprovers = (objCM.Approvers + ";" + objAM.Approvers + ";" + assignedTo).Split(';');
                                    arrApprovers = arrApprovers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                                    objCM.Approvers = String.Join("; ", arrApprovers);

                                    // Assignee access follows the same standard and custom
                                    // permission rules as the other flows, followed by the same CC
                                    // merge and read-only grant.
                                    if (objCM.CustomPermission == "No")
                                    {
                                        arrApprovers = (objCM.ReadWritePermissions + ";" + assignedTo).Split(';');
                                        arrApprovers = arrApprovers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                                        objCM.ReadWritePermissions = String.Join("; ", arrApprovers);
                                    }
                                    else
                                    {
                                        string[] arrNewUsers = assignedTo.Split(';').ToArray();
                                        arrNewUsers = arrNewUsers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();

                                        List<string> newARUsers = new List<string>();
                                        foreach (string au in arrNewUsers)
                                        {
                                            if ((!objCM.FullControlPermissions.Split(';').Where(FCUL => !string.IsNullOrEmpty(FCUL)).Select(FCUL => FCUL.Trim()).Distinct().ToArray().Contains(au))
                                                && (!objCM.ReadWritePermissions.Split(';').Where(RWUL => !string.IsNullOrEmpty(RWUL)).Select(RWUL => RWUL.Trim()).Distinct().ToArray().Contains(au))
                                                && (!objCM.ReadOnlyPermissions.Split(';').Where(ROUL => !string.IsNullOrEmpty(ROUL)).Select(ROUL => ROUL.Trim()).Distinct().ToArray().Contains(au)))
                                            {
                                                newARUsers.Add(au);
                                            }
                                        }

                                        arrApprovers = (objCM.ReadWritePermissions + ";" + String.Join(";", newARUsers)).Split(';');
                                        arrApprovers = arrApprovers.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                                        objCM.ReadWritePermissions = String.Join("; ", arrApprovers);
                                    }
                                    
                                    objCM.Modified = DateTime.Now;
                                    objCM.CCUsers = objCM.CCUsers + ";" + workflow.CCs;
                                    objCM.CCUsers = String.Join(";", objCM.CCUsers.Split(';').Where(CC => !String.IsNullOrEmpty(CC)).Select(CC => CC.Trim()).Distinct().ToArray());
                                    string[] vstrPermissionUsers = (objCM.FullControlPermissions + ";" + objCM.ReadWritePermissions + ";" + objCM.ReadOnlyPermissions).Split(';').Where(PU => !String.IsNullOrEmpty(PU)).Select(PU => PU.Trim()).Distinct().ToArray();
                                    objCM.ReadOnlyPermissions = objCM.ReadOnlyPermissions + ";" + String.Join(";", objCM.CCUsers.Split(';').Except(vstrPermissionUsers));

                                    // Saved under the amendment's ContractID. No contract activity
                                    // or status message is queued in this branch.
                                    objContractMng.UpdateContract(workflow.PartitionKey, objAM.ContractID, objCM, true);
                                }

                                //queue update
                                string message = "";
                                // One DocumentPermission message per amendment names only the
                                // tenant and the amendment's contract ID, which is empty for a
                                // stand-alone amendment.
                                message += "<Message>";
                                message += "<TenantID>" + workflow.PartitionKey + "</TenantID>";
                                message += "<DocumentURL></DocumentURL>";
                                message += "<DocumentID></DocumentID>";
                                message += "<ContractID>" + objAM.ContractID + "</ContractID>";
                                message += "<Document>DocumentPermission</Document>";
                                message += "</Message>";

                                objQueueStorageHanlder.InsertMessage(message);
                                message = "";
                                // The shared activity entity is written once per amendment, after
                                // its save and message.
                                UActivityMng.CreateUserActivity(workflow.PartitionKey, objUA);
                            }
                        }
                    }
                }
                //end of Amendments flow
            }
            catch (Exception ex)
            {
                // The error logger is created on first use. The failure is logged as critical and
                // swallowed, and the partly updated workflow is returned.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                //Logged as ERROR and Module as 105
                objErrorLog.LogError(ex, "WorkflowManager : UpdateItemOnTaskCreated", "", LogPriority.Critical.ToString(), ModuleType._105.ToString(), LogType._201.ToString(), new string[] { "", "", "", "", "" });
            }

            return workflow;
        }

        private static string JsStringContent(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            System.Text.StringBuilder sb = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                if ((c < 128 && char.IsLetterOrDigit(c)) || c == ' ')
                    sb.Append(c);
                else
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
            }
            return sb.ToString();
        }
        #endregion
    }
}
