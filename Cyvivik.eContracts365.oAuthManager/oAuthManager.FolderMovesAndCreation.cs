/*
 * Moves SharePoint folder trees from one server-relative path to another, and builds a folder path
 * tagged with a contract id and granted to a single user. MovetheRootFolderDocuemntinO365 takes
 * source/target pairs and works them in batches of 100, with up to 40 pairs in parallel. For each
 * pair it recreates the child folders at the target, hands each child to
 * MovetheSubFolderDocuemntinO365, moves the files, then deletes the source if it is empty.
 * MovetheSubFolderDocuemntinO365 repeats this for each level by recursion, getting a fresh access
 * token and client context on every call. All three methods load the tenant account, set the
 * client id and secret on TokenHelper, and exchange a refresh token for an access token before any
 * SharePoint call. Errors are logged through objErrorLog, which is created on first use, and are
 * not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.SharePoint.Client;
using Microsoft.Azure;
using System.Web.Configuration;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System.Net.Http.Headers;
using Microsoft.SharePoint.Client.Utilities;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;

namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        /// <summary>
        /// Each PermissionUpdate is read as DocumentURL = source folder and FullControllPermission
        /// = target folder, both server-relative. The returned string stays empty in every path, so
        /// results show only in SharePoint and in the error log. A null list makes Skip throw,
        /// which the outer catch logs.
        /// </summary>
        public string MovetheRootFolderDocuemntinO365(string TenantID, List<PermissionUpdate> ConDocRootFolders)
        {
            string functionReturnValue = string.Empty;

            try
            {
                // Counts the items already handed to a batch. It grows by 100 per pass even when
                // the last batch is shorter, so it can pass the list size.
                int precessedcount = 0;

                AccountsEntity account = GetAccountDetail(TenantID);
                string HostUrl = account.HostURL;

                // A refresh token set on this instance takes priority over the one stored on the
                // account; the other two methods use the same rule.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? account.RefreshToken : this.refreshToken;

                // ClientId and ClientSecret are static on TokenHelper, so these assignments are
                // shared with every other caller in the process, and they must happen before
                // GetAccessToken.
                TokenHelper.ClientId = account.ClientID;
                TokenHelper.ClientSecret = account.ClientSecret;

                Uri sharePointSiteUrl = new Uri(HostUrl);
                // One access token is obtained here and reused for every batch and every parallel
                // item; the recursive subfolder calls get their own.
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl)).AccessToken;

                // The do/while always runs one pass. With an empty list the segment is empty, the
                // count becomes 100, and the loop exits without the pause.
                do
                {
                    var SegmentList = ConDocRootFolders.Skip(precessedcount).Take(100).ToArray();

                    precessedcount = precessedcount + 100;

                    // Up to 40 pairs of the current batch run at once, each with its own client
                    // context built from the shared token. Parallel.ForEach returns only after the
                    // whole batch finishes, so batches never overlap.
                    Parallel.ForEach(SegmentList, new ParallelOptions() { MaxDegreeOfParallelism = 40 }, (ConDocRootFolder) =>
                    {
                        // Leading and trailing slashes are stripped in place on the
                        // PermissionUpdate objects, so the caller's list holds the trimmed paths
                        // afterwards; "/Docs/Old/" becomes "Docs/Old". The later joins and Replace
                        // rely on this form.
                        ConDocRootFolder.DocumentURL = ConDocRootFolder.DocumentURL.TrimStart(new char[] { '/' }).TrimEnd(new char[] { '/' });
                        ConDocRootFolder.FullControllPermission = ConDocRootFolder.FullControllPermission.TrimStart(new char[] { '/' }).TrimEnd(new char[] { '/' });

                        try
                        {
                            // A failure anywhere inside this block is caught for this pair only,
                            // logged with the old and new paths, and does not stop the other pairs
                            // in the batch.
                            using (var clientContext = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                            {
                                if (clientContext != null)
                                {
                                    if (!string.IsNullOrEmpty(ConDocRootFolder.DocumentURL))
                                    {
                                        #region Crete Con Doc Repository

                                        // Loading the source folder first makes a missing source
                                        // throw here, before any target folder is created or any
                                        // file is moved.
                                        Folder folder = clientContext.Web.GetFolderByServerRelativeUrl(ConDocRootFolder.DocumentURL);
                                        clientContext.Load(folder);
                                        clientContext.ExecuteQuery();

                                        // Child folders are read with a separate query, and the
                                        // branch below depends on whether there are any.
                                        FolderCollection subFolders = clientContext.Web.GetFolderByServerRelativeUrl(ConDocRootFolder.DocumentURL).Folders;
                                        clientContext.Load(subFolders);
                                        clientContext.ExecuteQuery();

                                        if (subFolders.Count() > 0)
                                        {
                                            foreach (var subFolder in subFolders)
                                            {
                                                // The child's target path is created first, then its
                                                // subtree is moved by the recursive method. That
                                                // method opens its own context and logs its own
                                                // errors, so one failing child does not stop the
                                                // next.
                                                CreateFolderNotExist(clientContext, ConDocRootFolder.FullControllPermission + "/" + subFolder.Name);
                                                MovetheSubFolderDocuemntinO365(TenantID, ConDocRootFolder.DocumentURL + "/" + subFolder.Name, ConDocRootFolder.FullControllPermission + "/" + subFolder.Name);
                                            }
                                        }
                                        else
                                        {
                                            // With no child folders, the target folder itself has
                                            // not been created by this code yet. Loading it throws
                                            // when it is missing, which leads into the catch that
                                            // builds it.
                                            try
                                            {
                                                if (clientContext != null)
                                                {
                                                    Folder NewFolder = clientContext.Web.GetFolderByServerRelativeUrl(ConDocRootFolder.FullControllPermission);

                                                    clientContext.Load(NewFolder);
                                                    clientContext.ExecuteQuery();
                                                }
                                            }
                                            catch (Exception)
                                            {
                                                try
                                                {
                                                    if (clientContext != null)
                                                    {
                                                        // The target path is split into trimmed, non-empty
                                                        // segments; the first is taken as the root folder
                                                        // and the rest are added one level at a time. For
                                                        // "Archive/2021/Q1" the code loads "Archive", adds
                                                        // "2021" under it, then adds "Q1" under "2021".
                                                        string[] Listarray = ConDocRootFolder.FullControllPermission.TrimStart(new char[] { '/' }).TrimEnd(new char[] { '/' }).Split(new char[] { '/' }).Where(LF => !string.IsNullOrEmpty(LF)).Select(LF => LF.Trim()).ToArray();

                                                        string Listname = Listarray.FirstOrDefault();

                                                        Listarray = Listarray.Skip(1).ToArray();

                                                        string LastFolder = ConDocRootFolder.FullControllPermission.Substring(ConDocRootFolder.FullControllPermission.LastIndexOf("/") + 1);

                                                        Folder newtosource = null;

                                                        // The first segment must already exist as a folder.
                                                        // If it does not, the load throws and the empty
                                                        // catch below swallows it, leaving the target path
                                                        // unbuilt before the files are moved.
                                                        newtosource = clientContext.Web.GetFolderByServerRelativeUrl(Listname);
                                                        clientContext.Load(newtosource);
                                                        clientContext.ExecuteQuery();

                                                        foreach (var item in Listarray)
                                                        {
                                                            // Each added folder becomes the parent for the next
                                                            // segment. It is executed and reloaded so the next
                                                            // Add runs against a folder the server has created.
                                                            newtosource = newtosource.Folders.Add(item);
                                                            clientContext.ExecuteQuery();
                                                            clientContext.Load(newtosource);
                                                            clientContext.ExecuteQuery();
                                                        }
                                                    }
                                                }
                                                catch
                                                {

                                                }
                                            }
                                        }

                                        #region Crete Con Doc files in directory

                                        // Files are read after the child folders were handled, so
                                        // only the files lying directly in the source folder are
                                        // moved here.
                                        FileCollection files = clientContext.Web.GetFolderByServerRelativeUrl(ConDocRootFolder.DocumentURL).Files;
                                        clientContext.Load(files);
                                        clientContext.ExecuteQuery();

                                        foreach (var file in files)
                                        {
                                            Web web = clientContext.Web;
                                            File fileItem = null;

                                            fileItem = clientContext.Web.GetFileByServerRelativeUrl(file.ServerRelativeUrl);
                                            clientContext.Load(fileItem);
                                            clientContext.ExecuteQuery();

                                            // The new URL comes from String.Replace of the source
                                            // path by the target path, which swaps every
                                            // occurrence in the URL. With source "Docs/Old" and
                                            // target "Archive/New", "/Docs/Old/a.pdf" becomes
                                            // "/Archive/New/a.pdf". Overwrite replaces a file of
                                            // the same name at the target.
                                            fileItem.MoveTo(file.ServerRelativeUrl.Replace(ConDocRootFolder.DocumentURL, ConDocRootFolder.FullControllPermission), MoveOperations.Overwrite);

                                            clientContext.ExecuteQuery();
                                        }

                                        // Files and folders are re-read in one round trip to see
                                        // what remains after the moves and the recursive calls.
                                        FileCollection fileRootCollection = clientContext.Web.GetFolderByServerRelativeUrl(ConDocRootFolder.DocumentURL).Files;
                                        clientContext.Load(fileRootCollection);
                                        FolderCollection folderRootCollection = clientContext.Web.GetFolderByServerRelativeUrl(ConDocRootFolder.DocumentURL).Folders;
                                        clientContext.Load(folderRootCollection);
                                        clientContext.ExecuteQuery();

                                        // The folder is deleted only when no files and no
                                        // subfolders are left in it, so a subfolder whose move
                                        // failed keeps its parent in place.
                                        if (fileRootCollection.Count() == 0 && folderRootCollection.Count() == 0)
                                        {
                                            // The folder is loaded again before DeleteObject, and
                                            // the delete is sent in its own ExecuteQuery.
                                            Folder rootfolder = clientContext.Web.GetFolderByServerRelativeUrl(ConDocRootFolder.DocumentURL);
                                            clientContext.Load(rootfolder);
                                            clientContext.ExecuteQuery();

                                            rootfolder.DeleteObject();
                                            clientContext.ExecuteQuery();
                                        }

                                        #endregion

                                        #endregion
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // objErrorLog is created on the first error and reused by later
                            // errors, including those from other parallel items.
                            if (objErrorLog == null)
                            {
                                objErrorLog = new eContracts365ErrorLog();
                            }
                            // The old and new folder paths are attached so the failing pair can be
                            // found; the location label is the same one the subfolder method uses.
                            objErrorLog.LogError(ex, "oAuthManager : MoveDocumentInO365", TenantID, LogPriority.AboveNormal.ToString(), ModuleType.OAuthManager.ToString(), LogType.OAUTH.ToString(), new string[] { "oldFileUrl:" + ConDocRootFolder.DocumentURL, "newFileUrl:" + ConDocRootFolder.FullControllPermission });
                        }
                    });

                    // Before the next batch the thread blocks for 30 seconds; after the last batch
                    // there is no pause. With 250 pairs the count goes 100, 200, 300, so the pause
                    // happens twice and the loop ends at 300.
                    if (precessedcount < ConDocRootFolders.Count())
                    {
                        Task.Delay(30 * 1000).Wait();
                    }
                }
                while (precessedcount < ConDocRootFolders.Count());
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-pair handler, such as account lookup, token
                // retrieval or a null list, and logs them without folder paths.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : MoveDocumentInO365", TenantID, LogPriority.AboveNormal.ToString(), ModuleType.OAuthManager.ToString(), LogType.OAUTH.ToString(), new string[] { "" });
            }

            // Forces a full garbage collection once all batches and their disposed contexts are
            // done.
            GC.Collect();

            return functionReturnValue;
        }

        /// <summary>
        /// Moves one folder level and calls itself for every child folder, each call with a new
        /// token and context. Files are moved after the children, then the folder is removed if it
        /// has no files or subfolders left.
        /// </summary>
        public string MovetheSubFolderDocuemntinO365(string TenantID, string OldSubFolder, string newSubFolder)
        {
            string functionReturnValue = string.Empty;

            try
            {
                // Both paths lose their outer slashes so the child joins and the Replace on file
                // URLs use the same form as the root method.
                OldSubFolder = OldSubFolder.TrimStart(new char[] { '/' }).TrimEnd(new char[] { '/' });
                newSubFolder = newSubFolder.TrimStart(new char[] { '/' }).TrimEnd(new char[] { '/' });

                // Account details, client id and secret, and a new access token are fetched on
                // every call, so a tree of N folders makes N calls to GetAccessToken.
                AccountsEntity account = GetAccountDetail(TenantID);
                string HostUrl = account.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? account.RefreshToken : this.refreshToken;

                TokenHelper.ClientId = account.ClientID;
                TokenHelper.ClientSecret = account.ClientSecret;

                Uri sharePointSiteUrl = new Uri(HostUrl);
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl)).AccessToken;

                // This context stays open while every child call below opens its own, so nested
                // folders hold one open context per level.
                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        // A path that is empty after trimming skips all work, and the method
                        // returns the empty string.
                        if (!string.IsNullOrEmpty(OldSubFolder))
                        {
                            #region Crete Con Doc Repository

                            // The target for this level is expected to exist already, because the
                            // caller calls CreateFolderNotExist for it before recursing. A missing
                            // source makes this query throw, and the whole level is logged and
                            // skipped.
                            FolderCollection subFolders = clientContext.Web.GetFolderByServerRelativeUrl(OldSubFolder).Folders;
                            clientContext.Load(subFolders);
                            clientContext.ExecuteQuery();

                            // Children are handled depth first: each child's whole subtree is
                            // moved before the next child starts.
                            foreach (var subFolder in subFolders)
                            {
                                CreateFolderNotExist(clientContext, newSubFolder + "/" + subFolder.Name);
                                // The recursive call catches and logs its own exceptions. A failed
                                // child therefore leaves its source folder in place, and that
                                // folder keeps this level from being deleted below.
                                MovetheSubFolderDocuemntinO365(TenantID, OldSubFolder + "/" + subFolder.Name, newSubFolder + "/" + subFolder.Name);
                            }

                            #region Crete Con Doc files in directory

                            FileCollection files = clientContext.Web.GetFolderByServerRelativeUrl(OldSubFolder).Files;
                            clientContext.Load(files);
                            clientContext.ExecuteQuery();

                            foreach (var file in files)
                            {
                                Web web = clientContext.Web;
                                File fileItem = null;

                                fileItem = clientContext.Web.GetFileByServerRelativeUrl(file.ServerRelativeUrl);
                                clientContext.Load(fileItem);
                                clientContext.ExecuteQuery();
                                
                                // With OldSubFolder "Docs/Old/A" and newSubFolder "Archive/New/A",
                                // "/Docs/Old/A/x.docx" moves to "/Archive/New/A/x.docx" and
                                // overwrites any file already there.
                                fileItem.MoveTo(file.ServerRelativeUrl.Replace(OldSubFolder, newSubFolder), MoveOperations.Overwrite);

                                clientContext.ExecuteQuery();
                            }

                            // Remaining files and folders are counted in one round trip; anything
                            // left, such as a file whose move failed, keeps the folder.
                            FileCollection fileRootCollection = clientContext.Web.GetFolderByServerRelativeUrl(OldSubFolder).Files;
                            clientContext.Load(fileRootCollection);
                            FolderCollection folderRootCollection = clientContext.Web.GetFolderByServerRelativeUrl(OldSubFolder).Folders;
                            clientContext.Load(folderRootCollection);
                            clientContext.ExecuteQuery();

                            if (fileRootCollection.Count() == 0 && folderRootCollection.Count() == 0)
                            {
                                Folder rootfolder = clientContext.Web.GetFolderByServerRelativeUrl(OldSubFolder);
                                clientContext.Load(rootfolder);
                                clientContext.ExecuteQuery();

                                rootfolder.DeleteObject();
                                clientContext.ExecuteQuery();
                            }

                            #endregion

                            #endregion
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
                // Logs with this level's old and new paths. The exception does not reach the
                // parent call, which goes on with its next child.
                objErrorLog.LogError(ex, "oAuthManager : MoveDocumentInO365", TenantID, LogPriority.AboveNormal.ToString(), ModuleType.OAuthManager.ToString(), LogType.OAUTH.ToString(), new string[] { "oldFileUrl:" + OldSubFolder, "newFileUrl:" + newSubFolder });
            }

            return functionReturnValue;
        }
        /// <summary>
        /// Makes sure folderURL exists and returns it without its outer slashes, or "" on failure
        /// or empty input. An existing folder is left unchanged. Only a newly built folder gets its
        /// ContractId set and its permissions replaced by one Administrator assignment for the user
        /// named by oUsers.
        /// </summary>
        public string CreateFolderNotExistWithPermission(string TenantID, string contractID, string folderURL, string oUsers)
        {
            string result = "";
            try
            {
                AccountsEntity account = GetAccountDetail(TenantID);
                string HostUrl = account.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? account.RefreshToken : this.refreshToken;
                // With oUsers empty no lookup is made and usersChecking stays null. The user steps
                // below then throw inside their own catches, and no user is granted access.
                UsersEntity usersChecking = string.IsNullOrEmpty(oUsers) ? null : GetUserDetails(TenantID, "", "", oUsers);
                TokenHelper.ClientId = account.ClientID;
                TokenHelper.ClientSecret = account.ClientSecret;

                Uri sharePointSiteUrl = new Uri(account.HostURL);
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl)).AccessToken;

                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        Folder NewFolder = null;
                        var clientweb = clientContext.Web;


                        string SiteUrl = string.Empty;
                        // SiteUrl is read from cloud configuration first and from web.config
                        // appSettings second; it stays empty if neither has a value.
                        if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                            SiteUrl = CloudConfigurationManager.GetSetting("SiteUrl");
                        else if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                            SiteUrl = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));


                        // The trimmed form of folderURL is what the method returns on success.
                        folderURL = folderURL.TrimStart(new char[] { '/' }).TrimEnd(new char[] { '/' });
                        if (!string.IsNullOrEmpty(folderURL))
                        {
                            try
                            {
                                try
                                {
                                    // The path is unescaped before lookup, so "Docs/My%20Folder"
                                    // is looked up as "Docs/My Folder". A successful load means
                                    // the folder exists, and the method returns that path without
                                    // further changes.
                                    NewFolder = clientContext.Web.GetFolderByServerRelativeUrl(Uri.UnescapeDataString(folderURL));

                                    clientContext.Load(NewFolder);
                                    clientContext.ExecuteQuery();

                                    result = folderURL;
                                }
                                catch (System.Exception)
                                {
                                    // Creation path: the first segment must be an existing root
                                    // folder, and each later segment is added under the previous
                                    // one. "Contracts/2021/C-17" loads "Contracts", then adds
                                    // "2021" and then "C-17".
                                    string[] Listarray = folderURL.TrimStart(new char[] { '/' }).TrimEnd(new char[] { '/' }).Split(new char[] { '/' }).Where(LF => !string.IsNullOrEmpty(LF)).Select(LF => LF.Trim()).ToArray();
                                    string Listname = Listarray.FirstOrDefault();

                                    Listarray = Listarray.Skip(1).ToArray();

                                    string LastFolder = folderURL.Substring(folderURL.LastIndexOf("/") + 1);

                                    NewFolder = null;

                                    NewFolder = clientContext.Web.GetFolderByServerRelativeUrl(Listname);
                                    clientContext.Load(NewFolder);
                                    clientContext.ExecuteQuery();

                                    // result tracks the path built so far. It is overwritten with
                                    // folderURL at the end, or reset to "" by the catch if any
                                    // step fails.
                                    result = Listname;

                                    foreach (var item in Listarray)
                                    {
                                        // Each Add is executed and the new folder reloaded before
                                        // the next segment is added under it.
                                        NewFolder = NewFolder.Folders.Add(item);

                                        clientContext.ExecuteQuery();

                                        result = result + "/" + item;

                                        clientContext.Load(NewFolder);
                                        clientContext.ExecuteQuery();
                                    }

                                    NewFolder = null;

                                    folderURL = folderURL.TrimStart(new char[] { '/' }).TrimEnd(new char[] { '/' });

                                    // The finished folder is fetched again by its full unescaped
                                    // path so its list item and parent list can be reached.
                                    NewFolder = clientContext.Web.GetFolderByServerRelativeUrl(Uri.UnescapeDataString(folderURL));
                                    clientContext.Load(NewFolder);
                                    clientContext.ExecuteQuery();

                                    // ListItemAllFields is the folder's list item, which carries
                                    // the ContractId field and the permissions set below.
                                    var folderItem = NewFolder.ListItemAllFields;
                                    clientContext.Load(folderItem);

                                    var list = folderItem.ParentList;
                                    clientContext.Load(list);
                                    clientContext.ExecuteQuery();

                                    // A contractID that is null, empty or "0" stores an empty
                                    // ContractId; any other value is stored as given.
                                    if (!string.IsNullOrEmpty(contractID) && Convert.ToString(contractID) != "0")
                                    {
                                        folderItem["ContractId"] = contractID;
                                    }
                                    else
                                    {
                                        folderItem["ContractId"] = "";
                                    }
                                    // Update and the inheritance break are queued and sent
                                    // together by the ExecuteQuery after the role assignments
                                    // load.
                                    folderItem.Update();


                                    // BreakRoleInheritance(false, true) gives the item its own
                                    // permissions without copying the parent's, and clears unique
                                    // permissions on child scopes.
                                    folderItem.BreakRoleInheritance(false, true);

                                    clientContext.Load(folderItem.RoleAssignments);
                                    clientContext.ExecuteQuery();

                                    // Every role assignment that was loaded is deleted before the
                                    // single user assignment is added.
                                    folderItem.RoleAssignments.ToList().ForEach(LiR => LiR.DeleteObject());
                                    clientContext.ExecuteQuery();

                                    Principal user1 = null;

                                    try
                                    {
                                        // A backslash marks a domain account and gets the Windows
                                        // claims prefix "i:0#.w|"; any other value gets the
                                        // forms-membership prefix "i:0#.f|membership|". Any
                                        // failure, including a null usersChecking, leaves user1
                                        // null.
                                        if (usersChecking.O365EmailID.Contains("\\"))
                                            user1 = clientweb.SiteUsers.GetByLoginName("i:0#.w|" + usersChecking.O365EmailID.Trim());
                                        else
                                            user1 = clientweb.SiteUsers.GetByLoginName("i:0#.f|membership|" + usersChecking.O365EmailID.Trim());

                                        clientContext.Load(user1);
                                        clientContext.ExecuteQuery();
                                    }
                                    catch (System.Exception)
                                    {
                                        user1 = null;
                                    }

                                    // When the claims lookup fails, EnsureUser is tried with the
                                    // raw O365EmailID; if that also fails, user1 stays null.
                                    if (user1 == null)
                                    {
                                        try
                                        {
                                            user1 = clientContext.Web.EnsureUser(usersChecking.O365EmailID);
                                            clientContext.Load(user1);
                                            clientContext.ExecuteQuery();
                                        }
                                        catch (System.Exception)
                                        {
                                            user1 = null;
                                        }
                                    }

                                    // With no resolved user, the folder keeps its broken
                                    // inheritance and gets no assignment from this code.
                                    if (user1 != null)
                                    {
                                        RoleDefinitionBindingCollection roleCollection1 = new RoleDefinitionBindingCollection(clientContext);

                                        // RoleType.Administrator is the site's Full Control role
                                        // definition.
                                        roleCollection1.Add(clientweb.RoleDefinitions.GetByType(RoleType.Administrator));

                                        folderItem.RoleAssignments.Add(user1, roleCollection1);
                                        clientContext.ExecuteQuery();
                                    }

                                    // On success the returned value is the trimmed folderURL, not
                                    // the unescaped form used for the lookups.
                                    result = folderURL;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure while finding, building or securing the folder
                                // returns "", even if some segments were already added.
                                result = "";

                                if (objErrorLog == null)
                                {
                                    objErrorLog = new eContracts365ErrorLog();
                                }
                                objErrorLog.LogError(ex, "oAuthManager : CreateFolderNotExistWithPermissionInCreateFolder", TenantID, LogPriority.AboveNormal.ToString(), ModuleType.OAuthManager.ToString(), LogType.OAUTH.ToString(), new string[] { "" });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures during account, user or token setup also return "".
                result = "";
                #region catch

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : CreateFolderNotExistWithPermission", TenantID, LogPriority.AboveNormal.ToString(), ModuleType.OAuthManager.ToString(), LogType.OAUTH.ToString(), new string[] { "" });
                #endregion
            }

            // Forces a garbage collection after the context is disposed and before returning.
            GC.Collect();

            return result;

        }
    }
}
