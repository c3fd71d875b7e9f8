/*
 * Reads and writes counterparty rows in the Azure table named "Counterparty". Each row's
 * PartitionKey is the account ID and its RowKey identifies the counterparty. The list methods
 * start from GetCounterparties, which reads through CounterpartyCache during an ASP.NET request
 * and queries the table directly otherwise. Filtering, keyword search and sorting are then applied
 * in memory, and filter strings become Dynamic LINQ predicates. Single-row reads and all writes go
 * straight to the table through the shared TableStorageHandler. Each method except the constructor
 * and Dispose catches every exception and logs it through eContracts365ErrorLog, with Low priority
 * for reads and High for writes, then returns null, the result built so far, or nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.CounterpartyManager;
using Cyvivik.eContracts365.ContractManager;
using System.Web;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.UtilityManager;
using LinqKit;
using System.Linq.Dynamic.Core;

namespace Cyvivik.eContracts365.CounterpartyManager
{
    public partial class CounterpartyManager
    {
        /// <summary>
        /// Shared handler for table access; each method that touches the table first recreates it
        /// if the field is null.
        /// </summary>
        private TableStorageHandler objTableStorage = new TableStorageHandler();
        /// <summary>
        /// Logger used by every catch block; each catch recreates it if the field is null before
        /// logging.
        /// </summary>
        private eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();

        UtilityManager.UtilityManager objUtilityManager = new UtilityManager.UtilityManager();

        /// <summary>
        /// Assigns fresh instances to the three fields, replacing the ones built by the field
        /// initializers.
        /// </summary>
        public CounterpartyManager()
        {
            // Create Instance of Counterparty Manager
            objTableStorage = new TableStorageHandler();
            objErrorLog = new eContracts365ErrorLog();
            objUtilityManager = new UtilityManager.UtilityManager();
        }

        #region Dispose
        public void Dispose()
        {
            new CounterpartyManager();
            // Releases the storage handler this instance uses for table access.
            objTableStorage.Dispose();
        }
        #endregion

        #region CounterpartyManager - get
        /// <summary>
        /// Returns the account's counterparty rows, or null if the lookup throws. The table path
        /// yields a lazy ExecuteQuery sequence, so the requests to the service run when the caller
        /// enumerates the result, after this method's try block has finished.
        /// </summary>
        public IEnumerable<CounterpartyEntity> GetCounterparties(string accountID)
        {
            IEnumerable<CounterpartyEntity> counterpartyList = null;

            try
            {
                // checking if running as a web application or not
                if (HttpContext.Current != null)
                {
                    // running as web application
                    // instantiate cache class
                    CounterpartyCache objCounterpartyCache = new CounterpartyCache();

                    // get counterparties list from cache
                    counterpartyList = objCounterpartyCache.GetCounterpartyCache(accountID);
                }
                else
                {
                    // get data from azure
                    if (objTableStorage == null)
                    {
                        objTableStorage = new TableStorageHandler();
                    }

                    // select table reference to work with
                    CloudTable table = objTableStorage.GetTableReference("Counterparty");
                    // Creates the Counterparty table when it is missing, so the query below does
                    // not fail against an absent table.
                    table.CreateIfNotExists();

                    // select all records that match the partition key
                    TableQuery<CounterpartyEntity> query = new TableQuery<CounterpartyEntity>().Where(
                        TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                    // Set counterpartyList with query result
                    counterpartyList = table.ExecuteQuery(query);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The exception is logged and not rethrown, so counterpartyList stays null and
                // callers must handle a null result.
                objErrorLog.LogError(ex, "CounterpartyManager : GetCounterparties", accountID,
                    LogPriority.Low.ToString(), ModuleType.Counterparty.ToString(), LogType.Log.ToString(),
                    new string[] { });
            }

            // Return Counterparties
            return counterpartyList;
        }
        /// <summary>
        /// Uses the same source choice as GetCounterparties but returns the ICounterpartyEntity
        /// shape. On the table path, ToList runs the query inside the try block, so service errors
        /// there are caught and logged here.
        /// </summary>
        public IEnumerable<ICounterpartyEntity> GetCounterpartiesAll(string accountID)
        {
            IEnumerable<ICounterpartyEntity> counterpartyList = null;

            try
            {
                // checking if running as a web application or not
                if (HttpContext.Current != null)
                {
                    // running as web application
                    // instantiate cache class
                    CounterpartyCache objCounterpartyCache = new CounterpartyCache();

                    // get counterparties list from cache
                    counterpartyList = objCounterpartyCache.GetICounterpartyCache(accountID);
                }
                else
                {
                    // get data from azure
                    if (objTableStorage == null)
                    {
                        objTableStorage = new TableStorageHandler();
                    }

                    // select table reference to work with
                    CloudTable table = objTableStorage.GetTableReference("Counterparty");
                    table.CreateIfNotExists();
                    
                    string finalFilter = string.Empty;
                    // This RowKey condition is ANDed with the account's PartitionKey condition
                    // into a single filter string for the query.
                    finalFilter = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.NotEqual, null);

                    // Wrap combined filter conditions;
                    finalFilter = TableQuery.CombineFilters(finalFilter, TableOperators.And,
                        TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                    // select all records that match the partition key
                    TableQuery<ICounterpartyEntity> query = new TableQuery<ICounterpartyEntity>().Where(
                        finalFilter);

                    // Set counterpartyList with query result
                    counterpartyList = table.ExecuteQuery(query).ToList();
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Failures here are logged under the GetCounterparties label, so log entries with
                // that name can come from either method.
                objErrorLog.LogError(ex, "CounterpartyManager : GetCounterparties", accountID,
                    LogPriority.Low.ToString(), ModuleType.Counterparty.ToString(), LogType.Log.ToString(),
                    new string[] { });
            }

            // Return Counterparties
            return counterpartyList;
        }
        #endregion

        /// <summary>
        /// Narrows the account's counterparties in memory: structured filters from customQuery,
        /// then a keyword search, then optional sorting. customQuery is a ';'-separated list of
        /// 'Field:v1,v2' groups; values inside a group are ORed and the groups are ANDed. Example:
        /// 'Status:Active,Pending;Country:India' becomes (Status = "Active" OR Status = "Pending")
        /// AND (Country = "India").
        /// </summary>
        public IEnumerable<CounterpartyEntity> GetFilteredCounterparty(string accountID, string searchKeyword, string customQuery, string sortBy, string orderBy)
        {
            IEnumerable<CounterpartyEntity> counterpartyList = null;
            try
            {
                // Get Counterparties
                counterpartyList = GetCounterparties(accountID);
                // finalQuery collects the ANDed groups, and fieldQuery builds the ORed conditions
                // of the current group; fieldQuery is cleared after each group.
                string finalQuery = "";
                string fieldQuery = string.Empty;

                if (!string.IsNullOrEmpty(customQuery))
                {
                    // For Selected Filters
                    foreach (var query in customQuery.Split(';'))
                    {
                        // The key is the text before the first ':' and the values are the text
                        // after the last ':'. So 'Status:a:b' filters Status on 'b', and a segment
                        // with no ':' serves as both key and value.
                        var key = query.Split(':').First();
                        foreach (var value in query.Split(':').Last().Split(','))
                        {
                            // Empty values, such as those from 'Status:' or a trailing ';', are
                            // skipped before the key is resolved, so an empty group adds nothing
                            // and raises no error. Values are not trimmed, so ' Active' matches
                            // only with its leading space.
                            if (!string.IsNullOrEmpty(value))
                            {
                                // Maps the key to the declared property name. An unknown key
                                // throws ArgumentException, which the catch logs, and the method
                                // then returns the list fetched above without any filter applied.
                                string field = GetFilterPropertyName(key);
                                // Backslashes are doubled before quotes are escaped, so the
                                // backslash added in front of a quote is not doubled again.
                                // Example: the value 12"x becomes the literal "12\"x".
                                if (string.IsNullOrEmpty(fieldQuery))
                                    fieldQuery = field + " = " + "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                                else
                                    fieldQuery = fieldQuery + " OR " + field + " = " + "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                            }
                        }

                        // A group is added only if it produced at least one condition. Each group
                        // is wrapped in parentheses so its ORs bind before the ANDs between
                        // groups.
                        if (!string.IsNullOrEmpty(fieldQuery))
                        {
                            if (string.IsNullOrEmpty(finalQuery))
                                finalQuery = "(" + fieldQuery + ")";
                            else
                                finalQuery = finalQuery + " AND " + "(" + fieldQuery + ")";
                        }
                        
                        fieldQuery = string.Empty;
                    }
                }

                // AsQueryable over the fetched rows lets Dynamic LINQ parse finalQuery against
                // CounterpartyEntity properties; the filtering runs in memory, not on the table
                // service.
                if (!string.IsNullOrEmpty(finalQuery))
                {
                    // The string is parsed as a Dynamic LINQ predicate (System.Linq.Dynamic.Core,
                    // whose string literals escape with a backslash). Backslashes and quotes inside
                    // a value are escaped, so a value cannot close the literal early.
                    counterpartyList = counterpartyList.AsQueryable().Where(finalQuery);
                }

                // Checking if string search filter is present
                if (!string.IsNullOrEmpty(searchKeyword))
                {
                    // Case-insensitive substring match on name, type, country or status. The last
                    // three are null-coalesced to empty strings, so a missing value simply fails
                    // to match. The filter is deferred and runs when the result is enumerated.
                    counterpartyList = counterpartyList.Where(u => (u.CounterpartyName.ToLower().Contains(searchKeyword.ToLower())
                        || (u.CounterpartyType ?? string.Empty).ToLower().Contains(searchKeyword.ToLower())
                        || (u.Country ?? string.Empty).ToLower().Contains(searchKeyword.ToLower())
                        || (u.Status ?? string.Empty).ToLower().Contains(searchKeyword.ToLower())));
                }

                // Checking if Sorting is present
                if (!string.IsNullOrEmpty(sortBy))
                {
                    // Sorting requires sortBy. A missing direction defaults to ascending and the
                    // direction is upper-cased, so sortBy 'CounterpartyName' with orderBy 'desc'
                    // passes 'CounterpartyName DESC' to OrderByHelper.
                    if (string.IsNullOrEmpty(orderBy))
                    {
                        orderBy = "ASC";
                    }
                    // ToList materialises the filtered sequence first, so the deferred filters
                    // above run at this point.
                    counterpartyList = OrderByHelper.OrderBy(counterpartyList.ToList(), sortBy + " " + orderBy.ToUpper());
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The search and sort arguments are logged with the error; the method returns
                // whatever counterpartyList held when the exception occurred.
                objErrorLog.LogError(ex, "CounterpartyManager : GetFilteredCounterparty", accountID,
                    LogPriority.Low.ToString(), ModuleType.Counterparty.ToString(), LogType.Log.ToString(),
                    new string[] { searchKeyword, customQuery, sortBy, orderBy });
            }
            return counterpartyList;
        }
        /// <summary>
        /// Builds customQuery predicates the same way as GetFilteredCounterparty, then applies the
        /// keyword through the scoped search helpers. On success the result is ordered newest first
        /// by Timestamp.
        /// </summary>
        public IEnumerable<CounterpartyEntity> GlobalCounterpartySearch(string accountID,
             string customQuery, string searchKeyword, string MatchExact)
        {
            IEnumerable<CounterpartyEntity> counterpartyList = null;

            try
            {
                // Get Counterparties
                counterpartyList = GetCounterparties(accountID);
                string finalQuery = "";
                string fieldQuery = string.Empty;

                if (!string.IsNullOrEmpty(customQuery))
                {
                    // For Selected Filters
                    foreach (var query in customQuery.Split(';'))
                    {
                        // Trimming the whole segment lets 'Status:Active; Country:India' work with
                        // a space after ';'. Individual values after ',' are still not trimmed.
                        var arrQuery = query.Trim().Split(':');
                        var key = arrQuery.First();
                        string value = arrQuery.Last();
                        // A group whose value part is blank or only spaces is skipped entirely, so
                        // its key is never resolved and cannot throw.
                        if (!string.IsNullOrEmpty(value.Trim()))
                        {
                            foreach (var val in value.Split(','))
                            {
                                if (!string.IsNullOrEmpty(val))
                                {
                                    // Same case-insensitive resolution as in
                                    // GetFilteredCounterparty; an unknown key throws, is logged,
                                    // and leaves the list as fetched.
                                    string field = GetFilterPropertyName(key);
                                    if (string.IsNullOrEmpty(fieldQuery))
                                        fieldQuery = field + " = " + "\"" + val.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                                    else
                                        fieldQuery = fieldQuery + " OR " + field + " = " + "\"" + val.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(fieldQuery))
                        {
                            if (string.IsNullOrEmpty(finalQuery))
                                finalQuery = "(" + fieldQuery + ")";
                            else
                                finalQuery = finalQuery + " AND " + "(" + fieldQuery + ")";
                        }
                        fieldQuery = string.Empty;
                    }
                }

                if (!string.IsNullOrEmpty(finalQuery))
                {
                    // The same Dynamic LINQ filtering as in GetFilteredCounterparty, again run in
                    // memory.
                    counterpartyList = counterpartyList.AsQueryable().Where(finalQuery);
                }

                // Checking if string search filter is present
                if (!string.IsNullOrEmpty(searchKeyword))
                {
                    // The keyword may carry a scope before ':', so 'Name:acme' splits into the
                    // parts 'Name' and 'acme', with scope 'Name'.
                    var keyword = searchKeyword.Split(':');
                    string searchScope = "";
                    // The test is on the string length, not the number of parts. Any keyword of
                    // two or more characters takes its first part as the scope, so 'acme' without
                    // ':' gets scope 'acme'. A one-character keyword keeps an empty scope and its
                    // single part.
                    if (searchKeyword.Length > 1)
                    {
                        searchScope = keyword.First();
                        // keyword is replaced by what SearchKeyword returns for MatchExact and the
                        // split parts.
                        keyword = SearchKeyword(MatchExact, keyword);
                    }
                    // SearchScope receives the scope, the processed parts, MatchExact, the raw
                    // keyword and the account together.
                    counterpartyList = SearchScope(counterpartyList, searchScope, keyword, MatchExact, searchKeyword, accountID);
                }

                // Sort the Records by TimeStamp
                counterpartyList = counterpartyList.OrderByDescending(c => c.Timestamp);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // customQuery and searchKeyword are logged with the error for reproduction.
                objErrorLog.LogError(ex, "CounterpartyManager : GlobalCounterpartySearch", accountID,
                    LogPriority.Low.ToString(), ModuleType.Counterparty.ToString(), LogType.Log.ToString(),
                    new string[] { customQuery, searchKeyword });
            }
            return counterpartyList;


        }

        /// <summary>
        /// Resolves a filter key to a public instance property of CounterpartyEntity, ignoring case
        /// and surrounding spaces, and returns its declared name, so ' status ' becomes 'Status'. A
        /// null key is treated as empty. Only real property names can therefore reach the predicate
        /// string; anything else throws ArgumentException.
        /// </summary>
        private static string GetFilterPropertyName(string key)
        {
            PropertyInfo property = typeof(CounterpartyEntity).GetProperty((key ?? string.Empty).Trim(),
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null)
                throw new ArgumentException("Unknown filter field: " + key);
            return property.Name;
        }

        /// <summary>
        /// Returns all of the account's counterparties sorted by sortBy in the orderBy direction,
        /// which defaults to ASC. The sort is skipped when the fetch returned null.
        /// </summary>
        public IEnumerable<CounterpartyEntity> GetCounterpartiesOrderBy(string accountID, string sortBy, string orderBy)
        {
            IEnumerable<CounterpartyEntity> counterpartyList = null;

            try
            {
                // Get Counterparties
                counterpartyList = GetCounterparties(accountID);

                // Checking if Sorting is present
                if (string.IsNullOrEmpty(orderBy))
                {
                    orderBy = "ASC";
                }
                if (counterpartyList != null)
                {
                    // ToList materialises the fetched rows before they are handed to OrderByHelper
                    // with the combined 'field DIRECTION' string.
                    counterpartyList = OrderByHelper.OrderBy(counterpartyList.ToList(), sortBy + " " + orderBy.ToUpper());
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "CounterpartyManager : GetCounterpartiesOrderBy", accountID,
                    LogPriority.Low.ToString(), ModuleType.Counterparty.ToString(), LogType.Log.ToString(),
                    new string[] { sortBy, orderBy });
            }
            return counterpartyList;
        }

        /// <summary>
        /// Keeps rows whose CounterpartyType equals the argument exactly (case-sensitive), ordered
        /// by CounterpartyName. A null list from GetCounterparties is returned as null.
        /// </summary>
        public IEnumerable<CounterpartyEntity> GetCounterpartiesByType(string accountID, string counterpartyType)
        {
            IEnumerable<CounterpartyEntity> counterpartyList = null;

            try
            {
                // Get Counterparties
                counterpartyList = GetCounterparties(accountID);

                if (counterpartyList != null)
                    counterpartyList = counterpartyList.Where(c => c.CounterpartyType == counterpartyType).OrderBy(a => a.CounterpartyName);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "CounterpartyManager : GetCounterpartiesByType", accountID,
                    LogPriority.Low.ToString(), ModuleType.Counterparty.ToString(), LogType.Log.ToString(),
                    new string[] { counterpartyType });
            }
            return counterpartyList;
        }

        /// <summary>
        /// Keeps rows whose Status equals the argument exactly (case-sensitive), ordered by
        /// CounterpartyName. A null list from GetCounterparties is returned as null.
        /// </summary>
        public IEnumerable<CounterpartyEntity> GetCounterpartiesByStatus(string accountID, string status)
        {
            IEnumerable<CounterpartyEntity> counterpartyList = null;

            try
            {
                // Get Counterparties
                counterpartyList = GetCounterparties(accountID);

                if (counterpartyList != null)
                    counterpartyList = counterpartyList.Where(c => c.Status == status).OrderBy(a => a.CounterpartyName);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "CounterpartyManager : GetCounterpartiesByStatus", accountID,
                    LogPriority.Low.ToString(), ModuleType.Counterparty.ToString(), LogType.Log.ToString(),
                    new string[] { status });
            }
            return counterpartyList;
        }

        /// <summary>
        /// Point lookup by PartitionKey (the account) and RowKey (the counterparty ID). Returns
        /// null when no row matches or when the lookup fails.
        /// </summary>
        public CounterpartyEntity GetCounterpartyDetail(string accountID, string counterpartyID)
        {
            CounterpartyEntity counterparty = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable counterpartyTable = objTableStorage.GetTableReference("Counterparty");
                counterpartyTable.CreateIfNotExists();

                TableQuery<CounterpartyEntity> query = new TableQuery<CounterpartyEntity>().Where(
                    TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And,
                    TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, counterpartyID)));

                IEnumerable<CounterpartyEntity> queryResult = counterpartyTable.ExecuteQuery(query);

                // PartitionKey plus RowKey identify at most one row, so the first result is the
                // row itself.
                if (queryResult.Count() > 0)
                    counterparty = queryResult.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "CounterpartyManager : GetCounterpartyDetail", accountID,
                    LogPriority.Low.ToString(), ModuleType.Counterparty.ToString(), LogType.Log.ToString(),
                    new string[] { counterpartyID });
            }

            // Return Counterparties
            return counterparty;
        }

        /// <summary>
        /// Looks up by account and CounterpartyName using exact, case-sensitive equality.
        /// CounterpartyName is not a key, so several rows can match, and the first one returned by
        /// the query is used; null means no match or a failure.
        /// </summary>
        public CounterpartyEntity GetCounterpartyDetailByName(string accountID, string counterpartyName)
        {
            CounterpartyEntity counterparty = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable counterpartyTable = objTableStorage.GetTableReference("Counterparty");
                counterpartyTable.CreateIfNotExists();

                TableQuery<CounterpartyEntity> query = new TableQuery<CounterpartyEntity>().Where(
                    TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And,
                    TableQuery.GenerateFilterCondition("CounterpartyName", QueryComparisons.Equal, counterpartyName)));

                IEnumerable<CounterpartyEntity> queryResult = counterpartyTable.ExecuteQuery(query);

                if (queryResult.Count() > 0)
                    counterparty = queryResult.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "CounterpartyManager : GetCounterpartyDetailByName", accountID,
                    LogPriority.Low.ToString(), ModuleType.Counterparty.ToString(), LogType.Log.ToString(),
                    new string[] { counterpartyName });
            }

            // Return Counterparties
            return counterparty;
        }

        /// <summary>
        /// Inserts a new counterparty under the account and overwrites any PartitionKey and RowKey
        /// already on the passed entity. The caller's object is modified, so it carries the
        /// generated RowKey after the call.
        /// </summary>
        public void CreateCounterparty(string accountID, CounterpartyEntity counterparty)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // Create new item
                counterparty.PartitionKey = accountID;
                counterparty.RowKey = objTableStorage.GenerateRowKey();

                // Create the TableOperation object that inserts the customer entity.
                TableResult result = objTableStorage.InsertItem("Counterparty", counterparty, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // On failure the entity is serialised to XML, so the log record holds the full
                // data that failed to save.
                StringWriter strWriter = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(counterparty.GetType());
                serializer.Serialize(strWriter, counterparty);

                objErrorLog.LogError(ex, "CounterpartyManager : CreateCounterparty", accountID,
                    LogPriority.High.ToString(), ModuleType.Counterparty.ToString(), LogType.Log.ToString(),
                    new string[] { strWriter.ToString() });
            }
        }

        /// <summary>
        /// Inserts the entity as given. Unlike CreateCounterparty it sets neither PartitionKey nor
        /// RowKey, so the caller must fill both beforehand.
        /// </summary>
        public void ImportCounterparty(string accountID, CounterpartyEntity counterparty)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // Create the TableOperation object that inserts the customer entity.
                TableResult result = objTableStorage.InsertItem("Counterparty", counterparty, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter strWriter = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(counterparty.GetType());
                serializer.Serialize(strWriter, counterparty);

                objErrorLog.LogError(ex, "CounterpartyManager : ImportCounterparty", accountID,
                    LogPriority.High.ToString(), ModuleType.Counterparty.ToString(), LogType.Log.ToString(),
                    new string[] { strWriter.ToString() });
            }
        }

        /// <summary>
        /// Writes the entity to the row identified by account and counterpartyID through the
        /// handler's Merge, after setting both keys on the caller's object.
        /// </summary>
        public void UpdateCounterparty(string accountID, string counterpartyID, CounterpartyEntity counterparty)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // Update existing record

                counterparty.PartitionKey = accountID;
                counterparty.RowKey = counterpartyID;
                // In Azure Table storage the '*' ETag matches any stored version, so a write sent
                // with it is not rejected by the concurrency check and overwrites changes made
                // since the row was read.
                counterparty.ETag = "*";

                objTableStorage.Merge("Counterparty", counterparty, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter strWriter = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(counterparty.GetType());
                serializer.Serialize(strWriter, counterparty);

                objErrorLog.LogError(ex, "CounterpartyManager : UpdateCounterparty", accountID,
                    LogPriority.High.ToString(), ModuleType.Counterparty.ToString(), LogType.Log.ToString(),
                    new string[] { counterpartyID, strWriter.ToString() });

            }
        }

        /// <summary>
        /// Uses the same key and ETag setup as UpdateCounterparty but calls the handler's Replace
        /// instead of Merge.
        /// </summary>
        public void ReplaceCounterparty(string accountID, string counterpartyID, CounterpartyEntity counterparty)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                counterparty.PartitionKey = accountID;
                counterparty.RowKey = counterpartyID;
                counterparty.ETag = "*";

                objTableStorage.Replace("Counterparty", counterparty, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter strWriter = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(counterparty.GetType());
                serializer.Serialize(strWriter, counterparty);

                objErrorLog.LogError(ex, "CounterpartyManager : ReplaceCounterparty", accountID,
                    LogPriority.High.ToString(), ModuleType.Counterparty.ToString(), LogType.Log.ToString(),
                    new string[] { counterpartyID, strWriter.ToString() });

            }
        }

        /// <summary>
        /// Loads the stored row first, so Delete receives the entity as read from the table. If no
        /// row matches, item is null and is passed on unchanged.
        /// </summary>
        public void DeleteCounterparty(string accountID, string counterpartyID)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // Get counterparty details to be deleted
                CounterpartyEntity item = GetCounterpartyDetail(accountID, counterpartyID);

                objTableStorage.Delete("Counterparty", item, true);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "CounterpartyManager : DeleteCounterparty", accountID,
                    LogPriority.High.ToString(), ModuleType.Counterparty.ToString(), LogType.Log.ToString(),
                    new string[] { counterpartyID });
            }
        }
    }
}
