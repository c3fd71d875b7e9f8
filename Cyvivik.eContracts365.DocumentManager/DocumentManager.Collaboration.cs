/*
 * Sends email notifications for two document collaboration events, the rejection of a new version
 * and a status change, and reads and updates collaboration records in table storage. Both email
 * methods work the same way. They load the document, read the account settings to choose the date
 * format, the sender and the branding parts, fill the placeholders of a stored alert template, and
 * then send mail to the collaboration users. RejectionDocumentEmail gets its text from
 * GenerateNotificationDescriptionRejectedVersion and then writes a user activity row. The query
 * methods create the shared objTableStorage and objErrorLog fields on first use. Errors inside
 * their try blocks are logged and become false, null or partly filled text instead of being
 * thrown.
 */
using System;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using LinqKit;
using Microsoft.Azure;
using System.Web;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using System.Collections;
using Microsoft.WindowsAzure.Storage.Queue;
using System.Xml;
using System.Web.Services;
using System.Net.Mail;

namespace Cyvivik.eContracts365.DocumentManager
{
    public partial class DocumentManager
    {
        /// <summary>
        /// Send revision rejection notifications
        /// </summary>
        /// <param name="accountid"></param>
        /// <param name="documentCollaboration"></param>
        /// <param name="strDisclose"></param>
        /// <param name="UserEmailID"></param>
        /// <param name="Code"></param>
        /// <param name="Comment"></param>
        /// <returns></returns>
        public bool RejectionDocumentEmail(string accountid, DocumentCollaboration documentCollaboration, string strDisclose, string UserEmailID, string Code, string Comment)
        {
            // Every exception in this method ends in the catch below and becomes a false result.
            // The caller sees no exception and cannot tell which step failed.
            try
            {
                DocumentEntity objDocumentEntity = null;
                // The document is loaded from documentCollaboration.DocumentID before the null
                // check below. A null documentCollaboration therefore throws here and ends in the
                // catch block.
                objDocumentEntity = GetDocumentDetails(accountid, documentCollaboration.DocumentID);

                string Filename;
                if (documentCollaboration != null)
                {
                    string diclosure = "";

                    AlertsEntity alert = null;
                    // The template is the alert whose EventName matches this fixed event text. If
                    // no alert exists, or it is inactive, no email is sent, but the activity row
                    // further down is still written.
                    alert = objUtilityManager.GetSingleEntity<AlertsEntity>(accountid, EntityTableNames.Alerts.ToString(), "EventName", "Document New Version Rejected by Initiator");
                    if (alert != null)
                    {
                        if (alert.Active)
                        {
                            // get date format
                            string DateFormat = "MM/dd/yyyy";
                            string EmailFrom = "no-reply@notifications.example";
                            string EmailHeader = "";
                            string EmailFooter = "";
                            string EmailFooterUrl = "";
                            AccountSettingEntity objSettings = objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(accountid, EntityTableNames.AccountSetting.ToString());
                            if (objSettings != null && !string.IsNullOrEmpty(objSettings.DateFormat))
                                DateFormat = objSettings.DateFormat.ToLower().Replace("mm", "MM");

                            if (objSettings != null && !string.IsNullOrEmpty(objSettings.NotificationEmail))
                            {
                                // The account's own sender address replaces the default only when
                                // NotificationEmail is set and CompanyBrandingFeature is on.
                                // Either condition alone keeps the default.
                                if (objSettings.CompanyBrandingFeature)
                                    EmailFrom = objSettings.NotificationEmail;
                            }
                            // Header, footer and footer URL stay empty strings unless the settings
                            // row exists and holds non-empty values.
                            if (objSettings != null && !string.IsNullOrEmpty(objSettings.EmailHeader))
                            {
                                EmailHeader = objSettings.EmailHeader;
                            }

                            if (objSettings != null && !string.IsNullOrEmpty(objSettings.EmailFooter))
                            {
                                EmailFooter = objSettings.EmailFooter;
                            }

                            if (objSettings != null && !string.IsNullOrEmpty(objSettings.EmailFooterUrl))
                            {
                                EmailFooterUrl = objSettings.EmailFooterUrl;
                            }

                            //get Collaboration User
                            DocumentCollaborationUser objcollaborationuser = GetDocumentCollaborationUser(accountid, UserEmailID, Code);

                            // Subject and NotificationText start as the raw template but are both
                            // overwritten below before anything is sent.
                            string Subject = alert.AlertTitle;
                            string NotificationText = alert.AlertText;
                            string link = string.Empty;
                            // The link paragraph is built only when the SiteUrl setting is
                            // non-empty. Without it, diclosure stays empty and the emails carry no
                            // link to the rejected version.
                            if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                            {
                                link = CloudConfigurationManager.GetSetting("SiteUrl");

                                // Only the exact, case-sensitive string "Yes" produces a link
                                // without the extra fixed KXlnm parameter. Any other value,
                                // including null, appends it. Both variants carry
                                // rejectedversion=y so the shared-document page opens the rejected
                                // version.
                                if (strDisclose == "Yes")
                                    diclosure = diclosure + "<br/><br/><table cellpadding=\"0\" cellspacing=\"0\" style=\"width: 100%;\"><tbody><tr><td style=\"width: 100%;\" align=\"left\"><b>To see the rejected version document </b><a style=\"text-decoration: none; color: #0072c6; \" href=\"" + link + "/Documents/SharedDocument?AccountID=" + accountid + "&UserName=" + objcollaborationuser.EmailID + "&Code=" + objcollaborationuser.Code + "&UserCode=" + objDocumentEntity.RowKey + "&rejectedversion=y\">Click here</a>.</td></tr></tbody></table>";
                                else
                                    diclosure = diclosure + "<br/><br/><table cellpadding=\"0\" cellspacing=\"0\" style=\"width: 100%;\"><tbody><tr><td style=\"width: 100%;\" align=\"left\"><b>To see the rejected version document </b><a style=\"text-decoration: none; color: #0072c6; \" href=\"" + link + "/Documents/SharedDocument?AccountID=" + accountid + "&UserName=" + objcollaborationuser.EmailID + "&Code=" + objcollaborationuser.Code + "&UserCode=" + objDocumentEntity.RowKey + "&rejectedversion=y&KXlnm=EXoUSV5OXbGtZ7O2TTl1aVEmYUBZMQ" + "\">Click here</a>.</td></tr></tbody></table>";

                            }

                            UsersEntity objUser = objUtilityManager.GetSingleEntity<UsersEntity>(accountid, EntityTableNames.Users.ToString(), "UserName", documentCollaboration.CreatedBy);

                            #region  create initiator end notificationmessage

                            // The subject is plain text, so the HTML encoding of the values is undone.
                            Subject = alert.EventName + ": " + HttpUtility.HtmlDecode(GenerateNotificationDescriptionRejectedVersion(accountid, documentCollaboration.CreatedBy, objDocumentEntity, objcollaborationuser, documentCollaboration, alert.AlertTitle, true, strDisclose, "")); ;
                            // The notification object holds the decoded subject. Its
                            // NotificationTitle is what the email loop passes as the mail subject.
                            NotificationsEntity notificationitem = new NotificationsEntity();
                            notificationitem.ContractID = documentCollaboration.ContractID;
                            notificationitem.Category = "Comment";
                            notificationitem.NotificationDate = DateTime.UtcNow;
                            notificationitem.NotificationTitle = Subject;
                            notificationitem.UserDismissed = "No";
                            notificationitem.Priority = "Medium";
                            notificationitem.NotificationDescription = NotificationText;
                            notificationitem.UserID = documentCollaboration.CreatedBy;

                            #endregion
                            IEnumerable<DocumentCollaborationUser> clist = null;
                            // The recipients are looked up by the collaboration's RowKey, not by
                            // the document ID.
                            clist = GetDocumentCollaborationUsers(accountid, documentCollaboration.RowKey);

                            #region for multiple with one unique token id send one mail
                            // If the lookup returns null, no mail goes out, but the method still
                            // goes on to log the activity and return true.
                            if (clist != null)
                            {

                                foreach (DocumentCollaborationUser item in clist)
                                {

                                    // Only entries whose EmailID matches the rejecting
                                    // collaboration user receive mail. The match is per entry, so
                                    // an EmailID listed twice gets two emails.
                                    if (objcollaborationuser.EmailID == item.EmailID)
                                    {
                                        // The body is rebuilt here with the caller's Comment,
                                        // while the subject above was built from AlertTitle with
                                        // an empty comment. The link paragraph is appended after
                                        // the placeholders are filled, so it is never HTML-encoded
                                        // again.
                                        NotificationText = GenerateNotificationDescriptionRejectedVersion(accountid, documentCollaboration.CreatedBy, objDocumentEntity, objcollaborationuser, documentCollaboration, alert.AlertText, true, strDisclose, Comment);
                                        NotificationText = NotificationText + diclosure;
                                        // SendEmail receives the sender, date format, header,
                                        // footer and footer URL resolved from the account settings
                                        // above.
                                        objUtilityManager.SendEmail(EmailFrom, item.EmailID, documentCollaboration.CreatedBy, item.SendTo, notificationitem.NotificationTitle, NotificationText, DateFormat, "",true, EmailHeader, EmailFooter, EmailFooterUrl, "");
                                    }
                                }
                            }
                            #endregion
                        }
                    }
                }

                // This part runs whether or not an alert was found or mail was sent, as long as
                // nothing above threw.
                Filename = objDocumentEntity.DocumentName;

                UserActivityEntity objUserActivity = new UserActivityEntity();
                objUserActivity.ActionType = "Update";
                objUserActivity.Activity = "Rejetced the new version of document : " + Filename;
                objUserActivity.Object = "Document";
                objUserActivity.ObjectID = objDocumentEntity.RowKey;
                // The test reads the collaboration's ContractID, but the stored parent ID comes
                // from the document entity's ContractID.
                if (!string.IsNullOrEmpty(documentCollaboration.ContractID))
                {
                    objUserActivity.ParentObject = "Contract";
                    objUserActivity.ParentObjectID = objDocumentEntity.ContractID;
                }
                objUserActivity.UserID = documentCollaboration.CreatedBy;
                objUserActivity.PartitionKey = accountid;
                // Each activity row gets a freshly generated row key under the account's
                // partition, so repeated rejections add rows and do not overwrite earlier ones.
                objUserActivity.RowKey = objTableStorage.GenerateRowKey();
                objTableStorage.InsertItem(EntityTableNames.UserActivity.ToString(), objUserActivity, true);

                return true;
            }
            catch (Exception ex)
            {

                // The error logger is a shared field created on first use, so later failures in
                // any method reuse the same instance.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The four empty strings fill the extra detail slots of LogError, because no
                // request data is recorded for this failure.
                objErrorLog.LogError(ex, "DocumentManager : RejectionDocumentEmail", accountid, LogPriority.Critical.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString(), new string[] { "", "", "", "" });
                return false;
            }
        }

        /// <summary>
        /// Generate Notification in UI
        /// </summary>
        /// <param name="accountid"></param>
        /// <param name="User"></param>
        /// <param name="document"></param>
        /// <param name="documentCollaborationUser"></param>
        /// <param name="documentCollaboration"></param>
        /// <param name="alertText"></param>
        /// <param name="IsUploader"></param>
        /// <param name="strDisclose"></param>
        /// <param name="Comment"></param>
        /// <returns></returns>
        private string GenerateNotificationDescriptionRejectedVersion(string accountid, string User, DocumentEntity document, DocumentCollaborationUser documentCollaborationUser, DocumentCollaboration documentCollaboration, string alertText, bool IsUploader, string strDisclose, string Comment)
        {
            // Fills the alert template with values from the user, document and contract. Each
            // value is HTML-encoded, and empty values become "[Not Available]". string.Replace
            // substitutes every occurrence, so a placeholder used twice is filled twice. For
            // example, "{User} rejected {Item Title}" with User "a&b" becomes "a&amp;b rejected
            // …".
            try
            {
                ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
                alertText = alertText.Replace("{User}", HttpUtility.HtmlEncode(User));
                alertText = alertText.Replace("{Item Title}", HttpUtility.HtmlEncode(document.DocumentName));
                // {Comment} is replaced only when IsUploader is true. Otherwise the literal
                // placeholder stays in the text. Both calls in this file pass true.
                if (IsUploader)
                {

                    alertText = alertText.Replace("{Comment}", string.IsNullOrEmpty(Comment) ? "[Not Available]" : HttpUtility.HtmlEncode(Comment));
                }

                // The contract is looked up by the document's ContractID. If it is not found,
                // {Cover Sheet URL} and {Legal Entity} are left unreplaced.
                ContractsEntity objContractsEntity = objUtilityManager.GetSingleEntity<ContractsEntity>(accountid, EntityTableNames.Contracts.ToString(), "RowKey", document.ContractID);
                if (objContractsEntity != null)
                {
                    // The cover-sheet link wraps the contract's summary blob URL in an embedded
                    // online viewer URL with wdStartOn=1 appended. It is inserted without HTML
                    // encoding.
                    if (!string.IsNullOrEmpty(objContractsEntity.SummeryBlobURL))
                        alertText = alertText.Replace("{Cover Sheet URL}", "https://view.officeapps.live.com/op/embed.aspx?src=" + objContractsEntity.SummeryBlobURL + "?wdStartOn=1");
                    else
                        alertText = alertText.Replace("{Cover Sheet URL}", "[Not Available]");

                    if (!string.IsNullOrEmpty(objContractsEntity.CompanyProfile))
                        alertText = alertText.Replace("{Legal Entity}", HttpUtility.HtmlEncode(objContractsEntity.CompanyProfile));
                    else
                        alertText = alertText.Replace("{Legal Entity}", "[Not Available]");

                }

                // Counterparty, business area and contract title come from the document entity
                // here. The status-update email reads the first two from the contract instead.
                if (!string.IsNullOrEmpty(document.Counterparty))
                    alertText = alertText.Replace("{Counterparty Name}", HttpUtility.HtmlEncode(document.Counterparty));
                else
                    alertText = alertText.Replace("{Counterparty Name}", "[Not Available]");

                if (!string.IsNullOrEmpty(document.BusinessArea))
                    alertText = alertText.Replace("{Business Area}", HttpUtility.HtmlEncode(document.BusinessArea));
                else
                    alertText = alertText.Replace("{Business Area}", "[Not Available]");

                if (!string.IsNullOrEmpty(document.ContractTitle))
                    alertText = alertText.Replace("{Contract Title}", HttpUtility.HtmlEncode(document.ContractTitle));
                else
                    alertText = alertText.Replace("{Contract Title}", "[Not Available]");

                string link = string.Empty;
                // With no SiteUrl setting, link stays empty and {Item URL} becomes a relative path
                // starting with "/Documents".
                if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                    link = CloudConfigurationManager.GetSetting("SiteUrl");
                // The extra fixed KXlnm parameter is left off when the caller disclosed ("Yes") or
                // the collaboration user is internal ("Yes"). The link paragraph in
                // RejectionDocumentEmail looks only at strDisclose.
                if (strDisclose == "Yes" || documentCollaborationUser.InternalUser == "Yes")
                    alertText = alertText.Replace("{Item URL}", link + "/Documents/SharedDocument?AccountID=" + accountid + "&UserName=" + documentCollaborationUser.EmailID + "&Code=" + documentCollaborationUser.Code + "&UserCode=" + document.RowKey);
                else
                    alertText = alertText.Replace("{Item URL}", link + "/Documents/SharedDocument?AccountID=" + accountid + "&UserName=" + documentCollaborationUser.EmailID + "&Code=" + documentCollaborationUser.Code + "&UserCode=" + document.RowKey + "&KXlnm=EXoUSV5OXbGtZ7O2TTl1aVEmYUBZMQ");

            }
            catch (Exception ex)
            {

                // Failures are logged but not rethrown, so the caller still gets a string.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GenerateNotificationDescriptionRejectedVersion", accountid, LogPriority.Critical.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString(), new string[] { "", "", "", "" });
            }
            // After an exception this returns the text with only the placeholders replaced before
            // the failure, and any later placeholders remain literal.
            return alertText;
        }

        /// <summary>
        /// Emails every collaboration user about a status change and stores an in-app notification
        /// row for each internal user. It returns true once the user list is non-null and the loop
        /// finishes. It returns false when the list is null or something inside the try fails.
        /// Lookups before the try can still throw to the caller.
        /// </summary>
        public bool StatusUpdateEmail(string accountid, DocumentCollaboration documentCollaboration, string username, string oldstatus, string newstatus)
        {
            ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
            bool result = false;
            // The document is loaded outside the try block, so a failure here reaches the caller
            // and is not logged.
            DocumentEntity objDocumentEntity = GetDocumentDetails(accountid, documentCollaboration.DocumentID);

            // get date format
            string DateFormat = "MM/dd/yyyy";
            string EmailFrom = "no-reply@notifications.example";
            string EmailHeader = "";
            string EmailFooter = "";
            string EmailFooterUrl = "";
            AccountSettingEntity objSettings = objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(accountid, EntityTableNames.AccountSetting.ToString());
            if (objSettings != null && !string.IsNullOrEmpty(objSettings.DateFormat))
                DateFormat = objSettings.DateFormat.ToLower().Replace("mm", "MM");

            if (objSettings != null && !string.IsNullOrEmpty(objSettings.NotificationEmail))
            {
                if (objSettings.CompanyBrandingFeature)
                    EmailFrom = objSettings.NotificationEmail;
            }
            if (objSettings != null && !string.IsNullOrEmpty(objSettings.EmailHeader))
            {
                EmailHeader = objSettings.EmailHeader;
            }

            if (objSettings != null && !string.IsNullOrEmpty(objSettings.EmailFooter))
            {
                EmailFooter = objSettings.EmailFooter;
            }

            if (objSettings != null && !string.IsNullOrEmpty(objSettings.EmailFooterUrl))
            {
                EmailFooterUrl = objSettings.EmailFooterUrl;
            }

            string link = string.Empty;
            // Unlike the rejection email, SiteUrl falls back to the web application's appSettings
            // when the cloud setting is empty. If both are empty, link stays empty.
            if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                link = CloudConfigurationManager.GetSetting("SiteUrl");
            else if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                link = Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));


            #region status update email
            IEnumerable<DocumentCollaborationUser> userlist = null;
            // The user list is fetched outside the try block, so a failure in
            // GetDocumentCollaborationUsers reaches the caller.
            userlist = GetDocumentCollaborationUsers(accountid, documentCollaboration.RowKey);
            try
            {
                if (userlist != null)
                {
                    NotificationsEntity notificationitem = new NotificationsEntity();
                    #region common notification object
                    // One notification object is shared by all internal users. UserID,
                    // NotificationDescription, SeriesID and RowKey are overwritten before each
                    // insert, so each insert writes a separate row.
                    notificationitem = new NotificationsEntity();
                    notificationitem.PartitionKey = accountid;
                    notificationitem.ContractID = objDocumentEntity.ContractID;
                    notificationitem.Category = "Document";
                    notificationitem.NotificationDate = DateTime.UtcNow;
                    // The stored notification title is fixed text built from the acting user and
                    // document name. It is not taken from the alert template.
                    notificationitem.NotificationTitle = "Status Update :" + username + " has updated the status of shared document of " + objDocumentEntity.DocumentName + ".";
                    notificationitem.UserDismissed = "No";
                    notificationitem.UserViewed = "No";
                    notificationitem.Priority = "Medium";
                    #endregion

                    AlertsEntity objalert = null;
                    // The template is the alert named "Status updated". If it is missing, no mail
                    // is sent, but result still becomes true because the assignment below sits
                    // outside this block.
                    objalert = objUtilityManager.GetSingleEntity<AlertsEntity>(accountid, EntityTableNames.Alerts.ToString(), "EventName", "Status updated");
                    if (objalert != null)
                    {

                        string Subject = objalert.AlertTitle;
                        string NotificationText = objalert.AlertText;

                        NotificationText = NotificationText.Replace("{Collaboration Of}", "document");
                        NotificationText = NotificationText.Replace("{Item Title}", HttpUtility.HtmlEncode(objDocumentEntity.DocumentName));
                        // The status values go into the body without HTML encoding, while the
                        // document name and contract fields are encoded.
                        NotificationText = NotificationText.Replace("{Old Status}", oldstatus);
                        NotificationText = NotificationText.Replace("{Current Status}", newstatus);

                        ContractsEntity objContractsEntity = objUtilityManager.GetSingleEntity<ContractsEntity>(accountid, EntityTableNames.Contracts.ToString(), "RowKey", objDocumentEntity.ContractID);
                        // If the contract is not found, the legal entity, business area, cover
                        // sheet and counterparty placeholders stay literal in the text.
                        if (objContractsEntity != null)
                        {
                            if (!string.IsNullOrEmpty(objContractsEntity.CompanyProfile))
                                NotificationText = NotificationText.Replace("{Legal Entity}", HttpUtility.HtmlEncode(objContractsEntity.CompanyProfile));
                            else
                                NotificationText = NotificationText.Replace("{Legal Entity}", "[Not Available]");

                            if (!string.IsNullOrEmpty(objContractsEntity.BusinessArea))
                                NotificationText = NotificationText.Replace("{Business Area}", HttpUtility.HtmlEncode(objContractsEntity.BusinessArea));
                            else
                                NotificationText = NotificationText.Replace("{Business Area}", "[Not Available]");

                            if (!string.IsNullOrEmpty(objContractsEntity.SummeryBlobURL))
                                NotificationText = NotificationText.Replace("{Cover Sheet URL}", "https://view.officeapps.live.com/op/embed.aspx?src=" + objContractsEntity.SummeryBlobURL + "?wdStartOn=1");
                            else
                                NotificationText = NotificationText.Replace("{Cover Sheet URL}", "[Not Available]");

                            if (!string.IsNullOrEmpty(objContractsEntity.Counterparty))
                                NotificationText = NotificationText.Replace("{Counterparty Name}", HttpUtility.HtmlEncode(objContractsEntity.Counterparty));
                            else
                                NotificationText = NotificationText.Replace("{Counterparty Name}", "[Not Available]");
                        }

                        if (!string.IsNullOrEmpty(objDocumentEntity.ContractTitle))
                            NotificationText = NotificationText.Replace("{Contract Title}", HttpUtility.HtmlEncode(objDocumentEntity.ContractTitle));
                        else
                            NotificationText = NotificationText.Replace("{Contract Title}", "[Not Available]");

                        // The subject is plain text, so its values are inserted unencoded. Only
                        // these four placeholders are filled here. {User} and {User Name} are
                        // filled per recipient below.
                        Subject = Subject.Replace("{Collaboration Of}", "document");
                        Subject = Subject.Replace("{Item Title}", objDocumentEntity.DocumentName);
                        Subject = Subject.Replace("{Old Status}", oldstatus);
                        Subject = Subject.Replace("{Current Status}", newstatus);

                        // Every email lists all recipients' SendTo values joined by semicolons.
                        // For example, users with SendTo "a" and "b" give "a;b".
                        string[] emaillist = userlist.Select(P => P.SendTo).ToArray();
                        string toemailList = string.Join(";", emaillist);

                        #region send mail to multiple users
                        foreach (var u in userlist)
                        {
                            // Title and text are copied from the shared templates for each user,
                            // so per-user replacements never leak into the next recipient.
                            string linkhref = "";
                            string notificationTitle = Subject;
                            string notificationText = NotificationText;
                            notificationText = notificationText.Replace("{Expires In}", u.ExpIn);
                            int ExpInDays = 0;
                            // ExpIn is treated as a number of days from now. For example, "7"
                            // gives today's UTC date plus 7 in the account's format. Non-numeric
                            // or null values give "N/A".
                            bool isIntExists = int.TryParse(u.ExpIn, out ExpInDays);
                            if (isIntExists)
                            {
                                DateTime validTillDate = new DateTime();
                                validTillDate = DateTime.UtcNow.AddDays(ExpInDays);
                                notificationText = notificationText.Replace("{Valid till date}", validTillDate.ToString(DateFormat));
                            }
                            else
                            {
                                notificationText = notificationText.Replace("{Valid till date}", "N/A");
                            }
                            // When the acting user is also the recipient, {User} becomes "You",
                            // and every occurrence of "has" in the text and title becomes "have".
                            if (username != u.SendTo)
                            {
                                notificationText = notificationText.Replace("{User}", HttpUtility.HtmlEncode(username));
                                notificationTitle = notificationTitle.Replace("{User}", username);
                            }
                            else
                            {
                                notificationText = notificationText.Replace("{User}", "You");
                                notificationTitle = notificationTitle.Replace("{User}", "You");
                                notificationText = notificationText.Replace("has", "have");
                                notificationTitle = notificationTitle.Replace("has", "have");
                            }
                            // {User Name} is filled with the recipient's SendTo value,
                            // HTML-encoded in the body and raw in the title.
                            notificationText = notificationText.Replace("{User Name}", HttpUtility.HtmlEncode(u.SendTo));
                            notificationTitle = notificationTitle.Replace("{User Name}", u.SendTo);

                            // Internal users always get mail and a stored notification row.
                            // External users get mail only when the collaboration is disclosed,
                            // and no row is stored for them.
                            if (u.InternalUser == "Yes")
                            {
                                linkhref = link + "/Documents/SharedDocument?AccountID=" + accountid + "&UserName=" + u.EmailID + "&Code=" + u.Code + "&UserCode=" + objDocumentEntity.RowKey;
                                // A new SeriesID and RowKey are generated for each internal user,
                                // so the rows stored in one run do not share a series.
                                notificationitem.SeriesID = objTableStorage.GenerateRowKey();

                                objUtilityManager.SendEmail(EmailFrom, u.EmailID, u.SendTo, toemailList, notificationTitle, notificationText.Replace("{Item URL}", linkhref), DateFormat, "", true, EmailHeader, EmailFooter, EmailFooterUrl, "");

                                // The stored description replaces {Task URL}, while the email
                                // replaces {Item URL}. Each placeholder is filled only in its own
                                // copy.
                                notificationitem.NotificationDescription = notificationText.Replace("{Task URL}", linkhref);
                                notificationitem.UserID = u.EmailID;
                                notificationitem.RowKey = objTableStorage.GenerateRowKey();
                                objTableStorage.InsertItem(EntityTableNames.Notifications.ToString(), notificationitem, true);
                            }
                            else
                            {
                                if (username != u.SendTo)
                                {
                                    notificationText = notificationText.Replace("{User}", HttpUtility.HtmlEncode(username));
                                }
                                else
                                {
                                    if (notificationText.Contains("{User} has"))
                                        notificationText = notificationText.Replace("{User} has", "You have");
                                    else
                                        notificationText = notificationText.Replace("{User}", "You");
                                }

                                notificationText = notificationText.Replace("{User Name}", HttpUtility.HtmlEncode(u.SendTo));
                                // The Disclose flag alone decides whether an external user is
                                // emailed at all. Their link never carries the extra fixed
                                // parameter.
                                if (documentCollaboration.Disclose)
                                {
                                    objUtilityManager.SendEmail(EmailFrom, u.EmailID, u.SendTo, toemailList, notificationTitle, notificationText.Replace("{Item URL}", link + "/Documents/SharedDocument?AccountID=" + accountid + "&UserName=" + u.EmailID + "&Code=" + u.Code + "&UserCode=" + objDocumentEntity.RowKey), DateFormat, "", true, EmailHeader, EmailFooter, EmailFooterUrl, "");

                                }
                            }
                        }
                        #endregion
                    }
                    // Reached even when no alert template exists, so true means the user list was
                    // found and no exception occurred, not that mail was sent.
                    result = true;
                }
            }
            catch (Exception ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The error is logged and result keeps its earlier value. A failure during the
                // send loop therefore returns false even if some emails already went out.
                objErrorLog.LogError(ex, "DocumentManager : ReplaceDocumentEmail", accountid, LogPriority.Critical.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString(), new string[] { "", "", "", "" });

            }
            #endregion

            return result;

        }

        /// <summary>
        /// Point lookup of one collaboration by account partition and RowKey. It returns null when
        /// there is no match or when the query fails.
        /// </summary>
        public DocumentCollaboration GetDocumentCollaborationDetail(string accountId, string collaborationId)
        {
            DocumentCollaboration documentCollaborationEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable table = objTableStorage.GetTableReference("DocumentCollaboration");
                // Creating the table if absent means the first query against new storage returns
                // no rows instead of failing on a missing table.
                table.CreateIfNotExists();

                string PartKeyfilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountId);
                string Rowfilter = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, collaborationId);
                // The combined filter takes the form "(PartitionKey eq 'acc') and (RowKey eq
                // 'id')", so both keys must match.
                string mixfilter = TableQuery.CombineFilters(PartKeyfilter, TableOperators.And, Rowfilter);

                TableQuery<DocumentCollaboration> query = new TableQuery<DocumentCollaboration>().Where(mixfilter);
                documentCollaborationEntity = table.ExecuteQuery(query).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GetDocumentCollaborationDetail", accountId, LogPriority.Critical.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString(), new string[] { collaborationId });
            }
            return documentCollaborationEntity;
        }

        /// <summary>
        /// Get all in-progress DocumentCollaboration by document id
        /// Returns : Return list of DocumentCollaboration
        /// </summary>
        /// <param name="accountId">Specify AccountID</param>
        /// <param name="DocumentID">Specify Document Id</param>
        /// <returns></returns>
        public IEnumerable<DocumentCollaboration> GetAllDocumentCollaborationByDocumentID(string accountId, string DocumentID)
        {
            IEnumerable<DocumentCollaboration> documentCollaborationEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable table = objTableStorage.GetTableReference("DocumentCollaboration");
                table.CreateIfNotExists();

                string PartKeyfilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountId);
                // Only account and DocumentID are filtered in the table service. The status check
                // runs in memory afterwards.
                string DocumetnIDfilter = TableQuery.GenerateFilterCondition("DocumentID", QueryComparisons.Equal, DocumentID);
                string mixfilter = TableQuery.CombineFilters(PartKeyfilter, TableOperators.And, DocumetnIDfilter);

                TableQuery<DocumentCollaboration> query = new TableQuery<DocumentCollaboration>().Where(mixfilter);

                // The status match is exact and case-sensitive against "In Progress". ToArray runs
                // the query here, inside the try, so later enumeration by the caller does not
                // query the table again.
                documentCollaborationEntity = table.ExecuteQuery(query).Where(CD => CD.Status == "In Progress").ToArray(); ;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GetAllDocumentCollaborationByDocumentID", accountId, LogPriority.Critical.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString(), new string[] { DocumentID });
            }
            return documentCollaborationEntity;
        }

        /// <summary>
        /// Saves the caller's collaboration entity as is and returns true. The caller's object is
        /// changed: its PartitionKey is set to accountId and Modified to the current UTC time
        /// before the replace.
        /// </summary>
        public bool CompleteDocumentCollaboration(string accountId, DocumentCollaboration documentCollaboration)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                documentCollaboration.PartitionKey = accountId;
                documentCollaboration.Modified = DateTime.UtcNow;
                // Replace writes the whole entity over the existing row, so every field the caller
                // left unset is stored in that state.
                objTableStorage.Replace(EntityTableNames.DocumentCollaboration.ToString(), documentCollaboration, true);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // On failure, the entity is serialised to XML for the log entry. The serialisation
                // runs inside the catch, so an exception from it leaves this method uncaught.
                StringWriter sw = new StringWriter();
                System.Xml.Serialization.XmlSerializer xmlSerializer = new System.Xml.Serialization.XmlSerializer(documentCollaboration.GetType());
                xmlSerializer.Serialize(sw, documentCollaboration);
                string xml = sw.ToString();
                objErrorLog.LogError(ex, "DocumentManager : CompleteDocumentCollaboration", accountId, LogPriority.Critical.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString(), new string[] { xml });
                return false;
            }
        }

        /// <summary>
        /// Lists the collaboration users for one collaboration. A null or empty status returns all
        /// of them, and any other value returns only users with exactly that status.
        /// </summary>
        public IEnumerable<DocumentCollaborationUser> GetDocumentCollaborationUserStatus(string accountId, string collaborationId, string status)
        {
            IEnumerable<DocumentCollaborationUser> documentCollaborationEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("DocumentCollaborationUser");
                table.CreateIfNotExists();

                string PartKeyfilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountId);
                string Rowfilter = TableQuery.GenerateFilterCondition("DocumentCollaborationID", QueryComparisons.Equal, collaborationId);
                string mixfilter = TableQuery.CombineFilters(PartKeyfilter, TableOperators.And, Rowfilter);
                if (!string.IsNullOrEmpty(status))
                {
                    string Statusfilter = TableQuery.GenerateFilterCondition("Status", QueryComparisons.Equal, status);
                    // The status condition is combined with the existing filter, giving
                    // "((PartitionKey …) and (DocumentCollaborationID …)) and (Status …)".
                    mixfilter = TableQuery.CombineFilters(mixfilter, TableOperators.And, Statusfilter);
                }

                TableQuery<DocumentCollaborationUser> query = new TableQuery<DocumentCollaborationUser>().Where(mixfilter);
                // The result is not materialised here, and ExecuteQuery fetches rows as the caller
                // enumerates. Errors raised during that enumeration reach the caller instead of
                // this catch block.
                documentCollaborationEntity = table.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GetDocumentCollaborationUserStatus", accountId, LogPriority.Critical.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString(), new string[] { collaborationId, status });
            }
            // Returns null only when building or starting the query throws. Otherwise it returns
            // the query sequence, which may yield no rows.
            return documentCollaborationEntity;
        }

    }
}
