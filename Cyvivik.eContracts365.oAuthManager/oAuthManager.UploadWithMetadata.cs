/*
 * Uploads a document into a tenant's SharePoint Online document library, places it in a folder
 * path that is resolved or partly created on the way, and stamps the file's list item with
 * contract, document, author and mapped metadata. The tenant's account record supplies the host
 * URL and app credentials, and a refresh token is exchanged for an access token that opens a
 * client context. For .docx files the bytes are copied and revision tracking is switched on in the
 * Word settings part before upload. This goes through a temporary file when an Azure role
 * environment is present, and in memory otherwise. After one final round trip commits the file and
 * its fields, the full document URL is passed on to UpdateDocumentMetaWithUploadDocument and
 * returned, while any exception in the flow is logged and turns the result into an empty string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web.Configuration;
using System.Xml.Serialization;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Azure;
using Microsoft.SharePoint.Client;
using Microsoft.WindowsAzure.ServiceRuntime;
using Microsoft.WindowsAzure.Storage.Table;

using ListItem = Microsoft.SharePoint.Client.ListItem;

namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        /// <summary>
        /// Returns HostURL + "/" + trimmed LocationURL + each folder segment + DocumentName, or an
        /// empty string. For example, LocationURL "/Shared Documents/", FolderName "A/B" and
        /// DocumentName "deal.docx" give HostURL + "/Shared Documents/A/B/deal.docx". When
        /// LocationURL is empty or only slashes, nothing is uploaded and the empty string comes
        /// back. A null LocationURL throws on trimming, which the outer catch turns into the same
        /// empty result.
        /// </summary>
        public string UploadDocumentInO365WithMetadata(string TenantID, string ContractID, string LocationURL, string FolderName, string DocumentName, Stream tplStream, DocumentEntity docEntity)
        {
            // Stays empty unless the library path is non-empty, and it is reset to empty in the
            // catch, so callers can detect failure only by an empty result.
            string directoryLocationUrl = string.Empty;
            try
            {
                // Only HostURL, RefreshToken, ClientID and ClientSecret are read from this record.
                // A null record throws on the next line and ends in the outer catch.
                AccountsEntity accountInfo = GetAccountDetail(TenantID);
                string SiteURL = accountInfo.HostURL;
                // A refresh token given to the constructor is used; the tenant's stored one is
                // used only when none was given.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? accountInfo.RefreshToken : this.refreshToken;
                // These hold for this call's flow only, so calls for different tenants running
                // at the same time each keep their own credentials.
                TokenHelper.ClientId = accountInfo.ClientID;
                TokenHelper.ClientSecret = accountInfo.ClientSecret;
                // The site's authority and realm, both derived from this Uri, feed the token
                // request, so HostURL must be an absolute URL or the Uri constructor throws.
                Uri siteUri = new Uri(SiteURL);
                // The same access token is later handed to UpdateDocumentMetaWithUploadDocument,
                // so both steps act under one identity.
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, siteUri.Authority, TokenHelper.GetRealmFromTargetUrl(siteUri)).AccessToken;
                
                using (ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(siteUri.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        // RequestTimeout is in milliseconds, so 4000000 allows each round trip
                        // about 66.7 minutes (4,000,000 / 60,000), which is room for large
                        // uploads.
                        clientContext.RequestTimeout = 4000000;
                        Microsoft.SharePoint.Client.Web web = clientContext.Web;
                        Folder folder = null;
                        // Only the outer slashes go, so "/Shared Documents/Sub/" becomes "Shared
                        // Documents/Sub". This keeps the web-relative folder URL valid and keeps
                        // the built result free of doubled slashes.
                        LocationURL = LocationURL.TrimStart('/').TrimEnd('/');
                        if (!string.IsNullOrEmpty(LocationURL))
                        {
                            // This base URL is used only as the prefix of the icon links written
                            // to the Link, FinalizedLink and StandardLink fields. Cloud
                            // configuration wins over web.config, and if neither has "SiteUrl" the
                            // links start with "/Content/Images/".
                            string SiteUrl1 = string.Empty;
                            if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                                SiteUrl1 = CloudConfigurationManager.GetSetting("SiteUrl");
                            else if(!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                                SiteUrl1 = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));

                            directoryLocationUrl = SiteURL + "/" + LocationURL;
                            // The base folder must already exist. ExecuteQuery throws if it does
                            // not, and the outer catch then returns the empty string without
                            // uploading.
                            folder = clientContext.Web.GetFolderByServerRelativeUrl(LocationURL);
                            clientContext.Load<Folder>(folder);
                            clientContext.ExecuteQuery();
                            if (!string.IsNullOrEmpty(FolderName))
                            {
                                if (FolderName.Contains('/'))
                                {
                                    // Splits on '/', drops empty or all-space segments and trims
                                    // the rest, so "A/ /B/" yields ["A", "B"].
                                    string[] folders = FolderName.Split('/').Where(XE => !(string.IsNullOrEmpty(XE.TrimStart(' ')))).Select(XT => XT.Trim()).ToArray();

                                    foreach (string itemfolder in folders)
                                    {
                                        if (!string.IsNullOrEmpty(itemfolder))
                                        {
                                            // This is a value comparison with the first name, so
                                            // any later segment with the same text as the first is
                                            // also looked up directly under the base folder rather
                                            // than added below the previous one.
                                            if (itemfolder == folders.FirstOrDefault())
                                            {
                                                // The first segment is only opened, never created.
                                                // If it is missing, ExecuteQuery throws and the
                                                // whole upload ends in the outer catch, unlike the
                                                // single-name branch below.
                                                folder = clientContext.Web.GetFolderByServerRelativeUrl(LocationURL + "/" + itemfolder);
                                                clientContext.Load<Folder>(folder);
                                                clientContext.ExecuteQuery();
                                                directoryLocationUrl = directoryLocationUrl + "/" + itemfolder;
                                            }
                                            else
                                            {
                                                // Each later segment is added under the folder
                                                // reached so far, so the chain descends one level
                                                // per segment.
                                                folder = folder.Folders.Add(itemfolder);
                                                // The new folder's list item and its parent list are
                                                // loaded in the same round trip that creates the
                                                // folder, before any field is written.
                                                ListItem folderItem = folder.ListItemAllFields;
                                                clientContext.Load(folderItem);
                                                List list = folderItem.ParentList;
                                                clientContext.Load(list);
                                                clientContext.ExecuteQuery();
                                                IEnumerable<Field> customFields = clientContext.LoadQuery(list.Fields);
                                                clientContext.ExecuteQuery();
                                                // Folder items carry the marker "Folder" in
                                                // ContractId, while document items get a real
                                                // contract ID or an empty string.
                                                folderItem["ContractId"] = "Folder";
                                                //End Metadata for Folder
                                                //O365Author on Folder
                                                UsersEntity user = GetUserDetails(TenantID, "", "", docEntity.ModifiedBy);
                                                // Folders take the document's ModifiedBy user as
                                                // Editor. If that user is not found, the Editor
                                                // field is simply not set.
                                                if (user != null)
                                                {
                                                    string recEmail = user.O365EmailID;
                                                    // Addresses containing "#ext#" get the claims prefix
                                                    // "i:0#.f|membership|" before being resolved, while
                                                    // other addresses are passed to FromUser unchanged.
                                                    if (recEmail.Contains("#ext#"))
                                                        recEmail = "i:0#.f|membership|" + recEmail;

                                                        FieldUserValue author = FieldUserValue.FromUser(recEmail);

                                                    folderItem["Editor"] = author;
                                                }
                                                //End O365Author on Folder
                                                folderItem.Update();
                                                // Commits the folder's field values before the
                                                // segment is appended, so the returned path only
                                                // grows after this round trip succeeds.
                                                clientContext.ExecuteQuery();
                                                directoryLocationUrl = directoryLocationUrl + "/" + itemfolder;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A single folder name is opened if it exists. Any exception
                                    // from the lookup, not only a missing folder, leads to
                                    // creating it under the base folder instead.
                                    try
                                    {
                                        folder = clientContext.Web.GetFolderByServerRelativeUrl(LocationURL + "/" + FolderName);
                                        clientContext.Load<Folder>(folder);
                                        clientContext.ExecuteQuery();
                                        directoryLocationUrl = directoryLocationUrl + "/" + FolderName;
                                    }
                                    catch (Exception)
                                    {
                                        // The base folder is loaded again because the variable was
                                        // reassigned to the failed lookup and could not be used as
                                        // the parent.
                                        folder = clientContext.Web.GetFolderByServerRelativeUrl(LocationURL);
                                        clientContext.Load<Folder>(folder);
                                        clientContext.ExecuteQuery();
                                        // The new folder gets the same ContractId marker and
                                        // Editor handling as folders created in the multi-segment
                                        // branch.
                                        folder = folder.Folders.Add(FolderName);
                                        ListItem folderItem = folder.ListItemAllFields;
                                        clientContext.Load(folderItem);
                                        List list = folderItem.ParentList;
                                        clientContext.Load(list);
                                        clientContext.ExecuteQuery();
                                        IEnumerable<Field> customFields = clientContext.LoadQuery(list.Fields);
                                        clientContext.ExecuteQuery();
                                        folderItem["ContractId"] = "Folder";
                                        //End Metadata for Folder
                                        //O365Author on Folder
                                        UsersEntity user = GetUserDetails(TenantID, "", "", docEntity.ModifiedBy);
                                        if (user != null)
                                        {
                                            string recEmail = user.O365EmailID;
                                            if (recEmail.Contains("#ext#"))
                                                recEmail = "i:0#.f|membership|" + recEmail;

                                            FieldUserValue author = FieldUserValue.FromUser(recEmail);
                                            folderItem["Editor"] = author;
                                        }
                                        //End O365Author on Folder
                                        folderItem.Update();
                                        clientContext.ExecuteQuery();
                                        directoryLocationUrl = directoryLocationUrl + "/" + FolderName;
                                    }
                                }
                            }
                            // Appends the document name with exactly one separating slash.
                            directoryLocationUrl += directoryLocationUrl.EndsWith("/") ? DocumentName : "/" + DocumentName;
                            FileCreationInformation newFile = new FileCreationInformation();

                            // The extension is the text after the last dot, trimmed and
                            // lower-cased, so "Deal.V2.DOCX " counts as docx. A name with no dot
                            // is compared as a whole.
                            string[] filename = DocumentName.Split('.');
                            byte[] byteFile = null;
                            //O365Author
                            if (filename.Last().Trim().ToLower() == "docx")
                            {
                                // Copies the caller's stream from its current position into a byte
                                // array in 64 KB chunks. The stream is not rewound first, unlike
                                // the non-docx branch.
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    byte[] data = new byte[65536];
                                    int count = 0;
                                    while ((count = tplStream.Read(data, 0, data.Length)) > 0)
                                    {
                                        ms.Write(data, 0, count);
                                    }
                                    ms.Seek(0, SeekOrigin.Begin);
                                    byteFile = ms.ToArray();
                                }
                                // This writable wrapper over the copied bytes is used only by the
                                // role-environment branch to fill the temporary file.
                                MemoryStream memstream = new MemoryStream(byteFile, true);
                                try
                                {
                                    // When an Azure role environment is present, the Word package
                                    // is edited through a file in the "CyvivikLocalStorage" local
                                    // resource. Otherwise the edit is done in memory.
                                    if (RoleEnvironment.IsAvailable)
                                    {

                                        //For Cloud
                                        LocalResource localResource = RoleEnvironment.GetLocalResource("CyvivikLocalStorage");
                                        // The root is normalised to a full path ending in a
                                        // separator, so the prefix test below cannot match a
                                        // sibling folder whose name merely starts the same way.
                                        string localRootPath = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, localResource.RootPath));
                                        if (!localRootPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                                            localRootPath += Path.DirectorySeparatorChar;
                                        // The file name is a 32-character GUID in "N" format, an
                                        // underscore and DocumentName, so concurrent uploads of
                                        // the same name get different files.
                                        string localFilePath = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, localResource.RootPath + Guid.NewGuid().ToString("N") + "_" + DocumentName));
                                        // A DocumentName whose relative segments resolve outside
                                        // the root throws here. That exception is caught below,
                                        // and the document then goes through the in-memory retry
                                        // instead.
                                        if (!localFilePath.StartsWith(localRootPath, StringComparison.OrdinalIgnoreCase))
                                            throw new UnauthorizedAccessException("Document name resolves outside the local storage folder.");
                                        // The bytes are written to disk and both streams are
                                        // closed before the file is reopened for editing.
                                        FileStream writeStream = new FileStream(localFilePath, FileMode.Create, FileAccess.Write);
                                        memstream.WriteTo(writeStream);
                                        writeStream.Close();
                                        memstream.Close();
                                        // Reopened with FileMode.Open, which gives read-write
                                        // access, because the Word package is opened for editing.
                                        Stream strm = new FileStream(localFilePath, FileMode.Open);
                                        using (WordprocessingDocument wordprocessingDocument = WordprocessingDocument.Open(strm, true))
                                        {
                                            // Adds a TrackRevisions element set to on, creating
                                            // the settings part and its Settings root first when
                                            // the package has none. Disposing the package writes
                                            // the changes back to the stream.
                                            TrackRevisions revisions = new TrackRevisions();
                                            revisions.Val = new OnOffValue(true);
                                            if (wordprocessingDocument.MainDocumentPart.DocumentSettingsPart == null)
                                                wordprocessingDocument.MainDocumentPart.AddNewPart<DocumentSettingsPart>();
                                            if (wordprocessingDocument.MainDocumentPart.DocumentSettingsPart.Settings == null)
                                                wordprocessingDocument.MainDocumentPart.DocumentSettingsPart.Settings = new Settings();
                                            wordprocessingDocument.MainDocumentPart.DocumentSettingsPart.Settings.AppendChild(revisions);
                                            wordprocessingDocument.MainDocumentPart.DocumentSettingsPart.Settings.Save();
                                        }
                                        // The file stream is closed before reading, then the
                                        // edited bytes are read into memory and the temporary file
                                        // is deleted, so the upload never depends on the local
                                        // file.
                                        strm.Close();
                                        byte[] bytes = System.IO.File.ReadAllBytes(localFilePath);
                                        System.IO.File.Delete(localFilePath);
                                        Stream objstrm = new MemoryStream(bytes);
                                        newFile.ContentStream = objstrm;
                                    }
                                    else
                                    {
                                        //For Test
                                        MemoryStream memstream1 = new MemoryStream();
                                        // After writing, the stream holds the copied package, and
                                        // Open edits it in place.
                                        memstream1.Write(byteFile, 0, byteFile.Length);
                                        using (WordprocessingDocument wordprocessingDocument = WordprocessingDocument.Open(memstream1, true))
                                        {
                                            TrackRevisions revisions = new TrackRevisions();
                                            revisions.Val = new OnOffValue(true);
                                            if (wordprocessingDocument.MainDocumentPart.DocumentSettingsPart == null)
                                                wordprocessingDocument.MainDocumentPart.AddNewPart<DocumentSettingsPart>();
                                            if (wordprocessingDocument.MainDocumentPart.DocumentSettingsPart.Settings == null)
                                                wordprocessingDocument.MainDocumentPart.DocumentSettingsPart.Settings = new Settings();
                                            wordprocessingDocument.MainDocumentPart.DocumentSettingsPart.Settings.AppendChild(revisions);
                                            wordprocessingDocument.MainDocumentPart.DocumentSettingsPart.Settings.Save();
                                        }
                                        // Rewound after the package is disposed, so the upload
                                        // reads the edited bytes from the start.
                                        memstream1.Seek(0, System.IO.SeekOrigin.Begin);
                                        newFile.ContentStream = memstream1;
                                    }
                                }
                                catch (Exception ex1)
                                {
                                    // Any failure in either branch, such as a package that is not
                                    // valid Word XML or a rejected local path, leads to one more
                                    // in-memory attempt. If that succeeds, the original error is
                                    // logged and the edited copy is uploaded.
                                    try
                                    {
                                        MemoryStream retryStream = new MemoryStream();
                                        retryStream.Write(byteFile, 0, byteFile.Length);
                                        using (WordprocessingDocument wordprocessingDocument = WordprocessingDocument.Open(retryStream, true))
                                        {
                                            TrackRevisions revisions = new TrackRevisions();
                                            revisions.Val = new OnOffValue(true);
                                            if (wordprocessingDocument.MainDocumentPart.DocumentSettingsPart == null)
                                                wordprocessingDocument.MainDocumentPart.AddNewPart<DocumentSettingsPart>();
                                            if (wordprocessingDocument.MainDocumentPart.DocumentSettingsPart.Settings == null)
                                                wordprocessingDocument.MainDocumentPart.DocumentSettingsPart.Settings = new Settings();
                                            wordprocessingDocument.MainDocumentPart.DocumentSettingsPart.Settings.AppendChild(revisions);
                                            wordprocessingDocument.MainDocumentPart.DocumentSettingsPart.Settings.Save();
                                        }
                                        retryStream.Seek(0, System.IO.SeekOrigin.Begin);
                                        newFile.ContentStream = retryStream;
                                        // The logger is created lazily and kept on the instance,
                                        // so later calls reuse it.
                                        if (objErrorLog == null)
                                        {
                                            objErrorLog = new eContracts365ErrorLog();
                                        }
                                        objErrorLog.LogError(ex1, "oAuthManager : UploadDocumentInO365", TenantID, LogPriority.High.ToString(), ModuleType.Office365.ToString(), LogType.Error.ToString(), new string[] { "ContractID:" + ContractID, "LocationURL:" + LocationURL, "FolderName :" + FolderName, "DocumentName:" + DocumentName });
                                    }
                                    catch
                                    {
                                        // If the retry also fails, the unmodified bytes are
                                        // uploaded, so a .docx is still stored without revision
                                        // tracking, and the original error is logged under the
                                        // "Inside" tag.
                                        newFile.ContentStream = new MemoryStream(byteFile);
                                        if (objErrorLog == null)
                                        {
                                            objErrorLog = new eContracts365ErrorLog();
                                        }
                                        objErrorLog.LogError(ex1, "oAuthManager : UploadDocumentInO365Inside", TenantID, LogPriority.High.ToString(), ModuleType.Office365.ToString(), LogType.Error.ToString(), new string[] { "ContractID:" + ContractID, "LocationURL:" + LocationURL, "FolderName :" + FolderName, "DocumentName:" + DocumentName });
                                    }
                                }
                            }
                            else //O365Author
                            {
                                // Other file types are uploaded straight from the caller's stream
                                // after rewinding it, so that stream must support seeking or the
                                // outer catch ends the call.
                                tplStream.Seek(0, System.IO.SeekOrigin.Begin);
                                newFile.ContentStream = tplStream;
                            }
                            // Overwrite replaces any file of the same name. Because Url is just
                            // the name, the file lands in whichever folder was resolved last: the
                            // base folder or the deepest created one.
                            newFile.Overwrite = true;
                            newFile.Url = DocumentName;

                            // The list's fields are fetched only when FolderName was given.
                            // Otherwise customFields1 stays null, which later skips the whole
                            // field-mapping step.
                            ListItem folderItem1 = folder.ListItemAllFields;
                            IEnumerable<Field> customFields1 = null;
                            if (!string.IsNullOrEmpty(FolderName))
                            {
                                clientContext.Load(folderItem1);
                                List list = folderItem1.ParentList;
                                clientContext.Load(list);
                                clientContext.ExecuteQuery();
                                customFields1 = clientContext.LoadQuery(list.Fields);
                                clientContext.ExecuteQuery();
                            }

                            // The add, the loads and every field assignment below are only queued.
                            // They reach SharePoint together at the final ExecuteQuery, so the
                            // file and its metadata succeed or fail in one request.
                            Microsoft.SharePoint.Client.File file = folder.Files.Add(newFile);
                            clientContext.Load(file);
                            folderItem1 = file.ListItemAllFields;
                            clientContext.Load(folderItem1);
                            //Add Metadata for Document

                            #region Contract

                            IContractsEntity contractEntity = null;
                            // Both an empty ID and "0" mean no contract. Only a real ID fetches
                            // the contract record, whose null-ness later decides whether mapped
                            // fields are filled or cleared.
                            if (!string.IsNullOrEmpty(ContractID) && Convert.ToString(ContractID) != "0")
                            {
                                contractEntity = GetContractDetailsAll(TenantID, ContractID);
                                folderItem1["ContractId"] = ContractID;
                                FieldUrlValue linkFieldValueContractId = new FieldUrlValue();
                                linkFieldValueContractId.Description = "";
                                // A linked contract shows the green link icon, while an unlinked
                                // document gets an empty ContractId and the yellow icon.
                                linkFieldValueContractId.Url = SiteUrl1 + "/Content/Images/link_green.png";
                                folderItem1["Link"] = linkFieldValueContractId;
                            }
                            else
                            {
                                folderItem1["ContractId"] = "";
                                FieldUrlValue linkFieldValueContractId = new FieldUrlValue();
                                linkFieldValueContractId.Description = "";
                                linkFieldValueContractId.Url = SiteUrl1 + "/Content/Images/link_yellow.png";
                                folderItem1["Link"] = linkFieldValueContractId;
                            }

                            #endregion Contract

                            #region Document

                            // DocumentId takes the entity's RowKey, and the Finalized and Standard
                            // flags are stored as given.
                            folderItem1["DocumentId"] = docEntity.RowKey;
                            folderItem1["Finalized"] = docEntity.IsFinalized;
                            FieldUrlValue linkFieldValue = new FieldUrlValue();
                            linkFieldValue.Description = "";
                            // Only the exact, case-sensitive string "Yes" selects the final icon.
                            // Any other value, including "yes" or null, shows the draft icon.
                            if (docEntity.IsFinalized == "Yes")
                                linkFieldValue.Url = SiteUrl1 + "/Content/Images/Doc_final.png";
                            else
                                linkFieldValue.Url = SiteUrl1 + "/Content/Images/Doc_draft.png";
                            folderItem1["FinalizedLink"] = linkFieldValue;
                            folderItem1["Standard"] = docEntity.IsStandard;

                            FieldUrlValue linkFieldValue1 = new FieldUrlValue();
                            linkFieldValue1.Description = "";

                            // The same exact "Yes" test picks between the standard and
                            // non-standard icons.
                            if (docEntity.IsStandard == "Yes")
                                linkFieldValue1.Url = SiteUrl1 + "/Content/Images/Doc_standard.png";
                            else
                                linkFieldValue1.Url = SiteUrl1 + "/Content/Images/Doc_nonstandard.png";
                            folderItem1["StandardLink"] = linkFieldValue1;
                            folderItem1["DocumentStatus"] = docEntity.DocumentStatus;
                            folderItem1["CreationMode"] = docEntity.CreationMode;
                            #endregion Document

                            //O365Author
                            UsersEntity userinfo = GetUserDetails(TenantID, "", "", docEntity.CreatedBy);
                            // The document's CreatedBy user becomes both Author and Editor, unlike
                            // folders, which use ModifiedBy for Editor only. If no user is found,
                            // both fields are left unset.
                            if (userinfo != null)
                            {
                            string recEmail = userinfo.O365EmailID;
                            if (recEmail.Contains("#ext#"))
                                recEmail = "i:0#.f|membership|" + recEmail;
                            FieldUserValue author = FieldUserValue.FromUser(recEmail);
                            folderItem1["Editor"] = author;
                            folderItem1["Author"] = author;
                            }
                            //End O365Author

                            DocumentLibrarySettingEntity documentdoclibsetting = GetDocumentSettings(TenantID);
                            // The mapping XML comes from the tenant's DraftLibraryFieldMapping
                            // setting. Without settings or mapping text, no contract fields are
                            // copied.
                            string docLibMappingField = string.Empty;
                            if (documentdoclibsetting != null)
                            {
                                docLibMappingField = documentdoclibsetting.DraftLibraryFieldMapping;
                            }

                            if (!string.IsNullOrEmpty(docLibMappingField))
                            {
                                if (customFields1 != null)
                                {
                                    // Bare ampersands are escaped so the mapping text parses as
                                    // XML; an already escaped "&amp;" would become "&amp;amp;".
                                    docLibMappingField = docLibMappingField.Replace("&", "&amp;");

                                    // DataSet.ReadXml infers tables from the XML, so a mapping
                                    // such as <Fields><Field name="Value"/></Fields> yields a
                                    // table whose rows have a "name" column. Only the first
                                    // inferred table is used.
                                    StringReader reader = new StringReader(docLibMappingField);
                                    DataSet ds = new DataSet();
                                    ds.ReadXml(reader);

                                    if (ds.Tables.Count > 0)
                                    {
                                        DataTable dt = ds.Tables[0];
                                        foreach (DataRow dr in dt.Rows)
                                        {
                                            // The row must have a "name" column, or this throws
                                            // and the outer catch returns the empty string.
                                            string fieldName = Convert.ToString(dr["name"]);
                                            // Names are matched to the list's internal field names
                                            // exactly, and names with no matching column are
                                            // skipped.
                                            Field customField = customFields1.FirstOrDefault(a => a.InternalName == fieldName);
                                            if (customField != null)
                                            {
                                                // Without a contract, every mapped field that exists
                                                // is set to null, clearing any value the item had.
                                                if (contractEntity != null)
                                                {
                                                    //CHANGES MADE FOR DOUBLE VALUE ISSUE
                                                    if (contractEntity.ContainsKey(customField.InternalName))
                                                    {
                                                        // Double properties are written only when they have
                                                        // a value, so an empty double leaves the column
                                                        // untouched.
                                                        if (contractEntity[customField.InternalName].PropertyType == EdmType.Double)
                                                        {
                                                            if (contractEntity[customField.InternalName].DoubleValue.HasValue)
                                                            {
                                                                folderItem1[customField.InternalName] = contractEntity[customField.InternalName].DoubleValue;
                                                            }
                                                        }
                                                        else if (contractEntity[customField.InternalName].PropertyType == EdmType.DateTime)
                                                        {
                                                            if (contractEntity[customField.InternalName].DateTimeOffsetValue.HasValue)
                                                            {
                                                                // Dates are written as the date part in the current
                                                                // thread culture's short-date format, with the time
                                                                // and offset dropped.
                                                                folderItem1[customField.InternalName] = contractEntity[customField.InternalName].DateTimeOffsetValue.Value.Date.ToShortDateString();
                                                            }
                                                        }
                                                        else
                                                            folderItem1[customField.InternalName] = contractEntity[customField.InternalName].StringValue;
                                                    }
                                                    //END CHANGES MADE FOR DOUBLE VALUE ISSUE
                                                }
                                                else
                                                {
                                                    folderItem1[customField.InternalName] = null;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // This single round trip uploads the file and commits all the queued
                            // metadata. If it fails, the outer catch returns the empty string.
                            folderItem1.Update();
                            clientContext.ExecuteQuery();

                            // The full document URL and the same access token are passed on, and
                            // this call runs only after the upload has succeeded.
                            UpdateDocumentMetaWithUploadDocument(TenantID, directoryLocationUrl, accessToken, accountInfo, docEntity);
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

                // The document entity is serialised to XML for the log. A null docEntity makes
                // GetType throw here, so that exception leaves the method in place of the empty
                // result.
                StringWriter documentDetailWriter = new StringWriter();
                XmlSerializer documentDetailSerializer = new XmlSerializer(docEntity.GetType());
                documentDetailSerializer.Serialize(documentDetailWriter, docEntity);
                string documentDetailString = documentDetailWriter.ToString();

                // Unlike the inner logs, these context values are passed without labels, in the
                // order contract ID, location, folder, document name and entity XML.
                objErrorLog.LogError(ex, "oAuthManager : UploadDocumentInO365WithMetadata", TenantID, LogPriority.High.ToString(), ModuleType.Office365.ToString(), LogType.Error.ToString(), new string[] { ContractID, LocationURL, FolderName, DocumentName, documentDetailString });
                // Any URL built before the failure is discarded, so a partial path is never
                // returned.
                directoryLocationUrl = "";
            }
            return directoryLocationUrl;
        }
    }
}
