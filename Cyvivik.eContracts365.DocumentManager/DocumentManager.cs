/*
 * Reads contract document records for an account from the ContractDocuments table in Azure Table
 * Storage and narrows them in memory by contract, creator, template, keyword, IDs or permission.
 * Most list methods build on the single-argument GetContractDocuments. Inside a web request it
 * reads the account's documents through DocCache; otherwise it queries the table by PartitionKey,
 * which holds the account ID. It then drops records flagged NotoDisplay or InRecycleBin and orders
 * the rest newest first by Timestamp. The two-argument GetContractDocuments, the table branch of
 * GetContractDocumentsWithFolder and GetDocumentDetails query the table directly, and every query
 * method catches exceptions, logs them and returns whatever it had assigned so far.
 */
#region Namespace references

using System;
using System.Linq;
using System.Collections.Generic;
using System.Web.Configuration;
using System.Web;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.Azure;
using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
#endregion

namespace Cyvivik.eContracts365.DocumentManager
{
    public partial class DocumentManager
    {
        /// <summary>
        /// Table storage handler shared by the query methods of this instance. Each method that
        /// reaches storage first recreates it if the field has been set to null, and Dispose
        /// releases it.
        /// </summary>
        TableStorageHandler objTableStorage = new TableStorageHandler();        
        /// <summary>
        /// Error logger used by every catch block in this class. Each catch block recreates it when
        /// null before logging, so logging does not itself fail on a missing logger.
        /// </summary>
        eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
        UtilityManager.UtilityManager objUtilityManager = new UtilityManager.UtilityManager();

        /// <summary>
        /// Constructor to initialize all the instances.
        /// </summary>
        public DocumentManager()
        {
           
            //instantiate Table Storage Handler
            objTableStorage = new TableStorageHandler();

            objErrorLog = new eContracts365ErrorLog();
            objUtilityManager = new UtilityManager.UtilityManager();

        }

        /// <summary>
        /// Releases the shared table storage handler held in objTableStorage.
        /// </summary>
        public void Dispose()
        {
            var documentManager = new DocumentManager();
            objTableStorage.Dispose();
        }

        #region Get SendGrid Key
        /// <summary>
        /// This function returns com.SendGrid key
        /// </summary>
        private static string SendGridKey
        {
            // Web.config appSettings take precedence. CloudConfigurationManager is consulted only
            // when the web.config entry is missing or empty, and null is returned when both
            // sources are empty.
            get
            {
                if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SendGridKey"))))
                    return Convert.ToString(WebConfigurationManager.AppSettings.Get("SendGridKey"));
                else if (!string.IsNullOrEmpty(Convert.ToString(CloudConfigurationManager.GetSetting("SendGridKey"))))
                    return CloudConfigurationManager.GetSetting("SendGridKey");
                else
                    return null;
            }
        }

        private static string SendGridPwd
        {
            // Same lookup order as SendGridKey: web.config first, then cloud configuration,
            // otherwise null.
            get
            {
                if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SendGridPwd"))))
                    return Convert.ToString(WebConfigurationManager.AppSettings.Get("SendGridPwd"));
                else if (!string.IsNullOrEmpty(Convert.ToString(CloudConfigurationManager.GetSetting("SendGridPwd"))))
                    return CloudConfigurationManager.GetSetting("SendGridPwd");
                else
                    return null;
            }
        }

        private static string SendGridServer
        {
            // Same lookup order as the other settings, but when neither source sets the server,
            // the value falls back to smtp.sendgrid.net instead of null.
            get
            {
                if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SendGridServer"))))
                    return Convert.ToString(WebConfigurationManager.AppSettings.Get("SendGridServer"));
                else if (!string.IsNullOrEmpty(Convert.ToString(CloudConfigurationManager.GetSetting("SendGridServer"))))
                    return CloudConfigurationManager.GetSetting("SendGridServer");
                else
                    return "smtp.sendgrid.net";
            }
        }

        /// <summary>
        /// This function returns com.SendGrid port
        /// </summary>
        public static string SendGridPort
        {
            // The port is returned as text, so callers must parse it. The lookup order is the same
            // as for the other settings, and null means neither source sets it.
            get
            {
                if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SendGridPort"))))
                    return Convert.ToString(WebConfigurationManager.AppSettings.Get("SendGridPort"));
                else if (!string.IsNullOrEmpty(Convert.ToString(CloudConfigurationManager.GetSetting("SendGridPort"))))
                    return CloudConfigurationManager.GetSetting("SendGridPort");
                else
                    return null;
            }
        }
               
        #endregion


        #region GetContractDocuments
        /// <summary>
        /// This method will return Document list
        /// </summary>
        /// <param name="accountID">Account ID</param>
        /// <returns>List of Cyvivik.eContracts365.TableEntities.DocumentEntity</returns>
        public IEnumerable<DocumentEntity> GetContractDocuments(string accountID)
        {
            // Stays null if an exception occurs before assignment, and null is then what the
            // caller receives.
            IEnumerable<DocumentEntity> ObjList = null;

            try
            {
                // Inside a web request, documents come from DocCache for the account. Outside one,
                // for example when no HTTP request is running, the table is queried directly.
                if (HttpContext.Current != null)
                {
                    DocCache objDocCache = new DocCache();
                    ObjList = objDocCache.GetDocCache(accountID);
                }
                else
                {
                    //instantiate Table Storage Handler
                    if (objTableStorage == null)
                    {
                        objTableStorage = new TableStorageHandler();
                    }

                    //Here GetTableReference function will return existing tables from storage if not will create new.
                    CloudTable objDocuments = objTableStorage.GetTableReference("ContractDocuments");
                    // Creates the table if it does not exist yet, so the query below does not fail
                    // on a missing table.
                    objDocuments.CreateIfNotExists();

                    //Start Search
                    TableQuery<DocumentEntity> query = new TableQuery<DocumentEntity>()
                               .Where(
                                TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID)
                            );

                    // The filter is on PartitionKey only, so every row stored for the account is
                    // fetched, including folders and recycled items. ToList runs the storage query
                    // here, inside the try block.
                    ObjList = objDocuments.ExecuteQuery(query).ToList<DocumentEntity>();
                }

               
                // The comparisons are ordinal and case-sensitive: a record with NotoDisplay "True"
                // is dropped, while one with "true" is kept. The result is a deferred query, so
                // the filter and sort run each time the caller enumerates it. This applies to both
                // the cache and the table branch.
                ObjList = ObjList.Where(d => d.NotoDisplay != "True" && d.InRecycleBin != "Yes").OrderByDescending(a => a.Timestamp);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // Logged as Critical with the account ID. The exception is not rethrown, so
                // callers see either null or the list assigned before the failure.
                objErrorLog.LogError(ex, "DocumentManager : GetContractDocuments", accountID,
                   LogPriority.Critical_5000.ToString(),
                    ModuleType.DocumentManager.ToString(),
                    LogType.FunctionCalled.ToString());
            }
            return ObjList;

        }
        #endregion
        #region GetContractDocumentsNotTagged
        /// <summary>
        /// This method will return Document list
        /// </summary>
        /// <param name="accountID">Account ID</param>
        /// <returns>List of Cyvivik.eContracts365.TableEntities.DocumentEntity</returns>
        public IEnumerable<DocumentEntity> GetContractDocumentsNotTagged(string accountID, string searchKeyword)
        {
            IEnumerable<DocumentEntity> ObjList = null;

            try
            {
               
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // Starts from the list that is already filtered and sorted, so NotoDisplay and
                // recycled documents are already excluded.
                ObjList = GetContractDocuments(accountID);
                // Repeats the recycle-bin test, then materialises the list with ToList before
                // sorting by Timestamp, newest first.
                ObjList = ObjList.Where(d => d.InRecycleBin != "Yes").ToList().OrderByDescending(a => a.Timestamp);
                if (ObjList != null)
                {
                    // Untagged means not a folder and with a ContractID of "0" or empty. A null
                    // ContractID matches neither test, so such a record is left out.
                    ObjList = ObjList.Where(v => v.IsFolder != "True" && (v.ContractID == "0" || v.ContractID == ""));

                    // A null or empty keyword skips the text search and returns every untagged
                    // document.
                    if (!string.IsNullOrEmpty(searchKeyword))
                    {
                        // Case-insensitive substring match across twelve text fields; a null
                        // field is read as empty text. For example, keyword "NDA" matches a
                        // DocumentName of "Mutual nda v2".
                        ObjList = ObjList.Where((u) => (u.DocumentName ?? "").ToLower().Contains(searchKeyword.ToLower()) ||
                                                           (u.ContractID ?? "").ToLower().Contains(searchKeyword.ToLower()) ||
                                                           (u.ContractTitle ?? "").ToLower().Contains(searchKeyword.ToLower()) ||
                                                           (u.Description ?? "").ToLower().Contains(searchKeyword.ToLower()) ||
                                                           (u.DocumentAuthor ?? "").ToLower().Contains(searchKeyword.ToLower()) ||
                                                           (u.DocumentLanguage ?? "").ToLower().Contains(searchKeyword.ToLower()) ||
                                                           (u.DocumentLibraryName ?? "").ToLower().Contains(searchKeyword.ToLower()) ||
                                                           (u.DocumentLocation ?? "").ToLower().Contains(searchKeyword.ToLower()) ||
                                                           (u.DocumentType ?? "").ToLower().Contains(searchKeyword.ToLower()) ||
                                                           (u.DocumentUrl ?? "").ToLower().Contains(searchKeyword.ToLower()) ||
                                                           (u.Keywords ?? "").ToLower().Contains(searchKeyword.ToLower()) ||
                                                           (u.TemplateName ?? "").ToLower().Contains(searchKeyword.ToLower())).ToList();

                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The keyword is passed to the log along with the account ID.
                objErrorLog.LogError(ex, "DocumentManager : GetContractDocumentsNotTagged", accountID,
                   LogPriority.Critical_5000.ToString(),
                    ModuleType.DocumentManager.ToString(),
                    LogType.FunctionCalled.ToString()
                   , searchKeyword);
            }
            return ObjList;

        }
        #endregion

        #region GetContractDocuments
        /// <summary>
        /// This method will return Document list
        /// </summary>
        /// <param name="accountID">Account ID</param>
        /// <param name="contractID">contract ID</param>
        /// <returns>List of Cyvivik.eContracts365.TableEntities.DocumentEntity</returns>
        public IEnumerable<DocumentEntity> GetContractDocuments(string accountID, string contractID)
        {
            // Null is returned if the query throws before this is assigned.
            IEnumerable<DocumentEntity> ObjList = null;
          
            try
            {
                //instantiate Table Storage Handler
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                //Here GetTableReference function will return existing tables from storage if not will create new.
                CloudTable objDocuments = objTableStorage.GetTableReference("ContractDocuments");
                // Same table setup as the single-argument overload: the table is created if
                // missing before querying.
                objDocuments.CreateIfNotExists();

                //Start Search
                TableQuery<DocumentEntity> query = new TableQuery<DocumentEntity>()
                    .Where(
                            TableQuery.CombineFilters(
                            TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                                TableOperators.And,
                                TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID)
                            )
                        );


                // The table service filters on both the account and the contract. Recycled, folder
                // and NotoDisplay rows are then removed in memory. ToList runs the query inside
                // the try block, so storage errors are caught and logged here.
                ObjList = objDocuments.ExecuteQuery(query).Where(d => d.InRecycleBin != "Yes" && d.IsFolder != "True" && d.NotoDisplay != "True").OrderByDescending(d => d.Timestamp).ToList<DocumentEntity>();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GetContractDocuments", accountID,
                   LogPriority.Critical_5000.ToString(),
                    ModuleType.DocumentManager.ToString(),
                    LogType.FunctionCalled.ToString()
                   , contractID);
            }
            return ObjList;

        }
        #endregion

        #region GetContractDocumentsWithFolder
        /// <summary>
        /// This method will return Document list
        /// </summary>
        /// <param name="accountID">Account ID</param>
        /// <param name="contractID">contract ID</param>
        /// <returns>List of Cyvivik.eContracts365.TableEntities.DocumentEntity</returns>
        public IEnumerable<DocumentEntity> GetContractDocumentsWithFolder(string accountID, string contractID)
        {
            IEnumerable<DocumentEntity> ObjList = null;

            try
            {

                // The web-request branch reads DocCache directly instead of going through
                // GetContractDocuments, so none of the NotoDisplay or recycle-bin filtering is
                // applied.
                if (HttpContext.Current != null)
                {
                    DocCache objDocCache = new DocCache();
                    ObjList = objDocCache.GetDocCache(accountID);

                    // Only ContractID is matched, so folders, recycled items and NotoDisplay items
                    // for that contract are all kept. The match is exact and case-sensitive.
                    ObjList = ObjList.Where(d => d.ContractID == contractID).ToList().OrderByDescending(a => a.Timestamp);
                }
                else
                {
                    //instantiate Table Storage Handler
                    if (objTableStorage == null)
                    {
                        objTableStorage = new TableStorageHandler();
                    }

                    //Here GetTableReference function will return existing tables from storage if not will create new.
                    CloudTable objDocuments = objTableStorage.GetTableReference("ContractDocuments");
                    objDocuments.CreateIfNotExists();

                    //Start Search
                    TableQuery<DocumentEntity> query = new TableQuery<DocumentEntity>()
                        .Where(
                                TableQuery.CombineFilters(
                                TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                                    TableOperators.And,
                                    TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID)
                                )
                            );
                    // Same server-side filter as the two-argument GetContractDocuments, but
                    // without the flag filters. Folders and recycled documents are therefore
                    // included.
                    ObjList = objDocuments.ExecuteQuery(query).OrderByDescending(d => d.Timestamp).ToList<DocumentEntity>();
                }


            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GetContractDocumentsWithFolder", accountID,
                   LogPriority.Critical_5000.ToString(),
                    ModuleType.DocumentManager.ToString(),
                    LogType.FunctionCalled.ToString()
                   , contractID);
            }
            return ObjList;

        }
        #endregion

        #region GetContractDocumentWithFilter

        /// <summary>
        /// This method will return Document list
        /// </summary>
        /// <param name="accountID">Account ID</param>
        /// <param name="UserId">UserId</param>
        /// <param name="contractID">contract ID</param>
        /// <returns>List of Cyvivik.eContracts365.TableEntities.DocumentEntity</returns>
        public IEnumerable<DocumentEntity> GetContractDocuments(string accountID, string UserId, string contractID)
        {
            IEnumerable<DocumentEntity> ObjList = null;


            try
            {
                //instantiate Table Storage Handler
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // Begins with every visible, non-recycled document of the account, newest first.
                ObjList = GetContractDocuments(accountID);

                // An empty contractID keeps documents from all contracts. Otherwise ContractID
                // must match exactly, including case.
                if (!string.IsNullOrEmpty(contractID))
                {
                    ObjList = ObjList.Where(d => d.ContractID == contractID).ToList().OrderByDescending(a => a.Timestamp);
                }

                if (!string.IsNullOrEmpty(UserId))
                {
                    // GetDocumentsByPermission receives the narrowed list, and its result replaces
                    // it. With a null or empty UserId, no permission step takes place.
                    List<DocumentEntity> PermissionDocuLst = GetDocumentsByPermission(accountID, UserId, ObjList);

                    ObjList = PermissionDocuLst;

                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GetContractDocuments", accountID,
                   LogPriority.Critical_5000.ToString(),
                    ModuleType.DocumentManager.ToString(),
                    LogType.FunctionCalled.ToString()
                   , contractID);
            }

            return ObjList;
        }
        #endregion

        #region GetDocumentByContractIdAndTemplate
        /// <summary>
        /// This method will the document details based on contract id and template name
        /// </summary>
        /// <param name="accountID">account id</param>
        /// <param name="contractID">contract id</param>
        /// <param name="templateName">template name</param>
        /// <returns>List of DocumentEntity</returns>
        public IEnumerable<DocumentEntity> GetDocumentByContractIdAndTemplate(string accountID, string contractID, string templateName)
        {
            IEnumerable<DocumentEntity> ObjList = null;


            try
            {

                // Inherits the NotoDisplay and recycle-bin filtering of the single-argument
                // overload.
                ObjList = GetContractDocuments(accountID);

                // All three conditions must hold, and the comparisons are exact. For example, a
                // TemplateName of "nda" does not match a templateName of "NDA". The recycle-bin
                // test repeats one already applied by GetContractDocuments.
                ObjList = ObjList.Where(d => d.ContractID == contractID &&
                                                                d.TemplateName == templateName &&
                                                                d.InRecycleBin != "Yes").ToList().OrderByDescending(a => a.Timestamp);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GetDocumentByContractIdAndTemplate", accountID,
                    LogPriority.Critical_5000.ToString(),
                    ModuleType.DocumentManager.ToString(),
                    LogType.FunctionCalled.ToString()
                    , contractID, templateName);
            }

            return ObjList;
        }
        #endregion

        #region GetDocumentsCreatedBy
        /// <summary>
        /// This method will return all the contract document list based on user account id
        /// </summary>
        /// <param name="accountID">accountID</param>
        /// <param name="userName">userName</param>
        /// <returns>IEnumerable<DocumentEntity></returns>
        public IEnumerable<DocumentEntity> GetDocumentsCreatedBy(string accountID, string userName)
        {
            IEnumerable<DocumentEntity> ObjList = null;

            try
            {
                ObjList = GetContractDocuments(accountID);

                // CreatedBy must equal userName exactly, including case. GetRecentDocuments
                // compares case-insensitively instead.
                ObjList = ObjList.Where(d => d.CreatedBy == userName && d.InRecycleBin != "Yes").ToList().OrderByDescending(a => a.Timestamp);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "DocumentManager : GetDocumentsCreatedBy", accountID,
                LogPriority.Critical_5000.ToString(),
                 ModuleType.DocumentManager.ToString(),
                 LogType.FunctionCalled.ToString()
                , userName);
            }
            return ObjList;

        }
        #endregion

        #region GetRecentDocuments
        /// <summary>
        /// This method will return recent document
        /// </summary>
        /// <param name="accountID">account id</param>
        /// <param name="businessAreaLocation">businessAreaLocation</param>
        /// <param name="user">user</param>
        /// <param name="noOfItem">Number of Item</param>
        /// <returns>List of DocumentEntity</returns>
        public IEnumerable<DocumentEntity> GetRecentDocuments(string accountID, string businessAreaLocation, string user, int noOfItem)
        {
            IEnumerable<DocumentEntity> ObjList = null;

            try
            {

                // Starts from the account's visible documents, already sorted newest first.
                ObjList = GetContractDocuments(accountID);


                // The user match ignores case, so a CreatedBy of "User1" matches a user of
                // "user1". Each record's CreatedBy is lowered here, and ToList runs the filter
                // immediately inside the try block.
                ObjList = ObjList.Where(d => d.CreatedBy.ToLower() == user.ToLower() && d.InRecycleBin != "Yes").ToList().OrderByDescending(a => a.Timestamp);


                // An empty businessAreaLocation keeps all areas. Otherwise BusinessAreaPath must
                // equal it exactly.
                if (!string.IsNullOrEmpty(businessAreaLocation))
                    ObjList = ObjList.Where(d => d.BusinessAreaPath == businessAreaLocation).ToList().OrderByDescending(a => a.Timestamp);

                // Zero means no limit. For example, noOfItem 5 with 12 matching documents returns
                // the five newest. A negative value makes Take return an empty sequence.
                if (noOfItem != 0)
                {
                    ObjList = ObjList.Take(noOfItem);
                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // All four arguments are logged, with noOfItem converted to text.
                objErrorLog.LogError(ex, "DocumentManager : GetRecentDocuments", accountID,
                    LogPriority.Critical_5000.ToString(),
                    ModuleType.DocumentManager.ToString(),
                    LogType.FunctionCalled.ToString()
                    , businessAreaLocation, user, Convert.ToString(noOfItem));
            }

            return ObjList;
        }
        #endregion

        #region GetDocumentDetails
        /// <summary>
        /// This method will return the Document Details
        /// </summary>
        /// <param name="accountID">accountID</param>
        /// <param name="documentID">documentID</param>
        /// <returns></returns>
        public DocumentEntity GetDocumentDetails(string accountID, string documentID)
        {
            IEnumerable<DocumentEntity> dataSource = null;
            // Stays null when no row matches or when the lookup throws.
            DocumentEntity objDocEn = null;
            try
            {
                //instantiate Table Storage Handler
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                //Here GetTableReference function will return existing tables from storage if not will create new.
                CloudTable objDocuments = objTableStorage.GetTableReference("ContractDocuments");
                // The table is created if missing, as in the other direct-table methods.
                objDocuments.CreateIfNotExists();

                //Start Search
                TableQuery<DocumentEntity> query = new TableQuery<DocumentEntity>()
                            .Where(
                                TableQuery.CombineFilters(
                                TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                                    TableOperators.And,
                                TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, documentID)
                               )
                            );

                // PartitionKey plus RowKey identifies at most one row, so this is a point lookup
                // rather than a scan of the account.
                dataSource = objDocuments.ExecuteQuery(query).ToList<DocumentEntity>();

                // Returns null when no row matches. No flag filter is applied, so recycled or
                // NotoDisplay documents are still returned by ID.
                objDocEn = dataSource.FirstOrDefault();


            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "DocumentManager : GetDocumentDetails", accountID,
                LogPriority.Critical_5000.ToString(),
                 ModuleType.DocumentManager.ToString(),
                 LogType.FunctionCalled.ToString()
                , documentID);
            }

            return objDocEn;
        }
        #endregion

        #region GetDocumentsByIDs
        /// <summary>
        /// This method is to get Document information by document id
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="documentIDs"></param>
        public IEnumerable<DocumentEntity> GetDocumentsByIDs(string accountID, string documentIDs)
        {
            IEnumerable<DocumentEntity> dataSource = null;
            try
            {

                //instantiate Table Storage Handler
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

               

                // A null or empty documentIDs returns null without reading any documents.
                if (!string.IsNullOrEmpty(documentIDs))
                {
                    // Uses the single-argument overload, so only visible, non-recycled documents
                    // can be selected by ID.
                    dataSource = GetContractDocuments(accountID);
                    // Count enumerates the deferred list once. When the account has no documents,
                    // that empty sequence is returned unchanged.
                    if(dataSource.Count() > 0)
                    {
                        // IDs are separated by semicolons. Pieces are trimmed before empty pieces
                        // are dropped, so a piece made only of spaces is ignored.
                        var documentIDArr = documentIDs.Split(';').Select(ut => ut.Trim()).Where(u => !string.IsNullOrEmpty(u)).ToArray();
                        // This is an equality test. For example, an ID of "12" selects only
                        // RowKey "12".
                        dataSource = dataSource.Where((u) => documentIDArr.Any(val => u.RowKey == val));
                    }

                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "DocumentManager : GetDocumentsByIDs", accountID,
                         LogPriority.Critical_5000.ToString(),
                         ModuleType.DocumentManager.ToString(),
                         LogType.FunctionCalled.ToString()
                         , documentIDs);
            }

            // The ID filter is deferred: it runs when the caller enumerates the result and again
            // on every further enumeration.
            return dataSource;
        }
        #endregion
    }
}
