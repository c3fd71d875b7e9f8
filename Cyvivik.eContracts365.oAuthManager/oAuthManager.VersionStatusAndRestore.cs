/*
 * Reads and changes the state of SharePoint documents and libraries for a tenant. It can find
 * items by a DocumentId field, report or withdraw a file's published state, restore a file version
 * by its label, and apply a business area's versioning, checkout and draft-visibility choices to a
 * library. Each public method builds its connection the same way. It gets the tenant's account,
 * chooses a refresh token, sets TokenHelper's static client credentials, trades the refresh token
 * for an access token and opens a ClientContext on the account's host URL. Work queued on the
 * context runs only at ExecuteQuery, so loads must come before properties are read. Exceptions are
 * caught and logged through objErrorLog, which is created on first need and kept for the
 * instance's later calls.
 */
namespace Cyvivik.eContracts365.oAuthManager
{
    using Cyvivik.eContracts365.ErrorLogManager;
    using Cyvivik.eContracts365.TableEntities;
    using Microsoft.Azure;
    using Microsoft.SharePoint.Client;
    using Microsoft.SharePoint.Client.Search.Query;
    using Microsoft.SharePoint.Client.Taxonomy;
    using Microsoft.SharePoint.Client.WebParts;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Web;
    using System.Web.Configuration;

    /// <summary>
    /// oAuth Manager Code
    /// </summary>
    public partial class oAuthManager
    {
        /// <summary>
        /// Get List Items By DocumentID
        /// </summary>
        public ListItemCollection GetListItemsByDocumentId(string TenantID, string libraryName, string DocumentId)
        {
            // Stays null when an exception is caught or the context is null, so callers must check
            // for null before using the result.
            ListItemCollection listItems = null;
            try
            {
                // The account record supplies the SharePoint host URL, the client ID and secret,
                // and the stored refresh token for this tenant.
                AccountsEntity accountDetail = GetAccountDetail(TenantID);
                string targetsharepointsite = accountDetail.HostURL;

                // A refresh token given to the constructor is used for every call; otherwise
                // this tenant's account token is, held for this call only so that a later call
                // for another TenantID uses its own.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? accountDetail.RefreshToken : this.refreshToken;
                //// Request an AccessToken with OAuth using the Refresh token.
                TokenHelper.ClientId = accountDetail.ClientID;
                // TokenHelper.ClientId and ClientSecret must be set before GetAccessToken; they
                // hold this call's tenant's credentials for this call's flow.
                TokenHelper.ClientSecret = accountDetail.ClientSecret;
                // The host URL gives both the Authority and the realm used for the token request;
                // a malformed HostURL throws here and is logged below.
                Uri sharepointUri = new Uri(targetsharepointsite);
                // A network call that exchanges the refresh token for an access token against the
                // SharePoint principal at this host's realm.
                string accesstoken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharepointUri.Authority, TokenHelper.GetRealmFromTargetUrl(sharepointUri)).AccessToken;
                // The using block disposes the context when the method leaves it, including on an
                // exception.
                using (ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(sharepointUri.ToString(), accesstoken))
                {
                    if (clientContext != null)
                    {
                        //// To Increase Timeout
                          clientContext.RequestTimeout = 2000000;
                        ////Retrieve a list
                        Web myWeb = clientContext.Web;
                        // GetByTitle matches the list's display title and makes no server call
                        // yet; a missing library surfaces as an exception at ExecuteQuery.
                        List myList = clientContext.Web.Lists.GetByTitle(libraryName);
                        CamlQuery camlQuery = new CamlQuery();
                        // RecursiveAll searches items inside folders too, RowLimit caps the result
                        // at 100 items, and Escape turns characters such as < and & into XML
                        // entities so the DocumentId cannot break the query markup.
                        camlQuery.ViewXml = "<View Scope=\"RecursiveAll\"><Query><Where><Eq><FieldRef Name='DocumentId'/><Value Type='Text'>" + System.Security.SecurityElement.Escape(DocumentId) + "</Value></Eq></Where></Query><RowLimit>100</RowLimit></View>";
                        // GetItems and Load only queue the request; the collection holds no items
                        // until ExecuteQuery returns.
                        listItems = myList.GetItems(camlQuery);
                        clientContext.Load(listItems);
                        ////Execute the query to the server.
                        clientContext.ExecuteQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // The logger is shared by every method of this instance and created only when a
                // first error needs it.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // No extra details are logged here, so the detail array is empty.
                objErrorLog.LogError(ex, "oAuthManager : GetListItemsByDocumentId", TenantID, LogPriority.Critical.ToString(), ModuleType.Manager.ToString(), LogType.System.ToString(), new string[] { });
            }
            // Holds up to 100 matching items, possibly none, after a successful query.
            return listItems;
        }
        /// <summary>
        /// To Unpublish Document Version
        /// </summary>
        public bool UnpublishDocumentVersion(string TenantID,string LocationURL, VersionComment comment)
        {
            // Returns true unless an exception is caught, so a null context or a file that is not
            // published also yields true with nothing changed.
            try
            {
                AccountsEntity accountDetail = GetAccountDetail(TenantID);
                string targetsharepointsite = accountDetail.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? accountDetail.RefreshToken : this.refreshToken;
                //// Request an AccessToken with OAuth using the Refresh token.
                TokenHelper.ClientId = accountDetail.ClientID;
                TokenHelper.ClientSecret = accountDetail.ClientSecret;
                Uri sharepointUri = new Uri(targetsharepointsite);
                string accesstoken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharepointUri.Authority, TokenHelper.GetRealmFromTargetUrl(sharepointUri)).AccessToken;
                using (ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(sharepointUri.ToString(), accesstoken))
                {
                    if (clientContext != null)
                    {
                        Microsoft.SharePoint.Client.File oFile = null;
                        // LocationURL must be an absolute URL; AbsolutePath keeps percent escapes,
                        // so "/sites/a/Shared%20Documents/x.docx" is unescaped to "/sites/a/Shared
                        // Documents/x.docx" before the server-relative lookup.
                        System.Uri uri = new Uri(LocationURL);
                        oFile = clientContext.Web.GetFileByServerRelativeUrl(System.Uri.UnescapeDataString(uri.AbsolutePath));
                        // Only Level, Versions and ServerRelativeUrl are fetched, all in the one
                        // round trip below.
                        clientContext.Load(oFile, p => p.Level, p => p.Versions, p => p.ServerRelativeUrl);
                        ////Execute the query to the server.
                        clientContext.ExecuteQuery();
                        // Unpublishing applies only to a file at the Published level; draft or
                        // checked-out files are left as they are.
                        if (oFile.Level.Equals(FileLevel.Published))
                        {
                            if (oFile.Versions != null)
                            {
                                // The Comment text of the given VersionComment is passed to
                                // SharePoint with the unpublish request.
                                oFile.UnPublish(comment.Comment);
                                ListItem oListItem = oFile.ListItemAllFields;
                                clientContext.Load(oListItem);
                                // This second round trip sends the queued UnPublish together with
                                // the list item load.
                                clientContext.ExecuteQuery();
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // LocationURL is logged as the detail so the failing file can be identified.
                objErrorLog.LogError(ex, "oAuthManager : UnpublishDocumentVersion", TenantID, LogPriority.Critical.ToString(), ModuleType.Manager.ToString(), LogType.System.ToString(), new string[] { LocationURL });
                return false;
            }
        }

        /// <summary>
        /// IsPublish starts true, so a null context or a caught error also returns true; only a
        /// loaded file whose Level is not Published, such as Draft or Checkout, returns false.
        /// </summary>
        public bool GetDocuemntStatus(string TenantID, string LocationURL)
        {
            bool IsPublish = true;
            try
            {
                AccountsEntity accountDetail = GetAccountDetail(TenantID);
                string targetsharepointsite = accountDetail.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? accountDetail.RefreshToken : this.refreshToken;
                //// Request an AccessToken with OAuth using the Refresh token.
                TokenHelper.ClientId = accountDetail.ClientID;
                TokenHelper.ClientSecret = accountDetail.ClientSecret;
                Uri sharepointUri = new Uri(targetsharepointsite);
                string accesstoken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharepointUri.Authority, TokenHelper.GetRealmFromTargetUrl(sharepointUri)).AccessToken;
                using (ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(sharepointUri.ToString(), accesstoken))
                {
                    if (clientContext != null)
                    {
                        Microsoft.SharePoint.Client.File oFile = null;
                        System.Uri uri = new Uri(LocationURL);
                        oFile = clientContext.Web.GetFileByServerRelativeUrl(System.Uri.UnescapeDataString(uri.AbsolutePath));
                        clientContext.Load(oFile, p => p.Level, p => p.Versions, p => p.ServerRelativeUrl);
                        ////Execute the query to the server.
                        clientContext.ExecuteQuery();
                        // Any level other than Published counts as not published.
                        if (oFile.Level.Equals(FileLevel.Published))
                        {
                            IsPublish = true;
                        }
                        else
                        {
                            IsPublish = false;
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
                objErrorLog.LogError(ex, "oAuthManager : GetDocuemntStatus", TenantID, LogPriority.Critical.ToString(), ModuleType.Manager.ToString(), LogType.System.ToString(), new string[] { LocationURL });
            }
            return IsPublish;
        }

        /// <summary>
        /// To Convert Bytes to KB or MB
        /// </summary>
        private static string ConvertBytesToKBorMB(long bytes)
        {
            // Turns a byte count into text in either KB or MB, rounded to one decimal place.
            string bytesInKbOrMb = "";
            double valueInBytes = 0;
            // Divides by 1024 twice in floating point; for example 1,500,000 bytes gives about
            // 1.43, which becomes "1.4 MB".
            valueInBytes = ((bytes / 1024f) / 1024f);
            // A value whose text starts with "0" is read as under 1 MB: 512,000 bytes gives
            // 0.488…, so the KB branch yields 512,000 / 1024 = "500 KB", and 0 bytes gives "0 KB".
            if (valueInBytes.ToString().StartsWith("0"))
            {
                valueInBytes = (bytes / 1024f);
                // The number is turned into text with the current culture's number format before
                // the unit is appended.
                bytesInKbOrMb = (Math.Round(valueInBytes, 1)) + " KB";
            }
            else
            {
                bytesInKbOrMb = (Math.Round(valueInBytes, 1)) + " MB";
            }
            return bytesInKbOrMb;
        }

        /// <summary>
        /// To Update Document Library
        /// </summary>
        public bool UpdateDocumentLibrary(string TenantID, BusinessAreasEntity businessAreaEntity)
        {
            try
            {
                string siteUrl = string.Empty;

                // The cloud configuration setting takes precedence over the web.config appSettings
                // value.
                if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                    siteUrl = CloudConfigurationManager.GetSetting("SiteUrl");
                else if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                    siteUrl = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));

                // If neither setting is present, siteUrl ends up as just "/".
                siteUrl = siteUrl + "/";

                AccountsEntity accountDetail = GetAccountDetail(TenantID);
                string targetsharepointsite = accountDetail.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? accountDetail.RefreshToken : this.refreshToken;
                //// Request an AccessToken with OAuth using the Refresh token.
                TokenHelper.ClientId = accountDetail.ClientID;
                TokenHelper.ClientSecret = accountDetail.ClientSecret;
                Uri sharepointUri = new Uri(targetsharepointsite);
                string accesstoken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharepointUri.Authority, TokenHelper.GetRealmFromTargetUrl(sharepointUri)).AccessToken;
                using (ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(sharepointUri.ToString(), accesstoken))
                {
                    if (clientContext != null)
                    {
                        ////Retrieve a list
                        Web myWeb = clientContext.Web;

                        string libraryname = businessAreaEntity.DocLibName;
                        var listCollection = myWeb.Lists;
                        // The LINQ Where is sent to the server as a filter, so only lists whose
                        // title equals DocLibName exactly are returned.
                        var results = clientContext.LoadQuery(listCollection.Where(list => list.Title == libraryname));
                        clientContext.ExecuteQuery();
                        // When no library matches, nothing is changed and the method still returns
                        // true.
                        var doclist = results.FirstOrDefault();
                       if (doclist != null)
                        {
                            if (businessAreaEntity != null)
                            {
                                // DocVersion is compared case-sensitively against "No", "Major"
                                // and "All"; any other value leaves the library's versioning
                                // settings as they are.
                                if (businessAreaEntity.DocVersion == "No")
                                {
                                    doclist.EnableVersioning = false;
                                }
                                else if (businessAreaEntity.DocVersion == "Major")
                                {
                                    doclist.EnableVersioning = true;
                                    doclist.EnableMinorVersions = false;
                                }
                                else if (businessAreaEntity.DocVersion == "All")
                                {
                                    // "All" turns on versioning together with minor versions.
                                    doclist.EnableVersioning = true;
                                    doclist.EnableMinorVersions = true;
                                }

                                // Any value other than "Yes", null included, turns forced checkout
                                // off.
                                if (businessAreaEntity.DocCheckout == "Yes")
                                {
                                    doclist.ForceCheckout = true;
                                }
                                else
                                {
                                    doclist.ForceCheckout = false;
                                }

                                // "Read" lets anyone who can read the library see drafts, and
                                // "Edit" limits drafts to users who can edit items; any other
                                // value leaves draft visibility unchanged.
                                if (businessAreaEntity.DocSecurity == "Read")
                                {
                                    doclist.DraftVersionVisibility = DraftVisibilityType.Reader;
                                }
                                else if (businessAreaEntity.DocSecurity == "Edit")
                                {
                                    doclist.DraftVersionVisibility = DraftVisibilityType.Author;
                                }
                                // Update queues the changed properties, and the ExecuteQuery below
                                // commits them all in one request.
                                doclist.Update();

                                clientContext.ExecuteQuery();
                            }
                        }
                    }
                }

                // Also reached when the library was not found or the context was null.
                return true;
            }

            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : UpdateDocumentLibrary", TenantID, LogPriority.Critical.ToString(), ModuleType.Manager.ToString(), LogType.System.ToString(), new string[] { });
                return false;
            }
        }

        /// <summary>
        /// Restores the file at LocationURL to the version carrying the given label, such as "2.0".
        /// Returns true unless an exception is caught.
        /// </summary>
        public bool RestoreDocument(string TenantID, string LocationURL, string strVersionLabel)
        {
            try
            {
                AccountsEntity accountDetail = GetAccountDetail(TenantID);
                string targetsharepointsite = accountDetail.HostURL;
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? accountDetail.RefreshToken : this.refreshToken;
                TokenHelper.ClientId = accountDetail.ClientID;
                TokenHelper.ClientSecret = accountDetail.ClientSecret;
                Uri sharepointUri = new Uri(targetsharepointsite);
                string accesstoken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharepointUri.Authority, TokenHelper.GetRealmFromTargetUrl(sharepointUri)).AccessToken;
                using (ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(sharepointUri.ToString(), accesstoken))
                {
                    if (clientContext != null)
                    {
                        Microsoft.SharePoint.Client.File oFile = null;
                        System.Uri uri = new Uri(LocationURL);
                        // The same absolute-URL-to-server-relative-path conversion as in
                        // UnpublishDocumentVersion applies here.
                        oFile = clientContext.Web.GetFileByServerRelativeUrl(System.Uri.UnescapeDataString(uri.AbsolutePath));
                        if (oFile.Versions != null)
                        {
                            // RestoreByLabel is only queued; an unknown label or a missing file
                            // shows up as an exception at ExecuteQuery and makes the method return
                            // false.
                            oFile.Versions.RestoreByLabel(strVersionLabel);
                            clientContext.ExecuteQuery();
                        }
                    }
                }
                return true;
            }
            catch(Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logged with LocationURL as the detail, like the other file-level methods.
                objErrorLog.LogError(ex, "oAuthManager : RestoreDocument", TenantID, LogPriority.Critical.ToString(), ModuleType.Manager.ToString(), LogType.System.ToString(), new string[] { LocationURL });

                return false;
            }
        }
    }
}
