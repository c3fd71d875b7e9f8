/*
 * Fetches the request rows for one account from the Azure "Requests" table and narrows them in
 * stages. A server-side filter is built from the account, the recycle-bin flag, an optional
 * business area and an optional custom query. The keyword search, the permission check through
 * GetRequestsByPermission and the sorting are then applied in memory. The storage handler and
 * error logger are shared fields that are created on first use. Any exception is logged rather
 * than thrown.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.StorageHandler;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using LinqKit;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.Azure;
using Cyvivik.eContracts365.CacheManager;
using Microsoft.WindowsAzure.Storage.Table.Queryable;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using static Cyvivik.eContracts365.StorageHandler.TableStorageHandler;

namespace Cyvivik.eContracts365.RequestManager
{
    public partial class RequestManager
    {
        public IEnumerable<RequestEntity> GetFilteredRequestsUpdated(string accountID, string businessAreaPath, string userID, string userName, string searchKeyword, string customQuery, string sortBy, string orderBy)
        {
            IEnumerable<RequestEntity> obj = null;

            try
            {
                // The storage handler is a shared field, created only if no earlier call has set
                // it.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var tableReference = objTableStorage.GetTableReference("Requests");
                // Creates the table when it does not exist yet, so the query below can still run.
                tableReference.CreateIfNotExists();

                string accountIDFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // Rows whose InRecycleBin value is "Yes" are excluded.
                accountIDFilter = TableQuery.CombineFilters(accountIDFilter, TableOperators.And, TableQuery.GenerateFilterCondition("InRecycleBin", QueryComparisons.NotEqual, "Yes"));

                // An empty businessAreaPath or the value "All" means no business-area restriction.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                    accountIDFilter = TableQuery.CombineFilters(accountIDFilter, TableOperators.And, TableQuery.GenerateFilterCondition("BusinessAreaPath", QueryComparisons.Equal, businessAreaPath));

                // tempFilter collects the OR of one custom-query entry's values, and
                // combinedFilter joins the entries with AND.
                string tempFilter = string.Empty;
                string combinedFilter = string.Empty;

                #region To handle custom query string                
                if (!string.IsNullOrEmpty(customQuery))
                {
                    // Entries look like "Column:v1,v2;Column2:v3". For example,
                    // "Status:Open,Closed;RequestType:NDA" becomes (Status eq 'Open' or Status eq
                    // 'Closed') and RequestType eq 'NDA'.
                    string[] arrCustomQueryKeys = customQuery.Split(';');
                    foreach (var temp in arrCustomQueryKeys)
                    {
                        string strTableColumn = temp.Split(':').First();
                        // An entry is skipped when its column name holds any character other than
                        // a letter, a digit or an underscore.
                        if (!strTableColumn.All(c => char.IsLetterOrDigit(c) || c == '_'))
                            continue;
                        var arrCustomQueryValues = temp.Split(':').Last().Split(',');
                        foreach (var tmpValue in arrCustomQueryValues)
                        {
                            if (!string.IsNullOrEmpty(tmpValue))
                            {
                                if (string.IsNullOrEmpty(tempFilter))
                                {
                                    tempFilter = TableQuery.GenerateFilterCondition(strTableColumn, QueryComparisons.Equal, tmpValue);
                                }
                                else
                                {
                                    tempFilter = TableQuery.CombineFilters(tempFilter, TableOperators.Or, TableQuery.GenerateFilterCondition(strTableColumn, QueryComparisons.Equal, tmpValue));
                                }
                            }
                        }
                        // If every value in an entry is empty, tempFilter stays empty and that
                        // entry is left out of the filter.
                        if (string.IsNullOrEmpty(combinedFilter))
                        {
                            combinedFilter = tempFilter;
                        }
                        else if (!string.IsNullOrEmpty(tempFilter))
                        {
                            combinedFilter = TableQuery.CombineFilters(combinedFilter, TableOperators.And, tempFilter);
                        }
                        // Reset so the next entry starts its own OR group.
                        tempFilter = string.Empty;
                    }
                    // If every entry was skipped or empty, only the account filter is used.
                    // Otherwise the custom conditions are ANDed onto it.
                    combinedFilter = string.IsNullOrEmpty(combinedFilter) ? accountIDFilter : TableQuery.CombineFilters(accountIDFilter, TableOperators.And, combinedFilter);
                }
                else
                {
                    combinedFilter = accountIDFilter;
                }
                #endregion

                // The filter string is sent to Table Storage, so only matching rows are fetched.
                var query = new TableQuery<RequestEntity>().Where(combinedFilter);

                obj = tableReference.ExecuteQuery(query);

                #region Filter by Search Keyword
                if (!string.IsNullOrEmpty(searchKeyword))
                {
                    // The keyword match ignores case and is done in memory after the fetch. A null
                    // in any of the searched fields is treated as empty text.
                    obj = from u in obj
                          where (u.RequestTitle ?? string.Empty).ToLower().Contains(searchKeyword.ToLower()) ||
                          (u.Description ?? string.Empty).ToLower().Contains(searchKeyword.ToLower()) ||
                          (u.RequestType ?? string.Empty).ToLower().Contains(searchKeyword.ToLower()) ||
                          (u.ContractArea ?? string.Empty).ToLower().Contains(searchKeyword.ToLower()) ||
                          (u.Status ?? string.Empty).ToLower().Contains(searchKeyword.ToLower()) ||
                          (u.ContractArea ?? string.Empty).ToLower().Contains(searchKeyword.ToLower()) 
                          select u;
                }
                #endregion

                #region Filter by Logged In User's permission
                // The permission filter runs only when a userID is given. Without one, the results
                // are not limited by user.
                if (!string.IsNullOrEmpty(userID))
                {
                    obj = GetRequestsByPermission(accountID, userID, obj);
                }
                #endregion                

                #region To Sort in Table Storage                
                // Sorting happens only when sortBy is given, and a missing orderBy defaults to
                // ascending.
                if (!string.IsNullOrEmpty(sortBy))
                {
                    if (string.IsNullOrEmpty(orderBy))
                    {
                        orderBy = "ASC";
                    }
                    // The results are materialized first and then sorted in memory with a text
                    // expression. For example, sortBy "Status" with orderBy "desc" gives "Status
                    // DESC".
                    obj = obj.ToList().OrderBy(sortBy + " " + orderBy.ToUpper());                    
                }
                #endregion
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                // Logs the failure with every input value, so the call can be traced.
                objErrorLog.LogError(ex, "RequestManager : GetFilteredRequestsUpdated", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.Low.ToString(), Cyvivik.eContracts365.ErrorLogManager.ModuleType.Request.ToString(), Cyvivik.eContracts365.ErrorLogManager.LogType.HandledException.ToString(), new string[] { businessAreaPath, userID, userName, searchKeyword, customQuery, sortBy, orderBy });                
            }
            // Returns null if the failure came before the query ran. Otherwise it returns whatever
            // obj held when the exception was thrown.
            return obj;
        }
    }
}
