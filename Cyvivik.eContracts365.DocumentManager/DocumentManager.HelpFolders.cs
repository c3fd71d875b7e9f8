/*
 * Reads, filters and deletes help documents and folders stored as rows of the "HelpDocuments"
 * table, where the read here queries by PartitionKey equal to the account ID.
 * GetHelpDocumentsByFolderUrl queries that table directly, while the filter and delete methods
 * start from the full list returned by GetHelpDocuments and work on it in memory. Filtering runs
 * in a fixed order: recycle bin, customQuery, keyword plus external search hits, then sorting.
 * Deleting a folder walks its children depth first, deletes rows, writes a UserActivity row for
 * deletions, can remove the folder through oAuthManager, and clears contract URLs that point at
 * it. The public methods share the objTableStorage and objErrorLog fields and log exceptions
 * instead of throwing them.
 */
#region Namespaces
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Web.Configuration;
using System.Xml.XPath;
using System.Web;
using System.Net.Mail;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.Blob;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.oAuthManager;
using System.Security.Cryptography;
using System.Reflection;
using System.Collections;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml;
using LinqKit;
using System.Linq.Dynamic.Core;
using Cyvivik.eContracts365.ContractManager;
#endregion
using System.Web.Hosting;


namespace Cyvivik.eContracts365.DocumentManager
{
    public partial class DocumentManager
    {
        /// <summary>
        /// To return the document entity from table storage. 
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="folderUrl"></param>
        /// <returns></returns>
        public DocumentEntity GetHelpDocumentsByFolderUrl(string accountID, string folderUrl)
        {
            // Stays null when no row matches or when any step throws, so a caller gets null in
            // both cases and cannot tell them apart.
            DocumentEntity objDocument = null;
            IEnumerable<DocumentEntity> lstDocuments = null;
            try
            {
                // objTableStorage is an instance field shared with the delete methods; it is
                // created here on first use and reused by later calls.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                if (objTableStorage != null)
                {
                    CloudTable table = objTableStorage.GetTableReference("HelpDocuments");
                    // Create the table if it doesn't exist.
                    table.CreateIfNotExists();
                    // Construct the query for the help documents of the account within the given folder.
                    TableQuery<DocumentEntity> query = new TableQuery<DocumentEntity>().Where(
                        TableQuery.CombineFilters(
                        TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                        TableOperators.And,
                        TableQuery.GenerateFilterCondition("FolderUrl", QueryComparisons.Equal, folderUrl)));

                    // Both conditions are sent to table storage as one filter, so only rows for
                    // this account and exact folder URL come back; the rows are read when
                    // FirstOrDefault enumerates them.
                    lstDocuments = table.ExecuteQuery(query);
                }
                // A row is skipped only when NotoDisplay is exactly the string "True"; any other
                // value, including null, counts as visible. Only the first visible row is
                // returned, even if several share the folder URL.
                objDocument = lstDocuments.FirstOrDefault(d => d.NotoDisplay != "True" && d.FolderUrl == folderUrl);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The exception is logged at low priority with the folder URL as context and then
                // swallowed, leaving objDocument null.
                objErrorLog.LogError(ex, "DocumentManager : GetHelpDocumentsByFolderUrl", accountID, LogPriority.Low.ToString(), ModuleType.Document.ToString(), LogType.Application.ToString(), folderUrl);
            }

            return objDocument;
        }

        /// <summary>
        /// To get filtered list of documents from help account
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="UserId"></param>
        /// <param name="searchKeyword"></param>
        /// <param name="customQuery"></param>
        /// <param name="sortBy"></param>
        /// <param name="orderBy"></param>
        /// <returns></returns>
        public IEnumerable<DocumentEntity> GetFilteredHelpDocumentsUser(string accountID, string UserId, string searchKeyword, string customQuery, string sortBy, string orderBy)
        {
            // Holds the running result; each stage below replaces it with a narrower or reordered
            // sequence, and whatever it holds when an exception is caught is what the method
            // returns.
            IEnumerable<DocumentEntity> objEntityList = null;
            IEnumerable<DocumentEntity> getArrayListEntity = null;
            try
            {
                getArrayListEntity = GetHelpDocuments(accountID);
                string finalFilterString = "";
                string partialFilterString = string.Empty;
                // filterValues supplies the Dynamic LINQ parameters, so placeholder @n always
                // refers to filterValues[n]; each placeholder number is taken from the count just
                // before its value is added.
                List<object> filterValues = new List<object>();
                // Parse custom query and create a custom filter string
                objEntityList = getArrayListEntity.Where(d => d.InRecycleBin != "Yes").ToList().OrderByDescending(a => a.Timestamp);
                if (!string.IsNullOrEmpty(customQuery))
                {
                    // customQuery holds items separated by ';', each of the form
                    // Field:value1,value2, for example "DocumentName:A,B;IsFolder:False".
                    foreach (string item in customQuery.Split(';'))
                    {
                        // The field is the text before the first colon, and values come from the
                        // text after the last colon; an item with no colon uses its whole text as
                        // both. Field names that resolve to no DocumentEntity property give null,
                        // and the whole item is skipped.
                        string dynamicFilter = GetDocumentFilterField(item.Split(':').First());
                        if (dynamicFilter == null)
                        {
                            continue;
                        }
                        // Empty values are skipped, so "DocumentName:A,,B" yields "DocumentName =
                        // @0 OR DocumentName = @1" with values A and B.
                        foreach (string subItem in item.Split(':').Last().Split(','))
                        {
                            if (!string.IsNullOrEmpty(subItem))
                            {
                                if (string.IsNullOrEmpty(partialFilterString))
                                    partialFilterString += dynamicFilter + " = @" + filterValues.Count;
                                else
                                    partialFilterString += " OR " + dynamicFilter + " = @" + filterValues.Count;
                                filterValues.Add(subItem);
                            }
                        }

                        // Each item's group is joined with OR, except when customQuery contains
                        // "IsFolder:False" and this later item's field is IsFolder or IsFinalized,
                        // which joins with AND. Example: "DocumentName:A;IsFolder:False" gives
                        // "(DocumentName = @0) AND (IsFolder = @1)", while
                        // "IsFolder:False;DocumentName:A" gives "(IsFolder = @0) OR (DocumentName
                        // = @1)".
                        if (!string.IsNullOrEmpty(partialFilterString))
                        {
                            if (string.IsNullOrEmpty(finalFilterString))
                                finalFilterString = "(" + partialFilterString + ")";
                            else
                            {
                                if (!string.IsNullOrEmpty(customQuery))
                                {
                                    if (customQuery.Contains("IsFolder:False;IsFinalized:Yes") || customQuery.Contains("IsFolder:False;IsFinalized:No") || customQuery.Contains("IsFolder:False"))
                                    {
                                        if (dynamicFilter == "IsFolder" || dynamicFilter == "IsFinalized")
                                            finalFilterString += " AND (" + partialFilterString + ")";
                                        else
                                            finalFilterString += " OR (" + partialFilterString + ")";
                                    }
                                    else
                                    {
                                        finalFilterString += " OR (" + partialFilterString + ")";
                                    }
                                }
                                else
                                {
                                    finalFilterString += " OR (" + partialFilterString + ")";
                                }
                            }
                        }
                        // Cleared so that the next item starts a new group rather than extending
                        // this one.
                        partialFilterString = string.Empty;
                    }
                }

                // Query filtered data by custom filter string
                if (!string.IsNullOrEmpty(finalFilterString))
                {
                    // The expression compares properties with the string values in filterValues;
                    // without a keyword or sortBy, this query is still deferred when it is
                    // returned.
                    objEntityList = objEntityList.AsQueryable<DocumentEntity>().Where(finalFilterString, filterValues.ToArray());
                }
                // If search keyword is not empty, narrow down the previous query result set and add the search results
                if (!string.IsNullOrEmpty(searchKeyword))
                {
                    // The match ignores case and covers only name and description. A null
                    // DocumentName or Description is treated as empty text.
                    List<DocumentEntity> lstFilteredEntity = objEntityList.ToList();
                    objEntityList = lstFilteredEntity.Where(u => (u.DocumentName ?? "").ToLower().Contains(searchKeyword.ToLower()) || (u.Description ?? "").ToLower().Contains(searchKeyword.ToLower()));
                    //Search Help Documents by Keyword
                    oAuthManager.oAuthManager objOAuthManager = new oAuthManager.oAuthManager("");
                    // lstFilteredEntity, the list before the keyword match, is kept so that hits
                    // from the external search can be mapped back to stored rows. Hits whose
                    // DocumentUrl is not in that list are dropped, and the stored entity, not the
                    // search result, is what gets returned.
                    List<DocumentEntity> lstM365SearchResult = objOAuthManager.SearchHelpDocument(accountID, searchKeyword, "");

                    List<DocumentEntity> objResultList = objEntityList.ToList();
                    List<DocumentEntity> objFinalEntity;
                    if (lstM365SearchResult != null)
                    {
                        // With local keyword matches, hits whose DocumentUrl is already in those
                        // matches are excluded and the rest are collapsed to one per URL before
                        // lookup.
                        if (objResultList.Count() > 0)
                        {
                            // To remove duplicate
                            HashSet<string> excludedIDs = new HashSet<string>(objResultList.Select(p => p.DocumentUrl));

                            IEnumerable<DocumentEntity> lstUniqueResult = lstM365SearchResult.Where(p => !excludedIDs.Contains(p.DocumentUrl)).GroupBy(p => p.DocumentUrl)
                                                                                  .Select(grp => grp.First());
                            List<DocumentEntity> lstOtherResult = new List<DocumentEntity>();
                            DocumentEntity obj = null;
                            foreach (var doc in lstUniqueResult)
                            {
                                // Hits are looked up in the list already filtered by recycle bin
                                // and customQuery, before the keyword match.
                                obj = lstFilteredEntity.FirstOrDefault(x => x.DocumentUrl == doc.DocumentUrl);
                                if (obj != null)
                                {
                                    lstOtherResult.Add(obj);
                                }
                            }
                            objFinalEntity = objResultList;
                            if (objResultList.Count() > 0)
                            {
                                // External hits are appended after the local keyword matches, so
                                // matches on name or description come first before the timestamp
                                // reordering below.
                                objFinalEntity = objResultList.Concat(lstOtherResult).ToList();
                            }
                            else
                            {
                                objFinalEntity = lstOtherResult;
                            }

                        }
                        else
                        {
                            // No local match exists in this branch, so every external hit is
                            // looked up and the result is made only of stored rows found for those
                            // hits; repeated URLs are removed further down.
                            List<DocumentEntity> lstOtherResult = new List<DocumentEntity>();
                            DocumentEntity obj = null;
                            foreach (var doc in lstM365SearchResult)
                            {

                                obj = lstFilteredEntity.FirstOrDefault(x => x.DocumentUrl == doc.DocumentUrl);
                                if (obj != null)
                                {
                                    lstOtherResult.Add(obj);
                                }
                            }
                            objFinalEntity = objResultList;
                            if (objResultList.Count() > 0)
                            {
                                objFinalEntity = objResultList.Concat(lstOtherResult).ToList();
                            }
                            else
                            {
                                objFinalEntity = lstOtherResult;
                            }
                        }
                    }
                    else
                    { objFinalEntity = objResultList; }

                    //Remove duplicates from final list
                    objEntityList = objFinalEntity.ToList().OrderByDescending(a => a.Timestamp);
                    // After ordering newest first, grouping by DocumentUrl keeps the first row of
                    // each group, so each URL appears once as its newest row and the groups stay
                    // in that order.
                    objEntityList = objEntityList.Select(obj => obj).GroupBy(n => new { n.DocumentUrl }).Select(g => g.FirstOrDefault()).ToList();
                }

                // Sorting of data
                if (!string.IsNullOrEmpty(sortBy))
                {
                    if (string.IsNullOrEmpty(orderBy))
                    {
                        // A missing direction defaults to ascending, and the direction is
                        // uppercased, so sortBy "DocumentName" with orderBy "desc" becomes
                        // "DocumentName DESC".
                        orderBy = "ASC";
                    }
                    objEntityList = OrderByHelper.OrderBy<DocumentEntity>(objEntityList.ToList(), sortBy + " " + orderBy.ToUpper()).ToArray();
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The exception is logged with the filter inputs and swallowed; the method then
                // returns whatever stage objEntityList had reached, which is null when
                // GetHelpDocuments itself failed.
                objErrorLog.LogError(ex, "DocumentManager : GetFilteredHelpDocumentsUser", accountID, LogPriority.Low.ToString(), ModuleType.Document.ToString(), LogType.Application.ToString(), searchKeyword, customQuery, sortBy, orderBy);
            }

            return objEntityList;
        }

        /// <summary>
        /// Resolves a filter field name to a public property name of DocumentEntity, or null if there is none.
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        private static string GetDocumentFilterField(string fieldName)
        {
            // Blank or whitespace names resolve to null, so such a customQuery item is skipped by
            // the caller.
            if (string.IsNullOrWhiteSpace(fieldName))
            {
                return null;
            }
            // The lookup ignores case but returns the property's declared name, so "isfolder"
            // becomes "IsFolder". Only public instance properties qualify, and this limits the
            // field names that can enter the Dynamic LINQ expression.
            PropertyInfo property = typeof(DocumentEntity).GetProperty(fieldName.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            return property != null ? property.Name : null;
        }

        /// <summary>
        /// To delete the folder and subfolders in help folder
        /// </summary>
        /// <param name="accountid"></param>
        /// <param name="folderid"></param>
        /// <param name="userName"></param>
        /// <returns></returns>
        public bool DeleteHelpFolderandSubFolder(string accountid, string folderid, string userName, bool checko365)
        {
            try
            {
                oAuthManager.oAuthManager objM365oAuth = new oAuthManager.oAuthManager("");

                // The whole account's help list is loaded once, and this snapshot drives the rest
                // of the deletion. Because it is not reloaded, the folder's own entity stays
                // readable after its row is deleted below.
                IEnumerable<DocumentEntity> lstAllDocuments = GetHelpDocuments(accountid);
                // Only direct children are selected here; deeper levels are reached through
                // DeleteHelpSubFolderandDocument.
                IEnumerable<DocumentEntity> folderWithinFolder = lstAllDocuments.Where(doc => doc.ParentFolderID == folderid).ToArray();
                DocumentEntity objFolderTableEntity = lstAllDocuments.FirstOrDefault(doc => doc.RowKey == folderid);
                try
                {
                    foreach (DocumentEntity item in folderWithinFolder)
                    {
                        string docName = item.DocumentName;
                        // A row not marked IsFolder "True" is a document; a folder, whatever its
                        // name, has its children deleted first.
                        if (item.IsFolder != "True")
                        {
                            //Delete from document table
                            DeleteHelpDocument(accountid, ((TableEntity)item).RowKey);

                        }
                        else
                        {
                            // Delete folder and subfolder
                            DeleteHelpSubFolderandDocument(accountid, lstAllDocuments, ((TableEntity)item).RowKey, userName, 0, checko365);

                            //Delete from document table
                            DeleteHelpDocument(accountid, ((TableEntity)item).RowKey);


                        }

                        // Add for Activity
                        UserActivityEntity objActivity = new UserActivityEntity();
                        objActivity.ActionType = "Delete";
                        // Every direct child, whether document or folder, gets a "Document
                        // Deleted" activity row with its version; the child folder's contents are
                        // logged by the recursive method.
                        objActivity.Activity = "Document Deleted: " + docName + "; Version " + item.VersionNo;
                        objActivity.Object = "Document";
                        objActivity.ObjectID = ((TableEntity)item).RowKey;
                        objActivity.ParentObject = "";
                        objActivity.ParentObjectID = item.ContractID;
                        objActivity.UserID = userName;
                        objActivity.ContractTitle = item.ContractTitle;
                        objActivity.PartitionKey = accountid;
                        objActivity.RowKey = objTableStorage.GenerateRowKey();
                        objTableStorage.InsertItem("UserActivity", objActivity, true);
                    }

                }
                catch (Exception ex)
                {
                    if (objErrorLog == null)
                    {
                        objErrorLog = new eContracts365ErrorLog();
                    }
                    objErrorLog.LogError(ex, "DocumentManager : DeleteHelpFolderandSubFolder", accountid, LogPriority.Low.ToString(), ModuleType.Document.ToString(), LogType.Application.ToString());
                    // A failure while processing children returns false after logging, and rows
                    // already deleted stay deleted, so the folder row itself remains.
                    return false;
                }


                // Delete Folder Entry
                DeleteHelpDocument(accountid, folderid);

                //check if false then dont call delete of 0365
                if (checko365 == true)
                {
                    // When checko365 is true, the folder is also removed through oAuthManager,
                    // using the DocumentUrl kept in the snapshot.
                    objM365oAuth.DeleteHelpFolderFromO365(accountid, objFolderTableEntity.DocumentUrl);
                }

                // Add for Activity
                UserActivityEntity objActivityFolder = new UserActivityEntity();
                objActivityFolder.ActionType = "Delete";
                objActivityFolder.Activity = "Folder Deleted: " + objFolderTableEntity.DocumentName;
                objActivityFolder.Object = "Document";
                objActivityFolder.ObjectID = ((TableEntity)objFolderTableEntity).RowKey;
                objActivityFolder.ParentObject = "";
                objActivityFolder.ParentObjectID = objFolderTableEntity.ContractID;
                objActivityFolder.UserID = userName;
                objActivityFolder.ContractTitle = objFolderTableEntity.ContractTitle;
                objActivityFolder.PartitionKey = accountid;
                objActivityFolder.RowKey = objTableStorage.GenerateRowKey();
                objTableStorage.InsertItem("UserActivity", objActivityFolder, true);

                ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
                // Contracts are looked up by the deleted folder's FolderUrl so that their links to
                // it can be cleared.
                IEnumerable<ContractsEntity> objContracts = objContractManager.GetContractByContractDocumentsUrl(accountid, objFolderTableEntity.FolderUrl);
                if (objContracts != null)
                {
                    foreach (ContractsEntity item in objContracts)
                    {
                        // A URL is cleared when it equals FolderUrl with or without its trailing
                        // slash; for FolderUrl "/Help/Guides/", both "/Help/Guides/" and
                        // "/Help/Guides" become empty, and other URLs are kept.
                        item.ContractDocumentsUrl = item.ContractDocumentsUrl == objFolderTableEntity.FolderUrl || item.ContractDocumentsUrl == objFolderTableEntity.FolderUrl.TrimEnd('/') ? "" : item.ContractDocumentsUrl;
                        item.AmendmentDocumentsUrl = item.AmendmentDocumentsUrl == objFolderTableEntity.FolderUrl || item.AmendmentDocumentsUrl == objFolderTableEntity.FolderUrl.TrimEnd('/') ? "" : item.AmendmentDocumentsUrl;
                        item.LastActivity = "Delete Document Folder.";
                        item.LastActivityBy = userName;
                        item.LastActivityOn = DateTime.Now;
                        // Each matching contract is saved with its cleared URLs and the
                        // last-activity fields set to this user, with the local time.
                        objContractManager.UpdateContract(accountid, item.RowKey, item, true);

                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : DeleteHelpFolderandSubFolder", accountid, LogPriority.Low.ToString(), ModuleType.Document.ToString(), LogType.Application.ToString());
                // Any exception outside the child loop, including one from activity logging or
                // contract updates, is logged and reported as false after earlier deletions have
                // taken effect.
                return false;
            }
        }


        /// <summary>
        /// To delete help subfolder and document
        /// </summary>
        /// <param name="accountid"></param>
        /// <param name="docEntities"></param>
        /// <param name="parentfolderid"></param>
        /// <returns></returns>
        private bool DeleteHelpSubFolderandDocument(string accountid, IEnumerable<DocumentEntity> docEntities, string parentfolderid, string username, int stringvaluetopass, bool? checko365)
        {
            try
            {
                // docEntities is the caller's snapshot, so children are found by ParentFolderID
                // without any new table read; each level of recursion selects only the rows under
                // parentfolderid.
                IEnumerable<DocumentEntity> lstSubFolderandDocument = docEntities.Where(doc => doc.ParentFolderID == parentfolderid).ToArray();

                if (lstSubFolderandDocument != null)
                {
                    try
                    {
                        foreach (DocumentEntity item in lstSubFolderandDocument)
                        {
                            // As in the caller, only IsFolder "True" marks a folder; every other
                            // row is deleted as a document and logged with ParentObject
                            // "Contract".
                            if (item.IsFolder != "True")
                            {
                                //Delete from document table
                                DeleteHelpDocument(accountid, ((TableEntity)item).RowKey);

                                // Add for Activity
                                UserActivityEntity objActivity1 = new UserActivityEntity();
                                objActivity1.ActionType = "Delete";
                                objActivity1.Activity = "Document Deleted: " + item.DocumentName + "; Version " + item.VersionNo;
                                objActivity1.Object = "Document";
                                objActivity1.ObjectID = ((TableEntity)item).RowKey;
                                objActivity1.ParentObject = "Contract";
                                objActivity1.ParentObjectID = item.ContractID;
                                objActivity1.UserID = username;
                                objActivity1.ContractTitle = item.ContractTitle;
                                objActivity1.PartitionKey = accountid;
                                objActivity1.RowKey = objTableStorage.GenerateRowKey();
                                objTableStorage.InsertItem("UserActivity", objActivity1, true);
                            }
                            else
                            {
                                // Nested folders are always passed 1, so each one deletes its own
                                // row and logs "Folder Deleted" after its contents are gone.
                                DeleteHelpSubFolderandDocument(accountid, docEntities, ((TableEntity)item).RowKey, username, 1, checko365);
                            }


                        }
                    }
                    catch (Exception ex)
                    {
                        if (objErrorLog == null)
                        {
                            objErrorLog = new eContracts365ErrorLog();
                        }
                        objErrorLog.LogError(ex, "DocumentManager : DeleteHelpSubFolderandDocument", accountid, LogPriority.Low.ToString(), ModuleType.Document.ToString(), LogType.Application.ToString(), parentfolderid);
                        // A failure inside the loop stops the remaining siblings, is logged with
                        // the folder ID, and is returned as false; it does not reach the caller as
                        // an exception.
                        return false;
                    }
                }

                DocumentEntity objParentFolder = docEntities.FirstOrDefault(doc => ((TableEntity)doc).RowKey == parentfolderid);
                // With stringvaluetopass 1, the folder row is deleted here after its contents;
                // with 0, the caller deletes it. A parentfolderid not found in the snapshot skips
                // this step.
                if (objParentFolder != null && stringvaluetopass == 1)
                {
                    // Delete Parent Folder Entry
                    DeleteHelpDocument(accountid, ((TableEntity)objParentFolder).RowKey);

                    // Add for Activity
                    UserActivityEntity objActivity2 = new UserActivityEntity();
                    objActivity2.ActionType = "Delete";
                    objActivity2.Activity = "Folder Deleted: " + objParentFolder.DocumentName;
                    objActivity2.Object = "Document";
                    objActivity2.ObjectID = ((TableEntity)objParentFolder).RowKey;
                    objActivity2.ParentObject = "Contract";
                    objActivity2.ParentObjectID = objParentFolder.ContractID;
                    objActivity2.UserID = username;
                    objActivity2.ContractTitle = objParentFolder.ContractTitle;
                    objActivity2.PartitionKey = accountid;
                    objActivity2.RowKey = objTableStorage.GenerateRowKey();
                    objTableStorage.InsertItem("UserActivity", objActivity2, true);
                }
                // True means that the walk of this folder's subtree finished without an exception.
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : DeleteHelpSubFolderandDocument", accountid, LogPriority.Low.ToString(), ModuleType.Document.ToString(), LogType.Application.ToString(), parentfolderid);
                return false;
            }

        }
    }

}
