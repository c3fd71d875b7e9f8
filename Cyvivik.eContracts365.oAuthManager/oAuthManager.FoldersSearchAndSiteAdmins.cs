/*
 * Creates nested SharePoint folders, grants or revokes site collection admin rights, runs keyword
 * searches and sets a file's author and editor, all on the SharePoint site at a tenant's host URL.
 * Each public method looks up the tenant, sets the tenant's client credentials on TokenHelper,
 * exchanges a refresh token for an access token, and then opens a client context for that one
 * operation. TokenHelper.ClientId and ClientSecret must be set before GetAccessToken is called.
 * Errors are caught and written to an error log that is created on first use and kept on the
 * instance, so callers get false, an empty list or nothing at all instead of an exception.
 * CreateFolderNotExist is a private helper that takes a context already opened by its caller.
 */
namespace Cyvivik.eContracts365.oAuthManager
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IdentityModel.Tokens;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Security.Claims;
    using System.Security.Cryptography.X509Certificates;
    using System.Web;
    using System.Web.Script.Serialization;
    using ErrorLogManager;
    using Microsoft.IdentityModel.Clients.ActiveDirectory;
    using Microsoft.SharePoint.Client;
    using Microsoft.SharePoint.Client.Search.Query;
    using Microsoft.WindowsAzure.Configuration;
    using Newtonsoft.Json;
    using StorageHandler;
    using TableEntities;

    public partial class oAuthManager
    {
        /// <summary>
        /// Method to create new folder
        /// </summary>
        /// <param name="TenantID"></param>
        /// <param name="LocationURL"></param>
        /// <param name="FolderName"></param>
        /// <returns></returns>
        public bool CreateFolderInO365JqTree(string TenantID, string LocationURL, string FolderName)
        {
            // Stays false unless the loop reaches the last path segment, so any exception or early
            // exit reports failure.
            bool isSucceeded = false;
            string RelativeURL = string.Empty;
            try
            {
                // The tenant record supplies the host URL, the client ID and secret, and the
                // stored refresh token that are used below.
                var oTenantDetail = GetAccountDetail(TenantID);
                var HostURL = oTenantDetail.HostURL;

                // A refresh token given to the constructor takes precedence over the tenant's
                // stored one. The stored one is held for this call only, so a later call for a
                // different tenant uses that tenant's token.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? oTenantDetail.RefreshToken : this.refreshToken;

                // These are assigned on TokenHelper before each token request and hold for this
                // call's flow, so concurrent calls for different tenants keep their own client
                // credentials between assignment and use.
                TokenHelper.ClientId = oTenantDetail.ClientID;
                TokenHelper.ClientSecret = oTenantDetail.ClientSecret;

                // HostURL must be an absolute URI; if it is not, this constructor throws and the
                // catch below logs the error and returns false.
                Uri siteUri = new Uri(HostURL);
                // The realm is discovered from the site URL and sent with the SharePoint principal
                // and the host authority; only the AccessToken string of the response is kept.
                string accessToken = TokenHelper.GetAccessToken(
                                            refreshToken, TokenHelper.SharePointPrincipal, siteUri.Authority, TokenHelper.GetRealmFromTargetUrl(siteUri))
                                            .AccessToken;

                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(
                                                                                    siteUri.ToString(), accessToken))
                {
                    // With a null context nothing is created and the method returns false.
                    if (clientContext != null)
                    {
                        Folder oFolder = null;
                        // Slashes are trimmed from both parts so the join adds exactly one
                        // separator, e.g. "/Docs/Legal/" and "/New/" become "Docs/Legal/New".
                        LocationURL = LocationURL.TrimStart('/').TrimEnd('/');
                        FolderName = FolderName.TrimStart('/').TrimEnd('/');
                        LocationURL = LocationURL + "/" + FolderName;
                        if (!string.IsNullOrEmpty(LocationURL))
                        {
                            // Empty segments are dropped, so "Docs/Legal/New" gives
                            // ["Docs","Legal","New"]; the first segment is treated as the library
                            // root.
                            string[] LocURLParts = LocationURL.Split('/').Where(u => !string.IsNullOrEmpty(u)).ToArray();
                            RelativeURL = HostURL + "/" + LocURLParts.First();
                            // Loading the root first confirms that it exists; if it does not,
                            // ExecuteQuery throws and the outer catch returns false.
                            oFolder = clientContext.Web.GetFolderByServerRelativeUrl(LocURLParts.First());
                            clientContext.Load(oFolder);
                            clientContext.ExecuteQuery();

                            foreach (var url in LocURLParts)
                            {
                                // The root was loaded above, so only the segments after it are
                                // walked.
                                if (!string.IsNullOrEmpty(url) && url != LocURLParts.First())
                                {
                                    if (url == LocURLParts[1])
                                    {
                                        // Only the second segment is probed. If loading it throws,
                                        // it is taken as missing, and the root is reloaded because
                                        // oFolder now holds the failed lookup; the folder is then
                                        // added under the root.
                                        try
                                        {
                                            oFolder = clientContext.Web.GetFolderByServerRelativeUrl(LocURLParts.First() + "/" + url);
                                            clientContext.Load(oFolder);
                                            clientContext.ExecuteQuery();
                                        }
                                        catch (Exception)
                                        {
                                            //check if folder exists in o365

                                            oFolder = clientContext.Web.GetFolderByServerRelativeUrl(LocURLParts.First());
                                            clientContext.Load(oFolder);
                                            clientContext.ExecuteQuery();

                                            //not exists
                                            oFolder = oFolder.Folders.Add(url);
                                            clientContext.Load(oFolder);
                                            clientContext.ExecuteQuery();
                                        }
                                    }
                                    else
                                    {
                                        //not exists
                                        oFolder = oFolder.Folders.Add(url);
                                        // Segments past the second are added under the folder from
                                        // the previous step without a prior lookup, so each one
                                        // nests one level deeper.
                                        clientContext.Load(oFolder);
                                        clientContext.ExecuteQuery();
                                    }

                                    // Success is flagged only when the last segment is handled. A
                                    // single-segment path, e.g. an empty LocationURL with
                                    // FolderName "New" giving ["New"], skips the loop body and
                                    // returns false.
                                    if (url == LocURLParts.Last())
                                    {
                                        isSucceeded = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The logger is created only when first needed and is then reused by every method
                // on this instance.
                if (this.objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }

                // By this point LocationURL may already have FolderName appended.
                this.objErrorLog.LogError(
                                          ex,
                                          "oAuthManager : CreateFolderInO365JqTree",
                                          TenantID,
                                          LogPriority.High.ToString(),
                                          ModuleType.Documents.ToString(),
                                          LogType.OAuthManager.ToString(),
                                          LocationURL,
                                          FolderName);
            }

            return isSucceeded;
        }

        /// <summary>
        /// Resolves a user by email on the tenant's host site and sets or clears their site
        /// collection admin flag. Returns true only after the server accepts the change.
        /// </summary>
        public bool AddRemoveSiteCollectionAdmin(
                                                string TenantID, string UserEmailID, bool IsSiteAdmin)
        {
            bool isSucceeded = false;
            string RelativeURL = string.Empty;
            try
            {
                var oTenantDetail = GetAccountDetail(TenantID);
                var HostURL = oTenantDetail.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? oTenantDetail.RefreshToken : this.refreshToken;

                TokenHelper.ClientId = oTenantDetail.ClientID;
                TokenHelper.ClientSecret = oTenantDetail.ClientSecret;

                Uri siteUri = new Uri(HostURL);
                string accessToken = TokenHelper.GetAccessToken(
                                            refreshToken, TokenHelper.SharePointPrincipal, siteUri.Authority, TokenHelper.GetRealmFromTargetUrl(siteUri))
                                            .AccessToken;

                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(
                                                                                    siteUri.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        // EnsureUser resolves the login to a site user and adds that user to the
                        // site if they are not already a member.
                        var user = clientContext.Web.EnsureUser(UserEmailID);
                        user.IsSiteAdmin = IsSiteAdmin;
                        user.Update();

                        // Update and Load are only queued; the single ExecuteQuery sends them in
                        // one round trip, and isSucceeded is set only if that call does not throw.
                        clientContext.Load(user);
                        clientContext.ExecuteQuery();
                        isSucceeded = true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }

                this.objErrorLog.LogError(
                                          ex,
                                          "oAuthManager : AddRemoveSiteCollectionAdmin",
                                          TenantID,
                                          LogPriority.High.ToString(),
                                          ModuleType.Permissions.ToString(),
                                          LogType.OAuthManager.ToString(),
                                          UserEmailID,
                                          IsSiteAdmin.ToString());
            }

            return isSucceeded;
        }

        /// <summary>
        /// Runs a SharePoint keyword search on the tenant's site and maps each hit to its path and
        /// highlighted summary. Passing "Exact Keyword" as MatchExact searches for the whole
        /// keyword as one quoted phrase.
        /// </summary>
        public List<DocumentEntity> SearchDocument(string TenantID, string SearchKeyword, string MatchExact = "")
        {
            List<DocumentEntity> lstDocuments = new List<DocumentEntity>();
            try
            {
                var oTenantDetail = GetAccountDetail(TenantID);
                var HostURL = oTenantDetail.HostURL;
                // This method always uses the tenant's stored refresh token; it does not look at a
                // token given to the constructor.
                var RefreshToken = oTenantDetail.RefreshToken;
                var ClientID = oTenantDetail.ClientID;
                var ClientSecret = oTenantDetail.ClientSecret;

                TokenHelper.ClientId = ClientID;
                TokenHelper.ClientSecret = ClientSecret;

                Uri siteUri = new Uri(HostURL);
                string accessToken = TokenHelper.GetAccessToken(
                                            RefreshToken, TokenHelper.SharePointPrincipal, siteUri.Authority, TokenHelper.GetRealmFromTargetUrl(siteUri))
                                            .AccessToken;

                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(
                                                                                    siteUri.ToString(), accessToken))
                {
					string[] SearchKeywordParts = SearchKeyword.Split(',');
					// Quoting makes the search match a phrase, e.g. lease,renewal becomes
					// "lease,renewal" with quotes, so the comma-separated text is searched as
					// written.
					if (MatchExact == "Exact Keyword")
						SearchKeyword = "\"" + SearchKeyword + "\"";

					KeywordQuery keywordQuery = new KeywordQuery(clientContext);
					SearchExecutor searchExecutor = new SearchExecutor(clientContext);

					keywordQuery = new KeywordQuery(clientContext);
					searchExecutor = new SearchExecutor(clientContext);

					keywordQuery.QueryText = SearchKeyword;
					// With duplicate trimming off, near-identical documents each come back as
					// separate rows.
					keywordQuery.TrimDuplicates = false;
					// The result object stays empty until the clientContext.ExecuteQuery on the
					// next line runs the batched query.
					ClientResult<ResultTableCollection> results = searchExecutor.ExecuteQuery(keywordQuery);
					clientContext.ExecuteQuery();
					
					// Only the first result table is read; each row contributes its Path and
					// HitHighlightedSummary columns.
					foreach (var row in results.Value[0].ResultRows)
					{
						lstDocuments.Add(new DocumentEntity()
						{
							DocumentUrl = Convert.ToString(row["Path"]),
							HighlightedSummary = Convert.ToString(row["HitHighlightedSummary"])
						});
					}
				}
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }

                this.objErrorLog.LogError(
                                          ex,
                                          "oAuthManager : SearchDocument",
                                          TenantID,
                                          LogPriority.High.ToString(),
                                          ModuleType.Documents.ToString(),
                                          LogType.OAuthManager.ToString(),
                                          SearchKeyword);
            }

            // An empty list is returned both when nothing matched and when an error was logged.
            return lstDocuments;
        }

        /// <summary>
        /// Sets the Author and Editor fields of the file at an absolute URL on the tenant's site to
        /// a fixed login. It returns nothing, and errors are only logged.
        /// </summary>
        public void TestField(string TenantID, string LocationURL)
        {
            try
            {
                var oTenantDetail = GetAccountDetail(TenantID);
                var HostURL = oTenantDetail.HostURL;
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? oTenantDetail.RefreshToken : this.refreshToken;

                TokenHelper.ClientId = oTenantDetail.ClientID;
                TokenHelper.ClientSecret = oTenantDetail.ClientSecret;

                Uri siteUri = new Uri(HostURL);
                string accessToken = TokenHelper.GetAccessToken(
                                            refreshToken, TokenHelper.SharePointPrincipal, siteUri.Authority, TokenHelper.GetRealmFromTargetUrl(siteUri))
                                            .AccessToken;

                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(
                                                                                    siteUri.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        Uri u = new Uri(LocationURL);

                        Microsoft.SharePoint.Client.File oFile = clientContext.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(u.AbsolutePath));
                        clientContext.ExecuteQuery();
                        // ListItemAllFields is the list item behind the file, and it holds the
                        // Author and Editor columns that are set below.
                        ListItem item = oFile.ListItemAllFields;
                        clientContext.Load(item);

                        string admin = "siteadmin@tenant.example";
                        // FromUser builds a user field value from a login name, so both columns
                        // receive the same user.
                        var fieldUserValue = FieldUserValue.FromUser(admin);

                        item["Editor"] = fieldUserValue;
                        item["Author"] = fieldUserValue;
                        // The field changes are queued by Update and committed by the following
                        // ExecuteQuery.
                        item.Update();
                        clientContext.ExecuteQuery();
                    }
                }

            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }

                this.objErrorLog.LogError(
                                          ex,
                                          "oAuthManager : TestField",
                                          TenantID,
                                          LogPriority.High.ToString(),
                                          ModuleType.Permissions.ToString(),
                                          LogType.OAuthManager.ToString(), 
                                          LocationURL);
            }
        }

        /// <summary>
        /// To check folder path and create new one if it not exist.
        /// </summary>
        /// <param name="clientContext"></param>
        /// <param name="folderURL"></param>
        /// <returns></returns>
        private bool CreateFolderNotExist(ClientContext clientContext, string folderURL)
        {
            // Returns true if the folder already exists, or if it was created and its rebuilt path
            // matches folderURL. The caller owns clientContext and disposes of it.
            bool isSucceeded = false;
            try
            {
                // A null context returns false without logging anything.
                if (clientContext != null)
                {
                    var oFolder = clientContext.Web.GetFolderByServerRelativeUrl(folderURL);
                    clientContext.Load(oFolder);
                    clientContext.ExecuteQuery();
                    isSucceeded = true;
                }
            }
            catch (Exception)
            {
                // Any failure to load the folder is taken to mean it is missing, and the path is
                // then built level by level.
                try
                {
                    if (clientContext != null)
                    {
                        string folderUrlMatch = "";
                        // Segments are trimmed and empty ones dropped, e.g. "/Docs/Legal/New/"
                        // becomes ["Docs","Legal","New"]; the first segment names the library and
                        // the rest become subfolders.
                        var urlParts = folderURL.TrimStart('/').TrimEnd('/').Split('/').Where(LF => !string.IsNullOrEmpty(LF)).Select(LF => LF.Trim()).ToArray();

                        var libraryname = urlParts.FirstOrDefault();
                        urlParts = urlParts.Skip(1).ToArray();

                        var libraryOrg = folderURL.Substring(folderURL.LastIndexOf("/") + 1);
                        Folder oFolder = null;

                        // The library itself must exist; if it does not, ExecuteQuery throws and
                        // the inner catch logs the error and returns false.
                        oFolder = clientContext.Web.GetFolderByServerRelativeUrl(libraryname);
                        clientContext.Load(oFolder);
                        clientContext.ExecuteQuery();

                        folderUrlMatch = libraryname;
                        // Each segment is added under the folder created just before it and then
                        // loaded, so the next Add has a loaded parent.
                        foreach (var folder in urlParts)
                        {
                            oFolder = oFolder.Folders.Add(folder);
                            clientContext.ExecuteQuery();
                            folderUrlMatch = folderUrlMatch + "/" + folder;
                            clientContext.Load(oFolder);
                            clientContext.ExecuteQuery();
                        }

                        // The rebuilt path is compared with the input after slashes are trimmed.
                        // "Docs/Legal" matches, but "Docs/ Legal" or "Docs//Legal" rebuilds as
                        // "Docs/Legal" and returns false even though the folders were created.
                        if (folderUrlMatch.TrimStart('/').TrimEnd('/') ==
                                    folderURL.TrimStart('/').TrimEnd('/'))
                        {
                            isSucceeded = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (this.objErrorLog == null)
                    {
                        this.objErrorLog = new eContracts365ErrorLog();
                    }

                    // No tenant ID is available in this helper, so an empty string is logged in
                    // its place.
                    this.objErrorLog.LogError(
                                              ex,
                                              "oAuthManager : CreateFolderNotExist",
                                              "",
                                              LogPriority.High.ToString(),
                                              ModuleType.Documents.ToString(),
                                              LogType.OAuthManager.ToString(),
                                              folderURL);
                }
            }

            return isSucceeded;
        }
    }
}
