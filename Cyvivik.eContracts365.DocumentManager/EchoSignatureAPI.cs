/*
 * Wraps a generated e-signature service proxy so callers can send a document for signature, upload
 * a reusable library document, download a signed copy, cancel a document and read its details.
 * Every remote call first forces TLS 1.2 for the whole process, builds a fresh service proxy and
 * passes the API token stored at construction. The group key matters only when SendDocument has to
 * resolve the sender. Errors are caught instead of thrown: each method logs through the shared
 * error-log object and returns a fallback value, such as a "Fail" pair, an empty string or null.
 */
using Cyvivik.eContracts365.DocumentManager.com.echosign.secure;
using Cyvivik.eContracts365.ErrorLogManager;
using Microsoft.Azure;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Configuration;
using FileInfo = Cyvivik.eContracts365.DocumentManager.com.echosign.secure.FileInfo;

namespace Cyvivik.eContracts365.DocumentManager
{
    public class EchoSignatureAPI
    {
        /// <summary>
        /// API token sent as the first argument of every service call; it is set once in the
        /// constructor and never changed.
        /// </summary>
        String apiToken;
        /// <summary>
        /// Used only as a fallback scope for finding the sender when the account user list is
        /// unavailable; if it is null or empty, that lookup is skipped.
        /// </summary>
        String groupKey;
        /// <summary>
        /// The cloud setting "SiteUrl" takes precedence over web.config appSettings, and null comes
        /// back when both are empty. In that case the callback URL becomes just
        /// "/Documents/Callback", because concatenation treats null as empty.
        /// </summary>
        static string SiteUrl
        {
            get
            {
                if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                    return CloudConfigurationManager.GetSetting("SiteUrl");
                else if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                    return Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));
                else
                    return null;
            }
        }
        /// <summary>
        /// Created eagerly; the null checks in each catch block recreate it if it has been cleared.
        /// </summary>
        private eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
        public EchoSignatureAPI(String inputApiToken, String inputgroupKey)
        {
            apiToken = inputApiToken;
            groupKey = inputgroupKey;
        }
        /// <summary>
        /// Returns two elements: [0] is "OK" or "Fail", and [1] is the new document key, the
        /// exception message, or empty when filebytes is null. In the null case nothing is sent and
        /// "Fail" remains.
        /// </summary>
        public String[] SendDocument(
        String docname, byte[] filebytes, String subject, String testMessage,
        String[] htSignees, String[] htCC, String strSelfSign, int expday, string strUserEmail)
        {

            string[] result = new string[2];
            result[0] = "Fail";
            result[1] = "";
            try
            {
                if (filebytes != null)
                {

                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    SecurityOptions securityOptions = new SecurityOptions();

                    EchoSignDocumentService18 service = new EchoSignDocumentService18();

                    UserInfo ui = null;
                    SenderInfo si = null;
                    // Account users are matched by exact, case-sensitive email. The group list is
                    // queried only when the account result or its array is null, so an empty but
                    // non-null account list leaves ui null without trying the group.
                    if (!string.IsNullOrEmpty(strUserEmail))
                    {
                        GetUsersInAccountResult accountUsers = service.getUsersInAccount(apiToken);

                        if (accountUsers != null && accountUsers.userListForAccount != null)
                        {
                            if (accountUsers.userListForAccount.Length > 0)
                                ui = accountUsers.userListForAccount.Where(x => x.email == strUserEmail).FirstOrDefault();
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(groupKey))
                            {
                                GetUsersInGroupResult groupUsers = service.getUsersInGroup(apiToken, groupKey);

                                if (groupUsers != null && groupUsers.userListForGroup != null)
                                {
                                    if (groupUsers.userListForGroup.Length > 0)
                                        ui = groupUsers.userListForGroup.Where(x => x.email == strUserEmail).FirstOrDefault();
                                }
                            }
                        }
                    }

                    FileInfo[] newFiles = new FileInfo[1];
                    newFiles[0] = new FileInfo(docname, null, filebytes);
                    // With no matched user carrying an email, si stays null and the document is
                    // sent without explicit sender details.
                    if (ui != null && !string.IsNullOrEmpty(ui.email))
                    {
                        si = new SenderInfo();
                        si.userKey = ui.userKey;
                        si.email = ui.email;
                    }

                    // strSelfSign equal to "yes" in any casing makes the sender sign after the
                    // other signers; any other value, including null, means the sender does not
                    // sign.
                    DocumentCreationInfo documentCreationInfo = new DocumentCreationInfo(htSignees, htCC, subject, testMessage,
                                                                                        newFiles, securityOptions, SignatureType.ESIGN,
                                                                                        string.Equals(strSelfSign, "Yes", StringComparison.OrdinalIgnoreCase) ? SignatureFlow.SENDER_SIGNS_LAST : SignatureFlow.SENDER_SIGNATURE_NOT_REQUIRED, expday);


                    // set up callback to receive Document Signed by all events                
                    CallbackInfo cbInfo = new CallbackInfo();
                    cbInfo.signedDocumentUrl = SiteUrl + "/Documents/Callback";
                    documentCreationInfo.callbackInfo = cbInfo;

                    // Send the document 
                    DocumentKey[] resultArray = service.sendDocument(apiToken, si, documentCreationInfo);

                    result[0] = "OK";
                    // Only the first returned key is kept; an empty result array throws here and
                    // ends up as "Fail" with that exception's message.
                    result[1] = resultArray[0].documentKey;
                }
            }
            catch (Exception ex)
            {
                result[0] = "Fail";
                result[1] = ex.Message;

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The file content is decoded as UTF-8 text and logged together with the other
                // inputs so the failed request can be inspected.
                string filebytesstr = System.Text.Encoding.UTF8.GetString(filebytes);
                string htSigneesstr = htSignees != null ? String.Join(",", htSignees) : "";
                string htCcstr = htCC != null ? String.Join(",", htCC) : "";
                objErrorLog.LogError(ex, "EchoSignatureAPI : SendDocument", "", LogPriority.High.ToString(), ModuleType.EchoSignatureAPI.ToString(), LogType.Message.ToString(), docname, filebytesstr, subject, testMessage, htSigneesstr, htCcstr, strSelfSign, Convert.ToString(expday));
            }

            return result;
        }

        /// <summary>
        /// Returns the new library document key, or "" when filebytes is null or the service call
        /// throws.
        /// </summary>
        public string UploadDocument(
    String docname, byte[] filebytes, String subject)
        {

            string documentkey = "";
            try
            {
                if (filebytes != null)
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    SecurityOptions securityOptions = new SecurityOptions();

                    EchoSignDocumentService18 service = new EchoSignDocumentService18();
                    FileInfo[] newFiles = new FileInfo[1];
                    newFiles[0] = new FileInfo(docname, null, filebytes);
                    //create library document
                    SenderInfo si = null;
                    LibraryDocumentCreationInfo libraryDocumentCreationInfo = new LibraryDocumentCreationInfo();
                    libraryDocumentCreationInfo.fileInfos = newFiles;
                    // The library document takes its name from subject, not docname, and is shared
                    // at account level.
                    libraryDocumentCreationInfo.name = subject;
                    libraryDocumentCreationInfo.librarySharingMode = LibrarySharingMode.ACCOUNT;
                    LibraryDocumentCreationResult result = service.createLibraryDocument(apiToken, si, libraryDocumentCreationInfo);
                    documentkey = result.documentKey;
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                string filebytesstr = System.Text.Encoding.UTF8.GetString(filebytes);
                objErrorLog.LogError(ex, "EchoSignatureAPI : UploadDocument", "", LogPriority.High.ToString(), ModuleType.EchoSignatureAPI.ToString(), LogType.Message.ToString(), docname, filebytesstr, subject);
            }

            return documentkey;
        }


        /// <summary>
        /// Looks in the current working directory first and then in its parent; File.OpenRead
        /// throws if the file is missing from the parent too, and the caller owns and must dispose
        /// the returned stream.
        /// </summary>
        public static FileStream getTestPdfFile(string filename)
        {
            if (File.Exists(".\\" + filename))
                return File.OpenRead(".\\" + filename);
            else
                return File.OpenRead("..\\" + filename);
        }

        /// <summary>
        /// Returns null unless the document status reads "SIGNED" after upper-casing, in which case
        /// the latest document bytes are wrapped in a new MemoryStream.
        /// </summary>
        public Stream GetSignedDocument(string dockey)
        {
            Stream file = null;
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                EchoSignDocumentService18 service = new EchoSignDocumentService18();
                var doc=service.getDocumentInfo(apiToken, dockey);
                // A null status makes .Value throw; the catch logs it and the method returns null.
                if (Convert.ToString(doc.status.Value).ToUpper() == "SIGNED")
                {
                    byte[] resultBytes = null;
                    resultBytes = service.getLatestDocument(apiToken, dockey);
                    file = new MemoryStream(resultBytes);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "EchoSignatureAPI : GetSignedDocument", "", LogPriority.High.ToString(), ModuleType.EchoSignatureAPI.ToString(), LogType.Message.ToString(), dockey);
            }
            return file;
        }

        /// <summary>
        /// Sends "&lt;userName&gt; is cancelled." as the cancellation message and returns the text
        /// of the result value, or "" when the result is null or the call fails.
        /// </summary>
        public string CancelDocument(string dockey, string userName)
        {
            string result = "";
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;


                EchoSignDocumentService18 service = new EchoSignDocumentService18();
                CancelDocumentResult resultArray = service.cancelDocument(apiToken, dockey, userName + " is cancelled.", true);
                if (resultArray.result != null)
                    result = Convert.ToString(resultArray.result.Value);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "EchoSignatureAPI : CancelDocument", "", LogPriority.High.ToString(), ModuleType.EchoSignatureAPI.ToString(), LogType.Message.ToString(), dockey);
            }
            return result;
        }

        /// <summary>
        /// Returns the service's document info unchanged, or null when the call throws.
        /// </summary>
        public DocumentInfo GetDocumentDetails(string dockey)
        {
            DocumentInfo docinfo = null;
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                EchoSignDocumentService18 service = new EchoSignDocumentService18();
                docinfo = service.getDocumentInfo(apiToken, dockey);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {                    
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "EchoSignatureAPI : GetDocumentDetails", "", LogPriority.High.ToString(), ModuleType.EchoSignatureAPI.ToString(), LogType.Message.ToString(), dockey);
            }
            return docinfo;
        }
    }
}
