/*
 * Reads and writes document rows in the "ContractDocuments" Azure table, where the account ID is
 * the PartitionKey and the document ID is the RowKey. Lookups by document URL, folder URL or
 * contract use the account's DocCache when a web request is in progress (HttpContext.Current is
 * set). Otherwise they query the table directly, and then pick the first row not flagged
 * NotoDisplay "True". The methods create the shared objTableStorage and objErrorLog fields lazily
 * when they first need them. Exceptions inside the try blocks are logged with the method name and
 * key inputs rather than rethrown, so callers see null, empty or false results instead.
 */
using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Serialization;

namespace Cyvivik.eContracts365.DocumentManager
{
    public partial class DocumentManager
    {
        /// <summary>
        /// Method to Get Document by Document URL
        /// </summary>
        /// <param name="string">string accountID</param>
        /// <returns>DocumentDocumentEntity</returns>
        public DocumentEntity GetDocumentsByDocumentUrl(string accountID, string documentUrl)
        {
            // The result stays null when nothing matches or when the lookup throws, because the
            // catch only logs.
            DocumentEntity objDocumentRecords = null;
            IEnumerable<DocumentEntity> objDocumentRecords1 = null;

            try
            {
                // Inside a web request the account's documents come from DocCache; outside one the
                // table is queried with filters instead.
                if (HttpContext.Current != null)
                {
                    DocCache doc = new DocCache();
                    // The cache returns the account's documents without any URL filter, so the URL
                    // match happens in the final FirstOrDefault.
                    objDocumentRecords1 = doc.GetDocCache(accountID);
                }
                else
                {
                    if (objTableStorage == null) objTableStorage = new TableStorageHandler();

                    // Retrive the storage table instance
                    CloudTable table = objTableStorage.GetTableReference("ContractDocuments");

                    // CreateIfNotExists lets the first query against a fresh storage account
                    // return no rows instead of failing on a missing table.
                    table.CreateIfNotExists();

                    // The combined filter is PartitionKey eq accountID and DocumentUrl eq
                    // documentUrl, so only this account's rows with exactly this URL string come
                    // back.
                    TableQuery<DocumentEntity> DocumentQuery = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), "and", TableQuery.GenerateFilterCondition("DocumentUrl", QueryComparisons.Equal, documentUrl)));

                    objDocumentRecords1 = table.ExecuteQuery(DocumentQuery);
                }
                // DocumentUrl is checked again here because the cache path returns all of the
                // account's documents. Rows whose NotoDisplay is exactly "True" are skipped, while
                // null or any other value passes. If several rows qualify, the first in
                // enumeration order wins.
                objDocumentRecords = objDocumentRecords1.FirstOrDefault(d => d.NotoDisplay != "True" && d.DocumentUrl == documentUrl); ;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();

                // Logged as Critical with the URL as extra detail; the caller then gets null, the
                // same as for not found.
                objErrorLog.LogError(ex, "DocumentManager : GetDocumentsByDocumentUrl", accountID, LogPriority.Critical.ToString(), ModuleType.Document.ToString(), LogType.Field.ToString(), documentUrl);
            }

            return objDocumentRecords;
        }

        /// <summary>
        /// Method to Get Document by Contract ID
        /// </summary>
        public DocumentEntity GetNotActiveDocumentsByContractID(string accountID, string ContractID, string documentUrl)
        {
            // Finds an inactive document of one contract by the file name at the end of
            // documentUrl rather than by the whole URL.
            DocumentEntity objDocumentRecords = null;
            IEnumerable<DocumentEntity> objDocumentRecords1 = null;

            try
            {
                if (HttpContext.Current != null)
                {
                    DocCache doc = new DocCache();
                    objDocumentRecords1 = doc.GetDocCache(accountID);
                    // The cache path narrows the account's documents to this contract's rows whose
                    // IsActive is exactly "No", matching the table filter built in the else
                    // branch.
                    objDocumentRecords1 = objDocumentRecords1.Where(actdoc => actdoc.ContractID == ContractID && actdoc.IsActive == "No");
                }
                else
                {
                    if (objTableStorage == null) objTableStorage = new TableStorageHandler();

                    // Retrive the storage table instance
                    CloudTable table = objTableStorage.GetTableReference("ContractDocuments");

                    table.CreateIfNotExists();

                    string filterStatus = TableQuery.GenerateFilterCondition("IsActive", QueryComparisons.Equal, "No");
                    string filterContractID = TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, ContractID);
                    string filterStatus1AndContractId = TableQuery.CombineFilters(filterStatus, TableOperators.And, filterContractID);

                    string filterPartitionKey = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                    // The final filter reads PartitionKey eq accountID and (IsActive eq "No" and
                    // ContractID eq ContractID).
                    string filterStatus1AndContractIdAndPartitionKey = TableQuery.CombineFilters(filterPartitionKey, TableOperators.And, filterStatus1AndContractId);
                    TableQuery<DocumentEntity> DocumentQuery = new TableQuery<DocumentEntity>().Where(filterStatus1AndContractIdAndPartitionKey);

                    objDocumentRecords1 = table.ExecuteQuery(DocumentQuery);
                }

                // The match is on the file name only. For documentUrl
                // "Contracts/Vendors/Lease.docx", Split('/') gives three parts, and LastOrDefault
                // yields "Lease.docx", which is compared to DocumentName. A URL ending in '/'
                // yields an empty last part. A null documentUrl throws here, ends in the catch,
                // and the method returns null.
                objDocumentRecords = objDocumentRecords1.FirstOrDefault(d => d.NotoDisplay != "True" && d.DocumentName == documentUrl.Split('/').LastOrDefault());
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();

                objErrorLog.LogError(ex, "DocumentManager : GetNotActiveDocumentsByContractID", accountID, LogPriority.Critical.ToString(), ModuleType.Document.ToString(), LogType.Field.ToString(), documentUrl);
            }
            return objDocumentRecords;
        }

        /// <summary>
        /// Does the same URL lookup as GetDocumentsByDocumentUrl, but it always reads the table and
        /// never DocCache. It takes the first match without the NotoDisplay check, so a row flagged
        /// NotoDisplay "True" can be returned.
        /// </summary>
        public DocumentEntity GetDocumentsByDocumentUrlForEvntRec(string accountID, string documentUrl)
        {
            DocumentEntity objDocumentRecords = null;

            try
            {
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();

                // Retrive the storage table instance
                CloudTable table = objTableStorage.GetTableReference("ContractDocuments");

                table.CreateIfNotExists();

                TableQuery<DocumentEntity> DocumentQuery = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), "and", TableQuery.GenerateFilterCondition("DocumentUrl", QueryComparisons.Equal, documentUrl)));

                // FirstOrDefault gives null when the account has no row with this URL.
                objDocumentRecords = table.ExecuteQuery(DocumentQuery).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();

                objErrorLog.LogError(ex, "DocumentManager : GetDocumentsByDocumentUrl", accountID, LogPriority.Critical.ToString(), ModuleType.Document.ToString(), LogType.Field.ToString(), documentUrl);
            }

            return objDocumentRecords;
        }

        /// <summary>
        /// Method to Get Document by Folder URL
        /// </summary>
        /// <param name="string">string accountID</param>
        /// <returns>DocumentDocumentEntity</returns>
        public DocumentEntity GetDocumentsByFolderUrl(string accountID, string folderUrl)
        {
            // Follows the same cache-or-table pattern as GetDocumentsByDocumentUrl, but matches on
            // FolderUrl and returns the first visible row with that folder URL.
            DocumentEntity objDocumentRecords = null;
            IEnumerable<DocumentEntity> objDocumentRecords1 = null;

            try
            {
                if (HttpContext.Current != null)
                {
                    DocCache doc = new DocCache();
                    objDocumentRecords1 = doc.GetDocCache(accountID);
                }
                else
                {
                    if (objTableStorage == null) objTableStorage = new TableStorageHandler();

                    if (objTableStorage != null)
                    {
                        // Retrive the storage table instance
                        CloudTable table = objTableStorage.GetTableReference("ContractDocuments");

                        table.CreateIfNotExists();

                        // The filter is PartitionKey eq accountID and FolderUrl eq folderUrl.
                        TableQuery<DocumentEntity> DocumentQuery = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), "and", TableQuery.GenerateFilterCondition("FolderUrl", QueryComparisons.Equal, folderUrl)));

                        objDocumentRecords1 = table.ExecuteQuery(DocumentQuery);
                    }
                }

                // FolderUrl is rechecked because the cache path returns the account's documents
                // unfiltered.
                objDocumentRecords = objDocumentRecords1.FirstOrDefault(d => d.NotoDisplay != "True" && d.FolderUrl == folderUrl); ;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();

                // On failure, the folder URL is logged and null is returned.
                objErrorLog.LogError(ex, "DocumentManager : GetDocumentsByFolderUrl", accountID, LogPriority.Critical.ToString(), ModuleType.Document.ToString(), LogType.Field.ToString(), folderUrl);
            }

            return objDocumentRecords;
        }

        /// <summary>
        /// Method to Get Document by Folder URL
        /// </summary>
        /// <param name="string">string accountID</param>
        /// <returns>DocumentDocumentEntity</returns>
        public IEnumerable<DocumentEntity> GetChildDocumentsByFolderUrl(string accountID, string ContractID, string folderUrl)
        {
            // Returns the direct children of a folder within one contract. It finds the folder's
            // own row by FolderUrl among the contract's rows, then returns the rows whose
            // ParentFolderID equals that row's RowKey.
            DocumentEntity documentEntity = null;
            IEnumerable<DocumentEntity> objDocumentRecords = null;

            try
            {
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();

                // Retrive the storage table instance
                CloudTable table = objTableStorage.GetTableReference("ContractDocuments");

                table.CreateIfNotExists();

                // Only the contract's rows in this account are fetched; the folder row and its
                // children must both carry this ContractID to be found.
                TableQuery<DocumentEntity> DocumentQuery = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), "and", TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, ContractID)));

                IEnumerable<DocumentEntity> documentEntities = table.ExecuteQuery(DocumentQuery);

                documentEntity = documentEntities.FirstOrDefault(d => d.NotoDisplay != "True" && d.FolderUrl == folderUrl);

                // When no visible row has this FolderUrl, the result stays null rather than empty,
                // so callers must check for null.
                if (documentEntity != null)
                {
                    // For example, if the folder row has RowKey "F1", every contract row with
                    // ParentFolderID "F1" is returned, including rows flagged NotoDisplay. ToArray
                    // fixes the result so the caller's enumeration does not rerun the filter.
                    objDocumentRecords = documentEntities.Where(d => d.ParentFolderID == ((TableEntity)documentEntity).RowKey).ToArray();
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();

                objErrorLog.LogError(ex, "DocumentManager : GetChildDocumentsByFolderUrl", accountID, LogPriority.Critical.ToString(), ModuleType.Document.ToString(), LogType.Field.ToString(), folderUrl);
            }

            return objDocumentRecords;
        }

        /// <summary>
        /// Method to Get Document by Folder URL
        /// </summary>
        /// <param name="string">string accountID</param>
        /// <returns>List<DocumentEntity></returns>
        public IEnumerable<DocumentEntity> GetDocumentsInFolder(string accountID, string parentFolderID)
        {
            // Lists the items directly under parentFolderID for the account, reading the table
            // without the cache.
            IEnumerable<DocumentEntity> objDocumentRecords = null;

            try
            {
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();

                // Retrive the storage table instance
                CloudTable table = objTableStorage.GetTableReference("ContractDocuments");

                table.CreateIfNotExists();

                TableQuery<DocumentEntity> DocumentQuery = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("ParentFolderID", QueryComparisons.Equal, parentFolderID)));

                // Rows with InRecycleBin "Yes" or NotoDisplay "True" are dropped. ToList runs the
                // query inside the try, so storage errors are logged here and return null instead
                // of surfacing when the caller enumerates.
                objDocumentRecords = table.ExecuteQuery(DocumentQuery).Where(d => d.InRecycleBin != "Yes" && d.NotoDisplay != "True").ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();

                objErrorLog.LogError(ex, "DocumentManager : GetDocumentsInFolder", accountID, LogPriority.Critical.ToString(), ModuleType.Document.ToString(), LogType.Field.ToString(), parentFolderID);
            }

            return objDocumentRecords;
        }

        /// <summary>
        /// This overload does the same folder listing, then narrows it to the documents the
        /// permission check returns for UserID.
        /// </summary>
        public IEnumerable<DocumentEntity> GetDocumentsInFolder(string accountID, string UserID, string parentFolderID)
        {
            IEnumerable<DocumentEntity> objDocumentRecords = null;

            try
            {
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();

                // Retrive the storage table instance
                CloudTable table = objTableStorage.GetTableReference("ContractDocuments");

                table.CreateIfNotExists();

                TableQuery<DocumentEntity> DocumentQuery = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("ParentFolderID", QueryComparisons.Equal, parentFolderID)));

                objDocumentRecords = table.ExecuteQuery(DocumentQuery).Where(d => d.InRecycleBin != "Yes" && d.NotoDisplay != "True").ToList();

                // With a null or empty UserID no permission filtering is applied, and the result
                // equals that of the two-argument overload.
                if (!string.IsNullOrEmpty(UserID))
                {
                    // The permission helper receives the already filtered list and an empty string
                    // as its last argument; its output replaces the list.
                    IEnumerable<DocumentEntity> documentEntities = EnumGetDocumentsByPermissionbyContract(accountID, UserID, objDocumentRecords, string.Empty).ToList();
                    objDocumentRecords = documentEntities;
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();

                objErrorLog.LogError(ex, "DocumentManager : GetDocumentsInFolder", accountID, LogPriority.Critical.ToString(), ModuleType.Document.ToString(), LogType.Field.ToString(), parentFolderID);
            }

            return objDocumentRecords;
        }
        /// <summary>
        /// Method to upload Contract
        /// </summary>
        /// <param name="string">string accountID</param>
        /// <param name="string">documentRecord</param>
        /// <returns>bool</returns>
        public string UploadContractDocument(string accountID, Cyvivik.eContracts365.TableEntities.DocumentEntity documentRecord)
        {
            // Inserts a new document row and returns its generated RowKey as the new document's
            // ID. If a failure happens before the key is generated, the result is the empty
            // string.
            string result = string.Empty;

            try
            {
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();

                // The record's own PartitionKey and RowKey are overwritten, so any keys the caller
                // set are ignored.
                documentRecord.PartitionKey = accountID;
                documentRecord.RowKey = objTableStorage.GenerateRowKey();
                // A null or empty status defaults to "New"; an explicit status is kept.
                if (string.IsNullOrEmpty(documentRecord.DocumentStatus))
                    documentRecord.DocumentStatus = "New";
                result = documentRecord.RowKey;

                TableResult tableResult = objTableStorage.InsertItem("ContractDocuments", documentRecord, true);
            }
            catch (Exception ex)
            {
                // The whole record is serialized to XML so the log holds every field of the row
                // that was being inserted.
                StringWriter writer = new StringWriter();
                XmlSerializer xs = new XmlSerializer(documentRecord.GetType());
                xs.Serialize(writer, documentRecord);
                string xmlValue = writer.ToString();

                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();

                objErrorLog.LogError(ex, "DocumentManager : UploadContractDocument", accountID, LogPriority.Critical.ToString(), ModuleType.Document.ToString(), LogType.Field.ToString(), xmlValue);
            }

            return result;
        }

        /// <summary>
        /// Method to upload Contract
        /// </summary>
        /// <param name="string">string accountID</param>
        /// <param name="string">documentRecord</param>
        /// <returns>bool</returns>
        public string ImportContractDocument(string accountID, Cyvivik.eContracts365.TableEntities.DocumentEntity documentRecord)
        {
            // Unlike UploadContractDocument, this keeps the keys and status the caller set on the
            // record and returns that RowKey as given; nothing is defaulted.
            string result = string.Empty;

            try
            {
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();

                result = documentRecord.RowKey;

                TableResult tableResult = objTableStorage.InsertItem("ContractDocuments", documentRecord, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();

                StringWriter writer = new StringWriter();
                XmlSerializer xs = new XmlSerializer(documentRecord.GetType());
                xs.Serialize(writer, documentRecord);
                string xmlValue = writer.ToString();

                objErrorLog.LogError(ex, "DocumentManager : ImportContractDocument", accountID, LogPriority.Critical.ToString(), ModuleType.Document.ToString(), LogType.Field.ToString(), xmlValue);
            }

            return result;
        }

        /// <summary>
        /// Method to Update Document
        /// </summary>
        /// <param name="string">string accountID</param>
        /// <param name="string">documentID</param>
        /// <param name="string">documentRecord</param>
        /// <returns>bool</returns>
        public bool UpdateDocument(string accountID, string documentID, Cyvivik.eContracts365.TableEntities.DocumentEntity documentRecord)
        {
            // Merges the record into the row identified by accountID and documentID, which
            // overwrite the record's own keys.
            bool result = false;

            try
            {
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();

                documentRecord.PartitionKey = accountID;
                documentRecord.RowKey = documentID;
                if (string.IsNullOrEmpty(documentRecord.DocumentStatus))
                    documentRecord.DocumentStatus = "New";
                // ETag "*" makes the merge unconditional, so it applies whatever version is stored
                // and the last writer wins.
                documentRecord.ETag = "*";

                TableResult tableResult = objTableStorage.Merge("ContractDocuments", documentRecord, true);
                // Returns true whenever Merge returns a TableResult, and false when it returns
                // null or throws.
                result = (tableResult != null) ? true : false;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();

                StringWriter writer = new StringWriter();
                XmlSerializer xs = new XmlSerializer(documentRecord.GetType());
                xs.Serialize(writer, documentRecord);
                string xmlValue = writer.ToString();

                // Logged as High priority with both the document ID and the record's XML.
                objErrorLog.LogError(ex, "DocumentManager : UpdateDocument", accountID, LogPriority.High.ToString(), ModuleType.Document.ToString(), LogType.Field.ToString(), documentID, xmlValue);
            }

            return result;
        }

        /// <summary>
        /// Performs the same unconditional merge as UpdateDocument, but also sets MetadataUpdated
        /// to an empty string before writing.
        /// </summary>
        public bool UpdateDocumentInEvent(string accountID, string documentID, Cyvivik.eContracts365.TableEntities.DocumentEntity documentRecord)
        {
            bool result = false;

            try
            {
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();

                documentRecord.PartitionKey = accountID;
                documentRecord.RowKey = documentID;
                if (string.IsNullOrEmpty(documentRecord.DocumentStatus))
                    documentRecord.DocumentStatus = "New";
                documentRecord.ETag = "*";
                // The empty string is written with the rest of the record, so this field changes
                // along with the merge.
                documentRecord.MetadataUpdated = "";

                TableResult tableResult = objTableStorage.Merge("ContractDocuments", documentRecord, true);
                result = (tableResult != null) ? true : false;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();

                StringWriter writer = new StringWriter();
                XmlSerializer xs = new XmlSerializer(documentRecord.GetType());
                xs.Serialize(writer, documentRecord);
                string xmlValue = writer.ToString();

                objErrorLog.LogError(ex, "DocumentManager : UpdateDocumentInEvent", accountID, LogPriority.High.ToString(), ModuleType.Document.ToString(), LogType.Field.ToString(), documentID, xmlValue);
            }

            return result;
        }

        /// <summary>
        /// Passes the records straight to InsertOrMergeBulk without setting keys or ETags, so each
        /// record must already carry its PartitionKey and RowKey. accountID is used only for
        /// logging.
        /// </summary>
        public bool UpdateDocumentBulk(string accountID, IEnumerable<DocumentEntity> documentRecord)
        {
            try
            {
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();

                // Returns whatever the bulk call reports; an exception becomes false after
                // logging.
                bool result = objTableStorage.InsertOrMergeBulk("ContractDocuments", documentRecord, true);
                return result;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();

                objErrorLog.LogError(ex, "DocumentManager : UpdateDocumentBulk", accountID, "ContractDocuments");
                return false;
            }

        }

        /// <summary>
        /// Moves a document by reading its current row, changing its URL, parent folder, modifier
        /// and modified time, then merging it back.
        /// </summary>
        public bool UpdateDocumentToNewFolder(string accountID, string documentID, string parentid, string modifiedby, string newurl, string oldurl)
        {
            try
            {
                // The current row is read first so the merge writes back its existing values with
                // only the moved fields changed. If GetDocumentDetails returns null, the
                // assignments below throw and the method logs and returns false.
                DocumentEntity documentEntity = this.GetDocumentDetails(accountID, documentID);

                if (objTableStorage == null) objTableStorage = new TableStorageHandler();

                documentEntity.PartitionKey = accountID;
                documentEntity.RowKey = documentID;
                documentEntity.DocumentUrl = newurl;
                documentEntity.ParentFolderID = parentid;
                documentEntity.ModifiedBy = modifiedby;
                documentEntity.Modified = DateTime.UtcNow;
                // The wildcard ETag makes the move overwrite the stored row regardless of changes
                // made since it was read.
                documentEntity.ETag = "*";

                // The TableResult is not inspected, so true is returned whenever Merge does not
                // throw.
                objTableStorage.Merge("ContractDocuments", documentEntity, true);

                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();

                // oldurl is used only here, as log detail beside the document ID and the new URL.
                objErrorLog.LogError(ex, "DocumentManager : UpdateDocumentToNewFolder", accountID, LogPriority.High.ToString(),
                    ModuleType.Document.ToString(), LogType.Field.ToString(), documentID, newurl, oldurl);

                return false;
            }
        }
    }
}
