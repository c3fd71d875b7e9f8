 /*
  * Resets and rebuilds item permissions on SharePoint files and a folder, and moves the contents
  * of one folder into another before removing the emptied source, all through the SharePoint
  * client object model. Both methods follow the same path: they read the tenant's account record,
  * put its client id and secret into TokenHelper's static properties, trade a refresh token for an
  * access token and open a client context on the host site. Requests on that context are only
  * queued until ExecuteQuery sends them, so where each ExecuteQuery falls decides which steps
  * travel together and where an error surfaces. Any exception is logged through objErrorLog, which
  * is created on first need.
  */
 using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IdentityModel.Tokens;
using System.Data.SqlClient;
using Microsoft.IdentityModel;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Azure;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Cyvivik.eContracts365.StorageHandler;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using Cyvivik.eContracts365.ErrorLogManager;
using Microsoft.SharePoint.Client;
using System.ServiceModel;
using Cyvivik.eContracts365.TableEntities;
using System.Data;
using System.Xml.Linq;
using System.Web.Configuration;

namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {

        /// <summary>
        /// FileURL holds absolute file URLs separated by '~', and each file is set back to
        /// inheriting its parent's permissions. FolderURL is a server-relative folder path whose
        /// permissions are rebuilt from scratch out of the three user lists, and whose ContractId
        /// field is set along the way. The files are handled before the folder, so an error in the
        /// file part leaves the folder untouched. The method returns an empty string on success, or
        /// the exception message otherwise.
        /// </summary>
        public string DeleteUniquePermission(string TenantID, string FileURL, string ContractID, string FolderURL, string UserEmailFull, string UserEmailContribute, string UserEmailRead)
        {
            string errorMsg = string.Empty;
            try
            {
                //Get tenant Details 
                AccountsEntity objAccountsEntity = GetAccountDetail(TenantID);
                string hostWeb = objAccountsEntity.HostURL;
                // The refresh token from the account record is used only when none was given to
                // the constructor.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? objAccountsEntity.RefreshToken : this.refreshToken;
                // These are static, so the values set here stay in place for every later
                // TokenHelper call in the process until another account overwrites them; they must
                // be set before GetAccessToken below.
                TokenHelper.ClientId = objAccountsEntity.ClientID;
                TokenHelper.ClientSecret = objAccountsEntity.ClientSecret;
                Uri hostWebUri = new Uri(hostWeb);
                // A refresh token that is rejected throws here and goes straight to the outer
                // catch, so nothing on the site is changed.
                var accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, hostWebUri.Authority, TokenHelper.GetRealmFromTargetUrl(hostWebUri)).AccessToken;
                using (var ctx = TokenHelper.GetClientContextWithAccessToken(hostWebUri.ToString(), accessToken))
                {
                    if (ctx != null)
                    {

                        // Remove break role
                        if (!string.IsNullOrEmpty(FileURL))
                        {
                            Web web = ctx.Web;
                            string SiteURL = string.Empty;
                            if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                                SiteURL = CloudConfigurationManager.GetSetting("SiteUrl");
                            else if (!string.IsNullOrEmpty(System.Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                                SiteURL = System.Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));
                            // For example, "a~b" gives two entries. A trailing '~' leaves an empty
                            // entry, and new Uri on it throws into the outer catch.
                            string[] arrFile = FileURL.Split('~');
                            // Each pass takes the first entry and then drops every entry equal to
                            // it, so a URL listed twice is reset only once and the loop ends when
                            // the array is empty.
                            while (arrFile.Length != 0)
                            {
                                // Get the file object

                                string EachFileURL = arrFile[0];
                                Uri uri = new Uri(EachFileURL);
                                // The path part of an absolute URL is server-relative and still
                                // escaped; for example "/sites/a/Shared%20Documents/x.pdf" becomes
                                // "/sites/a/Shared Documents/x.pdf" here. A missing file throws at
                                // the ExecuteQuery below.
                                Microsoft.SharePoint.Client.File file = ctx.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(uri.AbsolutePath));
                                ctx.Load(file);
                                ctx.ExecuteQuery();
                                ListItem li = file.ListItemAllFields;
                                // The reset is only queued, and the ExecuteQuery after it sends
                                // it.
                                li.ResetRoleInheritance();
                                ctx.ExecuteQuery();

                                arrFile = arrFile.Where(val => val != EachFileURL).ToArray();
                            }
                        }

                        // Remove break role in Folder
                        if (!string.IsNullOrEmpty(FolderURL))
                        {
                            // Only one slash is stripped from each end; "/Docs/A/" becomes
                            // "Docs/A". A FolderURL of just "/" becomes empty, and First then
                            // throws into the outer catch.
                            if (System.Linq.Enumerable.Last<char>(FolderURL).ToString() == "/")
                                FolderURL = FolderURL.Remove(FolderURL.LastIndexOf("/"), 1);
                            if (System.Linq.Enumerable.First<char>(FolderURL).ToString() == "/")
                                FolderURL = FolderURL.Remove(FolderURL.IndexOf("/"), 1);
                            Web web = ctx.Web;
                            string SiteURL = string.Empty;
                            if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                                SiteURL = CloudConfigurationManager.GetSetting("SiteUrl");
                            else if (!string.IsNullOrEmpty(System.Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                                SiteURL = System.Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));

                                // Get the Folder object
                                Folder folder = ctx.Web.GetFolderByServerRelativeUrl(Uri.UnescapeDataString(FolderURL));
                                // Executing here makes a missing folder fail before any permission
                                // or field change is queued.
                                ctx.Load(folder);
                                ctx.ExecuteQuery();
                                // Get the ListItem object from the Folder object
                                ListItem folderItem = folder.ListItemAllFields;
                                ctx.Load(folderItem);
                                // The reset goes out with the parent-list load at the next
                                // ExecuteQuery, so the folder inherits again before being broken
                                // off afresh below.
                                folderItem.ResetRoleInheritance();

                                // Get the ListItem Parent List Name
                                List parentList = folderItem.ParentList;
                                ctx.Load(parentList);
                                ctx.ExecuteQuery();

                                // A ContractID of "0" is treated the same as none, and the
                                // ContractId field is cleared in both cases.
                                if (!string.IsNullOrEmpty(ContractID) && Convert.ToString(ContractID) != "0")
                                {
                                    folderItem["ContractId"] = ContractID;
                                }
                                else
                                {
                                    folderItem["ContractId"] = "";
                                }
                                // The update is queued and sent together with the role break by
                                // the ExecuteQuery that loads RoleAssignments.
                                folderItem.Update();

                                // The break copies no assignments from the parent, and the second
                                // argument clears unique permissions held by items below the
                                // folder.
                                folderItem.BreakRoleInheritance(false, true);
                                ctx.Web.Context.Load(folderItem.RoleAssignments);
                                ctx.Web.Context.ExecuteQuery();
                                int i = 0;
                                // This loop ends only because each DeleteObject takes the entry
                                // out of the loaded collection on the client side. The deletes are
                                // then sent in one batch, leaving the folder with no assignments
                                // before the lists grant access.
                                while (folderItem.RoleAssignments.Count() > 0)
                                {
                                    folderItem.RoleAssignments[0].DeleteObject();
                                    i++;
                                }
                                ctx.Web.Context.ExecuteQuery();

                                // UserEmailRead, UserEmailContribute and UserEmailFull are
                                // ';'-separated lists; empty and whitespace-only entries such as
                                // the one after a trailing ';' are skipped, and a null list throws
                                // and ends the method through the outer catch.
                                string[] arrReadUserCollectionString = UserEmailRead.Split(';');


                                foreach (string useremail in arrReadUserCollectionString)
                                {
                                    if (!string.IsNullOrWhiteSpace(useremail.ToString()))
                                    {
                                        #region Find User in the Collection
                                        Principal p = null;
                                        {
                                            try
                                            {
                                                // An entry containing a backslash is looked up as a
                                                // Windows claim ("i:0#.w|" plus the trimmed entry);
                                                // any other entry is looked up as a membership
                                                // claim.
                                                if (useremail.Contains("\\"))
                                                    p = web.SiteUsers.GetByLoginName("i:0#.w|" + useremail.Trim());
                                                else
                                                    p = web.SiteUsers.GetByLoginName("i:0#.f|membership|" + useremail.Trim());
                                                ctx.Load(p);
                                                ctx.ExecuteQuery();
                                            }
                                            catch
                                            {
                                                // A failed lookup, for example a user not yet known
                                                // to the site collection, falls back to EnsureUser.
                                                // That call gets the entry untrimmed, and if it
                                                // fails too, the outer catch ends the method with
                                                // the folder's permissions only partly rebuilt.
                                                p = null;
                                            }
                                            if (p == null)
                                            {
                                                p = ctx.Web.EnsureUser(useremail);
                                                ctx.Load(p);
                                                ctx.ExecuteQuery();
                                            }
                                        }
                                        #endregion
                                        #region Remove permission
                                        try
                                        {
                                            {
                                                // After the clearing step above, this removal throws
                                                // and is ignored for a user met for the first time.
                                                // It removes an existing assignment only when the
                                                // same user appeared earlier in this list or in a
                                                // list processed before.
                                                folderItem.RoleAssignments.GetByPrincipal(p).DeleteObject();
                                                ctx.ExecuteQuery();
                                            }
                                        }
                                        catch
                                        {

                                        }
                                        #endregion
                                        {
                                            RoleDefinitionBindingCollection roleDefinition = new RoleDefinitionBindingCollection(ctx);
                                            {
                                                // Everyone in this list gets the Reader role on the
                                                // folder. The Add below is sent by its own
                                                // ExecuteQuery, one round trip per user.
                                                roleDefinition.Add(ctx.Web.RoleDefinitions.GetByType(RoleType.Reader));
                                            }
                                            folderItem.RoleAssignments.Add(p, roleDefinition);
                                            ctx.ExecuteQuery();
                                        }
                                    }
                                }//foreach End for Read User

                                #region Contribute Permission
                                // The steps are the same as for readers. Because the removal step
                                // deletes an earlier assignment, a user listed in both Read and
                                // Contribute ends with Contributor only.
                                string[] arrContributeUserCollectionString = UserEmailContribute.Split(';');


                                foreach (string useremail in arrContributeUserCollectionString)
                                {
                                    if (!string.IsNullOrWhiteSpace(useremail.ToString()))
                                    {
                                        #region Find User in the Collection
                                        Principal p = null;
                                        {
                                            try
                                            {
                                                if (useremail.Contains("\\"))
                                                    p = web.SiteUsers.GetByLoginName("i:0#.w|" + useremail.Trim());
                                                else
                                                    p = web.SiteUsers.GetByLoginName("i:0#.f|membership|" + useremail.Trim());
                                                ctx.Load(p);
                                                ctx.ExecuteQuery();
                                            }
                                            catch
                                            {
                                                p = null;
                                            }
                                            if (p == null)
                                            {
                                                p = ctx.Web.EnsureUser(useremail);
                                                ctx.Load(p);
                                                ctx.ExecuteQuery();
                                            }
                                        }
                                        #endregion
                                        #region Remove permission
                                        try
                                        {
                                            {
                                                folderItem.RoleAssignments.GetByPrincipal(p).DeleteObject();
                                                ctx.ExecuteQuery();
                                            }
                                        }
                                        catch
                                        {

                                        }
                                        #endregion
                                        {
                                            RoleDefinitionBindingCollection roleDefinition = new RoleDefinitionBindingCollection(ctx);
                                            // Contributor replaces whatever this user was given by
                                            // the Read list.
                                            roleDefinition.Add(ctx.Web.RoleDefinitions.GetByType(RoleType.Contributor));
                                            {
                                                folderItem.RoleAssignments.Add(p, roleDefinition);
                                                ctx.ExecuteQuery();
                                            }
                                        }
                                    }
                                }//foreach End for Contribute User
                                #endregion
                                #region Full Control Permission
                                {
                                    // This list is processed last, so a user named here ends with
                                    // Full Control whatever the other two lists said.
                                    string[] arrFullControlUserCollectionString = UserEmailFull.Split(';');
                                    {
                                        foreach (string useremail in arrFullControlUserCollectionString)
                                        {
                                            if (!string.IsNullOrWhiteSpace(useremail.ToString()))
                                            {
                                                #region Find User in the Collection
                                                Principal p = null;
                                                {
                                                    try
                                                    {
                                                        if (useremail.Contains("\\"))
                                                            p = web.SiteUsers.GetByLoginName("i:0#.w|" + useremail.Trim());
                                                        else
                                                            p = web.SiteUsers.GetByLoginName("i:0#.f|membership|" + useremail.Trim());
                                                        ctx.Load(p);
                                                        ctx.ExecuteQuery();
                                                    }
                                                    catch
                                                    {
                                                        p = null;
                                                    }
                                                    if (p == null)
                                                    {
                                                        p = ctx.Web.EnsureUser(useremail);
                                                        ctx.Load(p);
                                                        ctx.ExecuteQuery();
                                                    }
                                                }
                                                #endregion
                                                #region Remove permission
                                                try
                                                {
                                                    {
                                                        folderItem.RoleAssignments.GetByPrincipal(p).DeleteObject();
                                                        ctx.ExecuteQuery();
                                                    }
                                                }
                                                catch
                                                {

                                                }
                                                #endregion
                                                {
                                                    RoleDefinitionBindingCollection roleDefinition = new RoleDefinitionBindingCollection(ctx);
                                                    // RoleType.Administrator is the Full Control
                                                    // permission level.
                                                    roleDefinition.Add(ctx.Web.RoleDefinitions.GetByType(RoleType.Administrator));
                                                    {
                                                        folderItem.RoleAssignments.Add(p, roleDefinition);
                                                        ctx.ExecuteQuery();
                                                    }
                                                }
                                            }
                                        }//foreach End for Full Control User
                                    }
                                }
                                #endregion

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The logger is created only when an error first occurs and is then kept on the
                // instance.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : DeleteUniquePermission", TenantID, LogPriority.High.ToString(), ModuleType.LibraryHandler.ToString(),
                    LogType.Exception.ToString());


                // The caller tells success from failure by this string: empty means success.
                errorMsg = ex.Message;

            }
            return errorMsg;
        }
         /// <summary>
         /// Moves the files of OldRootFolder into newRootFolder and hands each subfolder to
         /// MovetheSubFolderDocuemntinO365, then deletes the old folder once it is empty. The
         /// returned string is never set, so it is always empty; failures show only in the error
         /// log.
         /// </summary>
         public string MovetheRootFolderDocuemntinO365(string TenantID, string OldRootFolder, string newRootFolder)
        {
            string errorMsg = string.Empty;
            try
            {

                // Every leading and trailing slash is removed, so "/Docs/A/" becomes "Docs/A".
                // Later paths are built by joining these with "/".
                OldRootFolder=OldRootFolder.TrimStart('/').TrimEnd('/');
                newRootFolder = newRootFolder.TrimStart('/').TrimEnd('/');
                //Get tenant Details 
                AccountsEntity objAccountsEntity = GetAccountDetail(TenantID);
                string hostWeb = objAccountsEntity.HostURL;
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? objAccountsEntity.RefreshToken : this.refreshToken;

    
                TokenHelper.ClientId = objAccountsEntity.ClientID;
                TokenHelper.ClientSecret = objAccountsEntity.ClientSecret;
                Uri hostWebUri = new Uri(hostWeb);
                var accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, hostWebUri.Authority, TokenHelper.GetRealmFromTargetUrl(hostWebUri)).AccessToken;
                using (var ctx = TokenHelper.GetClientContextWithAccessToken(hostWebUri.ToString(), accessToken))
                {
                    if (ctx != null)
                    {
                        //check and move the File

                        if (!string.IsNullOrEmpty(OldRootFolder))

                        {
                            // Get the Folder object
                            Folder folder = ctx.Web.GetFolderByServerRelativeUrl(OldRootFolder);
                            // A missing source folder throws here into the outer catch, and
                            // nothing is moved.
                            ctx.Load(folder);
                            ctx.ExecuteQuery();

                            

                            // Only the folder's direct subfolders are listed; their contents are
                            // handled by the recursive call below, not here.
                            FolderCollection fc = ctx.Web.GetFolderByServerRelativeUrl(OldRootFolder).Folders;
                            ctx.Load(fc);
                            ctx.ExecuteQuery();

                            if (fc.Count() > 0)
                            {
                                foreach (Folder fd in fc)
                                {
                                    // The target subfolder is created first, and then the
                                    // subfolder's contents are moved by
                                    // MovetheSubFolderDocuemntinO365, which is given the tenant id
                                    // rather than this context.
                                    CreateFolderNotExist(ctx, newRootFolder + "/" + fd.Name);
                                    MovetheSubFolderDocuemntinO365(TenantID, OldRootFolder+"/" + fd.Name,  newRootFolder + "/" + fd.Name);

                                }



                            }
                            else
                            {
                                // With no subfolders to create the path, the target root itself
                                // has to exist before files can be moved into it, so loading it
                                // here tests for it.
                                try
                                {
                                    if (ctx != null)
                                    {
                                        Folder folderCheck = ctx.Web.GetFolderByServerRelativeUrl(newRootFolder);
                                        ctx.Load(folderCheck);
                                        ctx.ExecuteQuery();

                                    }
                                }
                                catch(Exception ex) 
                                {
                                    try
                                    {
                                        if (ctx != null)
                                        {
                                            // For example, "Shared Documents/A/B" gives the
                                            // segments "Shared Documents", "A" and "B".
                                            string[] listFolderName = newRootFolder.TrimStart('/').TrimEnd('/').Split('/').Where(LF => !string.IsNullOrEmpty(LF)).Select(LF => LF.Trim()).ToArray();
                                            string parentFolderName = listFolderName.FirstOrDefault();
                                            listFolderName = listFolderName.Skip(1).ToArray();  //Remove the Rrent Folder Name
                                            string folderPath = newRootFolder.Substring(newRootFolder.LastIndexOf("/") + 1);

                                            Folder firstParentFolder = null;
                                            // The first segment has to exist already; if it does
                                            // not, the error is swallowed and the file moves below
                                            // fail instead.
                                            firstParentFolder = ctx.Web.GetFolderByServerRelativeUrl(parentFolderName);
                                            ctx.Load(firstParentFolder);
                                            ctx.ExecuteQuery();

                                            foreach (string lstfd in listFolderName)
                                            {
                                                // Each remaining segment is added under the folder
                                                // made in the previous pass, so "A" is created in
                                                // "Shared Documents" and then "B" in "A".
                                                firstParentFolder = firstParentFolder.Folders.Add(lstfd);
                                                ctx.ExecuteQuery();
                                                ctx.Load(firstParentFolder);
                                                ctx.ExecuteQuery();


                                            }
                                        }
                                    }
                                    catch
                                    {
                                        //ignore
                                    }
                                }

                            }

                            #region Move file
                            // Only files directly in the old root are moved; files in subfolders
                            // were handled by the recursive calls above.
                            FileCollection filecoll = ctx.Web.GetFolderByServerRelativeUrl(OldRootFolder).Files;
                            ctx.Load(filecoll);
                            ctx.ExecuteQuery();
                            foreach (Microsoft.SharePoint.Client.File f in filecoll)
                            {
                                Web spWeb = ctx.Web;
                                Microsoft.SharePoint.Client.File fileSPDocumentLibrarySource = null;
                                fileSPDocumentLibrarySource = ctx.Web.GetFileByServerRelativeUrl(f.ServerRelativeUrl);

                                ctx.Load(fileSPDocumentLibrarySource);
                                ctx.ExecuteQuery();
                                // The target is the file's own URL with the old root text
                                // replaced. For example, "/sites/x/Docs/A/f.pdf" with
                                // OldRootFolder "Docs/A" and newRootFolder "Docs/B" goes to
                                // "/sites/x/Docs/B/f.pdf". Replace changes every occurrence of
                                // that text in the URL, not just the folder segment, and an
                                // existing target file is overwritten.
                                fileSPDocumentLibrarySource.MoveTo(f.ServerRelativeUrl.Replace(OldRootFolder, newRootFolder), MoveOperations.Overwrite);
                                ctx.ExecuteQuery();
                            }
                            #endregion
                            #region
                            // The file and folder lists are read again after the moves; the
                            // folder is deleted only when no files and no subfolders remain, so a
                            // subfolder whose move failed keeps its parent in place.
                            FileCollection filecollfileexist = ctx.Web.GetFolderByServerRelativeUrl(OldRootFolder).Files;
                            ctx.Load(filecollfileexist);
                            FolderCollection foldercollexist = ctx.Web.GetFolderByServerRelativeUrl(OldRootFolder).Folders;
                            ctx.Load(foldercollexist);
                            ctx.ExecuteQuery();
                            if (filecollfileexist.Count() == 0 && foldercollexist.Count() == 0)
                            {
                                // The folder is loaded before the delete so that a folder that
                                // vanished meanwhile fails at this ExecuteQuery instead of at the
                                // delete.
                                Folder fld = ctx.Web.GetFolderByServerRelativeUrl(OldRootFolder);
                                ctx.Load(fld);
                                ctx.ExecuteQuery();
                                fld.DeleteObject();
                                ctx.ExecuteQuery();
                            }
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
                // The log entry carries both paths as extra detail, under a label that differs
                // from the method's name.
                objErrorLog.LogError(ex, "oAuthManager : MoveDocumentInO365", TenantID, LogPriority.High.ToString(), ModuleType.MSOLib.ToString(),
                    LogType.Exception.ToString(), "oldFileUrl:" + OldRootFolder, "newFileUrl:" + newRootFolder);

            }

            // errorMsg is not assigned anywhere in this method, so callers get an empty string
            // whether or not the move succeeded.
            return errorMsg;
           }
        }
}
