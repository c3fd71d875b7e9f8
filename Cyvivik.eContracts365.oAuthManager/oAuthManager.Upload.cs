/*
 * Uploads a document stream into a tenant's SharePoint Online document library, creates any
 * missing subfolders on the way, and fills the new list item's columns with contract metadata.
 * UploadDocumentInO365 gets an access token through GetAccessTokenWithCredentials, which sets the
 * tenant's app id and secret on the static TokenHelper under a shared lock. It then opens a client
 * context and resolves or creates the target folder path. For .docx files it switches on Word
 * track revisions with Open XML before upload. Inside an Azure role this edit goes through a
 * temporary file whose path GetLocalStorageFilePath builds and checks; elsewhere it happens in
 * memory. Columns are then set from the document entity, the contract record and a per-tenant XML
 * field mapping, all sent in one final request, and any failure is logged and yields an empty
 * string instead of the file URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Azure;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.SharePoint.Client;
using System.Data;
using System.IO;
using System.Xml.Serialization;
using System.Web.Configuration;

using Microsoft.WindowsAzure.ServiceRuntime;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        /// <summary>
        /// Guards the static TokenHelper.ClientId and ClientSecret, which every tenant shares;
        /// GetAccessTokenWithCredentials holds it from setting them until the token comes back.
        /// </summary>
        private static readonly object tokenHelperCredentialsLock = new object();

        /// <summary>
        /// Sets this tenant's app credentials on TokenHelper (for this call's flow) and gets the
        /// access token with them, under one lock.
        /// </summary>
        private static string GetAccessTokenWithCredentials(AccountsEntity account, string refreshToken, Uri site)
        {
            lock (tokenHelperCredentialsLock)
            {
                // Setting the values and using them stay in one locked block: if another thread
                // set a different tenant's id and secret between these lines and the request, this
                // token would be requested with the wrong app's credentials.
                TokenHelper.ClientId = account.ClientID;
                TokenHelper.ClientSecret = account.ClientSecret;
                // The refresh token is redeemed for a SharePoint access token, using the site's
                // host authority and the realm looked up from the site URL; only the token string
                // is returned.
                return TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, site.Authority, TokenHelper.GetRealmFromTargetUrl(site)).AccessToken;
            }
        }

        /// <summary>
        /// used to upload document in o365 library
        /// </summary>
        /// <param name="updateCreatedBy">for any case CreatedBy value for ListItem not updated in O365</param>
        public string UploadDocumentInO365(string TenantID, string ContractID, string LocationURL, string FolderName, string DocumentName, Stream tplStream, DocumentEntity docEntity, bool updateCreatedBy = true)
        {
            // The caller gets the full URL of the uploaded file on success. It gets an empty
            // string when the context is null, when the location trims to nothing, or when any
            // exception reaches the outer handler.
            string relFileUrl = string.Empty;
            try
            {
                // The tenant's account row supplies the site base URL, the app credentials and the
                // fallback refresh token.
                var account = GetAccountDetail(TenantID);
                string sharePointSiteBase = account.HostURL;
                // The tenant's stored refresh token is used only when none was given to the
                // constructor, so a token given there takes precedence.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? account.RefreshToken : this.refreshToken;
                // The site base is parsed once and used both for the token request and for the
                // client context URL.
                Uri targetSite = new Uri(sharePointSiteBase);
                string accessToken = GetAccessTokenWithCredentials(account, refreshToken, targetSite);

                // The context is disposed when this block ends, so every request for this upload
                // has to run inside it.
                using (ClientContext context = TokenHelper.GetClientContextWithAccessToken(targetSite.ToString(), accessToken))
                {
                    if (context != null)
                    {
                        // RequestTimeout is in milliseconds, so 4,000,000 ms is about 66.7
                        // minutes, which leaves room for large files on the final request.
                        context.RequestTimeout = 4000000;
                        Web web = context.Web;
                        Folder folder = null;
                        // The last slash and then the first slash are removed: "/Drafts/" becomes
                        // "/Drafts" and then "Drafts", the relative form the folder lookups below
                        // use. A value with no slash makes Remove throw, which ends in the outer
                        // handler.
                        LocationURL = LocationURL.Remove(LocationURL.LastIndexOf("/"), 1);
                        LocationURL = LocationURL.Remove(LocationURL.IndexOf("/"), 1);
                        // When nothing is left after trimming, no upload takes place and the empty
                        // relFileUrl is returned.
                        if (!string.IsNullOrEmpty(LocationURL))
                        {
                            string hostUrl = string.Empty;
                            // The cloud service setting SiteUrl wins and web.config appSettings is
                            // the fallback. With neither set, hostUrl stays empty and the icon
                            // links written later become paths that start with /Content/Images.
                            if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                                hostUrl = CloudConfigurationManager.GetSetting("SiteUrl");
                            else if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                                hostUrl = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));
                            // relFileUrl grows by one segment per folder step and ends with the
                            // document name. For example, HostURL H, LocationURL "/Drafts/",
                            // FolderName "A/B" and DocumentName "c.docx" give H/Drafts/A/B/c.docx.
                            relFileUrl = sharePointSiteBase + "/" + LocationURL;
                            folder = context.Web.GetFolderByServerRelativeUrl(LocationURL);
                            // The library folder is loaded before any subfolder work; if that load
                            // fails, nothing here catches it and the call returns an empty string.
                            context.Load(folder);
                            context.ExecuteQuery();
                            if (!string.IsNullOrEmpty(FolderName))
                            {
                                // A path with slashes is walked segment by segment, and each new
                                // folder is nested in the one before it.
                                if (FolderName.Contains('/'))
                                {
                                    // Blank and space-only segments are dropped and the rest are
                                    // trimmed, so "A / /B" gives ["A", "B"].
                                    string[] folderList = FolderName.Split('/').Where(XE => !String.IsNullOrEmpty(XE.TrimStart(' '))).Select(XT => XT.Trim()).ToArray();
                                    foreach (string siteF in folderList)
                                    {
                                        if (!string.IsNullOrEmpty(siteF))
                                        {
                                            // Only the first segment is looked up under the
                                            // library folder; any failure of that lookup is taken
                                            // to mean the folder is missing, and it is then
                                            // created.
                                            if (folderList.FirstOrDefault() == siteF)
                                            {
                                                try
                                                {
                                                    // On success the existing first folder becomes the
                                                    // parent for the segments that follow.
                                                    folder = context.Web.GetFolderByServerRelativeUrl(LocationURL + "/" + siteF);
                                                    context.Load(folder);
                                                    context.ExecuteQuery();
                                                    relFileUrl = relFileUrl + "/" + siteF;
                                                }
                                                catch (Exception)
                                                {
                                                    // The failed lookup left folder pointing at the
                                                    // missing child, so the library folder is loaded
                                                    // again before the new folder is added to it.
                                                    folder = context.Web.GetFolderByServerRelativeUrl(LocationURL);
                                                    context.Load(folder);
                                                    context.ExecuteQuery();
                                                    // Folders.Add queues the new folder and returns it,
                                                    // so folder now points at the child and later
                                                    // segments nest beneath it.
                                                    folder = folder.Folders.Add(siteF);
                                                    var item = folder.ListItemAllFields;
                                                    context.Load(item);
                                                    List list = item.ParentList;
                                                    context.Load(list);
                                                    // This request creates the folder and loads its list
                                                    // item and library, so the item's columns can be
                                                    // written below.
                                                    context.ExecuteQuery();
                                                    var folderFields = context.LoadQuery(list.Fields);
                                                    context.ExecuteQuery();
                                                    // A created folder's item gets the marker value
                                                    // "Folder" in ContractId and, when the modifying
                                                    // user is found, that user as Editor.
                                                    item["ContractId"] = "Folder";
                                                    var usr = GetUserDetails(TenantID, "", "", docEntity.ModifiedBy);
                                                    if (usr != null)
                                                    {
                                                        string email = usr.O365EmailID;
                                                        // Addresses containing #ext# get the membership
                                                        // claims prefix before FieldUserValue.FromUser
                                                        // resolves them; other addresses are passed
                                                        // unchanged.
                                                        if (email.Contains("#ext#"))
                                                            email = "i:0#.f|membership|" + email;
                                                        FieldUserValue fieldUserValue = FieldUserValue.FromUser(email);
                                                        item["Editor"] = fieldUserValue;
                                                    }
                                                    item.Update();
                                                    // Sends the folder's column changes; relFileUrl
                                                    // gains the segment only after this request
                                                    // succeeds.
                                                    context.ExecuteQuery();
                                                    relFileUrl = relFileUrl + "/" + siteF;
                                                }
                                            }
                                            else
                                            {
                                                // Each segment after the first is added under the
                                                // folder reached so far, with no lookup, and is
                                                // stamped like a newly created folder.
                                                folder = folder.Folders.Add(siteF);
                                                var item = folder.ListItemAllFields;
                                                context.Load(item);
                                                List list = item.ParentList;
                                                context.Load(list);
                                                context.ExecuteQuery();
                                                var folderFields = context.LoadQuery(list.Fields);
                                                context.ExecuteQuery();
                                                item["ContractId"] = "Folder";
                                                var usr = GetUserDetails(TenantID, "", "", docEntity.ModifiedBy);
                                                if (usr != null)
                                                {
                                                    string email = usr.O365EmailID;
                                                    if (email.Contains("#ext#"))
                                                        email = "i:0#.f|membership|" + email;
                                                    FieldUserValue fieldUserValue = FieldUserValue.FromUser(email);
                                                    item["Editor"] = fieldUserValue;
                                                }
                                                item.Update();
                                                context.ExecuteQuery();
                                                relFileUrl = relFileUrl + "/" + siteF;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A single folder name is looked up under the library folder
                                    // first and is created there only when that lookup throws.
                                    try
                                    {
                                        folder = context.Web.GetFolderByServerRelativeUrl(LocationURL + "/" + FolderName);
                                        context.Load(folder);
                                        context.ExecuteQuery();
                                        relFileUrl = relFileUrl + "/" + FolderName;
                                    }
                                    catch (Exception)
                                    {
                                        // The library folder is loaded again here, because folder
                                        // now refers to the missing child.
                                        folder = context.Web.GetFolderByServerRelativeUrl(LocationURL);
                                        context.Load(folder);
                                        context.ExecuteQuery();
                                        folder = folder.Folders.Add(FolderName);
                                        var item = folder.ListItemAllFields;
                                        context.Load(item);
                                        List list = item.ParentList;
                                        context.Load(list);
                                        context.ExecuteQuery();
                                        var folderFields = context.LoadQuery(list.Fields);
                                        context.ExecuteQuery();
                                        item["ContractId"] = "Folder";
                                        var usr = GetUserDetails(TenantID, "", "", docEntity.ModifiedBy);
                                        if (usr != null)
                                        {
                                            string email = usr.O365EmailID;
                                            if (email.Contains("#ext#"))
                                                email = "i:0#.f|membership|" + email;
                                            FieldUserValue fieldUserValue = FieldUserValue.FromUser(email);
                                            item["Editor"] = fieldUserValue;
                                        }
                                        item.Update();
                                        context.ExecuteQuery();
                                        relFileUrl = relFileUrl + "/" + FolderName;
                                    }
                                }
                            }

                            // The separator is added only when the path does not already end with
                            // a slash.
                            relFileUrl += relFileUrl.EndsWith("/") ? DocumentName : "/" + DocumentName;

                            FileCreationInformation newFile = new FileCreationInformation();
                            // The extension is the text after the last dot, trimmed and
                            // lower-cased, so "Deal.DOCX " counts as docx; a name with no dot is
                            // compared as a whole.
                            string[] extArray = DocumentName.Split('.');

                            Byte[] fileContent = null;
                            // Only Word files get track revisions switched on before upload; files
                            // of other types are uploaded from tplStream as they are.
                            if (extArray.Last().Trim().ToLower() == "docx")
                            {
                                using (var ms = new MemoryStream())
                                {
                                    // The template is copied in 64 KB chunks, from its start when
                                    // the stream can seek, into a byte array that every later
                                    // branch builds its own stream from.
                                    byte[] buffer = new byte[64 * 1024];
                                    int read = 0;
                                    if (tplStream.CanSeek)
                                        tplStream.Seek(0, SeekOrigin.Begin);
                                    while ((read = tplStream.Read(buffer, 0, buffer.Length)) > 0)
                                    {
                                        ms.Write(buffer, 0, read);
                                    }
                                    ms.Seek(0, SeekOrigin.Begin);
                                    fileContent = ms.ToArray();
                                }
                                // A stream over the same bytes that is used only to write the
                                // temporary file in role local storage.
                                MemoryStream fileStream = new MemoryStream(fileContent, true);

                                try
                                {
                                    // Inside an Azure role the document is edited through a file
                                    // in the role's local storage resource; elsewhere it is edited
                                    // in memory.
                                    if (RoleEnvironment.IsAvailable)
                                    {
                                        LocalResource localStore = RoleEnvironment.GetLocalResource("CyvivikLocalStorage");
                                        // The GUID prefix gives each call its own file name, so
                                        // concurrent uploads of the same document don't collide.
                                        // GetLocalStorageFilePath throws when the name fails its
                                        // path checks, and that exception goes to the outer catch.
                                        string localFilePath = GetLocalStorageFilePath(localStore.RootPath, Guid.NewGuid().ToString("N") + "_" + DocumentName);
                                        // Write stream to disk and close the fileStream
                                        using (FileStream writefileStream = new FileStream(localFilePath, FileMode.Create, FileAccess.ReadWrite))
                                        {
                                            // WriteTo copies the whole buffer whatever the
                                            // stream's position is, so no seek is needed first.
                                            fileStream.WriteTo(writefileStream);
                                            writefileStream.Close();
                                            fileStream.Close();
                                        }
                                        // Read physical file back as a stream
                                        var readfileStream = new FileStream(localFilePath, FileMode.Open);
                                        // Only OpenXmlPackageException is handled here; any other
                                        // failure goes to the outer catch, which tries the edit
                                        // again in memory.
                                        try
                                        {
                                            // Open the Wordprocessing document using the file stream
                                            using (WordprocessingDocument doc = WordprocessingDocument.Open(readfileStream, true))
                                            {
                                                // Discover the type of and, if necessary, create a new DocumentSettingsPart object
                                                // All the document-scope properties in the Open XML file format are stored as XML elements in document settings part
                                                TrackRevisions trackRevisions = new TrackRevisions();
                                                // A trackRevisions element set to on makes Word
                                                // record later edits as tracked changes.
                                                trackRevisions.Val = new OnOffValue(true);

                                                // A package without a settings part gets an empty
                                                // one, so the element always has a Settings root to
                                                // be appended to.
                                                if (doc.MainDocumentPart.DocumentSettingsPart == null)
                                                    doc.MainDocumentPart.AddNewPart<DocumentSettingsPart>();

                                                if (doc.MainDocumentPart.DocumentSettingsPart.Settings == null)
                                                    doc.MainDocumentPart.DocumentSettingsPart.Settings = new Settings();
                                                doc.MainDocumentPart.DocumentSettingsPart.Settings.AppendChild(trackRevisions);
                                                // Save writes the settings XML into the package, and
                                                // disposing the document then commits the package to
                                                // the file.
                                                doc.MainDocumentPart.DocumentSettingsPart.Settings.Save();
                                            }
                                            // The stream is closed here so the file is no longer
                                            // held open when it is read back and deleted.
                                            readfileStream.Close();
                                            // Read the saved file back in as a memory stream
                                            Byte[] bytes = System.IO.File.ReadAllBytes(localFilePath);
                                            // The temporary file is removed once its bytes are in
                                            // memory.
                                            System.IO.File.Delete(localFilePath);
                                            var newFileStream = new MemoryStream(bytes);
                                            // The edited bytes, at position zero, become the
                                            // upload content.
                                            newFile.ContentStream = newFileStream;
                                        }
                                        catch (OpenXmlPackageException ex)
                                        {
                                            // Only a package error whose text contains "Invalid
                                            // Hyperlink" leads to rewriting the broken links and
                                            // trying again. Any other package error uploads the
                                            // original bytes without track revisions.
                                            if (ex.ToString().Contains("Invalid Hyperlink"))
                                            {
                                                // The read stream is closed before the same file is
                                                // reopened for read-write by the URI rewriting step.
                                                readfileStream.Close();

                                                using (var fix = new FileStream(localFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                                                {
                                                    // Broken URIs in the temporary file are handed to
                                                    // FixUri through the callback; the file is then
                                                    // reopened and given the same track revisions
                                                    // setting as above.
                                                    UriFixer.FixInvalidUri(fix, brokenUri => FixUri(brokenUri));
                                                    fix.Close();
                                                }

                                                var fixedfileStream = new FileStream(localFilePath, FileMode.Open);
                                                // Open the Wordprocessing document using the file stream
                                                using (WordprocessingDocument doc = WordprocessingDocument.Open(fixedfileStream, true))
                                                {

                                                    // Discover the type of and, if necessary, create a new DocumentSettingsPart object
                                                    // All the document-scope properties in the Open XML file format are stored as XML elements in document settings part
                                                    TrackRevisions trackRevisions = new TrackRevisions();
                                                    trackRevisions.Val = new OnOffValue(true);

                                                    if (doc.MainDocumentPart.DocumentSettingsPart == null)
                                                        doc.MainDocumentPart.AddNewPart<DocumentSettingsPart>();

                                                    if (doc.MainDocumentPart.DocumentSettingsPart.Settings == null)
                                                        doc.MainDocumentPart.DocumentSettingsPart.Settings = new Settings();
                                                    doc.MainDocumentPart.DocumentSettingsPart.Settings.AppendChild(trackRevisions);
                                                    doc.MainDocumentPart.DocumentSettingsPart.Settings.Save();
                                                }
                                                // As above, the file is closed before it is read
                                                // back and deleted.
                                                fixedfileStream.Close();
                                                // Read the saved file back in as a memory stream
                                                Byte[] bytes = System.IO.File.ReadAllBytes(localFilePath);
                                                System.IO.File.Delete(localFilePath);
                                                var newFileStream = new MemoryStream(bytes);
                                                newFile.ContentStream = newFileStream;
                                            }
                                            else
                                            {
                                                // Create a memory stream from the file content.
                                                MemoryStream fileStreamNew = new MemoryStream();
                                                // The bytes copied at the start are uploaded
                                                // unchanged, rewound so the upload reads them from
                                                // the beginning.
                                                fileStreamNew.Write(fileContent, 0, fileContent.Length);
                                                fileStreamNew.Seek(0, SeekOrigin.Begin);
                                                newFile.ContentStream = fileStreamNew;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Outside a role the edit runs on an expandable memory
                                        // stream that holds a copy of the bytes. A MemoryStream
                                        // built over the array itself could not grow if the
                                        // settings part got larger.
                                        MemoryStream fileStreamNew = new MemoryStream();
                                        fileStreamNew.Write(fileContent, 0, fileContent.Length);
                                        try
                                        {
                                            using (WordprocessingDocument doc = WordprocessingDocument.Open(fileStreamNew, true))
                                            {

                                                // Discover the type of and, if necessary, create a new DocumentSettingsPart object
                                                // All the document-scope properties in the Open XML file format are stored as XML elements in document settings part
                                                TrackRevisions trackRevisions = new TrackRevisions();
                                                trackRevisions.Val = new OnOffValue(true);

                                                if (doc.MainDocumentPart.DocumentSettingsPart == null)
                                                    doc.MainDocumentPart.AddNewPart<DocumentSettingsPart>();

                                                if (doc.MainDocumentPart.DocumentSettingsPart.Settings == null)
                                                    doc.MainDocumentPart.DocumentSettingsPart.Settings = new Settings();
                                                doc.MainDocumentPart.DocumentSettingsPart.Settings.AppendChild(trackRevisions);
                                                doc.MainDocumentPart.DocumentSettingsPart.Settings.Save();
                                            }
                                            // Rewound so the upload starts at the first byte and
                                            // not at the position where saving left the stream.
                                            fileStreamNew.Seek(0, SeekOrigin.Begin);
                                            newFile.ContentStream = fileStreamNew;
                                        }
                                        catch (OpenXmlPackageException)
                                        {
                                            // If the package cannot be opened or changed, the same
                                            // stream is uploaded without the setting.
                                            fileStreamNew.Seek(0, SeekOrigin.Begin);
                                            newFile.ContentStream = fileStreamNew;
                                        }
                                    }
                                }
                                catch (Exception tex)
                                {
                                    // Any other failure in the role path, such as an error getting
                                    // the local resource or writing the file, gets one more try of
                                    // the in-memory edit; the upload goes on either way.
                                    try
                                    {
                                        MemoryStream fileStreamNew = new MemoryStream();
                                        fileStreamNew.Write(fileContent, 0, fileContent.Length);
                                        try
                                        {
                                            using (WordprocessingDocument doc = WordprocessingDocument.Open(fileStreamNew, true))
                                            {

                                                // Discover the type of and, if necessary, create a new DocumentSettingsPart object
                                                // All the document-scope properties in the Open XML file format are stored as XML elements in document settings part
                                                TrackRevisions trackRevisions = new TrackRevisions();
                                                trackRevisions.Val = new OnOffValue(true);

                                                if (doc.MainDocumentPart.DocumentSettingsPart == null)
                                                    doc.MainDocumentPart.AddNewPart<DocumentSettingsPart>();

                                                if (doc.MainDocumentPart.DocumentSettingsPart.Settings == null)
                                                    doc.MainDocumentPart.DocumentSettingsPart.Settings = new Settings();
                                                doc.MainDocumentPart.DocumentSettingsPart.Settings.AppendChild(trackRevisions);
                                                doc.MainDocumentPart.DocumentSettingsPart.Settings.Save();
                                            }
                                            fileStreamNew.Seek(0, SeekOrigin.Begin);
                                            newFile.ContentStream = fileStreamNew;
                                        }
                                        catch (OpenXmlPackageException)
                                        {
                                            fileStreamNew.Seek(0, SeekOrigin.Begin);
                                            newFile.ContentStream = fileStreamNew;
                                        }
                                    }
                                    catch
                                    {
                                        // As a last resort the unedited bytes are uploaded, and
                                        // the first exception is logged with the contract,
                                        // location, folder and document name; the method still
                                        // goes on to the upload.
                                        newFile.ContentStream = new MemoryStream(fileContent, true);
                                        // The error log is created on first use and then kept in
                                        // objErrorLog for later calls.
                                        if (objErrorLog == null)
                                        {
                                            objErrorLog = new eContracts365ErrorLog();
                                        }
                                        // The source label ends in Inside, which sets this entry
                                        // apart from the one the outer handler writes.
                                        objErrorLog.LogError(tex, "oAuthManager : UploadDocumentInO365Inside", TenantID, LogPriority.P3.ToString(), ModuleType.BL.ToString(), LogType.Error.ToString(), "ContractID:" + ContractID, "LocationURL:" + LocationURL, "FolderName :" + FolderName, "DocumentName:" + DocumentName);
                                    }
                                }
                            }
                            else
                            {
                                // Files of other types are uploaded straight from the caller's
                                // stream after it is rewound; a stream that cannot seek throws
                                // here, and the call returns an empty string.
                                tplStream.Seek(0, SeekOrigin.Begin);
                                newFile.ContentStream = tplStream;
                            }
                            // Overwrite replaces any file of the same name in the target folder,
                            // and Url is the name relative to that folder.
                            newFile.Overwrite = true;
                            newFile.Url = DocumentName;
                            // Before the upload this is the target folder's own list item; it is
                            // used only to reach the parent library's field list.
                            var newItem = folder.ListItemAllFields;
                            IEnumerable<Field> fields = null;
                            // Fields are loaded only when a FolderName was given. With an empty
                            // FolderName, fields stays null and the field mapping step below is
                            // skipped.
                            if (!string.IsNullOrEmpty(FolderName))
                            {
                                context.Load(newItem);
                                List list = newItem.ParentList;
                                context.Load(list);
                                context.ExecuteQuery();
                                fields = context.LoadQuery(list.Fields);
                                context.ExecuteQuery();
                            }
                            // Files.Add, the loads and every field write below are only queued;
                            // they all reach the server together in the final ExecuteQuery.
                            Microsoft.SharePoint.Client.File uploadFile = folder.Files.Add(newFile);
                            context.Load(uploadFile);
                            // newItem now refers to the uploaded file's list item instead of the
                            // folder item used above.
                            newItem = uploadFile.ListItemAllFields;
                            context.Load(newItem);
                            IContractsEntity contractDetails = null;
                            // A contract ID that is neither empty nor "0" links the document to
                            // that contract: its details are fetched for the field mapping and the
                            // green link icon is used. Otherwise ContractId is cleared and the
                            // yellow icon is used.
                            if (!string.IsNullOrEmpty(ContractID) && Convert.ToString(ContractID) != "0")
                            {
                                contractDetails = GetContractDetailsAll(TenantID, ContractID);
                                newItem["ContractId"] = ContractID;
                                FieldUrlValue hyperlinkValue = new FieldUrlValue();
                                hyperlinkValue.Description = "";
                                hyperlinkValue.Url = hostUrl + "/Content/Images/link_green.png";
                                newItem["Link"] = hyperlinkValue;
                            }
                            else
                            {
                                newItem["ContractId"] = "";
                                FieldUrlValue hyperlinkValue = new FieldUrlValue();
                                hyperlinkValue.Description = "";
                                hyperlinkValue.Url = hostUrl + "/Content/Images/link_yellow.png";
                                newItem["Link"] = hyperlinkValue;
                            }
                            // The document row's RowKey becomes the DocumentId column, which ties
                            // the library item back to its table entry.
                            newItem["DocumentId"] = docEntity.RowKey;
                            // Finalized and Standard hold the entity's raw values, and each one
                            // also gets a matching icon link column.
                            newItem["Finalized"] = docEntity.IsFinalized;
                            FieldUrlValue hyperlinkValueFinalize = new FieldUrlValue();
                            hyperlinkValueFinalize.Description = "";
                            // The comparison is exact and case-sensitive: only "Yes" picks the
                            // final icon, and "yes", null or any other value picks the draft icon.
                            if (docEntity.IsFinalized == "Yes")
                                hyperlinkValueFinalize.Url = hostUrl + "/Content/Images/Doc_final.png";
                            else
                                hyperlinkValueFinalize.Url = hostUrl + "/Content/Images/Doc_draft.png";
                            newItem["FinalizedLink"] = hyperlinkValueFinalize;
                            newItem["Standard"] = docEntity.IsStandard;
                            FieldUrlValue hyperlinkValueStandard = new FieldUrlValue();
                            hyperlinkValueStandard.Description = "";
                            // The same exact "Yes" test decides between the standard and
                            // nonstandard icons.
                            if (docEntity.IsStandard == "Yes")
                                hyperlinkValueStandard.Url = hostUrl + "/Content/Images/Doc_standard.png";
                            else
                                hyperlinkValueStandard.Url = hostUrl + "/Content/Images/Doc_nonstandard.png";
                            newItem["StandardLink"] = hyperlinkValueStandard;
                            newItem["DocumentStatus"] = docEntity.DocumentStatus;
                            newItem["CreationMode"] = docEntity.CreationMode;
                            // When the flag is on and the creating user is found, both Author and
                            // Editor are set to that user; in every other case this code leaves
                            // them untouched.
                            if (updateCreatedBy)
                            {
                                var usr = GetUserDetails(TenantID, "", "", docEntity.CreatedBy);
                                if (usr != null)
                                {
                                    string email = usr.O365EmailID;
                                    // Same #ext# claims prefix rule as for folder items.
                                    if (email.Contains("#ext#"))
                                        email = "i:0#.f|membership|" + email;
                                    FieldUserValue fieldUserValue = FieldUserValue.FromUser(email);
                                    newItem["Editor"] = fieldUserValue;
                                    newItem["Author"] = fieldUserValue;
                                }
                            }


                            // The tenant's document settings hold an XML field mapping; a missing
                            // settings row or an empty mapping skips the mapping step.
                            DocumentLibrarySettingEntity docSetting = GetDocumentSettings(TenantID);
                            string fieldMapping = string.Empty;
                            if (docSetting != null)
                            {
                                fieldMapping = docSetting.DraftLibraryFieldMapping;
                            }

                            if (!string.IsNullOrEmpty(fieldMapping) && fields != null)
                            {
                                // Ampersands are escaped so that a bare & in the stored text does
                                // not stop ReadXml from parsing it.
                                fieldMapping = fieldMapping.Replace("&", "&amp;");
                                StringReader theReader = new StringReader(fieldMapping);
                                DataSet theDataSet = new DataSet();
                                // ReadXml infers tables from the XML, and each row of the first
                                // table names one library column in its "name" value.
                                theDataSet.ReadXml(theReader);
                                if (theDataSet.Tables.Count > 0)
                                {
                                    DataTable fieldMaps = theDataSet.Tables[0];
                                    foreach (DataRow row in fieldMaps.Rows)
                                    {
                                        string fieldName = Convert.ToString(row["name"]);
                                        // Mapped names that match no field's internal name in the
                                        // library are ignored.
                                        var field = fields.Where(a => a.InternalName == fieldName).FirstOrDefault();
                                        if (field != null)
                                        {
                                            // Without contract details, each mapped column that
                                            // exists is cleared to null. With details, a column is
                                            // written only when the contract has a property of
                                            // that name.
                                            if (contractDetails != null)
                                            {
                                                if (contractDetails.ContainsKey(field.InternalName))
                                                {
                                                    // Doubles are written as numbers and skipped when
                                                    // absent. Dates keep only the date part, written as
                                                    // a short date string in the thread's culture. Every
                                                    // other type is written as its string value.
                                                    if (contractDetails[field.InternalName].PropertyType == EdmType.Double)
                                                    {
                                                        if (contractDetails[field.InternalName].DoubleValue.HasValue)
                                                        {
                                                            newItem[field.InternalName] = contractDetails[field.InternalName].DoubleValue;
                                                        }
                                                    }
                                                    else if (contractDetails[field.InternalName].PropertyType == EdmType.DateTime)
                                                    {
                                                        if (contractDetails[field.InternalName].DateTimeOffsetValue.HasValue)
                                                        {
                                                            newItem[field.InternalName] = contractDetails[field.InternalName].DateTimeOffsetValue.Value.Date.ToShortDateString();
                                                        }
                                                    }
                                                    else
                                                        newItem[field.InternalName] = contractDetails[field.InternalName].StringValue;
                                                }
                                            }
                                            else
                                            {
                                                newItem[field.InternalName] = null;
                                            }
                                        }
                                    }
                                }
                            }
                            // One round trip uploads the file and saves all its column values; a
                            // failure here lands in the outer handler.
                            newItem.Update();
                            context.ExecuteQuery();
                        }
                    }
                }
            }
            catch (Exception tex)
            {
                // Every failure not handled above ends here. The document entity is serialized to
                // XML for the log, and the result is reset to an empty string, which callers see
                // as a failed upload.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                var sw = new System.IO.StringWriter();
                // The serializer is built for the entity's runtime type, so a derived entity is
                // logged with its own public properties as well.
                XmlSerializer ser = new XmlSerializer(docEntity.GetType());
                ser.Serialize(sw, docEntity);
                string st = sw.ToString();
                objErrorLog.LogError(tex, "oAuthManager : UploadDocumentInO365", TenantID, LogPriority.P3.ToString(), ModuleType.BL.ToString(), LogType.Error.ToString(), ContractID, LocationURL, FolderName, DocumentName, st);
                relFileUrl = "";
            }
            return relFileUrl;
        }

        private static string GetLocalStorageFilePath(string rootPath, string fileName)
        {
            // rootPath and fileName are joined by plain concatenation and resolved against the
            // current directory; for example, root C:\Res\ and name g_a.docx give C:\Res\g_a.docx.
            string filePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(Environment.CurrentDirectory, rootPath + fileName));
            // This is the directory the root itself resolves to, found by resolving the dummy name
            // "_" in the place where the file name goes.
            string folderPath = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(System.IO.Path.Combine(Environment.CurrentDirectory, rootPath + "_")));
            // The name is rejected when it is empty, when it has directory parts ("..\a.docx"
            // fails because GetFileName gives "a.docx"), or when the resolved file's directory
            // differs from the root's, ignoring case.
            if (string.IsNullOrEmpty(fileName) || fileName != System.IO.Path.GetFileName(fileName)
                || !string.Equals(System.IO.Path.GetDirectoryName(filePath), folderPath, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid document name.", "fileName");
            // Returns the absolute path that passed the checks; the caller creates the file there.
            return filePath;
        }
    }
}
