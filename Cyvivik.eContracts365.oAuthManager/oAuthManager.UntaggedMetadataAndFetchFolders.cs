/*
 * Connects to a tenant's SharePoint Online site and works on its document folders, files and
 * taxonomy. Each public method looks up the tenant's account record by TenantID and takes its host
 * URL, client ID and client secret from it. The refresh token comes from the instance, or from the
 * record when the instance has none. These are exchanged through TokenHelper for an access token,
 * which opens a ClientContext. MoveUntaggedDocumentMetadataIno365 either renames a folder, or
 * builds a target folder path, writes contract and status metadata onto a file's list item and may
 * move the file. GetFolderStructureToFetchFile recurses through GetSubFolderStructureToFetchFile
 * to build a nested JSON-like folder tree, while the other methods catch failures and write them
 * to the shared objErrorLog.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Xml;
using Microsoft.Azure;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.WindowsAzure.Storage.Table;
using Newtonsoft.Json;
using Cyvivik.eContracts365.StorageHandler;
using static Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.ErrorLogManager;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;

namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        /// <summary>
        /// This method will move untagged document from one library to another as well as from one folder to another in document center
        /// </summary>
        /// <param name="TenantID"></param>
        /// <param name="ContractID"></param>
        /// <param name="FileURL"></param>
        /// <param name="IsFolder"></param>
        /// <param name="DocumentName"></param>
        /// <param name="docEntity"></param>
        /// <param name="LocationURL"></param>
        /// <param name="FolderName"></param>
        /// <returns></returns>
        public string MoveUntaggedDocumentMetadataIno365(string TenantID, string ContractID, string FileURL, string IsFolder, string DocumentName, DocumentEntity docEntity, string LocationURL, string FolderName)
        {
            // Result of the call: empty when nothing sets it, the built target folder URL when
            // LocationURL is given, FileURL after a move, or "~" plus the exception message on any
            // failure.
            string strActualfileurl = string.Empty;
            try
            {
                // The account record supplies HostURL, RefreshToken, ClientID and ClientSecret,
                // which are used by the token exchange below.
                var leaseDetail = GetAccountDetail(TenantID);
                string SPOUrl = leaseDetail.HostURL;
                // The refresh token is taken from the account record only when none was given to
                // the constructor. It is held for this call only, so another TenantID gets its
                // own.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? leaseDetail.RefreshToken : this.refreshToken;
                // ClientId and ClientSecret on TokenHelper hold for this call's flow, so
                // concurrent calls for different tenants each keep their own credentials.
                TokenHelper.ClientId = leaseDetail.ClientID;
                TokenHelper.ClientSecret = leaseDetail.ClientSecret;

                Uri spUrl = new Uri(SPOUrl);
                // Trades the refresh token for a SharePoint access token scoped to the host
                // authority, using the realm that TokenHelper resolves from the site URL.
                var accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, spUrl.Authority, TokenHelper.GetRealmFromTargetUrl(spUrl)).AccessToken;

                // Every load and query below goes through this one context, which is disposed when
                // the block ends.
                using (ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(spUrl.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        // The comparison is exact and case-sensitive, so "true" or "TRUE" takes
                        // the file branch.
                        if (IsFolder == "True")
                        {
                            Folder folder = null;
                            // In the folder branch DocumentUrl is used directly as a
                            // server-relative path, while the file branch parses it as an absolute
                            // URL.
                            if (!string.IsNullOrEmpty(docEntity.DocumentUrl))
                            {
                                folder = clientContext.Web.GetFolderByServerRelativeUrl(docEntity.DocumentUrl);
                                clientContext.Load(folder);
                                clientContext.ExecuteQuery();

                                if (!string.IsNullOrEmpty(DocumentName))
                                {
                                    string fis = folder.ServerRelativeUrl;
                                    fis = fis.Split('/').Last().Split('.').First();
                                    // Renames the folder by setting its leaf name on the list
                                    // item. strActualfileurl is never set in this branch, so a
                                    // successful rename returns an empty string.
                                    folder.ListItemAllFields["FileLeafRef"] = DocumentName;
                                    folder.ListItemAllFields.Update();
                                    clientContext.ExecuteQuery();
                                }
                            }
                        }
                        else
                        {
                            Microsoft.SharePoint.Client.File file = null;
                            if (!string.IsNullOrEmpty(docEntity.DocumentUrl))
                            {
                                string imageURL = string.Empty;
                                // Base address for the status icon links. It comes from the cloud
                                // setting "SiteUrl", then from the web.config app setting of the
                                // same name. If both are empty, the icon links become bare paths
                                // such as "/Content/Images/link_green.png".
                                if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                                    imageURL = CloudConfigurationManager.GetSetting("SiteUrl");
                                else if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                                    imageURL = Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));

                                // A null LocationURL passes this test but is stopped by the
                                // IsNullOrEmpty check inside, so folder preparation runs only for
                                // a non-empty location.
                                if (LocationURL != "")
                                {
                                    // RequestTimeout is in milliseconds, so this allows about 66
                                    // minutes for each query on the context, covering the many
                                    // round trips below.
                                    clientContext.RequestTimeout = 4000000;
                                    Web web = clientContext.Web;
                                    Folder targetFolder = null;
                                    if (!string.IsNullOrEmpty(LocationURL))
                                    {
                                        // LocationURL is used both as a server-relative path for
                                        // the lookup and as a suffix of the host URL. With SPOUrl
                                        // S and LocationURL "Docs", the result starts as "S/Docs".
                                        strActualfileurl = SPOUrl + "/" + LocationURL;
                                        targetFolder = clientContext.Web.GetFolderByServerRelativeUrl(LocationURL);
                                        clientContext.Load(targetFolder);
                                        // The base location is only looked up, never created. If
                                        // it is missing, ExecuteQuery throws and the method
                                        // returns the "~" error string.
                                        clientContext.ExecuteQuery();

                                        if (!string.IsNullOrEmpty(FolderName))
                                        {
                                            // A FolderName with a '/' is treated as a multi-level
                                            // path, and one without a '/' as a single folder under
                                            // LocationURL.
                                            if (FolderName.ToCharArray().Contains('/'))
                                            {
                                                // Drops blank segments and trims the rest. For " A /
                                                // /B" the split gives " A ", " " and "B"; the blank
                                                // one is removed and trimming leaves "A" and "B".
                                                string[] folderArray = FolderName.Split('/').Where(XE => !string.IsNullOrEmpty(XE.TrimStart(' '))).Select(XT => XT.Trim()).ToArray();
                                                foreach (string folderItem in folderArray)
                                                {
                                                    if (!string.IsNullOrEmpty(folderItem))
                                                    {
                                                        // Only the segment equal to the first one gets an
                                                        // existence check under LocationURL. The other
                                                        // segments are added beneath the folder reached so
                                                        // far.
                                                        if (folderItem == folderArray.FirstOrDefault())
                                                        {
                                                            // An exception from ExecuteQuery serves as the
                                                            // "folder does not exist" signal, and the catch
                                                            // below then creates the folder.
                                                            try
                                                            {
                                                                targetFolder = clientContext.Web.GetFolderByServerRelativeUrl(LocationURL + "/" + folderItem);
                                                                clientContext.Load(targetFolder);
                                                                clientContext.ExecuteQuery();
                                                                strActualfileurl = strActualfileurl + "/" + folderItem;
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                // targetFolder still points at the missing path
                                                                // after the failed lookup, so the base location is
                                                                // fetched again as the parent for the new folder.
                                                                targetFolder = clientContext.Web.GetFolderByServerRelativeUrl(LocationURL);
                                                                clientContext.Load(targetFolder);
                                                                clientContext.ExecuteQuery();

                                                                // Folders.Add only queues the creation. The new
                                                                // folder's list item and its parent list are loaded
                                                                // in the same round trip so the item can be edited.
                                                                targetFolder = targetFolder.Folders.Add(folderItem);
                                                                ListItem newItem1 = targetFolder.ListItemAllFields;
                                                                clientContext.Load(newItem1);
                                                                List parentList1 = newItem1.ParentList;
                                                                clientContext.Load(parentList1);
                                                                clientContext.ExecuteQuery();

                                                                IEnumerable<Field> folderFields = clientContext.LoadQuery(parentList1.Fields);
                                                                clientContext.ExecuteQuery();
                                                                // Marks the new folder with ContractId "Folder".
                                                                // GetSubFolderStructureToFetchFile lists only
                                                                // folders whose ContractId is empty, so these
                                                                // folders are left out of that tree.
                                                                newItem1["ContractId"] = "Folder";

                                                                // to add modifying user as editor
                                                                UsersEntity UserEntity = GetUserDetails(TenantID, "", "", docEntity.ModifiedBy);
                                                                // The modifying user is looked up by
                                                                // docEntity.ModifiedBy. Editor is set only when that
                                                                // user is found, and otherwise the server keeps its
                                                                // default.
                                                                if (UserEntity != null)
                                                                {
                                                                    string UserAccount = UserEntity.O365EmailID;
                                                                    // Accounts whose address contains "#ext#" get the
                                                                    // claims prefix before FromUser, and other addresses
                                                                    // are passed as they are.
                                                                    if (UserAccount.Contains("#ext#"))
                                                                        UserAccount = "i:0#.f|membership|" + UserAccount;

                                                                    FieldUserValue fv = FieldUserValue.FromUser(UserAccount);
                                                                    newItem1["Editor"] = fv;
                                                                }
                                                                // One Update and one ExecuteQuery save ContractId
                                                                // and Editor together.
                                                                newItem1.Update();
                                                                clientContext.ExecuteQuery();

                                                                // Extends the reported path by this segment. For
                                                                // LocationURL "Docs" and segments "A" and "B", the
                                                                // final value is "S/Docs/A/B".
                                                                strActualfileurl = strActualfileurl + "/" + folderItem;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Later segments are created beneath the previous
                                                            // targetFolder with no existence lookup first, so
                                                            // each one nests inside the folder from the step
                                                            // before.
                                                            targetFolder = targetFolder.Folders.Add(folderItem);
                                                            ListItem newItem1 = targetFolder.ListItemAllFields;
                                                            clientContext.Load(newItem1);
                                                            List parentList1 = newItem1.ParentList;
                                                            clientContext.Load(parentList1);
                                                            clientContext.ExecuteQuery();

                                                            IEnumerable<Field> folderFields = clientContext.LoadQuery(parentList1.Fields);
                                                            clientContext.ExecuteQuery();
                                                            newItem1["ContractId"] = "Folder";

                                                            // to add modifying user as editor
                                                            UsersEntity UserEntity = GetUserDetails(TenantID, "", "", docEntity.ModifiedBy);
                                                            if (UserEntity != null)
                                                            {
                                                                string UserAccount = UserEntity.O365EmailID;
                                                                if (UserAccount.Contains("#ext#"))
                                                                    UserAccount = "i:0#.f|membership|" + UserAccount;

                                                                FieldUserValue fv = FieldUserValue.FromUser(UserAccount);
                                                                newItem1["Editor"] = fv;
                                                            }
                                                            newItem1.Update();
                                                            clientContext.ExecuteQuery();

                                                            // The reported path grows in step with the nesting,
                                                            // one segment per loop pass.
                                                            strActualfileurl = strActualfileurl + "/" + folderItem;

                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // A single FolderName is used exactly as given, with
                                                // no trimming, both for the lookup and for any
                                                // creation.
                                                try
                                                {
                                                    targetFolder = clientContext.Web.GetFolderByServerRelativeUrl(LocationURL + "/" + FolderName);
                                                    clientContext.Load(targetFolder);
                                                    clientContext.ExecuteQuery();
                                                    strActualfileurl = strActualfileurl + "/" + FolderName;
                                                }
                                                catch (Exception ex)
                                                {
                                                    targetFolder = clientContext.Web.GetFolderByServerRelativeUrl(LocationURL);
                                                    clientContext.Load(targetFolder);
                                                    clientContext.ExecuteQuery();

                                                    // Creates the missing folder directly under
                                                    // LocationURL, and the item setup that follows
                                                    // mirrors the multi-segment case.
                                                    targetFolder = targetFolder.Folders.Add(FolderName);

                                                    ListItem newItem1 = targetFolder.ListItemAllFields;
                                                    clientContext.Load(newItem1);
                                                    List parentList1 = newItem1.ParentList;
                                                    clientContext.Load(parentList1);
                                                    clientContext.ExecuteQuery();

                                                    IEnumerable<Field> folderFields = clientContext.LoadQuery(parentList1.Fields);
                                                    clientContext.ExecuteQuery();
                                                    newItem1["ContractId"] = "Folder";

                                                    // to add modifying user as editor
                                                    UsersEntity UserEntity = GetUserDetails(TenantID, "", "", docEntity.ModifiedBy);
                                                    if (UserEntity != null)
                                                    {
                                                        string UserAccount = UserEntity.O365EmailID;
                                                        if (UserAccount.Contains("#ext#"))
                                                            UserAccount = "i:0#.f|membership|" + UserAccount;

                                                        FieldUserValue fv = FieldUserValue.FromUser(UserAccount);
                                                        newItem1["Editor"] = fv;
                                                    }
                                                    newItem1.Update();
                                                    clientContext.ExecuteQuery();

                                                    strActualfileurl = strActualfileurl + "/" + FolderName;
                                                }
                                            }
                                        }
                                    }

                                }

                                // DocumentUrl must be absolute here, or the Uri constructor throws
                                // and the method returns "~" plus the message. The path is
                                // unescaped, so "/sites/a/Docs/My%20File.docx" is looked up as
                                // "/sites/a/Docs/My File.docx".
                                Uri fileurl = new Uri(docEntity.DocumentUrl);
                                file = clientContext.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(fileurl.AbsolutePath));
                                clientContext.Load(file);
                                // The file must exist before any metadata is written. A missing
                                // file throws here, and no metadata changes are made.
                                clientContext.ExecuteQuery();

                                // to update metadata
                                ListItem uploadedFile = file.ListItemAllFields;
                                // The list item holds the file's metadata columns, and its parent
                                // list is loaded next to get the library's field definitions.
                                clientContext.Load(uploadedFile);
                                clientContext.ExecuteQuery();
                                List docLibrary = uploadedFile.ParentList;
                                clientContext.Load(docLibrary);
                                clientContext.ExecuteQuery();

                                // The library's fields are kept so that mapped names from the
                                // settings XML can be matched by InternalName further down.
                                IEnumerable<Field> fields = clientContext.LoadQuery(docLibrary.Fields);
                                clientContext.ExecuteQuery();
                                // to get contractdetails
                                IContractsEntity contractDetails = null;
                                // An empty ContractID or "0" means the document is untagged. A
                                // tagged document gets the green link icon and a loaded contract,
                                // and an untagged one gets the yellow icon.
                                if (!string.IsNullOrEmpty(ContractID) && Convert.ToString(ContractID) != "0")
                                {
                                    // contractDetails is loaded only here. For untagged documents
                                    // it stays null, which makes the mapping loop below clear
                                    // every mapped field.
                                    contractDetails = GetContractDetailsAll(TenantID, ContractID);
                                    uploadedFile["ContractId"] = ContractID;
                                    FieldUrlValue fieldUrlValue = new FieldUrlValue();
                                    fieldUrlValue.Description = "";
                                    fieldUrlValue.Url = imageURL + "/Content/Images/link_green.png";
                                    uploadedFile["Link"] = fieldUrlValue;
                                }
                                else
                                {
                                    // Clears any earlier contract link on the item, so a document
                                    // that is being untagged loses its ContractId.
                                    uploadedFile["ContractId"] = "";
                                    FieldUrlValue fieldUrlValue1 = new FieldUrlValue();
                                    fieldUrlValue1.Description = "";
                                    fieldUrlValue1.Url = imageURL + "/Content/Images/link_yellow.png";
                                    uploadedFile["Link"] = fieldUrlValue1;
                                }
                                // The item is tied back to its table record through DocumentId,
                                // which holds the entity's RowKey.
                                uploadedFile["DocumentId"] = docEntity.RowKey;
                                uploadedFile["Finalized"] = docEntity.IsFinalized;
                                FieldUrlValue fieldUrlValue2 = new FieldUrlValue();
                                fieldUrlValue2.Description = "";
                                // Only the exact string "Yes" picks the final icon, and any other
                                // value, including null, shows the draft icon.
                                if (docEntity.IsFinalized == "Yes")
                                    fieldUrlValue2.Url = imageURL + "/Content/Images/Doc_final.png";
                                else
                                    fieldUrlValue2.Url = imageURL + "/Content/Images/Doc_draft.png";
                                uploadedFile["FinalizedLink"] = fieldUrlValue2;
                                uploadedFile["Standard"] = docEntity.IsStandard;
                                FieldUrlValue fieldUrlValue3 = new FieldUrlValue();
                                fieldUrlValue3.Description = "";
                                // Same exact "Yes" test as for Finalized, so any other value shows
                                // the non-standard icon.
                                if (docEntity.IsStandard == "Yes")
                                    fieldUrlValue3.Url = imageURL + "/Content/Images/Doc_standard.png";
                                else
                                    fieldUrlValue3.Url = imageURL + "/Content/Images/Doc_nonstandard.png";
                                uploadedFile["StandardLink"] = fieldUrlValue3;
                                uploadedFile["DocumentStatus"] = docEntity.DocumentStatus;
                                uploadedFile["CreationMode"] = docEntity.CreationMode;
                                // to add modifying user as editor
                                UsersEntity UserEntity2 = GetUserDetails(TenantID, "", "", docEntity.ModifiedBy);
                                // Editor on the file item is set the same way as on new folders,
                                // and only when the user record is found.
                                if (UserEntity2 != null)
                                {
                                    string UserAccount = UserEntity2.O365EmailID;
                                    if (UserAccount.Contains("#ext#"))
                                        UserAccount = "i:0#.f|membership|" + UserAccount;

                                    FieldUserValue fv = FieldUserValue.FromUser(UserAccount);
                                    uploadedFile["Editor"] = fv;
                                }
                                // to get mapped fields for editable library from document settings
                                DocumentLibrarySettingEntity documentlibrarySetting = GetDocumentSettings(TenantID);
                                string fieldMappingConfig = string.Empty;
                                if (documentlibrarySetting != null)
                                {
                                    fieldMappingConfig = documentlibrarySetting.DraftLibraryFieldMapping;
                                }
                                if (!string.IsNullOrEmpty(fieldMappingConfig))
                                {
                                    // Bare ampersands would make the mapping XML invalid, so each
                                    // one is escaped before parsing. An "&amp;" that is already
                                    // escaped becomes "&amp;amp;". DTDs are ignored and no
                                    // resolver is set, so no external entities are fetched.
                                    fieldMappingConfig = fieldMappingConfig.Replace("&", "&amp;");
                                    StringReader stringReader = new StringReader(fieldMappingConfig);
                                    DataSet mappingDataSet = new DataSet();
                                    // DataSet.ReadXml infers tables from the XML. Table 0 must
                                    // have a "name" column, or reading drMapping["name"] throws
                                    // and the method returns the "~" error string.
                                    mappingDataSet.ReadXml(XmlReader.Create(stringReader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }));
                                    if (mappingDataSet.Tables.Count > 0)
                                    {
                                        DataTable dtMappingConfig = mappingDataSet.Tables[0];

                                        foreach (DataRow drMapping in dtMappingConfig.Rows)
                                        {
                                            string fieldName = Convert.ToString(drMapping["name"]);
                                            // The match on InternalName is exact and
                                            // case-sensitive, and a mapped name with no matching
                                            // library field is skipped.
                                            Field docField = fields.FirstOrDefault(a => a.InternalName == fieldName);
                                            if (docField != null)
                                            {
                                                // With a contract, a field is copied only when the
                                                // contract has a property of that name and is left
                                                // unchanged otherwise. Without a contract, every
                                                // mapped field is cleared.
                                                if (contractDetails != null)
                                                {
                                                    if (contractDetails.ContainsKey(docField.InternalName))
                                                    {
                                                        // Numbers are written as doubles when a value is
                                                        // present. A null double falls through to the string
                                                        // branch.
                                                        if (contractDetails[docField.InternalName].PropertyType == EdmType.Double && contractDetails[docField.InternalName].DoubleValue.HasValue)
                                                        {
                                                            uploadedFile[docField.InternalName] = contractDetails[docField.InternalName].DoubleValue;
                                                        }
                                                        else if (contractDetails[docField.InternalName].PropertyType == EdmType.DateTime && contractDetails[docField.InternalName].DateTimeOffsetValue.HasValue)
                                                        {
                                                            // Dates are written as the date part only, as a
                                                            // short date string in the current thread's culture.
                                                            uploadedFile[docField.InternalName] = contractDetails[docField.InternalName].DateTimeOffsetValue.Value.Date.ToShortDateString();
                                                        }
                                                        else
                                                            uploadedFile[docField.InternalName] = contractDetails[docField.InternalName].StringValue;
                                                    }
                                                }
                                                else
                                                {
                                                    // Untagged documents lose any contract values
                                                    // carried by the mapped fields.
                                                    uploadedFile[docField.InternalName] = null;
                                                }
                                            }
                                        }
                                    }
                                }
                                // All metadata assignments above are sent in this single Update
                                // and ExecuteQuery, before any move.
                                uploadedFile.Update();
                                clientContext.ExecuteQuery();


                                // The file is moved only when DocumentName is given. Because the
                                // metadata is saved first, the moved file carries it.
                                if (!string.IsNullOrEmpty(DocumentName))
                                {
                                    clientContext.Load(file);
                                    clientContext.ExecuteQuery();
                                    // FileURL is the destination, separate from the folder path
                                    // built above. Overwrite replaces a file already at that URL.
                                    file.MoveTo(FileURL, MoveOperations.Overwrite);
                                    clientContext.ExecuteQuery();
                                    // After a move the caller gets FileURL instead of the folder
                                    // path built earlier.
                                    strActualfileurl = FileURL;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are returned rather than logged, and callers can tell them apart from
                // URLs by the leading "~".
                strActualfileurl = "~" + ex.Message.ToString();
            }
            // Returns the same value on success or failure, and only its content tells the two
            // apart.
            return strActualfileurl;
        }

        /// <summary>
        /// This method will get term store
        /// </summary>
        /// <param name="TenantID"></param>
        public void GetTermStore(string TenantID)
        {
            try
            {
                var leaseDetail = GetAccountDetail(TenantID);
                string SPOUrl = leaseDetail.HostURL;
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? leaseDetail.RefreshToken : this.refreshToken;
                TokenHelper.ClientId = leaseDetail.ClientID;
                TokenHelper.ClientSecret = leaseDetail.ClientSecret;

                Uri spUrl = new Uri(SPOUrl);
                var accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, spUrl.Authority, TokenHelper.GetRealmFromTargetUrl(spUrl)).AccessToken;

                using (ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(spUrl.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        // Opens the taxonomy session for the site and loads its term stores before
                        // one of them can be picked.
                        var taxSession = Microsoft.SharePoint.Client.Taxonomy.TaxonomySession.GetTaxonomySession(clientContext);
                        var termStores = taxSession.TermStores;
                        clientContext.Load(termStores);
                        clientContext.ExecuteQuery();
                        // First() throws when the site has no term store, and that error is caught
                        // and logged below.
                        var termStore = termStores.First();
                        // Looks up the group named "Test" in the first term store. A missing group
                        // makes the following ExecuteQuery throw.
                        var taxGrp = termStore.Groups.GetByName("Test");
                        clientContext.Load(taxGrp);
                        clientContext.ExecuteQuery();
                        var terms = taxGrp.TermSets;
                        clientContext.Load(terms);
                        // The loaded term sets are not returned, so the method's only visible
                        // outcome is success or a logged error.
                        clientContext.ExecuteQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // objErrorLog is shared by the methods here and created the first time an error
                // needs logging.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logged as critical under the SharePoint handler module, with no extra
                // parameters.
                objErrorLog.LogError(ex, "oAuthManager : GetTermStore", TenantID, Convert.ToString(LogPriority.Critical), Convert.ToString(ModuleType.SharePointHandler), Convert.ToString(LogType.Exception), new string[0]);
            }
        }

        /// <summary>
        /// This method checks that a library is availabele in document center or not
        /// </summary>
        /// <param name="TenantID"></param>
        /// <param name="docLibraryName"></param>
        /// <returns></returns>
        public bool IsFolderExists(string TenantID, string docLibraryName)
        {
            // The result starts true, and only a failed folder query below sets it to false.
            bool _libraryExists = true;
            try
            {
                var leaseDetail = GetAccountDetail(TenantID);
                string SPOUrl = leaseDetail.HostURL;
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? leaseDetail.RefreshToken : this.refreshToken;
                TokenHelper.ClientId = leaseDetail.ClientID;
                TokenHelper.ClientSecret = leaseDetail.ClientSecret;

                Uri spUrl = new Uri(SPOUrl);
                var accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, spUrl.Authority, TokenHelper.GetRealmFromTargetUrl(spUrl)).AccessToken;

                using (ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(spUrl.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        // docLibraryName is treated as a server-relative path, so it can name a
                        // library or any folder inside one.
                        Folder folder = clientContext.Web.GetFolderByServerRelativeUrl(docLibraryName);
                        clientContext.Load(folder);
                        try
                        {
                            // The query result itself is not read. Whether ExecuteQuery throws is
                            // the only test of existence.
                            clientContext.ExecuteQuery();
                        }
                        catch
                        {
                            // Any failure of this query, whatever its cause, is reported as "does
                            // not exist".
                            _libraryExists = false;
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
                // Errors outside the folder probe, such as in the account lookup or the token
                // exchange, are logged with the path and leave the result true.
                objErrorLog.LogError(ex, "oAuthManager : IsFolderExists", TenantID, Convert.ToString(LogPriority.Critical), Convert.ToString(ModuleType.SharePointHandler), Convert.ToString(LogType.Exception), new string[] { docLibraryName });
            }
            return _libraryExists;
        }

        /// <summary>
        /// This method will get all the folders as a strcuture
        /// </summary>
        /// <param name="TenantID"></param>
        /// <param name="docLibraryName"></param>
        /// <returns></returns>
        public string GetFolderStructureToFetchFile(string TenantID, string docLibraryName)
        {
            // Stays empty when the root folder cannot be loaded, so callers get "" for a missing
            // library.
            string AddFolder = string.Empty;
            try
            {
                var leaseDetail = GetAccountDetail(TenantID);
                string SPOUrl = leaseDetail.HostURL;
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? leaseDetail.RefreshToken : this.refreshToken;
                TokenHelper.ClientId = leaseDetail.ClientID;
                TokenHelper.ClientSecret = leaseDetail.ClientSecret;

                Uri spUrl = new Uri(SPOUrl);
                var accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, spUrl.Authority, TokenHelper.GetRealmFromTargetUrl(spUrl)).AccessToken;

                using (ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(spUrl.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        // The root must exist, because a missing path throws on ExecuteQuery and
                        // nothing is built.
                        Folder folder = clientContext.Web.GetFolderByServerRelativeUrl(docLibraryName);
                        clientContext.Load(folder);
                        clientContext.ExecuteQuery();
                        // The output is built by hand with single quotes, which makes it JSON-like
                        // text rather than strict JSON. Folder names and URLs have single quotes
                        // escaped with a backslash. On failure the method returns
                        // an empty string or a partly built string.
                        AddFolder = "{'Folder': '" + docLibraryName.Replace("'", "\\'") + "','FolderURL': '" + folder.ServerRelativeUrl.Replace("'", "\\'") + "',";
                        AddFolder += "'childrenData': [";

                        // The child list is placed inside the brackets as comma-separated objects,
                        // with no trailing comma, so it fits the "childrenData" array.
                        AddFolder += GetSubFolderStructureToFetchFile(clientContext, docLibraryName);
                        AddFolder += "]}";
                    }
                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : GetFolderStructureToFetchFile", TenantID, Convert.ToString(LogPriority.Critical), Convert.ToString(ModuleType.ContractFileExport), Convert.ToString(LogType.Exception), new string[] { docLibraryName });
            }
            return AddFolder;
        }

        /// <summary>
        /// This method will get all the sub folders as a strcuture
        /// </summary>
        /// <param name="clientContext"></param>
        /// <param name="folderURL"></param>
        /// <returns></returns>
        private string GetSubFolderStructureToFetchFile(ClientContext clientContext, string folderURL)
        {
            string AddFolder = string.Empty;

            try
            {
                if (clientContext != null)
                {
                    // Loads only the direct subfolders of folderURL, and deeper levels come from
                    // the recursive call below.
                    var childFolders = clientContext.Web.GetFolderByServerRelativeUrl(folderURL).Folders;
                    clientContext.Load(childFolders);
                    clientContext.ExecuteQuery();
                    // Counts the folders included so far, so that only the first included object
                    // has no leading comma. Skipped folders do not count, so no stray comma
                    // appears.
                    int loop = 0;
                    foreach (var childFolder in childFolders)
                    {

                        // One extra round trip per child folder loads its list item, which is
                        // needed to read ContractId.
                        var newItem = childFolder.ListItemAllFields;
                        clientContext.Load(newItem);
                        clientContext.ExecuteQuery();
                        // to avoid contract folder and system folder to be appended in list
                        if (newItem != null && Convert.ToString(newItem["ContractId"]) == "" && childFolder.Name != "Forms")
                        {
                            if (loop == 0)
                            {
                                AddFolder = AddFolder + "{'Folder': '" + childFolder.Name.Replace("'", "\\'") + "','FolderURL': '" + childFolder.ServerRelativeUrl.Replace("'", "\\'") + "',";
                                loop++;
                            }
                            else
                            {
                                AddFolder = AddFolder + ",{'Folder': '" + childFolder.Name.Replace("'", "\\'") + "','FolderURL': '" + childFolder.ServerRelativeUrl.Replace("'", "\\'") + "',";
                            }
                            AddFolder += "'childrenData': [";
                            // The child path is built from the path passed in plus the child's
                            // name, not from its ServerRelativeUrl. Each level returns its own
                            // comma-separated object list, which is wrapped in this folder's
                            // childrenData array.
                            string ChildFolderStructure = GetSubFolderStructureToFetchFile(clientContext, folderURL + "/" + childFolder.Name);
                            AddFolder = AddFolder + ChildFolderStructure + "]}";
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
                // No tenant is available in this method, so the error is logged with an empty
                // tenant ID and the folder path as its parameter.
                objErrorLog.LogError(ex, "oAuthManager : GetSubFolderStructureToFetchFile", "", Convert.ToString(LogPriority.Critical), Convert.ToString(ModuleType.ContractFileExport), Convert.ToString(LogType.Exception), new string[] { folderURL });
            }
            // Returns the objects built so far. That is empty when there are no included
            // subfolders, or a partial list if an error stopped the loop.
            return AddFolder;
        }
    }
}
