/*
 * Uploads a document into a SharePoint Online library folder for an import and stamps its list
 * item with contract metadata and status icons. It gets an access token from the tenant record,
 * opens a client context on the tenant host, and resolves the library folder from LocationURL. It
 * then walks or creates the folders named in FolderName. For a .docx file it turns on Word
 * revision tracking with the Open XML SDK before uploading; this happens through Azure local
 * storage when running in a role, otherwise in memory. The method returns the file's absolute
 * address, or an empty string on any failure, and logs errors through the lazily created shared
 * objErrorLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Web;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using System.Security.Cryptography.X509Certificates;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens;
using Microsoft.Azure.ActiveDirectory.GraphClient;

using System.Security;
using System.Security.Principal;
using System.Xml.Serialization;

using Microsoft.Azure;
using Microsoft.SharePoint.Client;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.ServiceRuntime;
using System.Net.Http;
using System.Net.Http.Headers;

using Cyvivik.eContracts365.ErrorLogManager;

using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.SharePoint.Client.Utilities;
using Microsoft.SharePoint.Client.Taxonomy;

using ListItem = Microsoft.SharePoint.Client.ListItem;

namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        /// <summary>
        /// Upload And Create a Document in the profided library Path using SharePoint Online library
        /// </summary>
        /// <param name="TenantID">Pass org ID</param>
        /// <param name="ContractID">Pass An Integer ID </param>
        /// <param name="LocationURL">Sub Folder Name that need to be appened to SharePoint URL</param>
        /// <param name="DocumentName">Document that need to be created in that SharePoint library--WIith Extension</param>
        /// <param name="docEntity">Document Table Entity parameter</param>
        public string UploadDocumentInO365Import(string TenantID, string ContractID, string LocationURL, string FolderName, string DocumentName, Stream tplStream, DocumentEntity docEntity, AccountsEntity ltTenant, UsersEntity userdet1)
        {
            // Stays empty on every path that does not reach the upload, including a null context
            // or an empty LocationURL after trimming, so an empty result means nothing was
            // uploaded.
            string url = string.Empty;
            try
            {
                // The tenant host is both the token audience and the start of the returned
                // address.
                var SPOHostUrl = ltTenant.HostURL;

                #region Verify Refresh Token Exisit

                // A refresh token given to the constructor takes precedence over the tenant's
                // stored one. Only the client credentials are replaced on every call; they are set
                // on TokenHelper and used for the token under a lock.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? ltTenant.RefreshToken : this.refreshToken;


                // pass the import's SharePoint Client id and Access Key
                var targetUri = new Uri(SPOHostUrl);
                // The token must be obtained before the context is created because the context
                // carries it on every request.
                string accessToken = GetAccessTokenWithCredentials(ltTenant, refreshToken, targetUri);

                #endregion

                // The context is disposed when the block ends; if it is null the method skips all
                // work and returns the empty url.
                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(targetUri.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        // RequestTimeout is in milliseconds, so 4,000,000 allows about 66.7
                        // minutes per request, which leaves room for large uploads.
                        clientContext.RequestTimeout = 4000000;
                        Web web = clientContext.Web; // fetch the client context web object 
                        Folder fldr = null;

                        // Strips the last slash and then the first one, turning "/Lib/" into
                        // "Lib". A value with a single slash, such as "Lib/", leaves no slash for
                        // the second Remove, which then throws with index -1; the outer catch
                        // turns that into an empty result.
                        LocationURL = LocationURL.Remove(LocationURL.LastIndexOf("/"), 1);
                        LocationURL = LocationURL.Remove(LocationURL.IndexOf("/"), 1);

                        // "//" trims to an empty string, so nothing is uploaded and the result
                        // stays empty.
                        if (!string.IsNullOrEmpty(LocationURL))
                        {

                            string siteURL = string.Empty;

                            // The cloud setting wins over web.config AppSettings. If neither is
                            // set, siteURL stays empty and the icon links below become
                            // site-relative paths such as "/Content/Images/link_green.png".
                            if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                                siteURL = CloudConfigurationManager.GetSetting("SiteUrl");
                            else if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                                siteURL = Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));

                            // The returned address grows alongside the folder walk, so host +
                            // "/Lib" plus FolderName "A/B" and "c.docx" ends as host +
                            // "/Lib/A/B/c.docx".
                            url = SPOHostUrl + "/" + LocationURL;
                            // Executing the load here makes a missing library fail early, before
                            // any folder is created.
                            fldr = clientContext.Web.GetFolderByServerRelativeUrl(LocationURL);
                            clientContext.Load(fldr);
                            clientContext.ExecuteQuery();




                            if (!string.IsNullOrEmpty(FolderName))
                            {
                                // Only the first path segment must already exist; each later one
                                // is created under the folder resolved just before it.
                                if (FolderName.Contains('/'))
                                {
                                    // make sub folders
                                    var arrSubFolderPath = FolderName.Split('/').Where(x => !string.IsNullOrEmpty(x.TrimStart(' '))).Select(x => x.Trim()).ToArray();
                                    
                                    foreach (var subFoldername in arrSubFolderPath)
                                    {
                                        if (!string.IsNullOrEmpty(subFoldername))
                                        {
                                            // The first segment is loaded as an existing folder
                                            // beneath the library; if it does not exist,
                                            // ExecuteQuery throws and the whole call returns
                                            // empty.
                                            if (subFoldername == arrSubFolderPath.FirstOrDefault())
                                            {
                                                // existing library ~ root folder
                                                fldr = clientContext.Web.GetFolderByServerRelativeUrl(LocationURL + "/" + subFoldername);
                                                clientContext.Load(fldr);
                                                clientContext.ExecuteQuery();

                                                url = url + "/" + subFoldername;
                                            }
                                            else
                                            {
                                                // create a sub folder
                                                fldr = fldr.Folders.Add(subFoldername);
                                                // The new folder's list item and parent list are
                                                // loaded so that fields can be written to it in the
                                                // same context.
                                                ListItem folderItem = fldr.ListItemAllFields;
                                                clientContext.Load(folderItem);
                                                List folderList = folderItem.ParentList;
                                                clientContext.Load(folderList);
                                                clientContext.ExecuteQuery();

                                                var folderFields = clientContext.LoadQuery(folderList.Fields);
                                                clientContext.ExecuteQuery();


                                                // Folder items get the marker "Folder" in
                                                // ContractId, which sets them apart from document
                                                // items, which hold a real ID or an empty string.
                                                folderItem["ContractId"] = "Folder";

                                                // Without a user, Editor is left to whatever the
                                                // server assigns.
                                                if (userdet1 != null)
                                                {
                                                    var curuser = userdet1.O365EmailID;
                                                    // Guest accounts whose address contains "#ext#" are
                                                    // prefixed with the claims login form; all other
                                                    // addresses go to FromUser unchanged.
                                                    if (curuser.Contains("#ext#"))
                                                        curuser = "i:0#.f|membership|" + curuser;

                                                    FieldUserValue fileuser = FieldUserValue.FromUser(curuser);
                                                    folderItem["Editor"] = fileuser;
                                                }

                                                // Update only queues the change; the ExecuteQuery
                                                // that follows sends the field values to the server.
                                                folderItem.Update();
                                                clientContext.ExecuteQuery();

                                                url = url + "/" + subFoldername;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Loading a missing folder throws, so this try decides between
                                    // reusing an existing folder and creating a new one.
                                    try
                                    {
                                        // If the folder exists, it is used as is, and its
                                        // ContractId and Editor are not touched.
                                        fldr = clientContext.Web.GetFolderByServerRelativeUrl(LocationURL + "/" + FolderName);
                                        clientContext.Load(fldr);
                                        clientContext.ExecuteQuery();
                                        url = url + "/" + FolderName;
                                    }
                                    catch (Exception ex)
                                    {
                                        // fldr still points to the folder that failed to load, so
                                        // it is pointed back at the library folder before the new
                                        // folder is added beneath it.
                                        fldr = clientContext.Web.GetFolderByServerRelativeUrl(LocationURL);
                                        clientContext.Load(fldr);
                                        clientContext.ExecuteQuery();

                                        // This creation path repeats the tagging used for nested
                                        // folders: ContractId "Folder" plus Editor.
                                        fldr = fldr.Folders.Add(FolderName);
                                        ListItem folderItem = fldr.ListItemAllFields;
                                        clientContext.Load(folderItem);
                                        List folderList = folderItem.ParentList;
                                        clientContext.Load(folderList);
                                        clientContext.ExecuteQuery();

                                        var folderFields = clientContext.LoadQuery(folderList.Fields);
                                        clientContext.ExecuteQuery();


                                        folderItem["ContractId"] = "Folder";

                                        if (userdet1 != null)
                                        {
                                            var curuser = userdet1.O365EmailID;
                                            if (curuser.Contains("#ext#"))
                                                curuser = "i:0#.f|membership|" + curuser;
                                            FieldUserValue fileuser = FieldUserValue.FromUser(curuser);
                                            folderItem["Editor"] = fileuser;
                                        }

                                        folderItem.Update();
                                        clientContext.ExecuteQuery();

                                        url = url + "/" + FolderName;
                                    }
                                }
                            }

                            // Avoids a double slash when the address already ends with one before
                            // the file name is appended.
                            var ch = url.Substring(url.Length - 1);
                            if (ch == "/")
                            {
                                url += DocumentName;
                            }
                            else
                            {
                                url = url + "/" + DocumentName;
                            }

                            // economic way of adding document contents
                            FileCreationInformation newFile = new FileCreationInformation();
                            // The extension is the text after the last dot, trimmed and
                            // lowercased, so "Deal.DOCX " counts as docx; a name with no dot is
                            // compared as a whole and falls to the plain upload.
                            string[] arrayDocument = DocumentName.Split('.');
                            byte[] fileInbytes = null;

                            clientContext.ExecuteQuery();

                            if (arrayDocument.Last().Trim().ToLower() == "docx")
                            {
                                // Copies the template from its current position in 64 KiB chunks,
                                // so a caller that has already read part of the stream uploads
                                // only the rest.
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    byte[] b = new byte[65536];
                                    int i = 0;
                                    while ((i = tplStream.Read(b, 0, b.Length)) > 0)
                                    {
                                        ms.Write(b, 0, i);
                                    }
                                    ms.Seek(0, SeekOrigin.Begin);
                                    fileInbytes = ms.ToArray();
                                }
                                // Used only by the role branch, which writes it to disk.
                                MemoryStream mstream = new MemoryStream(fileInbytes);
                                try
                                {
                                    // True only when running inside an Azure role; in that case
                                    // the edit goes through the role's declared local storage
                                    // resource.
                                    if (RoleEnvironment.IsAvailable)
                                    {
                                        // Working Path for Cloud
                                        LocalResource localResource = RoleEnvironment.GetLocalResource(
                                        "CyvivikLocalStorage");

                                        // RootPath is concatenated with the file name, not
                                        // combined with it, so the result relies on RootPath
                                        // ending in a separator. Because RootPath is an absolute
                                        // path, Path.Combine returns it unchanged and ignores
                                        // CurrentDirectory. Each upload uses its own file.
                                        string localFilePath = Path.Combine(Environment.CurrentDirectory,
                                        localResource.RootPath + Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(DocumentName));

                                        // FileMode.Create truncates any file that already exists
                                        // at this path before the bytes are written.
                                        var fileStream = new FileStream(localFilePath, FileMode.Create, FileAccess.Write);
                                        mstream.WriteTo(fileStream);
                                        // The write handle must be closed before the file is
                                        // reopened below, or the second open would collide with
                                        // it.
                                        fileStream.Close();
                                        mstream.Close();

                                        Stream fsource = new FileStream(localFilePath, FileMode.Open);
                                        // Opened as editable so the settings change is saved back
                                        // into the file on disk when the document is disposed.
                                        using (WordprocessingDocument wSource = WordprocessingDocument.Open(fsource, true))
                                        {
                                            // Turn on revision tracking.
                                            TrackRevisions changeID = new TrackRevisions() { Val = new OnOffValue(true) };
                                            // A document without a settings part gets a new one,
                                            // so the following Settings access has a part to work
                                            // on.
                                            if (wSource.MainDocumentPart.DocumentSettingsPart == null)
                                                wSource.MainDocumentPart.AddNewPart<DocumentSettingsPart>();

                                            // If the Settings part does not exist, add it.
                                            if (wSource.MainDocumentPart.DocumentSettingsPart.Settings == null)
                                                wSource.MainDocumentPart.DocumentSettingsPart.Settings = new Settings();

                                            // Adds a trackRevisions element so that Word records
                                            // later edits as tracked changes.
                                            wSource.MainDocumentPart.DocumentSettingsPart.Settings.AppendChild(changeID);
                                            wSource.MainDocumentPart.DocumentSettingsPart.Settings.Save();
                                        }
                                        // The package must be closed before ReadAllBytes, or the
                                        // file would still be locked and the saved changes might
                                        // not be flushed.
                                        fsource.Close();

                                        // The edited bytes are read back and the temporary file is
                                        // deleted, so the upload does not depend on local disk
                                        // afterwards.
                                        byte[] tempFileInBytes = System.IO.File.ReadAllBytes(localFilePath);
                                        System.IO.File.Delete(localFilePath);

                                        Stream strUpload = new MemoryStream(tempFileInBytes);
                                        newFile.ContentStream = strUpload;

                                    }
                                    else
                                    {
                                        // Same edit as the role branch, done in memory on an
                                        // expandable copy so the package can grow when parts are
                                        // added.
                                        var fList = new MemoryStream();
                                        fList.Write(fileInbytes, 0, fileInbytes.Length);
                                        using (WordprocessingDocument wSource = WordprocessingDocument.Open(fList, true))
                                        {
                                            // Turn on revision tracking.
                                            TrackRevisions changeID = new TrackRevisions() { Val = new OnOffValue(true) };
                                            if (wSource.MainDocumentPart.DocumentSettingsPart == null)
                                                wSource.MainDocumentPart.AddNewPart<DocumentSettingsPart>();

                                            // If the Settings part does not exist, add it.
                                            if (wSource.MainDocumentPart.DocumentSettingsPart.Settings == null)
                                                wSource.MainDocumentPart.DocumentSettingsPart.Settings = new Settings();

                                            wSource.MainDocumentPart.DocumentSettingsPart.Settings.AppendChild(changeID);
                                            wSource.MainDocumentPart.DocumentSettingsPart.Settings.Save();
                                        }
                                        // Rewinds because the upload reads from the current
                                        // position, which is at the end after the edit.
                                        fList.Seek(0, SeekOrigin.Begin);

                                        newFile.ContentStream = fList;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Fallback when the local-storage path fails: it repeats the
                                    // in-memory edit. If that also fails, the untouched bytes are
                                    // uploaded with no revision tracking. In both cases
                                    // the first exception is logged and the upload goes ahead.
                                    try
                                    {
                                        var tempStream = new MemoryStream();
                                        tempStream.Write(fileInbytes, 0, fileInbytes.Length);
                                        using (WordprocessingDocument wSource = WordprocessingDocument.Open(tempStream, true))
                                        {
                                            // Turn on revision tracking.
                                            TrackRevisions changeID = new TrackRevisions() { Val = new OnOffValue(true) };
                                            if (wSource.MainDocumentPart.DocumentSettingsPart == null)
                                                wSource.MainDocumentPart.AddNewPart<DocumentSettingsPart>();

                                            // If the Settings part does not exist, add it.
                                            if (wSource.MainDocumentPart.DocumentSettingsPart.Settings == null)
                                                wSource.MainDocumentPart.DocumentSettingsPart.Settings = new Settings();

                                            wSource.MainDocumentPart.DocumentSettingsPart.Settings.AppendChild(changeID);
                                            wSource.MainDocumentPart.DocumentSettingsPart.Settings.Save();
                                        }
                                        tempStream.Seek(0, SeekOrigin.Begin);

                                        newFile.ContentStream = tempStream;

                                        // The error log is created on first use and then shared by
                                        // later calls on this instance.
                                        if (objErrorLog == null)
                                        {
                                            objErrorLog = new eContracts365ErrorLog();
                                        }

                                        objErrorLog.LogError(ex, "oAuthManager : UploadDocumentInO365", TenantID,
                                            LogPriority.HIGH.ToString(),
                                            ModuleType.OAUTHMANAGER.ToString(), LogType.FILES.ToString(),
                                            new string[] { "ContractID:" + ContractID, "LocationURL:" + LocationURL, "FolderName :" + FolderName, "DocumentName:" + DocumentName });
                                    }
                                    catch
                                    {
                                        // The untouched bytes are uploaded from a new stream, as
                                        // mstream may have been closed in the role branch.
                                        newFile.ContentStream = new MemoryStream(fileInbytes);
                                        if (objErrorLog == null)
                                        {
                                            objErrorLog = new eContracts365ErrorLog();
                                        }

                                        // The "Inside" label marks the case where the in-memory
                                        // retry also failed and the unedited file was uploaded.
                                        objErrorLog.LogError(ex, "oAuthManager : UploadDocumentInO365Inside", TenantID,
                                            LogPriority.HIGH.ToString(),
                                            ModuleType.OAUTHMANAGER.ToString(), LogType.FILES.ToString(),
                                            new string[] { "ContractID:" + ContractID, "LocationURL:" + LocationURL, "FolderName :" + FolderName, "DocumentName:" + DocumentName });
                                    }
                                }

                            }
                            else
                            {
                                // Non-docx files are sent unchanged from the start of the caller's
                                // stream, which therefore must be seekable; otherwise Seek throws
                                // and the call returns empty.
                                tplStream.Seek(0, SeekOrigin.Begin);
                                newFile.ContentStream = tplStream;
                            }

                            // An existing file with the same name in the target folder is replaced
                            // instead of making the call fail.
                            newFile.Overwrite = true;
                            // The name is relative to fldr, which is the deepest folder resolved
                            // above, or the library folder itself when FolderName is empty.
                            newFile.Url = DocumentName;
                            // The file is loaded and executed first so that its list item exists
                            // before metadata is written to it.
                            Microsoft.SharePoint.Client.File uploadFile = fldr.Files.Add(newFile);
                            clientContext.Load(uploadFile);
                            clientContext.ExecuteQuery();

                            ListItem item = uploadFile.ListItemAllFields;
                            clientContext.Load(item);
                            List list = item.ParentList;
                            clientContext.Load(list);
                            clientContext.ExecuteQuery();

                            var flds = clientContext.LoadQuery(list.Fields);
                            clientContext.ExecuteQuery();

                            // A real contract ID gets the green link icon; an empty ID or "0"
                            // clears ContractId and gets the yellow icon.
                            if (!string.IsNullOrEmpty(ContractID) && Convert.ToString(ContractID) != "0")
                            {
                                item["ContractId"] = ContractID;

                                FieldUrlValue fieldLinkValue = new FieldUrlValue();
                                fieldLinkValue.Description = "";
                                fieldLinkValue.Url = siteURL + "/Content/Images/link_green.png";
                                item["Link"] = fieldLinkValue;
                            }
                            else
                            {
                                item["ContractId"] = "";

                                FieldUrlValue fieldLinkValue = new FieldUrlValue();
                                fieldLinkValue.Description = "";
                                fieldLinkValue.Url = siteURL + "/Content/Images/link_yellow.png";
                                item["Link"] = fieldLinkValue;
                            }

                            // The item is tied back to the document table row through the entity's
                            // RowKey.
                            item["DocumentId"] = docEntity.RowKey;
                            item["Finalized"] = docEntity.IsFinalized;
                            FieldUrlValue fieldFinValue = new FieldUrlValue();
                            fieldFinValue.Description = "";
                            // Only the exact text "Yes" counts as finalized; any other value,
                            // including "yes" or null, gets the draft icon.
                            if (docEntity.IsFinalized == "Yes")
                                fieldFinValue.Url = siteURL + "/Content/Images/Doc_final.png";
                            else
                                fieldFinValue.Url = siteURL + "/Content/Images/Doc_draft.png";

                            item["FinalizedLink"] = fieldFinValue;

                            item["Standard"] = docEntity.IsStandard;
                            FieldUrlValue fieldStadValue = new FieldUrlValue();
                            fieldStadValue.Description = "";
                            // The same exact match on "Yes" picks the standard icon over the
                            // non-standard one.
                            if (docEntity.IsStandard == "Yes")
                                fieldStadValue.Url = siteURL + "/Content/Images/Doc_standard.png";
                            else
                                fieldStadValue.Url = siteURL + "/Content/Images/Doc_nonstandard.png";

                            item["StandardLink"] = fieldStadValue;

                            item["DocumentStatus"] = docEntity.DocumentStatus;
                            item["CreationMode"] = docEntity.CreationMode;

                            // The uploading user is set as both Author and Editor, so the item
                            // shows them as creator and last editor.
                            var userdet = userdet1;
                            if (userdet != null)
                            {
                                var curuser = userdet.O365EmailID;
                                // The same guest-account prefixing as for folders is applied here.
                                if (curuser.Contains("#ext#"))
                                    curuser = "i:0#.f|membership|" + curuser;

                                FieldUserValue fileuser = FieldUserValue.FromUser(curuser);
                                item["Editor"] = fileuser;
                                item["Author"] = fileuser;
                            }

                            // All metadata is queued on the item and sent in a single round trip
                            // here.
                            item.Update();
                            clientContext.ExecuteQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Folders created and a file uploaded before a failure stay on the server, even
                // though the caller receives an empty result.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter writer = new StringWriter();
                // docEntity must be non-null here, because its runtime type is used to build the
                // serializer for the XML snapshot added to the log.
                XmlSerializer xsSubmit = new XmlSerializer(docEntity.GetType());
                xsSubmit.Serialize(writer, docEntity);
                string xml = writer.ToString();

                // The serialized entity is logged next to the raw parameters so the failed row can
                // be traced.
                objErrorLog.LogError(ex, "oAuthManager : UploadDocumentInO365", TenantID,
                                            LogPriority.HIGH.ToString(),
                                            ModuleType.OAUTHMANAGER.ToString(), LogType.FILES.ToString(),
                                            new string[] { ContractID, LocationURL, FolderName, DocumentName, xml });

               // An empty string is the failure signal for callers, in the same way as the paths
               // that upload nothing.
               url = "";
            };
            return url;
        }
    }
}
