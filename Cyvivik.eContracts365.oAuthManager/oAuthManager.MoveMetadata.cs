/*
 * Moves or renames a draft document in a tenant's SharePoint site and then writes its tracking
 * metadata. It reads the tenant's account, exchanges a refresh token for an access token and opens
 * a client context on the account's host URL. For a folder, it only renames the folder's list
 * item. For a file, it can move the file to FileURL, then sets contract, status and icon-link
 * columns, sets the editor, and copies contract values into the list columns named by the tenant's
 * draft-library mapping. Exceptions are logged with the arguments and the serialized
 * DocumentEntity rather than rethrown.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.IO;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System.IO.Compression;
using Microsoft.WindowsAzure.Storage.Table;
using System.Web;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Data;
using Microsoft.SharePoint.Client.Search.Query;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.IdentityModel.S2S.Tokens;
using Microsoft.IdentityModel.S2S.Protocols.OAuth2;
using System.IdentityModel;
using Microsoft.WindowsAzure;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Xml.Serialization;
using System.Net.Mail;
using Microsoft.Azure;
using System.Security.Cryptography;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using System.Web.Caching;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Microsoft.SharePoint.Client.Search.Administration;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Web.Script.Serialization;
using System.ServiceModel;

using ListItem = Microsoft.SharePoint.Client.ListItem;

namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        //Move document of draft library to corporate library
        public string MoveDocumentMetadataIno365(string TenantID, string ContractID, string FileURL, string IsFolder, string DocumentName, DocumentEntity docEntity)
        {
            // Stays empty unless the file branch performs a move, so callers get an empty string
            // for folders, for files that are not moved, and whenever an exception is caught.
            string filepath = string.Empty;

            try
            {
                // The account record supplies the site host URL, the app client id and secret, and
                // a stored refresh token.
                AccountsEntity objAccount = GetAccountDetail(TenantID);
                string siteurl = objAccount.HostURL;

                // A refresh token given to the constructor takes precedence. The account's
                // stored token is used only when none was given.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? objAccount.RefreshToken : this.refreshToken;
                // These are assigned on the TokenHelper type itself, so they are shared by every
                // use of TokenHelper. They must be set before GetAccessToken on the next lines,
                // which relies on them.
                TokenHelper.ClientId = objAccount.ClientID;
                TokenHelper.ClientSecret = objAccount.ClientSecret;

                Uri spAuthority = new Uri(siteurl);
                string accesstoken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, spAuthority.Authority, TokenHelper.GetRealmFromTargetUrl(spAuthority)).AccessToken;
                // The context is opened on the full site URL and disposed when the block ends,
                // including when an exception leaves it.
                using (ClientContext clientcontext = TokenHelper.GetClientContextWithAccessToken(spAuthority.ToString(), accesstoken))
                {
                    if (clientcontext != null)
                    {
                        // This is an exact, case-sensitive comparison, so "true" or "TRUE" takes
                        // the file branch.
                        if (IsFolder == "True")
                        {
                            Folder folder = null;
                            if (!string.IsNullOrEmpty(docEntity.DocumentUrl))
                            {
                                // In this branch DocumentUrl is used directly as a server-relative
                                // path. The file branch instead parses it as an absolute URL.
                                folder = clientcontext.Web.GetFolderByServerRelativeUrl(docEntity.DocumentUrl);
                                clientcontext.Load(folder);
                                clientcontext.ExecuteQuery();

                                if (!string.IsNullOrEmpty(DocumentName))
                                {
                                    string docLibName = folder.ServerRelativeUrl;
                                    docLibName = docLibName.Split('/').Last().Split('.').First();
                                    // Renaming is done by writing FileLeafRef on the folder's list
                                    // item, and a separate ExecuteQuery commits it. Folders get no
                                    // other metadata.
                                    folder.ListItemAllFields["FileLeafRef"] = DocumentName;
                                    folder.ListItemAllFields.Update();
                                    clientcontext.ExecuteQuery();
                                }
                            }
                        }
                        else
                        {
                            Microsoft.SharePoint.Client.File file = null;
                            if (!string.IsNullOrEmpty(docEntity.DocumentUrl))
                            {
                                string strSitePath = string.Empty;

                                // Cloud configuration is checked first and web.config app settings
                                // second. If neither has SiteUrl, the icon URLs below are left
                                // root-relative, for example "/Content/Images/link_green.png".
                                if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                                    strSitePath = CloudConfigurationManager.GetSetting("SiteUrl");
                                else if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                                    strSitePath = Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));

                                Uri urldocument = new Uri(docEntity.DocumentUrl);
                                
                                file = clientcontext.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(urldocument.AbsolutePath));
                                clientcontext.Load(file);
                                clientcontext.ExecuteQuery();

                                // In the file branch DocumentName is only tested for emptiness.
                                // The destination comes from FileURL, not from this name.
                                if (!string.IsNullOrEmpty(DocumentName))
                                {
                                    clientcontext.Load(file);
                                    clientcontext.ExecuteQuery();
                                    // Overwrite replaces any existing file at FileURL. The move is
                                    // committed by its own ExecuteQuery before any metadata is
                                    // written.
                                    file.MoveTo(FileURL, MoveOperations.Overwrite);
                                    clientcontext.ExecuteQuery();
                                    // The file is looked up again at its new path so that the
                                    // metadata below goes to the moved item. This also requires
                                    // FileURL to be an absolute URL.
                                    urldocument = new Uri(FileURL);
                                    
                                    file = clientcontext.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(urldocument.AbsolutePath));
                                    clientcontext.Load(file);
                                    clientcontext.ExecuteQuery();

                                    filepath = FileURL;

                                }

                                // The list item, its parent list and the list's fields are loaded
                                // in separate round trips. The field list is used later to check
                                // that each mapped column exists.
                                ListItem fileItem = file.ListItemAllFields;
                                clientcontext.Load(fileItem);
                                clientcontext.ExecuteQuery();
                                List listCollection = fileItem.ParentList;
                                clientcontext.Load(listCollection);
                                clientcontext.ExecuteQuery();
                                // LoadQuery returns a collection that is only filled by the
                                // following ExecuteQuery, so it must not be enumerated before that
                                // call.
                                IEnumerable<Field> listFields = clientcontext.LoadQuery(listCollection.Fields);
                                clientcontext.ExecuteQuery();
                                
                                
                                IContractsEntity dctContractDetail = null;

                                // An empty ContractID or "0" counts as no contract. ContractId is
                                // cleared, the yellow link icon is used, and dctContractDetail
                                // stays null, so every mapped column found on the list is cleared
                                // below.
                                if (!string.IsNullOrEmpty(ContractID) && Convert.ToString(ContractID) != "0")
                                {
                                    // These contract details are the source for the mapped
                                    // draft-library columns.
                                    dctContractDetail = GetContractDetailsAll(TenantID, ContractID);
                                    fileItem["ContractId"] = ContractID;
                                    FieldUrlValue fieldcontenturl = new FieldUrlValue();
                                    fieldcontenturl.Description = "";
                                    fieldcontenturl.Url = strSitePath + "/Content/Images/link_green.png";
                                    fileItem["Link"] = fieldcontenturl;
                                }
                                else
                                {
                                    fileItem["ContractId"] = "";
                                    FieldUrlValue fieldcontenturl = new FieldUrlValue();
                                    fieldcontenturl.Description = "";
                                    fieldcontenturl.Url = strSitePath + "/Content/Images/link_yellow.png";
                                    fileItem["Link"] = fieldcontenturl;
                                }

                                // These fixed columns are written without checking listFields,
                                // unlike the mapped columns below. Any problem with them surfaces
                                // at the final ExecuteQuery.
                                fileItem["DocumentId"] = docEntity.RowKey;
                                fileItem["Finalized"] = docEntity.IsFinalized;
                                FieldUrlValue fieldFinal = new FieldUrlValue();
                                fieldFinal.Description = "";
                                // Only the exact string "Yes" selects the final icon. Any other
                                // value, including null, gives the draft icon. The same rule
                                // applies to the standard flag below.
                                if (docEntity.IsFinalized == "Yes")
                                    fieldFinal.Url = strSitePath + "/Content/Images/Doc_final.png";
                                else
                                    fieldFinal.Url = strSitePath + "/Content/Images/Doc_draft.png";
                                fileItem["FinalizedLink"] = fieldFinal;

                                fileItem["Standard"] = docEntity.IsStandard;
                                FieldUrlValue fieldStd = new FieldUrlValue();
                                fieldStd.Description = "";
                                if (docEntity.IsStandard == "Yes")
                                    fieldStd.Url = strSitePath + "/Content/Images/Doc_standard.png";
                                else
                                    fieldStd.Url = strSitePath + "/Content/Images/Doc_nonstandard.png";
                                fileItem["StandardLink"] = fieldStd;

                                fileItem["DocumentStatus"] = docEntity.DocumentStatus;
                                fileItem["CreationMode"] = docEntity.CreationMode;

                                // Only the last argument, the ModifiedBy value, is used for the
                                // lookup. Editor is set only when a user record is found.
                                UsersEntity dctUser = GetUserDetails(TenantID, "", "", docEntity.ModifiedBy);
                                if (dctUser != null)
                                {
                                    string userEmail = dctUser.O365EmailID;
                                    // Addresses containing "#ext#" get the claims prefix before
                                    // FromUser. Other addresses are passed as the plain email.
                                    if (userEmail.Contains("#ext#"))
                                        userEmail = "i:0#.f|membership|" + userEmail;
                                    FieldUserValue fieldUserValue = FieldUserValue.FromUser(userEmail);
                                    fileItem["Editor"] = fieldUserValue;
                                }
                                
                                DocumentLibrarySettingEntity dctSetting = GetDocumentSettings(TenantID);
                                string strDraftColumn = string.Empty;

                                if (dctSetting != null)
                                {
                                    strDraftColumn = dctSetting.DraftLibraryFieldMapping;
                                }

                                if (!string.IsNullOrEmpty(strDraftColumn))
                                {
                                    // A raw ampersand would make the XML unreadable, so a mapping
                                    // containing "R&D" becomes "R&amp;D" and reads back as "R&D".
                                    strDraftColumn = strDraftColumn.Replace("&", "&amp;");
                                    System.IO.StringReader xmlSR = new System.IO.StringReader(strDraftColumn);
                                    
                                    DataSet dsProperties = new DataSet();
                                    // ReadXml infers tables from the XML elements. Rows of the
                                    // first table must have a "name" column, or the indexer below
                                    // throws and the whole metadata update is abandoned.
                                    dsProperties.ReadXml(xmlSR);

                                    if (dsProperties.Tables.Count > 0)
                                    {
                                        DataTable dtProperties = dsProperties.Tables[0];
                                        foreach (DataRow drProperty in dtProperties.Rows)
                                        {
                                            string fieldName = Convert.ToString(drProperty["name"]);
                                            // Matching is on InternalName, so mapping names that
                                            // are not columns of this list are skipped silently.
                                            Field fldProperty = listFields.FirstOrDefault(a => a.InternalName == fieldName);
                                            if (fldProperty != null)
                                            {
                                                // With a contract, only keys present in the contract
                                                // details are written, and other mapped columns keep
                                                // their current value. Without a contract, each
                                                // mapped column is set to null.
                                                if (dctContractDetail != null)
                                                {
                                                    if (dctContractDetail.ContainsKey(fldProperty.InternalName))
                                                    {
                                                        // Doubles are written as numbers. Dates are written
                                                        // as the current-culture short date string of the
                                                        // date part. Any other type, and a double or date
                                                        // whose value is null, falls through to StringValue.
                                                        if (dctContractDetail[fldProperty.InternalName].PropertyType == Microsoft.WindowsAzure.Storage.Table.EdmType.Double && dctContractDetail[fldProperty.InternalName].DoubleValue != null)
                                                        {
                                                            fileItem[fldProperty.InternalName] = dctContractDetail[fldProperty.InternalName].DoubleValue;
                                                        }
                                                        else if (dctContractDetail[fldProperty.InternalName].PropertyType == Microsoft.WindowsAzure.Storage.Table.EdmType.DateTime && dctContractDetail[fldProperty.InternalName].DateTimeOffsetValue != null)
                                                        {
                                                            fileItem[fldProperty.InternalName] = dctContractDetail[fldProperty.InternalName].DateTimeOffsetValue.Value.Date.ToShortDateString();
                                                        }
                                                        else
                                                            fileItem[fldProperty.InternalName] = dctContractDetail[fldProperty.InternalName].StringValue;
                                                    }
                                                }
                                                else
                                                {
                                                    fileItem[fldProperty.InternalName] = null;
                                                }                                                
                                            }
                                        }
                                    }
                                }
                                
                                // All metadata is committed in a single round trip. If it fails, a
                                // move made earlier has already been committed, so the file sits
                                // at FileURL with its old metadata.
                                fileItem.Update();
                                clientcontext.ExecuteQuery();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The logger is a field created on first failure and reused afterwards.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter sw = new StringWriter();
                // The whole DocumentEntity is serialized to XML so that its state is stored in the
                // log entry next to the call arguments.
                XmlSerializer xs = new XmlSerializer(docEntity.GetType());
                xs.Serialize(sw, docEntity);
                string strdocEntity = sw.ToString();

                objErrorLog.LogError(ex, "oAuthManager : MoveDocumentMetadataIno365", TenantID, LogPriority.Critical.ToString(),
                    ModuleType.Services.ToString(), LogType.Parsing.ToString(), new string[] { ContractID, FileURL, IsFolder, DocumentName, strdocEntity });
            }

            // Returns FileURL after a successful move, or an empty string otherwise.
            return filepath;
        }
    }
}
