/*
 * Reads and changes documents and library permissions on a tenant's SharePoint site through the
 * client object model, for the oAuthManager class. Most methods share the same setup: they load
 * the account with GetAccountDetail, pick a refresh token, set TokenHelper's ClientId and
 * ClientSecret, exchange the token for an access token, and open a ClientContext on the account's
 * HostURL. UpdateDocumentMetaWithUploadDocument instead takes an access token and account from its
 * caller. The methods share the refreshToken field, TokenHelper's static settings and the lazily
 * created objErrorLog. Failures are caught and logged, and the method then returns false, null or
 * a partial list rather than throwing.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.SharePoint.Client;
using Microsoft.WindowsAzure.ServiceRuntime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.ServiceModel;

namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        /// <summary>
        /// Removes the permissions that each address in a semicolon-separated list holds on each
        /// named library. It returns true only when every loop has finished; errors for a single
        /// user are swallowed.
        /// </summary>
        public bool RemoveUserPermissionFromDocLibrary(string accountID, List<string> libraryName, string Office365Email)
        {
            bool objRetrunResult = false;

            try
            {
                // If the account lookup fails, or HostURL is not a valid absolute URI, the
                // exception goes to the outer catch and the method returns false.
                AccountsEntity objAccount = GetAccountDetail(accountID);
                string myTenantUrl = objAccount.HostURL;

                // The refresh token is taken from the account unless one was given to the
                // constructor; it is held for this call only, so a later call for another account
                // reads its own.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? objAccount.RefreshToken : this.refreshToken;

                // These settings on TokenHelper hold for this call's flow until it sets them
                // again; other callers keep their own.
                TokenHelper.ClientId = objAccount.ClientID;
                TokenHelper.ClientSecret = objAccount.ClientSecret;

                Uri siteUri = new Uri(myTenantUrl);

                // The realm is discovered from the site itself. The refresh token is then
                // exchanged for an access token for the SharePoint principal at the site's host
                // authority, so every call makes a fresh token exchange.
                string realm = TokenHelper.GetRealmFromTargetUrl(siteUri);
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal,
                 siteUri.Authority, realm).AccessToken;

                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(siteUri.ToString(), accessToken))
                {
                    // When no context is returned, nothing runs and the result stays false.
                    if (clientContext != null)
                    {
                        var Currentweb = clientContext.Web;

                        var allContractLists = Currentweb.Lists;

                        // Every list with a non-empty title is loaded in one round trip. Matching
                        // against libraryName happens in memory below, so a name that is absent
                        // from the site is simply never matched.
                        var targetContractLists = clientContext.LoadQuery(allContractLists.Where(list => list.Title != ""));
                        clientContext.ExecuteQuery();

                        try
                        {
                            string[] a_emailId = Office365Email.Split(';');

                            foreach (var emailId in a_emailId)
                            {
                                // Each pass of the outer loop visits every matching library in
                                // turn on the one shared clientContext, so each Load and
                                // ExecuteQuery runs on its own request batch.
                                foreach (var SinglecontractListExist in targetContractLists)
                                {
                                    // List.Contains compares titles exactly and case-sensitively,
                                    // so a library name must match the site's title character for
                                    // character.
                                    if (SinglecontractListExist != null && libraryName.Contains(SinglecontractListExist.Title) && !String.IsNullOrEmpty(emailId.Trim()))
                                    {
                                        Microsoft.SharePoint.Client.Principal principal = null;
                                        try
                                        {
                                            if (emailId.Contains("\\"))
                                                principal = Currentweb.SiteUsers.GetByLoginName("i:0#.w|" + emailId.Trim());
                                            else
                                                principal = Currentweb.SiteUsers.GetByLoginName("i:0#.f|membership|" + emailId.Trim());

                                            // Resolving the user in its own round trip makes an
                                            // unknown login throw here. The empty catch then skips
                                            // just this user and library pair.
                                            clientContext.Load(principal);
                                            clientContext.ExecuteQuery();

                                            // This deletes the user's whole role assignment on the
                                            // list, so every permission level granted to that user
                                            // directly on the library is removed at once. If the
                                            // user has no assignment there, the call fails and the
                                            // error is swallowed.
                                            SinglecontractListExist.RoleAssignments.GetByPrincipal(principal).DeleteObject();
                                            clientContext.ExecuteQuery();
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }

                            // This point is reached even when every single removal failed, because
                            // those failures never leave the inner catch.
                            objRetrunResult = true;
                        }
                        catch (Exception ex)
                        {
                            // The error log is created on first use and then kept on the instance
                            // for later calls.
                            if (objErrorLog == null)
                            {
                                objErrorLog = new eContracts365ErrorLog();
                            }

                            objErrorLog.LogError(ex, "oAuthManager : RemoveUserPermissionFromDocLibrary", accountID, LogPriority.High.ToString(), ModuleType.oAuthManager.ToString(),
                                LogType.Error.ToString(), "", Office365Email);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch covers the account lookup, URI parsing, token exchange, context
                // creation and the list query.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "oAuthManager : RemoveUserPermissionFromDocLibrary", accountID, LogPriority.High.ToString(), ModuleType.oAuthManager.ToString(),
                    LogType.Error.ToString(), "", Office365Email);
            }
            // The result is true when the library loop ran to its end; failures on single users
            // are still ignored.
            GC.Collect();
            return objRetrunResult;
        }


        /// <summary>
        /// Downloads a SharePoint file, given by its absolute URL, into a byte array. It returns
        /// null if any step fails.
        /// </summary>
        public byte[] GetDocumentInByte(string TenantID, string LocationURL)
        {
            byte[] returnBytes = null;

            try
            {
                AccountsEntity objAccount = GetAccountDetail(TenantID);
                string myTenantUrl = objAccount.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? objAccount.RefreshToken : this.refreshToken;

                TokenHelper.ClientId = objAccount.ClientID;
                TokenHelper.ClientSecret = objAccount.ClientSecret;

                Uri siteUri = new Uri(myTenantUrl);

                string realm = TokenHelper.GetRealmFromTargetUrl(siteUri);
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal,
                 siteUri.Authority, realm).AccessToken;

                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(siteUri.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        Uri newurl = new Uri(LocationURL);
                        // AbsolutePath keeps percent escapes, so unescaping turns
                        // "/Shared%20Documents/a.docx" into the server-relative "/Shared
                        // Documents/a.docx" that SharePoint expects.
                        var file = clientContext.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(newurl.AbsolutePath));
                        // OpenBinaryStream only queues the request. The stream in
                        // currFileStream.Value is filled in only by the ExecuteQuery that follows,
                        // so reading before that call would fail.
                        var currFileStream = file.OpenBinaryStream();

                        clientContext.ExecuteQuery();
                        if (currFileStream != null)
                        {
                            using (var mStream = new System.IO.MemoryStream())
                            {
                                byte[] data = new byte[0x10000];
                                int bytesRead;

                                // The content is copied in 64 KB chunks until Read returns 0, so a
                                // file of any size ends up whole in the memory stream.
                                while ((bytesRead = currFileStream.Value.Read(data, 0, data.Length)) > 0)
                                {
                                    mStream.Write(data, 0, bytesRead);
                                }
                                mStream.Seek(0, System.IO.SeekOrigin.Begin);

                                // On success the array holds the full file; an empty file gives a
                                // zero-length array rather than null.
                                returnBytes = mStream.ToArray();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : GetDocumentInByte", TenantID, LogPriority.High.ToString(), ModuleType.oAuthManager.ToString(),
                LogType.Error.ToString(), LocationURL);
            }
            return returnBytes;
        }

        /// <summary>
        /// Downloads a SharePoint file into a local file named after it and returns that local
        /// stream. The caller owns the open FileStream and must dispose it.
        /// </summary>
        public FileStream GetDocumentInFileStream(string TenantID, string LocationURL)
        {
            FileStream returnFileStream = null;

            try
            {
                AccountsEntity objAccount = GetAccountDetail(TenantID);
                string myTenantUrl = objAccount.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? objAccount.RefreshToken : this.refreshToken;

                TokenHelper.ClientId = objAccount.ClientID;
                TokenHelper.ClientSecret = objAccount.ClientSecret;

                Uri siteUri = new Uri(myTenantUrl);

                string realm = TokenHelper.GetRealmFromTargetUrl(siteUri);
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal,
                 siteUri.Authority, realm).AccessToken;

                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(siteUri.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        Microsoft.SharePoint.Client.File file = null;

                        Uri newurl = new Uri(LocationURL);
                        file = clientContext.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(newurl.AbsolutePath));

                        bool isFileExist = false;

                        // This round trip only checks that the file can be loaded. A missing or
                        // inaccessible file makes the method return null without logging anything.
                        try
                        {
                            clientContext.Load(file);
                            clientContext.ExecuteQuery();

                            isFileExist = true;
                        }
                        catch
                        {
                            isFileExist = false;
                        }

                        if (isFileExist)
                        {
                            // The binary stream request and a second load of the file go out
                            // together in the next ExecuteQuery, and only then is Value readable.
                            var currFileStream = file.OpenBinaryStream();

                            clientContext.Load(file);
                            clientContext.ExecuteQuery();
                            if (currFileStream != null)
                            {
                                // The local path is just the SharePoint file name, so it is
                                // created in the process's current directory. FileMode.Create
                                // overwrites any earlier file with the same name.
                                FileStream writeStream = new FileStream(file.Name,
                            FileMode.Create);

                                byte[] newBytes = new byte[0x10000];
                                int read;

                                while ((read = currFileStream.Value.Read(newBytes, 0, newBytes.Length)) > 0)
                                {
                                    writeStream.Write(newBytes, 0, read);
                                }
                                // The stream is rewound and left open, so the caller reads the
                                // downloaded content from the start.
                                writeStream.Seek(0, System.IO.SeekOrigin.Begin);
                                returnFileStream = writeStream;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : GetDocumentInFileStream", TenantID, LogPriority.High.ToString(), ModuleType.oAuthManager.ToString(),
                LogType.Error.ToString(), LocationURL);
            }
            return returnFileStream;
        }

        /// <summary>
        /// Builds the version history of a file: one entry per item in File.Versions, then a last
        /// entry for the live file marked "Yes". It returns whatever was collected before any
        /// failure.
        /// </summary>
        public List<DocumentVersions> GetDocumentVersion(string TenantID, string LocationURL)
        {
            List<DocumentVersions> lst_Resullt = new List<DocumentVersions>();

            try
            {
                AccountsEntity objAccount = GetAccountDetail(TenantID);
                string myTenantUrl = objAccount.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? objAccount.RefreshToken : this.refreshToken;

                TokenHelper.ClientId = objAccount.ClientID;
                TokenHelper.ClientSecret = objAccount.ClientSecret;

                Uri siteUri = new Uri(myTenantUrl);

                string realm = TokenHelper.GetRealmFromTargetUrl(siteUri);
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal,
                 siteUri.Authority, realm).AccessToken;

                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(siteUri.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        Uri newurl = new Uri(LocationURL);

                        Microsoft.SharePoint.Client.File file = null;

                        file = clientContext.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(newurl.AbsolutePath));

                        #region Add Size Property to Get Size
                        // Everything needed later is requested in one round trip, including the
                        // File_x0020_Size field of the list item. The int.Parse below reads that
                        // field without loading the item first.
                        clientContext.Load(file, f => f.UIVersion, f => f.Versions, f => f.UIVersionLabel, f => f.TimeLastModified, f => f.CheckInComment, f => f.Level, f => f.ListItemAllFields["File_x0020_Size"]);
                        #endregion

                        clientContext.ExecuteQuery();

                        if (file.Versions != null)
                        {
                            // Each version needs its own ExecuteQuery to load CreatedBy, so a file
                            // with n versions costs n extra round trips.
                            foreach (var item in file.Versions)
                            {
                                User user = item.CreatedBy;

                                clientContext.Load(user);
                                clientContext.ExecuteQuery();
                                string levelstr = "";
                                // Level is "Published" only for a version the server flags as
                                // current; every other version gets an empty string.
                                if (item.IsCurrentVersion == true)
                                {
                                    levelstr = "Published";
                                }
                                lst_Resullt.Add(new DocumentVersions
                                {
                                    VersionNum = Convert.ToDouble(item.VersionLabel),
                                    VersionNo = item.VersionLabel,
                                    Modified = item.Created,
                                    ModifiedBy = user.Title,
                                    Url = item.Url,
                                    CheckInComment = item.CheckInComment,
                                    Level = levelstr,
                                    IsCurrentDocumentVersion = "No",
                                    Size = ConvertBytesToKBorMB(item.Size)
                                });
                            }
                        }

                        #region Get Active Document Size
                        if (file.ListItemAllFields != null)
                        {
                            var fileItem = file.ListItemAllFields;

                            // The size field comes back as a string. If it is missing or not
                            // numeric, the parse throws and the live file's entry is not added.
                            var activeFile_Size = int.Parse((string)file.ListItemAllFields["File_x0020_Size"]);

                            // Loading the whole list item is what makes the Editor field readable
                            // on the next line.
                            clientContext.Load(fileItem);
                            clientContext.ExecuteQuery();

                            // Editor holds the user who last changed the live file; LookupValue
                            // gives that user's display name.
                            FieldUserValue acitveUser = fileItem["Editor"] as FieldUserValue;

                            // The live file is always the last entry. It takes its label and level
                            // from the File object and its size from the parsed list field.
                            lst_Resullt.Add(new DocumentVersions
                            {
                                VersionNum = Convert.ToDouble(file.UIVersionLabel),
                                VersionNo = file.UIVersionLabel,
                                Modified = file.TimeLastModified,
                                ModifiedBy = acitveUser.LookupValue,
                                CheckInComment = file.CheckInComment,
                                Level = Convert.ToString(file.Level),
                                IsCurrentDocumentVersion = "Yes",
                                Size = ConvertBytesToKBorMB(activeFile_Size)
                            });
                        }
                        #endregion

                        lst_Resullt = lst_Resullt.ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : GetDocumentVersion", TenantID, LogPriority.High.ToString(), ModuleType.oAuthManager.ToString(),
                LogType.Error.ToString(), LocationURL);
            }
            // If the setup fails before the loops, this is an empty list, never null.
            return lst_Resullt;
        }

        /// <summary>
        /// Refreshes the stored version number, size and format of a document from SharePoint, then
        /// saves the entity. The passed entity is changed in place.
        /// </summary>
        public void UpdateDocumentMeta(string TenantID, string LocationURL, DocumentEntity documentEntity)
        {
            try
            {
                AccountsEntity objAccount = GetAccountDetail(TenantID);
                string myTenantUrl = objAccount.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? objAccount.RefreshToken : this.refreshToken;

                TokenHelper.ClientId = objAccount.ClientID;
                TokenHelper.ClientSecret = objAccount.ClientSecret;

                Uri siteUri = new Uri(myTenantUrl);

                string realm = TokenHelper.GetRealmFromTargetUrl(siteUri);
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal,
                 siteUri.Authority, realm).AccessToken;

                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(siteUri.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        Uri newurl = new Uri(LocationURL);
                        Microsoft.SharePoint.Client.File file = null;

                        file = clientContext.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(newurl.AbsolutePath));

                        clientContext.Load(file, f => f.UIVersion, f => f.Versions, f => f.UIVersionLabel, f => f.TimeLastModified);
                        clientContext.ExecuteQuery();

                        if (file.Versions != null)
                        {
                            // The newest history entry by creation time supplies the size and the
                            // URL that are used below.
                            FileVersion lastItem = file.Versions.OrderByDescending(x => x.Created).FirstOrDefault();
                            // A file with no history entries leaves the entity untouched and saves
                            // nothing.
                            if (lastItem != null)
                            {
                                User user = lastItem.CreatedBy;

                                clientContext.Load(user);
                                clientContext.ExecuteQuery();

                                // The version label comes from the live file, while the size comes
                                // from the newest history entry.
                                documentEntity.VersionNo = file.UIVersionLabel;
                                documentEntity.FileSize = ConvertBytesToKBorMB(lastItem.Size);
                                // The format is the text after the last dot. For example,
                                // "Docs/Contract.v2.docx" splits into "Docs/Contract", "v2" and
                                // "docx", giving "docx". A URL with no dot gives the whole URL.
                                string[] arrTempSt = lastItem.Url.Split('.');
                                var lastEle = arrTempSt.LastOrDefault();
                                if (lastEle != null)
                                    documentEntity.DocumentFormat = lastEle;

                                // The entity is saved under its own RowKey. Its fields were
                                // already changed above, so the caller sees the new values even if
                                // this save throws and the error is logged.
                                UpdateDocumentWithout0365(TenantID, documentEntity.RowKey, documentEntity);
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : UpdateDocumentMeta", TenantID, LogPriority.High.ToString(), ModuleType.oAuthManager.ToString(),
                LogType.Error.ToString(), LocationURL);
            }
        }

        /// <summary>
        /// Does the same update as UpdateDocumentMeta, but uses an account and access token
        /// supplied by the caller, so no account lookup or token exchange happens here.
        /// </summary>
        public void UpdateDocumentMetaWithUploadDocument(string TenantID, string LocationURL, string accessToken, AccountsEntity ltTenant, DocumentEntity documentEntity)
        {
            try
            {
                string myTenantUrl = ltTenant.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? ltTenant.RefreshToken : this.refreshToken;

                TokenHelper.ClientId = ltTenant.ClientID;
                TokenHelper.ClientSecret = ltTenant.ClientSecret;

                Uri siteUri = new Uri(myTenantUrl);

                // The supplied access token is used as it is, so if it has expired the failure
                // surfaces in ExecuteQuery and is logged.
                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(siteUri.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        Uri newurl = new Uri(LocationURL);
                        Microsoft.SharePoint.Client.File file = null;

                        file = clientContext.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(newurl.AbsolutePath));

                        clientContext.Load(file, f => f.UIVersion, f => f.Versions, f => f.UIVersionLabel, f => f.TimeLastModified);
                        clientContext.ExecuteQuery();

                        if (file.Versions != null)
                        {
                            // Unlike the other update methods, this one does not load CreatedBy,
                            // which saves one round trip per call.
                            FileVersion lastItem = file.Versions.OrderByDescending(x => x.Created).FirstOrDefault();
                            if (lastItem != null)
                            {
                                documentEntity.VersionNo = file.UIVersionLabel;
                                documentEntity.FileSize = ConvertBytesToKBorMB(lastItem.Size);
                                string[] arrTempSt = lastItem.Url.Split('.');
                                var lastEle = arrTempSt.LastOrDefault();
                                if (lastEle != null)
                                    documentEntity.DocumentFormat = lastEle;

                                UpdateDocumentWithout0365(TenantID, documentEntity.RowKey, documentEntity);
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : UpdateDocumentMetaWithUploadDocument", TenantID, LogPriority.High.ToString(), ModuleType.oAuthManager.ToString(),
                LogType.Error.ToString(), LocationURL);
            }
        }

        /// <summary>
        /// Updates the stored copy of a document, looked up by the RowKey of the passed entity,
        /// with SharePoint version data and the new document URL. The passed entity supplies only
        /// the key.
        /// </summary>
        public void UpdateDocumentMetaJqTree(string TenantID, string DocLocationURL, DocumentEntity documentEntity)
        {
            // This lookup runs outside the try, so an exception here reaches the caller unlogged.
            // A null result instead fails inside the try and is logged there.
            DocumentEntity objDocumentEntity = GetDocumentDetails(TenantID, documentEntity.RowKey);

            try
            {
                AccountsEntity objAccount = GetAccountDetail(TenantID);
                string myTenantUrl = objAccount.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? objAccount.RefreshToken : this.refreshToken;

                TokenHelper.ClientId = objAccount.ClientID;
                TokenHelper.ClientSecret = objAccount.ClientSecret;

                Uri siteUri = new Uri(myTenantUrl);

                string realm = TokenHelper.GetRealmFromTargetUrl(siteUri);
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal,
                 siteUri.Authority, realm).AccessToken;

                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(siteUri.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        Microsoft.SharePoint.Client.File file = null;

                        Uri newurl = new Uri(DocLocationURL);
                        file = clientContext.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(newurl.AbsolutePath));

                        clientContext.Load(file, f => f.UIVersion, f => f.Versions, f => f.UIVersionLabel, f => f.TimeLastModified);
                        clientContext.ExecuteQuery();

                        if (file.Versions != null)
                        {
                            FileVersion lastItem = file.Versions.OrderByDescending(x => x.Created).FirstOrDefault();
                            if (lastItem != null)
                            {
                                User user = lastItem.CreatedBy;

                                clientContext.Load(user);
                                clientContext.ExecuteQuery();

                                // The changes go onto the freshly loaded entity, so other stored
                                // fields keep their saved values rather than taking those of the
                                // passed object.
                                objDocumentEntity.VersionNo = file.UIVersionLabel;
                                objDocumentEntity.FileSize = ConvertBytesToKBorMB(lastItem.Size);
                                string[] arrTempSt = lastItem.Url.Split('.');
                                var lastEle = arrTempSt.LastOrDefault();
                                if (lastEle != null)
                                    objDocumentEntity.DocumentFormat = lastEle;

                                // The URL is stored exactly as given, including any percent
                                // escapes, not the unescaped path that was used for the lookup.
                                objDocumentEntity.DocumentUrl = DocLocationURL;

                                // Nothing is saved when the file has no history entries, so in
                                // that case DocumentUrl is not updated either.
                                UpdateDocumentWithout0365(TenantID, objDocumentEntity.RowKey, objDocumentEntity);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : UpdateDocumentMetaJqTree", TenantID, LogPriority.High.ToString(), ModuleType.oAuthManager.ToString(),
                LogType.Error.ToString(), DocLocationURL);
            }
        }
    }
}
