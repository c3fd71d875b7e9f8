/*
 * Works out a display status for a request or a contract from its activity records and the tasks
 * under each activity, and saves workflow records to the "Workflows" table. Both status methods
 * load the activities and flag finished activities as "Rejected" when any of their tasks was
 * cancelled, rejected or stopped. They then pick a status in tiers: an in-progress auto-updating
 * activity comes first, then the most recently modified completed or restarted activity. The last
 * fallbacks are the record's PreviousStatus, the caller's WorkflowStatus, and finally "New". Every
 * method logs failures through the class's shared objErrorLog, and both status methods return
 * "New" on any error.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.RequestManager;

namespace Cyvivik.eContracts365.WorkflowManager
{
    public partial class WorkflowManager
    {
        #region Workflow Request

        /// <summary>
        /// Only activities of type "Request Approval" or "Request Review" with AutoUpdateStatus
        /// "Yes" decide the result. WorkflowStatus is used only when the request's PreviousStatus
        /// is null or empty.
        /// </summary>
        public string GetRequestStatus(string accountid, RequestEntity Requestrec, string WorkflowStatus)
        {
            string Request_Status = string.Empty;
            try
            {
                RequestManager.RequestManager objRequestManager = new RequestManager.RequestManager();
                var lstActivity = objRequestManager.GetRequestActivity(accountid, Requestrec.RowKey);

                // FirstOrDefault takes the first match in list order, not the latest by Modified.
                // Both picks happen before the rejection pass below, which only rewrites success
                // statuses, so an "In Progress" activity picked here is never altered by it.
                var ApprovalActivity = lstActivity.FirstOrDefault(x => x.ActivityType == "Request Approval" && x.Status == "In Progress" && x.AutoUpdateStatus == "Yes");
                var ReviewActivity = lstActivity.FirstOrDefault(x => x.ActivityType == "Request Review" && x.Status == "In Progress" && x.AutoUpdateStatus == "Yes");

                // Present-tense "Approve" and "Review" are accepted alongside the past-tense
                // forms, so an activity holding any of these seven strings counts as finished.
                List<string> successStatus = new List<string> { "Complete", "Negotiation Complete", "Completed", "Approved", "Reviewed", "Approve", "Review" };
                List<string> RejectedStatus = new List<string> { "Cancelled", "Rejected", "Stopped" };
                IEnumerable<RequestManager.RequestActivity> WorkflowStatuslist = null;
                WorkflowStatuslist = lstActivity;
                // lstActivity has already been enumerated by FirstOrDefault above, so a null list
                // throws there and reaches the catch, which returns "New".
                if (WorkflowStatuslist != null)
                {
                    foreach (var item in WorkflowStatuslist)
                    {
                        // One task lookup is made per activity. The two empty strings are passed
                        // to GetWorkflowTasks as given.
                        var Tasks = GetWorkflowTasks(accountid, item.RowKey, "", "");
                        Tasks = Tasks.Where(x => RejectedStatus.Contains(x.Status));
                        if (Tasks.Count() != 0)
                        {
                            // Only a finished activity is relabelled. For example, an "Approved"
                            // activity with one "Stopped" task becomes "Rejected" on that object.
                            // Later queries that see the same objects then skip it as completed
                            // and can pick it up in the rejected tier instead.
                            if (successStatus.Contains(item.Status))
                                item.Status = "Rejected";
                        }
                    }
                }

                // When nothing is in progress, three tiers are tried in order (completed, then
                // restarted, then rejected), each taking the activity with the newest Modified
                // value.
                if (ApprovalActivity == null && ReviewActivity == null)
                {
                    var ActiveActivity = lstActivity.Where(x => (x.ActivityType == "Request Approval" || x.ActivityType == "Request Review") && successStatus.Contains(x.Status) && x.AutoUpdateStatus == "Yes").Select(x => x).OrderByDescending(x => x.Modified).FirstOrDefault();

                    if (ActiveActivity != null)
                    {
                        if (ActiveActivity.ActivityType == "Request Approval")
                            Request_Status = "Approved";
                        else if (ActiveActivity.ActivityType == "Request Review")
                            Request_Status = "Reviewed";
                        else
                        {
                            if (!string.IsNullOrEmpty(Requestrec.PreviousStatus))
                            {
                                Request_Status = Requestrec.PreviousStatus;
                            }
                            else if (!string.IsNullOrEmpty(WorkflowStatus))
                            {
                                Request_Status = WorkflowStatus;
                            }
                            else
                                Request_Status = "New";
                        }
                    }
                    else
                    {
                        // A restarted approval or review puts the request back into its matching
                        // awaiting state.
                        var RestartAct = lstActivity.Where(x => (x.ActivityType == "Request Approval" || x.ActivityType == "Request Review") && x.Status == "Restarted" && x.AutoUpdateStatus == "Yes").Select(x => x).OrderByDescending(x => x.Modified).FirstOrDefault();
                        if (RestartAct != null)
                        {
                            if (RestartAct.ActivityType == "Request Approval")
                                Request_Status = "Awaiting Approval";
                            else if (RestartAct.ActivityType == "Request Review")
                                Request_Status = "Awaiting Review";
                            else
                            {
                                if (!string.IsNullOrEmpty(Requestrec.PreviousStatus))
                                {
                                    Request_Status = Requestrec.PreviousStatus;
                                }
                                else if (!string.IsNullOrEmpty(WorkflowStatus))
                                {
                                    Request_Status = WorkflowStatus;
                                }
                                else
                                    Request_Status = "New";
                            }
                        }
                        else
                        {
                            // A latest activity that was cancelled, rejected or stopped does not
                            // yield a rejected status. The request reverts to its earlier status
                            // instead.
                            var RejeceAct = lstActivity.Where(x => (x.ActivityType == "Request Approval" || x.ActivityType == "Request Review") && RejectedStatus.Contains(x.Status) && x.AutoUpdateStatus == "Yes").Select(x => x).OrderByDescending(x => x.Modified).FirstOrDefault();
                            if (RejeceAct != null)
                            {
                                if (!string.IsNullOrEmpty(Requestrec.PreviousStatus))
                                {
                                    Request_Status = Requestrec.PreviousStatus;
                                }
                                else if (!string.IsNullOrEmpty(WorkflowStatus))
                                {
                                    Request_Status = WorkflowStatus;
                                }
                                else
                                    Request_Status = "New";
                            }
                            else
                            {
                                // No qualifying auto-update activity of either type exists, so the
                                // request is treated as new.
                                Request_Status = "New";
                            }
                        }
                    }
                }
                else if (ApprovalActivity != null && (ReviewActivity != null ? ApprovalActivity.Modified.Value.Date >= ReviewActivity.Modified.Value.Date : true))
                {
                    // When both are in progress, only the calendar dates of Modified are compared,
                    // so times within a day are ignored. With approval modified at 10:00 and
                    // review at 15:00 on the same day, this branch wins and gives "Awaiting
                    // Approval". A null Modified throws at .Value and ends in the catch with
                    // "New".
                    Request_Status = "Awaiting Approval";
                }
                else if (ReviewActivity != null && (ApprovalActivity != null ? ReviewActivity.Modified.Value.Date >= ApprovalActivity.Modified.Value.Date : true))
                {
                    // Reached when review is the only in-progress activity, or when its Modified
                    // date is strictly later than the approval's.
                    Request_Status = "Awaiting Review";
                }
                else
                {
                    if (!string.IsNullOrEmpty(Requestrec.PreviousStatus))
                    {
                        Request_Status = Requestrec.PreviousStatus;
                    }
                    else if (!string.IsNullOrEmpty(WorkflowStatus))
                    {
                        Request_Status = WorkflowStatus;
                    }
                    else
                        Request_Status = "New";
                }
            }
            catch (Exception ex)
            {
                // objErrorLog is a field shared by all methods of the class, created on the first
                // error that needs it.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "WorkflowManager : GetRequestStatus", accountid, Convert.ToString(LogPriority.Critical), Convert.ToString(ModuleType.DocumentManager), Convert.ToString(LogType.Error));

                // Any failure, including a failing task lookup for a single activity, turns the
                // whole result into "New".
                Request_Status = "New";
            }
            return Request_Status;
        }

        #endregion

        #region Workflow Contract
        /// <summary>
        /// Same tiered logic as GetRequestStatus, but every activity type except "Document Sign"
        /// takes part. Share types map to negotiation states, and all other types map to approval
        /// or review states.
        /// </summary>
        public string GetContractStatus(string accountid, ContractsEntity contract, string WorkflowStatus)
        {
            string Contract_Status = "";
            try
            {
                ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
                var lstActivity = objContractManager.GetContractActivity(accountid, contract.RowKey);

                // This catch-all pick matches any in-progress type other than share and sign,
                // review types included. Further down, the type name decides between awaiting
                // review and awaiting approval.
                Cyvivik.eContracts365.TableEntities.ContractActivity ApprovalActivity = lstActivity.FirstOrDefault(x => x.ActivityType != "Document Share" && x.ActivityType != "Contract Share" && x.ActivityType != "Document Sign" && x.Status == "In Progress" && x.AutoUpdateStatus == "Yes");
                Cyvivik.eContracts365.TableEntities.ContractActivity ShareActivity = lstActivity.FirstOrDefault(x => (x.ActivityType == "Document Share" || x.ActivityType == "Contract Share") && x.Status == "In Progress" && x.AutoUpdateStatus == "Yes");

                List<string> successStatus = new List<string> { "Complete", "Negotiation Complete", "Completed", "Approved", "Reviewed", "Approve", "Review" };
                List<string> RejectedStatus = new List<string> { "Cancelled", "Rejected", "Stopped" };
                IEnumerable<Cyvivik.eContracts365.TableEntities.ContractActivity> WorkflowStatuslist = null;
                WorkflowStatuslist = lstActivity;

                if (WorkflowStatuslist != null)
                {
                    foreach (var item in WorkflowStatuslist)
                    {
                        var Tasks = GetWorkflowTasks(accountid, item.RowKey, "", "");
                        Tasks = Tasks.Where(x => RejectedStatus.Contains(x.Status));
                        // The same in-memory relabelling as for requests: a finished activity with
                        // any cancelled, rejected or stopped task becomes "Rejected".
                        if (Tasks.Count() != 0 && successStatus.Contains(item.Status))
                        {
                            item.Status = "Rejected";
                        }
                    }
                }
                if (ShareActivity == null && ApprovalActivity == null)
                {
                    // Share types give "Negotiation Complete", the two approval types give
                    // "Approved", and "Document Review" gives "Reviewed". Any other type falls
                    // back to PreviousStatus, then WorkflowStatus, then "New".
                    var CompleteActivity = lstActivity.Where(x => x.ActivityType != "Document Sign" && successStatus.Contains(x.Status) && x.AutoUpdateStatus == "Yes").Select(x => x).OrderByDescending(x => x.Modified).FirstOrDefault();
                    if (CompleteActivity != null)
                    {
                        if (CompleteActivity.ActivityType == "Document Share" || CompleteActivity.ActivityType == "Contract Share")
                            Contract_Status = "Negotiation Complete";
                        else if (CompleteActivity.ActivityType == "Request Approval" || CompleteActivity.ActivityType == "Contract Approval")
                            Contract_Status = "Approved";
                        else if (CompleteActivity.ActivityType == "Document Review")
                            Contract_Status = "Reviewed";
                        else
                        {
                            if (!string.IsNullOrEmpty(contract.PreviousStatus))
                            {
                                Contract_Status = contract.PreviousStatus;
                            }
                            else if (!string.IsNullOrEmpty(WorkflowStatus))
                            {
                                Contract_Status = WorkflowStatus;
                            }
                            else
                                Contract_Status = "New";
                        }
                    }
                    else
                    {
                        // A restarted activity whose type is not one of the five named below sets
                        // nothing, so the method returns Contract_Status at its empty initial
                        // value.
                        var RestartAct = lstActivity.Where(x => x.ActivityType != "Document Sign" && x.Status == "Restarted" && x.AutoUpdateStatus == "Yes").Select(x => x).OrderByDescending(x => x.Modified).FirstOrDefault();
                        if (RestartAct != null)
                        {
                            if (RestartAct.ActivityType == "Document Share" || RestartAct.ActivityType == "Contract Share")
                                Contract_Status = "In Negotiation";
                            else if (RestartAct.ActivityType == "Request Approval" || RestartAct.ActivityType == "Contract Approval")
                                Contract_Status = "Awaiting Approval";
                            else if (RestartAct.ActivityType == "Document Review")
                                Contract_Status = "Awaiting Review";
                        }
                        else
                        {
                            // Unlike the request method there is no rejected tier here: without a
                            // completed or restarted activity, the contract is "New".
                            Contract_Status = "New";
                        }
                    }
                }
                else if (ShareActivity != null && (ApprovalActivity != null ? ShareActivity.Modified.Value.Date >= ApprovalActivity.Modified.Value.Date : true))
                {
                    // Dates are again compared without time, and on an equal date the share
                    // activity wins because this branch is tested first.
                    Contract_Status = "In Negotiation";
                }
                else if (ApprovalActivity != null && (ShareActivity != null ? ApprovalActivity.Modified.Value.Date >= ShareActivity.Modified.Value.Date : true))
                {
                    // The check is an ordinal, case-sensitive substring match. "Document Review"
                    // gives "Awaiting Review", while "Contract Approval" or any name without
                    // "Review" gives "Awaiting Approval".
                    if (ApprovalActivity.ActivityType.Contains("Review"))
                        Contract_Status = "Awaiting Review";
                    else
                        Contract_Status = "Awaiting Approval";
                }
                else
                {
                    if (!string.IsNullOrEmpty(contract.PreviousStatus))
                    {
                        Contract_Status = contract.PreviousStatus;
                    }
                    else if (!string.IsNullOrEmpty(WorkflowStatus))
                    {
                        Contract_Status = WorkflowStatus;
                    }
                    else
                        Contract_Status = "New";
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "WorkflowManager : GetContractStatus", accountid, Convert.ToString(LogPriority.Critical), Convert.ToString(ModuleType.ContractManager), Convert.ToString(LogType.Error));

                Contract_Status = "New";
            }
            return Contract_Status;
        }

        #endregion

        /// <summary>
        /// The account ID becomes the PartitionKey, so workflow rows are grouped per account. Any
        /// exception is logged and not rethrown, so the caller is not told the insert failed.
        /// </summary>
        public void AddWorkflow(string accountID, WorkflowEntity workflowEntity)
        {
            try
            {
                workflowEntity.PartitionKey = accountID;
                objTableStorage.InsertItem("Workflows", workflowEntity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                System.IO.StringWriter sw = new System.IO.StringWriter();
                // The entity is serialized by its runtime type and attached to the log entry. An
                // exception thrown by the serializer itself escapes this catch block.
                XmlSerializer xs = new XmlSerializer(workflowEntity.GetType());
                xs.Serialize(sw, workflowEntity);
                string xml = sw.ToString();

                objErrorLog.LogError(ex, "WorkflowManager : AddWorkflow", accountID, Convert.ToString(LogPriority.High), Convert.ToString(ModuleType.WorkflowManager), Convert.ToString(LogType.Error), xml);
            }
        }

        /// <summary>
        /// Unlike AddWorkflow, this method does not set PartitionKey, so the entity must already
        /// carry the keys of the row being merged. StopByTest is only passed on to
        /// SendWorkflowNotification.
        /// </summary>
        public void UpdateWorkflow(string accountID, WorkflowEntity workflowEntity, string StopByTest="")
        {
            try
            {
                objTableStorage.Merge("Workflows", workflowEntity, true);

                // The notification goes out for every status other than "In Progress", and only
                // after the merge succeeds. A failed merge skips it and is logged below.
                if (workflowEntity.Status != "In Progress")
                {
                    SendWorkflowNotification(workflowEntity, StopByTest);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                System.IO.StringWriter sw = new System.IO.StringWriter();
                XmlSerializer xs = new XmlSerializer(workflowEntity.GetType());
                xs.Serialize(sw, workflowEntity);
                string xml = sw.ToString();

                objErrorLog.LogError(ex, "WorkflowManager : UpdateWorkflow", accountID, Convert.ToString(LogPriority.High), Convert.ToString(ModuleType.WorkflowManager), Convert.ToString(LogType.Error), xml);
            }
        }
    }
}
