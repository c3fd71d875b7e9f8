/*
 * Reads and updates document records in the "ContractDocuments" Azure table, where each account's
 * records share one partition, and deletes a folder together with everything beneath it.
 * DeleteFolderandSubFolder loads a contract's documents once, then walks the folder tree in
 * parallel. DeleteSubFolderandDocument recurses into subfolders over that same in-memory list, and
 * DeleteDocinSubFolder removes each record in a group that shares a document URL. Deletions are
 * recorded as rows in the "UserActivity" table, and contracts that point at the deleted folder are
 * cleared last. The objTableStorage and objErrorLog fields are created on first use, and the
 * remaining methods list a folder's documents or scan Word packages for tracked revisions.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;
using System;
using System.Collections.Generic;
using System.IO;
using Cyvivik.eContracts365.TableEntities;
using System.Linq;
using System.Web;
using System.Xml.Serialization;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using Cyvivik.eContracts365.CacheManager;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using LinqKit;
using System.ServiceModel;
using System.Web.Services.Protocols;
namespace Cyvivik.eContracts365.DocumentManager
{
    public partial class DocumentManager
    {
        /// <summary>
        /// Returns the account's documents whose EditedOnline column is "Yes" and whose IsActive
        /// column is not "No". On any exception the error is logged and null is returned, so
        /// callers must handle null as well as an empty sequence.
        /// </summary>
        public IEnumerable<DocumentEntity> GetDocumentsEditedOnline(string accountId)
        {
            IEnumerable<DocumentEntity> docEntities = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();
                CloudTable objTable = objTableStorage.GetTableReference("ContractDocuments");
                // Creating the table when it is missing lets the query run against a store where
                // the table does not exist yet.
                objTable.CreateIfNotExists();
                string ConditionAccount = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountId);
                string ConditionDocumentName = TableQuery.GenerateFilterCondition("EditedOnline", QueryComparisons.Equal, "Yes");

                string OverallCondition2 = TableQuery.CombineFilters(ConditionAccount, TableOperators.And, ConditionDocumentName);
                // The filter uses NotEqual rather than Equal "Yes", so an IsActive value such as
                // "Yes" or any other text other than "No" passes.
                OverallCondition2 = TableQuery.CombineFilters(OverallCondition2, TableOperators.And, TableQuery.GenerateFilterCondition("IsActive", QueryComparisons.NotEqual, "No"));
                TableQuery<DocumentEntity> query2 = new TableQuery<DocumentEntity>().Where(OverallCondition2);


                docEntities = objTable.ExecuteQuery(query2);

            }
            catch (Exception ex)
            {

                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "DocumentManager : GetDocumentsEditedOnline", accountId, LogPriority.Critical.ToString(), ModuleType.DocumentManager.ToString(), LogType.System.ToString(), accountId);

            }
            return docEntities;
        }
        /// <summary>
        /// Merges the given record into the account's partition under documentID and returns true
        /// when the merge returns a result. It returns false when an exception is caught.
        /// </summary>
        public bool UpdateDocumentOnly(string accountID, string documentID, DocumentEntity documentRecord)
        {
            bool blnIsSuccess = false;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                // The keys always come from the parameters and overwrite whatever the record
                // already carried, so the same entity object can be aimed at any row.
                documentRecord.PartitionKey = accountID;
                documentRecord.RowKey = documentID;
                // A record with a null or empty DocumentStatus is stored as "New".
                if (string.IsNullOrEmpty(documentRecord.DocumentStatus))
                    documentRecord.DocumentStatus = "New";

                // ETag "*" makes the merge unconditional, so a concurrent change to the same row
                // is overwritten rather than rejected.
                documentRecord.ETag = "*";
                blnIsSuccess = objTableStorage.Merge("ContractDocuments", documentRecord, true) != null ? true : false;
                
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                // The whole record is serialised to XML and attached to the error log entry, so
                // the failed values can be seen later.
                StringWriter docStr = new StringWriter();
                XmlSerializer serializerr = new XmlSerializer(documentRecord.GetType());
                serializerr.Serialize(docStr, documentRecord);
                objErrorLog.LogError(ex, "DocumentManager : UpdateDocument", accountID, LogPriority.Medium.ToString(), ModuleType.DocumentManager.ToString(), LogType.System.ToString(), documentID,docStr.ToString());
            
            }
            return blnIsSuccess;
        }

        /// <summary>
        /// Finds the contract's records in the account partition and returns the first one with a
        /// null or empty ParentFolderID, which is a top-level record. IsFolder is not checked, so
        /// the result is whichever top-level row the query yields first. It returns null when there
        /// is no match or an exception is caught.
        /// </summary>
        public DocumentEntity GetParentFolderByContractID(string accountID, string contractID)
        {
            DocumentEntity DocEntity = null;
            try
            {
               
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();
                IEnumerable<DocumentEntity> docEntities = null;
                
                     CloudTable table = objTableStorage.GetTableReference("ContractDocuments");
                    table.CreateIfNotExists();
                    TableQuery<DocumentEntity> contractQuery = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID)));
                    docEntities = table.ExecuteQuery(contractQuery);
                    DocEntity = docEntities.FirstOrDefault(a => a.ParentFolderID == "" || a.ParentFolderID == null);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "DocumentManager : GetParentFolderByContractID", accountID, LogPriority.Critical.ToString(), ModuleType.DocumentManager.ToString(), LogType.System.ToString(), contractID);
            }
            return DocEntity;
        }

        /// <summary>
        /// Deletes a folder, all of its descendants and its own record, logs each step, optionally
        /// queues a "DeleteFolder" message, and clears contract URLs that point at the folder. It
        /// returns true unless an exception reaches the outer catch.
        /// </summary>
        public bool DeleteFolderandSubFolder(string accountid, string contractid, string folderid, string userName,bool checko365)
        {
            try
            {
                // The contract's full document list is read once and handed down through the
                // recursion, so subfolders are resolved in memory without further table queries.
                IEnumerable<DocumentEntity> docEntities = GetContractDocumentsWithFolder(accountid, contractid); 
                // ToArray evaluates the child filter once, before the parallel loop starts.
                IEnumerable<DocumentEntity> objdocEntities = docEntities.Where(doc => doc.ParentFolderID == folderid).ToArray();
                // folderid must be the RowKey of a record in this list, because parentrecord
                // supplies the name, URL and contract for the folder's own activity entry and
                // queue message.
                DocumentEntity parentrecord = docEntities.FirstOrDefault(doc => doc.RowKey == folderid);
                try
                {
                    // Up to 40 direct children are handled at once. Each child writes its own
                    // activity row, and a subfolder child is also logged as "Document Deleted".
                    Parallel.ForEach(objdocEntities, new ParallelOptions { MaxDegreeOfParallelism = 40 }, docEntity =>
                    {
                        string doctitle=docEntity.DocumentName;
                        if (docEntity.IsFolder == "True")
                        {
                            // Passing 0 tells the recursion not to delete or log this subfolder's
                            // own record, because the next line deletes it here once its contents
                            // are gone.
                            DeleteSubFolderandDocument(accountid, contractid, docEntities, docEntity.RowKey, userName, 0,checko365);
                            DeleteDocument(accountid, docEntity.RowKey);
                        }
                        else
                        {
                            // A document with an AmendmentID is removed together with every record
                            // returned for its DocumentUrl. Other documents are removed by their
                            // own RowKey only.
                            if (docEntity.AmendmentID != null && docEntity.AmendmentID != "")
                            {
                                IEnumerable<DocumentEntity> arDocumentList = null;
                                arDocumentList = GetAllDocumentsByDocumentUrl(accountid, docEntity.DocumentUrl);
                                if (arDocumentList != null)
                                {
                                    DeleteDocinSubFolder(accountid, arDocumentList, userName);
                                }
                            }
                            else
                            {
                                DeleteDocument(accountid, docEntity.RowKey);
                            }
                        }
                        UserActivityEntity objUserActivityEntity = new UserActivityEntity();
                        objUserActivityEntity.ActionType = "Delete";
                        objUserActivityEntity.Activity = "Document Deleted: " + doctitle+"; Version "+docEntity.VersionNo ;
                        objUserActivityEntity.Object = "Document";
                        objUserActivityEntity.ObjectID = docEntity.RowKey;
                        objUserActivityEntity.ParentObject = "Contract";
                        objUserActivityEntity.ParentObjectID = docEntity.ContractID;
                        objUserActivityEntity.UserID = userName;
                        objUserActivityEntity.ContractTitle = docEntity.ContractTitle;
                        objUserActivityEntity.PartitionKey = accountid;
                        objUserActivityEntity.RowKey =objTableStorage.GenerateRowKey();
                        
                        objTableStorage.InsertItem("UserActivity", objUserActivityEntity, true);
                    });
                }
                catch(Exception ex)
                {
                    if (objErrorLog == null)
                        objErrorLog = new eContracts365ErrorLog();
                    objErrorLog.LogError(ex, "DocumentManager : DeleteFolderandSubFolder", accountid, LogPriority.Critical.ToString(), ModuleType.DocumentManager.ToString(), LogType.System.ToString(), contractid);
                }
                // The folder's own record is deleted only after the loop over its children has
                // finished.
                DeleteDocument(accountid, folderid);
                if (checko365)
                {
                    string strmessage = "";
                    // Builds the queue message by plain string concatenation. The account ID is
                    // used as the tenant ID, the folder's DocumentUrl as the folder URL, and
                    // "DeleteFolder" as the action.
                    strmessage = strmessage + "<Message><TenantID>" + accountid + "</TenantID><Folderurl>" + parentrecord.DocumentUrl + "</Folderurl><UserName>" + userName + "</UserName><Document>DeleteFolder</Document></Message>";
                    QueueStorageHandler objQueueStorageHandler = new QueueStorageHandler("documentupload");
                    objQueueStorageHandler.InsertMessage(strmessage);
                }
                UserActivityEntity objUserActivityEntity1 = new UserActivityEntity();
                objUserActivityEntity1.ActionType = "Delete";
                objUserActivityEntity1.Activity = "Folder Deleted: "+ parentrecord.DocumentName;
                objUserActivityEntity1.Object = "Document";
                objUserActivityEntity1.ObjectID = parentrecord.RowKey;
                objUserActivityEntity1.ParentObject = "Contract";
                objUserActivityEntity1.ParentObjectID = parentrecord.ContractID;
                objUserActivityEntity1.UserID = userName;
                objUserActivityEntity1.ContractTitle = parentrecord.ContractTitle;
                objUserActivityEntity1.PartitionKey = accountid;
                objUserActivityEntity1.RowKey = objTableStorage.GenerateRowKey();
                objTableStorage.InsertItem("UserActivity", objUserActivityEntity1, true);
                Cyvivik.eContracts365.ContractManager.ContractManager objcm = new Cyvivik.eContracts365.ContractManager.ContractManager();
                // Each returned contract has its document or amendment URL cleared when that URL
                // equals the folder's FolderUrl, with or without the trailing slash. Example:
                // FolderUrl "a/b/" gives TrimEnd "a/b", so a stored "a/b/" or "a/b" becomes "" and
                // any other URL is kept.
                IEnumerable<ContractsEntity> arContracts = objcm.GetContractByContractDocumentsUrl(accountid, parentrecord.FolderUrl);
                if (arContracts != null)
                {
                    foreach (ContractsEntity contracts in arContracts)
                    {
                        contracts.ContractDocumentsUrl = contracts.ContractDocumentsUrl == parentrecord.FolderUrl || contracts.ContractDocumentsUrl == parentrecord.FolderUrl.TrimEnd('/') ? "" : contracts.ContractDocumentsUrl;
                        contracts.AmendmentDocumentsUrl = contracts.AmendmentDocumentsUrl == parentrecord.FolderUrl || contracts.AmendmentDocumentsUrl == parentrecord.FolderUrl.TrimEnd('/') ? "" : contracts.AmendmentDocumentsUrl;
                        // Every contract returned is stamped with this activity and saved, even
                        // when neither of its URLs matched.
                        contracts.LastActivity = "Delete Document Folder.";
                        contracts.LastActivityBy = userName;
                        contracts.LastActivityOn = System.DateTime.Now;
                        objcm.UpdateContract(accountid, contracts.RowKey, contracts,true);
                    }
                }
                return true;
            }
            catch(Exception ex)
            {

                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "DocumentManager : DeleteFolderandSubFolder", accountid, LogPriority.Critical.ToString(), ModuleType.DocumentManager.ToString(), LogType.System.ToString(), contractid);
                return false;

            }
            
           
        }
        
        /// <summary>
        /// Deletes everything under parentfolderid using the preloaded list. When stringvaluetopass
        /// is 1, it also deletes and logs the folder itself after its children. It returns false if
        /// the parallel loop or anything else throws, and the results of the nested recursive calls
        /// are not checked.
        /// </summary>
        private bool DeleteSubFolderandDocument(string accountid, string contractid,IEnumerable<DocumentEntity> docEntities ,string parentfolderid, string username, int stringvaluetopass,bool? checko365)
        {
            try
            {
                // ToArray evaluates the child filter once, so the parallel workers share a fixed
                // snapshot of children.
                IEnumerable<DocumentEntity> objdocEntitiebyparent = docEntities.Where(doc => doc.ParentFolderID == parentfolderid).ToArray();
                if (objdocEntitiebyparent != null)
                {
                    try
                    {
                        Parallel.ForEach(objdocEntitiebyparent, new ParallelOptions { MaxDegreeOfParallelism = 40 }, docEntitiebyparent =>
                        {
                            if (docEntitiebyparent.IsFolder == "True")
                            {
                                // Deeper levels always pass 1, so each nested subfolder deletes
                                // and logs its own record at the end of its call. Only the
                                // top-level child is left to DeleteFolderandSubFolder.
                                DeleteSubFolderandDocument(accountid, contractid, docEntities, docEntitiebyparent.RowKey, username, 1,checko365);
                            }
                            else
                            {
                                if (docEntitiebyparent.AmendmentID != null && docEntitiebyparent.AmendmentID != "")
                                {
                                    // Unlike the top level, records that share the document's URL
                                    // are taken from the in-memory list, so only this contract's
                                    // records are matched.
                                    IEnumerable<DocumentEntity> arDocumentList = docEntities.Where(docc => docc.DocumentUrl == docEntitiebyparent.DocumentUrl).ToArray();
                                    if (arDocumentList != null)
                                    {
                                        DeleteDocinSubFolder(accountid, arDocumentList, username);
                                    }
                                }
                                else
                                {
                                    DeleteDocument(accountid, docEntitiebyparent.RowKey);
                                }
                                // The activity row is written only for documents. Subfolders are
                                // logged as "Folder Deleted" inside their own recursive call.
                                UserActivityEntity objUserActivityEntity = new UserActivityEntity();
                                objUserActivityEntity.ActionType = "Delete";
                                objUserActivityEntity.Activity = "Document Deleted: "+docEntitiebyparent.DocumentName+"; Version "+docEntitiebyparent.VersionNo;
                                objUserActivityEntity.Object = "Document";
                                objUserActivityEntity.ObjectID = docEntitiebyparent.RowKey;
                                objUserActivityEntity.ParentObject = "Contract";
                                objUserActivityEntity.ParentObjectID = docEntitiebyparent.ContractID;
                                objUserActivityEntity.UserID = username;
                                objUserActivityEntity.ContractTitle = docEntitiebyparent.ContractTitle;
                                objUserActivityEntity.PartitionKey = accountid;
                                objUserActivityEntity.RowKey =objTableStorage.GenerateRowKey();
                                objTableStorage.InsertItem("UserActivity", objUserActivityEntity, true);
                            }
                        }
                        );
                    }
                    catch(Exception ex)
                    {
                        if (objErrorLog == null)
                            objErrorLog = new eContracts365ErrorLog();
                        objErrorLog.LogError(ex, "DocumentManager : DeleteSubFolderandDocument", accountid, LogPriority.Critical.ToString(), ModuleType.DocumentManager.ToString(), LogType.System.ToString(), parentfolderid);
                        return false;
                    }
                 
                }
                // The order is children first, then the folder. With 0 the caller deletes the
                // folder record, and with 1 this call does, provided the folder's record is in the
                // list.
                DocumentEntity parentrecord = docEntities.FirstOrDefault(doc => doc.RowKey == parentfolderid);
                if (parentrecord != null && stringvaluetopass == 1)
                {
                    DeleteDocument(accountid, parentrecord.RowKey);
                    UserActivityEntity objUserActivityEntity1 = new UserActivityEntity();
                    objUserActivityEntity1.ActionType = "Delete";
                    objUserActivityEntity1.Activity = "Folder Deleted: " + parentrecord.DocumentName;
                    objUserActivityEntity1.Object = "Document";
                    objUserActivityEntity1.ObjectID = parentrecord.RowKey;
                    objUserActivityEntity1.ParentObject = "Contract";
                    objUserActivityEntity1.ParentObjectID = parentrecord.ContractID;
                    objUserActivityEntity1.UserID = username;
                    objUserActivityEntity1.ContractTitle = parentrecord.ContractTitle;
                    objUserActivityEntity1.PartitionKey = accountid;
                    objUserActivityEntity1.RowKey = objTableStorage.GenerateRowKey();
                    objTableStorage.InsertItem("UserActivity", objUserActivityEntity1, true);
                }
                return true;
            }
            catch(Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "DocumentManager : DeleteSubFolderandDocument", accountid, LogPriority.Critical.ToString(), ModuleType.DocumentManager.ToString(), LogType.System.ToString(), parentfolderid);
                return false;
            }

           
        }

        /// <summary>
        /// Deletes each record in parallel, up to 40 at a time, by its RowKey with surrounding
        /// whitespace trimmed. A null list deletes nothing and still returns true.
        /// </summary>
        private bool DeleteDocinSubFolder(string accountid,IEnumerable<DocumentEntity> docEntities, string username)
        {
            try
            {
                if (docEntities != null)
                {
                    try
                    {
                        Parallel.ForEach(docEntities, new ParallelOptions { MaxDegreeOfParallelism = 40 }, docEntity =>
                        {
                            DeleteDocument(accountid, docEntity.RowKey.Trim());
                        });
                    }
                    catch (Exception)
                    {
                       
                    }
                }
                return true;

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "DocumentManager : DeleteDocinSubFolder", accountid, LogPriority.Critical.ToString(), ModuleType.DocumentManager.ToString(), LogType.System.ToString(), "");
                return false;
            }
        }

        /// <summary>
        /// Returns a folder's visible documents for one contract, newest Timestamp first. When
        /// UserID is given, the list is narrowed to what that user is permitted to see. It returns
        /// null when an exception is caught.
        /// </summary>
        public IEnumerable<DocumentEntity> GetDocumentsInFolder(string accountID,string UserID, string parentFolderID,string ContractID)
        {
            IEnumerable<DocumentEntity> docEntities = null;
            
                try
                {
                    if (objTableStorage == null)
                        objTableStorage = new TableStorageHandler();

                     CloudTable objTable = objTableStorage.GetTableReference("ContractDocuments");
                    objTable.CreateIfNotExists();

                    // Only the partition and ParentFolderID are filtered by the table service. The
                    // other conditions are applied in memory after the rows are read.
                    TableQuery<DocumentEntity> query = new TableQuery<DocumentEntity>()
                 .Where(TableQuery.CombineFilters((TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID)), TableOperators.And, TableQuery.GenerateFilterCondition("ParentFolderID", QueryComparisons.Equal, parentFolderID)));
                // Rows whose InRecycleBin is "Yes", whose NotoDisplay is "True", or whose
                // ContractID differs are dropped. ContractID uses plain string equality, so a null
                // ContractID matches only records with a null ContractID.
                docEntities = objTable.ExecuteQuery(query).Where(d => d.InRecycleBin != "Yes" && d.NotoDisplay != "True"&&d.ContractID==ContractID).ToList().OrderByDescending(a => a.Timestamp);
                if(!string.IsNullOrEmpty(UserID))
                {
                    // The permission filter receives the already sorted list together with the
                    // contract ID. Its result replaces docEntities, and no sort is applied to it
                    // afterwards.
                    List<DocumentEntity> docrecords = EnumGetDocumentsByPermissionbyContract(accountID, UserID, docEntities, ContractID).ToList();
                    docEntities = docrecords;
                }
                }
                catch (Exception ex)
                {
                    if (objErrorLog == null)
                        objErrorLog = new eContracts365ErrorLog();
                    objErrorLog.LogError(ex, "DocumentManager : GetDocumentsInFolder", accountID, LogPriority.Critical.ToString(), ModuleType.DocumentManager.ToString(), LogType.System.ToString(),parentFolderID);
                }
           
            return docEntities;
        }

        /// <summary>
        /// Returns true as soon as any element under the part's root has a type contained in
        /// trackedRevisionsElements. The match is on the exact runtime type, so a type derived from
        /// a listed type does not count.
        /// </summary>
        public static bool PartHasTrackedRevisions(OpenXmlPart part)
        {
            return part.RootElement.Descendants().Any(e => trackedRevisionsElements.Contains(e.GetType()));
        }

        /// <summary>
        /// Checks the main body, then every header, every footer, the endnotes and the footnotes,
        /// skipping whichever of the last two is absent, and returns true at the first part that
        /// has a tracked revision. Only these parts are scanned.
        /// </summary>
        public bool HasTrackedRevisions(WordprocessingDocument doc)
        {
            if (PartHasTrackedRevisions(doc.MainDocumentPart))
                return true;

            foreach (HeaderPart part in doc.MainDocumentPart.HeaderParts)
            {
                if (PartHasTrackedRevisions(part))
                    return true;
            }

            foreach (FooterPart part in doc.MainDocumentPart.FooterParts)
            {
                if (PartHasTrackedRevisions(part))
                    return true;
            }

            // The endnotes and footnotes parts are optional in a Word package, so each one is
            // checked for null before it is scanned.
            if (doc.MainDocumentPart.EndnotesPart != null)
            {
                if (PartHasTrackedRevisions(doc.MainDocumentPart.EndnotesPart))
                    return true;
            }

            if (doc.MainDocumentPart.FootnotesPart != null)
            {
                if (PartHasTrackedRevisions(doc.MainDocumentPart.FootnotesPart))
                    return true;
            }

            return false;
        }

    }

}
