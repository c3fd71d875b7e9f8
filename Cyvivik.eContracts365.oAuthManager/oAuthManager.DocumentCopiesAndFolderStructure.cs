/*
 * Moves, overwrites and copies contract documents in a SharePoint site, and renders a library's
 * folders as a tree string. Every public method starts the same way: it reads the tenant's account
 * record, picks the refresh token given to the constructor or else the stored one, puts the client
 * ID and secret on the static TokenHelper, gets a SharePoint access token for the host URL, and
 * opens a ClientContext with that token. Before a file is moved or copied, the folders on its
 * target path are looked up or created level by level, so the target path exists when the move or
 * copy is sent. Each method catches its own failures and writes them through the objErrorLog
 * field, which is created on first use. Callers see only the return value: an empty string, "~"
 * plus a message, false, or the tree text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using System.Threading.Tasks;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        /// <summary>
        /// Writes tplStream into a document, either at its current URL or after moving it to
        /// newFileUrl. It first creates any missing folders along newFileUrl and sets the Editor
        /// field of new folders and of the file to the user found for UserName. Returns an empty
        /// string on success, and also when ctx is null or either URL is empty, in which case
        /// nothing is done. On an exception it returns "~" followed by the message. FolderUrl and
        /// DocumentName are only passed to the error log.
        /// </summary>
        public string ReplaceDocumentInO365(string TenantID, string oldFileUrl, string FolderUrl, string newFileUrl,string DocumentName,Stream tplStream, string UserName)
        {

            // Stays empty unless the catch below sets it, so a failure shows as a leading "~".
            string oAuth = string.Empty;
            try
            {
                 AccountsEntity accountDetail = GetAccountDetail(TenantID);
                 string hostWeb = accountDetail.HostURL;

                 // A refresh token given to the constructor takes precedence over the account's
                 // stored one.
                 string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? accountDetail.RefreshToken : this.refreshToken;

                 // These are static assignments, so the values are set before the token request
                 // below and stay set on TokenHelper for any later use in the process.
                 TokenHelper.ClientId = accountDetail.ClientID;
                 TokenHelper.ClientSecret = accountDetail.ClientSecret;

                 Uri sharePointSiteUrl = new Uri(hostWeb);
                 // Token valid for sharepoint resource only
                 var accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl)).AccessToken;
                 UsersEntity userEntity = null;
                 // The context is disposed when the block ends, and every query below runs through
                 // it.
                 using (ClientContext ctx = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                 {
                     if (ctx != null)
                     {
                         if (!string.IsNullOrEmpty(oldFileUrl) && !string.IsNullOrEmpty(newFileUrl))
                         {
                             Microsoft.SharePoint.Client.Web web = ctx.Web;

                             // Retrieve the file object
                             Microsoft.SharePoint.Client.File docFile = null;

                             Uri uri1 = new Uri(oldFileUrl);
                             // AbsolutePath is percent-encoded, so it is unescaped to get the
                             // server-relative path; "/sites/s/Lib/My%20File.docx" becomes
                             // "/sites/s/Lib/My File.docx".
                             docFile = ctx.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(uri1.AbsolutePath));

                             // Load and execute query
                             ctx.Load(docFile);
                             // The old file must load before any folder work: if it is missing,
                             // the exception goes to the outer catch, and nothing is created or
                             // written.
                             ctx.ExecuteQuery();

                             // Folders are only made when newFileUrl contains hostWeb; otherwise
                             // the code goes straight to saving or moving the file.
                             int index = newFileUrl.IndexOf(hostWeb);
                             if (index > -1)
                             {
                                 string folderName = newFileUrl.Replace(hostWeb, "");
                                 // Example: for newFileUrl = hostWeb + "/Lib/A/B/f.docx",
                                 // folderName is "/Lib/A/B/f.docx" and folders is ["", "Lib", "A",
                                 // "B", "f.docx"]. Index 0 is empty because of the leading slash,
                                 // index 1 is the library, and the last index is the file name.
                                 string[] folders = folderName.Split('/');
                                 // With more than two parts there is at least a library and a file
                                 // name. The loop covers only the parts between them, so with
                                 // exactly three parts no folder is made.
                                 if (folders.Length > 2)
                                 {
                                     Microsoft.SharePoint.Client.Folder newFolder = null;
                                     // The library is loaded first, so a missing library throws
                                     // here before any folder is added.
                                     newFolder = ctx.Web.GetFolderByServerRelativeUrl(folders[1]);
                                     ctx.Load(newFolder);
                                     ctx.ExecuteQuery();
                                     // For the example above, i takes the values 2 and 3, handling
                                     // "A" and then "B". Empty parts, such as those from doubled
                                     // slashes, are skipped.
                                     for (int i = 2; i < folders.Length - 1; i++)
                                     {
                                         if (!string.IsNullOrEmpty(folders[i]))
                                         {
                                             // Only the first folder under the library is looked
                                             // up before it is created. Each deeper level is added
                                             // directly under the folder reached at the level
                                             // before.
                                             if (i == 2)
                                             {
                                                 try
                                                 {
                                                     newFolder = ctx.Web.GetFolderByServerRelativeUrl(folders[1] + "/" + folders[i]);
                                                     ctx.Load(newFolder);
                                                     ctx.ExecuteQuery();
                                                 }
                                                 catch {
                                                     // Reached when loading the first-level folder fails.
                                                     // The library is reloaded and the folder is added
                                                     // under it, then stamped.
                                                     newFolder = ctx.Web.GetFolderByServerRelativeUrl(folders[1]);
                                                     ctx.Load(newFolder);
                                                     ctx.ExecuteQuery();
                                                     newFolder = newFolder.Folders.Add(folders[i]);

                                                     //To Stamp Folder Metadata generated by process - #CEMT-412
                                                     Microsoft.SharePoint.Client.ListItem newFolderItem = newFolder.ListItemAllFields;
                                                     ctx.Load(newFolderItem);

                                                     
                                                     // No query runs between the Add above and the
                                                     // ExecuteQuery below, so the folder creation and
                                                     // these field values go to SharePoint in one round
                                                     // trip.
                                                     newFolderItem["ContractId"] = "Folder";
                                                     // The user is looked up again for each folder
                                                     // created. With no match, only ContractId is set on
                                                     // the folder.
                                                     userEntity = GetUserDetails(TenantID, "", "", UserName);
                                                     if (userEntity != null)
                                                     {
                                                         string O365EmailID = userEntity.O365EmailID;
                                                         // Only addresses that contain "#ext#" get the prefix
                                                         // before becoming a FieldUserValue; other addresses
                                                         // are used as they are.
                                                         if (O365EmailID.Contains("#ext#"))
                                                             O365EmailID = "i:0#.f|membership|" + O365EmailID;
                                                         FieldUserValue userValue = FieldUserValue.FromUser(O365EmailID);
                                                         newFolderItem["Editor"] = userValue;
                                                     }
                                                     newFolderItem.Update();
                                                     ctx.ExecuteQuery();
                                                 }
                                             }
                                             else
                                             {
                                                 // No lookup is done here. The folder is added under
                                                 // newFolder from the level before, and newFolder
                                                 // then points at it for the next level.
                                                 newFolder = newFolder.Folders.Add(folders[i]);

                                                //To Stamp Folder Metadata generated by process - #CEMT-412
                                                Microsoft.SharePoint.Client.ListItem newFolderItem = newFolder.ListItemAllFields;
                                                ctx.Load(newFolderItem);

                                                 newFolderItem["ContractId"] = "Folder";
                                                 // This is the same stamping as in the first-level
                                                 // branch: ContractId and, when a user is found,
                                                 // Editor, sent together with the Add.
                                                 userEntity = GetUserDetails(TenantID, "", "", UserName);
                                                 if (userEntity != null)
                                                 {
                                                     string O365EmailID = userEntity.O365EmailID;
                                                     if (O365EmailID.Contains("#ext#"))
                                                         O365EmailID = "i:0#.f|membership|" + O365EmailID;
                                                     FieldUserValue userValue = FieldUserValue.FromUser(O365EmailID);
                                                     newFolderItem["Editor"] = userValue;
                                                 }
                                                 newFolderItem.Update();
                                                 ctx.ExecuteQuery();
                                             }
                                         }
                                     }
                                 }
                             }

                             
                             // Holds the new content; both branches below read the same tplStream.
                             FileSaveBinaryInformation fileInfo = new FileSaveBinaryInformation();
                             // With the same URL, the content is overwritten where the file is.
                             // Otherwise the move is sent first, and the content is then saved to
                             // the file at its new URL.
                             if (newFileUrl == oldFileUrl)
                             {
                                 fileInfo.ContentStream = tplStream;
                                 docFile.SaveBinary(fileInfo);
                                 ctx.ExecuteQuery();
                             }
                             else
                             {
                                 fileInfo.ContentStream = tplStream;
                                 // The file is loaded again, and then the move is queued on its
                                 // own.
                                 ctx.Load(docFile);
                                 ctx.ExecuteQuery();

                                 // The move is executed before any save, so the file already sits
                                 // at newFileUrl when the content is written. Overwrite replaces a
                                 // file already at that URL.
                                 docFile.MoveTo(newFileUrl, MoveOperations.Overwrite);
                                 ctx.ExecuteQuery();

                                 // The file is fetched again by the unescaped path of newFileUrl,
                                 // so SaveBinary is sent for the file at its new location.
                                 docFile = ctx.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(new Uri(newFileUrl).AbsolutePath));
                                 docFile.SaveBinary(fileInfo);
                                 ctx.ExecuteQuery();
                             }

                             // After either branch, the file is fetched at newFileUrl and its list
                             // item is loaded, so the Editor field can be set in the next steps.
                             uri1 = new Uri(newFileUrl);
                             docFile = ctx.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(uri1.AbsolutePath));
                             ctx.Load(docFile);

                             Microsoft.SharePoint.Client.ListItem item = docFile.ListItemAllFields;
                             ctx.Load(item);
                             ctx.ExecuteQuery();


                             // If no user is found for UserName, Update is still sent, with no
                             // field changed.
                             userEntity = GetUserDetails(TenantID, "", "", UserName);
                             if (userEntity != null)
                             {
                                 string O365EmailID = userEntity.O365EmailID;
                                 if (O365EmailID.Contains("#ext#"))
                                     O365EmailID = "i:0#.f|membership|" + O365EmailID;
                                 FieldUserValue userValue = FieldUserValue.FromUser(O365EmailID);
                                 item["Editor"] = userValue;
                             }
                            // Update only queues the change, and the ExecuteQuery below sends it.
                            // An error there reaches the outer catch after the content has already
                            // been saved.
                            item.Update();

                             ctx.ExecuteQuery();

                         }
                     }
                 }
                
            }
            catch (Exception ex)
            {
                // The "~" prefix marks the returned string as an error message instead of the
                // empty success value.
                oAuth = "~" + ex.Message.ToString();
                if (objErrorLog == null)
                {
                    // objErrorLog is a field of this class. It is created only when it is still
                    // null and is reused after that.
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                // The string array carries the inputs being processed, so the log entry shows
                // which document failed.
                objErrorLog.LogError(ex, "oAuthManager : ReplaceDocumentInO365", TenantID, ErrorLogManager.LogPriority.High.ToString(), ErrorLogManager.ModuleType.oAuthManager.ToString(), ErrorLogManager.LogType.Error.ToString(), new string[] { oldFileUrl, FolderUrl, newFileUrl, DocumentName, UserName });

            }
            return oAuth;
        }


        /// <summary>
        /// Moves each document in UnTaggedDocs from DocumentURL to FullControllPermission, creating
        /// the folders of the target path first. Documents in a batch run in parallel, each with
        /// its own ClientContext, and the calling thread pauses between batches. The method always
        /// returns an empty string, because errors are logged and not returned.
        /// </summary>
        public string MoveDocumentOnContractAreaChange(string TenantID, List<DocPermissionUpdate> UnTaggedDocs)
        {
            string oAuth = string.Empty;
            // Index of the first document of the next batch. It grows by 100 on each pass, and it
            // can move past the end of the list.
            int offset = 0;
            AccountsEntity accountDetail;
            try
            {
                accountDetail = GetAccountDetail(TenantID);
                string hostWeb = accountDetail.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? accountDetail.RefreshToken : this.refreshToken;

                TokenHelper.ClientId = accountDetail.ClientID;
                TokenHelper.ClientSecret = accountDetail.ClientSecret;

                Uri sharePointSiteUrl = new Uri(hostWeb);
                // Token valid for sharepoint resource only
                var accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl)).AccessToken;


                // A do-while runs at least once. With an empty list, one empty batch is processed,
                // offset becomes 100, and the loop ends without a pause.
                do
                {
                    // execute in batches of 100
                    IEnumerable<DocPermissionUpdate> limiteddocs = UnTaggedDocs.Skip(offset).Take(100).ToArray();
                    // With 250 documents, the passes start at offsets 0, 100 and 200. Offset ends
                    // at 300, and the pause comes only after the first two passes.
                    offset += 100;


                    // Parallel.ForEach returns only when every document of the batch has been
                    // handled, so batches never overlap. Each iteration opens its own context with
                    // the shared access token.
                    Parallel.ForEach(limiteddocs, (UnTaggedDoc) =>
                    {
                        using (ClientContext ctx = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                        {
                            if (ctx != null)
                            {
                                // Errors are caught per document, so one failed move is logged
                                // while the rest of the batch and later batches still run.
                                try
                                {
                                    // Documents with no URL, no target, or a target equal to their
                                    // current URL are skipped.
                                    if (!string.IsNullOrEmpty(UnTaggedDoc.DocumentURL) && !string.IsNullOrEmpty(UnTaggedDoc.FullControllPermission) && UnTaggedDoc.DocumentURL != UnTaggedDoc.FullControllPermission)
                                    {
                                        Microsoft.SharePoint.Client.Web web = ctx.Web;

                                        // Retrieve the file object
                                        Microsoft.SharePoint.Client.File docFile = null;

                                        Uri uri1 = new Uri(UnTaggedDoc.DocumentURL);
                                        docFile = ctx.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(uri1.AbsolutePath));

                                        // Load and execute query
                                        ctx.Load(docFile);
                                        // The source file is loaded first, so a missing source
                                        // fails before any folder is created for it.
                                        ctx.ExecuteQuery();

                                        // Assumes FullControllPermission begins with hostWeb +
                                        // "/". The first part is the library. The parts between
                                        // the library and the file name are the folders to make,
                                        // on paths relative to the site as CreateFolderNotExist takes them.
                                        string target = UnTaggedDoc.FullControllPermission.Replace(hostWeb + "/", "");
                                        // Example: target "Lib/A/B/f.docx" splits into ["Lib",
                                        // "A", "B", "f.docx"]. CreateFolderNotExist is then called
                                        // with "Lib/A" and after that "Lib/A/B", and never with
                                        // the library alone or with the file name.
                                        string[] folders = target.Split('/');
                                        target = folders.First();
                                        for (int i = 1; i < folders.Length - 1; i++)
                                        {
                                            // Target is extended with each part, so every call
                                            // receives the growing nested path.
                                            target += "/" + folders[i];
                                            CreateFolderNotExist(ctx, target);
                                        }

                                        ctx.Load(docFile);
                                        ctx.ExecuteQuery();
                                        // Overwrite replaces any file already at the target URL.
                                        docFile.MoveTo(UnTaggedDoc.FullControllPermission, MoveOperations.Overwrite);
                                        ctx.ExecuteQuery();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (objErrorLog == null)
                                    {
                                        objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                                    }
                                    // Logs the source and target URLs of the failing document.
                                    objErrorLog.LogError(ex, "oAuthManager : MoveDocumentOnContractAreaChange", TenantID, ErrorLogManager.LogPriority.High.ToString(), ErrorLogManager.ModuleType.oAuthManager.ToString(), ErrorLogManager.LogType.Error.ToString(), new string[] { UnTaggedDoc.DocumentURL, UnTaggedDoc.FullControllPermission });

                                }
                            }
                        }


                    });


                    // wait for 30 seconds
                    if (offset < UnTaggedDocs.Count())
                    {
                        // Blocks the calling thread for the pause. The check above skips the pause
                        // after the final batch.
                        Task.Delay(30000).Wait();
                    }

                }
                while (offset < UnTaggedDocs.Count());

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                // Reached for failures outside the per-document catch, such as the account lookup
                // or the token request. Batches that have not started by then are not processed.
                objErrorLog.LogError(ex, "oAuthManager : MoveDocumentOnContractAreaChange", TenantID, ErrorLogManager.LogPriority.High.ToString(), ErrorLogManager.ModuleType.oAuthManager.ToString(), ErrorLogManager.LogType.Error.ToString(), new string[] { "" });

            }
            return oAuth;
        }

        /// <summary>
        /// Copies the file at oldDocumentURL to newDocumentURL after creating the folders of the
        /// target path. Returns true only when the copy has been executed. Returns false when
        /// oldDocumentURL is empty, when ctx is null, or when any step throws.
        /// </summary>
        public bool CopyDocumentInO365(string TenantID, string oldDocumentURL, string newDocumentURL)
        {

            bool success = false;
            try
            {
                AccountsEntity accountDetail = GetAccountDetail(TenantID);
                string hostWeb = accountDetail.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? accountDetail.RefreshToken : this.refreshToken;

                TokenHelper.ClientId = accountDetail.ClientID;
                TokenHelper.ClientSecret = accountDetail.ClientSecret;

                Uri sharePointSiteUrl = new Uri(hostWeb);
                // Token valid for sharepoint resource only
                var accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl)).AccessToken;

                string newFileUrl = newDocumentURL;
                // Trace: for newDocumentURL = hostWeb + "/Lib/A/B/f.docx", this gives
                // "Lib/A/B/f.docx". The last part contains a dot, so it is treated as the file
                // name and removed, which leaves "Lib/A/B".
                string folderStructure = newFileUrl.Replace(accountDetail.HostURL, "").TrimStart('/');
                List<string> lstURL = folderStructure.Split('/').ToList();
                // Only the last part is tested for a dot. A last part with no dot is kept and
                // treated as a folder.
                if (folderStructure.Split('/').Last().Contains('.'))
                    lstURL.Remove(folderStructure.Split('/').Last());
                folderStructure = string.Join("/", lstURL.ToArray());


                using (ClientContext ctx = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                {
                    if (ctx != null)
                    {

                        Microsoft.SharePoint.Client.Folder newFolder = null;

                        // Trims again, since an empty last part (from a URL ending in "/") leaves
                        // a trailing slash after the join. An empty result means no folder work is
                        // done.
                        folderStructure = folderStructure.TrimStart('/').TrimEnd('/');
                        if (!string.IsNullOrEmpty(folderStructure))
                        {
                            string[] folders = folderStructure.Split('/');
                            // The first part is the library. It is loaded so that a missing
                            // library throws before anything is added.
                            newFolder = ctx.Web.GetFolderByServerRelativeUrl(folders.First());
                            ctx.Load(newFolder);
                            ctx.ExecuteQuery();
                            // Parts are matched by name: a part equal to the first one is skipped,
                            // and a part equal to folders[1] takes the look-up-or-create path.
                            // Every other part is added under the folder reached before it.
                            foreach (string folder in folders)
                            {
                                if (!string.IsNullOrEmpty(folder) && folder != folders.First())
                                {
                                    if (folder == folders[1])
                                    {
                                        try
                                        {
                                            newFolder = ctx.Web.GetFolderByServerRelativeUrl(folders.First() + "/" + folder);
                                            ctx.Load(newFolder);
                                            ctx.ExecuteQuery();
                                        }
                                        catch(Exception)
                                        {
                                            newFolder = ctx.Web.GetFolderByServerRelativeUrl(folders.First());
                                            ctx.Load(newFolder);
                                            ctx.ExecuteQuery();
                                            newFolder = newFolder.Folders.Add(folder);
                                            ctx.ExecuteQuery();
                                        }
                                    }
                                    else
                                    {
                                        // Executed at once, so each deeper level is created in its
                                        // own round trip, under the folder made just before.
                                        newFolder = newFolder.Folders.Add(folder);
                                        ctx.ExecuteQuery();
                                    }

                                }
                            }



                        }


                        Microsoft.SharePoint.Client.File docFile = null;
                        // With an empty oldDocumentURL, the folders are still created, but nothing
                        // is copied and false is returned.
                        if (!string.IsNullOrEmpty(oldDocumentURL))
                        {
                            Uri uri1 = new Uri(oldDocumentURL);
                            docFile = ctx.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(uri1.AbsolutePath));
                            ctx.Load(docFile);
                            ctx.ExecuteQuery();
                            if (docFile != null)
                            {
                                // The true argument lets CopyTo overwrite a file already at
                                // newDocumentURL. success is set only after the copy query has
                                // run.
                                docFile.CopyTo(newDocumentURL, true);
                                ctx.ExecuteQuery();
                                success = true;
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
                // Logs both URLs with labels, and the method then returns false.
                objErrorLog.LogError(ex, "oAuthManager : CopyDocumentInO365", TenantID, ErrorLogManager.LogPriority.High.ToString(), ErrorLogManager.ModuleType.oAuthManager.ToString(), ErrorLogManager.LogType.Error.ToString(), new string[] { "oldDocumentURL:" + oldDocumentURL, "newDocumentURL:" + newDocumentURL });
            }
            return success;
        }

        /// <summary>
        /// Takes the same steps and gives the same results as CopyDocumentInO365. The folder loop
        /// differs only in that it loads the current folder before each deeper Add.
        /// </summary>
        public bool CopyDocumentAndMetadataInO365(string TenantID, string oldDocumentURL, string newDocumentURL)
        {

            bool success = false;
            try
            {
                AccountsEntity accountDetail = GetAccountDetail(TenantID);
                string hostWeb = accountDetail.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? accountDetail.RefreshToken : this.refreshToken;

                TokenHelper.ClientId = accountDetail.ClientID;
                TokenHelper.ClientSecret = accountDetail.ClientSecret;

                Uri sharePointSiteUrl = new Uri(hostWeb);
                // Token valid for sharepoint resource only
                var accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl)).AccessToken;

                string newFileUrl = newDocumentURL;
                // The same file-name removal applies here: "Lib/A/B/f.docx" becomes "Lib/A/B",
                // while a last part with no dot stays as a folder.
                string folderStructure = newFileUrl.Replace(accountDetail.HostURL, "").TrimStart('/');
                List<string> lstURL = folderStructure.Split('/').ToList();
                if (folderStructure.Split('/').Last().Contains('.'))
                    lstURL.Remove(folderStructure.Split('/').Last());
                folderStructure = string.Join("/", lstURL.ToArray());


                using (ClientContext ctx = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                {
                    if (ctx != null)
                    {

                        Microsoft.SharePoint.Client.Folder newFolder = null;

                        folderStructure = folderStructure.TrimStart('/').TrimEnd('/');
                        if (!string.IsNullOrEmpty(folderStructure))
                        {
                            string[] folders = folderStructure.Split('/');
                            newFolder = ctx.Web.GetFolderByServerRelativeUrl(folders.First());
                            ctx.Load(newFolder);
                            ctx.ExecuteQuery();
                            foreach (string folder in folders)
                            {
                                if (!string.IsNullOrEmpty(folder) && folder != folders.First())
                                {
                                    if (folder == folders[1])
                                    {
                                        // The second level is loaded; if it is missing, the load
                                        // throws and the catch creates it, as CopyDocumentInO365 does.
                                        try
                                        {
                                            newFolder = ctx.Web.GetFolderByServerRelativeUrl(folders.First() + "/" + folder);
                                            ctx.Load(newFolder);
                                            ctx.ExecuteQuery();
                                        }
                                        catch(Exception)
                                        {
                                            newFolder = ctx.Web.GetFolderByServerRelativeUrl(folders.First());
                                            ctx.Load(newFolder);
                                            ctx.ExecuteQuery();
                                            newFolder = newFolder.Folders.Add(folder);
                                            ctx.ExecuteQuery();
                                        }
                                    }
                                    else
                                    {
                                        // Each deeper folder is added under the folder made before
                                        // it. For example, for "Docs/A/B/C", "B" goes under "A" and
                                        // "C" under "B".
                                        ctx.Load(newFolder);
                                        // This load runs before every deeper Add, including when
                                        // the folder before it was just created by Add.
                                        ctx.ExecuteQuery();
                                        newFolder = newFolder.Folders.Add(folder);
                                        ctx.ExecuteQuery();

                                    }

                                }
                            }



                        }


                        Microsoft.SharePoint.Client.File docFile = null;
                        if (!string.IsNullOrEmpty(oldDocumentURL))
                        {
                            Uri uri1 = new Uri(oldDocumentURL);
                            docFile = ctx.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(uri1.AbsolutePath));
                            ctx.Load(docFile);
                            ctx.ExecuteQuery();
                            if (docFile != null)
                            {
                                docFile.CopyTo(newDocumentURL, true);
                                ctx.ExecuteQuery();
                                // true only after the copy has run. Every earlier failure goes to
                                // the catch, which leaves it false.
                                success = true;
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
                // Logs both URLs, and the method then returns false.
                objErrorLog.LogError(ex, "oAuthManager : CopyDocumentInO365", TenantID, ErrorLogManager.LogPriority.High.ToString(), ErrorLogManager.ModuleType.oAuthManager.ToString(), ErrorLogManager.LogType.Error.ToString(), new string[] { "oldDocumentURL:" + oldDocumentURL, "newDocumentURL:" + newDocumentURL });
            }
            return success;
        }

        /// <summary>
        /// Builds a JSON-like tree for the library, using single-quoted keys and values. Quotes and
        /// backslashes in names and URLs are escaped. Returns "" on any failure.
        /// </summary>
        public string GetFolderStructure(string TenantID, string docLibraryName)
        {
            string folderStructure = string.Empty;
            try
            {
                AccountsEntity accountDetail = GetAccountDetail(TenantID);
                string hostWeb = accountDetail.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? accountDetail.RefreshToken : this.refreshToken;

                TokenHelper.ClientId = accountDetail.ClientID;
                TokenHelper.ClientSecret = accountDetail.ClientSecret;

                Uri sharePointSiteUrl = new Uri(hostWeb);
                // Token valid for sharepoint resource only
                var accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl)).AccessToken;

                using (ClientContext ctx = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                {
                    if (ctx != null)
                    {
                        // docLibraryName is used as a server-relative folder path, so it must name
                        // the library's folder in the site. If that folder is missing, the query
                        // throws and the catch runs.
                        Microsoft.SharePoint.Client.Folder assignedLibrary = ctx.Web.GetFolderByServerRelativeUrl(docLibraryName);
                        ctx.Load(assignedLibrary);
                        ctx.ExecuteQuery();
                        
                        // The root node carries the given name and the ServerRelativeUrl loaded
                        // above. For library "Lib" it begins as {'Folder': 'Lib','FolderURL': '
                        // followed by that URL, then ','childrenData': [.
                        folderStructure = "{'Folder': '" + EscapeTreeText(docLibraryName) + "','FolderURL': '" + EscapeTreeText(assignedLibrary.ServerRelativeUrl) + "',";
                        folderStructure += "'childrenData': [";

                        // GetSubFolderStructure builds the child entries for the same library path
                        // through the same context, and its text is placed as is between the
                        // brackets.
                        folderStructure += GetSubFolderStructure(ctx, docLibraryName);

                        // Closes the children array and the root object.
                        folderStructure += "]}";
                    }
                }

            }
            catch (Exception ex)
            {
                
                if (objErrorLog == null)
                {
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : GetFolderStructure", TenantID, ErrorLogManager.LogPriority.High.ToString(), ErrorLogManager.ModuleType.oAuthManager.ToString(), ErrorLogManager.LogType.Error.ToString(), new string[] { docLibraryName });
            }
            return folderStructure;
        }

        /// <summary>
        /// Builds the same kind of tree as GetFolderStructure, but with the keys 'name', 'id' and
        /// 'children'. Here 'id' holds the folder's server-relative URL, and the children text
        /// comes from GetSubFolderStructureJqTree.
        /// </summary>
        public string GetFolderStructureJqTree(string TenantID, string docLibraryName)
        {
            string folderStructure = string.Empty;
            try
            {
                AccountsEntity accountDetail = GetAccountDetail(TenantID);
                string hostWeb = accountDetail.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? accountDetail.RefreshToken : this.refreshToken;

                TokenHelper.ClientId = accountDetail.ClientID;
                TokenHelper.ClientSecret = accountDetail.ClientSecret;

                Uri sharePointSiteUrl = new Uri(hostWeb);
                // Token valid for sharepoint resource only
                var accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl)).AccessToken;

                using (ClientContext ctx = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                {
                    if (ctx != null)
                    {
                        // As in GetFolderStructure, the library name is used as a server-relative
                        // path, and a missing folder throws into the catch.
                        Microsoft.SharePoint.Client.Folder assignedLibrary = ctx.Web.GetFolderByServerRelativeUrl(docLibraryName);
                        ctx.Load(assignedLibrary);
                        ctx.ExecuteQuery();

                        folderStructure = "{'name': '" + EscapeTreeText(docLibraryName) + "','id': '" + EscapeTreeText(assignedLibrary.ServerRelativeUrl) + "',";
                        folderStructure += "'children': [";

                        // The child text is placed as is inside the 'children' array.
                        folderStructure += GetSubFolderStructureJqTree(ctx, docLibraryName);

                        folderStructure += "]}";
                    }
                }

            }
            catch (Exception ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                // Logs the library name. The method then returns whatever folderStructure holds at
                // that point.
                objErrorLog.LogError(ex, "oAuthManager : GetFolderStructureJqTree", TenantID, ErrorLogManager.LogPriority.High.ToString(), ErrorLogManager.ModuleType.oAuthManager.ToString(), ErrorLogManager.LogType.Error.ToString(), new string[] { docLibraryName });
            }
            return folderStructure;
        }

    }
}
