/*
 * Puts a stopped workflow back into progress and tells downstream consumers about each change. The
 * workflow is loaded first, and its Object value picks the contract ID and action name that every
 * queued XML message carries. Tasks are reopened next: all Stopped and Rejected tasks, or only the
 * most recently completed Rejected task when none are Stopped. Only if a task was reopened does it
 * go on to reopen the Stopped stages and the workflow, write a history entry, and run the
 * type-specific work. That work is updates to the contract, document, request or amendment, plus
 * user activities. Any exception is logged and turned into a false result, and changes written
 * before the failure stay in place.
 */
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.CounterpartyManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;

namespace Cyvivik.eContracts365.WorkflowManager
{
    public partial class WorkflowManager
    {
        #region Restart Workflow from Stop

        /// <summary>
        /// This method Restarts the Workflow, which is currently in Stopped status
        /// </summary>
        /// <param name="tenantID"></param>
        /// <param name="workflowID"></param>
        /// <param name="notes"></param>
        /// <param name="RestartedBy"></param>
        /// <returns></returns>
        public bool RestartWorkflowFromStop(string tenantID, string workflowID, string notes, string RestartedBy = "")
        {
            try
            {
                // Created lazily on first use and kept on the instance, so later calls reuse the
                // same handler.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                WorkflowEntity objWorkflowEntity = null;
                // A null result fails the type test below, so a missing workflow skips every step
                // and the method still returns true.
                objWorkflowEntity = GetWorkflowDetail(tenantID, workflowID);
                if (objWorkflowEntity is WorkflowEntity)
                {
                    string objectID = string.Empty;
                    string actionType = string.Empty;

                    // Each branch fills objectID and actionType for the queue messages. An Object
                    // value outside these four leaves both empty, and the messages then carry
                    // empty ContractID and Action elements.
                    if (objWorkflowEntity.Object == "Contracts")
                    {
                        objectID = objWorkflowEntity.ObjectID;
                        actionType = "ContractApproval";
                    }
                    else if (objWorkflowEntity.Object == "Documents")
                    {
                        DocumentManager.DocumentManager objDoc = new DocumentManager.DocumentManager();
                        // The contract of the first listed document stands for the whole review.
                        // For an ObjectID of "D7;D8" the ContractID of D7 is used.
                        objectID = objDoc.GetDocumentDetails(tenantID, FirstDocumentID(objWorkflowEntity.ObjectID)).ContractID;
                        actionType = "DocumentReview";
                    }
                    else if (objWorkflowEntity.Object == "Requests")
                    {
                        objectID = objWorkflowEntity.ObjectID;
                        actionType = "RequestApproval";
                    }
                    else if (objWorkflowEntity.Object == "Amendments")
                    {
                        General.General objGeneral = new General.General();
                        // An amendment lookup that yields nothing leaves objectID empty, while
                        // actionType is still set.
                        AmendmentsEntity objAmendmentsEntity = objGeneral.GetAmendmentDetails(tenantID, objWorkflowEntity.ObjectID).FirstOrDefault();
                        if (objAmendmentsEntity != null)
                            objectID = objAmendmentsEntity.ContractID;
                        actionType = "AmendmentApproval";
                    }

                    // Set only when at least one task is reopened. Stages, the workflow record,
                    // history and the type-specific updates all depend on it.
                    bool IsUpdated = false;

                    List<WorkflowTaskEntity> objTaskList = new List<WorkflowTaskEntity>();
                    List<WorkflowTaskEntity> objRejectedTaskList = new List<WorkflowTaskEntity>();
                    // Stays null unless a task is reopened, and both such paths assign it before
                    // IsUpdated becomes true. The stage loop therefore never sees null.
                    IEnumerable<WorkflowStageEntity> objStageList = null;

                    // Stopped tasks decide the path. If any exist, every Stopped and every
                    // Rejected task is reopened. Otherwise only one Rejected task is reopened.
                    objTaskList = GetWorkflowTasks(tenantID, workflowID, string.Empty, "Stopped").ToList();
                    if (objTaskList.Count() > 0)
                    {
                        objRejectedTaskList = GetWorkflowTasks(tenantID, workflowID, string.Empty, "Rejected").ToList();
                        // Rejected tasks join the same loop, so they get the same status,
                        // notification and queue message as the stopped ones.
                        objTaskList.AddRange(objRejectedTaskList);

                        foreach (WorkflowTaskEntity objTask in objTaskList)
                        {
                            // The status is changed before the update so that the stored task and
                            // the ItemStatus in the message below both read "In Progress".
                            objTask.Status = "In Progress";
                            UpdateWorkflowTask(tenantID, objTask);
                            // Each reopened task gets its own notification, built from the
                            // workflow's object type and ID and its SendSummary setting.
                            SendTaskNotification(objWorkflowEntity.Object, objWorkflowEntity.ObjectID, objTask, objWorkflowEntity.SendSummary);
                            IsUpdated = true;

                            string strMsg = string.Empty;
                            strMsg += "<Message>";
                            strMsg += "<TenantID>" + tenantID + "</TenantID>";
                            strMsg += "<ItemID>" + objTask.RowKey + "</ItemID>";
                            strMsg += "<ContractID>" + objectID + "</ContractID>";
                            strMsg += "<Action>" + actionType + "</Action>";
                            strMsg += "<ItemStatus>" + objTask.Status + "</ItemStatus>";
                            strMsg += "<ItemCategory>WorkflowTask</ItemCategory>";
                            // Concatenating the bool writes its ToString form, so the element
                            // reads <isUpdate>True</isUpdate>.
                            strMsg += "<isUpdate>" + true + "</isUpdate>";
                            strMsg += "<Contract>ContractActivity</Contract>";
                            strMsg += "</Message>";
                            // One message is queued per reopened task, with ItemCategory
                            // WorkflowTask and the task's RowKey as ItemID.
                            objQueueStorage.InsertMessage(strMsg);
                            strMsg = "";
                        }
                        // Stages are fetched only after the task loop finishes, and only those
                        // still in Stopped status are reopened later.
                        objStageList = GetWorkflowStages(tenantID, workflowID, "Stopped");
                    }
                    else
                    {
                        // The fallback path runs when no task is in Stopped status.
                        objTaskList = GetWorkflowTasks(tenantID, workflowID, string.Empty, "Rejected").ToList();
                        if (objTaskList.Count() > 0)
                        {
                            // The newest completion comes first. If two tasks were rejected at
                            // 10:00 and 11:00, the 11:00 task is the one reopened and the other
                            // stays Rejected.
                            objTaskList = objTaskList.OrderByDescending(t => t.CompletedDate).ToList();
                            WorkflowTaskEntity objTask = objTaskList.FirstOrDefault();
                            objTask.Status = "In Progress";
                            UpdateWorkflowTask(tenantID, objTask);
                            SendTaskNotification(objWorkflowEntity.Object, objWorkflowEntity.ObjectID, objTask, objWorkflowEntity.SendSummary);
                            IsUpdated = true;
                            // The stage lookup here comes before the queue message. The
                            // Stopped-stage set is the same as on the other path.
                            objStageList = GetWorkflowStages(tenantID, workflowID, "Stopped");
                            string strMsg = string.Empty;
                            strMsg += "<Message>";
                            strMsg += "<TenantID>" + tenantID + "</TenantID>";
                            strMsg += "<ItemID>" + objTask.RowKey + "</ItemID>";
                            strMsg += "<ContractID>" + objectID + "</ContractID>";
                            strMsg += "<Action>" + actionType + "</Action>";
                            strMsg += "<ItemStatus>" + objTask.Status + "</ItemStatus>";
                            strMsg += "<ItemCategory>WorkflowTask</ItemCategory>";
                            strMsg += "<isUpdate>" + true + "</isUpdate>";
                            strMsg += "<Contract>ContractActivity</Contract>";
                            strMsg += "</Message>";
                            // The message has the same shape as the one in the multi-task loop, so
                            // consumers cannot tell which path reopened the task.
                            objQueueStorage.InsertMessage(strMsg);
                            strMsg = "";
                        }
                    }

                    if (IsUpdated)
                    {
                        // Every stage returned as Stopped is reopened, and each one gets its own
                        // WorkflowStage message.
                        foreach (WorkflowStageEntity objStage in objStageList)
                        {
                            objStage.Status = "In Progress";
                            UpdateWorkflowStage(tenantID, objStage);

                            string strMsg = string.Empty;
                            strMsg += "<Message>";
                            strMsg += "<TenantID>" + tenantID + "</TenantID>";
                            strMsg += "<ItemID>" + objStage.RowKey + "</ItemID>";
                            strMsg += "<ContractID>" + objectID + "</ContractID>";
                            strMsg += "<Action>" + actionType + "</Action>";
                            strMsg += "<ItemStatus>" + objStage.Status + "</ItemStatus>";
                            strMsg += "<ItemCategory>WorkflowStage</ItemCategory>";
                            strMsg += "<isUpdate>" + true + "</isUpdate>";
                            strMsg += "<Contract>ContractActivity</Contract>";
                            strMsg += "</Message>";
                            objQueueStorage.InsertMessage(strMsg);
                            strMsg = "";
                        }

                        // The workflow record is updated only after its tasks and stages, so its
                        // status change is the last of the three to be stored.
                        objWorkflowEntity.Status = "In Progress";
                        UpdateWorkflow(tenantID, objWorkflowEntity, "");

                        string strMsgWF = string.Empty;
                        strMsgWF += "<Message>";
                        strMsgWF += "<TenantID>" + tenantID + "</TenantID>";
                        strMsgWF += "<ItemID>" + objWorkflowEntity.RowKey + "</ItemID>";
                        strMsgWF += "<ContractID>" + objectID + "</ContractID>";
                        strMsgWF += "<Action>" + actionType + "</Action>";
                        strMsgWF += "<ItemStatus>" + objWorkflowEntity.Status + "</ItemStatus>";
                        strMsgWF += "<ItemCategory>Workflow</ItemCategory>";
                        strMsgWF += "<isUpdate>" + true + "</isUpdate>";
                        strMsgWF += "<Contract>ContractActivity</Contract>";
                        strMsgWF += "</Message>";
                        // The workflow-level message uses the workflow RowKey as ItemID and the
                        // category Workflow.
                        objQueueStorage.InsertMessage(strMsgWF);
                        strMsgWF = "";

                        //Inserting workflow history
                        WorkflowHistoryEntity objHistoryEntity = new WorkflowHistoryEntity();
                        objHistoryEntity.WorkflowID = workflowID;
                        // RestartedBy defaults to an empty string, so a call without it credits
                        // the workflow's Initiator in both Title and User.
                        if (string.IsNullOrEmpty(RestartedBy))
                            objHistoryEntity.Title = objWorkflowEntity.Initiator + " restarted Workflow";
                        else
                            objHistoryEntity.Title = RestartedBy + " restarted Workflow";
                        // The caller's notes are stored as the history description without change.
                        objHistoryEntity.Description = notes;
                        if (string.IsNullOrEmpty(RestartedBy))
                            objHistoryEntity.User = objWorkflowEntity.Initiator;
                        else
                            objHistoryEntity.User = RestartedBy;
                        objHistoryEntity.Type = "Activity";
                        AddWorkflowHistory(tenantID, objHistoryEntity);



                        // Type-specific work is chosen by WorkflowType for contracts and document
                        // reviews, but by Object for requests.
                        if (objWorkflowEntity.WorkflowType == "Contract Approval")
                        {
                            ContractsEntity objContract = null;
                            // A null contract would throw at the ContractTitle read below, and the
                            // catch would then return false after the workflow had already been
                            // reopened.
                            objContract = GetContractDetails(tenantID, objWorkflowEntity.ObjectID);

                            //Creating contract Activity
                            UserActivityEntity objActivityEntity = new UserActivityEntity();
                            objActivityEntity.ActionType = "Workflow";
                            objActivityEntity.Activity = "Contract approval restarted : " + objContract.ContractTitle;
                            objActivityEntity.Object = "Contract";
                            objActivityEntity.ObjectID = objContract.RowKey;
                            objActivityEntity.ParentObject = "";
                            objActivityEntity.ParentObjectID = "";
                            // Activities from this method are credited to "Auto" rather than to
                            // RestartedBy.
                            objActivityEntity.UserID = "Auto";

                            // The contract status changes only when the workflow auto-updates
                            // statuses and the contract is not finalized. A finalized contract
                            // keeps its status, but still gets the activity.
                            if (objWorkflowEntity.AutoUpdateStatus == "Yes" && objContract.IsFinalized != "Yes")
                            {
                                //Updating Contract status
                                objContract.PreviousStatus = objContract.Status;
                                objContract.Status = "Awaiting Approval";
                                objContract.Modified = DateTime.Now;
                                UpdateContract(tenantID, objContract.RowKey, objContract);

                                strMsgWF = string.Empty;
                                strMsgWF += "<Message>";
                                strMsgWF += "<TenantID>" + tenantID + "</TenantID>";
                                // The title is escaped with SecurityElement.Escape because it is
                                // free text placed inside the XML. A title like "A & B" becomes "A
                                // &amp; B".
                                strMsgWF += "<ItemTitle>" + SecurityElement.Escape(objContract.ContractTitle) + "</ItemTitle>";
                                strMsgWF += "<ItemID>" + objContract.RowKey + "</ItemID>";
                                strMsgWF += "<ParentItemID></ParentItemID>";
                                strMsgWF += "<ParentItemName></ParentItemName>";
                                strMsgWF += "<ContractID>" + objContract.RowKey + "</ContractID>";
                                // The message reuses the ContractCreation action with isUpdate
                                // False, which is the shape used for status-change messages in
                                // this method.
                                strMsgWF += "<Action>ContractCreation</Action>";
                                strMsgWF += "<User>Auto</User>";
                                strMsgWF += "<ItemStatus>" + objContract.Status + "</ItemStatus>";
                                if (objContract.IsFinalized != "Yes")
                                    strMsgWF += "<ItemCategory>PipelineStatus</ItemCategory>";
                                else
                                    strMsgWF += "<ItemCategory>ContractStatus</ItemCategory>";
                                // DateTime.Now is turned into text with the current culture's
                                // default format, so the date layout depends on the server's
                                // culture.
                                strMsgWF += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                                strMsgWF += "<isUpdate>" + false + "</isUpdate>";
                                strMsgWF += "<Contract>ContractActivity</Contract>";
                                strMsgWF += "</Message>";
                                objQueueStorage.InsertMessage(strMsgWF);
                                strMsgWF = "";
                            }

                            //Creating activity
                            UserActivityManager objActivMng = new UserActivityManager();
                            // The activity is created whether or not the contract status changed.
                            objActivMng.CreateUserActivity(tenantID, objActivityEntity);

                        }
                        else if (objWorkflowEntity.WorkflowType == "Document Review")
                        {
                            //Creating Document review Activity
                            UserActivityEntity objActivityEntity = new UserActivityEntity();
                            objActivityEntity.ActionType = "Workflow";
                            objActivityEntity.Object = "Document";
                            objActivityEntity.UserID = "Auto";
                            UserActivityManager objActivMng = new UserActivityManager();

                            int count = 0;
                            ContractManager.ContractManager objContractMng = new ContractManager.ContractManager();
                            ContractsEntity objContract = null;
                            DocumentManager.DocumentManager objDocMng = new DocumentManager.DocumentManager();
                            DocumentEntity objDocument = null;
                            string prevDocStatus = string.Empty;
                            bool Updated = false;
                            // ObjectID holds document IDs separated by ';'. For "D1; ;D2" the
                            // blank middle entry is skipped, and D1 and D2 are each processed.
                            foreach (string val in objWorkflowEntity.ObjectID.Split(';'))
                            {
                                if (!string.IsNullOrEmpty(val.Trim()))
                                {
                                    objDocument = null;
                                    objContract = null;
                                    // The workflow's PartitionKey is passed as the tenant when
                                    // loading documents and contracts in this branch.
                                    objDocument = objDocMng.GetDocumentDetails(objWorkflowEntity.PartitionKey, val.Trim());
                                    objActivityEntity.Activity = objWorkflowEntity.WorkflowType + " restarted : " + objDocument.DocumentName;
                                    objActivityEntity.ObjectID = objDocument.RowKey;


                                    if (objWorkflowEntity.AutoUpdateStatus == "Yes")
                                    {
                                        // The old status is captured only when auto-update is on,
                                        // so prevDocStatus stays empty otherwise.
                                        prevDocStatus = objDocument.DocumentStatus;
                                        objDocument.DocumentStatus = "Awaiting Review";
                                        Updated = true;
                                    }
                                    // ReviewWorkflow is set to "In Progress" for every document,
                                    // even when auto-update is off and DocumentStatus is left
                                    // alone.
                                    objDocument.ReviewWorkflow = "In Progress";

                                    UpdateDocument(tenantID, objDocument.RowKey, objDocument);
                                    // Updated is set per loop but never reset, and
                                    // AutoUpdateStatus is the same for every document. So it is
                                    // either true for all documents or false for all.
                                    if (Updated)
                                    {
                                        // A status-change message goes out only if the status
                                        // really moved. "Draft" becomes "Awaiting Review" and
                                        // sends one, while a document already in "Awaiting Review"
                                        // sends none.
                                        if (prevDocStatus != objDocument.DocumentStatus)
                                        {
                                            ContractManager.ContractManager objContMng = new ContractManager.ContractManager();

                                            string strMsg = string.Empty;
                                            //To Dispay document Activity "Document Awaiting review"
                                            strMsg = "";
                                            strMsg += "<Message>";
                                            strMsg += "<TenantID>" + tenantID + "</TenantID>";
                                            // The URL is escaped because it is placed in the XML
                                            // body. IDs and statuses are inserted as they are.
                                            strMsg += "<DocumentURL>" + SecurityElement.Escape(objDocument.DocumentUrl) + "</DocumentURL>";
                                            strMsg += "<DocumentID>" + objDocument.RowKey + "</DocumentID>";
                                            strMsg += "<ContractID>" + objDocument.ContractID + "</ContractID>";
                                            strMsg += "<PrevStatus>" + prevDocStatus + "</PrevStatus>";
                                            strMsg += "<CurStatus>" + objDocument.DocumentStatus + "</CurStatus>";
                                            strMsg += "<Contract>DocumentStatusUpdated</Contract>";
                                            strMsg += "</Message>";
                                            // Document status changes go through
                                            // ContractManager.AddContractMessage, not the
                                            // workflow's own queue.
                                            objContMng.AddContractMessage(strMsg);
                                        }
                                    }
                                    //Creating Activity and Updating Contract status
                                    if (!string.IsNullOrEmpty(objDocument.ContractID) && count == 0)
                                    {
                                        ++count;
                                        if (objWorkflowEntity.AutoUpdateStatus == "Yes")
                                        {
                                            // The contract is looked up by its ID through
                                            // ContractManager, with the other lookup arguments
                                            // left empty.
                                            objContract = objContractMng.GetContractDetails(objWorkflowEntity.PartitionKey, string.Empty, objDocument.ContractID, string.Empty, string.Empty);
                                            // A missing or finalized contract keeps its status,
                                            // but the parent fields below are still set for the
                                            // activity.
                                            if (objContract != null && objContract.IsFinalized != "Yes")
                                            {
                                                objContract.PreviousStatus = objContract.Status;
                                                objContract.Status = "Awaiting Review";
                                                objContract.Modified = DateTime.Now;
                                                // As with contract approvals, PreviousStatus is kept
                                                // first so that the earlier pipeline status is not
                                                // lost.
                                                UpdateContract(tenantID, objContract.RowKey, objContract);

                                                string strMsg = string.Empty;
                                                strMsg += "<Message>";
                                                strMsg += "<TenantID>" + tenantID + "</TenantID>";
                                                strMsg += "<ItemTitle>" + SecurityElement.Escape(objContract.ContractTitle) + "</ItemTitle>";
                                                strMsg += "<ItemID>" + objContract.RowKey + "</ItemID>";
                                                strMsg += "<ParentItemID></ParentItemID>";
                                                strMsg += "<ParentItemName></ParentItemName>";
                                                strMsg += "<ContractID>" + objContract.RowKey + "</ContractID>";
                                                strMsg += "<Action>ContractCreation</Action>";
                                                strMsg += "<User>Auto</User>";
                                                strMsg += "<ItemStatus>" + objContract.Status + "</ItemStatus>";
                                                if (objContract.IsFinalized != "Yes")
                                                    strMsg += "<ItemCategory>PipelineStatus</ItemCategory>";
                                                else
                                                    strMsg += "<ItemCategory>ContractStatus</ItemCategory>";
                                                strMsg += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                                                strMsg += "<isUpdate>" + false + "</isUpdate>";
                                                strMsg += "<Contract>ContractActivity</Contract>";
                                                strMsg += "</Message>";
                                                objQueueStorage.InsertMessage(strMsg);
                                                strMsg = "";

                                            }
                                            // These parent fields are set only inside the
                                            // first-contract block. Because the activity object is
                                            // shared, the same parent values remain on activities
                                            // for later documents.
                                            objActivityEntity.ParentObject = "Contract";
                                            objActivityEntity.ParentObjectID = objDocument.ContractID;
                                        }
                                    }
                                    // One activity is created per non-blank document ID, whether
                                    // its status changed or not.
                                    objActivMng.CreateUserActivity(objWorkflowEntity.PartitionKey, objActivityEntity);
                                }
                            }
                        }
                        else if (objWorkflowEntity.Object == "Requests")
                        {
                            RequestEntity objRequest = null;
                            // A missing request would throw at the RequestTitle read below, which
                            // the catch turns into a false result.
                            objRequest = GetRequestDetails(tenantID, objWorkflowEntity.ObjectID, string.Empty);

                            //Creating Request Activity
                            UserActivityEntity objActivityEntity = new UserActivityEntity();
                            objActivityEntity.ActionType = "Workflow";
                            objActivityEntity.Activity = objWorkflowEntity.WorkflowType + " restarted : " + objRequest.RequestTitle;
                            objActivityEntity.Object = "Request";
                            objActivityEntity.ObjectID = objRequest.RowKey;
                            objActivityEntity.ParentObject = "";
                            objActivityEntity.ParentObjectID = "";
                            objActivityEntity.UserID = "Auto";

                            if (objWorkflowEntity.AutoUpdateStatus == "Yes")
                            {
                                // The previous status is recorded before any change. For a Request
                                // Approval on a "Completed" request, it ends up equal to the
                                // unchanged status.
                                objRequest.PreviousStatus = objRequest.Status;

                                // Request Approval workflows move the request to "Awaiting
                                // Approval" unless it is already "Completed". Any other workflow
                                // type on a request resets it to "New".
                                if (objWorkflowEntity.WorkflowType == "Request Approval")
                                {
                                    if (objRequest.Status != "Completed")
                                    {
                                        objRequest.Status = "Awaiting Approval";
                                    }
                                }
                                else
                                {
                                    objRequest.Status = "New";
                                }
                                // The request manager is created lazily and kept on the instance,
                                // in the same way as the table storage handler.
                                if (objReqMng == null)
                                {
                                    objReqMng = new RequestManager.RequestManager();
                                }
                                objReqMng.UpdateRequest(tenantID, objRequest.RowKey, objRequest);

                                string strMsg = string.Empty;
                                strMsg += "<Message>";
                                // The tenant here is taken from the workflow's PartitionKey, and
                                // the request's RowKey fills the ContractID element.
                                strMsg += "<TenantID>" + objWorkflowEntity.PartitionKey + "</TenantID>";
                                strMsg += "<ItemTitle>" + SecurityElement.Escape(objRequest.RequestTitle) + " </ItemTitle>";
                                strMsg += "<ItemID>" + objRequest.RowKey + "</ItemID>";
                                strMsg += "<ParentItemID></ParentItemID>";
                                strMsg += "<ParentItemName></ParentItemName>";
                                strMsg += "<ContractID>" + objRequest.RowKey + "</ContractID>";
                                strMsg += "<Action>ContractCreation</Action>";
                                // The initiator is escaped because the name goes inside the XML,
                                // and it is credited as User in place of "Auto".
                                strMsg += "<User>" + SecurityElement.Escape(objWorkflowEntity.Initiator) + "</User>";
                                strMsg += "<ItemStatus>" + objRequest.Status + "</ItemStatus>";
                                // ItemCategory RequestStatus sets this message apart from the
                                // contract PipelineStatus and ContractStatus messages.
                                strMsg += "<ItemCategory>RequestStatus</ItemCategory>";
                                strMsg += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                                strMsg += "<isUpdate>" + false + "</isUpdate>";
                                strMsg += "<Contract>ContractActivity</Contract>";
                                strMsg += "</Message>";
                                objQueueStorage.InsertMessage(strMsg);
                                strMsg = "";
                            }

                            //Creating activity
                            UserActivityManager objActivMng = new UserActivityManager();
                            // As in the other branches, the activity is created whether or not the
                            // status changed.
                            objActivMng.CreateUserActivity(tenantID, objActivityEntity);

                        }
                        // This check stands apart from the chain above and runs whenever
                        // WorkflowType is "Amendment Approval".
                        if (objWorkflowEntity.WorkflowType == "Amendment Approval")
                        {
                            General.General objGeneral = new General.General();
                            // The first matching amendment is used. If none is found, reading
                            // AmendmentTitle below throws, and the method returns false from the
                            // catch.
                            AmendmentsEntity objAmendmentsEntity = objGeneral.GetAmendmentDetails(tenantID, objWorkflowEntity.ObjectID).FirstOrDefault();
                            //Creating Activity for Amendment Approval

                            UserActivityEntity objActivityEntity = new UserActivityEntity();
                            objActivityEntity.ActionType = "Workflow";
                            // The activity is filed under the amendment, with its contract as the
                            // parent object.
                            objActivityEntity.Activity = "Amendment Approval restarted : " + objAmendmentsEntity.AmendmentTitle;
                            objActivityEntity.Object = "Amendment";
                            objActivityEntity.ObjectID = objAmendmentsEntity.RowKey;
                            objActivityEntity.ParentObject = "Contract";
                            objActivityEntity.ParentObjectID = objAmendmentsEntity.ContractID;
                            objActivityEntity.UserID = "Auto";

                            if (objWorkflowEntity.AutoUpdateStatus == "Yes")
                            {
                                // Unlike contracts and requests, the amendment's earlier status is
                                // not copied anywhere before it is replaced.
                                objAmendmentsEntity.Status = "Awaiting Approval";
                                objAmendmentsEntity.Modified = DateTime.Now;
                                // The amendment is saved through the same General instance that
                                // loaded it.
                                objGeneral.UpdateAmendment(tenantID, objAmendmentsEntity.RowKey, objAmendmentsEntity);

                            }
                            UserActivityManager objActivMng = new UserActivityManager();
                            // The activity is created whether or not auto-update changed the
                            // amendment.
                            objActivMng.CreateUserActivity(tenantID, objActivityEntity);
                        }
                    }
                }
                // True is returned whenever no exception occurs, including when the workflow was
                // not found or no task was reopened.
                return true;
            }
            catch (Exception ex)
            {
                // The error logger is created lazily here, so a failure is still logged even if it
                // was never set up.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The log entry records the method name, tenant and workflow ID, so it can be
                // traced back to a single restart call.
                objErrorLog.LogError(ex, "WorkflowManager : RestartWorkflowFromStop", tenantID, workflowID);
                // False only reports that an exception happened. Updates and queue messages sent
                // before it are not rolled back.
                return false;
            }
        }
        #endregion

        /// <summary>
        /// A document review's ObjectID lists its document IDs separated by ';'; the first one
        /// stands for the review when its document or contract is looked up.
        /// </summary>
        private static string FirstDocumentID(string objectID)
        {
            // Whitespace-only entries are skipped and the first real one is trimmed, so " ;D7 ;D8"
            // yields "D7". A list with no non-blank entry makes First throw, and the caller's
            // catch then returns false.
            return objectID.Split(';').First(s => !string.IsNullOrEmpty(s.Trim())).Trim();
        }
    }
}
