/*
 * Builds and sends workflow notifications for contracts, documents, requests and amendments. One
 * notice goes out when a workflow starts, with fixed wording. Another goes out when it finishes,
 * using the account's "Workflow Complete" alert templates. Both read the account settings for date
 * format, sender and email branding, and look up the account host URL used in links. Both then
 * fill a title and an HTML description from the item's details and resolve a deduplicated
 * recipient string into a table of users, saving a notification and sending an email for each.
 */
using System;
using System.Collections;
using System.Linq;
using System.Web;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.ContractManager;

namespace Cyvivik.eContracts365.WorkflowManager
{
    public partial class WorkflowManager
    {
        #region "Notification"
        /// <summary>
        /// Announces a newly started workflow to its initiator and CC recipients, using fixed
        /// English wording instead of an alert template. The workflow's Object value picks which of
        /// four item kinds to describe. An unmatched value leaves the title and description empty,
        /// and the notices are still saved and sent.
        /// </summary>
        private void SendWorkflowNotificationStarted(WorkflowEntity workflowEntity)
        {
            // Everything runs inside one try. A failed lookup, a null item or a send error stops
            // the run at that point, and recipients not yet reached in the loop get nothing. The
            // catch only logs.
            try
            {
                // These are the defaults, used when the account has no settings row or the
                // matching field is empty.
                string actionTakenDateFormat = "MM/dd/yyyy";
                string tempFromEmailID = "no-reply@mailer.example";
                string EmailHeader = "";
                string EmailFooter = "";
                string EmailFooterUrl = "";
                // The settings row is read by account ID (the workflow's PartitionKey). Every use
                // below checks it for null, so a missing row keeps all the defaults.
                AccountSettingEntity ASE = objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(workflowEntity.PartitionKey, EntityType.AccountSetting.ToString());
                // Lower-cases the stored format, then restores month tokens. For example,
                // "DD/MM/YYYY" becomes "dd/mm/yyyy" and then "dd/MM/yyyy". The result is only
                // passed on to SendEmail.
                if (ASE != null && !string.IsNullOrEmpty(ASE.DateFormat)) actionTakenDateFormat = ASE.DateFormat.ToLower().Replace("mm", "MM");
                // The branded sender replaces the default only when a notification address is set
                // and the branding flag is on. Either one alone leaves the default sender.
                if (ASE != null && !string.IsNullOrEmpty(ASE.NotificationEmail))
                {
                    if (ASE.CompanyBrandingFeature)
                        tempFromEmailID = ASE.NotificationEmail;
                }
                // Header, footer and footer URL are copied independently, each only when
                // non-empty, and handed unchanged to SendEmail.
                if (ASE != null && !string.IsNullOrEmpty(ASE.EmailHeader))
                {
                    EmailHeader = ASE.EmailHeader;
                }
                if (ASE != null && !string.IsNullOrEmpty(ASE.EmailFooter))
                {
                    EmailFooter = ASE.EmailFooter;
                }
                if (ASE != null && !string.IsNullOrEmpty(ASE.EmailFooterUrl))
                {
                    EmailFooterUrl = ASE.EmailFooterUrl;
                }

                AccountManager.AccountManager objAccountManager = new AccountManager.AccountManager();
                string sHostURL = string.Empty;
                // The host URL is appended to every link as SPHostUrl. When the account lookup
                // returns null it stays empty, and links end in "&SPHostUrl=".
                AccountsEntity objAccountDetail = objAccountManager.GetAccountDetail(workflowEntity.PartitionKey);
                if (objAccountDetail != null) sHostURL = objAccountDetail.HostURL;

                General.NotificationManager objNotificationManager = new General.NotificationManager();
                string emailSubject = "";
                string emailBody = "";
                var accountID = workflowEntity.PartitionKey;

                string notificationDescription = "";
                string notificationTitle = "";

                // ContractID starts as the workflow's ObjectID for contract workflows and as empty
                // otherwise. The document and amendment branches may overwrite it later, while
                // requests keep it empty and set RequestID instead.
                NotificationsEntity notificationEntity = new NotificationsEntity();
                if (workflowEntity.Object == EntityType.Contracts.ToString())
                    notificationEntity.ContractID = workflowEntity.ObjectID;
                else notificationEntity.ContractID = "";

                // Item details per kind; only the one matching Object is loaded.
                ContractsEntity objCOD = null;
                DocumentEntity objDocumentDetails = null;
                RequestEntity objRequestDetails = null;
                AmendmentsEntity objAppD = null;

                // Contract branch. The title uses the raw contract title. The description
                // HTML-encodes the title, participants and notes, then appends two links: the
                // workflow's task page with an empty TaskID, and the contract page.
                if (workflowEntity.Object == EntityType.Contracts.ToString())
                {
                    ContractManager.ContractManager contractManager = new ContractManager.ContractManager();
                    // The result is dereferenced at once, so a missing contract throws here and
                    // lands in the outer catch.
                    objCOD = contractManager.GetContractDetails(workflowEntity.PartitionKey, "", workflowEntity.ObjectID, "", "");

                    notificationTitle = "Contract Approval of " + objCOD.ContractTitle + " is Started";
                    notificationDescription = "Contract Approval of " + HttpUtility.HtmlEncode(objCOD.ContractTitle) + " is started for participants '" + HttpUtility.HtmlEncode(workflowEntity.Participants) + "'." + "<br/>Comments: ";
                    notificationDescription = notificationDescription + HttpUtility.HtmlEncode(workflowEntity.Notes) + "<br/><br/>";

                    notificationDescription = notificationDescription + "<a target=\"\" title=\"View Workflow Details\" href=\"" + SiteUrl + "/Activity/TaskDetails?TaskID=&WorkflowID=" + workflowEntity.RowKey + "&SPHostUrl=" + sHostURL + "\"><font color=\"#44A6D8\">View Workflow Details</font></a><font color=\"#838282\">|</font><a target=\"\" title=\"View Item Details\" href=\"" + SiteUrl + "/Contracts/ContractDetails?ContractID=" + objCOD.RowKey + "&SPHostUrl=" + sHostURL + "\"><font color=\"#44A6D8\">View Item Details</font></a>";
                    notificationEntity.ContractID = workflowEntity.ObjectID;
                }
                else if (workflowEntity.Object == EntityType.Documents.ToString())
                {
                    // Document branch templates hold placeholders. {0} is later replaced by the
                    // document names and {1} by the document link markup, because both are known
                    // only after the lookups below.
                    notificationTitle = "Document Review of {0} is Started";
                    notificationDescription = "Document Review of {0} is started for participants '" + HttpUtility.HtmlEncode(workflowEntity.Participants) + "'." + "<br/>Comments: ";
                    notificationDescription = notificationDescription + HttpUtility.HtmlEncode(workflowEntity.Notes) + "<br/><br/>";

                    // The {1} token sits right after the workflow link, so the document links
                    // follow it on the same line.
                    notificationDescription = notificationDescription + "<a target=\"\" title=\"View Workflow Details\" href=\"" + SiteUrl + "/Activity/TaskDetails?TaskID=&WorkflowID=" + workflowEntity.RowKey + "&SPHostUrl=" + sHostURL + "\"><font color=\"#44A6D8\">View Workflow Details</font></a>{1}";

                    DocumentManager.DocumentManager objDocumentManager = new DocumentManager.DocumentManager();
                    string documentsName = "";
                    string documentsUrl = "";
                    // ObjectID may hold several document IDs joined by ';'. Any ';' gives more
                    // than one part and takes the loop path. For example, "id1;" splits into "id1"
                    // and an empty part, which is skipped.
                    string[] iDocuments = workflowEntity.ObjectID.Split(';');
                    if (iDocuments.Length > 1)
                    {
                        // Counts only non-empty IDs, so link labels run View Document 1, 2, … with
                        // no gaps left by skipped blanks.
                        int icounterDocument = 0;
                        foreach (string sDocument in iDocuments)
                        {
                            if (!string.IsNullOrEmpty(sDocument.Trim()))
                            {
                                icounterDocument++;
                                objDocumentDetails = objDocumentManager.GetDocumentDetails(workflowEntity.PartitionKey, sDocument.Trim());
                                // Names accumulate with a trailing separator, e.g. "A; B; ".
                                documentsName += objDocumentDetails.DocumentName + "; ";

                                // When several documents name a contract, the last one seen sets
                                // ContractID.
                                if (!string.IsNullOrEmpty(objDocumentDetails.ContractID))
                                {
                                    notificationEntity.ContractID = objDocumentDetails.ContractID;
                                }

                                // Builds a viewer link. If the document URL contains "Contract
                                // Documents", everything from that segment on is cut, and then the
                                // trailing slash: ".../sites/x/Contract Documents/b.docx" gives
                                // ".../sites/x". Otherwise the account host URL is the base. The
                                // viewer page and the full document URL are then appended.
                                string ViewDocumentUrl = objDocumentDetails.DocumentUrl;
                                int index = ViewDocumentUrl.IndexOf("Contract Documents");
                                if (index > -1)
                                {
                                    ViewDocumentUrl = ViewDocumentUrl.Substring(0, index);
                                    ViewDocumentUrl = ViewDocumentUrl.Substring(0, ViewDocumentUrl.LastIndexOf("/"));
                                }
                                else ViewDocumentUrl = sHostURL;
                                ViewDocumentUrl = ViewDocumentUrl + "/_layouts/WopiFrame.aspx?sourcedoc=" + objDocumentDetails.DocumentUrl + "&action=default";

                                // The first link is written without a separator; later ones get a
                                // grey "|" before them.
                                if (string.IsNullOrEmpty(documentsUrl))
                                {
                                    // The extension is the text after the last '.', so "a.v2.docx"
                                    // yields "docx". Office extensions in this case-sensitive list
                                    // get the viewer link. Any other file, including "A.DOCX",
                                    // links straight to its URL after Uri.EscapeUriString.
                                    if ((new string[] { "doc", "xls", "ppt", "docx", "xlsx", "pptx", "dotx" }).Contains(objDocumentDetails.DocumentUrl.Split('.').Last()))
                                    {
                                        documentsUrl = "<a target=\"\" title=\"View Item Details\" href=\"" + ViewDocumentUrl + "\"><font color=\"#44A6D8\">View Document " + icounterDocument + "</font></a>";
                                    }
                                    else
                                    {
                                        documentsUrl = "<a target=\"\" title=\"View Item Details\" href=\"" + Uri.EscapeUriString(objDocumentDetails.DocumentUrl) + "\"><font color=\"#44A6D8\">View Document " + icounterDocument + "</font></a>";
                                    }
                                }
                                else
                                {
                                    if ((new string[] { "doc", "xls", "ppt", "docx", "xlsx", "pptx", "dotx" }).Contains(objDocumentDetails.DocumentUrl.Split('.').Last()))
                                    {
                                        documentsUrl = documentsUrl + " <font color=\"#838282\">|</font> " + "<a target=\"\" title=\"View Item Details\" href=\"" + ViewDocumentUrl + "\"><font color=\"#44A6D8\">View Document " + icounterDocument + "</font></a>";
                                    }
                                    else
                                    {
                                        documentsUrl = documentsUrl + " <font color=\"#838282\">|</font> " + "<a target=\"\" title=\"View Item Details\" href=\"" + Uri.EscapeUriString(objDocumentDetails.DocumentUrl) + "\"><font color=\"#44A6D8\">View Document " + icounterDocument + "</font></a>";
                                    }
                                }
                            }

                        }
                    }
                    else
                    {
                        // A single ID is used whole, without trimming.
                        objDocumentDetails = objDocumentManager.GetDocumentDetails(workflowEntity.PartitionKey, workflowEntity.ObjectID);

                        documentsName += objDocumentDetails.DocumentName;

                        notificationTitle = notificationTitle.Replace("{Item Title}", objDocumentDetails.DocumentName);
                        notificationDescription = notificationDescription.Replace("{Item Title}", objDocumentDetails.DocumentName);

                        notificationTitle = notificationTitle.Replace("{Item URL}", objDocumentDetails.DocumentName);

                        string ViewDocumentUrl = objDocumentDetails.DocumentUrl;
                        int index = ViewDocumentUrl.IndexOf("Contract Documents");
                        if (index > -1)
                        {
                            ViewDocumentUrl = ViewDocumentUrl.Substring(0, index);
                            ViewDocumentUrl = ViewDocumentUrl.Substring(0, ViewDocumentUrl.LastIndexOf("/"));
                        }
                        else ViewDocumentUrl = sHostURL;
                        ViewDocumentUrl = ViewDocumentUrl + "/_layouts/WopiFrame.aspx?sourcedoc=" + objDocumentDetails.DocumentUrl + "&action=default";

                        // The single-document link carries its own leading "|", since it follows
                        // the workflow link directly. It is labelled View Item Details rather than
                        // numbered.
                        if ((new string[] { "doc", "xls", "ppt", "docx", "xlsx", "pptx", "dotx" }).Contains(objDocumentDetails.DocumentUrl.Split('.').Last()))
                        {
                            documentsUrl = "<font color=\"#838282\">|</font><a target=\"\" title=\"View Item Details\" href=\"" + ViewDocumentUrl + "\"><font color=\"#44A6D8\">View Item Details</font></a>";
                        }
                        else
                        {
                            documentsUrl = "<font color=\"#838282\">|</font><a target=\"\" title=\"View Item Details\" href=\"" + Uri.EscapeUriString(objDocumentDetails.DocumentUrl) + "\"><font color=\"#44A6D8\">View Item Details</font></a>";
                        }

                        // A document tied to a contract files the notification under that
                        // contract.
                        if (!string.IsNullOrEmpty(objDocumentDetails.ContractID))
                        {
                            notificationEntity.ContractID = objDocumentDetails.ContractID;
                        }
                    }

                    // string.Format fills the title with the raw names. The description gets
                    // HTML-encoded names for {0} and the prebuilt link markup for {1}.
                    notificationTitle = string.Format(notificationTitle, documentsName);
                    notificationDescription = notificationDescription.Replace("{0}", HttpUtility.HtmlEncode(documentsName)).Replace("{1}", documentsUrl);
                }
                else if (workflowEntity.Object == EntityType.Requests.ToString())
                {
                    // Request branch. It mirrors the contract branch, but links to the request
                    // page and records RequestID; ContractID stays empty.
                    objRequestDetails = GetRequestDetails(workflowEntity.PartitionKey, workflowEntity.ObjectID, "");

                    notificationTitle = "Request Approval of " + objRequestDetails.RequestTitle + " is Started";
                    notificationDescription = "Request Approval of " + HttpUtility.HtmlEncode(objRequestDetails.RequestTitle) + " is started for participants '" + HttpUtility.HtmlEncode(workflowEntity.Participants) + "'." + "<br/>Comments: ";
                    notificationDescription = notificationDescription + HttpUtility.HtmlEncode(workflowEntity.Notes) + "<br/><br/>";

                    notificationDescription = notificationDescription + "<a target=\"\" title=\"View Workflow Details\" href=\"" + SiteUrl + "/Activity/TaskDetails?TaskID=&WorkflowID=" + workflowEntity.RowKey + "&SPHostUrl=" + sHostURL + "\"><font color=\"#44A6D8\">View Workflow Details</font></a><font color=\"#838282\">|</font><a target=\"\" title=\"View Item Details\" href=\"" + SiteUrl + "/Pipeline/RequestDetails?RequestID=" + objRequestDetails.RowKey + "&SPHostUrl=" + sHostURL + "\"><font color=\"#44A6D8\">View Item Details</font></a>";

                    notificationEntity.RequestID = objRequestDetails.RowKey;
                }
                else if (workflowEntity.Object == EntityType.Amendments.ToString())
                {
                    // Amendment branch. It gives only the workflow link and files the notification
                    // under the amendment's contract.
                    objAppD = GetAmendmentDetails(workflowEntity.PartitionKey, workflowEntity.ObjectID);

                    notificationTitle = "Amendment Approval of " + objAppD.AmendmentTitle + " is Started";
                    notificationDescription = "Amendment Approval of " + HttpUtility.HtmlEncode(objAppD.AmendmentTitle) + " is started for participants '" + HttpUtility.HtmlEncode(workflowEntity.Participants) + "'." + "<br/>Comments: ";
                    notificationDescription = notificationDescription + HttpUtility.HtmlEncode(workflowEntity.Notes) + "<br/><br/>";
                    notificationDescription = notificationDescription + "<a target=\"\" title=\"View Workflow Details\" href=\"" + SiteUrl + "/Activity/TaskDetails?TaskID=&WorkflowID=" + workflowEntity.RowKey + "&SPHostUrl=" + sHostURL + "\"><font color=\"#44A6D8\">View Workflow Details</font></a>";

                    notificationEntity.ContractID = objAppD.ContractID;
                }

                // These fields are shared by every recipient: category Workflow, UTC time, "No"
                // for the dismissed and viewed flags, and Medium priority.
                notificationEntity.Category = "Workflow";
                notificationEntity.NotificationDate = DateTime.UtcNow;
                notificationEntity.NotificationTitle = notificationTitle;
                notificationEntity.UserDismissed = "No";
                notificationEntity.UserViewed = "No";
                notificationEntity.Priority = "Medium";
                notificationEntity.NotificationDescription = notificationDescription;

                // Initiator and CCs are joined, split on ';', trimmed, cleared of blanks and
                // deduplicated. For example, "UserA; ; GroupB; UserA" becomes "UserA; GroupB".
                // Distinct compares case-sensitively here.
                var sendTo = workflowEntity.Initiator + "; " + workflowEntity.CCs;
                var receiversArray = sendTo.Split(';');
                receiversArray = receiversArray.Where(n => !String.IsNullOrEmpty(n.Trim())).Select(n => n.Trim()).Distinct().ToArray();
                sendTo = String.Join("; ", receiversArray);

                Hashtable userEmails = new Hashtable();
                // Keys of the returned table become each notification's UserID and fill {Send To];
                // values are passed as the email's second argument. Hashtable order is
                // unspecified, so send order need not follow sendTo.
                userEmails = GetUserFromGroupAndUser(workflowEntity.PartitionKey, sendTo);
                foreach (DictionaryEntry item in userEmails)
                {
                    // One entity object is reused. Each pass overwrites UserID and the
                    // description, with {Send To} filled for that key, before saving. Each stored
                    // record therefore names its own recipient.
                    notificationEntity.NotificationDescription = notificationDescription.Replace("{Send To}", item.Key.ToString());
                    notificationEntity.UserID = item.Key.ToString();
                    objNotificationManager.CreateNotification(workflowEntity.PartitionKey, notificationEntity);

                    // The email body is the same text with newlines turned into <br />, a step the
                    // stored notification skips. The whole deduplicated sendTo string goes along
                    // with each single email.
                    objUtilityManager.SendEmail(tempFromEmailID, item.Value.ToString(), item.Key.ToString(), sendTo, notificationEntity.NotificationTitle, notificationDescription.Replace("{Send To}", item.Key.ToString()).Replace("\n", "<br />"), actionTakenDateFormat, "", true, EmailHeader, EmailFooter, EmailFooterUrl, "");
                }
            }
            catch (Exception ex)
            {
                // The logger is created on first need and kept in the field for later calls.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logged at High priority under the workflow module; the exception is not
                // rethrown.
                objErrorLog.LogError(ex, "WorkflowManager : SendWorkflowNotificationStarted", "", LogPriority.High.ToString(), ModuleType.WorkFlow.ToString(), LogType.Error.ToString());
            }
        }

        /// <summary>
        /// Sends the completion notice for a workflow using the account's "Workflow Complete"
        /// alert. Its title and text templates are expanded, then filled per item kind. StopByTest
        /// is passed into the template expansion, and when it contains "rejected by" it narrows the
        /// recipients. There is no try block, so lookup and send failures reach the caller.
        /// </summary>
        private void SendWorkflowNotification(WorkflowEntity workflowEntity, string StopByTest)
        {
            General.NotificationManager objNotificationManager = new General.NotificationManager();
            string NotificationTitle = "";
            string NotificationDescription = "";
            string Priority = "";
            var accountID = workflowEntity.PartitionKey;
            // A null result means the account has no such alert; the method then ends without
            // saving or sending anything.
            var objAlertsEntity = objNotificationManager.GetAlertDetailByEventName(accountID, "Workflow Complete");
            if (objAlertsEntity != null)
            {
                // The same defaults and settings rules as the start notice apply.
                string actionTakenDateFormat = "MM/dd/yyyy";
                string tempFromEmailID = "no-reply@mailer.example";
                string EmailHeader = "";
                string EmailFooter = "";
                string EmailFooterUrl = "";
                AccountSettingEntity ASE = objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(workflowEntity.PartitionKey, EntityType.AccountSetting.ToString());
                if (ASE != null && !string.IsNullOrEmpty(ASE.DateFormat)) actionTakenDateFormat = ASE.DateFormat.ToLower().Replace("mm", "MM");
                if (ASE != null && !string.IsNullOrEmpty(ASE.NotificationEmail))
                {
                    if (ASE.CompanyBrandingFeature)
                        tempFromEmailID = ASE.NotificationEmail;
                }
                if (ASE != null && !string.IsNullOrEmpty(ASE.EmailHeader))
                {
                    EmailHeader = ASE.EmailHeader;
                }
                if (ASE != null && !string.IsNullOrEmpty(ASE.EmailFooter))
                {
                    EmailFooter = ASE.EmailFooter;
                }
                if (ASE != null && !string.IsNullOrEmpty(ASE.EmailFooterUrl))
                {
                    EmailFooterUrl = ASE.EmailFooterUrl;
                }

                AccountManager.AccountManager objAccountManager = new AccountManager.AccountManager();
                string sHostURL = string.Empty;
                // The host URL comes from the account record and stays empty when that record is
                // missing.
                AccountsEntity objAccountDetail = objAccountManager.GetAccountDetail(workflowEntity.PartitionKey);
                if (objAccountDetail != null) sHostURL = objAccountDetail.HostURL;

                // Both templates go through GenerateNotificationDescriptionWorkflow, with the
                // boolean marking the title. The {Item Title}, {Item URL}, {Business Area} and
                // {Send To} replacements below have effect only if those tokens remain in its
                // output. Titles get raw text, while descriptions get HTML-encoded text and page
                // URLs.
                NotificationDescription = GenerateNotificationDescriptionWorkflow(workflowEntity, objAlertsEntity.AlertText, false, sHostURL, StopByTest);
                NotificationTitle = GenerateNotificationDescriptionWorkflow(workflowEntity, objAlertsEntity.AlertTitle, true, sHostURL, StopByTest);
                Priority = objAlertsEntity.Priority;

                NotificationsEntity notificationEntity = new NotificationsEntity();
                // ContractID rules match the start notice. Documents may point it to their
                // contract, amendments to theirs, and requests leave it empty.
                if (workflowEntity.Object == EntityType.Contracts.ToString())
                    notificationEntity.ContractID = workflowEntity.ObjectID;
                else notificationEntity.ContractID = "";

                ContractsEntity objCOD = null;
                DocumentEntity objDocumentDetails = null;
                RequestEntity objRequestDetails = null;
                AmendmentsEntity objAppD = null;

                if (workflowEntity.Object == EntityType.Contracts.ToString())
                {
                    ContractManager.ContractManager contractManager = new ContractManager.ContractManager();
                    objCOD = contractManager.GetContractDetails(workflowEntity.PartitionKey, "", workflowEntity.ObjectID, "", "");

                    // In titles, {Item URL} is filled with the item's title text, not a link; only
                    // the description gets the page URL.
                    NotificationTitle = NotificationTitle.Replace("{Item Title}", objCOD.ContractTitle);
                    NotificationTitle = NotificationTitle.Replace("{Item URL}", objCOD.ContractTitle);
                    NotificationDescription = NotificationDescription.Replace("{Item Title}", HttpUtility.HtmlEncode(objCOD.ContractTitle));
                    NotificationDescription = NotificationDescription.Replace("{Item URL}", SiteUrl + "/Contracts/ContractDetails?ContractID=" + objCOD.RowKey + "&SPHostUrl=" + sHostURL + "");
                    NotificationDescription = NotificationDescription.Replace("{Business Area}", HttpUtility.HtmlEncode(objCOD.BusinessArea));

                    notificationEntity.ContractID = workflowEntity.ObjectID;
                }
                else if(workflowEntity.Object == EntityType.Documents.ToString())
                {
                    DocumentManager.DocumentManager objDocumentManager = new DocumentManager.DocumentManager();
                    string documentsName = "";
                    // Multi-document workflows collect every name. {Item URL} and {Business Area}
                    // take the first values that reach a Replace, because later calls find no
                    // token left. For example, if doc 1 has no contract and doc 2 has one,
                    // Business Area comes from doc 1 and Item URL points to doc 2's contract.
                    string[] iDocuments = workflowEntity.ObjectID.Split(';');
                    if (iDocuments.Length > 1)
                    {
                        foreach (string sDocument in iDocuments)
                        {
                            // Blank parts, such as the one after a trailing ';', are skipped.
                            if (string.IsNullOrEmpty(sDocument.Trim())) continue;
                            objDocumentDetails = objDocumentManager.GetDocumentDetails(workflowEntity.PartitionKey, sDocument.Trim());

                            documentsName += objDocumentDetails.DocumentName + "; ";

                            if (!string.IsNullOrEmpty(objDocumentDetails.ContractID))
                            {
                                notificationEntity.ContractID = objDocumentDetails.ContractID;

                                // The contract is fetched once; later documents reuse it even if
                                // they name another contract.
                                if (objCOD == null)
                                {
                                    ContractManager.ContractManager contractManager = new ContractManager.ContractManager();
                                    objCOD = contractManager.GetContractDetails(workflowEntity.PartitionKey, "", objDocumentDetails.ContractID, "", "");
                                }

                                NotificationTitle = NotificationTitle.Replace("{Item URL}", objCOD.ContractTitle);
                                NotificationDescription = NotificationDescription.Replace("{Item URL}", SiteUrl + "/Contracts/ContractDetails?ContractID=" + objCOD.RowKey + "&SPHostUrl=" + sHostURL + "");
                                NotificationDescription = NotificationDescription.Replace("{Business Area}", HttpUtility.HtmlEncode(objCOD.BusinessArea));
                            }
                            else
                            {
                                // Documents with no contract supply their own business area.
                                NotificationDescription = NotificationDescription.Replace("{Business Area}", HttpUtility.HtmlEncode(objDocumentDetails.BusinessArea));
                            }
                        }
                        // Names keep their trailing "; " separator in both title and description.
                        NotificationTitle = NotificationTitle.Replace("{Item Title}", documentsName);
                        NotificationDescription = NotificationDescription.Replace("{Item Title}", HttpUtility.HtmlEncode(documentsName));
                    }
                    else
                    {
                        // A single ID is used whole, without trimming.
                        objDocumentDetails = objDocumentManager.GetDocumentDetails(workflowEntity.PartitionKey, workflowEntity.ObjectID);
                        NotificationTitle = NotificationTitle.Replace("{Item Title}", objDocumentDetails.DocumentName);
                        NotificationDescription = NotificationDescription.Replace("{Item Title}", HttpUtility.HtmlEncode(objDocumentDetails.DocumentName));

                        NotificationTitle = NotificationTitle.Replace("{Item URL}", objDocumentDetails.DocumentName);

                        // Office files open through the viewer page under the trimmed site base,
                        // as in the start notice. Other files use their own URL with only spaces
                        // encoded as %20.
                        string ViewDocumentUrl = objDocumentDetails.DocumentUrl;
                        int index = ViewDocumentUrl.IndexOf("Contract Documents");
                        if (index > -1)
                        {
                            ViewDocumentUrl = ViewDocumentUrl.Substring(0, index);
                            ViewDocumentUrl = ViewDocumentUrl.Substring(0, ViewDocumentUrl.LastIndexOf("/"));
                        }
                        else ViewDocumentUrl = sHostURL;

                        if ((new string[] { "doc", "xls", "ppt", "docx", "xlsx", "pptx", "dotx" }).Contains(objDocumentDetails.DocumentUrl.Split('.').Last()))
                        {
                            ViewDocumentUrl = ViewDocumentUrl + "/_layouts/WopiFrame.aspx?sourcedoc=" + objDocumentDetails.DocumentUrl + "&action=default";
                        }
                        else
                        {
                            ViewDocumentUrl = objDocumentDetails.DocumentUrl;
                            ViewDocumentUrl = ViewDocumentUrl.Replace(" ", "%20");
                        }

                        NotificationDescription = NotificationDescription.Replace("{Item URL}",  ViewDocumentUrl);
                        NotificationDescription = NotificationDescription.Replace("{Business Area}", HttpUtility.HtmlEncode(objDocumentDetails.BusinessArea));

                        // A document tied to a contract files the notification under that
                        // contract.
                        if (!string.IsNullOrEmpty(objDocumentDetails.ContractID))
                        {
                            notificationEntity.ContractID = objDocumentDetails.ContractID;
                        }
                    }
                }
                else if (workflowEntity.Object == EntityType.Requests.ToString())
                {
                    // The request link goes to the request page, and the notification is filed by
                    // RequestID.
                    objRequestDetails = GetRequestDetails(workflowEntity.PartitionKey, workflowEntity.ObjectID, "");

                    NotificationTitle = NotificationTitle.Replace("{Item Title}", objRequestDetails.RequestTitle);
                    NotificationDescription = NotificationDescription.Replace("{Item Title}", HttpUtility.HtmlEncode(objRequestDetails.RequestTitle));

                    NotificationTitle = NotificationTitle.Replace("{Item URL}", objRequestDetails.RequestTitle);
                    NotificationDescription = NotificationDescription.Replace("{Item URL}", SiteUrl + "/Pipeline/RequestDetails?RequestID=" + objRequestDetails.RowKey + "&SPHostUrl=" + sHostURL + "");
                    NotificationDescription = NotificationDescription.Replace("{Business Area}", HttpUtility.HtmlEncode(objRequestDetails.BusinessArea));                    

                    notificationEntity.RequestID = objRequestDetails.RowKey;
                }
                else if (workflowEntity.Object == EntityType.Amendments.ToString())
                {
                    // Amendment links point to the parent contract's page, and {Business Area} is
                    // not filled in this branch.
                    objAppD = GetAmendmentDetails(workflowEntity.PartitionKey, workflowEntity.ObjectID);

                    NotificationTitle = NotificationTitle.Replace("{Item Title}", objAppD.AmendmentTitle);
                    NotificationDescription = NotificationDescription.Replace("{Item Title}", HttpUtility.HtmlEncode(objAppD.AmendmentTitle));

                    NotificationTitle = NotificationTitle.Replace("{Item URL}", objAppD.AmendmentTitle);
                    NotificationDescription = NotificationDescription.Replace("{Item URL}", SiteUrl + "/Contracts/ContractDetails?ContractID=" + objAppD.ContractID + "&SPHostUrl=" + sHostURL + "");

                    notificationEntity.ContractID = objAppD.ContractID;
                }

                // The category here is Task, unlike the start notice. UserViewed is not set, and
                // priority is fixed at Medium.
                notificationEntity.Category = "Task";
                notificationEntity.NotificationDate = DateTime.UtcNow;
                notificationEntity.NotificationTitle = NotificationTitle;
                notificationEntity.UserDismissed = "No";
                notificationEntity.Priority = "Medium";
                notificationEntity.NotificationDescription = NotificationDescription;

                // Default recipients are the initiator and CCs. They are kept when no workflow
                // settings exist.
                var sendTo = workflowEntity.Initiator + "; " + workflowEntity.CCs;
                var objWorkflowSetting = GetWorkflowSettings(workflowEntity.PartitionKey);
                if (objWorkflowSetting != null)
                {
                    // If either completion-alert setting mentions "All Participants", more
                    // recipients are added regardless of status.
                    if (objWorkflowSetting.AlertWorkflowCompletion.Contains("All Participants") || objWorkflowSetting.AllAlertWorkflowCompletion.Contains("All Participants"))
                    {
                        var entityTasks = GetWorkflowTasks(workflowEntity.PartitionKey, workflowEntity.RowKey, "", "");
                        // Tasks are sorted by CompletedDate, so serial assignees are listed in
                        // completion order.
                        entityTasks = entityTasks.OrderBy(u => u.CompletedDate).ToList();

                        var stageEntity = new WorkflowStageEntity();
                        string assignTo = "";
                        bool isSerial = false;
                        foreach (var item in entityTasks)
                        {
                            // Each task triggers a stage lookup. Only tasks in Serial stages
                            // contribute their assignee.
                            stageEntity = GetWorkflowStageDetail(workflowEntity.PartitionKey, workflowEntity.RowKey, item.StageID.ToString());
                            if (stageEntity.Order == WFOrder.Serial.ToString())
                            {
                                isSerial = true;
                                assignTo += assignTo == "" ? item.AssignTo : "; " + item.AssignTo;
                            }
                        }
                        // If any serial task exists, its assignees replace the participant list;
                        // otherwise the workflow's Participants field is used.
                        if (isSerial)
                            sendTo = workflowEntity.Initiator + "; " + workflowEntity.CCs + "; " + assignTo;
                        else
                            sendTo = workflowEntity.Initiator + "; " + workflowEntity.CCs + "; " + workflowEntity.Participants;
                    }
                    else
                    {                        
                        // Otherwise recipients depend on status. Approved, or Stopped with
                        // "rejected by" in StopByTest, goes to the initiator and CCs. Stopped
                        // without it, and Cancelled, add serial assignees or participants as
                        // above. Completed goes to the initiator and CCs, and any other status
                        // only to the initiator.
                        if (workflowEntity.Status == WFStatus.Stopped.ToString() || workflowEntity.Status == WFStatus.Approved.ToString())
                        {
                            if (StopByTest.Contains("rejected by") || workflowEntity.Status == WFStatus.Approved.ToString())
                                sendTo = workflowEntity.Initiator + "; " + workflowEntity.CCs;
                            else if(workflowEntity.Status == WFStatus.Stopped.ToString() && !StopByTest.Contains("rejected by"))
                            {
                                // Same serial-or-participants selection as the "All Participants"
                                // case.
                                var entityTasks = GetWorkflowTasks(workflowEntity.PartitionKey, workflowEntity.RowKey, "", "");
                                entityTasks = entityTasks.OrderBy(u => u.CompletedDate).ToList();

                                var stageEntity = new WorkflowStageEntity();
                                string assignTo = "";
                                bool isSerial = false;
                                foreach (var item in entityTasks)
                                {
                                    stageEntity = GetWorkflowStageDetail(workflowEntity.PartitionKey, workflowEntity.RowKey, item.StageID.ToString());
                                    if (stageEntity.Order == WFOrder.Serial.ToString())
                                    {
                                        isSerial = true;
                                        assignTo += assignTo == "" ? item.AssignTo : "; " + item.AssignTo;
                                    }
                                }
                                if (isSerial)
                                    sendTo = workflowEntity.Initiator + "; " + workflowEntity.CCs + "; " + assignTo;
                                else
                                    sendTo = workflowEntity.Initiator + "; " + workflowEntity.CCs + "; " + workflowEntity.Participants;
                            }
                            else
                                sendTo = workflowEntity.Initiator + "; " + workflowEntity.Participants;
                        }
                        else if (workflowEntity.Status == WFStatus.Cancelled.ToString())
                        {
                            // Cancelled workflows use the same serial-or-participants selection.
                            var entityTasks = GetWorkflowTasks(workflowEntity.PartitionKey, workflowEntity.RowKey, "", "");
                            entityTasks = entityTasks.OrderBy(u => u.CompletedDate).ToList();

                            var stageEntity = new WorkflowStageEntity();
                            string assignTo = "";
                            bool isSerial = false;
                            foreach (var item in entityTasks)
                            {
                                stageEntity = GetWorkflowStageDetail(workflowEntity.PartitionKey, workflowEntity.RowKey, item.StageID.ToString());
                                if (stageEntity.Order == WFOrder.Serial.ToString())
                                {
                                    isSerial = true;
                                    assignTo += assignTo == "" ? item.AssignTo : "; " + item.AssignTo;
                                }
                            }
                            if (isSerial)
                                sendTo = workflowEntity.Initiator + "; " + workflowEntity.CCs + "; " + assignTo;
                            else
                                sendTo = workflowEntity.Initiator + "; " + workflowEntity.CCs + "; " + workflowEntity.Participants;
                        }
                        else if(workflowEntity.Status == WFStatus.Completed.ToString())
                        {
                            sendTo = workflowEntity.Initiator + "; " + workflowEntity.CCs;
                        }                        
                        else
                            sendTo = workflowEntity.Initiator;
                    }
                }

                // Same trimming, blank removal and case-sensitive dedupe as the start notice.
                var receiversArray = sendTo.Split(';');
                receiversArray = receiversArray.Where(n => !String.IsNullOrEmpty(n.Trim())).Select(n => n.Trim()).Distinct().ToArray();
                sendTo = String.Join("; ", receiversArray);

                Hashtable userEmails = new Hashtable();
                // Keys become UserID and fill {Send To}; values are passed as each email's second
                // argument. Table order is unspecified.
                userEmails = GetUserFromGroupAndUser(workflowEntity.PartitionKey, sendTo);
                foreach (DictionaryEntry item in userEmails)
                {
                    // The reused entity gets this user's ID and personalized description before
                    // each save.
                    notificationEntity.NotificationDescription = NotificationDescription.Replace("{Send To}", item.Key.ToString());
                    notificationEntity.UserID = item.Key.ToString();
                    objNotificationManager.CreateNotification(workflowEntity.PartitionKey, notificationEntity);

                    // The email body converts newlines to <br />, which the stored description
                    // does not, and passes the full sendTo string with each email.
                    objUtilityManager.SendEmail(tempFromEmailID, item.Value.ToString(), item.Key.ToString(), sendTo, notificationEntity.NotificationTitle, NotificationDescription.Replace("{Send To}", item.Key.ToString()).Replace("\n", "<br />"), actionTakenDateFormat, "", true, EmailHeader, EmailFooter, EmailFooterUrl, "");
                }
            }
        }

        #endregion
    }
}
