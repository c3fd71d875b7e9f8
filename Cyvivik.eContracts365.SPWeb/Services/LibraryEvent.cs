/*
 * Mirrors SharePoint document library events into the application's own document, amendment and
 * user-activity records. ProcessEvent handles the synchronous ItemDeleting, ItemUpdating and
 * ItemAdded events, and ProcessOneWayEvent handles ItemAdded and ItemUpdated. Every branch first
 * resolves a tenant account from the event's web URL, and that account's PartitionKey then scopes
 * each document, contract, amendment and activity call. Work that is not finished inline is handed
 * on as small XML messages on the "documentautomation" queue. The ItemAdded paths overwrite
 * TokenHelper's static ClientId and ClientSecret with the current account's values before each
 * token request, so that state carries from one event to the next.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.EventReceivers;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using System.Linq;
using Cyvivik.eContracts365.AccountManager;
using System.Web.Configuration;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.General;

namespace Cyvivik.eContracts365.SPWeb.Services
{
    /// <summary>
    /// Represents a WCF service. This class is the target for remote events.
    /// </summary>
    public class LibraryEvent : IRemoteEventService
    {
        private static string PreviousValue = string.Empty;

        /// <summary>
        /// Handles events that occur before an action occurs, such as when a user adds or deletes a list item.
        /// </summary>
        /// <param name="properties">Holds information about the remote event.</param>
        /// <returns>Holds information returned from the remote event.</returns>
        public SPRemoteEventResult ProcessEvent(SPRemoteEventProperties properties)
        {
            // The result object is returned unchanged by every branch. This handler never sets a
            // status or changes item properties; it only updates the side records.
            SPRemoteEventResult result = new SPRemoteEventResult();
            // Every branch reads its URLs, list title, item ID and user name from this item
            // payload.
            SPRemoteItemEventProperties propertiesItem = properties.ItemEventProperties;
            // The catch below this try rethrows, so failures in the ItemDeleting and ItemUpdating
            // branches reach the caller. The ItemAdded branch catches and swallows its own errors
            // in nested blocks.
            try
            {
                // ItemDeleting removes the stored record for the item before SharePoint deletes
                // it, then writes a Delete activity against the record's contract.
                if (properties.EventType == SPRemoteEventType.ItemDeleting)
                {
                    AccountManager.AccountManager objAccount = new AccountManager.AccountManager();
                    DocumentManager.DocumentManager docMgr = new DocumentManager.DocumentManager();
                    // If the web maps to no account, or the item has no stored record, the event
                    // is ignored silently. Nothing is deleted and no activity is written.
                    AccountsEntity accEntity = objAccount.GetAccountByHostURL(propertiesItem.WebUrl);
                    if (accEntity != null)
                    {
                        string deleteAfterUrl = propertiesItem.WebUrl + "/" + propertiesItem.BeforeUrl;
                        DocumentEntity docEntity = docMgr.GetDocumentsByDocumentUrlForEvntRec(accEntity.PartitionKey, deleteAfterUrl);
                        if (docEntity != null)
                        {
                            string parentId = docEntity.ParentFolderID;
                            // The name is wrapped in single quotes for the activity text, giving
                            // for example 'x.docx' deleted by followed by the display name.
                            string docName = @"'" + docEntity.DocumentName + @"'";
                            string user = propertiesItem.UserDisplayName;

                            // IsFolder is stored as the string "True", so only that exact value
                            // takes the folder path, which also passes the contract ID, the user
                            // and false. Any other value, including null, deletes a single
                            // document.
                            if (docEntity.IsFolder == "True")
                            {
                                docMgr.DeleteFolderandSubFolder(accEntity.PartitionKey, docEntity.ContractID, docEntity.RowKey, user, false);
                            }
                            else
                            {
                                docMgr.DeleteDocument(accEntity.PartitionKey, docEntity.RowKey);
                            }

                            // The parent's child count is updated only after the delete, and only
                            // when the record has a ParentFolderID. Top-level items skip this
                            // step.
                            if (!string.IsNullOrEmpty(parentId))
                            {
                                docMgr.updateNumberOfChildDocs(accEntity.PartitionKey, parentId, false);
                            }
                            UserActivityEntity actEntity = new UserActivityEntity();
                            actEntity.ActionType = "Delete";

                            // An empty display name drops the " by ..." suffix. A null name is not
                            // equal to "", so it still takes the " deleted by " form.
                            if (user != "")
                            {
                                actEntity.Activity = docName + " deleted by " + user;

                            }
                            else
                            {
                                actEntity.Activity = docName + " deleted";

                            }


                            // The activity links the deleted document to its contract through
                            // ContractID. That ID is empty for records created without a matching
                            // contract folder.
                            actEntity.Object = "Document";
                            actEntity.ObjectID = docEntity.RowKey;
                            actEntity.ParentObject = "Contract";
                            actEntity.ParentObjectID = docEntity.ContractID;
                            actEntity.UserID = user;
                            UserActivityManager actMgr = new UserActivityManager();
                            actMgr.CreateUserActivity(accEntity.PartitionKey, actEntity);
                        }
                    }
                }
                else if (properties.EventType == SPRemoteEventType.ItemUpdating)
                {
                    // ItemUpdating fetches everything up front: the account, the before and after
                    // URLs, and every list item in the list that carries this item's DocumentId.
                    AccountManager.AccountManager accMgr = new AccountManager.AccountManager();
                    DocumentManager.DocumentManager docMgr = new DocumentManager.DocumentManager();
                    AccountsEntity accEntity = accMgr.GetAccountByHostURL(propertiesItem.WebUrl);
                    string afterUrl = propertiesItem.WebUrl + "/" + propertiesItem.AfterUrl;
                    string beforeUrl = propertiesItem.WebUrl + "/" + propertiesItem.BeforeUrl;
                    oAuthManager.oAuthManager ioAuthManager = new oAuthManager.oAuthManager("");
                    // Convert.ToString turns a null DocumentId value into an empty string, which
                    // is what the lookup below and the fallback check then receive.
                    string intDocumentId = Convert.ToString(propertiesItem.AfterProperties[@"DocumentId"]);
                    ListItemCollection listItems = ioAuthManager.GetListItemsByDocumentId(accEntity.PartitionKey, propertiesItem.ListTitle, intDocumentId);
                    // vti_level is compared as a plain string before and after the update. Any
                    // difference forces the sync below, even when several list items share the
                    // DocumentId.
                    string vtiLevelBefore = Convert.ToString(propertiesItem.BeforeProperties[@"vti_level"]);
                    string vtiLevelAfter = Convert.ToString(propertiesItem.AfterProperties[@"vti_level"]);

                    // Work goes ahead only when exactly one list item has this DocumentId, or when
                    // vti_level changed. For example, two matching items with an unchanged
                    // vti_level skip the whole update.
                    if (listItems.Count == 1 || vtiLevelBefore != vtiLevelAfter)
                    {
                        // The record is looked up first by its old full URL. The DocumentId lookup
                        // runs only when that fails and a DocumentId is present.
                        DocumentEntity documentEntity = docMgr.GetDocumentsByDocumentUrlForEvntRec(accEntity.PartitionKey, beforeUrl);


                        if (documentEntity == null && (!string.IsNullOrEmpty(intDocumentId)))
                        {


                            documentEntity = docMgr.GetDocumentDetails(accEntity.PartitionKey, intDocumentId);
                        }
                        if (documentEntity != null)
                        {
                            bool isUpdateRqd = false;
                            // Only a vti_level change queries the live status at the new URL. A
                            // true status maps to IsUnPublished "No" and false maps to "Yes".
                            // isUpdateRqd is set only when the stored flag actually differs.
                            if (vtiLevelBefore != vtiLevelAfter)
                            {
                                bool itemStatus = ioAuthManager.GetDocuemntStatus(accEntity.PartitionKey, afterUrl);
                                if (itemStatus && documentEntity.IsUnPublished != "No")
                                {
                                    documentEntity.IsUnPublished = "No";
                                    isUpdateRqd = true;
                                }
                                else if (!itemStatus && documentEntity.IsUnPublished != "Yes")
                                {
                                    documentEntity.IsUnPublished = "Yes";
                                    isUpdateRqd = true;
                                }
                            }
                            // EditedOnline, VersionNo, FileSize and DocumentFormat change only in
                            // memory here. They reach storage only if one of the UpdateDocument
                            // calls below runs.
                            documentEntity.EditedOnline = "Yes";
                            // Any failure reading the first list item's file is swallowed so the
                            // metadata step still runs. Examples are a null size, or an empty
                            // collection when only the vti_level change opened this branch.
                            try
                            {
                                documentEntity.VersionNo = listItems[0].File.UIVersionLabel;
                                object ofileSize = listItems[0]["File_x0020_Size"];
                                int fileSize = 0;
                                // Size is stored in whole kilobytes using integer division: 2560
                                // bytes gives "2KB" and 1000 bytes gives "0KB". A value that does
                                // not parse as an int leaves FileSize as it was.
                                if (int.TryParse(ofileSize.ToString(), out fileSize))
                                {
                                    documentEntity.FileSize = Convert.ToString(fileSize / 1024) + "KB";
                                }

                                // The format is the text after the last dot: "Plan.v2.docx" gives
                                // "docx". A name with no dot yields the whole name, because Split
                                // returns at least one element.
                                var docformat = listItems[0].File.Name.Split('.').LastOrDefault();
                                if (docformat != null)
                                {
                                    documentEntity.DocumentFormat = docformat
                                        ;
                                }

                            }
                            catch (Exception)
                            {
                            }

                            // When MetadataUpdated is not "Y", the record is saved only if the URL
                            // changed or AfterUrl differs from the stored DocumentUrl. In that
                            // case the name comes from the last segment of the new full URL, so
                            // ".../Lib/new.docx" gives "new.docx".
                            if (documentEntity.MetadataUpdated != "Y")
                            {
                                if (propertiesItem.AfterUrl != propertiesItem.BeforeUrl || propertiesItem.AfterUrl != documentEntity.DocumentUrl)
                                {

                                    documentEntity.DocumentName = afterUrl.Split('/').Last();
                                    documentEntity.DocumentUrl = afterUrl;
                                    documentEntity.Modified = System.DateTime.UtcNow;// Updated for getting  UTC time
                                    documentEntity.ModifiedBy = propertiesItem.UserDisplayName;

                                    docMgr.UpdateDocument(accEntity.PartitionKey, documentEntity.RowKey, documentEntity);
                                    // isUpdateRqd is cleared after each save so the publish-status
                                    // save further down does not write the same record a second
                                    // time.
                                    isUpdateRqd = false;
                                }

                            }
                            else
                            {

                                // A record with MetadataUpdated "Y" is saved unconditionally. It
                                // carries the in-memory version, size, format and publish flag,
                                // but keeps its stored name, URL and modified fields.
                                docMgr.UpdateDocument(accEntity.PartitionKey, documentEntity.RowKey, documentEntity);
                                isUpdateRqd = false;

                            }
                            // This is only true when the publish flag changed and neither save
                            // above ran, so a status-only change is still stored.
                            if (isUpdateRqd)
                            {
                                
                                docMgr.UpdateDocument(accEntity.PartitionKey, documentEntity.RowKey, documentEntity);
                            }
                        }


                    }
                }
                else if (properties.EventType == SPRemoteEventType.ItemAdded)
                {
                    // ItemAdded on the synchronous path; ProcessOneWayEvent repeats it step for
                    // step. Any exception in here is swallowed, so the method still returns its
                    // unchanged result.
                    try
                    {
                        ListItem item = null;
                        String fileType = "";
                        String strAfterUrl = propertiesItem.WebUrl;
                        String strListUrl = "";
                        var isAfterUrlEmpty = false;
                        if (String.IsNullOrEmpty(propertiesItem.AfterUrl))
                        {

                            var subString = strAfterUrl.IndexOf(".com");
                            strAfterUrl = strAfterUrl.Substring(subString);
                            subString = strAfterUrl.IndexOf("/");
                            strAfterUrl = strAfterUrl.Substring(subString);
                            strAfterUrl = strAfterUrl.Substring(0, strAfterUrl.Length / 2);
                            strListUrl = strAfterUrl;
                            strAfterUrl = (propertiesItem.WebUrl.Replace(strAfterUrl, "")) + strAfterUrl;

                            // isAfterUrlEmpty later chooses two things: the token lookup against
                            // the account's host URL that also stamps the Link column, and the
                            // FileRef-based path.
                            isAfterUrlEmpty = true;
                        }
                        AccountManager.AccountManager objAccount = new AccountManager.AccountManager();
                        // Unlike the other branches, the account here is found from strAfterUrl,
                        // which may be the rebuilt URL, rather than from the raw WebUrl.
                        AccountsEntity accEntity = objAccount.GetAccountByHostURL(strAfterUrl);
                        ClientContext clientContext = null;
                        DocumentManager.DocumentManager docMgr = new DocumentManager.DocumentManager();
                        // Errors inside this block are swallowed. Processing then continues to the
                        // record step with whatever item, fileType and accEntity were set before
                        // the failure.
                        try
                        {
                            string documentId = string.Empty;
                            // DocumentId is read only when the key is present. Items without it go
                            // to the lookup in the else branch that loads the item and its content
                            // type.
                            if (propertiesItem.AfterProperties.Keys.Contains("DocumentId"))
                            {
                                documentId = Convert.ToString(propertiesItem.AfterProperties[@"DocumentId"]);
                            }
                            if (isAfterUrlEmpty)
                            {
                                
                                // TokenHelper's client ID and secret are static. They are set to
                                // this account's values right before the token request and keep
                                // those values until a later event sets them again.
                                string hostURL = accEntity.HostURL;
                                TokenHelper.ClientId = accEntity.ClientID;
                                TokenHelper.ClientSecret = accEntity.ClientSecret;

                                Uri siteUri = new Uri(hostURL);
                                string refreshToken = accEntity.RefreshToken;
                                // An access token is obtained from the account's stored refresh
                                // token, using the site's authority and realm. That token then
                                // opens a client context on the account's host URL.
                                string accessToken = TokenHelper.GetAccessToken(refreshToken, "00000003-0000-0ff1-ce00-000000000000", siteUri.Authority, TokenHelper.GetRealmFromTargetUrl(siteUri)).AccessToken;
                                using (clientContext = TokenHelper.GetClientContextWithAccessToken(siteUri.ToString(), accessToken))
                                {
                                    if (clientContext != null)
                                    {
                                        ListCollection listCollection = clientContext.Web.Lists;
                                        string strListTitle = propertiesItem.ListTitle;
                                        // The list is found by title with a LoadQuery filter.
                                        // Nothing runs on the server until ExecuteQuery, so each
                                        // later Load needs its own ExecuteQuery before its values
                                        // can be read.
                                        IEnumerable<List> lists = clientContext.LoadQuery(listCollection.Where(list => list.Title == strListTitle));
                                        clientContext.ExecuteQuery();
                                        List list = lists.FirstOrDefault();
                                        if (list != null)
                                        {
                                            item = list.GetItemById(propertiesItem.ListItemId);
                                            clientContext.Load(item);
                                            clientContext.ExecuteQuery();
                                            // The content type needs its own load and round trip
                                            // before Name can be read. That name later decides
                                            // whether the record is stored as a folder.
                                            ContentType contentType = item.ContentType;
                                            clientContext.Load(contentType);
                                            clientContext.ExecuteQuery();
                                            fileType = contentType.Name;
                                            // Link is written only when it is empty. Items with a
                                            // ContractId get the green image URL and all others
                                            // get the yellow one; both URLs are built from the
                                            // SiteUrl app setting.
                                            if (string.IsNullOrEmpty(Convert.ToString(item["Link"])))
                                            {
                                                if (!string.IsNullOrEmpty(Convert.ToString(item["ContractId"])))
                                                {
                                                    FieldUrlValue aValue = new FieldUrlValue();
                                                    aValue.Description = @"";
                                                    aValue.Url = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl")) + "/Content/Images/link_green.png";
                                                    item["Link"] = aValue;
                                                    item.Update();
                                                    clientContext.ExecuteQuery();
                                                }
                                                else
                                                {
                                                    FieldUrlValue aValue = new FieldUrlValue();
                                                    aValue.Description = @"";
                                                    aValue.Url = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl")) + "/Content/Images/link_yellow.png";
                                                    item["Link"] = aValue;
                                                    item.Update();
                                                    clientContext.ExecuteQuery();
                                                }
                                            }

                                        }
                                    }
                                }
                            }
                            else
                            {
                             
                                // When the item carries a DocumentId, nothing is loaded through a
                                // client context in this branch. fileType stays "", and the record
                                // step below treats the item as a file.
                                if (!string.IsNullOrEmpty(documentId))
                                {
                                    DocumentEntity docAutItem = docMgr.GetDocumentDetails(accEntity.PartitionKey, documentId);
                                    oAuthManager.oAuthManager ioAuthManager = new oAuthManager.oAuthManager("");
                                    // The list is searched for every item carrying the same
                                    // DocumentId. More than one match sends the item to the queue
                                    // instead of creating a record here.
                                    ListItemCollection listItems = ioAuthManager.GetListItemsByDocumentId(accEntity.PartitionKey, propertiesItem.ListTitle, documentId);
                                    if (listItems.Count > 1)
                                    {
                                        // The message contains the tenant, the document ID, the
                                        // list title, the list item ID and the DocumentSaveAs
                                        // action, in that order, built by string concatenation.
                                        string SaveAsXml = "";
                                        SaveAsXml += "<Message>";
                                        SaveAsXml += "<TenantID>" + accEntity.PartitionKey + "</TenantID>";
                                        SaveAsXml += "<DocID>" + documentId + "</DocID>";
                                        SaveAsXml += "<ListTitle>" + propertiesItem.ListTitle + "</ListTitle>";
                                        SaveAsXml += "<ListItemId>" + propertiesItem.ListItemId + "</ListItemId>";
                                        SaveAsXml += "<Document>DocumentSaveAs</Document>";
                                        SaveAsXml += "</Message>";
                                        QueueStorageHandler IO = new QueueStorageHandler("documentautomation");

                                        IO.InsertMessage(SaveAsXml);
                                        // Setting accEntity to null makes the account check below
                                        // fail, so no document record or activity is created here
                                        // for a queued item.
                                        accEntity = null;
                                    }

                                   
                                }
                                else
                                {
                                   
                                    // Without a DocumentId, the item and its content type are
                                    // loaded only to learn fileType. Here strAfterUrl still equals
                                    // the raw WebUrl, because AfterUrl was present.
                                    TokenHelper.ClientId = accEntity.ClientID;
                                    TokenHelper.ClientSecret = accEntity.ClientSecret;

                                    Uri siteUri = new Uri(strAfterUrl);
                                    string refreshToken = accEntity.RefreshToken;
                                    string accessToken = TokenHelper.GetAccessToken(refreshToken, "00000003-0000-0ff1-ce00-000000000000", siteUri.Authority, TokenHelper.GetRealmFromTargetUrl(siteUri)).AccessToken;
                                    clientContext = TokenHelper.GetClientContextWithAccessToken(siteUri.ToString(), accessToken);
                                    if (clientContext != null)
                                    {
                                        ListCollection listCollection = clientContext.Web.Lists;
                                        string strListTitle = propertiesItem.ListTitle;
                                        IEnumerable<List> lists = clientContext.LoadQuery(listCollection.Where(list => list.Title == strListTitle));
                                        clientContext.ExecuteQuery();
                                        List list = lists.FirstOrDefault();
                                        if (list != null)
                                        {
                                            item = list.GetItemById(propertiesItem.ListItemId);
                                            clientContext.Load(item);
                                            clientContext.ExecuteQuery();
                                            ContentType contentType = item.ContentType;
                                            clientContext.Load(contentType);
                                            clientContext.ExecuteQuery();
                                            fileType = contentType.Name;
                                        }
                                    }
                                }
                            }

                        }
                        catch (Exception)
                        {
                        }

                        ContractManager.ContractManager contractManager = new ContractManager.ContractManager();

                        // Records are created only for a resolved account whose row key is not
                        // this one. A null account skips everything below; that happens when the
                        // web is unknown or a SaveAs was queued.
                        if (accEntity != null && accEntity.RowKey != "jfjGnJYc")
                        {
                            string folderUrl = "";
                            // folderUrl is the item's path relative to the web. It is FileRef
                            // minus the rebuilt list URL when AfterUrl was missing, and AfterUrl
                            // itself otherwise. For example, FileRef "/Docs/Lib/a.docx" with
                            // strListUrl "/Docs" gives "Lib/a.docx".
                            if (isAfterUrlEmpty)
                            {
                                folderUrl = Convert.ToString(item["FileRef"]).Replace(strListUrl + "/", "");
                            }
                            else
                            {
                                folderUrl = propertiesItem.AfterUrl;
                            }

                            // The path parts drive every lookup below. For example,
                            // "Lib/C1/Amend/a.docx" gives docName "a.docx", folderPath
                            // "/Lib/C1/Amend/", contractFldUrl "/Lib/C1" and docFldUrl
                            // "/Lib/C1/Amend". A folderUrl with no "/" makes Remove(-1) throw, and
                            // the catch swallows it.
                            String docName = folderUrl.Split('/').Last();
                            String folderPath = "/" + folderUrl.Remove(folderUrl.LastIndexOf('/')) + "/";
                            var contractFldUrl = "";
                            var docFldUrl = "";
                            string[] folders = folderUrl.Split('/');
                            // contractFldUrl needs at least three segments and docFldUrl needs at
                            // least four. A file directly in the library, such as "Lib/a.docx",
                            // gets neither and is never linked to a contract.
                            if (folders.Length > 2)
                            {
                                contractFldUrl = "/" + folders[0] + "/" + folders[1];
                                if (folders.Length > 3)
                                {
                                    docFldUrl = "/" + folders[0] + "/" + folders[1] + "/" + folders[2];
                                }
                            }
                            String parentFolderId = "";
                            String documentMode = "";
                            string businessAreaName = string.Empty;
                            string contractAreaName = string.Empty;
                            string businessAreaPath = string.Empty;
                            string businessAreaOwner = string.Empty;
                            string caOwner = string.Empty;
                            DocumentEntity docEntity = new DocumentEntity();
                            // The parent folder record is looked up with a trailing slash first,
                            // then without one. A match supplies the parent ID and the business
                            // area, contract area and owner fields that the new record inherits.
                            docEntity = docMgr.GetDocumentsByFolderUrl(accEntity.PartitionKey, folderPath);
                            if (docEntity == null)
                            {
                                folderPath = "/" + folderUrl.Remove(folderUrl.LastIndexOf('/'));
                                docEntity = docMgr.GetDocumentsByFolderUrl(accEntity.PartitionKey, folderPath);
                            }
                            if (docEntity != null)
                            {
                                parentFolderId = docEntity.RowKey;
                                businessAreaName = docEntity.BusinessArea;
                                contractAreaName = docEntity.ContractArea;
                                businessAreaPath = docEntity.BusinessAreaPath;
                                businessAreaOwner = docEntity.BusinessAreaOwners;
                                caOwner = docEntity.ContractAreaAdministrators;
                            }
                            else
                            {
                                // With no parent record, the GenCA and GenBA business areas supply
                                // the defaults. Missing areas fall back to the name "General" and
                                // empty owners, so if both are missing BusinessAreaPath becomes
                                // "General > General".
                                General.General objGeneral = new General.General();
                                BusinessAreasEntity caEntity = objGeneral.GetBusinessAreaDetails(accEntity.PartitionKey, "GenCA");
                                BusinessAreasEntity baEntity = objGeneral.GetBusinessAreaDetails(accEntity.PartitionKey, "GenBA");
                                businessAreaName = baEntity != null ? baEntity.BusinessAreaName : "General";
                                contractAreaName = caEntity != null ? caEntity.BusinessAreaName : "General";
                                businessAreaPath = contractAreaName + " > " + businessAreaName;
                                businessAreaOwner = baEntity != null ? baEntity.Owner : string.Empty;
                                caOwner = caEntity != null ? caEntity.Owner : string.Empty;
                            }
                            docEntity = new DocumentEntity();
                            string docUrl = strAfterUrl + "/" + folderUrl;
                            bool isDocExist = true;
                            // An existing record at the full URL is reused. Only its name, URL,
                            // location, modified fields and possibly folder and parent fields
                            // change in memory. It is not saved here and gets no activity or queue
                            // message.
                            docEntity = docMgr.GetDocumentsByDocumentUrlForEvntRec(accEntity.PartitionKey, docUrl);
                            if (docEntity == null)
                            {
                                // A new record starts with the inherited area fields and empty
                                // contract fields. A single matching contract below overwrites all
                                // of them.
                                docEntity = new DocumentEntity();
                                docEntity.BusinessArea = businessAreaName;
                                docEntity.ContractArea = contractAreaName;
                                docEntity.BusinessAreaPath = businessAreaPath;
                                docEntity.ContractAreaAdministrators = caOwner;
                                docEntity.BusinessAreaOwners = businessAreaOwner;
                                docEntity.ContractID = "";
                                docEntity.ContractTitle = "";
                                docEntity.Counterparty = "";
                                isDocExist = false;

                                if (!string.IsNullOrEmpty(contractFldUrl))
                                {
                                    // The contract is matched by its documents URL, first without
                                    // a trailing slash and then with one. Only exactly one match
                                    // links the document; zero or several matches leave it
                                    // unlinked with CreationMode "".
                                    IEnumerable<ContractsEntity> contractEntity = contractManager.GetContractByContractDocumentsUrl(accEntity.PartitionKey, contractFldUrl);
                                    if (contractEntity.Count() == 0)
                                    {
                                        contractEntity = contractManager.GetContractByContractDocumentsUrl(accEntity.PartitionKey, contractFldUrl + @"/");
                                    }
                                    if (contractEntity.Count() == 1)
                                    {
                                        ContractsEntity cEntity = contractEntity.FirstOrDefault();
                                        string cId = cEntity.RowKey;
                                        docEntity.ContractID = cEntity.RowKey;
                                        docEntity.ContractTitle = cEntity.ContractTitle;
                                        docEntity.Counterparty = cEntity.Counterparty;
                                        docEntity.BusinessArea = cEntity.BusinessArea;
                                        docEntity.BusinessAreaOwners = cEntity.BusinessAreaOwners;
                                        docEntity.ContractArea = cEntity.ContractArea;
                                        docEntity.BusinessAreaPath = cEntity.BusinessAreaPath;
                                        docEntity.ContractAreaAdministrators = cEntity.ContractAreaAdministrators;
                                        // A file in the contract's amendment folder gets
                                        // CreationMode "Amendment", which requires docFldUrl to be
                                        // non-empty and equal to AmendmentDocumentsUrl. It also
                                        // creates an amendment row with a generated row key and
                                        // its own activity entry.
                                        if (cEntity.AmendmentDocumentsUrl == docFldUrl && docFldUrl != @"")
                                        {
                                            documentMode = @"Amendment";

                                            AmendmentsEntity amendmentsEntity = new AmendmentsEntity();
                                            amendmentsEntity.ContractID = cEntity.RowKey;
                                            amendmentsEntity.ContractTitle = cEntity.ContractTitle;
                                            amendmentsEntity.AmendmentTitle = @"New Amendment";
                                            amendmentsEntity.AmendmentDescription = @"Uploaded in office365 library.";
                                            amendmentsEntity.AttachmentURLs = docUrl;
                                            amendmentsEntity.Created = System.DateTime.UtcNow;// Updated for getting  UTC time
                                            amendmentsEntity.CreatedBy = propertiesItem.UserDisplayName;
                                            amendmentsEntity.Modified = System.DateTime.UtcNow;// Updated for getting  UTC time
                                            amendmentsEntity.ModifiedBy = propertiesItem.UserDisplayName;
                                            TableStorageHandler tableStorageHandler = new TableStorageHandler();
                                            amendmentsEntity.PartitionKey = accEntity.PartitionKey;
                                            // The amendment row key comes from
                                            // TableStorageHandler, and the activity below uses it
                                            // as its ObjectID, so it must be set before either
                                            // insert.
                                            amendmentsEntity.RowKey = tableStorageHandler.GenerateRowKey();
                                            tableStorageHandler.InsertItem("Amendments", amendmentsEntity, true);
                                            UserActivityEntity actEntity = new UserActivityEntity();
                                            actEntity.ActionType = "Create";

                                            actEntity.Object = "Amendment";
                                            actEntity.ObjectID = amendmentsEntity.RowKey;
                                            actEntity.ParentObject = "Contract";
                                            actEntity.ParentObjectID = amendmentsEntity.ContractID;
                                            String amendmentName = @"'" + amendmentsEntity.AmendmentTitle + @"'";

                                            actEntity.UserID = propertiesItem.UserDisplayName;
                                            actEntity.ContractTitle = amendmentsEntity.ContractTitle;
                                            string amendment = "No Attachment";

                                            if (amendmentsEntity.AttachmentURLs != "")
                                            {
                                                amendment = amendmentsEntity.AttachmentURLs.Split('/').Last();

                                            }
                                            // The text names the amendment and the file, for
                                            // example "Add Amendment: 'New Amendment'; Type: ...;
                                            // Attachment: a.docx". AmendmentType is not assigned
                                            // anywhere in this method.
                                            actEntity.Activity = "Add Amendment: " + amendmentName + "; Type: " + amendmentsEntity.AmendmentType + "; Attachment: " + amendment;
                                            UserActivityManager actMgr = new UserActivityManager();
                                            actMgr.CreateUserActivity(accEntity.PartitionKey, actEntity);
                                        }
                                        else
                                        {
                                            documentMode = @"Uploaded";
                                        }
                                    }
                                }
                                // CreationMode is set only for new records. It stays "" unless a
                                // single contract matched, in which case it is "Amendment" or
                                // "Uploaded".
                                docEntity.CreationMode = documentMode;
                            }
                            docEntity.DocumentName = docName;
                            docEntity.DocumentUrl = docUrl;
                            docEntity.DocumentLibraryName = "Contract Documents";
                            docEntity.DocumentLocation = "Office 365 Document Library";
                            // "Folder" is matched case-sensitively in the content type name. A
                            // match stores the item as a folder with a zero child count and a
                            // FolderUrl wrapped in slashes.
                            if (fileType.Contains("Folder"))
                            {
                                docEntity.FolderUrl = "/" + propertiesItem.AfterUrl + "/";
                                docEntity.IsFolder = "True";
                                docEntity.NoOfChildDocs = "0";
                            }
                            // ParentFolderID is assigned only when a parent folder record was
                            // found, so an existing record otherwise keeps its stored parent.
                            if (!string.IsNullOrEmpty(parentFolderId))
                            {
                                docEntity.ParentFolderID = parentFolderId;
                            }
                            docEntity.ModifiedBy = propertiesItem.UserDisplayName;
                            docEntity.Modified = System.DateTime.UtcNow;// Updated for getting  UTC time
                            // Only new records are uploaded. The activity reads
                            // docEntity.PartitionKey and RowKey after UploadContractDocument,
                            // because this method never assigns them itself.
                            if (!isDocExist)
                            {


                               
                                docEntity.DocumentType = "";
                                docEntity.CreatedBy = propertiesItem.UserDisplayName;
                                docEntity.Created = DateTime.UtcNow;
                                
                                docMgr.UploadContractDocument(accEntity.PartitionKey, docEntity);


                                string docName1 = @"'" + docEntity.DocumentName + @"'";

                                UserActivityEntity actEntity = new UserActivityEntity();
                                actEntity.ActionType = "Create";
                                actEntity.Activity = docName1 + " created by " + propertiesItem.UserDisplayName;


                                actEntity.Object = "Document";
                                actEntity.ObjectID = docEntity.RowKey;
                                actEntity.ParentObject = "Contract";
                                actEntity.ParentObjectID = docEntity.ContractID;
                                actEntity.UserID = propertiesItem.UserDisplayName;
                                UserActivityManager actMgr = new UserActivityManager();
                                actMgr.CreateUserActivity(docEntity.PartitionKey, actEntity);
                                // Only non-folders get an UpdateMetadataInO365 message. This check
                                // lowercases the name first, so it matches "folder" in any casing,
                                // unlike the case-sensitive folder check above.
                                if (!fileType.ToLower().Contains("folder"))
                                {
                                    String metadataXml = "";
                                    metadataXml += "<Message>";
                                    metadataXml += "<TenantID>" + docEntity.PartitionKey + "</TenantID>";
                                    metadataXml += "<DocumentID>" + docEntity.RowKey + "</DocumentID>";
                                    metadataXml += "<Document>UpdateMetadataInO365</Document>";
                                    metadataXml += "</Message>";
                                    QueueStorageHandler objQueue = new QueueStorageHandler("documentautomation");
                                    objQueue.InsertMessage(metadataXml);
                                }

                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
                
                // A bare throw rethrows the original exception with its stack trace, so the caller
                // sees the failure from the delete or update branch.
                throw;
            }
            return result;
        }

        /// <summary>
        /// Handles events that occur after an action occurs, such as after a user adds an item to a list or deletes an item from a list.
        /// </summary>
        /// <param name="properties">Holds information about the remote event.</param>
        public void ProcessOneWayEvent(SPRemoteEventProperties properties)
        {
            // Handles the after-the-fact events. The outer catch rethrows, while the ItemAdded
            // branch swallows errors internally; the method returns nothing, so its only effects
            // are the stored records and queue messages.
            try
            {
                QueueStorageHandler storageHandlerQueue = new QueueStorageHandler("doclibsync");
                // ItemAdded repeats ProcessEvent's ItemAdded flow: resolve the account, optionally
                // load the item, queue a SaveAs when the DocumentId is duplicated, and otherwise
                // create the record, activity and metadata message.
                if (properties.EventType == SPRemoteEventType.ItemAdded)
                {
                    SPRemoteItemEventProperties propertiesItem = properties.ItemEventProperties;
                    try
                    {
                        ListItem item = null;
                        String fileType = "";
                        String strAfterUrl = propertiesItem.WebUrl;
                        String strListUrl = "";
                        var isAfterUrlEmpty = false;
                        if (String.IsNullOrEmpty(propertiesItem.AfterUrl))
                        {

                            var subString = strAfterUrl.IndexOf(".com");
                            strAfterUrl = strAfterUrl.Substring(subString);
                            subString = strAfterUrl.IndexOf("/");
                            strAfterUrl = strAfterUrl.Substring(subString);
                            strAfterUrl = strAfterUrl.Substring(0, strAfterUrl.Length / 2);
                            strListUrl = strAfterUrl;
                            strAfterUrl = (propertiesItem.WebUrl.Replace(strAfterUrl, "")) + strAfterUrl;

                            isAfterUrlEmpty = true;
                        }
                        AccountManager.AccountManager objAccount = new AccountManager.AccountManager();
                        // The account is resolved from the possibly rebuilt strAfterUrl, so a null
                        // result here skips record creation further down.
                        AccountsEntity accEntity = objAccount.GetAccountByHostURL(strAfterUrl);
                        ClientContext clientContext = null;
                        DocumentManager.DocumentManager docMgr = new DocumentManager.DocumentManager();


                        // Any error in the lookups below is swallowed. Later steps then see item
                        // as null and fileType as "" if the failure came before those were set.
                        try
                        {
                            string documentId = string.Empty;
                            if (propertiesItem.AfterProperties.Keys.Contains("DocumentId"))
                            {
                                documentId = Convert.ToString(propertiesItem.AfterProperties[@"DocumentId"]);
                            }
                            if (isAfterUrlEmpty)
                            {

                                string hostURL = accEntity.HostURL;
                                // These static TokenHelper values are overwritten per event with
                                // this account's credentials before a token is requested.
                                TokenHelper.ClientId = accEntity.ClientID;
                                TokenHelper.ClientSecret = accEntity.ClientSecret;

                                Uri siteUri = new Uri(hostURL);
                                string refreshToken = accEntity.RefreshToken;
                                string accessToken = TokenHelper.GetAccessToken(refreshToken, "00000003-0000-0ff1-ce00-000000000000", siteUri.Authority, TokenHelper.GetRealmFromTargetUrl(siteUri)).AccessToken;
                                // The context is opened on the account's host URL and disposed
                                // when the using block ends, after the Link column has been
                                // written.
                                using (clientContext = TokenHelper.GetClientContextWithAccessToken(siteUri.ToString(), accessToken))
                                {
                                    if (clientContext != null)
                                    {
                                        ListCollection listCollection = clientContext.Web.Lists;
                                        string strListTitle = propertiesItem.ListTitle;
                                        IEnumerable<List> lists = clientContext.LoadQuery(listCollection.Where(list => list.Title == strListTitle));
                                        clientContext.ExecuteQuery();
                                        List list = lists.FirstOrDefault();
                                        if (list != null)
                                        {
                                            item = list.GetItemById(propertiesItem.ListItemId);
                                            clientContext.Load(item);
                                            clientContext.ExecuteQuery();
                                            ContentType contentType = item.ContentType;
                                            clientContext.Load(contentType);
                                            clientContext.ExecuteQuery();
                                            fileType = contentType.Name;
                                            // Link is stamped only when it is blank: green when
                                            // the item has a ContractId, yellow otherwise. Both
                                            // image URLs come from the SiteUrl app setting.
                                            if (string.IsNullOrEmpty(Convert.ToString(item["Link"])))
                                            {
                                                if (!string.IsNullOrEmpty(Convert.ToString(item["ContractId"])))
                                                {
                                                    FieldUrlValue aValue = new FieldUrlValue();
                                                    aValue.Description = @"";
                                                    aValue.Url = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl")) + "/Content/Images/link_green.png";
                                                    item["Link"] = aValue;
                                                    item.Update();
                                                    clientContext.ExecuteQuery();
                                                }
                                                else
                                                {
                                                    FieldUrlValue aValue = new FieldUrlValue();
                                                    aValue.Description = @"";
                                                    aValue.Url = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl")) + "/Content/Images/link_yellow.png";
                                                    item["Link"] = aValue;
                                                    item.Update();
                                                    clientContext.ExecuteQuery();
                                                }
                                            }

                                        }
                                    }
                                }
                            }
                            else
                            {
                                // With a DocumentId present, more than one list item sharing it
                                // queues a DocumentSaveAs message. One or no items leaves fileType
                                // "", which counts as a file.
                                if (!string.IsNullOrEmpty(documentId))
                                {
                                    DocumentEntity docAutItem = docMgr.GetDocumentDetails(accEntity.PartitionKey, documentId);
                                    oAuthManager.oAuthManager ioAuthManager = new oAuthManager.oAuthManager("");
                                    ListItemCollection listItems = ioAuthManager.GetListItemsByDocumentId(accEntity.PartitionKey, propertiesItem.ListTitle, documentId);
                                    if (listItems.Count > 1)
                                    {
                                        string SaveAsXml = "";
                                        SaveAsXml += "<Message>";
                                        SaveAsXml += "<TenantID>" + accEntity.PartitionKey + "</TenantID>";
                                        SaveAsXml += "<DocID>" + documentId + "</DocID>";
                                        SaveAsXml += "<ListTitle>" + propertiesItem.ListTitle + "</ListTitle>";
                                        SaveAsXml += "<ListItemId>" + propertiesItem.ListItemId + "</ListItemId>";
                                        SaveAsXml += "<Document>DocumentSaveAs</Document>";
                                        SaveAsXml += "</Message>";
                                        QueueStorageHandler IO = new QueueStorageHandler("documentautomation");

                                        IO.InsertMessage(SaveAsXml);
                                        // Clearing accEntity stops the record step below for the
                                        // queued item.
                                        accEntity = null;
                                    }
                                }
                                else
                                {

                                    // Without a DocumentId, the item and its content type are
                                    // loaded from the raw WebUrl just to set fileType.
                                    TokenHelper.ClientId = accEntity.ClientID;
                                    TokenHelper.ClientSecret = accEntity.ClientSecret;

                                    Uri siteUri = new Uri(strAfterUrl);
                                    string refreshToken = accEntity.RefreshToken;
                                    string accessToken = TokenHelper.GetAccessToken(refreshToken, "00000003-0000-0ff1-ce00-000000000000", siteUri.Authority, TokenHelper.GetRealmFromTargetUrl(siteUri)).AccessToken;
                                    clientContext = TokenHelper.GetClientContextWithAccessToken(siteUri.ToString(), accessToken);
                                    if (clientContext != null)
                                    {
                                        ListCollection listCollection = clientContext.Web.Lists;
                                        string strListTitle = propertiesItem.ListTitle;
                                        IEnumerable<List> lists = clientContext.LoadQuery(listCollection.Where(list => list.Title == strListTitle));
                                        clientContext.ExecuteQuery();
                                        List list = lists.FirstOrDefault();
                                        if (list != null)
                                        {
                                            item = list.GetItemById(propertiesItem.ListItemId);
                                            clientContext.Load(item);
                                            clientContext.ExecuteQuery();
                                            ContentType contentType = item.ContentType;
                                            clientContext.Load(contentType);
                                            clientContext.ExecuteQuery();
                                            fileType = contentType.Name;
                                        }
                                    }
                                }
                            }

                        }
                        catch (Exception)
                        {
                        }



                        ContractManager.ContractManager contractManager = new ContractManager.ContractManager();

                        // Record creation is limited to a resolved account whose row key is not
                        // this one.
                        if (accEntity != null && accEntity.RowKey != "jfjGnJYc")
                        {
                            string folderUrl = "";
                            if (isAfterUrlEmpty)
                            {
                                // When AfterUrl was missing, the relative path comes from FileRef
                                // with the rebuilt list URL prefix removed. That needs item to
                                // have loaded, or the call throws and the catch swallows it.
                                folderUrl = Convert.ToString(item["FileRef"]).Replace(strListUrl + "/", "");
                            }
                            else
                            {
                                folderUrl = propertiesItem.AfterUrl;
                            }

                            String docName = folderUrl.Split('/').Last();
                            // folderPath is the parent folder with surrounding slashes, for
                            // example "/Lib/C1/Amend/" for "Lib/C1/Amend/a.docx". The lookup
                            // further down also tries it without the trailing slash.
                            String folderPath = "/" + folderUrl.Remove(folderUrl.LastIndexOf('/')) + "/";
                            var contractFldUrl = "";
                            var docFldUrl = "";
                            string[] folders = folderUrl.Split('/');
                            // Three or more segments name a contract folder, and four or more also
                            // name a subfolder that may be the amendment folder.
                            if (folders.Length > 2)
                            {
                                contractFldUrl = "/" + folders[0] + "/" + folders[1];
                                if (folders.Length > 3)
                                {
                                    docFldUrl = "/" + folders[0] + "/" + folders[1] + "/" + folders[2];
                                }
                            }
                            String parentFolderId = "";
                            String documentMode = "";
                            string businessAreaName = string.Empty;
                            string contractAreaName = string.Empty;
                            string businessAreaPath = string.Empty;
                            string businessAreaOwner = string.Empty;
                            string caOwner = string.Empty;
                            DocumentEntity docEntity = new DocumentEntity();
                            // A parent folder record supplies the parent ID and the area fields.
                            // Otherwise the GenCA and GenBA business areas, or "General", are
                            // used.
                            docEntity = docMgr.GetDocumentsByFolderUrl(accEntity.PartitionKey, folderPath);
                            if (docEntity == null)
                            {
                                folderPath = "/" + folderUrl.Remove(folderUrl.LastIndexOf('/'));
                                docEntity = docMgr.GetDocumentsByFolderUrl(accEntity.PartitionKey, folderPath);
                            }
                            if (docEntity != null)
                            {
                                parentFolderId = docEntity.RowKey;
                                businessAreaName = docEntity.BusinessArea;
                                contractAreaName = docEntity.ContractArea;
                                businessAreaPath = docEntity.BusinessAreaPath;
                                businessAreaOwner = docEntity.BusinessAreaOwners;
                                caOwner = docEntity.ContractAreaAdministrators;
                            }
                            else
                            {
                                General.General objGeneral = new General.General();
                                BusinessAreasEntity caEntity = objGeneral.GetBusinessAreaDetails(accEntity.PartitionKey, "GenCA");
                                BusinessAreasEntity baEntity = objGeneral.GetBusinessAreaDetails(accEntity.PartitionKey, "GenBA");
                                businessAreaName = baEntity != null ? baEntity.BusinessAreaName : "General";
                                contractAreaName = caEntity != null ? caEntity.BusinessAreaName : "General";
                                businessAreaPath = contractAreaName + " > " + businessAreaName;
                                businessAreaOwner = baEntity != null ? baEntity.Owner : string.Empty;
                                caOwner = caEntity != null ? caEntity.Owner : string.Empty;
                            }
                            docEntity = new DocumentEntity();
                            string docUrl = strAfterUrl + "/" + folderUrl;
                            bool isDocExist = true;
                            // An existing record for this URL is changed only in memory. Only new
                            // records are uploaded and get an activity entry.
                            docEntity = docMgr.GetDocumentsByDocumentUrlForEvntRec(accEntity.PartitionKey, docUrl);
                            if (docEntity == null)
                            {
                                docEntity = new DocumentEntity();
                                docEntity.BusinessArea = businessAreaName;
                                docEntity.ContractArea = contractAreaName;
                                docEntity.BusinessAreaPath = businessAreaPath;
                                docEntity.ContractAreaAdministrators = caOwner;
                                docEntity.BusinessAreaOwners = businessAreaOwner;
                                docEntity.ContractID = "";
                                docEntity.ContractTitle = "";
                                docEntity.Counterparty = "";
                                isDocExist = false;

                                if (!string.IsNullOrEmpty(contractFldUrl))
                                {
                                    // Contract matching tries the folder URL without and then with
                                    // a trailing slash. Exactly one match is required to copy the
                                    // contract's title, counterparty and area fields.
                                    IEnumerable<ContractsEntity> contractEntity = contractManager.GetContractByContractDocumentsUrl(accEntity.PartitionKey, contractFldUrl);
                                    if (contractEntity.Count() == 0)
                                    {
                                        contractEntity = contractManager.GetContractByContractDocumentsUrl(accEntity.PartitionKey, contractFldUrl + @"/");
                                    }
                                    if (contractEntity.Count() == 1)
                                    {
                                        ContractsEntity cEntity = contractEntity.FirstOrDefault();
                                        string cId = cEntity.RowKey;
                                        docEntity.ContractID = cEntity.RowKey;
                                        docEntity.ContractTitle = cEntity.ContractTitle;
                                        docEntity.Counterparty = cEntity.Counterparty;
                                        docEntity.BusinessArea = cEntity.BusinessArea;
                                        docEntity.BusinessAreaOwners = cEntity.BusinessAreaOwners;
                                        docEntity.ContractArea = cEntity.ContractArea;
                                        docEntity.BusinessAreaPath = cEntity.BusinessAreaPath;
                                        docEntity.ContractAreaAdministrators = cEntity.ContractAreaAdministrators;
                                        // A matching non-empty amendment folder creates an
                                        // amendment row and activity and marks the document as
                                        // Amendment; any other folder under the contract marks it
                                        // as Uploaded.
                                        if (cEntity.AmendmentDocumentsUrl == docFldUrl && docFldUrl != @"")
                                        {
                                            documentMode = @"Amendment";

                                            AmendmentsEntity amendmentsEntity = new AmendmentsEntity();
                                            amendmentsEntity.ContractID = cEntity.RowKey;
                                            amendmentsEntity.ContractTitle = cEntity.ContractTitle;
                                            amendmentsEntity.AmendmentTitle = @"New Amendment";
                                            amendmentsEntity.AmendmentDescription = @"Uploaded in office365 library.";
                                            amendmentsEntity.AttachmentURLs = docUrl;
                                            amendmentsEntity.Created = System.DateTime.UtcNow;// Updated for getting  UTC time
                                            amendmentsEntity.CreatedBy = propertiesItem.UserDisplayName;
                                            amendmentsEntity.Modified = System.DateTime.UtcNow;// Updated for getting  UTC time
                                            amendmentsEntity.ModifiedBy = propertiesItem.UserDisplayName;
                                            TableStorageHandler tableStorageHandler = new TableStorageHandler();
                                            amendmentsEntity.PartitionKey = accEntity.PartitionKey;
                                            amendmentsEntity.RowKey = tableStorageHandler.GenerateRowKey();
                                            tableStorageHandler.InsertItem("Amendments", amendmentsEntity, true);
                                            UserActivityEntity actEntity = new UserActivityEntity();
                                            actEntity.ActionType = "Create";

                                            actEntity.Object = "Amendment";
                                            actEntity.ObjectID = amendmentsEntity.RowKey;
                                            actEntity.ParentObject = "Contract";
                                            actEntity.ParentObjectID = amendmentsEntity.ContractID;
                                            String amendmentName = @"'" + amendmentsEntity.AmendmentTitle + @"'";

                                            actEntity.UserID = propertiesItem.UserDisplayName;
                                            actEntity.ContractTitle = amendmentsEntity.ContractTitle;
                                            string amendment = "No Attachment";

                                            if (amendmentsEntity.AttachmentURLs != "")
                                            {
                                                amendment = amendmentsEntity.AttachmentURLs.Split('/').Last();

                                            }
                                            actEntity.Activity = "Add Amendment: " + amendmentName + "; Type: " + amendmentsEntity.AmendmentType + "; Attachment: " + amendment;
                                            UserActivityManager actMgr = new UserActivityManager();
                                            actMgr.CreateUserActivity(accEntity.PartitionKey, actEntity);
                                        }
                                        else
                                        {
                                            documentMode = @"Uploaded";
                                        }
                                    }
                                }
                                docEntity.CreationMode = documentMode;
                            }
                            docEntity.DocumentName = docName;
                            docEntity.DocumentUrl = docUrl;
                            docEntity.DocumentLibraryName = "Contract Documents";
                            docEntity.DocumentLocation = "Office 365 Document Library";
                            // The case-sensitive "Folder" test decides folder storage. fileType
                            // stays "" when the item could not be loaded, so such items are stored
                            // as files.
                            if (fileType.Contains("Folder"))
                            {
                                docEntity.FolderUrl = "/" + propertiesItem.AfterUrl + "/";
                                docEntity.IsFolder = "True";
                                docEntity.NoOfChildDocs = "0";
                            }
                            if (!string.IsNullOrEmpty(parentFolderId))
                            {
                                docEntity.ParentFolderID = parentFolderId;
                            }
                            docEntity.ModifiedBy = propertiesItem.UserDisplayName;
                            docEntity.Modified = System.DateTime.UtcNow;// Updated for getting  UTC time
                            if (!isDocExist)
                            {



                                docEntity.DocumentType = "";
                                docEntity.CreatedBy = propertiesItem.UserDisplayName;
                                docEntity.Created = DateTime.UtcNow;
                                // The activity and queue message read PartitionKey and RowKey from
                                // docEntity after this upload call, since nothing in this method
                                // sets them.
                                docMgr.UploadContractDocument(accEntity.PartitionKey, docEntity);


                                string docName1 = @"'" + docEntity.DocumentName + @"'";

                                UserActivityEntity actEntity = new UserActivityEntity();
                                actEntity.ActionType = "Create";
                                actEntity.Activity = docName1 + " created by " + propertiesItem.UserDisplayName;


                                actEntity.Object = "Document";
                                actEntity.ObjectID = docEntity.RowKey;
                                actEntity.ParentObject = "Contract";
                                actEntity.ParentObjectID = docEntity.ContractID;
                                actEntity.UserID = propertiesItem.UserDisplayName;
                                UserActivityManager actMgr = new UserActivityManager();
                                actMgr.CreateUserActivity(docEntity.PartitionKey, actEntity);
                                // The lowercased check queues metadata only for items whose
                                // content type name does not contain "folder" in any casing.
                                if (!fileType.ToLower().Contains("folder"))
                                {
                                    String metadataXml = "";
                                    metadataXml += "<Message>";
                                    metadataXml += "<TenantID>" + docEntity.PartitionKey + "</TenantID>";
                                    metadataXml += "<DocumentID>" + docEntity.RowKey + "</DocumentID>";
                                    metadataXml += "<Document>UpdateMetadataInO365</Document>";
                                    metadataXml += "</Message>";
                                    QueueStorageHandler objQueue = new QueueStorageHandler("documentautomation");
                                    objQueue.InsertMessage(metadataXml);
                                }


                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                }
                else if (properties.EventType == SPRemoteEventType.ItemUpdated)
                {
                    // ItemUpdated has no vti_level check and no publish-status sync. Work goes
                    // ahead only when exactly one list item carries this DocumentId.
                    SPRemoteItemEventProperties propertiesItem = properties.ItemEventProperties;
                    AccountManager.AccountManager accMgr = new AccountManager.AccountManager();
                    DocumentManager.DocumentManager docMgr = new DocumentManager.DocumentManager();
                    AccountsEntity accEntity = accMgr.GetAccountByHostURL(propertiesItem.WebUrl);
                    string afterUrl = propertiesItem.WebUrl + "/" + propertiesItem.AfterUrl;
                    string beforeUrl = propertiesItem.WebUrl + "/" + propertiesItem.BeforeUrl;
                    oAuthManager.oAuthManager ioAuthManager = new oAuthManager.oAuthManager("");
                    string intDocumentId = Convert.ToString(propertiesItem.AfterProperties[@"DocumentId"]);
                    ListItemCollection listItems = ioAuthManager.GetListItemsByDocumentId(accEntity.PartitionKey, propertiesItem.ListTitle, intDocumentId);

                    if (listItems.Count == 1)
                    {
                        // As in ItemUpdating, the old full URL is tried first. The DocumentId
                        // lookup is used only when that fails and a DocumentId is present.
                        DocumentEntity documentEntity = docMgr.GetDocumentsByDocumentUrlForEvntRec(accEntity.PartitionKey, beforeUrl);


                        if (documentEntity == null)
                        {
                            if (!string.IsNullOrEmpty(intDocumentId))
                            {
                                documentEntity = docMgr.GetDocumentDetails(accEntity.PartitionKey, intDocumentId);
                            }
                        }

                            if (documentEntity != null)
                            {
                                documentEntity.EditedOnline = "Yes";
                                try
                                {
                                    // A failure reading the file's version, size or name is
                                    // swallowed. Size is whole kilobytes, for example 1048576
                                    // bytes gives "1024KB".
                                    documentEntity.VersionNo = listItems[0].File.UIVersionLabel;
                                    object ofileSize = listItems[0]["File_x0020_Size"];
                                    int fileSize = 0;
                                    if (int.TryParse(ofileSize.ToString(), out fileSize))
                                    {
                                        documentEntity.FileSize = Convert.ToString(fileSize / 1024) + "KB";
                                    }

                                    var docformat = listItems[0].File.Name.Split('.').LastOrDefault();
                                    if (docformat != null)
                                    {
                                        documentEntity.DocumentFormat = docformat
                                            ;
                                    }

                                }
                                catch (Exception)
                                {
                                }

                                // When MetadataUpdated is not "Y", the record is always saved
                                // through UpdateDocumentInEvent with a fresh modified time and
                                // user. Name and URL are refreshed only when the URL changed, and
                                // an Update activity is written in either case.
                                if (documentEntity.MetadataUpdated != "Y")
                                {
                                    if (propertiesItem.AfterUrl != propertiesItem.BeforeUrl || propertiesItem.AfterUrl != documentEntity.DocumentUrl)
                                    {

                                        documentEntity.DocumentName = afterUrl.Split('/').Last();
                                        documentEntity.DocumentUrl = afterUrl;
                                        documentEntity.Modified = System.DateTime.UtcNow;// Updated for getting  UTC time
                                        documentEntity.ModifiedBy = propertiesItem.UserDisplayName;
                                        docMgr.UpdateDocumentInEvent(accEntity.PartitionKey, documentEntity.RowKey, documentEntity);
                                    }
                                    else
                                    {
                                        documentEntity.Modified = System.DateTime.UtcNow;// Updated for getting  UTC time
                                        documentEntity.ModifiedBy = propertiesItem.UserDisplayName;
                                        docMgr.UpdateDocumentInEvent(accEntity.PartitionKey, documentEntity.RowKey, documentEntity);
                                    }
                                    string docName = @"'" + documentEntity.DocumentName + @"'";

                                    UserActivityEntity actEntity = new UserActivityEntity();
                                    actEntity.ActionType = "Update";
                                    actEntity.Activity = "Update Document: " + docName;
                                    actEntity.Activity = docName + " updated by: " + propertiesItem.UserDisplayName;


                                    actEntity.Object = "Document";
                                    actEntity.ObjectID = documentEntity.RowKey;
                                    // ParentObject and ParentObjectID are set to "Contract" and
                                    // the contract ID only for linked documents. Unlinked
                                    // documents get empty strings.
                                    if (!string.IsNullOrEmpty(documentEntity.ContractID))
                                    {
                                        actEntity.ParentObject = "Contract";
                                        actEntity.ParentObjectID = documentEntity.ContractID;
                                    }
                                    else
                                    {
                                        actEntity.ParentObject = "";
                                        actEntity.ParentObjectID = "";
                                    }
                                    actEntity.UserID = propertiesItem.UserDisplayName;
                                    UserActivityManager actMgr = new UserActivityManager();
                                    actMgr.CreateUserActivity(accEntity.PartitionKey, actEntity);

                                }
                                else
                                {
                                    // Records with MetadataUpdated "Y" are saved with only the
                                    // in-memory version, size, format and EditedOnline changes.
                                    // Name, URL and modified fields stay as they were, and no
                                    // activity is written.
                                    docMgr.UpdateDocumentInEvent(accEntity.PartitionKey, documentEntity.RowKey, documentEntity);
                                }
                            }
                    }
                }
            }
            catch (Exception)
            {

                // Rethrowing keeps the original stack trace, so ItemUpdated failures reach the
                // caller. ItemAdded failures are already swallowed inside their branch.
                throw;
            }
        }
    }
}
