/*
 * Fills placeholder tokens such as {Workflow Status} and {Comment Text} in alert templates, and
 * stores workflow history and task rows in the "WorkflowHistory" and "WorkflowTasks" tables.
 * Saving a history row of type "Comment", whether new or merged, leads to
 * SendTaskCommentNotification. That method loads the workflow, the account settings, the alert
 * template and the linked item, then creates one in-app notification and sends one email per
 * resolved recipient. The methods share the objTableStorage, objErrorLog and objUtilityManager
 * fields, and objErrorLog is created on first use inside each catch. Most failures are logged and
 * swallowed rather than rethrown, so callers get null, the partly filled text or nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Concurrent;
using System.Collections;
using System.Net;
using Microsoft.Azure;

using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.TableEntities;

namespace Cyvivik.eContracts365.WorkflowManager
{
    public partial class WorkflowManager
    {
        #region Common

        /// <summary>
        /// Returns the template with workflow tokens replaced. blIsTitle chooses between the
        /// workflow title and a task-details link for {Workflow URL}. A non-empty StoppedBy takes
        /// the place of the workflow status. Replacements are plain text with no HTML encoding. If
        /// anything in the try block throws, the workflow is logged as XML and the text is returned
        /// with only the replacements done so far.
        /// </summary>
        private string GenerateNotificationDescriptionWorkflow(WorkflowEntity workflowEntity, string alertText, bool blIsTitle, string SPHostUrl, string StoppedBy)
        {
            alertText = alertText.Replace("{Workflow Type}", workflowEntity.WorkflowType);
            // A null or empty business area is shown as "[Not Available]" so the token never stays
            // in the output.
            if (workflowEntity.BusinessArea != "" && workflowEntity.BusinessArea != null)
                alertText = alertText.Replace("{Business Area}", workflowEntity.BusinessArea);
            else
                alertText = alertText.Replace("{Business Area}", "[Not Available]");

            if (string.IsNullOrEmpty(StoppedBy))
                alertText = alertText.Replace("{Workflow Status}", workflowEntity.Status);
            else
                alertText = alertText.Replace("{Workflow Status}", StoppedBy);

            try
            {
                #region Participant Status
                // The task lookup only runs when the template asks for participant status. If the
                // workflow has no tasks, the {Participant Status} token is left untouched in the
                // returned text.
                if (alertText.Contains("{Participant Status}"))
                {
                    var entities = GetWorkflowTasks(workflowEntity.PartitionKey, workflowEntity.RowKey, "", "");
                    if (entities.Count() > 0)
                    {
                        List<string> ltParticipants = new List<string>();
                        // For "Cancelled", finished or cancelled tasks are listed as
                        // "name(Status)". A listed participant with no task at all becomes "name
                        // (Cancelled)". Participants who do have a task map to an empty string
                        // here, and those empty strings are removed further down.
                        if (workflowEntity.Status == "Cancelled")
                        {
                            string[] taskusers = entities.Select(a => a.AssignTo).ToArray();
                            ltParticipants = entities.Where(i => i.Status == "Approved" || i.Status == "Rejected" || i.Status == "Reviewed" || i.Status == "Cancelled").Select(i => i.AssignTo + "(" + i.Status + ")").ToList();
                            ltParticipants.AddRange(workflowEntity.Participants.Split(';').Select(i => !taskusers.Contains(i.Trim()) ? i.Trim() + " (Cancelled)" : "").ToList());
                        }
                        else if (workflowEntity.Status == "Stopped")
                        {
                            // For "Stopped", an "In Progress" task is shown as "(Stopped)".
                            // Participants with no task become "name (Stopped)". Any other
                            // workflow status lists only Approved, Rejected and Reviewed tasks.
                            string[] taskusers = entities.Select(a => a.AssignTo).ToArray();
                            ltParticipants = entities.Where(i => i.Status == "Approved" || i.Status == "Rejected" || i.Status == "Reviewed" || i.Status == "In Progress").Select(i => i.AssignTo + "(" + (i.Status == "In Progress" ? "Stopped" : i.Status) + ")").ToList();
                            ltParticipants.AddRange(workflowEntity.Participants.Split(';').Select(i => !taskusers.Contains(i.Trim()) ? i.Trim() + " (Stopped)" : "").ToList());
                        }
                        else
                            ltParticipants = entities.Where(i => i.Status == "Approved" || i.Status == "Rejected" || i.Status == "Reviewed").Select(i => i.AssignTo + "(" + i.Status + ")").ToList();

                        string Participants = "";

                        // Drops the empty strings produced for participants who already have
                        // tasks. Aggregate throws on an empty sequence, which is why it sits
                        // behind the count check.
                        ltParticipants = ltParticipants.Where(x => !string.IsNullOrEmpty(x)).ToList();
                        if (ltParticipants.Count() > 0)
                            Participants = ltParticipants.Where(a => !string.IsNullOrEmpty(a)).Aggregate((i, j) => i + "; " + j);

                        string[] arrNotAssignedUsers = entities.Where(i => i.Status == "Approved" || i.Status == "Rejected" || i.Status == "Reviewed").Select(i => i.AssignTo).ToArray();
                        arrNotAssignedUsers = arrNotAssignedUsers.Select(n => n.Trim()).Distinct().ToArray();

                        string[] participants = workflowEntity.Participants.Split(';');
                        participants = participants.Select(n => n.Trim()).Distinct().ToArray();

                        // Any participant whose trimmed name does not occur anywhere in the joined
                        // text gets "(Unassigned)". The check is a substring search on the whole
                        // string. For example, with participants "a; b; c" and only a task "a"
                        // marked Approved, the result is "a(Approved); b(Unassigned);
                        // c(Unassigned)".
                        participants = participants.Where(n => !Participants.Contains(n.Trim())).Select(n => n.Trim() + "(Unassigned)").Distinct().ToArray();
                        if (participants.Length > 0)
                        {
                            if (string.IsNullOrEmpty(Participants))
                                Participants = string.Join("; ", participants);
                            else
                                Participants = Participants + "; " + string.Join("; ", participants);
                        }

                        if (Participants != "" && Participants != null)
                            alertText = alertText.Replace("{Participant Status}", Participants);
                        else
                            alertText = alertText.Replace("{Participant Status}", "[Not Available]");
                    }
                }
                #endregion

                // Workflow-level alerts have no task or comment, so these tokens always get the
                // placeholder text.
                alertText = alertText.Replace("{Task Title}", "[Not Available]");
                alertText = alertText.Replace("{Task Due Date}", "[Not Available]");
                alertText = alertText.Replace("{Comment Text}", "[Not Available]");

                #region Replace the URL
                // Reads the "SiteUrl" cloud setting first and falls back to the web.config app
                // setting when that is empty.
                var SiteUrl = "";
                if (string.IsNullOrEmpty(SiteUrl))
                {
                    SiteUrl = CloudConfigurationManager.GetSetting("SiteUrl");
                }
                if (string.IsNullOrEmpty(SiteUrl))
                {
                    // Get the value from web.config
                    SiteUrl = Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));
                }
                if (blIsTitle)
                {
                    alertText = alertText.Replace("{Workflow URL}", workflowEntity.WorkflowTitle);
                }
                else
                {
                    // TaskID is left empty on purpose, so the link opens the workflow by its
                    // RowKey. The SharePoint host URL is added as given, with no encoding.
                    alertText = alertText.Replace("{Workflow URL}", SiteUrl + "/Activity/TaskDetails?TaskID=&WorkflowID=" + workflowEntity.RowKey + "&SPHostUrl=" + SPHostUrl);
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Logs the serialized workflow, the text as far as it got, and the title flag, so
                // the failing template can be reproduced.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(workflowEntity.GetType());
                serializer.Serialize(writer, workflowEntity);
                string serializedWorkflow = writer.ToString();
                objErrorLog.LogError(ex, "WorkflowManager : GenerateNotificationDescriptionWorkflow", "", Cyvivik.eContracts365.ErrorLogManager.LogPriority.Medium.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.UtilityManager.ToString(), Cyvivik.eContracts365.ErrorLogManager.LogType.ErrorLog.ToString(), new string[] { serializedWorkflow, alertText, blIsTitle.ToString() });
            }
            return alertText;
        }
        #endregion

        #region Worklow Report
        /// <summary>
        /// Uses the account ID as PartitionKey and a freshly generated RowKey, and stamps a UTC
        /// creation time. Any values the caller set in these fields are overwritten. The row is
        /// inserted before the notification is sent, so a notification failure is logged but does
        /// not remove the stored row.
        /// </summary>
        public void AddWorkflowHistory(string accountID, WorkflowHistoryEntity workflowHistory)
        {
            try
            {
                workflowHistory.PartitionKey = accountID;
                workflowHistory.RowKey = objTableStorage.GenerateRowKey();
                workflowHistory.CreatedDate = DateTime.UtcNow;
                objTableStorage.InsertItem("WorkflowHistory", workflowHistory, true);


                // Only comment entries notify. Other history types are stored silently.
                if (workflowHistory.Type == "Comment")
                {
                    SendTaskCommentNotification(workflowHistory);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(workflowHistory.GetType());
                serializer.Serialize(writer, workflowHistory);
                string xmlWorkFlowHistory = writer.ToString();
                objErrorLog.LogError(ex, "WorkflowManager : AddWorkflowHistory", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.Medium.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.UtilityManager.ToString(), Cyvivik.eContracts365.ErrorLogManager.LogType.ErrorLog.ToString(), new string[] { xmlWorkFlowHistory });
            }

        }

        /// <summary>
        /// Unlike the add path, RowKey is not set here, so the caller must pass the key of an
        /// existing row for the merge to work. Merging a comment sends the comment notification
        /// again.
        /// </summary>
        public void UpdateWorkflowHistory(string accountID, WorkflowHistoryEntity workflowHistory)
        {
            try
            {
                workflowHistory.PartitionKey = accountID;
                objTableStorage.Merge("WorkflowHistory", workflowHistory, true);

                if (workflowHistory.Type == "Comment")
                {
                    SendTaskCommentNotification(workflowHistory);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(workflowHistory.GetType());
                serializer.Serialize(writer, workflowHistory);
                string xmlWorkFlowHistory = writer.ToString();
                objErrorLog.LogError(ex, "WorkflowManager : UpdateWorkflowHistory", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.Medium.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.UtilityManager.ToString(), Cyvivik.eContracts365.ErrorLogManager.LogType.ErrorLog.ToString(), new string[] { xmlWorkFlowHistory });
            }
        }

        /// <summary>
        /// Returns the matching row for the tenant, or null when there is no match or the query
        /// fails. If workflowHistID is empty, the filter is on partition only, and the first row of
        /// the tenant's history is returned.
        /// </summary>
        public WorkflowHistoryEntity GetWorkflowHistoryDetail(string tenantID, string workflowHistID)
        {
            WorkflowHistoryEntity workflowHistoryDetail = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                Microsoft.WindowsAzure.Storage.Table.CloudTable cloudTable = objTableStorage.GetTableReference("WorkflowHistory");
                // Creates the table on first use so that a new tenant's query does not fail
                // because the table is missing.
                cloudTable.CreateIfNotExists();
                string filter = Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("PartitionKey", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, tenantID);
                if (!string.IsNullOrEmpty(workflowHistID))
                {
                    filter = Microsoft.WindowsAzure.Storage.Table.TableQuery.CombineFilters(filter, Microsoft.WindowsAzure.Storage.Table.TableOperators.And, Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("RowKey", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, workflowHistID));
                }
                Microsoft.WindowsAzure.Storage.Table.TableQuery<WorkflowHistoryEntity> query = new Microsoft.WindowsAzure.Storage.Table.TableQuery<WorkflowHistoryEntity>().Where(filter);

                IEnumerable<WorkflowHistoryEntity> entities = cloudTable.ExecuteQuery<WorkflowHistoryEntity>(query);
                if (entities.Count() > 0)
                    workflowHistoryDetail = entities.FirstOrDefault();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "WorkflowManager : GetWorkflowHistoryDetail", tenantID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.Medium.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.UtilityManager.ToString(), Cyvivik.eContracts365.ErrorLogManager.LogType.ErrorLog.ToString(), new string[] { workflowHistID });
            }

            return workflowHistoryDetail;
        }

        /// <summary>
        /// Reads the row first so that Delete gets the full entity, including its stored keys.
        /// Failures are logged with High priority, not the Medium priority used by the read and
        /// write methods.
        /// </summary>
        public void DeleteWorkflowHistory(string tenantID, string workflowHistID)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                WorkflowHistoryEntity workflowHistoryDetail = GetWorkflowHistoryDetail(tenantID, workflowHistID);

                objTableStorage.Delete("WorkflowHistory", workflowHistoryDetail, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "WorkflowManager : DeleteWorkflowHistory", tenantID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.High.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.UtilityManager.ToString(), Cyvivik.eContracts365.ErrorLogManager.LogType.ErrorLog.ToString(), new string[] { workflowHistID });
            }
        }

        /// <summary>
        /// Builds a semicolon-separated recipient list that starts with the initiator and the CCs.
        /// GetWorkflowDetail runs outside the try block, so a failure while loading the workflow
        /// reaches the caller instead of being logged here.
        /// </summary>
        public string GetWorkflowActivePartitcipants(string accountID, string workflowID)
        {
            WorkflowEntity workflowDetail = GetWorkflowDetail(accountID, workflowID);

            string result = workflowDetail.Initiator + ";" + workflowDetail.CCs;

            try
            {
                WorkflowSettingsEntity workflowSettings = GetWorkflowSettings(accountID);
                // Task assignees are added only when the account's comment alert setting includes
                // "Task Completed Participants". Assignees whose tasks are in any of the listed
                // statuses are included, including "In Progress".
                if (workflowSettings != null && workflowSettings.AlertWorkflowComment.Contains("Task Completed Participants"))
                {
                    var taskEntities = GetWorkflowTasks(accountID, workflowID, "", "");
                    if (taskEntities.Count() > 0)
                    {
                        string[] users = taskEntities.Where(i => i.Status == "Approved" || i.Status == "Change Requested" || i.Status == "Rejected" || i.Status == "Reviewed" || i.Status == "In Progress").Select(i => i.AssignTo).ToArray();
                        result = result + ";" + string.Join(";", users);
                        users = result.Split(';');
                        if (users.Count() > 0)
                            result = users.Select(n => n.Trim()).Distinct().Aggregate((i, j) => i + ";" + j);


                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "WorkflowManager : GetWorkflowActivePartitcipants", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.Medium.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.UtilityManager.ToString(), Cyvivik.eContracts365.ErrorLogManager.LogType.ErrorLog.ToString(), new string[] { workflowID });
            }
            // This second pass removes duplicates without trimming. When the task branch did not
            // run, "x;y; x" stays as it is, because " x" and "x" count as different values.
            if (!string.IsNullOrEmpty(result))
            {
                string[] participants = result.Split(';').Distinct().ToArray();
                result = string.Join(";", participants);
            }


            return result;
        }

        /// <summary>
        /// Has no catch of its own. Exceptions go up to the catch in AddWorkflowHistory or
        /// UpdateWorkflowHistory, where they are logged. Notifications and emails already sent
        /// before a failure are not undone.
        /// </summary>
        private void SendTaskCommentNotification(WorkflowHistoryEntity workflowHistory)
        {
            NotificationManager objNotificationManager = new NotificationManager();

            string notificationTitle = "";
            string priority = "";
            string body = "";

            string accountID = workflowHistory.PartitionKey;

            WorkflowEntity workflow = GetWorkflowDetail(workflowHistory.PartitionKey, workflowHistory.WorkflowID);

            // Default date format passed to SendEmail when the account has none set.
            string sDateFormat = "MM/dd/yyyy";

            // Default sender. It is replaced only when the account has company branding turned on
            // and also has a notification email set.
            string sFrom = "no-reply@notifications.example";
            string sEmailHeader = "";
            string sEmailFooter = "";
            string sEmailFooterUrl = "";


            AccountSettingEntity accountSetting = objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(workflowHistory.PartitionKey, "AccountSetting");

            // Lowercases the whole account format and then restores "MM" so that months are not
            // read as minutes. For example, "DD/MM/YYYY" becomes "dd/mm/yyyy" and then
            // "dd/MM/yyyy".
            if (accountSetting != null && !string.IsNullOrEmpty(accountSetting.DateFormat))
                sDateFormat = accountSetting.DateFormat.ToLower().Replace("mm", "MM");

            if (accountSetting != null && !string.IsNullOrEmpty(accountSetting.NotificationEmail))
            {
                if (accountSetting.CompanyBrandingFeature)
                    sFrom = accountSetting.NotificationEmail;
            }
            if (accountSetting != null && !string.IsNullOrEmpty(accountSetting.EmailHeader))
            {
                sEmailHeader = accountSetting.EmailHeader;
            }

            if (accountSetting != null && !string.IsNullOrEmpty(accountSetting.EmailFooter))
            {
                sEmailFooter = accountSetting.EmailFooter;
            }

            if (accountSetting != null && !string.IsNullOrEmpty(accountSetting.EmailFooterUrl))
            {
                sEmailFooterUrl = accountSetting.EmailFooterUrl;
            }

            AccountManager.AccountManager objAccountManager = new AccountManager.AccountManager();
            string sSPHostURL = string.Empty;

            AccountsEntity accountDetail = objAccountManager.GetAccountDetail(workflow.PartitionKey);

            if (accountDetail != null)
                sSPHostURL = accountDetail.HostURL;

            // If the account has no "New Comment to Task" alert, nothing is created or sent.
            AlertsEntity alert = objNotificationManager.GetAlertDetailByEventName(accountID, "New Comment to Task");
            if (alert != null)
            {
                // The body is built with HTML-encoded values and the title with raw text. The
                // title is then prefixed with the event name.
                body = GenerateNotificationDescriptionComment(workflowHistory, workflow, alert.AlertText, false);


                notificationTitle = alert.EventName + ": " + GenerateNotificationDescriptionComment(workflowHistory, workflow, alert.AlertTitle, true);
                priority = alert.Priority;


                #region Common Notification Properties

                // Default Values for Common Properties and later override within IF block as and when required

                NotificationsEntity commonNotificationEntity = new NotificationsEntity();
                // The contract ID starts empty and is set in the object branches below only when
                // the linked item has one. A Requests workflow sets RequestID instead.
                commonNotificationEntity.ContractID = string.Empty;

                DocumentEntity documentEntity = null;
                AmendmentsEntity amendmentEntity = null;
                RequestEntity requestEntity = null;
                ContractsEntity contractEntity = null;

                #endregion

                #region Get Current Object

                if (workflow.Object == "Contracts")
                {
                    ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
                    contractEntity = objContractManager.GetContractDetails(workflow.PartitionKey, "", workflow.ObjectID, "", "");
                    notificationTitle = notificationTitle.Replace("{Item Title}", contractEntity.ContractTitle);
                    // In titles, {Item URL} becomes the item's plain name. In bodies, it becomes a
                    // link.
                    notificationTitle = notificationTitle.Replace("{Item URL}", contractEntity.ContractTitle);
                    body = body.Replace("{Item Title}", WebUtility.HtmlEncode(contractEntity.ContractTitle));
                    body = body.Replace("{Item URL}", SiteUrl + "/Contracts/ContractDetails?ContractID=" + contractEntity.RowKey + "&SPHostUrl=" + sSPHostURL);

                    commonNotificationEntity.ContractID = workflow.ObjectID;
                }
                else if (workflow.Object == "Documents")
                {
                    DocumentManager.DocumentManager objDocumentManager = new DocumentManager.DocumentManager();
                    // Only the first document ID in the workflow's ObjectID is used.
                    documentEntity = objDocumentManager.GetDocumentDetails(workflow.PartitionKey, FirstDocumentID(workflow.ObjectID));
                    notificationTitle = notificationTitle.Replace("{Item Title}", documentEntity.DocumentName);
                    body = body.Replace("{Item Title}", WebUtility.HtmlEncode(documentEntity.DocumentName));
                    notificationTitle = notificationTitle.Replace("{Item URL}", documentEntity.DocumentName);

                    string fileURL = documentEntity.DocumentUrl;
                    // Cuts the document URL at the "Contract Documents" library and then drops the
                    // last path segment. For example, "A/B/Contract Documents/c.docx" becomes
                    // "A/B/" and then "A/B". If the library name is not found, the SharePoint host
                    // URL is used instead.
                    int index = fileURL.IndexOf("Contract Documents");
                    if (index > -1)
                    {
                        fileURL = fileURL.Substring(0, index);
                        fileURL = fileURL.Substring(0, fileURL.LastIndexOf("/"));
                    }
                    else
                        fileURL = sSPHostURL;

                    string[] extensions = { "doc", "xls", "ppt", "docx", "xlsx", "pptx", "dotx" };
                    // The extension is the text after the last dot and the match is
                    // case-sensitive. For "c.docx" the link opens through the Office web viewer on
                    // the site found above. For "c.pdf" the raw document URL is used, with spaces
                    // replaced by %20.
                    if (extensions.Contains(documentEntity.DocumentUrl.Split('.').Last()))
                    {
                        fileURL = fileURL + "/_layouts/WopiFrame.aspx?sourcedoc=" + documentEntity.DocumentUrl + "&action=default";
                    }
                    else
                    {
                        fileURL = documentEntity.DocumentUrl;
                        fileURL = fileURL.Replace(" ", "%20");
                    }
                    body = body.Replace("{Item URL}", fileURL);

                    if (!string.IsNullOrEmpty(documentEntity.ContractID))
                    {
                        commonNotificationEntity.ContractID = documentEntity.ContractID;
                    }
                }
                else if (workflow.Object == "Amendments")
                {
                    amendmentEntity = GetAmendmentDetails(workflow.PartitionKey, workflow.ObjectID);
                    notificationTitle = notificationTitle.Replace("{Item Title}", amendmentEntity.AmendmentTitle);
                    body = body.Replace("{Item Title}", WebUtility.HtmlEncode(amendmentEntity.AmendmentTitle));
                    notificationTitle = notificationTitle.Replace("{Item URL}", amendmentEntity.AmendmentTitle);
                    body = body.Replace("{Item URL}", SiteUrl + "/Contracts/ContractDetails?ContractID=" + amendmentEntity.ContractID + "&SPHostUrl=" + sSPHostURL);

                    // This option explicitly placed in order to override the default values
                    commonNotificationEntity.ContractID = amendmentEntity.ContractID;
                }
                else if (workflow.Object == "Requests")
                {
                    requestEntity = GetRequestDetails(workflow.PartitionKey, workflow.ObjectID, "");
                    notificationTitle = notificationTitle.Replace("{Item Title}", requestEntity.RequestTitle);
                    body = body.Replace("{Item Title}", WebUtility.HtmlEncode(requestEntity.RequestTitle));
                    notificationTitle = notificationTitle.Replace("{Item URL}", requestEntity.RequestTitle);
                    body = body.Replace("{Item URL}", SiteUrl + "/Pipeline/RequestDetails?RequestID=" + requestEntity.RowKey + "&SPHostUrl=" + sSPHostURL);
                    commonNotificationEntity.RequestID = requestEntity.RowKey;
                }
                #endregion

                #region Set Common Notification

                // All of these values are the same for every recipient. Priority is always
                // "Medium", whatever the alert's own priority is.
                commonNotificationEntity.Category = "Task";
                commonNotificationEntity.NotificationDate = DateTime.UtcNow;
                commonNotificationEntity.NotificationTitle = notificationTitle;
                commonNotificationEntity.UserDismissed = "No";
                commonNotificationEntity.Priority = "Medium";
                commonNotificationEntity.NotificationDescription = body;

                #endregion

                string strSendTo = workflowHistory.SendTo;
                Hashtable htUserEmail = new Hashtable();
                // The hashtable maps each resolved user key to the value passed to SendEmail as
                // its address. Group names in SendTo are expanded by GetUserFromGroupAndUser.
                htUserEmail = GetUserFromGroupAndUser(workflowHistory.PartitionKey, strSendTo);
                foreach (DictionaryEntry entry in htUserEmail)
                {
                    // The single notification entity is reused for every recipient. Its
                    // description and UserID are overwritten before each CreateNotification call,
                    // so each stored notification carries that recipient's {Send To} text.
                    commonNotificationEntity.NotificationDescription = body.Replace("{Send To}", entry.Key.ToString());
                    commonNotificationEntity.UserID = entry.Key.ToString();
                    objNotificationManager.CreateNotification(workflowHistory.PartitionKey, commonNotificationEntity);

                    // The email gets the same per-recipient body with newlines turned into <br />.
                    // The full SendTo string and the account's header, footer and footer URL are
                    // also passed.
                    objUtilityManager.SendEmail(sFrom, entry.Value.ToString(), entry.Key.ToString(), strSendTo, commonNotificationEntity.NotificationTitle, body.Replace("{Send To}", entry.Key.ToString()).Replace("\n", "<br />"), sDateFormat, "", true, sEmailHeader, sEmailFooter, sEmailFooterUrl, "");
                }
            }
        }

        /// <summary>
        /// blIsTitle chooses raw values for titles and HTML-encoded values for bodies. This stops
        /// user-entered comment text from adding markup to the email body. The account lookup runs
        /// on every call, so a single notification triggers it twice.
        /// </summary>
        private string GenerateNotificationDescriptionComment(WorkflowHistoryEntity workflowHistory, WorkflowEntity workflow, string alertText, bool blIsTitle)
        {
            AccountManager.AccountManager objAccountManager = new AccountManager.AccountManager();
            string sSPHostURL = string.Empty;

            AccountsEntity accountDetail = objAccountManager.GetAccountDetail(workflow.PartitionKey);

            if (accountDetail != null)
                sSPHostURL = accountDetail.HostURL;

            alertText = alertText.Replace("{User}", blIsTitle ? workflowHistory.User : WebUtility.HtmlEncode(workflowHistory.User));
            alertText = alertText.Replace("{Comment Text}", blIsTitle ? workflowHistory.Description : WebUtility.HtmlEncode(workflowHistory.Description));
            if (workflow.BusinessArea != "" && workflow.BusinessArea != null)
                alertText = alertText.Replace("{Business Area}", blIsTitle ? workflow.BusinessArea : WebUtility.HtmlEncode(workflow.BusinessArea));
            else
                alertText = alertText.Replace("{Business Area}", "[Not Available]");


            // {Workflow Title} is filled only here. Other templates that use this token leave it
            // as it is.
            if (alertText.Contains("{Workflow Title}"))
            {
                alertText = alertText.Replace("{Workflow Title}", blIsTitle ? workflow.WorkflowTitle : WebUtility.HtmlEncode(workflow.WorkflowTitle));
            }

            var SiteUrl = "";
            if (string.IsNullOrEmpty(SiteUrl))
            {
                SiteUrl = CloudConfigurationManager.GetSetting("SiteUrl");
            }
            if (string.IsNullOrEmpty(SiteUrl))
            {
                // Get the value from web.config
                SiteUrl = Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));
            }
            // In titles, {Workflow URL} becomes the workflow title as plain text. In bodies, it
            // becomes a task-details link with the task ID left empty.
            if (blIsTitle)
            {
                alertText = alertText.Replace("{Workflow URL}", workflow.WorkflowTitle);
            }
            else
            {

                alertText = alertText.Replace("{Workflow URL}", SiteUrl + "/Activity/TaskDetails?TaskID=&WorkflowID=" + workflowHistory.WorkflowID + "&SPHostUrl=" + sSPHostURL);
            }

            // Newlines become <br /> for both titles and bodies.
            alertText = alertText.Replace("\n", "<br />");

            return alertText;
        }


        #endregion

        #region Workflow Task
        /// <summary>
        /// Uses the account ID as PartitionKey and a fresh RowKey, and sets StartDate to the
        /// current UTC time, overwriting whatever the caller set. Insert failures are logged with
        /// High priority, and the task XML is attached.
        /// </summary>
        public void AddWorkflowTask(string accountID, WorkflowTaskEntity workflowTask)
        {
            try
            {
                workflowTask.PartitionKey = accountID;
                workflowTask.RowKey = objTableStorage.GenerateRowKey();
                workflowTask.StartDate = DateTime.UtcNow;
                objTableStorage.InsertItem("WorkflowTasks", workflowTask, true);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(workflowTask.GetType());
                serializer.Serialize(writer, workflowTask);
                string xmlWorkFlowHistory = writer.ToString();
                objErrorLog.LogError(ex, "WorkflowManager : AddWorkflowTask", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.High.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.UtilityManager.ToString(), Cyvivik.eContracts365.ErrorLogManager.LogType.ErrorLog.ToString(), new string[] { xmlWorkFlowHistory });
            }

        }
        #endregion
    }
}
