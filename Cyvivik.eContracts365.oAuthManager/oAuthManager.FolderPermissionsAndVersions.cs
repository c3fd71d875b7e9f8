/*
 * Manages SharePoint folder permissions and file version history for a tenant through the client
 * object model. Each public method follows the same steps: it looks up the tenant's account
 * record, picks a refresh token, sets the tenant's client ID and secret on the static TokenHelper,
 * exchanges the token for an access token, and opens a ClientContext on the tenant's host URL. The
 * credentials must be set before the token request that uses them. The three folder methods work
 * in batches of 100 with up to 40 parallel workers and a 30-second pause between batches. The
 * version and field methods act on a single file or list. Failures are written through the shared
 * objErrorLog field, which is created on first use, and each method reports its outcome through a
 * string or a bool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.SharePoint.Client;
using Microsoft.Azure;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.ErrorLogManager;

namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        /// <summary>
        /// Processes each PermissionUpdate in one of two ways. If Inherit is true, the folder is
        /// put back to inheriting its parent's permissions. Otherwise the folder gets its own
        /// permissions with only the given user as Contributor, or, when Email is empty, the folder
        /// is just reset to inheriting. The returned URL starts empty and is only ever set to
        /// empty, so callers always receive an empty string.
        /// </summary>
        public string UpdateFolderPermission(string TenantID, IEnumerable<PermissionUpdate> Folders)
        {
            string URL = "";
            // Counts how many items have been handed to batches so far. It advances by 100 before
            // each batch runs, so it marks the end of the current batch.
            int loopCounter = 0;
            try
            {
                // The account record supplies the host URL, the stored refresh token and the
                // client credentials. An exception from the lookup or the token exchange skips
                // every folder and goes to the outer catch.
                AccountsEntity Accountcs = GetAccountDetail(TenantID);
                string hostURL = Accountcs.HostURL;
                // A refresh token given to the constructor takes priority. The tenant's stored
                // token is used only when none was given.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? Accountcs.RefreshToken : this.refreshToken;
                // TokenHelper is given this tenant's client credentials for this call's flow,
                // right before the token request that needs them.
                TokenHelper.ClientId = Accountcs.ClientID;
                TokenHelper.ClientSecret = Accountcs.ClientSecret;
                // The host URL must be absolute. Its Authority and realm are used to request a
                // token that is scoped to that SharePoint host.
                var sharePointSiteUrl = new Uri(hostURL);
                var authorizationToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl));
                string accessToken = authorizationToken.AccessToken;
                // Batching example: with 250 folders, the batches cover items 0–99, 100–199 and
                // 200–249, and loopCounter becomes 100, 200 and then 300. The wait runs after the
                // first two batches only, and the loop stops once 300 is no longer below 250. With
                // an empty sequence, one empty batch runs and the loop ends without waiting.
                do
                {
                    // Folders is re-enumerated for every batch and for every Count() call below. A
                    // null Folders throws here and is logged by the outer catch.
                    var itemsToProcess = Folders.Skip(loopCounter).Take(100).ToArray();
                    loopCounter += 100;
                    // At most 40 folders in the batch are handled at once. The next batch does not
                    // start until every folder in this one has finished.
                    Parallel.ForEach(itemsToProcess, new ParallelOptions { MaxDegreeOfParallelism = 40 }, (item) =>
                    {
                        try
                        {
                            if (item != null)
                            {
                                // Each item opens its own context from the shared access token, so
                                // no ClientContext is used by two workers at once.
                                ClientContext context = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken);
                                if (context != null)
                                {
                                    Folder targetFolder = null;
                                    Web web = context.Web;
                                    // Restore path. The folder and its list item are loaded in
                                    // separate round trips before ResetRoleInheritance is sent.
                                    // Any failure here is dropped without logging, and the other
                                    // folders carry on.
                                    if (item.Inherit == true)
                                    {
                                        try
                                        {
                                            // LocationURL is unescaped first, so a value such as
                                            // "Shared%20Documents/A" is looked up as "Shared
                                            // Documents/A".
                                            targetFolder = context.Web.GetFolderByServerRelativeUrl(System.Uri.UnescapeDataString(item.LocationURL));
                                            context.Load(targetFolder);
                                            context.ExecuteQuery();
                                            ListItem itemFolder = targetFolder.ListItemAllFields;
                                            context.Load(itemFolder);
                                            context.ExecuteQuery();
                                            itemFolder.ResetRoleInheritance();
                                            context.ExecuteQuery();
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    else
                                    {
                                        // Reads SiteUrl from the cloud configuration first and
                                        // falls back to web.config appSettings. It stays empty
                                        // when neither has a value.
                                        string SiteUrl = string.Empty;
                                        if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                                            SiteUrl = CloudConfigurationManager.GetSetting("SiteUrl");
                                        else if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                                            SiteUrl = Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));

                                        try
                                        {
                                            // ResetRoleInheritance is queued together with the
                                            // load of the list item and sent in one ExecuteQuery.
                                            // The folder therefore starts from inherited
                                            // permissions even when no user is granted below.
                                            targetFolder = context.Web.GetFolderByServerRelativeUrl(System.Uri.UnescapeDataString(item.LocationURL));
                                            ListItem itemFolder = targetFolder.ListItemAllFields;
                                            itemFolder.ResetRoleInheritance();
                                            context.Load(itemFolder);
                                            context.ExecuteQuery();
                                            Principal oPrinc = null;
                                            if (!string.IsNullOrEmpty(item.Email))
                                            {
                                                oPrinc = null;
                                                try
                                                {
                                                    // First tries the user already known to the site
                                                    // collection, using the claims login name built from
                                                    // the email. If that fails, EnsureUser resolves the
                                                    // email and adds the user to the site. If both fail,
                                                    // oPrinc stays null and no permission is granted.
                                                    oPrinc = web.SiteUsers.GetByLoginName("i:0#.f|membership|" + item.Email);
                                                    context.Load(oPrinc);
                                                    context.ExecuteQuery();
                                                }
                                                catch
                                                {
                                                    try
                                                    {
                                                        oPrinc = context.Web.EnsureUser(item.Email);
                                                        context.Load(oPrinc);
                                                        context.ExecuteQuery();
                                                    }
                                                    catch (Exception)
                                                    {
                                                        oPrinc = null;
                                                    }
                                                }
                                                if (oPrinc != null)
                                                {
                                                    // The binding collection holds the single
                                                    // Contributor role that the new assignment will
                                                    // carry.
                                                    RoleDefinitionBindingCollection RoleDefinitionBindingColl = new RoleDefinitionBindingCollection(context);
                                                    RoleDefinitionBindingColl.Add(context.Web.RoleDefinitions.GetByType(RoleType.Contributor));
                                                    // Breaks inheritance without copying the parent's
                                                    // assignments and clears unique permissions on child
                                                    // items. The folder is left with the Contributor
                                                    // grant added next as its explicitly assigned
                                                    // permission.
                                                    itemFolder.BreakRoleInheritance(false, true);
                                                    itemFolder.RoleAssignments.Add(oPrinc, RoleDefinitionBindingColl);
                                                    context.ExecuteQuery();
                                                }
                                            }
                                        }
                                        catch
                                        {

                                        }
                                    }
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            // objErrorLog is a shared field and is created the first time any call
                            // needs to log. Errors caught here affect only this item, so the rest
                            // of the batch keeps running.
                            if (objErrorLog == null)
                            {
                                objErrorLog = new eContracts365ErrorLog();
                            }
                            objErrorLog.LogError(ex, "oAuthManager : UpdateFolderPermission", "", LogPriority.Medium.ToString(), ModuleType.Contract_Files.ToString(), LogType.WEB.ToString());
                            URL = "";
                        }
                    });
                    // Pauses 30 seconds between batches, blocking the calling thread. No pause
                    // follows the last batch.
                    if (loopCounter < Folders.Count())
                    {
                        Task.Delay(30000).Wait();
                    }
                }
                while (loopCounter < Folders.Count());
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : UpdateFolderPermission", "", LogPriority.Medium.ToString(), ModuleType.Contract_Files.ToString(), LogType.WEB.ToString());
                URL = "";
            }
            // Forces a full garbage collection before returning, after all the per-item contexts
            // have been created.
            GC.Collect();
            return URL;
        }
        /// <summary>
        /// Grants Reader to every user in Users on every folder path in Folders, using the same
        /// batching, token and context steps as UpdateFolderPermission. The folders' existing
        /// assignments and inheritance are left alone. Like the other folder methods, it returns an
        /// empty string in every case.
        /// </summary>
        public string AddNewUserContractFolder(string TenantID, string[] Folders, string[] Users)
        {
            string URL = "";
            int loopCounter = 0;
            try
            {
                AccountsEntity Accountcs = GetAccountDetail(TenantID);
                string hostURL = Accountcs.HostURL;
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? Accountcs.RefreshToken : this.refreshToken;
                TokenHelper.ClientId = Accountcs.ClientID;
                TokenHelper.ClientSecret = Accountcs.ClientSecret;
                var sharePointSiteUrl = new Uri(hostURL);
                var authorizationToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl));
                string accessToken = authorizationToken.AccessToken;

                do
                {
                    // Batch example: 130 paths give one batch of 100, a 30-second wait and then a
                    // batch of 30.
                    var itemsToProcess = Folders.Skip(loopCounter).Take(100).ToArray();
                    loopCounter += 100;
                    Parallel.ForEach(itemsToProcess, new ParallelOptions { MaxDegreeOfParallelism = 40 }, (Folder) =>
                    {
                        if (Folder != null)
                        {
                            // The context is disposed after this folder is done, and each parallel
                            // worker has its own context.
                            using (ClientContext context = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                            {
                                if (context != null)
                                {
                                    Microsoft.SharePoint.Client.Folder targetFolder = null;
                                    Web web = context.Web;
                                    string SiteUrl = string.Empty;
                                    if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                                        SiteUrl = CloudConfigurationManager.GetSetting("SiteUrl");
                                    else if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                                        SiteUrl = Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));


                                    // Leading and trailing slashes are removed, so "/Contracts/2/"
                                    // becomes "Contracts/2". A path made only of slashes becomes
                                    // empty and is skipped.
                                    Folder = Folder.TrimStart('/').TrimEnd('/');
                                    if (!string.IsNullOrEmpty(Folder))
                                    {
                                        // A failure for this folder, such as a path that does not
                                        // exist or a null Users array, ends work on the folder
                                        // without logging. The other folders continue.
                                        try
                                        {
                                            targetFolder = context.Web.GetFolderByServerRelativeUrl(System.Uri.UnescapeDataString(Folder));
                                            context.Load(targetFolder);
                                            context.ExecuteQuery();
                                            ListItem itemFolder = targetFolder.ListItemAllFields;
                                            context.Load(itemFolder);
                                            context.ExecuteQuery();
                                            Principal oPrinc = null;
                                            // Users are handled one after another on this worker,
                                            // and each grant costs its own round trips. Empty or
                                            // null emails are skipped.
                                            Users.ToList().ForEach(email =>
                                            {
                                                if (!string.IsNullOrEmpty(email))
                                                {
                                                    // oPrinc is cleared for each email, so a user who
                                                    // cannot be resolved never receives the previous
                                                    // user's grant.
                                                    oPrinc = null;
                                                    try
                                                    {
                                                        oPrinc = web.SiteUsers.GetByLoginName("i:0#.f|membership|" + email);
                                                        context.Load(oPrinc);
                                                        context.ExecuteQuery();
                                                    }
                                                    catch
                                                    {
                                                        try
                                                        {
                                                            oPrinc = context.Web.EnsureUser(email);
                                                            context.Load(oPrinc);
                                                            context.ExecuteQuery();
                                                        }
                                                        catch (Exception)
                                                        {
                                                            oPrinc = null;
                                                        }
                                                    }
                                                    if (oPrinc != null)
                                                    {
                                                        RoleDefinitionBindingCollection RoleDefinitionBindingColl = new RoleDefinitionBindingCollection(context);
                                                        // Adds a Reader assignment next to whatever
                                                        // assignments the folder already has.
                                                        RoleDefinitionBindingColl.Add(context.Web.RoleDefinitions.GetByType(RoleType.Reader));
                                                        itemFolder.RoleAssignments.Add(oPrinc, RoleDefinitionBindingColl);
                                                        context.ExecuteQuery();
                                                    }
                                                }
                                            });
                                        }
                                        catch
                                        {

                                        }
                                    }
                                }
                            }
                        }
                    });

                    if (loopCounter < Folders.Count())
                    {
                        Task.Delay(30000).Wait();
                    }
                }
                while (loopCounter < Folders.Count());
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : AddNewUserContractFolder", "", LogPriority.Medium.ToString(), ModuleType.Header_Footer.ToString(), LogType.WEB.ToString());
                URL = "";
            }
            GC.Collect();
            return URL;
        }
        /// <summary>
        /// Makes every user in Users a full administrator of every folder in Folders. Any existing
        /// assignment a user has on the folder is removed before the Administrator role is added,
        /// so the user ends up with that single role. Batching, context handling and the
        /// always-empty return value match AddNewUserContractFolder.
        /// </summary>
        public string UpdateGlobalOwnerforContractFolder(string TenantID, string[] Folders, string[] Users)
        {
            string URL = "";
            int loopCounter = 0;
            try
            {
                AccountsEntity Accountcs = GetAccountDetail(TenantID);
                string hostURL = Accountcs.HostURL;
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? Accountcs.RefreshToken : this.refreshToken;
                TokenHelper.ClientId = Accountcs.ClientID;
                TokenHelper.ClientSecret = Accountcs.ClientSecret;
                var sharePointSiteUrl = new Uri(hostURL);
                var authorizationToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl));
                string accessToken = authorizationToken.AccessToken;

                do
                {
                    var itemsToProcess = Folders.Skip(loopCounter).Take(100).ToArray();
                    loopCounter += 100;
                    Parallel.ForEach(itemsToProcess, new ParallelOptions { MaxDegreeOfParallelism = 40 }, (Folder) =>
                    {
                        if (Folder != null)
                        {
                            using (ClientContext context = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                            {
                                if (context != null)
                                {
                                    Microsoft.SharePoint.Client.Folder targetFolder = null;
                                    Web web = context.Web;
                                    string SiteUrl = string.Empty;
                                    if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                                        SiteUrl = CloudConfigurationManager.GetSetting("SiteUrl");
                                    else if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                                        SiteUrl = Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));

                                    // Same slash trimming as in AddNewUserContractFolder, for
                                    // example "/Contracts/9/" becomes "Contracts/9".
                                    Folder = Folder.TrimStart('/').TrimEnd('/');
                                    if (!string.IsNullOrEmpty(Folder))
                                    {
                                        try
                                        {
                                            targetFolder = context.Web.GetFolderByServerRelativeUrl(System.Uri.UnescapeDataString(Folder));
                                            context.Load(targetFolder);
                                            context.ExecuteQuery();
                                            ListItem itemFolder = targetFolder.ListItemAllFields;
                                            context.Load(itemFolder);
                                            context.ExecuteQuery();
                                            Principal oPrinc = null;
                                            Users.ToList().ForEach(email =>
                                            {
                                                if (!string.IsNullOrEmpty(email))
                                                {
                                                    // Resolves each user the same way as the other
                                                    // folder methods: first the existing site user by
                                                    // claims login name, then EnsureUser. Users who
                                                    // cannot be resolved are skipped.
                                                    oPrinc = null;
                                                    try
                                                    {
                                                        oPrinc = web.SiteUsers.GetByLoginName("i:0#.f|membership|" + email);
                                                        context.Load(oPrinc);
                                                        context.ExecuteQuery();
                                                    }
                                                    catch (Exception)
                                                    {
                                                        try
                                                        {
                                                            oPrinc = context.Web.EnsureUser(email);
                                                            context.Load(oPrinc);
                                                            context.ExecuteQuery();
                                                        }
                                                        catch (Exception)
                                                        {
                                                            oPrinc = null;
                                                        }
                                                    }
                                                    if (oPrinc != null)
                                                    {
                                                        // Removes the user's current role assignment on the
                                                        // folder so that the roles they held before do not
                                                        // remain. If this fails, for example when the user
                                                        // has no assignment on the folder, the failure is
                                                        // ignored and the grant still goes ahead.
                                                        try
                                                        {
                                                            itemFolder.RoleAssignments.GetByPrincipal(oPrinc).DeleteObject();
                                                            context.ExecuteQuery();
                                                        }
                                                        catch
                                                        {

                                                        }
                                                        RoleDefinitionBindingCollection RoleDefinitionBindingColl = new RoleDefinitionBindingCollection(context);
                                                        // RoleType.Administrator is the Full Control role
                                                        // definition of the web.
                                                        RoleDefinitionBindingColl.Add(context.Web.RoleDefinitions.GetByType(RoleType.Administrator));
                                                        itemFolder.RoleAssignments.Add(oPrinc, RoleDefinitionBindingColl);
                                                        context.ExecuteQuery();
                                                    }
                                                }
                                            });
                                        }
                                        catch
                                        {

                                        }
                                    }
                                }
                            }
                        }
                    });


                    if (loopCounter < Folders.Count())
                    {
                        Task.Delay(30000).Wait();
                    }
                }

                while (loopCounter < Folders.Count());
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : UpdateGlobalOwnerforContractFolder", "", LogPriority.Medium.ToString(), ModuleType.Header_Footer.ToString(), LogType.WEB.ToString());
                URL = "";
            }
            GC.Collect();
            return URL;
        }


        /// <summary>
        /// Publishes the file at LocationURL as a major version, with comment.Comment as the
        /// check-in comment. Returns true when the calls complete, and also when no context could
        /// be opened. Returns false after logging any exception.
        /// </summary>
        public bool PublishAsMajorVersion(string TenantID, string LocationURL, VersionComment comment)
        {
            try
            {
                AccountsEntity Accountcs = GetAccountDetail(TenantID);
                string hostURL = Accountcs.HostURL;
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? Accountcs.RefreshToken : this.refreshToken;
                TokenHelper.ClientId = Accountcs.ClientID;
                TokenHelper.ClientSecret = Accountcs.ClientSecret;
                var sharePointSiteUrl = new Uri(hostURL);
                var authorizationToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl));
                string accessToken = authorizationToken.AccessToken;
                using (ClientContext context = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                {
                    if (context != null)
                    {
                        File targetFile = null;
                        // LocationURL must be an absolute URL, otherwise the Uri constructor
                        // throws and false is returned.
                        Uri _uri = new Uri(LocationURL);
                        targetFile = context.Web.GetFileByServerRelativeUrl(System.Uri.UnescapeDataString(_uri.AbsolutePath));
                        if (targetFile.Versions != null)
                        {
                            // Publish and the load of the list item are queued and sent together
                            // by the single ExecuteQuery below.
                            targetFile.Publish(comment.Comment);
                            ListItem itemFile = targetFile.ListItemAllFields;
                            context.Load(itemFile);
                            context.ExecuteQuery();
                        }
                    }
                }
                // Reaching this line means every queued request succeeded, or that there was no
                // context to work with.
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : PublishAsMajorVersion", TenantID, LogPriority.Medium.ToString(), ModuleType.Header_Footer.ToString(), LogType.WEB.ToString(), LocationURL);
                return false;
            }
        }

        /// <summary>
        /// Deletes the stored version history of the file at LocationURL. It uses the same URL
        /// handling as PublishAsMajorVersion and returns true on completion or false after logging
        /// an error.
        /// </summary>
        public bool DeleteAllVersions(string TenantID, string LocationURL)
        {
            try
            {
                AccountsEntity Accountcs = GetAccountDetail(TenantID);
                string hostURL = Accountcs.HostURL;
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? Accountcs.RefreshToken : this.refreshToken;
                TokenHelper.ClientId = Accountcs.ClientID;
                TokenHelper.ClientSecret = Accountcs.ClientSecret;
                var sharePointSiteUrl = new Uri(hostURL);
                var authorizationToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl));
                string accessToken = authorizationToken.AccessToken;
                using (ClientContext context = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                {
                    if (context != null)
                    {
                        File targetFile = null;
                        Uri _uri = new Uri(LocationURL);
                        targetFile = context.Web.GetFileByServerRelativeUrl(System.Uri.UnescapeDataString(_uri.AbsolutePath));
                        // Loads only the Versions collection of the file in this round trip. A
                        // missing file makes ExecuteQuery throw, and the method returns false.
                        context.Load(targetFile, f => f.Versions);
                        context.ExecuteQuery();
                        if (targetFile.Versions != null)
                        {
                            // DeleteAll is queued and then sent in its own round trip. It acts on
                            // the file's version history, not on the current version.
                            targetFile.Versions.DeleteAll();
                            context.ExecuteQuery();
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
                objErrorLog.LogError(ex, "oAuthManager : PublishAsMajorVersion", TenantID, LogPriority.Medium.ToString(), ModuleType.Header_Footer.ToString(), LogType.WEB.ToString(), LocationURL);
                return false;
            }
        }

        /// <summary>
        /// Deletes every version whose label ends in something other than ".0", keeping the major
        /// versions. It returns true on completion or false after logging an error.
        /// </summary>
        public bool DeleteAllMinorVersions(string TenantID, string LocationURL)
        {
            try
            {
                AccountsEntity Accountcs = GetAccountDetail(TenantID);
                string hostURL = Accountcs.HostURL;
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? Accountcs.RefreshToken : this.refreshToken;
                TokenHelper.ClientId = Accountcs.ClientID;
                TokenHelper.ClientSecret = Accountcs.ClientSecret;
                var sharePointSiteUrl = new Uri(hostURL);
                var authorizationToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl));
                string accessToken = authorizationToken.AccessToken;
                using (ClientContext context = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                {
                    if (context != null)
                    {
                        File targetFile = null;
                        Uri _uri = new Uri(LocationURL);
                        targetFile = context.Web.GetFileByServerRelativeUrl(System.Uri.UnescapeDataString(_uri.AbsolutePath));
                        context.Load(targetFile, f => f.Versions);
                        context.ExecuteQuery();
                        List<string> lstVersionLabels = new List<string>();
                        if (targetFile.Versions != null)
                        {
                            // The labels are gathered into a list first, and the deletions are
                            // queued afterwards from that list.
                            foreach (FileVersion version in targetFile.Versions)
                            {
                                // Only the part after the last dot is checked. For example, "2.3"
                                // gives "3" and is deleted, while "2.0" gives "0" and is kept. A
                                // label with no dot, such as "3", is compared whole and is
                                // deleted.
                                if (version.VersionLabel.Split('.').Last() != "0")
                                {
                                    lstVersionLabels.Add(version.VersionLabel);
                                }
                            }
                            // All the DeleteByLabel requests are queued and sent in one
                            // ExecuteQuery. If that call fails, false is returned.
                            foreach (var item in lstVersionLabels)
                            {
                                targetFile.Versions.DeleteByLabel(item);
                            }
                            context.ExecuteQuery();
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
                objErrorLog.LogError(ex, "oAuthManager : DeleteAllMinorVersions", TenantID, LogPriority.Medium.ToString(), ModuleType.Header_Footer.ToString(), LogType.WEB.ToString(), LocationURL);
                return false;
            }
        }

        /// <summary>
        /// Deletes one version of the file at LocationURL, identified by its label, for example
        /// "1.2". It returns true on completion or false after logging an error.
        /// </summary>
        public bool DeleteDocumentVersion(string TenantID, string LocationURL, string VersionToBeDeleted)
        {
            try
            {
                AccountsEntity Accountcs = GetAccountDetail(TenantID);
                string hostURL = Accountcs.HostURL;
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? Accountcs.RefreshToken : this.refreshToken;
                TokenHelper.ClientId = Accountcs.ClientID;
                TokenHelper.ClientSecret = Accountcs.ClientSecret;
                var sharePointSiteUrl = new Uri(hostURL);
                var authorizationToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl));
                string accessToken = authorizationToken.AccessToken;
                using (ClientContext context = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                {
                    if (context != null)
                    {
                        File targetFile = null;
                        Uri _uri = new Uri(LocationURL);
                        targetFile = context.Web.GetFileByServerRelativeUrl(System.Uri.UnescapeDataString(_uri.AbsolutePath));
                        context.Load(targetFile, f => f.Versions);
                        context.ExecuteQuery();
                        if (targetFile.Versions != null)
                        {
                            // The label is passed to SharePoint as given, and any error the server
                            // raises surfaces from the ExecuteQuery that follows.
                            targetFile.Versions.DeleteByLabel(VersionToBeDeleted);
                            context.ExecuteQuery();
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
                objErrorLog.LogError(ex, "oAuthManager : DeleteDocumentVersion", TenantID, LogPriority.Medium.ToString(), ModuleType.Header_Footer.ToString(), LogType.WEB.ToString(), LocationURL);
                return false;
            }
        }

        /// <summary>
        /// Reports whether the library whose title equals libraryName has a field whose internal
        /// name equals fieldName. It returns false when the field is absent, when no context could
        /// be opened, and after any logged error.
        /// </summary>
        public bool CheckFieldExist(string TenantID, string libraryName, string fieldName)
        {
            bool existing = false;
            try
            {
                AccountsEntity Accountcs = GetAccountDetail(TenantID);
                string hostURL = Accountcs.HostURL;
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? Accountcs.RefreshToken : this.refreshToken;
                TokenHelper.ClientId = Accountcs.ClientID;
                TokenHelper.ClientSecret = Accountcs.ClientSecret;
                var sharePointSiteUrl = new Uri(hostURL);
                var authorizationToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl));
                string accessToken = authorizationToken.AccessToken;
                using (ClientContext context = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                {
                    if (context != null)
                    {
                        // RequestTimeout is in milliseconds, so 2000000 allows each request about
                        // 33 minutes.
                        context.RequestTimeout = 2000000;
                        Web web = context.Web;
                        ListCollection lstcol = web.Lists;
                        // The title filter runs on the server, so only the matching lists are
                        // returned.
                        var lstColQuery = context.LoadQuery(lstcol.Where(l => l.Title == libraryName));
                        context.ExecuteQuery();
                        // FirstOrDefault gives null when no list has that title. Reading Fields on
                        // the next line then throws, the error is logged, and false is returned.
                        List list = lstColQuery.FirstOrDefault();
                        var listField = context.LoadQuery(list.Fields);
                        context.ExecuteQuery();
                        // The comparison is an exact, case-sensitive match on InternalName, not on
                        // the display title. For example, "ContractType" does not match
                        // "contracttype".
                        if (listField.Where(f => f.InternalName == fieldName).Count() > 0)
                            existing = true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : CheckFieldExist", TenantID, LogPriority.Medium.ToString(), ModuleType.Document_Template.ToString(), LogType.WEB.ToString());
            }
            // existing stays false unless the field check above set it, so any early exception
            // leaves the result false.
            return existing;
        }
    }
}
