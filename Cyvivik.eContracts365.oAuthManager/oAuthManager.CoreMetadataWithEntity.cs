/*
 * Pushes a stored document's metadata and name to its SharePoint Online item, or renames a folder
 * item, for one tenant. The tenant's account record supplies the site URL and app credentials,
 * which are turned into an access token and a client context. For files, the list item receives
 * contract, status and icon-link fields plus any fields named in the tenant's draft-library
 * mapping XML. Any missing intermediate folders on the URL path are then created, and the file may
 * be moved to a new name. Success returns a URL; failure returns "~" plus the exception message
 * and logs the error with the serialized document entity.
 */
using Cyvivik.eContracts365.TableEntities;
using System;
using System.Linq;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using System.Xml.Serialization;
using System.IO;
using System.Data;
using System.Xml;
using Microsoft.Azure;


namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        /* Updating document metadata in O365 associated to core document library */
        public string UpdateDocumentCoreMetadataInO365(string TenantID, string ContractID, string FileURL, string IsFolder, string DocumentName, DocumentEntity docEntity, string UserName)
        {
            // Stays empty when the item is a folder, when the client context is null or when
            // FileURL is empty, because only the file branch assigns a URL to it.
            string strResult = string.Empty;
            try
            {
                // The account's HostURL is the site root used both for the token request and for
                // stripping the site prefix off FileURL later.
                AccountsEntity objAccount = GetAccountDetail(TenantID);
                string TargetSiteURL = objAccount.HostURL;
                // A token given to the constructor is used; the account's stored token is read
                // only when none was given.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? objAccount.RefreshToken : this.refreshToken;
                // TokenHelper's ClientId and ClientSecret are static, so they must be set to this
                // tenant's values before GetAccessToken runs on the next lines; any other call
                // sharing TokenHelper sees them too.
                TokenHelper.ClientId = objAccount.ClientID;
                TokenHelper.ClientSecret = objAccount.ClientSecret;
                Uri targetUri = new Uri(TargetSiteURL);
                // Exchanges the refresh token for an access token scoped to the SharePoint
                // principal on the site's host (Uri.Authority) in the realm read from the target
                // URL.
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, targetUri.Authority, TokenHelper.GetRealmFromTargetUrl(targetUri)).AccessToken;
                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(targetUri.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        // Exact, case-sensitive string compare: only "True" takes the folder
                        // branch, so "true" or "1" is treated as a file.
                        if (IsFolder == "True")
                        {
                            Microsoft.SharePoint.Client.Folder objFolder = null;
                            if (!string.IsNullOrEmpty(FileURL))
                            {
                                // The folder is loaded first so that its ServerRelativeUrl and
                                // ListItemAllFields can be used by the rename step further down.
                                objFolder = clientContext.Web.GetFolderByServerRelativeUrl(FileURL);
                                clientContext.Load(objFolder);
                                clientContext.ExecuteQuery();
                                // The folder-creation walk runs only when FileURL contains the
                                // site URL, since the site prefix is stripped to get the
                                // library-relative segments.
                                int resultCheck = FileURL.IndexOf(TargetSiteURL);
                                if (resultCheck > -1)
                                {
                                    string strStatus = FileURL.Replace(TargetSiteURL, "");
                                    string[] spinFolders = strStatus.Split('/');
                                    if (spinFolders.Length > 2)
                                    {
                                        Microsoft.SharePoint.Client.Folder objParentFolder = null;
                                        // Starts the walk at the library folder named by segment
                                        // 1.
                                        objParentFolder = clientContext.Web.GetFolderByServerRelativeUrl(spinFolders[1]);
                                        clientContext.Load(objParentFolder);
                                        clientContext.ExecuteQuery();
                                        // Visits segments 2 through Length-2, so the last segment
                                        // (the item itself) is never created here. In the example,
                                        // counter takes the values 2 ("X") and 3 ("Y").
                                        for (int counter = 2; counter < spinFolders.Length - 1; counter++)
                                        {
                                            // Empty segments from doubled slashes are skipped and
                                            // leave objParentFolder where it was.
                                            if (!string.IsNullOrEmpty(spinFolders[counter]))
                                            {
                                                // Only the first folder below the library is looked
                                                // up before being created. Deeper levels always go
                                                // through Folders.Add under the current parent.
                                                if (counter == 2)
                                                {
                                                    try
                                                    {
                                                        // If "Docs/X" loads, objParentFolder moves to it and
                                                        // nothing is created. If the query throws, the catch
                                                        // below creates it.
                                                        objParentFolder = clientContext.Web.GetFolderByServerRelativeUrl(spinFolders[1] + "/" + spinFolders[counter]);
                                                        clientContext.Load(objParentFolder);
                                                        clientContext.ExecuteQuery();
                                                    }
                                                    catch (Exception)
                                                    {
                                                        // Reloads the library folder, since objParentFolder
                                                        // may point at the failed lookup.
                                                        objParentFolder = clientContext.Web.GetFolderByServerRelativeUrl(spinFolders[1]);
                                                        clientContext.Load(objParentFolder);
                                                        clientContext.ExecuteQuery();
                                                        objParentFolder = objParentFolder.Folders.Add(spinFolders[counter]);
                                                        var item = objParentFolder.ListItemAllFields;
                                                        clientContext.Load(item);
                                                        // New folders are tagged with the literal "Folder"
                                                        // in ContractId.
                                                        item["ContractId"] = "Folder";
                                                        // The Editor field is set from the calling user's
                                                        // O365 e-mail only when a user record is found.
                                                        // Otherwise the folder keeps the default editor.
                                                        UsersEntity objEditor = GetUserDetails(TenantID, "", "", UserName);
                                                        if (objEditor != null)
                                                        {
                                                            // E-mails containing "#ext#" are prefixed to form
                                                            // the SharePoint claims login name before
                                                            // FieldUserValue.FromUser resolves them.
                                                            string editorUserName = objEditor.O365EmailID; if (editorUserName.Contains("#ext#")) editorUserName = "i:0#.f|membership|" + editorUserName;
                                                            Microsoft.SharePoint.Client.FieldUserValue editor = Microsoft.SharePoint.Client.FieldUserValue.FromUser(editorUserName);
                                                            item["Editor"] = editor;
                                                        }

                                                        item.Update();
                                                        clientContext.ExecuteQuery();
                                                    }
                                                }
                                                else
                                                {
                                                    // Each deeper segment is added under the folder
                                                    // produced by the previous step, which builds the
                                                    // path one level at a time.
                                                    objParentFolder = objParentFolder.Folders.Add(spinFolders[counter]);
                                                    var item = objParentFolder.ListItemAllFields;
                                                    clientContext.Load(item);
                                                    item["ContractId"] = "Folder";

                                                    UsersEntity objEditor = GetUserDetails(TenantID, "", "", UserName);
                                                    if (objEditor != null)
                                                    {
                                                        string editorUserName = objEditor.O365EmailID; if (editorUserName.Contains("#ext#")) editorUserName = "i:0#.f|membership|" + editorUserName;
                                                        Microsoft.SharePoint.Client.FieldUserValue editor = Microsoft.SharePoint.Client.FieldUserValue.FromUser(editorUserName);
                                                        item["Editor"] = editor;
                                                    }

                                                    item.Update();
                                                    clientContext.ExecuteQuery();
                                                }
                                            }
                                        }
                                    }
                                }

                                // Renames the folder by writing DocumentName to FileLeafRef on its
                                // list item. No extension handling applies to folders.
                                if (!string.IsNullOrEmpty(DocumentName))
                                {
                                    string csvalue = objFolder.ServerRelativeUrl;
                                    csvalue = csvalue.Split('/').Last().Split('.').First();
                                    objFolder.ListItemAllFields["FileLeafRef"] = DocumentName;
                                    objFolder.ListItemAllFields.Update();
                                    clientContext.ExecuteQuery();


                                }

                            }
                        }
                        else
                        {
                            Microsoft.SharePoint.Client.File objFile = null;
                            if (!string.IsNullOrEmpty(FileURL))
                            {
                                string url = string.Empty;
                                // The base URL for the icon links comes from the cloud setting
                                // "SiteUrl" first, then from web.config appSettings. If neither is
                                // set, it stays empty and the icon URLs start with "/Content".
                                if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                                    url = CloudConfigurationManager.GetSetting("SiteUrl");
                                else if(!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                                    url = Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));

                                var oUri = new Uri(FileURL);
                                objFile = clientContext.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(oUri.AbsolutePath));
                                clientContext.Load(objFile);
                                clientContext.ExecuteQuery();
                                // Each Load is followed by ExecuteQuery because the next step
                                // reads what was just fetched: the item, then its parent list,
                                // then that list's fields.
                                var MetadataForDoc = objFile.ListItemAllFields;
                                clientContext.Load(MetadataForDoc);
                                clientContext.ExecuteQuery();
                                var oList = MetadataForDoc.ParentList;
                                clientContext.Load(oList);
                                clientContext.ExecuteQuery();
                                // liflds is filled only once the following ExecuteQuery runs, and
                                // the mapping loop below matches mapped names against these
                                // fields' InternalName.
                                var liflds = clientContext.LoadQuery(oList.Fields);
                                clientContext.ExecuteQuery();

                                IContractsEntity ltContract = null;
                                // An empty ContractID or "0" means no linked contract. ContractId
                                // is cleared, the yellow link icon is used, and every mapped field
                                // is later set to null.
                                if (!string.IsNullOrEmpty(ContractID) && Convert.ToString(ContractID) != "0")
                                {
                                    // The contract record is read here because the mapping loop
                                    // uses it to fill the list fields.
                                    ltContract = GetContractDetailsAll(TenantID, ContractID);
                                    MetadataForDoc["ContractId"] = ContractID;
                                    Microsoft.SharePoint.Client.FieldUrlValue oField = new Microsoft.SharePoint.Client.FieldUrlValue();
                                    oField.Description = "";
                                    oField.Url = url + "/Content/Images/link_green.png";
                                    MetadataForDoc["Link"] = oField;
                                }
                                else
                                {
                                    MetadataForDoc["ContractId"] = "";
                                    Microsoft.SharePoint.Client.FieldUrlValue ofield = new Microsoft.SharePoint.Client.FieldUrlValue();
                                    ofield.Description = "";
                                    ofield.Url = url + "/Content/Images/link_yellow.png";
                                    MetadataForDoc["Link"] = ofield;
                                }

                                // The item stores the table row key as DocumentId, linking the
                                // SharePoint item back to the document record.
                                MetadataForDoc["DocumentId"] = docEntity.RowKey;
                                MetadataForDoc["Finalized"] = docEntity.IsFinalized;
                                Microsoft.SharePoint.Client.FieldUrlValue oFinalized = new Microsoft.SharePoint.Client.FieldUrlValue();
                                oFinalized.Description = "";
                                // Only the exact string "Yes" selects the final icon. Any other
                                // value, including "yes" or null, shows the draft icon.
                                if (docEntity.IsFinalized == "Yes")
                                    oFinalized.Url = url + "/Content/Images/Doc_final.png";
                                else
                                    oFinalized.Url = url + "/Content/Images/Doc_draft.png";
                                MetadataForDoc["FinalizedLink"] = oFinalized;

                                MetadataForDoc["Standard"] = docEntity.IsStandard;
                                Microsoft.SharePoint.Client.FieldUrlValue oStandard = new Microsoft.SharePoint.Client.FieldUrlValue();
                                oStandard.Description = "";
                                // Same rule as Finalized: only "Yes" gives the standard icon.
                                if (docEntity.IsStandard == "Yes")
                                    oStandard.Url = url + "/Content/Images/Doc_standard.png";
                                else
                                    oStandard.Url = url + "/Content/Images/Doc_nonstandard.png";
                                MetadataForDoc["StandardLink"] = oStandard;



                                MetadataForDoc["DocumentStatus"] = docEntity.DocumentStatus;
                                MetadataForDoc["CreationMode"] = docEntity.CreationMode;
                                // Editor here is taken from the document's ModifiedBy, not from
                                // the UserName argument used for new folders.
                                UsersEntity objModifier = GetUserDetails(TenantID, "", "", docEntity.ModifiedBy);
                                if (objModifier != null)
                                {
                                    string editorUserName = string.Empty;
                                    editorUserName = objModifier.O365EmailID;
                                    if (editorUserName.Contains("#ext#")) editorUserName = "i:0#.f|membership|" + editorUserName;
                                    Microsoft.SharePoint.Client.FieldUserValue editor = Microsoft.SharePoint.Client.FieldUserValue.FromUser(editorUserName);
                                    MetadataForDoc["Editor"] = editor;
                                }

                                // The field mapping comes from the tenant's document library
                                // settings. With no settings or an empty mapping, only the fixed
                                // fields above are saved.
                                DocumentLibrarySettingEntity objDocLibrarySetting = GetDocumentSettings(TenantID);
                                string strMapping = string.Empty;
                                if (objDocLibrarySetting != null)
                                {
                                    strMapping = objDocLibrarySetting.DraftLibraryFieldMapping;
                                }
                                if (!string.IsNullOrEmpty(strMapping))
                                {
                                    // Bare ampersands are escaped so that the mapping text parses
                                    // as XML.
                                    strMapping = strMapping.Replace("&", "&amp;");
                                    StringReader stream = new StringReader(strMapping);
                                    DataSet dsMapping = new DataSet();
                                    // DTD processing is prohibited and no resolver is set, so the
                                    // mapping cannot pull in external entities. DataSet.ReadXml
                                    // infers tables from the element structure.
                                    dsMapping.ReadXml(XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));

                                    if (dsMapping.Tables.Count > 0)
                                    {
                                        // Only the first inferred table is used, and each of its
                                        // rows must have a "name" column holding a list field's
                                        // internal name.
                                        DataTable dt = dsMapping.Tables[0];

                                        // Any exception inside the loop, such as a missing "name"
                                        // column, stops the remaining rows silently. Values
                                        // already assigned are still saved by the Update below.
                                        try
                                        {

                                            dt.Rows.OfType<DataRow>().ToList()
                                            .ForEach(dr =>
                                            {

                                                string fieldName = Convert.ToString(dr["name"]);
                                                // Mapping names that match no field of the item's
                                                // list are skipped.
                                                var fieldVal = liflds.FirstOrDefault(a => a.InternalName == fieldName);
                                                if (fieldVal != null)
                                                {
                                                    if (ltContract != null)
                                                    {
                                                        // List fields that the contract lacks are left
                                                        // unchanged rather than cleared.
                                                        if (ltContract.ContainsKey(fieldVal.InternalName))
                                                        {
                                                            // Doubles are copied as numbers. DateTimes become
                                                            // the date part formatted as a short date string in
                                                            // the current culture. Every other property is
                                                            // copied from its StringValue.
                                                            if (ltContract[fieldVal.InternalName].PropertyType == Microsoft.WindowsAzure.Storage.Table.EdmType.Double && ltContract[fieldVal.InternalName].DoubleValue != null)
                                                            {
                                                                MetadataForDoc[fieldVal.InternalName] = ltContract[fieldVal.InternalName].DoubleValue;
                                                            }
                                                            else if (ltContract[fieldVal.InternalName].PropertyType == Microsoft.WindowsAzure.Storage.Table.EdmType.DateTime && ltContract[fieldVal.InternalName].DateTimeOffsetValue != null)
                                                            {
                                                                MetadataForDoc[fieldVal.InternalName] = ltContract[fieldVal.InternalName].DateTimeOffsetValue.Value.Date.ToShortDateString();
                                                            }
                                                            else
                                                                MetadataForDoc[fieldVal.InternalName] = ltContract[fieldVal.InternalName].StringValue;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // With no contract, each mapped field that exists on
                                                        // the list is blanked.
                                                        MetadataForDoc[fieldVal.InternalName] = null;
                                                    }
                                                }
                                            });


                                        }
                                        catch { }
                                    }
                                }
                                // A single Update and ExecuteQuery commits all the metadata set
                                // above in one round trip.
                                MetadataForDoc.Update();
                                clientContext.ExecuteQuery();

                                // The same folder walk as the folder branch runs after the
                                // metadata save. With the earlier example it ensures "Docs/X" and
                                // "Docs/X/Y" exist.
                                int resultCheck = FileURL.IndexOf(TargetSiteURL);
                                if (resultCheck > -1)
                                {
                                    string strStatus = FileURL.Replace(TargetSiteURL, "");
                                    string[] spinFolders = strStatus.Split('/');
                                    if (spinFolders.Length > 2)
                                    {
                                        Microsoft.SharePoint.Client.Folder objParentFolder = null;
                                        objParentFolder = clientContext.Web.GetFolderByServerRelativeUrl(spinFolders[1]);
                                        clientContext.Load(objParentFolder);
                                        clientContext.ExecuteQuery();

                                        for (int counter = 2; counter < spinFolders.Length - 1; counter++)
                                        {
                                            if (!string.IsNullOrEmpty(spinFolders[counter]))
                                            {
                                                if (counter == 2)
                                                {
                                                    try
                                                    {
                                                        objParentFolder = clientContext.Web.GetFolderByServerRelativeUrl(spinFolders[1] + "/" + spinFolders[counter]);
                                                        clientContext.Load(objParentFolder);
                                                        clientContext.ExecuteQuery();
                                                    }
                                                    catch (Exception)
                                                    {
                                                        objParentFolder = clientContext.Web.GetFolderByServerRelativeUrl(spinFolders[1]);
                                                        clientContext.Load(objParentFolder);
                                                        clientContext.ExecuteQuery();
                                                        objParentFolder = objParentFolder.Folders.Add(spinFolders[counter]);
                                                        var item = objParentFolder.ListItemAllFields;
                                                        clientContext.Load(item);
                                                        item["ContractId"] = "Folder";

                                                        UsersEntity objEditor = GetUserDetails(TenantID, "", "", UserName);
                                                        if (objEditor != null)
                                                        {
                                                            string editorUserName = objEditor.O365EmailID; if (editorUserName.Contains("#ext#")) editorUserName = "i:0#.f|membership|" + editorUserName;
                                                            Microsoft.SharePoint.Client.FieldUserValue editor = Microsoft.SharePoint.Client.FieldUserValue.FromUser(editorUserName);
                                                            item["Editor"] = editor;
                                                        }
                                                        item.Update();
                                                        clientContext.ExecuteQuery();
                                                    }
                                                }
                                                else
                                                {
                                                    objParentFolder = objParentFolder.Folders.Add(spinFolders[counter]);
                                                    var item = objParentFolder.ListItemAllFields;
                                                    clientContext.Load(item);
                                                    item["ContractId"] = "Folder";

                                                    UsersEntity objEditor = GetUserDetails(TenantID, "", "", UserName);
                                                    if (objEditor != null)
                                                    {
                                                        string editorUserName = objEditor.O365EmailID; if (editorUserName.Contains("#ext#")) editorUserName = "i:0#.f|membership|" + editorUserName;
                                                        Microsoft.SharePoint.Client.FieldUserValue editor = Microsoft.SharePoint.Client.FieldUserValue.FromUser(editorUserName);
                                                        item["Editor"] = editor;
                                                    }
                                                    item.Update();
                                                    clientContext.ExecuteQuery();
                                                }
                                            }
                                        }
                                    }
                                }

                                // Rename step. Example: FileURL ".../Docs/X/old.docx" and
                                // DocumentName "New" give ".../Docs/X/New.docx". A last segment
                                // without a dot such as "readme" keeps "readme" as the extension,
                                // giving "New.readme".
                                if (!string.IsNullOrEmpty(DocumentName))
                                {
                                    string strFile = string.Empty;
                                    string fileExt = FileURL.Split('/').Last();
                                    strFile = FileURL.Replace(fileExt, DocumentName + "." + fileExt.Split('.').Last());
                                    var RenameUri = new Uri(strFile);

                                    // Reloads the file after the metadata update so the move
                                    // operates on current server state.
                                    clientContext.Load(objFile);
                                    clientContext.ExecuteQuery();

                                    // The document record is written before the move. If MoveTo
                                    // then throws, that record update has already happened and the
                                    // method returns the "~" error string.
                                    UpdateDocument(TenantID, docEntity.RowKey, docEntity);
                                    // Overwrite makes the move replace any existing file already
                                    // at the new name.
                                    objFile.MoveTo(Uri.UnescapeDataString(RenameUri.AbsolutePath), Microsoft.SharePoint.Client.MoveOperations.Overwrite);
                                    clientContext.ExecuteQuery();
                                    // Callers receive the renamed absolute URL, or the original
                                    // URL at the next branch when no new name was given.
                                    strResult = strFile;

                                }
                                else
                                {
                                    strResult = FileURL;
                                }


                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                strResult = "";
                // A leading "~" marks failure for callers. The earlier empty assignment is
                // immediately replaced.
                strResult = "~" + ex.Message.ToString();
                // The logger field is created on first use and kept for later calls on this
                // instance.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }               
                System.IO.StringWriter stringWriter = new System.IO.StringWriter();
                // The document entity is serialized to XML so the log entry records the exact data
                // that failed to apply, along with the call's other arguments.
                var serializer = new XmlSerializer(docEntity.GetType());
                serializer.Serialize(stringWriter, docEntity);
                string xmlData = stringWriter.ToString();
                objErrorLog.LogError(ex, "oAuthManager : UpdateDocumentCoreMetadataInO365", TenantID, LogPriority.Critical.ToString(), ModuleType.oAuthManager.ToString(), LogType.Real.ToString(), ContractID, FileURL,  IsFolder,  DocumentName, UserName, xmlData);
            }
            // Returns an empty string, a file URL, or "~" plus an error message, depending on the
            // path taken above.
            return strResult;
        }

    }
}
