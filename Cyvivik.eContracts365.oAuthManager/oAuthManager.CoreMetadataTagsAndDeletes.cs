/*
 * Updates, tags and deletes documents and folders in a tenant's SharePoint Online site through the
 * client object model. Each public method follows the same path: it reads the tenant's account
 * record, picks a refresh token, sets the static TokenHelper client credentials, exchanges the
 * refresh token for an access token and opens a ClientContext on the account's host URL. The
 * metadata methods copy contract properties into list item fields according to a per-tenant XML
 * field mapping, and set a green or yellow link image to show whether a contract is attached.
 * Every method catches all exceptions, logs them through the shared objErrorLog field and reports
 * failure through its return value instead of throwing.
 */
using System;
using System.Data;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.SharePoint.Client;
using Microsoft.WindowsAzure.Storage.Table;
using System.IO;
using System.Linq;
namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        /// <summary>
        /// This function will update the Core Metadata of the selected document
        /// </summary>
        public string UpdateDocumentCoreMetadataInO365(string TenantID, string ContractID, string FileURL, string IsFolder, string DocumentName)
        {
            // The result is the document's final URL, or FileURL when no rename is asked for. It
            // stays empty for the folder branch, a null context or an empty FileURL. On any
            // exception it becomes "~" followed by the exception message.
            string url = string.Empty;

            try
            {
                // Get Account Details
                AccountsEntity prmAccount = GetAccountDetail(TenantID);
                // HostURL is the site every request below runs against, so documents outside that
                // site cannot be reached through this context.
                string strSiteURL = prmAccount.HostURL;
                
                // A token given to the constructor is used; otherwise the account's own, held in
                // a local so that it is not reused for another tenant on this instance.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? prmAccount.RefreshToken : this.refreshToken;

                // Setting Host Authorization (ClientID and Client Secret)
                TokenHelper.ClientId = prmAccount.ClientID;
                // ClientId and ClientSecret are static on TokenHelper, so they are shared by every
                // caller in the process. They must be set before GetAccessToken runs, because that
                // call uses them.
                TokenHelper.ClientSecret = prmAccount.ClientSecret;

                // Getting Web URL
                var targetSite = new Uri(strSiteURL);

                // Getting Access Token
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, targetSite.Authority, TokenHelper.GetRealmFromTargetUrl(targetSite)).AccessToken;


                // Getting Client Context
                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(targetSite.ToString(), accessToken))
                {
                    // When no context is returned, the method skips all work and returns the empty
                    // url.
                    if (clientContext != null)
                    {
                        // Only the exact string "True" selects the folder branch. Any other value,
                        // including "true", is treated as a file.
                        if (IsFolder == "True")
                        {
                            Folder folder = null;
                            if (!string.IsNullOrEmpty(FileURL))
                            {
                                // In this branch FileURL is passed straight in as a
                                // server-relative URL, while the file branch parses it as an
                                // absolute URL.
                                folder = clientContext.Web.GetFolderByServerRelativeUrl(FileURL);
                                clientContext.Load(folder);
                                clientContext.ExecuteQuery();

                                // The folder branch only renames. It touches no contract metadata,
                                // and url stays empty even after a successful rename.
                                if (!string.IsNullOrEmpty(DocumentName))
                                {
                                    var fullUrl = folder.ServerRelativeUrl;
                                    var fileName = fullUrl.Split('/').Last().Split('.').First();

                                    // Renaming a folder is done by setting FileLeafRef and
                                    // updating the folder's item.
                                    folder.ListItemAllFields["FileLeafRef"] = DocumentName;
                                    folder.ListItemAllFields.Update();
                                    clientContext.ExecuteQuery();
                                }
                            }
                        }
                        else
                        {
                            Microsoft.SharePoint.Client.File file = null;
                            if (!string.IsNullOrEmpty(FileURL))
                            {
                                string SiteURl = string.Empty;
                                // The base URL for the link images comes from the cloud
                                // configuration "SiteUrl" first, then from the web.config app
                                // setting. If both are empty, the image URLs start with
                                // "/Content/Images".
                                if (!string.IsNullOrEmpty(Microsoft.Azure.CloudConfigurationManager.GetSetting("SiteUrl")))
                                    SiteURl = Microsoft.Azure.CloudConfigurationManager.GetSetting("SiteUrl");
                                else if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                                    SiteURl = Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));

                                // FileURL must be absolute here, because new Uri throws
                                // UriFormatException on a relative string. The exception is then
                                // logged and the method returns "~" plus the message.
                                var uri = new Uri(FileURL);

                                file = clientContext.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(uri.AbsolutePath));
                                clientContext.Load(file);
                                clientContext.ExecuteQuery();

                                // Each ExecuteQuery here is a separate server round trip. The list
                                // item, then its parent list, then the list's fields are loaded in
                                // that order, because each object is only reachable once the one
                                // before it has been fetched.
                                var listItemAllFields = file.ListItemAllFields;
                                clientContext.Load(listItemAllFields);
                                clientContext.ExecuteQuery();

                                var prmList = listItemAllFields.ParentList;
                                clientContext.Load(prmList);
                                clientContext.ExecuteQuery();

                                // LoadQuery returns a collection that is filled only by the
                                // following ExecuteQuery. The mapping loop below searches this
                                // collection by InternalName.
                                var lstFlds = clientContext.LoadQuery(prmList.Fields);
                                clientContext.ExecuteQuery();
                                IContractsEntity ltContract = null;
                                // An empty ContractID or "0" both count as "no contract". In that
                                // case ContractId is cleared, the yellow link image is set and
                                // ltContract stays null, so every mapped field is later cleared.
                                if (!string.IsNullOrEmpty(ContractID) && Convert.ToString(ContractID) != "0")
                                {
                                    // The contract record is loaded only here, and the mapping
                                    // loop reads its values by the list field's internal name.
                                    ltContract = GetContractDetailsAll(TenantID, ContractID);

                                    listItemAllFields["ContractId"] = ContractID;

                                    var contractLink = new FieldUrlValue();
                                    contractLink.Description = "";
                                    contractLink.Url = SiteURl + "/Content/Images/link_green.png";
                                    listItemAllFields["Link"] = contractLink;
                                }
                                else
                                {
                                    listItemAllFields["ContractId"] = "";

                                    var contractLink = new FieldUrlValue();
                                    contractLink.Description = "";
                                    contractLink.Url = SiteURl + "/Content/Images/link_yellow.png";
                                    listItemAllFields["Link"] = contractLink;
                                }

                                // DraftLibraryFieldMapping is an XML string. Each row of the first
                                // table read from it names a list column in its "name" column. If
                                // there are no settings or the mapping is empty, only ContractId
                                // and Link are written.
                                var docSettings = GetDocumentSettings(TenantID);

                                String DocLibColProp = String.Empty;

                                if (docSettings != null)
                                {
                                    DocLibColProp = docSettings.DraftLibraryFieldMapping;
                                }
                                if (!string.IsNullOrEmpty(DocLibColProp))
                                {

                                    // Every ampersand is escaped before the mapping string is
                                    // parsed as XML. An existing "&amp;" becomes "&amp;amp;" and
                                    // will read back with the entity text still in it.
                                    DocLibColProp = DocLibColProp.Replace("&", "&amp;");

                                    StringReader srJson = new StringReader(DocLibColProp);

                                    DataSet dsJson = new DataSet();
                                    // ReadXml infers the tables from the XML itself, so the first
                                    // table is whichever element repeats first in the mapping.
                                    dsJson.ReadXml(srJson);

                                    if (dsJson.Tables.Count > 0)
                                    {
                                        DataTable Customers = dsJson.Tables[0];

                                        Customers.Rows.OfType<DataRow>().ToList().ForEach(dr =>
                                        {
                                            string fieldName = Convert.ToString(dr["name"]);

                                            // Mapping rows whose name matches no field's
                                            // InternalName in this list are skipped silently.
                                            var field = lstFlds.FirstOrDefault(a => a.InternalName == fieldName);
                                            if (field != null)
                                            {
                                                // With a contract, a mapped field is written only
                                                // when the contract has a property of that name.
                                                // Without a contract, every mapped field that exists
                                                // in the list is set to null.
                                                if (ltContract != null)
                                                {
                                                    if (ltContract.ContainsKey(field.InternalName))
                                                    {
                                                        // Doubles are stored as numbers and dates as short
                                                        // date strings. Anything else, including a double or
                                                        // date property with no value, falls through to
                                                        // StringValue.
                                                        if (ltContract[field.InternalName].PropertyType == EdmType.Double && ltContract[field.InternalName].DoubleValue.HasValue)
                                                        {
                                                            listItemAllFields[field.InternalName] = ltContract[field.InternalName].DoubleValue;
                                                        }
                                                        else if (ltContract[field.InternalName].PropertyType == EdmType.DateTime && ltContract[field.InternalName].DateTimeOffsetValue.HasValue)
                                                        {
                                                            // ToShortDateString formats the date portion in the
                                                            // current thread culture. For example, a contract
                                                            // date of 2 March is written as "3/2/..." under
                                                            // en-US and as "02/03/..." under en-GB.
                                                            listItemAllFields[field.InternalName] = (ltContract[field.InternalName].DateTimeOffsetValue.Value).Date.ToShortDateString();
                                                        }
                                                        else
                                                            listItemAllFields[field.InternalName] = ltContract[field.InternalName].StringValue;
                                                    }
                                                }
                                                else
                                                {
                                                    listItemAllFields[field.InternalName] = null;
                                                }
                                            }
                                        });
                                    }
                                }

                                // All field changes, ContractId, Link and the mapped values, are
                                // sent to the server together in this single Update and
                                // ExecuteQuery.
                                listItemAllFields.Update();

                                clientContext.ExecuteQuery();

                                if (!string.IsNullOrEmpty(DocumentName))
                                {
                                    string FileName = string.Empty;
                                    string DocExt = FileURL.Split('/').Last();
                                    FileName = FileURL.Replace(DocExt, DocumentName + "." + DocExt.Split('.').Last());

                                    var uri1 = new Uri(FileName);
                                    clientContext.Load(file);
                                    clientContext.ExecuteQuery();
                                    // MoveOperations.Overwrite replaces any file that already sits
                                    // at the new path. The move runs only after the metadata
                                    // update above has already been committed.
                                    file.MoveTo(Uri.UnescapeDataString(uri1.AbsolutePath), Microsoft.SharePoint.Client.MoveOperations.Overwrite);
                                    clientContext.ExecuteQuery();

                                    url = FileName;
                                }
                                else
                                {
                                    url = FileURL;
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // objErrorLog is a field shared by the class. It is created on first use by
                // whichever method fails first.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : UpdateDocumentCoreMetadataInO365", TenantID, LogPriority.LogAlways.ToString(), ModuleType.Health.ToString(), LogType.Error.ToString(), new string[] { "ContractID:" + ContractID, "FileURL:" + FileURL, "IsFolder :" + IsFolder, "DocumentName:" + DocumentName });
                url = "";
                // The leading "~" lets callers tell an error message apart from a URL in the same
                // string return.
                url = "~" + ex.Message.ToString();
            }

            return url;
        }

        /// <summary>
        /// This function will tag the document with the corresponding contract
        /// </summary>
        public bool TagDocumentWithContract(string TenantID, string ContractID, string ListID, string ItemID)
        {
            // IsSubmitted becomes true only after the final ExecuteQuery succeeds. Every earlier
            // exit or exception leaves it false.
            bool IsSubmitted = false;
            try {
                // Get Account Details
                AccountsEntity prmAccount = GetAccountDetail(TenantID);
                string strSiteURL = prmAccount.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? prmAccount.RefreshToken : this.refreshToken;

                // Setting Host Authorization (ClientID and Client Secret)
                TokenHelper.ClientId = prmAccount.ClientID;
                TokenHelper.ClientSecret = prmAccount.ClientSecret;

                // Getting Web URL
                var targetSite = new Uri(strSiteURL);

                // Getting Access Token
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, targetSite.Authority, TokenHelper.GetRealmFromTargetUrl(targetSite)).AccessToken;


                // Getting Client Context
                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(targetSite.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
   
                        var web = clientContext.Web;
                        var prmLists = web.Lists;

                        // new Guid throws FormatException for a malformed ListID, and that
                        // exception is caught below, so the method returns false. An unknown ID
                        // yields no list, and the method returns false without changing anything.
                        var lists = clientContext.LoadQuery(prmLists.Where(list => list.Id == new Guid(ListID)));

                        clientContext.ExecuteQuery();

                        var prmList = lists.FirstOrDefault();

                        if (prmList != null)
                        {
                            string SiteURl = string.Empty;
                            if (!string.IsNullOrEmpty(Microsoft.Azure.CloudConfigurationManager.GetSetting("SiteUrl")))
                                SiteURl = Microsoft.Azure.CloudConfigurationManager.GetSetting("SiteUrl");
                            else if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                                SiteURl = Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));

                            // The item and its file are loaded in one round trip, then the parent
                            // list in another, because EntityTypeName is read from the parent
                            // list.
                            var item = prmList.GetItemById(ItemID);
                            clientContext.Load(item);
                            var file = item.File;
                            clientContext.Load(file);
                            clientContext.ExecuteQuery();

                            var parentList = item.ParentList;
                            clientContext.Load(parentList);
                            clientContext.ExecuteQuery();

                            var DocumentLink = file.ServerRelativeUrl;
                            // The list's EntityTypeName, with "_x0020_" turned back into spaces,
                            // is searched for inside the file's server-relative URL. For example,
                            // "Shared_x0020_Documents" finds "Shared Documents" in
                            // "/sites/a/Shared Documents/x.docx", giving HostURL + "/Shared
                            // Documents/x.docx". If the name is not found, k is -1, Substring
                            // throws, and the method returns false.
                            int k = DocumentLink.IndexOf(parentList.EntityTypeName.Replace("_x0020_"," "));
                            DocumentLink = strSiteURL + "/" + DocumentLink.Substring(k);

                            var lstFlds = clientContext.LoadQuery(parentList.Fields);
                            clientContext.ExecuteQuery();

                            IContractsEntity ltContract = null;
                            // Unlike UpdateDocumentCoreMetadataInO365, there is no branch for an
                            // empty or "0" ContractID here. ContractId and Link are left as they
                            // are, while the mapped fields are still cleared below.
                            if (!string.IsNullOrEmpty(ContractID) && Convert.ToString(ContractID) != "0")
                            {
                                ltContract = GetContractDetailsAll(TenantID, ContractID);
                                item["ContractId"] = ContractID;

                                var contractLink = new FieldUrlValue();
                                contractLink.Description = "";
                                contractLink.Url = SiteURl + "/Content/Images/link_green.png";
                                item["Link"] = contractLink;
                            }

                            // The stored document record is looked up by the URL built above, so
                            // it is found only if it was saved under that same host-plus-library
                            // form.
                            var ltLatestDocument = GetDocumentsByDocumentUrl(TenantID, DocumentLink);

                            if (ltLatestDocument != null && ltContract != null)
                            { 
                                ltLatestDocument.ContractID = ltContract.RowKey;
                                ltLatestDocument.ContractTitle = ltContract["ContractTitle"].StringValue;

                                // The stored document record is updated before the SharePoint item
                                // is saved. If the later ExecuteQuery fails, this update has
                                // already been made, yet the method returns false.
                                UpdateDocument(TenantID, ltLatestDocument.RowKey, ltLatestDocument);
                            }
                            // The field mapping here follows the same rules as in
                            // UpdateDocumentCoreMetadataInO365: doubles, short date strings,
                            // otherwise StringValue, and null for every mapped field when there is
                            // no contract.
                            var docSettings = GetDocumentSettings(TenantID);

                            String DocLibColProp = String.Empty;

                            if (docSettings != null)
                            {
                                DocLibColProp = docSettings.DraftLibraryFieldMapping;
                            }
                            if (!string.IsNullOrEmpty(DocLibColProp))
                            {

                                DocLibColProp = DocLibColProp.Replace("&", "&amp;");

                                StringReader srJson = new StringReader(DocLibColProp);

                                DataSet dsJson = new DataSet();
                                dsJson.ReadXml(srJson);

                                if (dsJson.Tables.Count > 0)
                                {
                                    DataTable Customers = dsJson.Tables[0];

                                    // Each element of Rows is cast to DataRow to read the "name"
                                    // column, which names the list field to fill.
                                    foreach (var dr in Customers.Rows)
                                    {
                                        string fieldName = Convert.ToString(((DataRow)dr)["name"]);

                                        var field = lstFlds.FirstOrDefault(a => a.InternalName == fieldName);
                                        if (field != null)
                                        {
                                            if (ltContract != null)
                                            {
                                                if (ltContract.ContainsKey(field.InternalName))
                                                {
                                                    if (ltContract[field.InternalName].PropertyType == EdmType.Double && ltContract[field.InternalName].DoubleValue.HasValue)
                                                    {
                                                        item[field.InternalName] = ltContract[field.InternalName].DoubleValue;
                                                    }
                                                    else if (ltContract[field.InternalName].PropertyType == EdmType.DateTime && ltContract[field.InternalName].DateTimeOffsetValue.HasValue)
                                                    {
                                                        item[field.InternalName] = (ltContract[field.InternalName].DateTimeOffsetValue.Value).Date.ToShortDateString();
                                                    }
                                                    else
                                                        item[field.InternalName] = ltContract[field.InternalName].StringValue;
                                                }
                                            }
                                            else
                                            {
                                                item[field.InternalName] = null;
                                            }
                                        }
                                    }
                                }
                            }
                            // The ContractId, Link and mapped field changes are all sent to the
                            // server in this one Update and ExecuteQuery.
                            item.Update();

                            clientContext.ExecuteQuery();
                            IsSubmitted = true;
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
                objErrorLog.LogError(ex, "oAuthManager : TagDocumentWithContract", TenantID, LogPriority.LogAlways.ToString(), ModuleType.Health.ToString(), LogType.Error.ToString(), new string[] { ContractID,ListID,ItemID});
            }

            return IsSubmitted;
        }

        /// <summary>
        /// This function will delete the document from O365
        /// </summary>
        public bool DeleteDocumentFromO365(string TenantID, string LocationURL, string UserName)
        {
            // isDel becomes true only after the file deletion has been committed on the server.
            Boolean isDel = false;
          
            try
            {
                // Get Account Details
                AccountsEntity prmAccount = GetAccountDetail(TenantID);
                string strSiteURL = prmAccount.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? prmAccount.RefreshToken : this.refreshToken;
                // Setting Host Authorization (ClientID and Client Secret)
                TokenHelper.ClientId = prmAccount.ClientID;
                TokenHelper.ClientSecret = prmAccount.ClientSecret;

                // Getting Web URL
                var targetSite = new Uri(strSiteURL);

                // Getting Access Token
                var accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, targetSite.Authority, TokenHelper.GetRealmFromTargetUrl(targetSite)).AccessToken;

                // Getting Client Context
                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(targetSite.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        Microsoft.SharePoint.Client.File file = null;
                        if (!string.IsNullOrEmpty(LocationURL))
                        {

                            // The message is an XML string with the URL and the fixed
                            // RelationalData value "ContractLabelAutoUpdate". LocationURL is
                            // inserted as given.
                            string valueJSON = "";
                            valueJSON += "<Message>";
                            valueJSON += "<URL>" + LocationURL + "</URL>";
                            valueJSON += "<RelationalData>ContractLabelAutoUpdate</RelationalData>";
                            valueJSON += "</Message>";

                            QueueStorageHandler osvoQueueStorageHandler = new QueueStorageHandler("test");

                            // The message is queued before the file is loaded or deleted, so it is
                            // sent even when the later steps fail and the method returns false.
                            osvoQueueStorageHandler.InsertMessage(valueJSON);

                            var uri = new Uri(LocationURL);

                            // LocationURL must be absolute, as in the other methods. The file is
                            // loaded before any folder work, so a missing file throws here and
                            // neither the folder step nor the deletion runs.
                            file = clientContext.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(uri.AbsolutePath));
                            clientContext.Load(file);
                            clientContext.ExecuteQuery();
                            // The folder step runs only when LocationURL contains the host URL.
                            // The host URL is removed from it and the remaining path is split on
                            // "/".
                            int sIndx = LocationURL.IndexOf(strSiteURL);
                            if (sIndx > -1)
                            {
                                string relLoc = LocationURL.Replace(strSiteURL, "");
                                // The split starts with an empty segment, index 0 is the top
                                // folder, and the last segment is the file name. For example,
                                // "/Docs/F1/F2/x.docx" gives ["", "Docs", "F1", "F2", "x.docx"].
                                // The loop then adds F1 under Docs, and F2 under F1.
                                string[] folderArr = relLoc.Split('/');
                                if(folderArr.Length > 2){

                                    Folder flPar = null;
                                    flPar = clientContext.Web.GetFolderByServerRelativeUrl(folderArr[1]);
                                    clientContext.Load(flPar);
                                    clientContext.ExecuteQuery();
                                    for (int i = 2; i < folderArr.Length - 1;i++)
                                    {
                                        
                                        // Empty segments, such as those produced by a doubled
                                        // slash, are skipped, and the current parent folder is
                                        // kept.
                                        if (!string.IsNullOrEmpty(folderArr[i]))
                                        {
                                             flPar = flPar.Folders.Add(folderArr[i]);
                                             var fileToUpload1 = flPar.ListItemAllFields;
                                             clientContext.Load(fileToUpload1);
                                             // Each folder added gets ContractId set to "Folder".
                                             // Each one is saved with its own ExecuteQuery, so one
                                             // round trip is made per segment.
                                             fileToUpload1["ContractId"] = "Folder";
                                             // The user record is looked up again for every folder
                                             // segment. If none is found, Editor is left unset and
                                             // only ContractId is written.
                                             var ltUserDetails = GetUserDetails(TenantID, "", "", UserName);
                                             if (ltUserDetails != null)
                                             {

                                                 string OwnerId = ltUserDetails.O365EmailID;
                                                 // An email containing "#ext#" is prefixed with
                                                 // "i:0#.f|membership|" before it is turned into a
                                                 // user value. Other emails are passed unchanged.
                                                 if (OwnerId.Contains("#ext#")) OwnerId = "i:0#.f|membership|" + OwnerId;

                                                 var user = FieldUserValue.FromUser(OwnerId);

                                                 fileToUpload1["Editor"] = user;
                                             }

                                             fileToUpload1.Update();
                                             clientContext.ExecuteQuery();
                                        }
                                    }
                                }
                            }
                            if (file != null)
                            {
                                // The file is deleted only after all the folder segments have been
                                // saved.
                                file.DeleteObject();
                                clientContext.ExecuteQuery();
                                isDel = true;
                            }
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
                objErrorLog.LogError(ex, "oAuthManager : DeleteDocumentFromO365", TenantID, LogPriority.LogAlways.ToString(), ModuleType.Health.ToString(), LogType.Error.ToString(), new string[] { LocationURL, UserName });
            }

            return isDel;
        }

        /// <summary>
        /// This function will delete the folder from O365
        /// </summary>
        public bool DeleteFolderFromO365(string TenantID, string LocationURL)
        {
            Boolean isDel = false;
            // ParentURl starts as LocationURL and is reduced to its parent before the depth check
            // below.
            string ParentURl = string.Empty;
            try
            {
                ParentURl = LocationURL;
                // Get Account Details
                AccountsEntity prmAccount = GetAccountDetail(TenantID);
                string strSiteURL = prmAccount.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? prmAccount.RefreshToken : this.refreshToken;
                ParentURl = GetParentUrl(ParentURl);
                // The host URL is removed from the parent URL, and both outer slashes are trimmed
                // before splitting. Deletion goes ahead only when at least two segments remain and
                // the second is not empty. For example, a parent path of "/Docs/F1" passes, but
                // "/Docs" does not, and the method then returns false without connecting.
                ParentURl = ParentURl.Replace(prmAccount.HostURL, "");
                if (ParentURl.TrimStart('/').TrimEnd('/').Split('/').Length > 1)
                {
                    if (!String.IsNullOrEmpty(ParentURl.TrimStart('/').TrimEnd('/').Split('/')[1]))
                    {
                        // Setting Host Authorization (ClientID and Client Secret)
                        TokenHelper.ClientId = prmAccount.ClientID;
                        // The credentials and access token are fetched only after the depth check
                        // passes, so a folder that is too shallow causes no token request.
                        TokenHelper.ClientSecret = prmAccount.ClientSecret;

                        // Getting Web URL
                        var targetSite = new Uri(strSiteURL);

                        // Getting Access Token
                        var accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, targetSite.Authority, TokenHelper.GetRealmFromTargetUrl(targetSite)).AccessToken;

                        // Getting Client Context
                        using (var clientContext = TokenHelper.GetClientContextWithAccessToken(targetSite.ToString(), accessToken))
                        {
                            if (clientContext != null)
                            {
                                Folder folder = null;
                                if (!string.IsNullOrEmpty(LocationURL))
                                {
                                    var uri = new Uri(LocationURL);
                                    // As in the file methods, the absolute URL is reduced to its
                                    // unescaped path, for example "/sites/a/Docs/F1/Sub".
                                    folder = clientContext.Web.GetFolderByServerRelativeUrl(Uri.UnescapeDataString(uri.AbsolutePath));
                                    clientContext.Load(folder);
                                    clientContext.ExecuteQuery();
                                    if (folder != null)
                                    {
                                        // DeleteObject acts on the folder at LocationURL itself,
                                        // not on the parent used for the depth check. The change
                                        // is committed by the ExecuteQuery that follows.
                                        folder.DeleteObject();
                                        clientContext.ExecuteQuery();
                                        isDel = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged with only LocationURL as context, and isDel stays false.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : DeleteFolderFromO365", TenantID, LogPriority.LogAlways.ToString(), ModuleType.Health.ToString(), LogType.Error.ToString(), new string[] { LocationURL});
            }
            return isDel;
        }
    }
}
