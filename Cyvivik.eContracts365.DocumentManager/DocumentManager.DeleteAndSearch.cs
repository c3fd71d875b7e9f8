/*
 * Deletes and searches contract document records kept in the Azure table "ContractDocuments",
 * where PartitionKey holds the tenant or account ID and RowKey the document ID. The search methods
 * load an account's whole document set, either from DocCache when an HttpContext exists or
 * straight from GetContractDocuments. They then filter in memory, drop recycle-bin entries and
 * sort newest first by Timestamp. Counterparty and keyword searches also pass their results
 * through the permission filters for a user. Each method catches its own exceptions, logs them
 * through the lazily created objErrorLog field and returns whatever value it had reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Cyvivik.eContracts365.DocumentManager{
    public partial class DocumentManager{
        /// <summary>
        /// Finds one entity by tenant and document ID, deletes it if present and returns it; null
        /// means no match or a failed lookup. If the delete itself throws, the found entity is
        /// still returned, so a non-null result does not by itself confirm removal.
        /// </summary>
        public Cyvivik.eContracts365.TableEntities.DocumentEntity DeleteDocument(string tenantID, string documentID){
            Microsoft.WindowsAzure.Storage.Table.TableResult result;
            Cyvivik.eContracts365.TableEntities.DocumentEntity document = null;
            try{
                // The storage handler is a shared field built on first use and reused by later
                // calls on this instance.
                if(objTableStorage == null)
                    objTableStorage = new Cyvivik.eContracts365.StorageHandler.TableStorageHandler();

                Microsoft.WindowsAzure.Storage.Table.CloudTable table = objTableStorage.GetTableReference("ContractDocuments");
                // Creating the table when it is absent lets the query below run against fresh
                // storage instead of failing on a missing table.
                table.CreateIfNotExists();
                // Filtering on both PartitionKey and RowKey matches at most one entity, since that
                // pair is unique within an Azure table.
                Microsoft.WindowsAzure.Storage.Table.TableQuery<Cyvivik.eContracts365.TableEntities.DocumentEntity> query =
                new Microsoft.WindowsAzure.Storage.Table.TableQuery<Cyvivik.eContracts365.TableEntities.DocumentEntity>().
                Where(Microsoft.WindowsAzure.Storage.Table.TableQuery.CombineFilters(
                    Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("PartitionKey", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, tenantID),
                    Microsoft.WindowsAzure.Storage.Table.TableOperators.And,
                    Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("RowKey", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, documentID)));
                // FirstOrDefault yields null when nothing matches, which skips the delete and
                // becomes the return value.
                document = table.ExecuteQuery(query).FirstOrDefault();
                if(document != null){
                    result = objTableStorage.Delete("ContractDocuments", document, true);
                }            
                
            }catch(Exception ex){
                // The error logger is also created lazily and kept in a field shared by every
                // method of the class.
                if(objErrorLog == null)
					objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                objErrorLog.LogError(ex, "DocumentManager : DeleteDocument", tenantID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.Off.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.STORAGE_HANDLER.ToString(), 
                    Cyvivik.eContracts365.ErrorLogManager.LogType.Debug.ToString(), documentID);
            }            
            return document;
        }        
        /// <summary>
        /// Returns the account's non-recycled documents, newest first by default, or re-sorted by a
        /// named property when sortBy is given.
        /// </summary>
        public IEnumerable<Cyvivik.eContracts365.TableEntities.DocumentEntity> GetDocumentsOrderBy(String accountID, string sortBy, string orderBy) {            
            IEnumerable<Cyvivik.eContracts365.TableEntities.DocumentEntity> documents = null;            
            try{
                documents = GetContractDocuments(accountID);
                // Only the exact value "Yes" counts as recycled; null or any other value keeps the
                // document. ToList materialises the filter so that Count and the helper below do
                // not reload it.
                documents = documents.Where(d => d.InRecycleBin != "Yes").ToList().OrderByDescending(a => a.Timestamp);
                // A missing direction falls back to ascending, so the helper always receives a
                // property and a direction.
                if(string.IsNullOrEmpty(orderBy))
                    orderBy = "ASC";

                // The sort string joins property and upper-cased direction, e.g. sortBy
                // "DocumentName" and orderBy "desc" give "DocumentName DESC". When sortBy is empty
                // or no documents remain, the Timestamp order stays.
                if(documents.Count() > 0 && !string.IsNullOrEmpty(sortBy))
                    documents = Cyvivik.eContracts365.UtilityManager.OrderByHelper.OrderBy(documents.ToList(), sortBy + " " + orderBy.ToUpper());
                   
            }catch(Exception ex){
				if(objErrorLog == null)
					objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                objErrorLog.LogError(ex, "DocumentManager : GetDocumentsOrderBy", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.Medium.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.STORAGE_HANDLER.ToString(), 
                    Cyvivik.eContracts365.ErrorLogManager.LogType.Debug.ToString(), sortBy, orderBy);
            }
                        
            return documents;
        }
        public IEnumerable<Cyvivik.eContracts365.TableEntities.DocumentEntity> GetDocumentsByType(String accountID, string documentType) {            
            IEnumerable<Cyvivik.eContracts365.TableEntities.DocumentEntity> documents = null;            
            try{
                documents = GetContractDocuments(accountID);
                // DocumentType must equal documentType exactly, so the match is case-sensitive and
                // a null type matches only a null argument.
                documents = documents.Where(d => d.DocumentType == documentType && d.InRecycleBin != "Yes").ToList().OrderByDescending(a => a.Timestamp);

            }catch(Exception ex){
				if(objErrorLog == null)
					objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                objErrorLog.LogError(ex, "DocumentManager : GetDocumentsByType", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.Medium.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.STORAGE_HANDLER.ToString(), 
                    Cyvivik.eContracts365.ErrorLogManager.LogType.Debug.ToString(), documentType);
            }
                        
            return documents;
        }
        public IEnumerable<Cyvivik.eContracts365.TableEntities.DocumentEntity> GetContractDocumentsByDocumentName(string accountID, string documentName){
            IEnumerable<Cyvivik.eContracts365.TableEntities.DocumentEntity> documents = null;
            try{
                // Inside a web request the cached document set is used; outside one, such as when
                // HttpContext.Current is null, the full set is read from storage instead.
                if(HttpContext.Current != null){
                    Cyvivik.eContracts365.CacheManager.DocCache oCache = new Cyvivik.eContracts365.CacheManager.DocCache();
                    documents = oCache.GetDocCache(accountID);
                }
                else{
                    documents = GetContractDocuments(accountID);
                }
                // Name matching is exact and case-sensitive; several stored documents can share a
                // name, so a sequence is returned.
                documents = documents.Where(d => d.DocumentName == documentName && d.InRecycleBin != "Yes").ToList().OrderByDescending(a => a.Timestamp);
            }catch(Exception ex){
				if(objErrorLog == null)
					objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                objErrorLog.LogError(ex, "DocumentManager : GetContractDocumentsByDocumentName", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.Medium.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.STORAGE_HANDLER.ToString(), 
                    Cyvivik.eContracts365.ErrorLogManager.LogType.Debug.ToString(), documentName);
            }
            return documents;
        }
        public IEnumerable<Cyvivik.eContracts365.TableEntities.DocumentEntity> GetContractDocumentsByDocumentNamewithOCR(string accountID, string documentName, string OCR_documentName){
            IEnumerable<Cyvivik.eContracts365.TableEntities.DocumentEntity> documents = null;
            try{
                if(HttpContext.Current != null){
                    Cyvivik.eContracts365.CacheManager.DocCache oCache = new Cyvivik.eContracts365.CacheManager.DocCache();
                    documents = oCache.GetDocCache(accountID);
                }
                else{
                    documents = GetContractDocuments(accountID);
                }
                // A document matches if its name equals either the given name or the alternative
                // OCR_documentName; the recycle-bin filter and newest-first order are the same as
                // above.
                documents = documents.Where(d => (d.DocumentName == documentName || d.DocumentName == OCR_documentName) && d.InRecycleBin != "Yes").ToList().OrderByDescending(a => a.Timestamp);
            }catch(Exception ex){
				if(objErrorLog == null)
					objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                objErrorLog.LogError(ex, "DocumentManager : GetContractDocumentsByDocumentName", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.Medium.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.STORAGE_HANDLER.ToString(), 
                    Cyvivik.eContracts365.ErrorLogManager.LogType.Debug.ToString(), documentName);
            }
            return documents;
        }
        public IEnumerable<Cyvivik.eContracts365.TableEntities.DocumentEntity> GetDocumentsByCounterparty(string accountID, string counterparty, string userID){
            IEnumerable<Cyvivik.eContracts365.TableEntities.DocumentEntity> documents = null;            
            try{
                if(HttpContext.Current != null){
					Cyvivik.eContracts365.CacheManager.DocCache oCache = new Cyvivik.eContracts365.CacheManager.DocCache();
                    documents = oCache.GetDocCache(accountID);
                }
                else{
                    documents = GetContractDocuments(accountID);
                }
                // Folders and documents without a counterparty are excluded. The counterparty
                // field is a semicolon list and "; " is collapsed first, so "A; B;C" becomes
                // ["A","B","C"] and matches "B". Only one space is removed: "A;  B" leaves " B",
                // which would not match "B".
                documents = documents.Where(d => d.IsFolder != "True" && d.InRecycleBin != "Yes" && d.Counterparty != null && d.Counterparty.Replace("; ", ";").Split(';').Contains(counterparty)).ToList().OrderByDescending(a => a.Timestamp);
                // The permission filter runs only when a user is given; with no user every
                // counterparty match is returned.
                if(!string.IsNullOrEmpty(userID)){
                    List<Cyvivik.eContracts365.TableEntities.DocumentEntity> searchDocuments = GetDocumentsByPermissionForRelationship(accountID, userID, documents);            
                    documents = searchDocuments;
                }

            }catch(Exception ex){
				if(objErrorLog == null)
					objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                objErrorLog.LogError(ex, "DocumentManager : GetDocumentsByCounterparty", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.Medium.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.STORAGE_HANDLER.ToString(), 
                    Cyvivik.eContracts365.ErrorLogManager.LogType.Debug.ToString(), counterparty, userID);
            }
                        
            return documents;
        }
        /// <summary>
        /// Combines a keyword search over stored fields with results from
        /// oAuthManager.SearchDocument, then applies the permission filter for the user.
        /// </summary>
        public IEnumerable<Cyvivik.eContracts365.TableEntities.DocumentEntity> GetSearchedDocuments(string accountID, string searchKeyword, string userID){
            IEnumerable<Cyvivik.eContracts365.TableEntities.DocumentEntity> documents = null;
            try{

                documents = GetContractDocuments(accountID);
                documents = documents.Where(d => d.InRecycleBin != "Yes").ToList().OrderByDescending(a => a.Timestamp);

                // With an empty keyword both searches are skipped and only the recycle-bin filter,
                // sort and permission filter apply.
                if(!string.IsNullOrEmpty(searchKeyword)){
                    // This is a case-insensitive substring test over twelve text fields, with null
                    // fields treated as empty. The Where is deferred, so every later enumeration
                    // re-runs it over the sorted list.
                    documents = documents.Where(u =>    (((u.DocumentName ?? "").ToLower().Contains(searchKeyword.ToLower())) ||
                                            ((u.ContractID ?? "").ToLower().Contains(searchKeyword.ToLower())) ||
                                            ((u.ContractTitle ?? "").ToLower().Contains(searchKeyword.ToLower())) ||
                                            ((u.Description ?? "").ToLower().Contains(searchKeyword.ToLower())) ||
                                            ((u.DocumentAuthor ?? "").ToLower().Contains(searchKeyword.ToLower())) ||
                                            ((u.DocumentLanguage ?? "").ToLower().Contains(searchKeyword.ToLower())) ||
                                            ((u.DocumentLibraryName ?? "").ToLower().Contains(searchKeyword.ToLower())) ||
                                            ((u.DocumentLocation ?? "").ToLower().Contains(searchKeyword.ToLower())) ||
                                            ((u.DocumentType ?? "").ToLower().Contains(searchKeyword.ToLower())) ||
                                            ((u.DocumentUrl ?? "").ToLower().Contains(searchKeyword.ToLower())) ||
                                            ((u.Keywords ?? "").ToLower().Contains(searchKeyword.ToLower()))) 
                                            || ((u.TemplateName ?? "").ToLower().Contains(searchKeyword.ToLower()))
                                            );

                    // The second source returns documents identified by DocumentUrl; they are
                    // matched against stored records below rather than used as they come.
                    Cyvivik.eContracts365.oAuthManager.oAuthManager oAuth = new Cyvivik.eContracts365.oAuthManager.oAuthManager("");
                    List<Cyvivik.eContracts365.TableEntities.DocumentEntity> lstDocuments = oAuth.SearchDocument(accountID, searchKeyword, "");

                    if(lstDocuments != null){
                        // Entries whose DocumentUrl already appears among the local matches are
                        // removed so the concatenation holds no duplicates. Each check
                        // re-enumerates the deferred local matches.
                        if(documents.Count() > 0)
                            lstDocuments = lstDocuments.Where(u => !documents.Select(person1 => person1.DocumentUrl).Contains(u.DocumentUrl)).ToList();

                        List<Cyvivik.eContracts365.TableEntities.DocumentEntity> docList = new List<Cyvivik.eContracts365.TableEntities.DocumentEntity>();
                        Cyvivik.eContracts365.TableEntities.DocumentEntity newDoc = null;

                        foreach(Cyvivik.eContracts365.TableEntities.DocumentEntity doc in lstDocuments){
                            // Each extra result is replaced by the stored entity with the same
                            // URL. Results with no stored record, or whose record is in the
                            // recycle bin, are dropped.
                            newDoc = GetDocumentsByDocumentUrl(accountID, doc.DocumentUrl);
                            if(newDoc != null && newDoc.InRecycleBin != "Yes"){
                                docList.Add(newDoc);
                            }
                        }
                        // Concat appends the extra documents after the local matches, which is why
                        // the combined list is sorted again below.
                        documents = documents.Concat(docList);
                    }
                    
                    // ToList fixes the deferred query once and the sort puts appended and local
                    // documents into one newest-first order.
                    documents = documents.ToList().OrderByDescending(a => a.Timestamp);
                }
                // Unlike the counterparty search, the permission filter is applied here even when
                // userID is empty, and it runs whether or not a keyword was given.
                documents = GetDocumentsByPermission(accountID, userID, documents);
            }catch(Exception ex){
				if(objErrorLog == null)
					objErrorLog = new Cyvivik.eContracts365.ErrorLogManager.eContracts365ErrorLog();
                objErrorLog.LogError(ex, "DocumentManager : GetSearchedDocuments", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.Medium.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.STORAGE_HANDLER.ToString(), 
                    Cyvivik.eContracts365.ErrorLogManager.LogType.Debug.ToString(), searchKeyword, userID);
            }
            return documents;
        }
    }
}
