/*
 * Builds and sends the notifications and emails raised when a workflow task changes, and looks up
 * one task by workflow and assignee. SendTaskCompletionNotification loads the account's "Task
 * Complete" alert and settings. It picks or builds an HTML body and a plain title by action, then
 * passes both through GenerateNotificationDescriptionTask, which fills task and workflow
 * placeholders and HTML-encodes values only for bodies. It then fills item placeholders from the
 * contract, document, request or amendment. Finally it expands participants into users and stores
 * a notification record and sends an email for each one. GetUserTasksByWorkflowID queries the
 * WorkflowTasks table by account, workflow and assignee, logging any failure and returning null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.CounterpartyManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.AccountManager;
using System.Web;
using System.Collections;
using Cyvivik.eContracts365.oAuthManager;
using System.Web.Configuration;
using Microsoft.Azure;


namespace Cyvivik.eContracts365.WorkflowManager
{
    public partial class WorkflowManager
    {
        /// <summary>
        /// Object selects the item kind ("Contracts", "Documents", "Requests" or "Amendments"),
        /// ObjectID its key, participants the users or groups to notify, and action the template
        /// branch. Placeholders are filled in this order: action template, task and workflow
        /// values, workflow status, item values, then {Send To} per recipient. Each step works only
        /// on placeholders the earlier steps left in the text.
        /// </summary>
        private void SendTaskCompletionNotification(string Object, string ObjectID, WorkflowTaskEntity task, string SendSummary, string prevStatus, string participants, string action, string prevAssignTo)
        {
            NotificationManager objNotification = new NotificationManager();
            string NotificationText = "";
            string Title = "";
            string Priority = "";
            string emailText = "";

            // The task's PartitionKey serves as the account ID, and every lookup below is scoped
            // by it.
            string accountID = task.PartitionKey;
            // When no alert comes back for this event, nothing is stored or sent.
            AlertsEntity alert = objNotification.GetAlertDetailByEventName(accountID, "Task Complete");
            if (alert != null)
            {
                AccountManager.AccountManager objAccountManager = new AccountManager.AccountManager();
                string spHostURL = string.Empty;
                AccountsEntity account = objAccountManager.GetAccountDetail(task.PartitionKey);
                // spHostURL stays empty when the account is not found, so the SPHostUrl values in
                // generated links end up blank.
                if (account != null)
                    spHostURL = account.HostURL;
                AccountSettingEntity accountSetting = objAccountManager.GetAccountSettingDetails(task.PartitionKey);
                // These defaults hold when there are no account settings: month-first dates and
                // the built-in sender.
                string dateFormat = "MM/dd/yyyy";
                string from = "no-reply@cyveRa.com";
                string emailHeader = "";
                string emailFooter = "";
                string emailFooterUrl = "";
                // The account date format is normalised for .NET by lowercasing it and then
                // restoring "mm" as month. For example, "DD/MM/YYYY" becomes "dd/mm/yyyy" and then
                // "dd/MM/yyyy".
                if (accountSetting != null && !string.IsNullOrEmpty(accountSetting.DateFormat))
                    dateFormat = accountSetting.DateFormat.ToLower().Replace("mm", "MM");
                // The sender switches to the account's notification address only when the branding
                // feature is on; otherwise the default sender stays.
                if (accountSetting != null && !string.IsNullOrEmpty(accountSetting.NotificationEmail))
                {
                    if (accountSetting.CompanyBrandingFeature)
                        from = accountSetting.NotificationEmail;
                }

                // Header, footer and footer URL default to empty and are only passed through to
                // SendEmail.
                if (accountSetting != null && !string.IsNullOrEmpty(accountSetting.EmailHeader))
                {
                    emailHeader = accountSetting.EmailHeader;
                }
                if (accountSetting != null && !string.IsNullOrEmpty(accountSetting.EmailFooter))
                {
                    emailFooter = accountSetting.EmailFooter;
                }
                if (accountSetting != null && !string.IsNullOrEmpty(accountSetting.EmailFooterUrl))
                {
                    emailFooterUrl = accountSetting.EmailFooterUrl;
                }

                NotificationsEntity notificationEntity;

                // For the reassigned, change-request and escalated actions, fixed templates
                // overwrite the alert's text and title in memory. Any other action uses the
                // account's configured wording.
                if (action == "Reassigned")
                {

                    // Names concatenated straight into the HTML are encoded here, because the
                    // generator only encodes the values it substitutes for placeholders.
                    alert.AlertText = "<font color=\"#656565\" face=\"verdana\" size=\"2\">"
                                    + "<b>{Task Title}</b> has been reassigned from " + HttpUtility.HtmlEncode(task.ReassignTaskBy) + " to " + HttpUtility.HtmlEncode(task.AssignTo) + "."
                                    + "<br><br><table style=\"padding:5px 0\" cellpadding=\"0\" cellspacing=\"0\" width=\"100%\"><tbody>"
                                    + "<tr><td style=\"padding:5px 5px 3px 0px;color: #a6a6a6;font-size: 12px;\" align=\"left\" width=\"18%\">Item Title: </td><td width=\"75%\">{Item Title}</td></tr>"
                                    + "<tr><td style=\"padding:5px 5px 3px 0px;color: #a6a6a6;font-size: 12px;\" align=\"left\" width=\"18%\">Task Due: </td><td width=\"75%\">{Task Due Date}</td></tr>"
                                    + "<tr><td style=\"padding:5px 5px 3px 0px;color: #a6a6a6;font-size: 12px;\" align=\"left\" width=\"18%\">Participants: </td><td width=\"75%\">{Participants}</td></tr>"
                                    + "<tr><td style=\"padding:5px 5px 3px 0px;color: #a6a6a6;font-size: 12px;\" align=\"left\" width=\"18%\">Assigned by: </td><td width=\"75%\">{Assigned By}</td></tr></tbody></table>"
                                    + "<br><a target=\"\" title=\"View Task Details\" href=\"{Task URL}\"><font color=\"#44A6D8\">View Task Details</font></a> <font color=\"#838282\">|</font> <a target=\"\" title=\"View Item Details\" href=\"{Item URL}\"><font color=\"#44A6D8\">View Item Details</font></a>"
                                    + "</font>";
                    NotificationText = GenerateNotificationDescriptionTask(Object, ObjectID, task, alert.AlertText, false, dateFormat, spHostURL, "");
                    // The title is plain text, so the same names are concatenated without
                    // encoding.
                    alert.AlertTitle = "{Task Title} has been reassigned to " + task.AssignTo + " by " + task.ReassignTaskBy + ".";
                    Title = GenerateNotificationDescriptionTask(Object, ObjectID, task, alert.AlertTitle, true, dateFormat, spHostURL, "");
                }
                else if (action.Contains("Change Request"))
                {
                    // If the task was in the Change Requested state, the notice announces the new
                    // assignee. Otherwise it announces the change request as completed by
                    // prevAssignTo.
                    if (prevStatus == "Change Requested")
                    {
                        // action is expected in the form "Change Request:<assignee>", and
                        // Split(':')[1] takes the text after the first colon. An action without a
                        // colon throws IndexOutOfRangeException here.
                        string assignTo = action.Split(':')[1];
                        alert.AlertText = "<font color=\"#656565\" face=\"verdana\" size=\"2\">"
                                     + "<b>{Task Title}</b> has been assigned to " + HttpUtility.HtmlEncode(assignTo) + " by " + HttpUtility.HtmlEncode(task.ChangeReqBy) + "."
                                     + "<br><br><table style=\"padding:5px 0\" cellpadding=\"0\" cellspacing=\"0\" width=\"100%\"><tbody>"
                                     + "<tr><td style=\"padding:5px 5px 3px 0px;color: #a6a6a6;font-size: 12px;\" align=\"left\" width=\"18%\">Item Title: </td><td width=\"75%\">{Item Title}</td></tr>"
                                     + "<tr><td style=\"padding:5px 5px 3px 0px;color: #a6a6a6;font-size: 12px;\" align=\"left\" width=\"18%\">Task Due: </td><td width=\"75%\">{Task Due Date}</td></tr>"
                                     + "<tr><td style=\"padding:5px 5px 3px 0px;color: #a6a6a6;font-size: 12px;\" align=\"left\" width=\"18%\">Participants: </td><td width=\"75%\">{Participants}</td></tr>"
                                     + "<tr><td style=\"padding:5px 5px 3px 0px;color: #a6a6a6;font-size: 12px;\" align=\"left\" width=\"18%\">Assigned by: </td><td width=\"75%\">{Assigned By}</td></tr></tbody></table>"
                                     + "<br><a target=\"\" title=\"View Task Details\" href=\"{Task URL}\"><font color=\"#44A6D8\">View Task Details</font></a> <font color=\"#838282\">|</font> <a target=\"\" title=\"View Item Details\" href=\"{Item URL}\"><font color=\"#44A6D8\">View Item Details</font></a>"
                                     + "</font>";
                        NotificationText = GenerateNotificationDescriptionTask(Object, ObjectID, task, alert.AlertText, false, dateFormat, spHostURL, "");
                        alert.AlertTitle = "{Task Title} has been assigned to " + assignTo + " by " + task.ChangeReqBy + ".";
                        Title = GenerateNotificationDescriptionTask(Object, ObjectID, task, alert.AlertTitle, true, dateFormat, spHostURL, "");
                    }
                    else
                    {
                        // Unlike the other fixed titles, this one uses {Item Title}, which is
                        // filled later from the item record.
                        alert.AlertTitle = "Change Request of {Item Title} has been completed .";
                        alert.AlertText = "<font color=\"#656565\" face=\"verdana\" size=\"2\">"
                                        + "<b>Change Request of {Task Title} </b> has been Completed by " + HttpUtility.HtmlEncode(prevAssignTo) + "."
                                                + "<br><br><table style=\"padding:5px 0\" cellpadding=\"0\" cellspacing=\"0\" width=\"100%\"><tbody>"
                                                + "<tr><td style=\"padding:5px 5px 3px 0px;color: #a6a6a6;font-size: 12px;\" align=\"left\" width=\"18%\">Item Title: </td><td width=\"75%\">{Item Title}</td></tr>"
                                                + "<tr><td style=\"padding:5px 5px 3px 0px;color: #a6a6a6;font-size: 12px;\" align=\"left\" width=\"18%\">Task Due: </td><td width=\"75%\">{Task Due Date}</td></tr>"
                                                + "<tr><td style=\"padding:5px 5px 3px 0px;color: #a6a6a6;font-size: 12px;\" align=\"left\" width=\"18%\">Participants: </td><td width=\"75%\">{Participants}</td></tr>"
                                                + "<tr><td style=\"padding:5px 5px 3px 0px;color: #a6a6a6;font-size: 12px;\" align=\"left\" width=\"18%\">Assigned by: </td><td width=\"75%\">{Assigned By}</td></tr></tbody></table>"
                                                + "<br><a target=\"\" title=\"View Task Details\" href=\"{Task URL}\"><font color=\"#44A6D8\">View Task Details</font></a> <font color=\"#838282\">|</font> <a target=\"\" title=\"View Item Details\" href=\"{Item URL}\"><font color=\"#44A6D8\">View Item Details</font></a>"
                                                + "</font>";
                        NotificationText = GenerateNotificationDescriptionTask(Object, ObjectID, task, alert.AlertText, false, dateFormat, spHostURL, "");
                        Title = GenerateNotificationDescriptionTask(Object, ObjectID, task, alert.AlertTitle, true, dateFormat, spHostURL, "");
                    }
                }
                else if (action == "Escalated")
                {
                    alert.AlertText = "<font color=\"#656565\" face=\"verdana\" size=\"2\">"
                                              + "<b>{Task Title}</b> has been escalated from " + HttpUtility.HtmlEncode(task.EscalatedTaskBy) + " to " + HttpUtility.HtmlEncode(task.AssignTo) + "."
                                              + "<br><br><table style=\"padding:5px 0\" cellpadding=\"0\" cellspacing=\"0\" width=\"100%\"><tbody>"
                                              + "<tr><td style=\"padding:5px 5px 3px 0px;color: #a6a6a6;font-size: 12px;\" align=\"left\" width=\"18%\">Item Title: </td><td width=\"75%\">{Item Title}</td></tr>"
                                              + "<tr><td style=\"padding:5px 5px 3px 0px;color: #a6a6a6;font-size: 12px;\" align=\"left\" width=\"18%\">Task Due: </td><td width=\"75%\">{Task Due Date}</td></tr>"
                                              + "<tr><td style=\"padding:5px 5px 3px 0px;color: #a6a6a6;font-size: 12px;\" align=\"left\" width=\"18%\">Participants: </td><td width=\"75%\">{Participants}</td></tr>"
                                              + "<tr><td style=\"padding:5px 5px 3px 0px;color: #a6a6a6;font-size: 12px;\" align=\"left\" width=\"18%\">Assigned by: </td><td width=\"75%\">{Assigned By}</td></tr></tbody></table>"
                                              + "<br><a target=\"\" title=\"View Task Details\" href=\"{Task URL}\"><font color=\"#44A6D8\">View Task Details</font></a> <font color=\"#838282\">|</font> <a target=\"\" title=\"View Item Details\" href=\"{Item URL}\"><font color=\"#44A6D8\">View Item Details</font></a>"
                                              + "</font>";
                    NotificationText = GenerateNotificationDescriptionTask(Object, ObjectID, task, alert.AlertText, false, dateFormat, spHostURL, "");
                    alert.AlertTitle = "{Task Title} has been escalated to " + task.AssignTo + " from " + task.EscalatedTaskBy + ".";
                    Title = GenerateNotificationDescriptionTask(Object, ObjectID, task, alert.AlertTitle, true, dateFormat, spHostURL, "");

                }
                else
                {
                    // The configured template is copied into locals, so the alert's own text stays
                    // as loaded.
                    NotificationText = alert.AlertText;
                    Title = alert.AlertTitle;

                    // prevStatus is substituted before the generator runs, because the generator
                    // would otherwise fill {Workflow Status} from the task's current Status. An
                    // empty prevStatus leaves the placeholder for the generator.
                    if (NotificationText.Contains("{Workflow Status}"))
                    {
                        if (prevStatus != "")
                        {
                            NotificationText = NotificationText.Replace("{Workflow Status}", HttpUtility.HtmlEncode(prevStatus));
                            Title = Title.Replace("{Workflow Status}", prevStatus);
                        }

                    }
                    // prevAssignTo is forwarded only on this branch, where it feeds {User} in
                    // configured templates.
                    NotificationText = GenerateNotificationDescriptionTask(Object, ObjectID, task, NotificationText, false, dateFormat, spHostURL, prevAssignTo);
                    Title = GenerateNotificationDescriptionTask(Object, ObjectID, task, Title, true, dateFormat, spHostURL, prevAssignTo);

                }

                // After the generator, {Workflow Status} is normally already replaced. This pass
                // covers any that remain, preferring prevStatus and otherwise writing "[Not
                // Available]".
                if (NotificationText.Contains("{Workflow Status}"))
                {
                    if (prevStatus != "")
                    {
                        NotificationText = NotificationText.Replace("{Workflow Status}", HttpUtility.HtmlEncode(prevStatus));
                        Title = Title.Replace("{Workflow Status}", prevStatus);
                    }
                    else
                    {
                        NotificationText = NotificationText.Replace("{Workflow Status}", "[Not Available]");
                        Title = Title.Replace("{Workflow Status}", "[Not Available]");
                    }

                }
                else
                {
                    NotificationText = NotificationText.Replace("{Workflow Status}", "[Not Available]");
                    Title = Title.Replace("{Workflow Status}", "[Not Available]");
                }

                Priority = alert.Priority;
                emailText = "";
                string summaryFormula = "";
                // Item links are built from the SiteUrl member, while task links in the generator
                // read SiteUrl from configuration.
                string siteUrl = SiteUrl;
                notificationEntity = new NotificationsEntity();
                notificationEntity.ContractID = "";
                // One SeriesID is generated per call, so every recipient's notification record for
                // this event shares it.
                notificationEntity.SeriesID = objTableStorage.GenerateRowKey();
                ContractsEntity contract = null;
                DocumentEntity document = null;
                RequestEntity request = null;
                AmendmentsEntity amendment = null;
                // Item placeholders are filled per kind. For an Object value outside the four
                // handled here, {Item Title} and {Item URL} stay in the text.
                if (Object == "Contracts")
                {
                    ContractManager.ContractManager objContract = new ContractManager.ContractManager();
                    contract = objContract.GetContractDetails(task.PartitionKey, "", ObjectID, "", "");
                    // Titles take the item title for both {Item Title} and {Item URL}, since a
                    // title carries no link.
                    Title = Title.Replace("{Item Title}", contract.ContractTitle);
                    Title = Title.Replace("{Item URL}", contract.ContractTitle);
                    NotificationText = NotificationText.Replace("{Item Title}", HttpUtility.HtmlEncode(contract.ContractTitle));
                    // The body link points at the contract details page with the contract RowKey
                    // and the host URL. The whole URL is HTML-encoded for the href attribute, so
                    // "&" becomes "&amp;".
                    NotificationText = NotificationText.Replace("{Item URL}", HttpUtility.HtmlEncode(siteUrl + "/Contracts/ContractDetails?ContractID=" + contract.RowKey + "&SPHostUrl=" + spHostURL));
                    // The cover-sheet link is added only when the caller passed "Yes" and the
                    // contract has a summary blob URL. It is appended to the email body only, not
                    // to the stored notification.
                    if (SendSummary == "Yes" && contract.SummeryBlobURL != null && contract.SummeryBlobURL != "")
                    {
                        summaryFormula = "<br/><br/><table cellpadding=\"0\" cellspacing=\"0\" style=\"width: 100%;\"><tbody><tr><td style=\"width: 100%;\" align=\"left\"><b>To see the Cover Sheet of contract record </b><a style=\"text-decoration: none; color: #0072c6; \" href=\"" + HttpUtility.UrlPathEncode(contract.SummeryBlobURL) + "\">Click here</a>.</td></tr></tbody></table>";
                    }
                    // This links the stored notification to the contract; the other kinds set
                    // ContractID or RequestID from their own records.
                    notificationEntity.ContractID = ObjectID;
                }
                else if (Object == "Documents")
                {
                    DocumentManager.DocumentManager objDocument = new DocumentManager.DocumentManager();
                    // A semicolon-separated ObjectID holds several document IDs, and only the
                    // first one supplies the title, link and summary.
                    if (ObjectID.Split(';').Length > 1)
                    {
                        document = objDocument.GetDocumentDetails(task.PartitionKey, ObjectID.Split(';').First());
                        Title = Title.Replace("{Item Title}", document.DocumentName);
                        NotificationText = NotificationText.Replace("{Item Title}", HttpUtility.HtmlEncode(document.DocumentName));
                        Title = Title.Replace("{Item URL}", document.DocumentName);
                        string documentURL = document.DocumentUrl;
                        // The library root is found by cutting the URL at "Contract Documents" and
                        // then at the last slash before it. For example, ".../sites/x/Contract
                        // Documents/a.docx" gives ".../sites/x/" and then ".../sites/x". A URL
                        // without that folder falls back to the host URL.
                        int approveLibPath = documentURL.IndexOf("Contract Documents");
                        if (approveLibPath > -1)
                        {
                            documentURL = documentURL.Substring(0, approveLibPath);
                            documentURL = documentURL.Substring(0, documentURL.LastIndexOf("/"));
                        }
                        else
                            documentURL = spHostURL;

                        // Office file types open through the _layouts/WopiFrame.aspx viewer, with
                        // the full document URL as sourcedoc. The match is on the text after the
                        // last dot and is case-sensitive, so "A.DOCX" gets the raw URL.
                        string[] extensions = { "doc", "xls", "ppt", "docx", "xlsx", "pptx", "dotx" };
                        if (extensions.Contains(document.DocumentUrl.Split('.').Last()))
                        {
                            documentURL = documentURL + "/_layouts/WopiFrame.aspx?sourcedoc=" + document.DocumentUrl + "&action=default";
                        }
                        else
                        {
                            // Other files link to the document URL directly, and in this
                            // multi-document branch spaces are kept as they are.
                            documentURL = document.DocumentUrl;
                        }
                        NotificationText = NotificationText.Replace("{Item URL}", HttpUtility.HtmlEncode(documentURL));
                        // For several documents, the cover sheet comes from the contract of the
                        // first document.
                        if (SendSummary == "Yes" && document.ContractID != null && document.ContractID != "")
                        {
                            ContractManager.ContractManager objContract = new ContractManager.ContractManager();
                            contract = objContract.GetContractDetails(task.PartitionKey, "", document.ContractID, "", "");
                            if (contract != null)
                            {
                                if (contract.SummeryBlobURL != null && contract.SummeryBlobURL != "")
                                {
                                    summaryFormula = "<br/><br/><table cellpadding=\"0\" cellspacing=\"0\" style=\"width: 100%;\"><tbody><tr><td style=\"width: 100%;\" align=\"left\"><b>To see the Cover Sheet of contract record </b><a style=\"text-decoration: none; color: #0072c6; \" href=\"" + HttpUtility.UrlPathEncode(contract.SummeryBlobURL) + "\">Click here</a>.</td></tr></tbody></table>";

                                }
                            }
                        }
                    }
                    else
                    {
                        // A single ID is looked up directly, and the same root, viewer and
                        // extension rules apply.
                        document = objDocument.GetDocumentDetails(task.PartitionKey, ObjectID);
                        Title = Title.Replace("{Item Title}", document.DocumentName);
                        NotificationText = NotificationText.Replace("{Item Title}", HttpUtility.HtmlEncode(document.DocumentName));
                        Title = Title.Replace("{Item URL}", document.DocumentName);
                        string documentURL = document.DocumentUrl;
                        int approveLibPath = documentURL.IndexOf("Contract Documents");
                        if (approveLibPath > -1)
                        {
                            documentURL = documentURL.Substring(0, approveLibPath);
                            documentURL = documentURL.Substring(0, documentURL.LastIndexOf("/"));
                        }
                        else
                            documentURL = spHostURL;

                        string[] extensions = { "doc", "xls", "ppt", "docx", "xlsx", "pptx", "dotx" };
                        if (extensions.Contains(document.DocumentUrl.Split('.').Last()))
                        {
                            documentURL = documentURL + "/_layouts/WopiFrame.aspx?sourcedoc=" + document.DocumentUrl + "&action=default";
                        }
                        else
                        {
                            documentURL = document.DocumentUrl;
                            // Spaces are escaped as %20 before HTML-encoding, so "My File.pdf"
                            // becomes "My%20File.pdf".
                            documentURL = documentURL.Replace(" ", "%20");
                        }
                        NotificationText = NotificationText.Replace("{Item URL}", HttpUtility.HtmlEncode(documentURL));

                    }
                    // A document attached to a contract tags the notification with that contract
                    // and may add that contract's cover-sheet link.
                    if (!string.IsNullOrEmpty(document.ContractID))
                    {
                        notificationEntity.ContractID = document.ContractID;
                        if (SendSummary == "Yes" && document.ContractID != null && document.ContractID != "")
                        {
                            ContractManager.ContractManager objContract = new ContractManager.ContractManager();
                            contract = objContract.GetContractDetails(task.PartitionKey, "", document.ContractID, "", "");
                            if (contract != null)
                            {
                                if (contract.SummeryBlobURL != null && contract.SummeryBlobURL != "")
                                {
                                    summaryFormula = "<br/><br/><table cellpadding=\"0\" cellspacing=\"0\" style=\"width: 100%;\"><tbody><tr><td style=\"width: 100%;\" align=\"left\"><b>To see the Cover Sheet of contract record </b><a style=\"text-decoration: none; color: #0072c6; \" href=\"" + HttpUtility.UrlPathEncode(contract.SummeryBlobURL) + "\">Click here</a>.</td></tr></tbody></table>";

                                }
                            }
                        }
                    }
                }
                else if (Object == "Requests")
                {
                    // Requests link to the pipeline request details page and set RequestID instead
                    // of ContractID.
                    request = GetRequestDetails(task.PartitionKey, ObjectID, "");
                    Title = Title.Replace("{Item Title}", request.RequestTitle);
                    NotificationText = NotificationText.Replace("{Item Title}", HttpUtility.HtmlEncode(request.RequestTitle));
                    Title = Title.Replace("{Item URL}", request.RequestTitle);
                    NotificationText = NotificationText.Replace("{Item URL}", HttpUtility.HtmlEncode(siteUrl + "/Pipeline/RequestDetails?RequestID=" + request.RowKey + "&SPHostUrl=" + spHostURL));
                    notificationEntity.RequestID = request.RowKey;
                }
                else if (Object == "Amendments")
                {
                    // Amendments reuse the parent contract's details page and are tagged with its
                    // contract ID.
                    amendment = GetAmendmentDetails(task.PartitionKey, ObjectID);
                    Title = Title.Replace("{Item Title}", amendment.AmendmentTitle);
                    NotificationText = NotificationText.Replace("{Item Title}", HttpUtility.HtmlEncode(amendment.AmendmentTitle));
                    Title = Title.Replace("{Item URL}", amendment.AmendmentTitle);
                    NotificationText = NotificationText.Replace("{Item URL}", HttpUtility.HtmlEncode(siteUrl + "/Contracts/ContractDetails?ContractID=" + amendment.ContractID + "&SPHostUrl=" + spHostURL));
                    notificationEntity.ContractID = amendment.ContractID;
                }

                // Category, date, title, dismissal flag and priority are set once and shared by
                // every recipient. Only the description and UserID change per recipient.
                notificationEntity.Category = "Task";
                notificationEntity.NotificationDate = DateTime.UtcNow;
                notificationEntity.NotificationTitle = Title;
                notificationEntity.UserDismissed = "No";
                notificationEntity.Priority = "Medium";
                notificationEntity.NotificationDescription = NotificationText;
                string users = participants;
                Hashtable t = new Hashtable();
                // Participants, which may name groups as well as users, are expanded into a
                // Hashtable. Each key is used as the user ID and the {Send To} text, and each
                // value is passed to SendEmail as its second argument.
                t = GetUserFromGroupAndUser(task.PartitionKey, users);
                // The same entity instance is updated and passed to CreateNotification for each
                // recipient, so each call sees that recipient's UserID and description. Hashtable
                // iteration order is not defined, so the send order is not fixed.
                foreach (DictionaryEntry item in t)
                {
                    notificationEntity.NotificationDescription = NotificationText.Replace("{Send To}", HttpUtility.HtmlEncode(item.Key.ToString()));
                    notificationEntity.UserID = item.Key.ToString();
                    objNotification.CreateNotification(task.PartitionKey, notificationEntity);
                    // The email body is the notification text with {Send To} filled in, plus the
                    // optional cover-sheet table. emailText is empty, so string.Format with the
                    // task RowKey contributes an empty string.
                    objUtilityManager.SendEmail(from, item.Value.ToString(), item.Key.ToString(),
                    task.AssignTo, notificationEntity.NotificationTitle,
                    NotificationText.Replace("{Send To}", HttpUtility.HtmlEncode(item.Key.ToString())) + summaryFormula + string.Format(emailText, task.RowKey), dateFormat, "", true, emailHeader, emailFooter, emailFooterUrl, "");
                }
            }

        }
        /// <summary>
        /// Fills task- and workflow-level placeholders in alertText. blIsTitle chooses raw values
        /// and plain text in place of links for titles, or HTML-encoded values and encoded URLs for
        /// bodies. Most missing values become "[Not Available]". The workflow record is loaded once
        /// up front and may be null.
        /// </summary>
        private string GenerateNotificationDescriptionTask(string Object, string ObjectID, WorkflowTaskEntity task, string alertText, bool blIsTitle, string dateFormat, string SPHostUrl, string prevAssignTo)
        {
            WorkflowEntity wfEntity = GetWorkflowDetail(task.PartitionKey, task.WorkflowID);

            alertText = alertText.Replace("{Task Title}", EncodePlaceholderValue(task.TaskTitle, blIsTitle));
            // Due dates use the date format passed in, for example "dd/MM/yyyy".
            if (task.DueDate != null)
                alertText = alertText.Replace("{Task Due Date}", EncodePlaceholderValue(task.DueDate.Value.ToString(dateFormat), blIsTitle));
            else
                alertText = alertText.Replace("{Task Due Date}", "[Not Available]");

            // {Assigned By} depends on the task type: the initiator for General, the change
            // requester for Change Request, the reassigner for Reassign, and "[Not Available]" for
            // anything else.
            if (task.TaskType == "General")
                alertText = alertText.Replace("{Assigned By}", EncodePlaceholderValue(task.Initiator, blIsTitle));
            else if (task.TaskType == "Change Request")
                alertText = alertText.Replace("{Assigned By}", EncodePlaceholderValue(task.ChangeReqBy, blIsTitle));
            else if (task.TaskType == "Reassign")
                alertText = alertText.Replace("{Assigned By}", EncodePlaceholderValue(task.ReassignTaskBy, blIsTitle));
            else
                alertText = alertText.Replace("{Assigned By}", "[Not Available]");

            // The placeholders "{Intiator}" and "{Dou date}" are matched exactly as spelled, so
            // templates must use the same spelling.
            if (alertText.Contains("{Intiator}"))
            {
                if (wfEntity != null && wfEntity.Initiator!=null && wfEntity.Initiator!="")
                alertText = alertText.Replace("{Intiator}", EncodePlaceholderValue(wfEntity.Initiator, blIsTitle));
                else
                    alertText = alertText.Replace("{Intiator}", "[Not Available]");
            }
            if (alertText.Contains("{Dou date}"))
            {
                if (task.DueDate != null)
                    alertText = alertText.Replace("{Dou date}", EncodePlaceholderValue(task.DueDate.Value.ToString(dateFormat), blIsTitle));
                else
                    alertText = alertText.Replace("{Dou date}", "[Not Available]");
            }
            if (alertText.Contains("{WorkflowTitle}"))
            {
                if (wfEntity != null && wfEntity.WorkflowTitle != null && wfEntity.WorkflowTitle != "")
                    alertText = alertText.Replace("{WorkflowTitle}", EncodePlaceholderValue(wfEntity.WorkflowTitle, blIsTitle));
                else
                    alertText = alertText.Replace("{WorkflowTitle}", "[Not Available]");
            }
            if (alertText.Contains("{startedOn}"))
            {
                if (task.StartDate!=null)
                    alertText = alertText.Replace("{startedOn}", EncodePlaceholderValue(task.StartDate.Value.ToString(dateFormat), blIsTitle));
                else
                    alertText = alertText.Replace("{startedOn}", "[Not Available]");
            }
            // {Reviewers} and {Approvers} both take the workflow's participants string.
            if (alertText.Contains("{Reviewers}"))
            {
                if (wfEntity != null && wfEntity.Participants!=null && wfEntity.Participants!="")
                    alertText = alertText.Replace("{Reviewers}", EncodePlaceholderValue(wfEntity.Participants, blIsTitle));
                else
                    alertText = alertText.Replace("{Reviewers}", "[Not Available]");
            }
            if (alertText.Contains("{Activity}"))
            {
                // {Activity} becomes the task initiator, then " started workflow on ", then the
                // start date in dateFormat.
                if (task.StartDate!=null)
                    alertText = alertText.Replace("{Activity}", EncodePlaceholderValue(task.Initiator+" started workflow on "+task.StartDate.Value.ToString(dateFormat), blIsTitle));
                else
                    alertText = alertText.Replace("{Activity}", "[Not Available]");
            }
            if (alertText.Contains("{Comment}"))
            {
                if (task.Notes!=null)
                    alertText = alertText.Replace("{Comment}", EncodePlaceholderValue(task.Notes.ToString(), blIsTitle));
                    else
                        alertText = alertText.Replace("{Comment}", "[Not Available]");
            }
            if (alertText.Contains("{Approvers}"))
            {
                if (wfEntity != null && wfEntity.Participants != null && wfEntity.Participants != "")
                    alertText = alertText.Replace("{Approvers}", EncodePlaceholderValue(wfEntity.Participants, blIsTitle));
                else
                    alertText = alertText.Replace("{Approvers}", "[Not Available]");
            }
            // These three are filled only when the workflow record exists; if it is missing, all
            // three stay in the text. In a title, a null field value makes Replace remove the
            // placeholder.
            if (alertText.Contains("{Participants}")||alertText.Contains("{Workflow Type}")||alertText.Contains("{Notes}"))
            {
                if(wfEntity!=null)
                {
                    alertText = alertText.Replace("{Participants}", EncodePlaceholderValue(wfEntity.Participants, blIsTitle));
                    alertText = alertText.Replace("{Workflow Type}", EncodePlaceholderValue(wfEntity.WorkflowType, blIsTitle));
                    alertText = alertText.Replace("{Notes}", EncodePlaceholderValue(wfEntity.Notes, blIsTitle));
                }
            }
            if (alertText.Contains("{Participant Status}"))
            {
                // {Participant Status} lists the participants who have finished, across all tasks
                // of the workflow ordered by start date. For example, tasks A Approved, B Pending
                // and C Rejected give "A(Approved); C(Rejected)". Tasks with no finished
                // participant give "NA", and no tasks at all leave the placeholder unchanged.
                IEnumerable<WorkflowTaskEntity> result = GetWorkflowTasks(task.PartitionKey, task.WorkflowID, "", "");
                result = result.OrderBy(u => u.StartDate);
                if (result.Count() > 0)
                {
                    var Records = result.Where(i=>i.Status=="Approved"|| i.Status=="Rejected"||(i.Status=="Reviewed")).Select(i => i.AssignTo + "(" + i.Status + ")").ToList();
                    string statusList = "NA";
                    if (Records.Count() > 0)
                        statusList = Records.Aggregate((i, j) => i + "; " + j);
                    if (statusList != "" && statusList != null)
                        alertText = alertText.Replace("{Participant Status}", EncodePlaceholderValue(statusList, blIsTitle));
                    else
                        alertText = alertText.Replace("{Participant Status}", "[Not Available]");
                }
            }
            if (alertText.Contains("{Business Area}"))
            {
                if (task.BusinessArea != "" && task.BusinessArea != null)
                    alertText = alertText.Replace("{Business Area}", EncodePlaceholderValue(task.BusinessArea, blIsTitle));
                else
                    alertText = alertText.Replace("{Business Area}", "[Not Available]");
            }
            if (alertText.Contains("{User}"))
            {
                // {User} prefers prevAssignTo, then the workflow initiator.
                if (prevAssignTo != "" && prevAssignTo != null)
                    alertText = alertText.Replace("{User}", EncodePlaceholderValue(prevAssignTo, blIsTitle));
                else if (wfEntity != null && wfEntity.Initiator != null && wfEntity.Initiator != "")
                    alertText = alertText.Replace("{User}", EncodePlaceholderValue(wfEntity.Initiator, blIsTitle));
                else
                    alertText = alertText.Replace("{User}", "[Not Available]");
            }
            // This fills {Workflow Status} from the task's current status unless the caller
            // already substituted it.
            if (alertText.Contains("{Workflow Status}"))
            {
                if (!string.IsNullOrEmpty(task.Status))
                    alertText = alertText.Replace("{Workflow Status}", EncodePlaceholderValue(task.Status, blIsTitle));
                else
                    alertText = alertText.Replace("{Workflow Status}", "[Not Available]");
            }
            // Task links use SiteUrl from cloud configuration, falling back to the web.config app
            // setting when that is empty.
            string spHosturl = "";
            if (string.IsNullOrEmpty(spHosturl))
            {
                spHosturl = CloudConfigurationManager.GetSetting("SiteUrl");
            }
            if (string.IsNullOrEmpty(spHosturl))
            {
                spHosturl = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));
            }
            // Titles get the task and workflow titles in place of the links.
            if (blIsTitle)
            {
                alertText = alertText.Replace("{Task URL}", task.TaskTitle);
                alertText = alertText.Replace("{Workflow URL}", wfEntity != null ? wfEntity.WorkflowTitle : "[Not Available]");
            }
            else
            {
                // Task links carry TaskID, WorkflowID and the host URL. The workflow link leaves
                // TaskID empty and uses the workflow RowKey when the record was found, otherwise
                // the task's WorkflowID.
                alertText = alertText.Replace("{Task URL}", HttpUtility.HtmlEncode(spHosturl + "/Activity/TaskDetails?TaskID=" + task.RowKey + "&WorkflowID=" + task.WorkflowID + "&SPHostUrl=" + SPHostUrl));
                alertText = alertText.Replace("{Workflow URL}", HttpUtility.HtmlEncode(spHosturl + "/Activity/TaskDetails?TaskID=&WorkflowID=" + (wfEntity != null ? wfEntity.RowKey : task.WorkflowID) + "&SPHostUrl=" + SPHostUrl));
            }

            // Newlines become <br /> in both bodies and titles, so multi-line template text keeps
            // its breaks when shown as HTML.
            alertText = alertText.Replace("\n", "<br />");
            return alertText;
        }

        /// <summary>
        /// Titles are plain text, so values go in raw; bodies are HTML, so values are HTML-encoded.
        /// A null value in a title makes the caller's Replace drop the placeholder.
        /// </summary>
        private string EncodePlaceholderValue(string value, bool blIsTitle)
        {
            return blIsTitle ? value : HttpUtility.HtmlEncode(value);
        }

        /// <summary>
        /// Returns the first task in the account's partition for the given workflow and assignee.
        /// It returns null when nothing matches or the query fails.
        /// </summary>
        public WorkflowTaskEntity GetUserTasksByWorkflowID(string accountID, string workflowID,
            string assignTo)
        {
            WorkflowTaskEntity employees = null;
            try
            {
                // The storage handler is created lazily and kept on the instance for later calls.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable table = objTableStorage.GetTableReference("WorkflowTasks");

                // Creating the table when it is missing makes a query for a new account return no
                // rows instead of failing.
                table.CreateIfNotExists();

                string filter = string.Empty;
                // All three conditions are exact string matches joined with And, and PartitionKey
                // holds the account ID.
                string finalFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                finalFilter = TableQuery.CombineFilters(finalFilter, TableOperators.And, TableQuery.GenerateFilterCondition("WorkflowID", QueryComparisons.Equal, workflowID));
                finalFilter = TableQuery.CombineFilters(finalFilter, TableOperators.And, TableQuery.GenerateFilterCondition("AssignTo", QueryComparisons.Equal, assignTo));
                TableQuery<WorkflowTaskEntity> query = new TableQuery<WorkflowTaskEntity>().Where(finalFilter);
                IEnumerable<WorkflowTaskEntity> tasks = table.ExecuteQuery(query);
                if (tasks.Count() > 0)
                    employees = tasks.FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Errors are logged as high priority under the workflow module, with the workflow
                // ID and assignee, then swallowed so the caller gets null.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "WorkflowManager : GetUserTasksByWorkflowID", accountID, LogPriority.High.ToString(),
                    ModuleType.Workflow.ToString(), LogType.Database.ToString(), workflowID, assignTo);
            }
            return employees;
        }
    }
}
