/*
 * Shares a stored contract document with external and internal recipients. It reads account mail
 * and date settings, downloads the document and, for .docx files, switches on revision tracking.
 * It then saves a copy to blob storage, writes a DocumentCollaboration row, queues an activity
 * message and posts an opening comment. If an "External Share" alert template exists, each
 * recipient gets a DocumentCollaborationUser row, a queued message and an email with a personal
 * link; internal recipients also get a Notifications row. GenerateNotificationDescriptionShare
 * fills the template placeholders, once for the subject and once for the body. The shared fields
 * objTableStorage and objErrorLog are created on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Cyvivik.eContracts365.UtilityManager;
using System.Collections;
using System.Web;
using System.IO;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using Microsoft.WindowsAzure.Storage.Table;
using System.Web.Configuration;
using Microsoft.Azure;
using LinqKit;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Cyvivik.eContracts365.DocumentManager
{
    public partial class DocumentManager
    {
        /// <summary>
        /// sendTo and sendToInternal map an email address (key) to a display name (value), and
        /// expireIn is read as a day count when it parses as an integer. Returns true only when the
        /// document bytes were fetched and the alert template was found. Without the template, the
        /// blob, collaboration row, queue message and comment are still written, but the result is
        /// false. Any exception is logged and also yields false, leaving whatever was already
        /// written in place.
        /// </summary>
        public bool SendDocumentForCollaboration(string tenantID, string documentID, string sendBy, string description, Hashtable sendTo, Hashtable sendToInternal, string expireIn, bool blAllowComment, bool blAllowDownload, bool blAllowUpload, string AutoUpdateStatus, bool blDisclose)
        {
            bool blValue = false;
            DocumentEntity objDocumentDetails = null;
            // Passed as the module name to every SendEmail call below.
            string currModule = "DocumentShare";
            try
            {
                // Defaults used when the account has no settings row or leaves a field empty.
                string dateFormat = "MM/dd/yyyy";
                string StrFromEmail = "no-reply@notifications.example";
                string mailHeader = "";
                string mailFooter = "";
                string mailFooterUrl = "";

                AccountSettingEntity ase = objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(tenantID, "AccountSetting");
                ContractManager.ContractManager objCManager = new ContractManager.ContractManager();
                if (ase != null)
                {
                    // Lowercases the pattern and then restores "MM", because in .NET format
                    // strings "mm" means minutes. Example: "DD/MM/YYYY" becomes "dd/mm/yyyy" and
                    // then "dd/MM/yyyy".
                    if (!string.IsNullOrEmpty(ase.DateFormat))
                        dateFormat = ase.DateFormat.ToLower().Replace("mm", "MM");

                    if (!string.IsNullOrEmpty(ase.NotificationEmail))
                    {
                        // The branded sender address replaces the default only when both a
                        // notification email is set and the branding feature is on.
                        if (ase.CompanyBrandingFeature)
                            StrFromEmail = ase.NotificationEmail;
                    }

                    if (!string.IsNullOrEmpty(ase.EmailHeader))
                        mailHeader = ase.EmailHeader;

                    if (!string.IsNullOrEmpty(ase.EmailFooter))
                        mailFooter = ase.EmailFooter;

                    if (!string.IsNullOrEmpty(ase.EmailFooterUrl))
                        mailFooterUrl = ase.EmailFooterUrl;

                }
                // The table handler is a shared field, so it is created here only if no earlier
                // call has done so.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                objDocumentDetails = GetDocumentDetails(tenantID, documentID);

                byte[] fileBytes = null;
                Cyvivik.eContracts365.oAuthManager.oAuthManager objAuthManager = new Cyvivik.eContracts365.oAuthManager.oAuthManager("");
                // The document is fetched by its stored URL. If no bytes come back, everything
                // below is skipped and the method returns false.
                fileBytes = objAuthManager.GetDocumentInByte(tenantID, objDocumentDetails.DocumentUrl);

                if (fileBytes != null)
                {
                    string serviceURL = string.Empty;
                    // The cloud service setting takes precedence over web.config. If neither has
                    // SiteUrl, serviceURL stays empty and the emailed links start with
                    // "/Documents".
                    if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                        serviceURL = CloudConfigurationManager.GetSetting("SiteUrl");
                    else if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                        serviceURL = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));

                    BlobStorageHandler objBlob = new BlobStorageHandler();
                    // The file name is the last URL segment. DocumentPath splits it on every dot,
                    // so "Master.Agreement.docx" gives ["Master", "Agreement", "docx"].
                    string documentName = objDocumentDetails.DocumentUrl.Split('/').Last();
                    var DocumentPath = documentName.Split('.');
                    string strFileName = "";
                    // The extension check trims and lowercases, so ".DOCX" also gets revision
                    // tracking. Other types are copied unchanged.
                    if (DocumentPath.Last().Trim().ToLower() == "docx")
                    {
                        MemoryStream ms = new MemoryStream(fileBytes);
                        // The GUID prefix keeps concurrent shares of the same file from writing to
                        // one temp path. MapPath needs HttpContext.Current, so this branch only
                        // works inside a web request.
                        string tempFilePath = HttpContext.Current.Server.MapPath("~/ExportedFiles/") + Guid.NewGuid().ToString("N") + "_" + documentName;
                        FileStream file = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write);
                        ms.WriteTo(file);
                        file.Close();
                        ms.Close();

                        Stream objStream = new FileStream(tempFilePath, FileMode.Open);
                        // Opened for editing so the settings change can be written back into the
                        // temp file.
                        using (WordprocessingDocument wordDoc =
                                     WordprocessingDocument.Open(objStream, true))
                        {
                            // Turning on TrackRevisions in the document settings makes later edits
                            // by collaborators appear as tracked changes.
                            TrackRevisions revisions = new TrackRevisions();
                            revisions.Val = new OnOffValue(true);

                            // Some .docx files have no settings part or no Settings root, so both
                            // are created before the TrackRevisions element is appended.
                            if (wordDoc.MainDocumentPart.DocumentSettingsPart == null)
                                wordDoc.MainDocumentPart.AddNewPart<DocumentSettingsPart>();

                            if (wordDoc.MainDocumentPart.DocumentSettingsPart.Settings == null)
                                wordDoc.MainDocumentPart.DocumentSettingsPart.Settings = new Settings();

                            wordDoc.MainDocumentPart.DocumentSettingsPart.Settings.AppendChild(revisions);
                            wordDoc.MainDocumentPart.DocumentSettingsPart.Settings.Save();
                        }
                        // The Open XML package is saved to the stream when the using block
                        // disposes it, so the file is complete before it is read back.
                        objStream.Close();

                        // The edited bytes are read into memory and the temp file is removed
                        // before upload.
                        Byte[] objByte = System.IO.File.ReadAllBytes(tempFilePath);
                        System.IO.File.Delete(tempFilePath);
                        Stream objDocument = new MemoryStream(objByte);
                        // The blob name keeps every part but the extension, then adds tenant and
                        // document row key. Example: "Master.Agreement.docx" becomes
                        // "documents-collaboration/Master.Agreement_{tenantID}_{RowKey}.docx".
                        // SaveFile's return value is stored later as the collaboration
                        // DocumentURL.
                        strFileName = objBlob.SaveFile(objDocument, "documents-collaboration/" + string.Join(".", DocumentPath.Take(DocumentPath.Count() - 1).ToArray()) + "_" + tenantID + "_" + objDocumentDetails.RowKey + "." + DocumentPath.Last().Trim());
                    }
                    else
                    {
                        MemoryStream ms = new MemoryStream(fileBytes);
                        strFileName = objBlob.SaveFile(ms, "documents-collaboration/" + string.Join(".", DocumentPath.Take(DocumentPath.Count() - 1).ToArray()) + "_" + tenantID + "_" + objDocumentDetails.RowKey + "." + DocumentPath.Last().Trim());
                    }

                    string strsendToEmail = string.Join("; ", (sendTo.Cast<DictionaryEntry>().Select(a => a.Value + "(" + a.Key + ")")).Reverse());


                    string strInternalsendToEmail = "";
                    // Aggregate throws on an empty sequence, hence the Count guard.
                    if (sendToInternal.Count > 0)
                        strInternalsendToEmail = (sendToInternal.Cast<DictionaryEntry>().Select(a => a.Value + "(" + a.Key + ")")).Reverse().Aggregate((i, j) => i + "; " + j);

                    // Appends the internal list after the external one. When there are no external
                    // recipients, the internal list stands alone with no leading separator.
                    if (!string.IsNullOrEmpty(strsendToEmail))
                        strsendToEmail = strsendToEmail + (string.IsNullOrEmpty(strInternalsendToEmail) ? "" : "; " + strInternalsendToEmail);
                    else
                        strsendToEmail = strsendToEmail + (string.IsNullOrEmpty(strInternalsendToEmail) ? "" : strInternalsendToEmail);

                    IEnumerable<ContractActivity> result = GetContractActivityForDocumentShare(tenantID, objDocumentDetails.ContractID);

                    // Only earlier activities on this contract whose workflow title mentions this
                    // file name count toward the share number.
                    result = result.Where(i => i.WorkflowTitle.Contains(documentName));

                    string strActivityOrder = "";
                    if (result != null)
                    {
                        // The share number is one more than the matching activities. Two earlier
                        // shares give "(3)" and a title such as "External Share (3) of
                        // Master.docx", while none gives "(1)".
                        if (result.Count() > 0)
                        {
                            int count = result.Count() + 1;
                            strActivityOrder = "(" + count + ")";
                        }
                        else
                        {
                            strActivityOrder = "(1)";
                        }
                    }
                    // This row key ties everything together. It is the collaboration RowKey, the
                    // comment's DocumentCollaborationID, and each recipient row's
                    // DocumentCollaborationID and queued ParentItemID.
                    string strRowKey = objTableStorage.GenerateRowKey();

                    DocumentCollaboration objDocumentCollaboration = new DocumentCollaboration();
                    objDocumentCollaboration.PartitionKey = tenantID;
                    objDocumentCollaboration.RowKey = strRowKey;
                    objDocumentCollaboration.DocumentID = documentID;
                    // Points at the tracked-changes copy in blob storage, not the original
                    // document URL.
                    objDocumentCollaboration.DocumentURL = strFileName;
                    objDocumentCollaboration.DocumentName = documentName;
                    objDocumentCollaboration.ActualDocumentName = documentName;

                    if (strActivityOrder == "")
                        objDocumentCollaboration.Title = "External Share of " + documentName;
                    else
                        objDocumentCollaboration.Title = "External Share " + strActivityOrder + " of " + documentName;

                    objDocumentCollaboration.Message = description;
                    objDocumentCollaboration.ExpIn = expireIn;
                    objDocumentCollaboration.AllowComment = blAllowComment;
                    objDocumentCollaboration.AllowDownload = blAllowDownload;
                    objDocumentCollaboration.AllowUpload = blAllowUpload;
                    objDocumentCollaboration.AutoUpdateStatus = AutoUpdateStatus;
                    objDocumentCollaboration.ContractID = objDocumentDetails.ContractID;
                    objDocumentCollaboration.Status = "In Progress";
                    // Keeps the document's status at the time of sharing alongside the share's own
                    // "In Progress" status.
                    objDocumentCollaboration.ObjectStatus = objDocumentDetails.DocumentStatus;
                    objDocumentCollaboration.CreatedBy = sendBy;
                    objDocumentCollaboration.Created = DateTime.UtcNow;
                    objDocumentCollaboration.Participants = strsendToEmail;
                    objDocumentCollaboration.Disclose = blDisclose;

                    objTableStorage.InsertItem("DocumentCollaboration", objDocumentCollaboration, true);

                    // Queue message describing the share itself. ParentItemID and ParentItemName
                    // are empty because the share is the top-level item. ActionStartDate uses
                    // local time while Created above is UTC.
                    string strMessage = string.Empty;
                    strMessage += "<Message>";
                    strMessage += "<TenantID>" + tenantID + "</TenantID>";
                    strMessage += "<ItemTitle>" + objDocumentCollaboration.Title + "</ItemTitle>";
                    strMessage += "<ItemID>" + objDocumentCollaboration.RowKey + "</ItemID>";
                    strMessage += "<ParentItemID></ParentItemID>";
                    strMessage += "<ParentItemName></ParentItemName>";
                    strMessage += "<ContractID>" + objDocumentCollaboration.ContractID + "</ContractID>";
                    strMessage += "<Action>DocumentShare</Action>";
                    strMessage += "<User>" + sendBy + "</User>";
                    strMessage += "<ItemStatus>" + objDocumentCollaboration.Status + "</ItemStatus>";
                    strMessage += "<ItemCategory>DocumentCollaboration</ItemCategory>";
                    strMessage += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                    strMessage += "<isUpdate>" + false.ToString() + "</isUpdate>";
                    strMessage += "<Contract>ContractActivity</Contract>";
                    strMessage += "</Message>";

                    // This queue client is reused for each per-recipient message below.
                    QueueStorageHandler qObj = new QueueStorageHandler("contracts");
                    qObj.InsertMessage(strMessage);

                    // Opening comment on the share, recording who started it and the message they
                    // gave, linked to the collaboration row by strRowKey.
                    DocumentCollaborationComment objDocumentCollaborationComment = new DocumentCollaborationComment();
                    if (strActivityOrder == "")
                        objDocumentCollaborationComment.Comment = "External Share of " + documentName + " started by " + sendBy + ". Comment: " + description;
                    else
                        objDocumentCollaborationComment.Comment = "External Share " + strActivityOrder + " of " + documentName + " started by " + sendBy + ". Comment: " + description;
                    
                    objDocumentCollaborationComment.DocumentCollaborationID = strRowKey;
                    objDocumentCollaborationComment.PostBy = sendBy;
                    objDocumentCollaborationComment.PostDate = DateTime.UtcNow;

                    CreateDocumentCollaborationComment(tenantID, objDocumentCollaborationComment);

                    AlertsEntity objEntity = null;
                    // Looks up the tenant's alert template by event name. When it is absent, no
                    // recipient rows, emails or notifications are created.
                    objEntity = objUtilityManager.GetSingleEntity<AlertsEntity>(tenantID, "Alerts", "EventName", "External Share");
                    if (objEntity != null)
                    {
                        string strAlertTitle = objEntity.AlertTitle;
                        string strAlertText = objEntity.AlertText;

                        // The body is filled with HTML-encoded values and the subject with raw
                        // values. Both still hold the per-recipient placeholders, which are
                        // replaced in the loops.
                        strAlertText = GenerateNotificationDescriptionShare(tenantID, documentName, sendBy, description, objEntity.AlertText, false, objDocumentDetails.ContractID);
                        strAlertTitle = GenerateNotificationDescriptionShare(tenantID, documentName, sendBy, description, objEntity.AlertTitle, true, objDocumentDetails.ContractID);

                        // Plain display names of all recipients, passed to every SendEmail call.
                        // With external "Ann" and "Bob" and internal "Cy", this gives "Ann;
                        // Bob;Cy". With no external recipients it gives ";Cy".
                        string strsendToEmailDetails = string.Join("; ", sendTo.Cast<DictionaryEntry>().Select(a => a.Value));
                        if (sendToInternal.Count > 0)
                        {
                            string strInternalsendToEmails = (sendToInternal.Cast<DictionaryEntry>().Select(a => a.Value)).Aggregate((i, j) => i + "; " + j).ToString();
                            if (!string.IsNullOrEmpty(strInternalsendToEmails))
                            {
                                strsendToEmailDetails = strsendToEmailDetails.TrimStart(';').TrimEnd(';') + ";" + strInternalsendToEmails;
                            }
                        }

                        // One entity instance is reused for every recipient. Shared fields are set
                        // once here, and RowKey, EmailID, SendTo, Code and InternalUser are
                        // overwritten before each insert.
                        DocumentCollaborationUser objUserEntity = new DocumentCollaborationUser();

                        objUserEntity.PartitionKey = tenantID;
                        objUserEntity.DocumentCollaborationID = strRowKey;
                        objUserEntity.ExpIn = expireIn;
                        objUserEntity.Status = "In Progress";

                        foreach (DictionaryEntry de in sendTo)
                        {
                            // Each recipient starts from the unfilled template, so one recipient's
                            // name or date never carries into the next email.
                            string strMailBody = strAlertText;

                            string strRowKey1 = objTableStorage.GenerateRowKey();
                            objUserEntity.RowKey = strRowKey1;
                            objUserEntity.EmailID = Convert.ToString(de.Key);
                            objUserEntity.SendTo = Convert.ToString(de.Value);
                            // Code equals the recipient's row key and is sent as the Code link
                            // parameter, so each link identifies one DocumentCollaborationUser
                            // row.
                            objUserEntity.Code = strRowKey1;
                            objUserEntity.InternalUser = "No";

                            objTableStorage.InsertItem("DocumentCollaborationUser", objUserEntity, true);

                            // Per-recipient queue message. ItemID is the recipient row, and
                            // ParentItemID and ParentItemName point to the share created above.
                            strMessage = string.Empty;
                            strMessage += "<Message>";
                            strMessage += "<TenantID>" + tenantID + "</TenantID>";
                            strMessage += "<ItemTitle>" + objDocumentCollaboration.Title + "</ItemTitle>";
                            strMessage += "<ItemID>" + objUserEntity.RowKey + "</ItemID>";
                            strMessage += "<ParentItemID>" + objDocumentCollaboration.RowKey + "</ParentItemID>";
                            strMessage += "<ParentItemName>" + objDocumentCollaboration.Title + "</ParentItemName>";
                            strMessage += "<ContractID>" + objDocumentCollaboration.ContractID + "</ContractID>";
                            strMessage += "<Action>DocumentShare</Action>";
                            strMessage += "<User>" + objUserEntity.SendTo + "</User>";
                            strMessage += "<ItemStatus>" + objUserEntity.Status + "</ItemStatus>";
                            strMessage += "<ItemCategory>DocumentCollaborationUser</ItemCategory>";
                            strMessage += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                            strMessage += "<isUpdate>" + false.ToString() + "</isUpdate>";
                            strMessage += "<Contract>ContractActivity</Contract>";
                            strMessage += "</Message>";
                            qObj.InsertMessage(strMessage);


                            // Values are HTML-encoded because the body is HTML markup.
                            strMailBody = strMailBody.Replace("{User Name}", HttpUtility.HtmlEncode(Convert.ToString(de.Value)));
                            strMailBody = strMailBody.Replace("{Expires In}", HttpUtility.HtmlEncode(expireIn));
                            int iExpiredInDays = 0;
                            // A numeric expireIn is read as whole days from now in UTC. For "7",
                            // the valid-till date is seven days from now, formatted with
                            // dateFormat. A non-numeric value such as "Never" gives "N/A".
                            if (int.TryParse(expireIn, out iExpiredInDays))
                            {
                                DateTime expiresDate = new DateTime();
                                expiresDate = DateTime.UtcNow.AddDays(iExpiredInDays);
                                strMailBody = strMailBody.Replace("{Valid till date}", expiresDate.ToString(dateFormat));
                            }
                            else
                            {
                                strMailBody = strMailBody.Replace("{Valid till date}", "N/A");
                            }


                            // Both branches link to SharedDocument with AccountID, the recipient's
                            // email as UserName, the recipient row key as Code and the document
                            // row key as UserCode. They differ only in the extra fixed query
                            // parameter added when blDisclose is false, and blDisclose is passed
                            // through to SendEmail.
                            if (blDisclose)
                            {
                                objUtilityManager.SendEmail(StrFromEmail, objUserEntity.EmailID, objUserEntity.SendTo, strsendToEmailDetails, strAlertTitle,
                                strMailBody.Replace("{Task URL}", serviceURL + "/Documents/SharedDocument?AccountID=" + tenantID + "&UserName=" + objUserEntity.EmailID + "&Code=" + strRowKey1 + "&UserCode=" + objDocumentDetails.RowKey),
                                dateFormat, "", blDisclose, mailHeader, mailFooter, mailFooterUrl, currModule);
                            }
                            else
                            {
                                objUtilityManager.SendEmail(StrFromEmail, objUserEntity.EmailID, objUserEntity.SendTo, strsendToEmailDetails, strAlertTitle,
                                strMailBody.Replace("{Task URL}", serviceURL + "/Documents/SharedDocument?AccountID=" + tenantID + "&UserName=" + objUserEntity.EmailID + "&Code=" + strRowKey1 + "&UserCode=" + objDocumentDetails.RowKey + "&KXlnm=EXoUSV5OXbGtZ7O2TTl1aVEmYUBZMQ"),
                                dateFormat, "", blDisclose, mailHeader, mailFooter, mailFooterUrl, currModule);
                            }

                        }

                        // Internal recipients also get an in-app notification. Its shared fields
                        // are set once, including a single SeriesID, so all notifications from
                        // this share carry the same series.
                        if (sendToInternal.Count > 0)
                        {

                            NotificationsEntity oEntity = new NotificationsEntity();
                            oEntity = new NotificationsEntity();
                            oEntity.PartitionKey = tenantID;
                            oEntity.ContractID = objDocumentDetails.ContractID;
                            oEntity.Category = "Document";
                            oEntity.NotificationDate = DateTime.UtcNow;
                            oEntity.SeriesID = objTableStorage.GenerateRowKey();
                            oEntity.NotificationTitle = "Share document :The document '" + documentName + "' is shared with you.";
                            oEntity.UserDismissed = "No";
                            oEntity.UserViewed = "No";
                            oEntity.Priority = "Medium";

                            // Same steps as the external loop, except InternalUser is "Yes", the
                            // link never gets the extra parameter, and SendEmail always receives
                            // true where the external loop passes blDisclose.
                            foreach (DictionaryEntry de in sendToInternal)
                            {
                                string strMailBody = strAlertText;

                                string strRowKey1 = objTableStorage.GenerateRowKey();
                                objUserEntity.RowKey = strRowKey1;
                                objUserEntity.EmailID = Convert.ToString(de.Key);
                                objUserEntity.SendTo = Convert.ToString(de.Value);
                                objUserEntity.Code = strRowKey1;
                                objUserEntity.InternalUser = "Yes";

                                objTableStorage.InsertItem("DocumentCollaborationUser", objUserEntity, true);
                                strMessage = string.Empty;
                                strMessage += "<Message>";
                                strMessage += "<TenantID>" + tenantID + "</TenantID>";
                                strMessage += "<ItemTitle>" + objDocumentCollaboration.Title + "</ItemTitle>";
                                strMessage += "<ItemID>" + objUserEntity.RowKey + "</ItemID>";
                                strMessage += "<ParentItemID>" + objDocumentCollaboration.RowKey + "</ParentItemID>";
                                strMessage += "<ParentItemName>" + objDocumentCollaboration.Title + "</ParentItemName>";
                                strMessage += "<ContractID>" + objDocumentCollaboration.ContractID + "</ContractID>";
                                strMessage += "<Action>DocumentShare</Action>";
                                strMessage += "<User>" + objUserEntity.SendTo + "</User>";
                                strMessage += "<ItemStatus>" + objUserEntity.Status + "</ItemStatus>";
                                strMessage += "<ItemCategory>DocumentCollaborationUser</ItemCategory>";
                                strMessage += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                                strMessage += "<isUpdate>" + false.ToString() + "</isUpdate>";
                                strMessage += "<Contract>ContractActivity</Contract>";
                                strMessage += "</Message>";
                                qObj.InsertMessage(strMessage);

                                strMailBody = strMailBody.Replace("{User Name}", HttpUtility.HtmlEncode(Convert.ToString(de.Value)));
                                strMailBody = strMailBody.Replace("{Expires In}", HttpUtility.HtmlEncode(expireIn));
                                int iExpiredInDays = 0;
                                string strServiceUrl = serviceURL + "/Documents/SharedDocument?AccountID=" + tenantID + "&UserName=" + objUserEntity.EmailID + "&Code=" + strRowKey1 + "&UserCode=" + objDocumentDetails.RowKey;
                                if (int.TryParse(expireIn, out iExpiredInDays))
                                {
                                    DateTime expiresDate = new DateTime();
                                    expiresDate = DateTime.UtcNow.AddDays(iExpiredInDays);
                                    strMailBody = strMailBody.Replace("{Valid till date}", expiresDate.ToString(dateFormat));
                                }
                                else
                                {
                                    strMailBody = strMailBody.Replace("{Valid till date}", "N/A");
                                }

                                objUtilityManager.SendEmail(StrFromEmail, objUserEntity.EmailID, objUserEntity.SendTo, strsendToEmailDetails, strAlertTitle,
                                strMailBody.Replace("{Task URL}", strServiceUrl),
                                dateFormat, "", true, mailHeader, mailFooter, mailFooterUrl, currModule);

                                // The notification shows the same filled body as the email,
                                // including the link. UserID takes the Hashtable value, as SendTo
                                // does, not the email key.
                                oEntity.NotificationDescription = strMailBody.Replace("{Task URL}", strServiceUrl);
                                oEntity.UserID = de.Value.ToString();

                                // A fresh RowKey for each recipient, so the single reused entity
                                // yields separate Notifications rows.
                                oEntity.RowKey = objTableStorage.GenerateRowKey();
                                objTableStorage.InsertItem("Notifications", oEntity, true);

                            }
                        }
                        // Reached only after every recipient has been processed without an
                        // exception.
                        blValue = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error logger is a shared field created on first use. The logged arguments
                // omit sendToInternal and blDisclose.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "DocumentManager : SendDocumentForCollaboration", tenantID, LogPriority.High.ToString(),
                               ModuleType.DocumentManager.ToString(), LogType.System.ToString(),
                               new string[] { documentID, sendBy, description, sendTo.ToString(), expireIn, Convert.ToString(blAllowComment), Convert.ToString(blAllowDownload), Convert.ToString(blAllowUpload), AutoUpdateStatus });
            }
            return blValue;
        }
        /// <summary>
        /// Replaces share placeholders in an alert template. With IsSubject true, values go in raw
        /// and "{Collaboration Of}" becomes "Document". Otherwise values are HTML-encoded for the
        /// body and it becomes "document". If the template is null, the first Replace throws, the
        /// error is logged and null is returned. After any exception, the text as filled so far is
        /// returned.
        /// </summary>
        private string GenerateNotificationDescriptionShare(string TenantID, string documentName, string sendBy, string Comment, string alertText, bool IsSubject, string contractID)
        {
            try
            {

                // The contract is looked up by row key. If it is not found, the contract
                // placeholders below stay in the text unchanged.
                ContractsEntity ObjContractEntity = objUtilityManager.GetSingleEntity<ContractsEntity>(TenantID, "Contracts", "RowKey", contractID);

                if (IsSubject)
                    alertText = alertText.Replace("{Collaboration Of}", "Document");
                else
                    alertText = alertText.Replace("{Collaboration Of}", "document");
                alertText = alertText.Replace("{Item Title}", IsSubject ? documentName : HttpUtility.HtmlEncode(documentName));
                alertText = alertText.Replace("{Shared By}", IsSubject ? sendBy : HttpUtility.HtmlEncode(sendBy));
                alertText = alertText.Replace("{Comment}", IsSubject ? Comment : HttpUtility.HtmlEncode(Comment));

                if (ObjContractEntity != null)
                {
                    // For each contract field, an empty value becomes "[Not Available]" rather
                    // than leaving the placeholder or a blank.
                    if (!string.IsNullOrEmpty(ObjContractEntity.CompanyProfile))
                        alertText = alertText.Replace("{Legal Entity}", IsSubject ? ObjContractEntity.CompanyProfile : HttpUtility.HtmlEncode(ObjContractEntity.CompanyProfile));
                    else
                        alertText = alertText.Replace("{Legal Entity}", "[Not Available]");

                    if (!string.IsNullOrEmpty(ObjContractEntity.BusinessArea))
                        alertText = alertText.Replace("{Business Area}", IsSubject ? ObjContractEntity.BusinessArea : HttpUtility.HtmlEncode(ObjContractEntity.BusinessArea));
                    else
                        alertText = alertText.Replace("{Business Area}", "[Not Available]");

                    // The summary blob URL is wrapped in a web document viewer embed link that
                    // opens at the first page. It is not HTML-encoded in either subject or body.
                    if (!string.IsNullOrEmpty(ObjContractEntity.SummeryBlobURL))
                        alertText = alertText.Replace("{Cover Sheet URL}", "https://view.officeapps.live.com/op/embed.aspx?src=" + ObjContractEntity.SummeryBlobURL + "?wdStartOn=1");
                    else
                        alertText = alertText.Replace("{Cover Sheet URL}", "[Not Available]");

                    if (!string.IsNullOrEmpty(ObjContractEntity.Counterparty))
                        alertText = alertText.Replace("{Counterparty Name}", IsSubject ? ObjContractEntity.Counterparty : HttpUtility.HtmlEncode(ObjContractEntity.Counterparty));
                    else
                        alertText = alertText.Replace("{Counterparty Name}", "[Not Available]");

                }
                // Rewrites the template's task link caption to document wording. It only matches
                // when the caption directly follows a '>', as in an anchor tag's text.
                alertText = alertText.Replace(">View Task Details", ">View Document Details");
            }
            catch (Exception ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "DocumentManager : GenerateNotificationDescriptionShare", TenantID, LogPriority.High.ToString(),
                               ModuleType.DocumentManager.ToString(), LogType.System.ToString(),
                               new string[] { documentName, sendBy, Comment, alertText });
            }
            return alertText;
        }
    }
}
