/*
 * Stores, reads, changes and deletes request notes and request document records in table storage,
 * and saves or removes document files in blob storage under a fixed requestdocuments/ prefix.
 * Creating and updating a note follow the same steps. The row is written first. Then, when SendTo
 * names recipients, the code loads account settings and the request, builds an HTML message, and
 * gives each resolved user an in-app notification and an e-mail. GetUserFromGroupAndUser turns the
 * semicolon list into the user-name to e-mail map that drives that loop. The table handler and
 * error log are instance fields created on first use, and each method catches its own exceptions
 * and logs them with context rather than rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cyvivik.eContracts365.TableEntities;
using System.Collections;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Configuration;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Azure;

namespace Cyvivik.eContracts365.RequestManager
{
    public partial class RequestManager
   {
        /// <summary>
        /// Parameters:'accountID','requestCommentRecord'
        /// Description:Add request comment details to 'RequestNotes' table for an associated request
        /// </summary>
        public string CreateRequestNotes(string accountID, RequestNotesEntity requestCommentRecord)
        {
            // The steps run in a fixed order. The note row is inserted first, so a failure while
            // building notifications still leaves the note saved, but it skips the activity notice
            // at the end and ends in the catch.
            try
            {
                // The table handler is a shared field created lazily; the storage methods in this
                // class repeat this check before using it.
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }
                // The account ID becomes the partition key, so all notes of one account share a
                // partition. The row key is freshly generated, which replaces any RowKey the
                // caller set.
                requestCommentRecord.PartitionKey = accountID;
                requestCommentRecord.RowKey = objTableStorage.GenerateRowKey();
                // Created is stamped in UTC here, overwriting whatever value the caller supplied.
                requestCommentRecord.Created = DateTime.UtcNow;
                Microsoft.WindowsAzure.Storage.Table.TableResult result = objTableStorage.InsertItem("RequestNotes", requestCommentRecord,true);

                // Notifications are built only when SendTo holds text; a null or empty list goes
                // straight to the activity notice.
                if (!string.IsNullOrEmpty(requestCommentRecord.SendTo))
                {
                    // These defaults apply when the account has no settings row or leaves the
                    // matching setting empty.
                    string strDateFormat = "MM/dd/yyyy";
                    string fromEmail = "no-reply@notifications.example";

                    string strHeader = "";
                    string strFooter = "";
                    string strFooterUrl = "";

                    AccountSettingEntity objAccountsettingsRecords = objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(accountID, "AccountSetting");
                    // The stored format is lower-cased and then every mm becomes MM. For example,
                    // DD/MM/YYYY becomes dd/mm/yyyy and then dd/MM/yyyy, in which MM is the .NET
                    // month pattern.
                    if (objAccountsettingsRecords != null && !string.IsNullOrEmpty(objAccountsettingsRecords.DateFormat)) strDateFormat = objAccountsettingsRecords.DateFormat.ToLower().Replace("mm", "MM");
                    if (objAccountsettingsRecords != null && !string.IsNullOrEmpty(objAccountsettingsRecords.NotificationEmail))
                    {
                        // The account's notification address replaces the default sender only when
                        // the company branding feature is also switched on.
                        if (objAccountsettingsRecords.CompanyBrandingFeature) fromEmail = objAccountsettingsRecords.NotificationEmail;
                    }
                    // Header, footer and footer URL are each taken from settings only when
                    // non-empty; otherwise the empty defaults are passed to the mailer.
                    if (objAccountsettingsRecords != null && !string.IsNullOrEmpty(objAccountsettingsRecords.EmailHeader))
                    {
                        strHeader = objAccountsettingsRecords.EmailHeader;
                    }
                    if (objAccountsettingsRecords != null && !string.IsNullOrEmpty(objAccountsettingsRecords.EmailFooter))
                    {
                        strFooter = objAccountsettingsRecords.EmailFooter;
                    }
                    if (objAccountsettingsRecords != null && !string.IsNullOrEmpty(objAccountsettingsRecords.EmailFooterUrl))
                    {
                        strFooterUrl = objAccountsettingsRecords.EmailFooterUrl;
                    }
                    string strHosturl = string.Empty;
                    // The host URL goes into the link's SPHostUrl parameter and stays empty when
                    // the account has no Accounts row.
                    AccountsEntity objAccountsRecords = objUtilityManager.GetSingleEntityByAccountID<AccountsEntity>(accountID, "Accounts");
                    if (objAccountsRecords != null) strHosturl = objAccountsRecords.HostURL;
                    // Send user notification
                    General.NotificationManager objNotificationManager = new General.NotificationManager();
                    string vSubject = "";
                    string vBody = "";
                    string SiteURL = string.Empty;

                    // The site URL is read from the cloud service setting first and falls back to
                    // the web.config app setting. It stays empty when neither is set, and the link
                    // then starts with /Pipeline.
                    if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl"))) SiteURL = CloudConfigurationManager.GetSetting("SiteUrl"); else if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl")))) SiteURL = Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));
                    RequestEntity requestDetails = GetRequestDetails(accountID, requestCommentRecord.RequestID, "");
                    // Only the author, the request title and the note text are HTML-encoded. The
                    // site URL, the request row key and the host URL go into the link unchanged.
                    vBody = "<font color=\"#656565\" face=\"verdana\" size=\"2\"><span style=\"font-weight: 600;\">" + System.Web.HttpUtility.HtmlEncode(requestCommentRecord.CreatedBy) + "</span> has added below note to <span style=\"font-weight: 600;\">" + System.Web.HttpUtility.HtmlEncode(requestDetails.RequestTitle) + "</span>.<br><br>" + System.Web.HttpUtility.HtmlEncode(requestCommentRecord.Note) + "<br><br><a title=\"View Request Details\" href=\"" + SiteURL + "/Pipeline/RequestDetails?RequestID=" + requestDetails.RowKey + "&SPHostUrl=" + strHosturl + "\"><font color=\"#44A6D8\">View Request Details</font></a></font>";
                    // The subject is plain text, so none of its parts are encoded.
                    vSubject = requestCommentRecord.CreatedBy + " has added a note to " + requestDetails.RequestTitle + ".";

                    // One notification object serves every recipient. Only its description and
                    // UserID are rewritten in the loop below, so each CreateNotification call gets
                    // the values set just before it.
                    NotificationsEntity notification = new NotificationsEntity();
                    notification.ContractID = "";
                    notification.RequestID = requestDetails.RowKey;
                    notification.Category = "Notes";
                    notification.NotificationDate = DateTime.UtcNow;
                    notification.NotificationTitle = vSubject;
                    notification.UserDismissed = "No";
                    notification.Priority = "Medium";
                    notification.NotificationDescription = vBody;
                    // Empty entries are dropped before trimming, then the request's assignees are
                    // removed. Except also removes duplicates. Example: SendTo "a; b;;a" with
                    // AssignedTo "b" yields a, b, a after trimming and then just a. A
                    // whitespace-only entry survives as an empty string and is skipped during
                    // lookup.
                    string[] allusers = requestCommentRecord.SendTo.Split(';').Where(u => !String.IsNullOrEmpty(u)).Select(x => x.Trim()).ToArray();
                    string[] userToSend = allusers.Except(requestDetails.AssignedTo == null ? new string[] { } : requestDetails.AssignedTo.Split(';').Select(x => x.Trim())).ToArray();
                    string userList = string.Join(";", userToSend);
                    // The map holds user-name keys and e-mail values. Hashtable keeps no defined
                    // order, so recipients are handled in no particular order.
                    Hashtable users = new Hashtable();
                    users = GetUserFromGroupAndUser(accountID, userList);
              
                    foreach (DictionaryEntry user in users)
                    {
                        // Any {Send To} placeholder in the body is replaced with this recipient's
                        // user name in the stored notification.
                        notification.NotificationDescription = vBody.Replace("{Send To}", user.Key.ToString());
                        notification.UserID = user.Key.ToString();
                        objNotificationManager.CreateNotification(accountID, notification);
                        // Each resolved user receives an e-mail at its stored e-mail value. The
                        // call passes the whole filtered recipient list, the account date format
                        // and the branding parts.
                        objUtilityManager.SendEmail(fromEmail, user.Value.ToString(), user.Key.ToString(), userList, notification.NotificationTitle, vBody, strDateFormat, "", true, strHeader, strFooter, strFooterUrl, "");
                    }
                }

                // The notice uses the partition key set above, which is accountID. It runs whether
                // or not anyone was e-mailed.
                NotifyUpdatedRequestData(requestCommentRecord.PartitionKey, requestCommentRecord.RequestID, requestCommentRecord.CreatedBy, requestCommentRecord.Note,"added","Notes");
                // On success the caller gets the newly generated row key.
                return requestCommentRecord.RowKey;
            }
            catch (Exception ex)
            {
                // The error log is also a lazily created shared field.
                if (objErrorLog == null)
                {
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                // The incoming record is serialized to XML so the log shows the note as submitted.
                // If serialization itself throws, that exception leaves the method.
                XmlSerializer serializer = new XmlSerializer(requestCommentRecord.GetType());
                serializer.Serialize(writer, requestCommentRecord);

                objErrorLog.LogError(ex, "RequestManager : CreateRequestNotes", accountID, LogPriority.HighPriority.ToString(), ModuleType.RequestManagement.ToString(), LogType.System.ToString(), new string[] { writer.ToString() });
            }
            // This line is reached only after an exception. The row key is the generated one if
            // the failure came after it was assigned, and otherwise whatever the caller supplied.
            return requestCommentRecord.RowKey;
        }

        /// <summary>
        /// Parameters:'accountID','groupAndUser'
        /// Description:Get Hashtable from passed string
        /// </summary>
        public Hashtable GetUserFromGroupAndUser(string accountID, string groupAndUser)
        {
            // Keys are trimmed user names and values are their EmailID from the Users table. Names
            // with no matching user row are left out.
            Hashtable returnValue = new Hashtable();
            try
            {
                // The argument is split on semicolons. A null argument throws inside the try, is
                // logged, and yields an empty map.
                string[] userGroups = groupAndUser.Split(';');
                for (int i = 0; i < userGroups.Count(); i++)
                {
                    string user = userGroups[i].Trim();
                    // Blank entries, including whitespace-only ones that trim to empty, are
                    // skipped.
                    if (!string.IsNullOrEmpty(user))
                    {
                        // The duplicate check avoids a second lookup and the ArgumentException
                        // that Hashtable.Add raises for an existing key.
                        if (!returnValue.ContainsKey(user))
                        {
                            UsersEntity getUserRecord = null;
                            // The user is looked up by its UserName column within the account.
                            getUserRecord = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", user);
                            if (getUserRecord != null)
                            {
                                returnValue.Add(user, getUserRecord.EmailID);
                            }

                        }
                    }
                }


            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetUserFromGroupAndUser", accountID, LogPriority.MediumPriority.ToString(), ModuleType.RequestManagement.ToString(), LogType.System.ToString(), new string[] { groupAndUser });
            }
            // After an exception, the entries added so far are returned, so a caller can receive a
            // partial map.
            return returnValue;
        }

        /// <summary>
        /// Parameters:'accountID','requestCommentID'
        /// Description:Get request comment details from 'RequestNotes' table for an associated request with rowkey=requestCommentID
        /// </summary>
        public RequestNotesEntity GetRequestCommentDetailsByRowkey(string accountID, string requestCommentID)
        {
            // The value stays null when no row matches or when any step fails.
            RequestNotesEntity requestComment = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }
                Microsoft.WindowsAzure.Storage.Table.CloudTable table = objTableStorage.GetTableReference("RequestNotes");
                // The table is created if absent, so a query on an account with no notes yet
                // returns nothing rather than failing for a missing table.
                table.CreateIfNotExists();

                string filter = string.Empty;
                // Three conditions are joined with And: RowKey not null, PartitionKey equal to
                // accountID, and RowKey equal to requestCommentID. The last two alone select at
                // most one row.
                filter = Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("RowKey", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.NotEqual, null);
                filter = Microsoft.WindowsAzure.Storage.Table.TableQuery.CombineFilters(filter, Microsoft.WindowsAzure.Storage.Table.TableOperators.And, Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("PartitionKey", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, accountID));
                filter = Microsoft.WindowsAzure.Storage.Table.TableQuery.CombineFilters(filter, Microsoft.WindowsAzure.Storage.Table.TableOperators.And, Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("RowKey", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, requestCommentID));

                Microsoft.WindowsAzure.Storage.Table.TableQuery<RequestNotesEntity> query = new Microsoft.WindowsAzure.Storage.Table.TableQuery<RequestNotesEntity>().Where(filter);

                IEnumerable<RequestNotesEntity> results = table.ExecuteQuery(query);
                // FirstOrDefault picks the single match; the Count check only guards the
                // assignment.
                if (results.Count() > 0)
                    requestComment = results.FirstOrDefault();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequestCommentDetailsByRowkey", accountID, LogPriority.MediumPriority.ToString(), ModuleType.RequestManagement.ToString(), LogType.System.ToString(), new string[] { requestCommentID });
            }
            return requestComment;
        }

        /// <summary>
        /// Parameters: 'accountID','requestID'
        /// Description: Delete all 'RequestNotesEntity' rows having partition key=accountID and RequestID=requestID
        /// </summary>
        public void DeleteRequestNotesAll(string accountID, string requestID)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }


                // GetRequestNotes supplies this request's note rows in the account, and each row
                // is deleted one at a time.
                IEnumerable<RequestNotesEntity> result = GetRequestNotes(accountID, requestID);
                // An exception on any row ends the loop and is logged. Rows deleted before it stay
                // deleted, the rest remain, and this method sends no activity notice.
                foreach (RequestNotesEntity noteRow in result)
                {

                    objTableStorage.Delete("RequestNotes", noteRow, true);
                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : DeleteRequestNotesAll", accountID, LogPriority.HighPriority.ToString(), ModuleType.RequestManagement.ToString(), LogType.System.ToString(), new string[] { requestID });
            }
        }

        /// <summary>
        /// Parameters:'accountID','requestCommentID','DeletedBy'
        /// Description: Delete 'RequestNotesEntity' row having partition key=accountID and RowKey=requestCommentID
        /// </summary>
        public void DeleteRequestNotesByID(string accountID, string requestCommentID, string DeletedBy)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }

                // The row is read before it is deleted, so its partition key, RequestID and Note
                // are still available for the notice afterwards.
                RequestNotesEntity noteRow = GetRequestCommentDetailsByRowkey(accountID, requestCommentID);
                objTableStorage.Delete("RequestNotes", noteRow, true);
                // If no row matched, noteRow is null, so either the delete or this dereference
                // throws. The error is then logged and no notice goes out. DeletedBy is named as
                // the actor.
                NotifyUpdatedRequestData(noteRow.PartitionKey, noteRow.RequestID, DeletedBy, noteRow.Note, "deleted", "Notes");

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : DeleteRequestNotesByID", accountID, LogPriority.HighPriority.ToString(), ModuleType.RequestManagement.ToString(), LogType.System.ToString(), new string[] { requestCommentID });
            }
        }

        /// <summary>
        /// Parameters:'accountID','requestCommentID','requestCommentRecord'
        /// Description:Modify request comment details on 'RequestNotes' table having partition key=accountID and RowKey=requestCommentID
        /// </summary>
        public void UpdateRequestComment(string accountID, string requestCommentID, RequestNotesEntity requestCommentRecord)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }
                // The row is addressed by accountID and requestCommentID, whatever keys the record
                // already carried.
                requestCommentRecord.PartitionKey = accountID;
                requestCommentRecord.RowKey = requestCommentID;
                // ETag * is the table storage wildcard, so the merge does not depend on the
                // version the caller last read.
                requestCommentRecord.ETag = "*";
                Microsoft.WindowsAzure.Storage.Table.TableResult result = objTableStorage.Merge("RequestNotes", requestCommentRecord,true);

                // The notification steps match note creation, but the wording says the notes were
                // updated.
                if (!string.IsNullOrEmpty(requestCommentRecord.SendTo))
                {
                    string strDateFormat = "MM/dd/yyyy";
                    string fromEmail = "no-reply@notifications.example";

                    string strHeader = "";
                    string strFooter = "";
                    string strFooterUrl = "";

                    AccountSettingEntity objAccountsettingsRecords = objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(accountID, "AccountSetting");
                    if (objAccountsettingsRecords != null && !string.IsNullOrEmpty(objAccountsettingsRecords.DateFormat)) strDateFormat = objAccountsettingsRecords.DateFormat.ToLower().Replace("mm", "MM");
                    if (objAccountsettingsRecords != null && !string.IsNullOrEmpty(objAccountsettingsRecords.NotificationEmail))
                    {
                        if (objAccountsettingsRecords.CompanyBrandingFeature) fromEmail = objAccountsettingsRecords.NotificationEmail;
                    }
                    if (objAccountsettingsRecords != null && !string.IsNullOrEmpty(objAccountsettingsRecords.EmailHeader))
                    {
                        strHeader = objAccountsettingsRecords.EmailHeader;
                    }
                    if (objAccountsettingsRecords != null && !string.IsNullOrEmpty(objAccountsettingsRecords.EmailFooter))
                    {
                        strFooter = objAccountsettingsRecords.EmailFooter;
                    }
                    if (objAccountsettingsRecords != null && !string.IsNullOrEmpty(objAccountsettingsRecords.EmailFooterUrl))
                    {
                        strFooterUrl = objAccountsettingsRecords.EmailFooterUrl;
                    }
                    string strHosturl = string.Empty;
                    AccountsEntity objAccountsRecords = objUtilityManager.GetSingleEntityByAccountID<AccountsEntity>(accountID, "Accounts");
                    if (objAccountsRecords != null) strHosturl = objAccountsRecords.HostURL;
                    // Send user notification
                    General.NotificationManager objNotificationManager = new General.NotificationManager();
                    string vSubject = "";
                    string vBody = "";
                    string SiteURL = "";

                    // Unlike note creation, this reads the site URL only from the web.config app
                    // setting. If that setting is absent, the link starts with /Pipeline.
                    SiteURL = Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));
                    RequestEntity requestDetails = GetRequestDetails(accountID, requestCommentRecord.RequestID, "");
                    // The same encoding applies as on creation: author, title and note are
                    // encoded, and the link parts are not.
                    vBody = "<font color=\"#656565\" face=\"verdana\" size=\"2\"><span style=\"font-weight: 600;\">" + System.Web.HttpUtility.HtmlEncode(requestCommentRecord.CreatedBy) + "</span> updated below notes to <span style=\"font-weight: 600;\">" + System.Web.HttpUtility.HtmlEncode(requestDetails.RequestTitle) + "</span>.<br><br>" + System.Web.HttpUtility.HtmlEncode(requestCommentRecord.Note) + "<br><br><a title=\"View Request Details\" href=\"" + SiteURL + "/Pipeline/RequestDetails?RequestID=" + requestDetails.RowKey + "&SPHostUrl=" + strHosturl + "\"><font color=\"#44A6D8\">View Request Details</font></a></font>";
                    // Both the subject and the body name CreatedBy from the incoming record as the
                    // person who made the change.
                    vSubject = requestCommentRecord.CreatedBy + " updated notes to " + requestDetails.RequestTitle + ".";

                    NotificationsEntity notification = new NotificationsEntity();
                    notification.ContractID = "";
                    notification.RequestID = requestDetails.RowKey;
                    notification.Category = "Notes";
                    notification.NotificationDate = DateTime.UtcNow;
                    notification.NotificationTitle = vSubject;
                    notification.UserDismissed = "No";
                    notification.Priority = "Medium";
                    notification.NotificationDescription = vBody;
                    // Recipients are filtered exactly as on creation: blanks dropped, entries
                    // trimmed, assignees and duplicates removed.
                    string[] allusers = requestCommentRecord.SendTo.Split(';').Where(u => !String.IsNullOrEmpty(u)).Select(x => x.Trim()).ToArray();
                    string[] userToSend = allusers.Except(requestDetails.AssignedTo == null ? new string[] { } : requestDetails.AssignedTo.Split(';').Select(x => x.Trim())).ToArray();
                    string userList = string.Join(";", userToSend);
                    Hashtable users = new Hashtable();
                    users = GetUserFromGroupAndUser(accountID, userList);
                    
                    foreach (DictionaryEntry user in users)
                    {
                        notification.NotificationDescription = vBody.Replace("{Send To}", user.Key.ToString());
                        notification.UserID = user.Key.ToString();
                        objNotificationManager.CreateNotification(accountID, notification);
                        objUtilityManager.SendEmail(fromEmail, user.Value.ToString(), user.Key.ToString(), userList, notification.NotificationTitle, vBody, strDateFormat, "", true, strHeader, strFooter, strFooterUrl, "");
                    }
                }

                // This notice is labelled updated and runs after the merge, whether or not any
                // e-mail was sent.
                NotifyUpdatedRequestData(requestCommentRecord.PartitionKey, requestCommentRecord.RequestID, requestCommentRecord.CreatedBy, requestCommentRecord.Note,"updated","Notes");

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(requestCommentRecord.GetType());
                // The log entry carries both the addressed row key and the XML form of the
                // submitted record.
                serializer.Serialize(writer, requestCommentRecord);

                objErrorLog.LogError(ex, "RequestManager : UpdateRequestComment", accountID, LogPriority.HighPriority.ToString(), ModuleType.RequestManagement.ToString(), LogType.System.ToString(), new string[] { requestCommentID, writer.ToString() });
            }
        }

        /// <summary>
        /// Parameters:'accountID','requestID','fileStream','filename'
        /// Description:Upload document stream to azure blob storage
        /// </summary>
        public string UploadRequestDocumentAsStream(string accountID, string requestID, Stream fileStream, string filename)
        {
            // The result is an empty string when the upload is skipped or fails, and otherwise
            // whatever SaveFile returns.
            string saveDocumentToAzure = string.Empty;
            try
            {
                StorageHandler.BlobStorageHandler objBlobStorage = new StorageHandler.BlobStorageHandler();
                // The upload runs only when the shared table handler already exists. This method
                // never creates it, so on a fresh instance nothing is saved and an empty string
                // comes back.
                if (objTableStorage != null)
                {
                    Stream stream = fileStream;
                    // The buffer is sized from the stream's Length, so the stream must report a
                    // length. A zero-length stream reads nothing and an empty byte array is
                    // uploaded.
                    byte[] buffer = new byte[stream.Length];
                    byte[] fileBytes = null;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        int read;
                        // Reading continues until Read returns 0, because one call may return
                        // fewer bytes than asked. Reading starts at the stream's current position,
                        // not at its start.
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            ms.Write(buffer, 0, read);
                        }
                        ms.Seek(0, SeekOrigin.Begin);
                        fileBytes = ms.ToArray();
                    }
                    // The copied bytes go to SaveFile in a fresh MemoryStream positioned at zero.
                    // The blob name is requestdocuments/ plus filename, and requestID is not part
                    // of it.
                    Stream requestDocument = new MemoryStream(fileBytes, true);
                    saveDocumentToAzure = objBlobStorage.SaveFile(requestDocument, string.Concat("requestdocuments/", filename));
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                // Only when the input is a MemoryStream is its whole content decoded as UTF-8 into
                // the log entry; other stream types log an empty string.
                MemoryStream memoryStream = fileStream as MemoryStream;
                var responsestr = memoryStream != null ? Encoding.UTF8.GetString(memoryStream.ToArray()) : string.Empty;
                objErrorLog.LogError(ex, "RequestManager : UploadRequestDocumentAsStream", accountID, LogPriority.HighPriority.ToString(), ModuleType.RequestManagement.ToString(), LogType.System.ToString(), new string[] { requestID, responsestr, filename });
            }
            return saveDocumentToAzure;
        }

        /// <summary>
        /// Parameters:'requestDocumentName'
        /// Description:Delete document previously uploaded to azure filesystem
        /// </summary>
        public void DeleteRequestDocument(string requestDocumentName)
        {
            try
            {
                StorageHandler.BlobStorageHandler objBlobStorage = new StorageHandler.BlobStorageHandler();
                // As with upload, nothing is deleted unless the shared table handler already
                // exists.
                if (objTableStorage != null)
                {
                    // The blob name is built the same way as on upload, so the same filename
                    // reaches the same blob.
                    objBlobStorage.DeleteFile(string.Concat("requestdocuments/", requestDocumentName));
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                // No account is known here, so the log entry gets an empty account ID.
                objErrorLog.LogError(ex, "RequestManager : DeleteRequestDocument", "", LogPriority.HighPriority.ToString(), ModuleType.RequestManagement.ToString(), LogType.System.ToString(), new string[] { requestDocumentName });
            }
        }

        /// <summary>
        /// Parameters:'accountID','requestID','requestDocumentID','requestDocumentRecord'
        /// Description:Update request document details in database and notify the activity
        /// </summary>
        public void UpdateRequestDocumentDetails(string accountID, string requestID, string requestDocumentID, RequestDocumentEntity requestDocumentRecord)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }
                // The stored record is loaded and only the fields below are copied onto it, so
                // every other property keeps its stored value.
                RequestDocumentEntity currentRecord = GetRequestDocumentDetails(accountID, requestID, requestDocumentID, "");
                currentRecord.DocumentType = requestDocumentRecord.DocumentType;
                currentRecord.Description = requestDocumentRecord.Description;
                currentRecord.ModifiedBy = requestDocumentRecord.ModifiedBy;
                // DocumentName changes only when a non-empty name is sent; null or empty keeps the
                // stored name.
                if (requestDocumentRecord.DocumentName != null && requestDocumentRecord.DocumentName != "") currentRecord.DocumentName = requestDocumentRecord.DocumentName;
                // Modified is stamped with local server time, not UTC.
                currentRecord.Modified = DateTime.Now;
                currentRecord.PartitionKey = accountID;
                currentRecord.RowKey = requestDocumentID;
                // The keys come from the arguments, and the wildcard ETag makes the merge ignore
                // the row's current version.
                currentRecord.ETag = "*";
                Microsoft.WindowsAzure.Storage.Table.TableResult result = objTableStorage.Merge("RequestDocuments", currentRecord,true);
                //Notification Logic
                if (result != null)
                {
                    // This runs only when Merge returned a result. The notice takes PartitionKey,
                    // RequestID, ModifiedBy and DocumentName from the caller's record rather than
                    // the merged one, so an empty name there shows as Document ''.
                    NotifyUpdatedRequestData(requestDocumentRecord.PartitionKey, requestDocumentRecord.RequestID, requestDocumentRecord.ModifiedBy, "Document '" + requestDocumentRecord.DocumentName + "'", "updated", "Documents");
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(requestDocumentRecord.GetType());
                serializer.Serialize(writer, requestDocumentRecord);

                objErrorLog.LogError(ex, "RequestManager : UpdateRequestDocumentDetails", accountID, LogPriority.HighPriority.ToString(), ModuleType.RequestManagement.ToString(), LogType.System.ToString(), new string[] { requestID, requestDocumentID, writer.ToString() });
            }
        }

        /// <summary>
        /// Parameters:'accountID','requestDocumentRecord'
        /// Description:Add document to database for an associated request
        /// </summary>
        public void CreateRequestDocument(string accountID, RequestDocumentEntity requestDocumentRecord)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }
                // Keys are assigned here, replacing any the caller set. Unlike note creation, no
                // Created stamp and no activity notice are added.
                requestDocumentRecord.PartitionKey = accountID;
                requestDocumentRecord.RowKey = objTableStorage.GenerateRowKey();
                Microsoft.WindowsAzure.Storage.Table.TableResult result = objTableStorage.InsertItem("RequestDocuments", requestDocumentRecord,true);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(requestDocumentRecord.GetType());
                // The submitted document record is logged as XML so its fields appear with the
                // error.
                serializer.Serialize(writer, requestDocumentRecord);

                objErrorLog.LogError(ex, "RequestManager : CreateRequestDocument", accountID, LogPriority.HighPriority.ToString(), ModuleType.RequestManagement.ToString(), LogType.System.ToString(), new string[] { writer.ToString() });
            }
        }

        /// <summary>
        /// Parameters: 'accountID','requestID'
        /// Description: Get request document details for an associated request
        /// </summary>
        public IEnumerable<RequestDocumentEntity> GetRequestDocumentDetailsByRequestID(string accountID, string requestID)
        {
            // A null result marks a failure, while a query with no matching rows gives an empty
            // sequence.
            IEnumerable<RequestDocumentEntity> results = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }
                Microsoft.WindowsAzure.Storage.Table.CloudTable table = objTableStorage.GetTableReference("RequestDocuments");
                table.CreateIfNotExists();

                string filter = string.Empty;
                filter = Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("RowKey", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.NotEqual, null);
                filter = Microsoft.WindowsAzure.Storage.Table.TableQuery.CombineFilters(filter, Microsoft.WindowsAzure.Storage.Table.TableOperators.And, Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("PartitionKey", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, accountID));
                // Documents whose InRecycleBin equals Yes are left out, by exact string
                // comparison, so any other value is kept.
                filter = Microsoft.WindowsAzure.Storage.Table.TableQuery.CombineFilters(filter, Microsoft.WindowsAzure.Storage.Table.TableOperators.And, Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("InRecycleBin", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.NotEqual, "Yes"));
                filter = Microsoft.WindowsAzure.Storage.Table.TableQuery.CombineFilters(filter, Microsoft.WindowsAzure.Storage.Table.TableOperators.And, Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("RequestID", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, requestID));

                Microsoft.WindowsAzure.Storage.Table.TableQuery<RequestDocumentEntity> query = new Microsoft.WindowsAzure.Storage.Table.TableQuery<RequestDocumentEntity>().Where(filter);
                // ToList runs the query inside the try, so storage errors are caught here. The
                // rows are then ordered by Timestamp, newest first.
                results = table.ExecuteQuery(query).ToList().OrderByDescending(a => a.Timestamp);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequestDocumentDetailsByRequestID", accountID, LogPriority.MediumPriority.ToString(), ModuleType.RequestManagement.ToString(), LogType.System.ToString(), new string[] { requestID });
            }
            return results;
        }
   }


}
