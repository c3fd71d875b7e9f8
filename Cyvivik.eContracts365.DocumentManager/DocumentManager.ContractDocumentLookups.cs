/*
 * Reads document records from the "ContractDocuments" table, where each record's PartitionKey is
 * the account ID, and deletes uploaded files from the temp area of blob storage. Each method
 * creates the shared objTableStorage and objErrorLog fields on first use if they are null. Each
 * method catches every exception, logs it with its own label and the caller's key values, and
 * returns its default result instead of throwing: null for the lookups and an empty string for the
 * delete. Lookups filter on the server by account plus one column, then apply the recycle-bin,
 * hidden and amendment filters in memory, usually ordered newest first by Timestamp. The duplicate
 * check reads from a per-account document cache when an HttpContext is present, and from the table
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using LinqKit;
using System.Security;
using Cyvivik.eContracts365.CacheManager;
using System.Web;

namespace Cyvivik.eContracts365.DocumentManager
{
    public partial class DocumentManager
    {
        #region Delete
        /// <summary>
        /// Delete File from blob
        /// </summary>
        /// <param name="tenantID">Tenant ID</param>
        /// <param name="DocumentUrl">Document Uri</param>
        /// <returns></returns>
        public string DeleteDocumentsFromBlob(string tenantID, string DocumentUrl)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The argument can carry several document URLs joined by '~'. Empty pieces from
                // leading, trailing or doubled separators are skipped by the check below. A null
                // DocumentUrl throws here, and the catch block logs it.
                string[] strDocIds = DocumentUrl.Split('~');
                BlobStorageHandler objBlobStorage = new BlobStorageHandler();
                foreach (string docId in strDocIds)
                {
                    if (!string.IsNullOrEmpty(docId))
                    {
                        // Only the final path segment of each URL is kept and placed under
                        // "tempdocuments/". For example, "x/y/a.docx~z/b.pdf" deletes
                        // "tempdocuments/a.docx" and then "tempdocuments/b.pdf". A failure on one
                        // file skips the rest of the list.
                        objBlobStorage.DeleteFile("tempdocuments/" + docId.Split('/').LastOrDefault());
                    }
                }
                // The result is an empty string on success and also after a logged failure, so
                // callers cannot tell the two apart from the return value.
                return string.Empty;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The full '~'-joined URL string is logged as context, so the entry shows every
                // file the call attempted.
                objErrorLog.LogError(ex, "DocumentManager : DeleteDocumentsFromBlob",
                        tenantID, LogPriority.High.ToString(),
                        ModuleType.Document.ToString(),
                        LogType.Application.ToString(),
                        DocumentUrl);
            }
            return string.Empty;
        }
        #endregion
        #region GET Document
        /// <summary>
        /// Returns the account's documents for one contract that are in the recycle bin and not
        /// hidden, in the order the table returns them. Returns null if the query fails.
        /// </summary>
        public IEnumerable<DocumentEntity> GetContractDocumentsInRecycleBinByContractID(string accountID, string contractID)
        {
            IEnumerable<DocumentEntity> lstContractDocuments = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTableReference = objTableStorage.GetTableReference("ContractDocuments");
                // Every lookup ensures the table exists before querying, so a new store yields an
                // empty result rather than an error.
                objTableReference.CreateIfNotExists();
                TableQuery<DocumentEntity> query = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters
                                                    (TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID)));
                // A record counts as recycled only when InRecycleBin is exactly "Yes". It counts
                // as hidden only when NotoDisplay equals "True", which is bool.ToString(); null or
                // any other value leaves it visible. ExecuteQuery reads every page of matches
                // before these filters run.
                lstContractDocuments = objTableReference.ExecuteQuery(query).Where(d => d.InRecycleBin == "Yes" && d.NotoDisplay != true.ToString()).ToList();



            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GetContractDocumentsInRecycleBinByContractID",
                        accountID, LogPriority.Critical.ToString(),
                        ModuleType.Document.ToString(),
                        LogType.Application.ToString(),
                        contractID);
            }
            return lstContractDocuments;
        }

		/// <summary>
		/// Finds one visible document by exact name within a contract and account, returning null
		/// when nothing matches or the query fails.
		/// </summary>
		public DocumentEntity GetContractDocumentsByDocumentNameAndContractId(string accountID, string contractID, string documentName)
        {
            DocumentEntity lstContractDocuments = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTableReference = objTableStorage.GetTableReference("ContractDocuments");
                objTableReference.CreateIfNotExists();


                string strFilterDocumentName = TableQuery.GenerateFilterCondition("DocumentName", QueryComparisons.Equal, documentName);
                string strFilterContractID = TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID);
                string strFilter = TableQuery.CombineFilters(strFilterDocumentName, TableOperators.And, strFilterContractID);
                // All three conditions are ANDed on the server. The name comparison there is an
                // exact, case-sensitive string match, unlike the case-insensitive name match in
                // the duplicate check.
                strFilter = TableQuery.CombineFilters(strFilter, TableOperators.And, TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                TableQuery<DocumentEntity> query = new TableQuery<DocumentEntity>().Where(strFilter);

                // If several records share the name, the first visible one in table order is
                // returned. The table orders records within a partition by RowKey.
                lstContractDocuments = objTableReference.ExecuteQuery(query).FirstOrDefault(d => d.NotoDisplay != true.ToString());

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GetContractDocumentsByDocumentNameAndContractId",
                        accountID, LogPriority.Critical.ToString(),
                        ModuleType.Document.ToString(),
                        LogType.Application.ToString(),
                        documentName);
            }
            return lstContractDocuments;
        }

        /// <summary>
        /// Duplicate Document check by contract Id
        /// </summary>
        /// <param name="accountID">Account ID</param>
        /// <param name="contractID">Contract ID</param>
        /// <param name="documentName">Document Name</param>
        /// <param name="documentID">Document ID</param>
        /// <returns></returns>
        public DocumentEntity GetDuplicateDocumentByContractID(string accountID, string contractID,string documentName ,string documentID)
        {
            // This holds the result. It stays null unless a record with RowKey equal to documentID
            // is found among the candidates.
            DocumentEntity ReplaceDoc = null;
            IEnumerable<DocumentEntity> lstContractDocuments = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The presence of an HttpContext decides the source. With a request context, the
                // candidates come from the account's cached documents. Without one, they come from
                // a direct table query.
                if (HttpContext.Current != null)
                {
                    DocCache objDocCache = new DocCache();

                    lstContractDocuments = objDocCache.GetDocCache(accountID);

                    if (!string.IsNullOrEmpty(contractID))
                    {
                        // With a contract, the cached candidates are narrowed to that contract's
                        // visible documents, newest first.
                        lstContractDocuments = lstContractDocuments.Where(d => d.ContractID == contractID && d.NotoDisplay != true.ToString()).ToList().OrderByDescending(d => d.Timestamp);

                    }
                    else
                    {
                        // With no contract, both null and empty ContractID count as "no contract".
                        // This mirrors the table path below.
                        lstContractDocuments = lstContractDocuments.Where(d => string.IsNullOrEmpty(d.ContractID) && d.NotoDisplay != true.ToString()).ToList().OrderByDescending(d => d.Timestamp);

                    }
                }
                else
                {
                    CloudTable objTableReference = objTableStorage.GetTableReference("ContractDocuments");
                    

                    objTableReference.CreateIfNotExists();
                    string FilterAccountID = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                    string filterContractID = "";
                    string strFilter ="";
                    // Both null and empty contractID take the account-only filter.
                    if (contractID != null && contractID != "")
                    {
                        filterContractID = TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID);
                        strFilter = TableQuery.CombineFilters(FilterAccountID, TableOperators.And, filterContractID);
                    }
                    else
                    {
                        // With no contract the document can be stored with ContractID either
                        // missing or empty, so only the account is filtered here and both are
                        // matched in memory, the same as the IsNullOrEmpty test on the cached path.
                        strFilter = FilterAccountID;
                    }
                    TableQuery<DocumentEntity> query = new TableQuery<DocumentEntity>().Where(strFilter);
                    // When contractID is set, the predicate is always true, because the server
                    // filter already matched the contract. When contractID is empty, only records
                    // with a null or empty ContractID are kept. This query is lazy: Count() and
                    // each FirstOrDefault below run it against the table again.
                    lstContractDocuments = objTableReference.ExecuteQuery(query).Where(d => !string.IsNullOrEmpty(contractID) || string.IsNullOrEmpty(d.ContractID));
                }
                // The hidden filter applies to both paths. For cached candidates it repeats the
                // filter already applied above.
                lstContractDocuments = lstContractDocuments.Where(d => d.NotoDisplay != true.ToString());
                if (lstContractDocuments.Count() > 0)
                {
                    // The document identified by documentID must itself be among the candidates.
                    // If it is missing, the result is null even when another record has the same
                    // name.
                    ReplaceDoc = lstContractDocuments.FirstOrDefault(DLT => DLT.RowKey == documentID);
                    if (ReplaceDoc != null)
                    {
                        // This returns the first candidate whose name matches, ignoring case, in
                        // the same ParentFolderID as documentID's record. The record for
                        // documentID is not excluded, so it can be the match itself. For example,
                        // with records "Deed.docx" and "deed.DOCX" both in folder F, either can be
                        // returned, depending on candidate order.
                        ReplaceDoc = lstContractDocuments.FirstOrDefault(DLT => DLT.DocumentName.ToLower() == documentName.ToLower() && DLT.ParentFolderID == ReplaceDoc.ParentFolderID);
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GetDuplicateDocumentByContractID",
                        accountID, LogPriority.Critical.ToString(),
                        ModuleType.Document.ToString(),
                        LogType.Application.ToString(),
                        documentName);
            }
            // Returns null when there are no candidates, documentID is not found, no name matches,
            // or the lookup throws before the first assignment.
            return ReplaceDoc;
        }
        /// <summary>
        /// Get all documents by CONTRACT including Documents in Folders
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="contractID"></param>
        /// <returns></returns>
        public IEnumerable<DocumentEntity> GetContractDocumentsWithFolders(string accountID, string contractID)
        {
            // The result stays null if the query fails, so callers must handle null as well as an
            // empty list.
            IEnumerable<DocumentEntity> lstContractDocuments = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTableReference = objTableStorage.GetTableReference("ContractDocuments");
                objTableReference.CreateIfNotExists();
                TableQuery<DocumentEntity> query = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters
                                                    (TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID)));
                // This keeps the contract's documents that are neither recycled nor hidden, newest
                // first. Documents in subfolders appear because the filter uses ContractID, not
                // folder.
                lstContractDocuments = objTableReference.ExecuteQuery(query).Where(d => d.InRecycleBin != "Yes" && d.NotoDisplay != true.ToString()).OrderByDescending(d => d.Timestamp).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Entries are logged under the label "GetContractDocuments", which
                // GetClauseDocument and GetContractDocumentsWithFoldersAll also use.
                objErrorLog.LogError(ex, "DocumentManager : GetContractDocuments",
                        accountID, LogPriority.Critical.ToString(),
                        ModuleType.Document.ToString(),
                        LogType.Application.ToString(),
                        contractID);
            }
            return lstContractDocuments;
        }
        /// <summary>
        /// Get Contract All Documents With Folders without Amendment Docs
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="contractID"></param>
        /// <returns></returns>
        public IEnumerable<DocumentEntity> GetContractDocumentsWithFoldersWithoutAmendmentDocs(string accountID, string contractID)
        {
            IEnumerable<DocumentEntity> lstContractDocuments = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTableReference = objTableStorage.GetTableReference("ContractDocuments");
                objTableReference.CreateIfNotExists();
                TableQuery<DocumentEntity> query = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters
                                                    (TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID)));
                // This matches the previous method but also drops any record whose AmendmentID is
                // set. Only records with a null or empty AmendmentID remain.
                lstContractDocuments = objTableReference.ExecuteQuery(query).Where(d => d.InRecycleBin != "Yes" && d.NotoDisplay != true.ToString() &&
                (d.AmendmentID == null || d.AmendmentID == "")).OrderByDescending(d => d.Timestamp).ToList();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GetContractDocumentsWithFoldersWithoutAmendmentDocs",
                        accountID, LogPriority.Critical.ToString(),
                        ModuleType.Document.ToString(),
                        LogType.Application.ToString(),
                        contractID);
            }
            return lstContractDocuments;
        }
        /// <summary>
        /// Get template documents of the account
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns></returns>
        public IEnumerable<DocumentEntity> GetClauseDocument(string accountID)
        {
            IEnumerable<DocumentEntity> lstContractDocuments = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTableReference = objTableStorage.GetTableReference("ContractDocuments");
                objTableReference.CreateIfNotExists();
                // Template documents are selected by CreationMode "Template" across the whole
                // account, with no contract filter.
                TableQuery<DocumentEntity> query = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters
                                                    (TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("CreationMode", QueryComparisons.Equal, "Template")));
                // Recycled and hidden templates are dropped, and the rest are ordered newest
                // first.
                lstContractDocuments = objTableReference.ExecuteQuery(query).Where(d => d.InRecycleBin != "Yes" && d.NotoDisplay != true.ToString()).OrderByDescending(d => d.Timestamp).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GetContractDocuments",
                        accountID, LogPriority.Critical.ToString(),
                        ModuleType.Document.ToString(),
                        LogType.Application.ToString());
            }
            return lstContractDocuments;
        }

        /// <summary>
        /// Returns the contract's documents outside the recycle bin, newest first. Hidden documents
        /// are included.
        /// </summary>
        public IEnumerable<DocumentEntity> GetAllContractDocuments(string accountID, string ContractID)
        {
            IEnumerable<DocumentEntity> lstContractDocuments = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTableReference = objTableStorage.GetTableReference("ContractDocuments");
                objTableReference.CreateIfNotExists();
                TableQuery<DocumentEntity> query = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters
                                                    (TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, ContractID)));
                lstContractDocuments = objTableReference.ExecuteQuery(query).Where(d => d.InRecycleBin != "Yes").OrderByDescending(d => d.Timestamp).ToList();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // No contract ID is passed to the logger, so failures here are recorded only with
                // the account.
                objErrorLog.LogError(ex, "DocumentManager : GetAllContractDocuments",
                        accountID, LogPriority.Critical.ToString(),
                        ModuleType.Document.ToString(),
                        LogType.Application.ToString());
            }
            return lstContractDocuments;
        }
        /// <summary>
        /// Returns every record for the contract, newest first, with no filter on recycle bin or
        /// hidden state.
        /// </summary>
        public IEnumerable<DocumentEntity> GetContractDocumentsWithFoldersAll(string accountID, string contractID)
        {
            IEnumerable<DocumentEntity> lstContractDocuments = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTableReference = objTableStorage.GetTableReference("ContractDocuments");
                objTableReference.CreateIfNotExists();
                TableQuery<DocumentEntity> query = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters
                                                    (TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID)));
                lstContractDocuments = objTableReference.ExecuteQuery(query).OrderByDescending(d => d.Timestamp).ToList();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GetContractDocuments",
                        accountID, LogPriority.Critical.ToString(),
                        ModuleType.Document.ToString(),
                        LogType.Application.ToString(),
                        contractID);
            }
            return lstContractDocuments;
        }
        /// <summary>
        /// Returns all records in the account whose DocumentUrl exactly equals documentUrl. Several
        /// records can share one URL.
        /// </summary>
        public IEnumerable<DocumentEntity> GetAllDocumentsByDocumentUrl(string accountID, string documentUrl)
        {
            IEnumerable<DocumentEntity> lstContractDocumentsByFilter = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTableReference = objTableStorage.GetTableReference(
                    "ContractDocuments");
                objTableReference.CreateIfNotExists();

                TableQuery<DocumentEntity> query = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters
                                                    (TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("DocumentUrl", QueryComparisons.Equal, documentUrl)));

                // Unlike the other lookups, the query is returned without ToList. The table is
                // read when the caller enumerates the result, outside this try block, and every
                // enumeration reads it again.
                lstContractDocumentsByFilter = objTableReference.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GetAllDocumentsByDocumentUrl",
                        accountID, LogPriority.Critical.ToString(),
                        ModuleType.Document.ToString(),
                        LogType.Application.ToString(),
                        documentUrl);
            }
            // Null is returned only if building the query fails. Otherwise the caller receives the
            // unread query.
            return lstContractDocumentsByFilter;
        }
        #endregion

    }
}
