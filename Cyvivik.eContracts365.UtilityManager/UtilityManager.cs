/*
 * Reads tenant-scoped rows from Azure Table Storage, walks a business-area tree, parses a contract
 * type's XML field definitions, converts text to and from hex, and sends HTML mail through an
 * authenticated SMTP relay. Storage reads filter on PartitionKey equal to the account or tenant
 * ID. Inside a web request, reads of the ContractDocuments and Contracts tables are answered from
 * per-account in-memory caches instead, and Dynamic LINQ filters them. Each mail method copies one
 * of the static HTML templates at the end of the class, swaps its header and footer cells by exact
 * string match, and fills {0} with the body, {1} with the recipient and {2} with the date through
 * string.Format; a mail method sends nothing when the SMTP user name or password setting is empty.
 * Each instance owns one table handler and one error logger. Most public methods catch every
 * exception, log it and return null, a default or a partial result, so callers check results
 * rather than catch.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using System.Net;
using System.Net.Mail;
using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using System.Text;
using System.Linq.Dynamic.Core;
using Microsoft.Azure;
using System.IO;
using System.Net.Mime;
using System.Dynamic;
using Microsoft.WindowsAzure.Storage.Blob;


namespace Cyvivik.eContracts365.UtilityManager
{
    /// <summary>
    /// The storage handler and error logger are per instance. The mail settings and HTML templates
    /// are static and shared by all instances.
    /// </summary>
    public class UtilityManager
    {
        #region Sendgrid key, password, server and port
        /// <summary>
        /// SMTP user name for the relay. A non-empty web.config appSettings value takes precedence
        /// over CloudConfigurationManager. The property returns null when neither source has a
        /// value, and every send method then returns without sending or logging. The value is
        /// looked up on each access and nothing is cached here.
        /// </summary>
        public static string SendGridKey
        {
            get
            {
                // AppSettings.Get returns a string, and the string overload of Convert.ToString
                // passes null through unchanged. IsNullOrEmpty therefore treats a missing key and
                // a blank key alike, and both fall through to the cloud setting.
                if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SendGridKey"))))
                    return Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SendGridKey"));
                else if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SendGridKey")))
                    return CloudConfigurationManager.GetSetting("SendGridKey");
                else
                    return null;
            }
        }
        /// <summary>
        /// SMTP password, resolved in the same order as SendGridKey. This value and SendGridKey
        /// must both be non-empty for any mail to go out.
        /// </summary>
        public static string SendGridPwd
        {
            get
            {
                if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SendGridPwd"))))
                    return Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SendGridPwd"));
                else if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SendGridPwd")))
                    return CloudConfigurationManager.GetSetting("SendGridPwd");
                else
                    return null;
            }
        }
        /// <summary>
        /// Host name for SmtpClient. Unlike the other three settings it never returns null: it
        /// falls back to the public SendGrid SMTP host when neither source is set.
        /// </summary>
        public static string SendGridServer
        {
            get
            {
                if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SendGridServer"))))
                    return Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SendGridServer"));
                else if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SendGridServer")))
                    return CloudConfigurationManager.GetSetting("SendGridServer");
                else
                    return "smtp.sendgrid.net";
            }
        }
        /// <summary>
        /// The port stays a string. Send methods parse it with Convert.ToInt32 only when it is
        /// non-empty, so null leaves SmtpClient on its default port 25. A non-numeric value throws
        /// FormatException inside the send method, which logs the exception and sends nothing.
        /// </summary>
        public static string SendGridPort
        {
            get
            {
                if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SendGridPort"))))
                    return Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SendGridPort"));
                else if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SendGridPort")))
                    return CloudConfigurationManager.GetSetting("SendGridPort");
                else
                    return null;
            }
        }
        #endregion

        #region " Global Variable "
        /// <summary>
        /// Logger used by every catch block. The null checks before each LogError call recreate it
        /// if the field is ever cleared.
        /// </summary>
        eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
        /// <summary>
        /// Turns a table name into a CloudTable reference for every direct storage read below.
        /// Methods recreate it the same way if it is null.
        /// </summary>
        TableStorageHandler objTableStorage = new TableStorageHandler();
        #endregion

        #region " Constructor "
        /// <summary>
        /// Builds both helpers again after the field initialisers have run, so each instance starts
        /// with fresh, non-null ones.
        /// </summary>
        public UtilityManager()
        {
            objTableStorage = new TableStorageHandler();
            objErrorLog = new eContracts365ErrorLog();
        }

        #endregion

        /// <summary>
        /// Returns one account's rows whose named column equals the value. In a web request,
        /// ContractDocuments and Contracts are read from per-account caches and filtered in memory.
        /// Every other table, and every table when there is no request, is queried in storage with
        /// PartitionKey equal to accountID AND the column equal to the value. Both paths compare
        /// strings exactly and case-sensitively. Null means an exception was logged; no match gives
        /// an empty sequence.
        /// </summary>
        public IEnumerable<T> GetEntities<T>(string accountID, string tableName, string column, string columnValue) where T : TableEntity, new()
        {
            try
            {
                IEnumerable<T> TableCollection = null;

                // HttpContext.Current is null off request threads, so scheduled or background
                // callers always take the storage path in the else branch.
                if (HttpContext.Current != null)
                {
                    // Table names match exactly. Any other spelling or casing falls through to the
                    // storage query.
                    if (tableName == "ContractDocuments")
                    {
                        DocCache objDocCache = new DocCache();
                        // T must be the cache's element type. Any other T makes the cast below
                        // throw InvalidCastException, which is logged, and the method returns
                        // null.
                        var _DocCache = objDocCache.GetDocCache(accountID);
                        var _result = _DocCache.AsQueryable();
                        // Dynamic LINQ parses the column name as a property of the cached type and
                        // binds columnValue to @0. For example, column "Status" with value
                        // "Active" becomes x => x.Status == "Active". An unknown column name
                        // throws a parse error, which is caught. ToList runs the filter at this
                        // point.
                        _DocCache = _result.Where(column + " = @0", columnValue).ToList();
                        TableCollection = (IEnumerable<T>)_DocCache;
                    }
                    else if (tableName == "Contracts")
                    {
                        ContractCache objContractCache = new ContractCache();
                        var _ContractCache = objContractCache.GetContractCache(accountID);
                        var _result = _ContractCache.AsQueryable();
                        // There is no ToList here, unlike the document branch. The filter stays
                        // deferred and runs against the cached collection each time the caller
                        // enumerates the result.
                        _ContractCache = _result.Where(column + " = @0", columnValue);
                        TableCollection = (IEnumerable<T>)_ContractCache;
                    }
                    else
                    {
                        if (objTableStorage == null)
                            objTableStorage = new TableStorageHandler();
                        CloudTable cloudTable = objTableStorage.GetTableReference(tableName);
                        // Server-side filter: PartitionKey limits the rows to the account, and the
                        // second condition compares the named property. GenerateFilterCondition
                        // writes the value as a string literal, so only a property stored as a
                        // string can match.
                        TableQuery<T> query = new TableQuery<T>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition(column, QueryComparisons.Equal, columnValue)));
                        // ExecuteQuery is lazy and fetches pages as the caller enumerates, and the
                        // identity Select keeps it lazy. The storage round trips therefore happen
                        // after this method returns, outside its try.
                        TableCollection = cloudTable.ExecuteQuery(query).Select(ent => ent);
                    }

                    return TableCollection;
                }
                else
                {
                    // Same storage query as the default request branch. Without a request context
                    // it is used for every table, including the two cached ones.
                    if (objTableStorage == null)
                        objTableStorage = new TableStorageHandler();
                    CloudTable cloudTable = objTableStorage.GetTableReference(tableName);
                    TableQuery<T> query = new TableQuery<T>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition(column, QueryComparisons.Equal, columnValue)));
                    TableCollection = cloudTable.ExecuteQuery(query).Select(ent => ent);

                    return TableCollection;
                }
            }
            catch (Exception ex)
            {
                // Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                // Logged as critical under the account ID. The caller gets null, which differs
                // from the empty sequence returned when nothing matches.
                objErrorLog.LogError(ex, "UtilityManager : GetEntities", accountID, LogPriority.Critical.ToString(), "Utility", LogType.DisplayIssue.ToString(), new string[] { });
                return null;
            }
        }

        /// <summary>
        /// Returns every row in one account's partition, routed like GetEntities. In a web request,
        /// the two cached tables return the account's whole cached collection without any filter.
        /// Other tables, and every call made outside a request, query PartitionKey equal to
        /// accountID in storage.
        /// </summary>
        public IEnumerable<T> GetEntitiesByAccountID<T>(string accountID, string tableName) where T : TableEntity, new()
        {
            try
            {
                IEnumerable<T> TableCollection = null;

                if (HttpContext.Current != null)
                {
                    if (tableName == "ContractDocuments")
                    {
                        DocCache objDocCache = new DocCache();
                        var _DocCache = objDocCache.GetDocCache(accountID);
                        // No filter is applied: the per-account cache is returned as it is, cast
                        // to IEnumerable<T>. The cast fails and yields null after logging when T
                        // is not the cache's element type.
                        TableCollection = (IEnumerable<T>)_DocCache;
                    }
                    else if (tableName == "Contracts")
                    {
                        ContractCache objContractCache = new ContractCache();
                        var _ContractCache = objContractCache.GetContractCache(accountID);
                        TableCollection = (IEnumerable<T>)_ContractCache;
                    }
                    else
                    {
                        if (objTableStorage == null)
                            objTableStorage = new TableStorageHandler();
                        CloudTable cloudTable = objTableStorage.GetTableReference(tableName);
                        // Only the partition is filtered, so the result is every row the account
                        // has in this table, in RowKey order as storage returns them.
                        TableQuery<T> query = new TableQuery<T>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                        TableCollection = cloudTable.ExecuteQuery(query).Select(ent => ent);
                    }

                    return TableCollection;
                }
                else
                {
                    if (objTableStorage == null)
                        objTableStorage = new TableStorageHandler();
                    CloudTable cloudTable = objTableStorage.GetTableReference(tableName);
                    TableQuery<T> query = new TableQuery<T>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                    TableCollection = cloudTable.ExecuteQuery(query).Select(ent => ent);

                    return TableCollection;
                }
            }
            catch (Exception ex)
            {
                // Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "UtilityManager : GetEntitiesByAccountID", accountID, LogPriority.Critical.ToString(), "Utility", LogType.DisplayIssue.ToString(), new string[] { });
                // Null only after a logged exception. An account with no rows gives an empty
                // sequence.
                return null;
            }
        }

        /// <summary>
        /// Every row of the table whose RowKey is the given ID, in any account (partition).
        /// </summary>
        public IEnumerable<T> GetEntityByID<T>(string tableName, string rowKey) where T : TableEntity, new()
        {
            // The RowKey filter has no PartitionKey condition, so storage has to look across every
            // partition. ToList runs the whole query here, so a storage failure is caught below
            // rather than surfacing while the caller enumerates.
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();
                CloudTable cloudTable = objTableStorage.GetTableReference(tableName);
                TableQuery<T> query = new TableQuery<T>().Where(TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, rowKey));
                return cloudTable.ExecuteQuery(query).ToList();
            }
            catch (Exception ex)
            {
                // Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                // No account is known, so the table name and row key go into the log details
                // instead.
                objErrorLog.LogError(ex, "UtilityManager : GetEntityByID", "", LogPriority.Critical.ToString(), "Utility", LogType.DisplayIssue.ToString(), new string[] { tableName, rowKey });
                return null;
            }
        }

        /// <summary>
        /// Returns the first row of the account whose column equals the value, using FirstOrDefault
        /// on the same routing as GetEntities. A reference T gives null both when nothing matches
        /// and when an exception is logged, so callers cannot tell the two cases apart.
        /// </summary>
        public T GetSingleEntity<T>(string accountID, string tableName, string column, string columnValue) where T : TableEntity, new()
        {
            try
            {
                // FirstOrDefault overwrites this placeholder in every branch, so a miss returns
                // null and never an empty new entity.
                T SingleEntity = new T();

                if (HttpContext.Current != null)
                {
                    if (tableName == "ContractDocuments")
                    {
                        DocCache objDocCache = new DocCache();
                        var _DocCache = objDocCache.GetDocCache(accountID);
                        var _result = _DocCache.AsQueryable();
                        // The filter stays deferred, and FirstOrDefault stops at the first cached
                        // match. Two cached rows with Status "Active" return whichever comes first
                        // in cache order.
                        _DocCache = _result.Where(column + " = @0", columnValue);
                        IEnumerable<T> TableCollection = (IEnumerable<T>)_DocCache;
                        SingleEntity = TableCollection.FirstOrDefault();
                    }
                    else if (tableName == "Contracts")
                    {
                        ContractCache objContractCache = new ContractCache();
                        var _ContractCache = objContractCache.GetContractCache(accountID);
                        var _result = _ContractCache.AsQueryable();
                        _ContractCache = _result.Where(column + " = @0", columnValue);
                        IEnumerable<T> TableCollection = (IEnumerable<T>)_ContractCache;
                        SingleEntity = TableCollection.FirstOrDefault();
                    }
                    else
                    {
                        if (objTableStorage == null)
                            objTableStorage = new TableStorageHandler();
                        CloudTable cloudTable = objTableStorage.GetTableReference(tableName);
                        TableQuery<T> query = new TableQuery<T>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition(column, QueryComparisons.Equal, columnValue)));
                        // FirstOrDefault stops enumerating at the first matching row. When several
                        // rows match, the one earliest in RowKey order within the partition wins.
                        SingleEntity = cloudTable.ExecuteQuery(query).FirstOrDefault();
                    }

                    return SingleEntity;
                }
                else
                {
                    if (objTableStorage == null)
                        objTableStorage = new TableStorageHandler();
                    CloudTable cloudTable = objTableStorage.GetTableReference(tableName);
                    TableQuery<T> query = new TableQuery<T>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition(column, QueryComparisons.Equal, columnValue)));
                    IEnumerable<T> TableCollection = cloudTable.ExecuteQuery(query).Select(ent => ent);
                    SingleEntity = TableCollection.FirstOrDefault();

                    return SingleEntity;
                }
            }
            catch (Exception ex)
            {
                // Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "UtilityManager : GetSingleEntity", accountID, LogPriority.Critical.ToString(), "Utility", LogType.DisplayIssue.ToString(), new string[] { });
                // default(T) is null, because T is constrained to the TableEntity class.
                return default(T);
            }
        }

        /// <summary>
        /// Returns any one row of the account. For the two cached tables in a web request this is
        /// the first cached item; otherwise it is the partition's first row in storage, which has
        /// the lowest RowKey. Returns null when the account has no rows or after a logged error.
        /// </summary>
        public T GetSingleEntityByAccountID<T>(string accountID, string tableName) where T : TableEntity, new()
        {
            try
            {
                T SingleEntity = new T();

                if (HttpContext.Current != null)
                {
                    if (tableName == "ContractDocuments")
                    {
                        DocCache objDocCache = new DocCache();
                        var _DocCache = objDocCache.GetDocCache(accountID);
                        IEnumerable<T> TableCollection = (IEnumerable<T>)_DocCache;
                        SingleEntity = TableCollection.FirstOrDefault();
                    }
                    else if (tableName == "Contracts")
                    {
                        ContractCache objContractCache = new ContractCache();
                        var _ContractCache = objContractCache.GetContractCache(accountID);
                        IEnumerable<T> TableCollection = (IEnumerable<T>)_ContractCache;
                        SingleEntity = TableCollection.FirstOrDefault();
                    }
                    else
                    {
                        if (objTableStorage == null)
                            objTableStorage = new TableStorageHandler();
                        CloudTable cloudTable = objTableStorage.GetTableReference(tableName);
                        TableQuery<T> query = new TableQuery<T>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                        SingleEntity = cloudTable.ExecuteQuery(query).FirstOrDefault();
                    }

                    return SingleEntity;
                }
                else
                {
                    if (objTableStorage == null)
                        objTableStorage = new TableStorageHandler();
                    CloudTable cloudTable = objTableStorage.GetTableReference(tableName);
                    TableQuery<T> query = new TableQuery<T>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                    IEnumerable<T> TableCollection = cloudTable.ExecuteQuery(query).Select(ent => ent);
                    SingleEntity = TableCollection.FirstOrDefault();

                    return SingleEntity;
                }
            }
            catch (Exception ex)
            {
                // Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "UtilityManager : GetSingleEntityByAccountID", accountID, LogPriority.Critical.ToString(), "Utility", LogType.DisplayIssue.ToString(), new string[] { });
                return default(T);
            }
        }

        /// <summary>
        /// Returns the account's users sorted by UserName, optionally keeping only those whose
        /// ';'-separated UserRoleSetting contains Role. Both sides are lower-cased, but only Role
        /// is trimmed. For example, "Admin;Legal" matches Role " legal ", while the segments of
        /// "Admin; Legal" are "admin" and " legal", and the second does not match. An empty Role
        /// returns every user.
        /// </summary>
        public IEnumerable<UsersEntity> GetUsersByRole(string accountID, string Role)
        {
            IEnumerable<UsersEntity> objUsersEntity = null;
            try
            {
                // If GetEntitiesByAccountID failed and returned null, OrderBy throws here and the
                // catch logs it, so the method returns null. Sorting and role filtering are both
                // deferred until the caller enumerates.
                objUsersEntity = GetEntitiesByAccountID<UsersEntity>(accountID, "Users").OrderBy(a => a.UserName);
                if (!string.IsNullOrEmpty(Role))
                    objUsersEntity = objUsersEntity.Where(x => x.UserRoleSetting.ToLower().Split(';').Contains(Role.ToLower().Trim()));
            }
            catch (Exception ex)
            {
                // Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                // Uses the short LogError overload, which records only the exception, label and
                // account ID.
                objErrorLog.LogError(ex, "UtilityManager : GetUsersByRole", accountID, "");
            }
            return objUsersEntity;
        }

        /// <summary>
        /// Returns the tenant's top-level area with exactly this name, where top-level means
        /// ParentBusinessAreaID is "0". A sub-area with the same name is excluded by that third
        /// condition. Returns null when nothing matches or after a logged error.
        /// </summary>
        public BusinessAreasEntity GetContractAreaDetailsByName(string tenantID, string contractAreaName)
        {
            BusinessAreasEntity objBusinessAreaEntity = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();
                CloudTable cloudTable = objTableStorage.GetTableReference("BusinessAreas");
                // Creates the table when it does not exist, so a new tenant gets an empty result
                // instead of a not-found error. This costs a storage call on every invocation.
                cloudTable.CreateIfNotExists();
                // This condition matches the tenant's partition; the row key is not involved.
                string rowKeyComponent = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);
                string propertyComponent = TableQuery.GenerateFilterCondition("BusinessAreaName", QueryComparisons.Equal, contractAreaName);
                string operatorComponent = TableQuery.CombineFilters(rowKeyComponent, TableOperators.And, propertyComponent);
                // Adds a third AND, so the filter reads (partition and name) and
                // ParentBusinessAreaID equal to "0".
                operatorComponent = TableQuery.CombineFilters(operatorComponent, TableOperators.And, TableQuery.GenerateFilterCondition("ParentBusinessAreaID", QueryComparisons.Equal, "0"));
                TableQuery<BusinessAreasEntity> query = new TableQuery<BusinessAreasEntity>().Where(operatorComponent);
                IEnumerable<BusinessAreasEntity> queryResultCollection = cloudTable.ExecuteQuery(query);
                // When several top-level areas share the name, the first in RowKey order is
                // returned.
                if (queryResultCollection.Count() > 0)
                    objBusinessAreaEntity = queryResultCollection.FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "UtilityManager : GetContractAreaDetailsByName", tenantID, LogPriority.High.ToString(), ModuleType.MetadataSettings.ToString(), LogType.DisplayIssue.ToString(), new string[] { contractAreaName });
            }
            return objBusinessAreaEntity;
        }

        /// <summary>
        /// Finds a business area by name beneath a named top-level contract area. The method first
        /// looks up the root named contractAreaName with parent "0", then returns the first
        /// descendant at any depth named businessAreaName. For example, with root "Sales" above
        /// "EMEA" above "UK", ("UK", "Sales") returns the UK area. The root itself is never
        /// returned, even when the two names are equal.
        /// </summary>
        public BusinessAreasEntity GetBusinessAreaDetailsByName(string tenantID, string businessAreaName, string contractAreaName)
        {
            BusinessAreasEntity objBusinessAreaEntity = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();
                CloudTable cloudTable = objTableStorage.GetTableReference("BusinessAreas");
                cloudTable.CreateIfNotExists();

                // Storage filters only tenant and name. The parent check runs in memory on the
                // next lines.
                TableQuery<BusinessAreasEntity> query = new TableQuery<BusinessAreasEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), TableOperators.And, TableQuery.GenerateFilterCondition("BusinessAreaName", QueryComparisons.Equal, contractAreaName)));
                IEnumerable<BusinessAreasEntity> queryResultCollection = cloudTable.ExecuteQuery(query);
                if (queryResultCollection.Count() > 0)
                    objBusinessAreaEntity = queryResultCollection.Where(c => c.ParentBusinessAreaID == "0").FirstOrDefault();
                // Without a root there is nothing to search beneath, so the method returns null.
                if (objBusinessAreaEntity != null)
                {
                    List<BusinessAreasEntity> objBusinessAreaDetails;
                    // Loads the root's entire subtree depth-first, with one storage query per
                    // area. The first match is therefore the first in visiting order, not the
                    // shallowest. With children A (holding X) and a sibling B also named X, the
                    // result is A's child X, because it is visited before B.
                    objBusinessAreaDetails = GetChildBusinessAreasListEntity(tenantID, objBusinessAreaEntity.RowKey);
                    // The name comparison is exact and case-sensitive. The result is null when no
                    // descendant matches.
                    objBusinessAreaEntity = objBusinessAreaDetails.FirstOrDefault(a => a.BusinessAreaName == businessAreaName);
                }
            }
            catch (Exception ex)
            {
                // Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "UtilityManager : GetBusinessAreaDetailsByName", tenantID, LogPriority.High.ToString(), ModuleType.MetadataSettings.ToString(), LogType.DisplayIssue.ToString(), new string[] { businessAreaName, contractAreaName });
            }
            return objBusinessAreaEntity;
        }

        /// <summary>
        /// Returns direct children only: rows in the tenant partition whose ParentBusinessAreaID
        /// equals the given ID. Passing "0" returns the top-level areas. Null is returned only when
        /// getting or creating the table throws.
        /// </summary>
        public IEnumerable<BusinessAreasEntity> GetChildBusinessAreaByID(string tenantID, string businessAreaID)
        {
            IEnumerable<BusinessAreasEntity> objBusinessAreaEntity = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();
                CloudTable cloudTable = objTableStorage.GetTableReference("BusinessAreas");
                cloudTable.CreateIfNotExists();
                TableQuery<BusinessAreasEntity> query = new TableQuery<BusinessAreasEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), TableOperators.And, TableQuery.GenerateFilterCondition("ParentBusinessAreaID", QueryComparisons.Equal, businessAreaID)));
                // The sequence is returned without ToList, so the query runs page by page when the
                // caller enumerates it.
                objBusinessAreaEntity = cloudTable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                // Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "UtilityManager : GetChildBusinessAreaByID", tenantID, LogPriority.High.ToString(), ModuleType.MetadataSettings.ToString(), LogType.DisplayIssue.ToString(), new string[] { businessAreaID });
            }
            return objBusinessAreaEntity;
        }

        /// <summary>
        /// Returns the account's contract roles, optionally narrowed to those whose ';'-separated
        /// ContractTypes list names Type. List entries are trimmed and lower-cased, and blank
        /// entries are dropped; Type is trimmed and lower-cased too. For example, "NDA; Lease;"
        /// yields "nda" and "lease", which matches Type " Lease ". An empty Type, an empty result
        /// or a null lookup is returned unchanged.
        /// </summary>
        public IEnumerable<ContractRoleEntity> GetRolesByContractType(string accountID, string Type)
        {
            IEnumerable<ContractRoleEntity> objContractRoleEntity = null;
            try
            {
                objContractRoleEntity = GetEntitiesByAccountID<ContractRoleEntity>(accountID, "ContractRole");
                // The null check keeps a failed lookup away from the filter, so that null is
                // returned as it is.
                if (objContractRoleEntity != null && objContractRoleEntity.Count() > 0)
                {
                    if (!string.IsNullOrEmpty(Type))
                        objContractRoleEntity = objContractRoleEntity.Where(x => x.ContractTypes.Split(';').Where(xx => !string.IsNullOrEmpty(xx.Trim())).Select(xx => xx.Trim().ToLower()).Contains(Type.Trim().ToLower()));
                }
            }
            catch (Exception ex)
            {
                // Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "UtilityManager : GetRolesByContractType", accountID, "");
            }
            return objContractRoleEntity;
        }

        /// <summary>
        /// Sends one HTML mail through the configured SMTP relay. The body is wrapped in one of
        /// three templates, chosen by DocORCon, sentTo and blDisplaySentToUsers, after the header
        /// and footer cells of local copies are replaced. A filename other than "" is attached from
        /// disk. Any failure, including a malformed address, is logged and not rethrown, and
        /// nothing is sent.
        /// </summary>
        public void SendEmail(string mailFrom, string mailTo, string mailToName, string sentTo, string subject, string body, string AcDateFormat, string filename, bool blDisplaySentToUsers, string headerText, string footerText, string footerUrl,string DocORCon= "")
        {
            try
            {
                // When either credential setting is empty the method returns silently: no
                // exception and no log entry.
                if (!string.IsNullOrEmpty(SendGridKey) && !string.IsNullOrEmpty(SendGridPwd))
                {
                    // These locals start as the shared static templates. string.Replace returns
                    // new strings, so the customising below never alters the statics. The local
                    // named EmailFrame holds EmailFrameWithoutFooter and hides the static field of
                    // the same name.
                    string EmailFrame = UtilityManager.EmailFrameWithoutFooter;
                    string EmailFrameWithoutFooterAndSentTo = UtilityManager.EmailFrameWithoutFooterAndSentTo;
                    string ConOrDocFrame = UtilityManager.EmailFrameForConOrDoc;
                    MailMessage objMailMessage = new MailMessage();
                    string[] emails;

                    // Replace needs each template's header cell markup exactly, whitespace
                    // included. When no match is found nothing changes, and the default header
                    // stays.
                    if (!string.IsNullOrEmpty(headerText))
                    {
                        string oldTextVal = "<td height='10' align='center' valign='middle' style='border:0px !important;color:#ffffff;  font-weight:700;font-size:24px;font-family:ebura regular, amerika Sans, Verdana, arial, sans-serif'>eContracts</td>";
                        string newTextVal = "<td height='10' align='center' valign='middle' style='border:0px !important;color:#ffffff;  font-weight:700;font-size:24px;font-family:ebura regular, amerika Sans, Verdana, arial, sans-serif'>" + headerText + "</td>";
                        // headerText becomes part of the format string passed to string.Format
                        // later, so a '{' or '}' in it makes Format throw and the mail is not
                        // sent.
                        EmailFrame = EmailFrame.Replace(oldTextVal, newTextVal);
                        EmailFrameWithoutFooterAndSentTo = EmailFrameWithoutFooterAndSentTo.Replace(oldTextVal, newTextVal);
                        string ConOrDocHeaderText = "<td align='center' valign='top' bgcolor='#226db5' style='color:#ffffff;font-size:20px;font-weight:bold;text-align:center;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'>eContracts</td>";
                        string FrameHeaderText = "<td align='center' valign='top' bgcolor='#226db5' style='color:#ffffff;font-size:20px;font-weight:bold;text-align:center;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'>" + headerText + "</td>";
                        ConOrDocFrame = ConOrDocFrame.Replace(ConOrDocHeaderText, FrameHeaderText);

                    }
                    // Replaces the branded footer cell with footerText, linked to footerUrl, or to
                    // an empty href when no URL is given. Like the header, the footer text ends up
                    // in the format string, so braces in it also make the later Format fail.
                    if (!string.IsNullOrEmpty(footerText))
                    {
                        string oldFooterText = "<td width='39%' align='right' valign='middle'  style='border:0px !important;color:#999999;font-size:14px;text-transform:uppercase; font-weight:700;font-family: Verdana,arial,sans-serif;' ><a href='http://www.vendor.example/#AboutUs' target='_blank' style='color:#333333;text-decoration:none;'>Vendor<span style='color:#0259af;'>C</span><span style='color:#5f9429;'>O</span></a></td>";
                        string oldConDocFooter = "<td align='right' valign='top' bgcolor='#eeeeee' style='color:#333333;padding-right:20px;padding-left:20px;font-size:18px;font-weight:bold;text-align:right;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'>VENDOR <span style='color:#004ba8;font-size:18px;font-weight:bold;font-family:Trebuchet MS,Arial,Verdana,sans-serif'>C</span><span style='color:#659832;font-size:18px;font-weight:bold;font-family:Trebuchet MS,Arial,Verdana,sans-serif'>O</span></td>";
                        string newFooterText = "";
                        string newConOrDocFooter = "";
                        if (!string.IsNullOrEmpty(footerUrl))
                        {
                            newFooterText = "<td width='39%' align='right' valign='middle'  style='border:0px !important;color:#999999;font-size:14px;text-transform:uppercase; font-weight:700;font-family: Verdana,arial,sans-serif;' ><a href='" + footerUrl + "' target='_blank' style='color:#333333;text-decoration:none;'>" + footerText + "</a></td>";
                            newConOrDocFooter = "<td align='right' valign='top' bgcolor='#eeeeee' style='color:#333333;padding-right:20px;padding-left:20px;font-size:18px;font-weight:bold;text-align:right;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'><a href='" + footerUrl + "' target='_blank' style='color:#333333;text-decoration:none;'>" + footerText + "</a></td>";
                        }
                        else
                        {
                            newFooterText = "<td width='39%' align='right' valign='middle'  style='border:0px !important;color:#999999;font-size:14px;text-transform:uppercase; font-weight:700;font-family: Verdana,arial,sans-serif;' ><a href='' target='_blank' style='color:#333333;text-decoration:none;'>" + footerText + "</a></td>";
                            newConOrDocFooter = "<td align='right' valign='top' bgcolor='#eeeeee' style='color:#333333;padding-right:20px;padding-left:20px;font-size:18px;font-weight:bold;text-align:right;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'><a href='' target='_blank' style='color:#333333;text-decoration:none;'>" + footerText + "</a></td>";
                        }
                        EmailFrame = EmailFrame.Replace(oldFooterText, newFooterText);
                        EmailFrameWithoutFooterAndSentTo = EmailFrameWithoutFooterAndSentTo.Replace(oldFooterText, newFooterText);
                        ConOrDocFrame = ConOrDocFrame.Replace(oldConDocFooter, newConOrDocFooter);
                    }
                    
                    // A ';' in mailToName means names pair with addresses by position. Otherwise
                    // the single name is used for every address.
                    if (mailToName.Contains(';'))
                    {
                        var emailTo = mailTo.Split(';');
                        var emailToName = mailToName.Split(';');
                        // The index i also counts blank entries, so names must line up with the
                        // raw split. For example, mailTo "a@x;;b@y" with names "A;B;C" gives b@y
                        // the name "C". An address with no name at its position gets "". Names are
                        // not trimmed.
                        foreach (var tos in emailTo.Select((value, i) => new { i, value }))
                        {
                            if (!string.IsNullOrEmpty(tos.value.Trim()))
                                objMailMessage.To.Add(new MailAddress(tos.value.Trim(), emailToName.Count() > tos.i ? emailToName[tos.i] : ""));
                        }
                    }
                    else
                    {
                        // Example: mailTo "a@x; b@y" with name "Team" adds both addresses, each
                        // displayed as "Team". An invalid address makes MailAddress throw
                        // FormatException, which stops the whole send.
                        emails = mailTo.Split(';');
                        foreach (string email in emails)
                        {
                            if (!string.IsNullOrEmpty(email.Trim()))
                                objMailMessage.To.Add(new MailAddress(email.Trim(), mailToName));

                        }
                    }
               
                    // The share note is appended to the caller's body before framing.
                    // "DocumentShare" is not one of the compact-template values below, so such
                    // mail gets a standard frame.
                    if (DocORCon == "DocumentShare")
                    {
                        body += UtilityManager.EmailFrameSharedocument;
                    }
                    // The sender display name is a fixed literal; only the address comes from
                    // mailFrom.
                    objMailMessage.From = new MailAddress(mailFrom, "eContracts365");
                    objMailMessage.Subject = subject;
                    // These four values select the compact template. It has only {0}, so Format
                    // ignores the name and date arguments.
                    if (DocORCon == "Documents" || DocORCon == "Contracts"|| DocORCon == "AuthorisationEmail" || DocORCon== "Amendments")
                    {
                        // DateTime.Now is server local time in AcDateFormat. A null or empty
                        // format falls back to the general pattern, and an invalid one throws
                        // FormatException, which cancels the send.
                        body = string.Format(ConOrDocFrame, body, mailToName, DateTime.Now.ToString(AcDateFormat));
                    }
                    else
                    {
                        // sentTo only chooses the template; {1} is always filled with mailToName.
                        // A null sentTo counts as non-empty because it is not equal to "".
                        if (sentTo != "")
                        {
                            // When this flag is false, the template's Sent To cell has no {1}, so
                            // the recipient name is dropped and only the date shows.
                            if (blDisplaySentToUsers)
                                body = string.Format(EmailFrame, body, mailToName, DateTime.Now.ToString(AcDateFormat));
                            else
                                body = string.Format(EmailFrameWithoutFooterAndSentTo, body, mailToName, DateTime.Now.ToString(AcDateFormat));

                        }
                        else
                            body = string.Format(EmailFrame, body, mailToName, DateTime.Now.ToString(AcDateFormat));
                    }
                    // Body is never set on the message. The HTML goes out only as the text/html
                    // alternate view added next.
                    objMailMessage.IsBodyHtml = true;
                
                    objMailMessage.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(body, null, "text/html"));
                    // Only "" means no attachment. Any other value is treated as a file path and
                    // attached from disk, and a missing file throws, which cancels the send.
                    if (filename != "")
                        objMailMessage.Attachments.Add(new Attachment(filename));
                    // Settings are read again here. The port is set only when one is configured,
                    // and TLS is turned on before the synchronous send.
                    SmtpClient objSmtpClient = new SmtpClient(SendGridServer);
                    if (!string.IsNullOrEmpty(SendGridPort))
                    {
                        objSmtpClient.Port = Convert.ToInt32(SendGridPort);
                    }
                    // The key and password settings become the SMTP login.
                    NetworkCredential credentials = new NetworkCredential(SendGridKey, SendGridPwd);
                    objSmtpClient.Credentials = credentials;
                    objSmtpClient.EnableSsl = true;
                    // Send blocks until the relay accepts or rejects the message; rejections and
                    // connection errors go to the catch below.
                    objSmtpClient.Send(objMailMessage);
                }
            }
            catch (Exception ex)
            {
                // Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                // body is logged as it stood at the moment of failure: raw if Format had not yet
                // run, full framed HTML otherwise.
                objErrorLog.LogError(ex, "ContractManager : SendEmail", "", LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.DisplayIssue.ToString(), new string[] { mailFrom, mailTo, mailToName, sentTo, subject, body });
            }
        }


        /// <summary>
        /// Works like the first SendEmail, with three differences. Only "Documents" and "Contracts"
        /// select the compact template, so "AuthorisationEmail" and "Amendments" get standard
        /// frames here. A non-empty sentTo, rather than mailToName, fills the Sent To cell.
        /// filename may list several ';'-separated paths, and each one is attached. Missing
        /// credentials again mean a silent no-op.
        /// </summary>
        public void SendEmailSchedule(string mailFrom, string mailTo, string mailToName, string sentTo, string subject, string body, string AcDateFormat, string filename, bool blDisplaySentToUsers, string headerText, string footerText, string footerUrl, string DocORCon = "")
        {
            try
            {
                if (!string.IsNullOrEmpty(SendGridKey) && !string.IsNullOrEmpty(SendGridPwd))
                {
                    string EmailFrame = UtilityManager.EmailFrameWithoutFooter;
                    string EmailFrameWithoutFooterAndSentTo = UtilityManager.EmailFrameWithoutFooterAndSentTo;
                    string ConOrDocFrame = UtilityManager.EmailFrameForConOrDoc;
                    MailMessage objMailMessage = new MailMessage();
                    string[] emails;

                    if (!string.IsNullOrEmpty(headerText))
                    {
                        string oldTextVal = "<td height='10' align='center' valign='middle' style='border:0px !important;color:#ffffff;  font-weight:700;font-size:24px;font-family:ebura regular, amerika Sans, Verdana, arial, sans-serif'>eContracts</td>";
                        string newTextVal = "<td height='10' align='center' valign='middle' style='border:0px !important;color:#ffffff;  font-weight:700;font-size:24px;font-family:ebura regular, amerika Sans, Verdana, arial, sans-serif'>" + headerText + "</td>";
                        EmailFrame = EmailFrame.Replace(oldTextVal, newTextVal);
                        EmailFrameWithoutFooterAndSentTo = EmailFrameWithoutFooterAndSentTo.Replace(oldTextVal, newTextVal);
                        string ConOrDocHeaderText = "<td align='center' valign='top' bgcolor='#226db5' style='color:#ffffff;font-size:20px;font-weight:bold;text-align:center;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'>eContracts</td>";
                        string FrameHeaderText = "<td align='center' valign='top' bgcolor='#226db5' style='color:#ffffff;font-size:20px;font-weight:bold;text-align:center;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'>" + headerText + "</td>";
                        ConOrDocFrame = ConOrDocFrame.Replace(ConOrDocHeaderText, FrameHeaderText);

                    }
                    if (!string.IsNullOrEmpty(footerText))
                    {
                        string oldFooterText = "<td width='39%' align='right' valign='middle'  style='border:0px !important;color:#999999;font-size:14px;text-transform:uppercase; font-weight:700;font-family: Verdana,arial,sans-serif;' ><a href='http://www.vendor.example/#AboutUs' target='_blank' style='color:#333333;text-decoration:none;'>Vendor<span style='color:#0259af;'>C</span><span style='color:#5f9429;'>O</span></a></td>";
                        string oldConDocFooter = "<td align='right' valign='top' bgcolor='#eeeeee' style='color:#333333;padding-right:20px;padding-left:20px;font-size:18px;font-weight:bold;text-align:right;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'>VENDOR <span style='color:#004ba8;font-size:18px;font-weight:bold;font-family:Trebuchet MS,Arial,Verdana,sans-serif'>C</span><span style='color:#659832;font-size:18px;font-weight:bold;font-family:Trebuchet MS,Arial,Verdana,sans-serif'>O</span></td>";
                        string newFooterText = "";
                        string newConOrDocFooter = "";
                        if (!string.IsNullOrEmpty(footerUrl))
                        {
                            newFooterText = "<td width='39%' align='right' valign='middle'  style='border:0px !important;color:#999999;font-size:14px;text-transform:uppercase; font-weight:700;font-family: Verdana,arial,sans-serif;' ><a href='" + footerUrl + "' target='_blank' style='color:#333333;text-decoration:none;'>" + footerText + "</a></td>";
                            newConOrDocFooter = "<td align='right' valign='top' bgcolor='#eeeeee' style='color:#333333;padding-right:20px;padding-left:20px;font-size:18px;font-weight:bold;text-align:right;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'><a href='" + footerUrl + "' target='_blank' style='color:#333333;text-decoration:none;'>" + footerText + "</a></td>";
                        }
                        else
                        {
                            newFooterText = "<td width='39%' align='right' valign='middle'  style='border:0px !important;color:#999999;font-size:14px;text-transform:uppercase; font-weight:700;font-family: Verdana,arial,sans-serif;' ><a href='' target='_blank' style='color:#333333;text-decoration:none;'>" + footerText + "</a></td>";
                            newConOrDocFooter = "<td align='right' valign='top' bgcolor='#eeeeee' style='color:#333333;padding-right:20px;padding-left:20px;font-size:18px;font-weight:bold;text-align:right;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'><a href='' target='_blank' style='color:#333333;text-decoration:none;'>" + footerText + "</a></td>";
                        }
                        EmailFrame = EmailFrame.Replace(oldFooterText, newFooterText);
                        EmailFrameWithoutFooterAndSentTo = EmailFrameWithoutFooterAndSentTo.Replace(oldFooterText, newFooterText);
                        ConOrDocFrame = ConOrDocFrame.Replace(oldConDocFooter, newConOrDocFooter);
                    }

                    // Same pairing rule as SendEmail: names go by position when mailToName
                    // contains ';', and one shared name is used otherwise.
                    if (mailToName.Contains(';'))
                    {
                        var emailTo = mailTo.Split(';');
                        var emailToName = mailToName.Split(';');
                        foreach (var tos in emailTo.Select((value, i) => new { i, value }))
                        {
                            if (!string.IsNullOrEmpty(tos.value.Trim()))
                                objMailMessage.To.Add(new MailAddress(tos.value.Trim(), emailToName.Count() > tos.i ? emailToName[tos.i] : ""));
                        }
                    }
                    else
                    {
                        emails = mailTo.Split(';');
                        foreach (string email in emails)
                        {
                            if (!string.IsNullOrEmpty(email.Trim()))
                                objMailMessage.To.Add(new MailAddress(email.Trim(), mailToName));

                        }
                    }
                  
                    if (DocORCon == "DocumentShare")
                    {
                        body += UtilityManager.EmailFrameSharedocument;
                    }
                    objMailMessage.From = new MailAddress(mailFrom, "eContracts365");
                    objMailMessage.Subject = subject;
                    if (DocORCon == "Documents" || DocORCon == "Contracts")
                    {
                        body = string.Format(ConOrDocFrame, body, mailToName, DateTime.Now.ToString(AcDateFormat));
                    }
                    else
                    {
                        // Here sentTo fills {1}. For example, sentTo "Legal team" shows "Sent To:
                        // Legal team", while the To header still lists each address.
                        if (sentTo != "")
                        {
                            if (blDisplaySentToUsers)
                                body = string.Format(EmailFrame, body, sentTo, DateTime.Now.ToString(AcDateFormat));
                            else
                                body = string.Format(EmailFrameWithoutFooterAndSentTo, body, sentTo, DateTime.Now.ToString(AcDateFormat));

                        }
                        else
                        {
                            body = string.Format(EmailFrame, body, mailToName, DateTime.Now.ToString(AcDateFormat));
                        }
                    }
                    objMailMessage.IsBodyHtml = true;
                  
                    objMailMessage.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(body, null, "text/html"));
                    // Every segment is attached, blanks included. For example, "a.pdf;" yields
                    // "a.pdf" and "", and the empty path throws, cancelling the whole send.
                    if (filename != "")
                    {
                        foreach (string file in filename.Split(';'))
                            objMailMessage.Attachments.Add(new Attachment(file));
                    }
                    SmtpClient objSmtpClient = new SmtpClient(SendGridServer);
                    if (!string.IsNullOrEmpty(SendGridPort))
                    {
                        objSmtpClient.Port = Convert.ToInt32(SendGridPort);
                    }
                    NetworkCredential credentials = new NetworkCredential(SendGridKey, SendGridPwd);
                    objSmtpClient.Credentials = credentials;
                    objSmtpClient.EnableSsl = true;
                    objSmtpClient.Send(objMailMessage);
                }
            }
            catch (Exception ex)
            {
                // Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                // Logged under the same label as the first SendEmail, so entries from the two
                // methods look identical in the log.
                objErrorLog.LogError(ex, "ContractManager : SendEmail", "", LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.DisplayIssue.ToString(), new string[] { mailFrom, mailTo, mailToName, sentTo, subject, body });
            }
        }
        /// <summary>
        /// Sends one HTML mail with attachments taken from streams, always in the standard
        /// template. Every address is paired by position with a name from mailToName, and {1} is
        /// filled with sentTo. The date is always month/day/four-digit year, because AcDateFormat
        /// is not used. ContractTitle appears only in the error log.
        /// </summary>
        public void SendEmailShareStream(string mailFrom, string mailTo, string mailToName, string sentTo, string ContractTitle, string body, string subject, List<Stream> filestream, List<string> filename, string AcDateFormat, string headerText, string footerText, string footerUrl)
        {
            try
            {

                if (!string.IsNullOrEmpty(SendGridKey) && !string.IsNullOrEmpty(SendGridPwd))
                {
                    string EmailFrame = UtilityManager.EmailFrameWithoutFooter;
                    MailMessage objMailMessage = new MailMessage();

                    if (!string.IsNullOrEmpty(headerText))
                    {
                        string oldTextVal = "<td height='10' align='center' valign='middle' style='border:0px !important;color:#ffffff;  font-weight:700;font-size:24px;font-family:ebura regular, amerika Sans, Verdana, arial, sans-serif'>eContracts</td>";
                        string newTextVal = "<td height='10' align='center' valign='middle' style='border:0px !important;color:#ffffff;  font-weight:700;font-size:24px;font-family:ebura regular, amerika Sans, Verdana, arial, sans-serif'>" + headerText + "</td>";
                        EmailFrame = EmailFrame.Replace(oldTextVal, newTextVal);

                    }
                    if (!string.IsNullOrEmpty(footerText))
                    {
                        string oldFooterText = "<td width='39%' align='right' valign='middle'  style='border:0px !important;color:#999999;font-size:14px;text-transform:uppercase; font-weight:700;font-family: Verdana,arial,sans-serif;' ><a href='http://www.vendor.example/#AboutUs' target='_blank' style='color:#333333;text-decoration:none;'>Vendor<span style='color:#0259af;'>C</span><span style='color:#5f9429;'>O</span></a></td>";
                        string newFooterText = "";
                        if (!string.IsNullOrEmpty(footerUrl))
                        {
                            newFooterText = "<td width='39%' align='right' valign='middle'  style='border:0px !important;color:#999999;font-size:14px;text-transform:uppercase; font-weight:700;font-family: Verdana,arial,sans-serif;' ><a href='" + footerUrl + "' target='_blank' style='color:#333333;text-decoration:none;'>" + footerText + "</a></td>";
                        }
                        else
                        {
                            newFooterText = "<td width='39%' align='right' valign='middle'  style='border:0px !important;color:#999999;font-size:14px;text-transform:uppercase; font-weight:700;font-family: Verdana,arial,sans-serif;' ><a href='' target='_blank' style='color:#333333;text-decoration:none;'>" + footerText + "</a></td>";
                        }
                        EmailFrame = EmailFrame.Replace(oldFooterText, newFooterText);
                    }
                    // Position pairing always applies here. For example, "a@x;b@y" with names "A"
                    // gives b@y an empty display name.
                    var emails = mailTo.Split(';');
                    var emailsName = mailToName.Split(';');
                    foreach (var t in emails.Select((value, i) => new { i, value }))
                    {
                        if(!string.IsNullOrEmpty(t.value.Trim()))
                        objMailMessage.To.Add(new MailAddress(t.value.Trim(), emailsName.Count() > t.i ? emailsName[t.i] : ""));
                         
                    }
                    objMailMessage.From = new MailAddress(mailFrom, "eContracts365");
                    objMailMessage.Subject = subject;
                    // The date format is fixed, month first, whatever the account's format is.
                    body = string.Format(EmailFrame, body, sentTo, DateTime.Now.ToString("MM/dd/yyyy"));
                    objMailMessage.IsBodyHtml = true;
                   
                    objMailMessage.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(body, null, "text/html"));
                    // Creates one attachment per stream, read from the stream's current position
                    // when the message is sent. The streams are not closed here, so the caller
                    // keeps ownership of them.
                    foreach (var oFile in filestream.Select((value, i) => new { i, value }).ToArray())
                    {
                        ContentType _type = new ContentType();
                        // Every attachment is labelled text/plain, whatever it actually contains.
                        // The name only sets the file name that recipients see.
                        _type.MediaType = "text/plain";
                        // Names go by position, and "" is used when the list is shorter. For
                        // example, three streams with names "a.pdf" and "b.pdf" leave the third
                        // attachment unnamed.
                        _type.Name = filename.Count() != 0 ? filename.Count()-1>=oFile.i?filename[oFile.i]:"" : "";
                        objMailMessage.Attachments.Add(new Attachment(oFile.value, _type));
                    }
                    SmtpClient objSmtpClient = new SmtpClient(SendGridServer);
                    if (!string.IsNullOrEmpty(SendGridPort))
                    {
                        objSmtpClient.Port = Convert.ToInt32(SendGridPort);
                    }
                    NetworkCredential credentials = new NetworkCredential(SendGridKey, SendGridPwd);
                    objSmtpClient.Credentials = credentials;
                    objSmtpClient.EnableSsl = true;
                    objSmtpClient.Send(objMailMessage);
                }
            }
            catch (Exception ex)
            {
                // Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                // The file names are joined into the log details; stream contents are not logged.
                objErrorLog.LogError(ex, "UtilityManager : SendEmailShareStream", "", LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.DisplayIssue.ToString(), new string[] { mailFrom, mailTo, mailToName, sentTo, ContractTitle, body, string.Join(",", filename) });
            }
        }

        /// <summary>
        /// Returns one contract type's field definitions, parsed from XML stored as UTF-8 bytes on
        /// its ContractTypes row. Each Metadata child of the root becomes one ContractTypeMetadata.
        /// The method returns null, not an empty list, when the type is missing, when the stored
        /// XML is empty, or when parsing fails.
        /// </summary>
        public List<ContractTypeMetadata> GetContractTypeMetadataByType(string accountID, string contractTypeName)
        {
            ContractTypesEntity contractTypeEntity = null;
            List<ContractTypeMetadata> contractTypeMetaDataList = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();
                CloudTable cloudTable = objTableStorage.GetTableReference("ContractTypes");
                cloudTable.CreateIfNotExists();
                TableQuery<ContractTypesEntity> query = new TableQuery<ContractTypesEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("ContractType", QueryComparisons.Equal, contractTypeName)));
                // First is used, not FirstOrDefault: a missing type throws
                // InvalidOperationException, which the catch logs, so the method returns null.
                contractTypeEntity = cloudTable.ExecuteQuery(query).First();
                // Decodes the bytes into the entity's Metadata property. Null bytes become "",
                // which skips parsing and leaves the result null.
                contractTypeEntity.Metadata = contractTypeEntity.MetadataInBytes != null ? Encoding.UTF8.GetString(contractTypeEntity.MetadataInBytes) : "";
                var Metadata = Convert.ToString(contractTypeEntity.Metadata);

                if (!string.IsNullOrEmpty(Metadata.ToString()))
                {
                    // Escapes every '&' so that bare ampersands parse. "R&D" becomes "R&amp;D" and
                    // reads back as "R&D". Text that was already escaped is escaped again: "&amp;"
                    // becomes "&amp;amp;" and reads back as the literal "&amp;".
                    Metadata = Metadata.Replace("&", "&amp;");
                    XDocument doc = XDocument.Parse(Metadata);
                    if (doc.Root != null)
                    {
                        // Only direct children of the root named Metadata are read; any other
                        // element is ignored.
                        contractTypeMetaDataList = (from r in doc.Root.Elements("Metadata")
                                                    select new ContractTypeMetadata()
                                                    {
                                                        // The string cast gives null for a missing element.
                                                        // FeaturedMetadata and DefaultURL default to "" when
                                                        // missing. Newform, Finalizingfrom and Closeoutform
                                                        // default to "Show" when missing or empty. Every
                                                        // other field stays null when missing.
                                                        FieldName = (string)r.Element("FieldName"),
                                                        FieldType = (string)r.Element("FieldType"),
                                                        FieldDisplayName = (string)r.Element("FieldDisplayName"),
                                                        ChoiceValues = (string)r.Element("ChoiceValues"),
                                                        Description = (string)r.Element("Description"),
                                                        FieldGroup = (string)r.Element("FieldGroup"),
                                                        FieldHelp = (string)r.Element("FieldHelp"),
                                                        HelpText = (string)r.Element("HelpText"),
                                                        FeaturedMetadata = r.Element("FeaturedMetadata") != null ? (string)r.Element("FeaturedMetadata") : "",
                                                        Newform = (r.Element("Newform") != null && (string)r.Element("Newform") != "") ? (string)r.Element("Newform") : "Show",
                                                        Finalizingfrom = (r.Element("Finalizingfrom") != null && (string)r.Element("Finalizingfrom") != "") ? (string)r.Element("Finalizingfrom") : "Show",
                                                        Closeoutform = (r.Element("Closeoutform") != null && (string)r.Element("Closeoutform") != "") ? (string)r.Element("Closeoutform") : "Show",
                                                        CustomFieldsGroupName = (string)r.Element("CustomFieldsGroupName"),
                                                        DefaultURL = r.Element("DefaultURL") != null ? (string)r.Element("DefaultURL") : "",
                                                        Country = (string)r.Element("Country"),
                                                        CommentYes = (string)r.Element("CommentYes"),
                                                        CommentNo = (string)r.Element("CommentNo"),
                                                        CommentRequired = (string)r.Element("CommentRequired")

                                                    }).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                // Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "UtilityManager : GetContractTypeMetadataByType", accountID, LogPriority.High.ToString(), ModuleType.ManageContractType.ToString(), LogType.DisplayIssue.ToString(), new string[] { contractTypeName });
            }
            return contractTypeMetaDataList;
        }
        /// <summary>
        /// Sends one HTML mail with no attachment. The account's date format is normalised first,
        /// and recipients are paired by position with names. {1} is filled with sentTo. CheckEmail
        /// "AuthorisationEmail" selects the compact template instead of the standard one. TenantID
        /// only tags the error log entry.
        /// </summary>
        public void SendEmail(string mailFrom, string mailTo,string mailToName, string sentTo, string subject, string body, string accDateFormat, string TenantID, string headerText, string footerText, string footerUrl,string CheckEmail="")
        {
            try
            {
                string acDateFormat = "MM/dd/yyyy";
                // Lower-casing and then restoring "mm" turns the account's pattern into a .NET
                // one: "DD/MM/YYYY" becomes "dd/mm/yyyy" and then "dd/MM/yyyy". Every "mm" becomes
                // a month, so a time part such as "hh:mm" prints the month instead of minutes. An
                // empty input keeps "MM/dd/yyyy".
                if(!string.IsNullOrEmpty(accDateFormat))
                    acDateFormat = accDateFormat.ToLower().Replace("mm", "MM");
                if (!string.IsNullOrEmpty(SendGridKey) && !string.IsNullOrEmpty(SendGridPwd))
                {
                    string EmailFrame = UtilityManager.EmailFrameWithoutFooter;
                    string ConOrDocFrame = UtilityManager.EmailFrameForConOrDoc;

                    if (!string.IsNullOrEmpty(headerText))
                    {
                        string oldTextVal = "<td height='10' align='center' valign='middle' style='border:0px !important;color:#ffffff;  font-weight:700;font-size:24px;font-family:ebura regular, amerika Sans, Verdana, arial, sans-serif'>eContracts</td>";
                        string newTextVal = "<td height='10' align='center' valign='middle' style='border:0px !important;color:#ffffff;  font-weight:700;font-size:24px;font-family:ebura regular, amerika Sans, Verdana, arial, sans-serif'>" + headerText + "</td>";
                        EmailFrame = EmailFrame.Replace(oldTextVal, newTextVal);
                        string ConOrDocHeaderText = "<td align='center' valign='top' bgcolor='#226db5' style='color:#ffffff;font-size:20px;font-weight:bold;text-align:center;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'>eContracts</td>";
                        string FrameHeaderText = "<td align='center' valign='top' bgcolor='#226db5' style='color:#ffffff;font-size:20px;font-weight:bold;text-align:center;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'>" + headerText + "</td>";
                        ConOrDocFrame = ConOrDocFrame.Replace(ConOrDocHeaderText, FrameHeaderText);
                    }
                    if (!string.IsNullOrEmpty(footerText))
                    {
                        string oldFooterText = "<td width='39%' align='right' valign='middle'  style='border:0px !important;color:#999999;font-size:14px;text-transform:uppercase; font-weight:700;font-family: Verdana,arial,sans-serif;' ><a href='http://www.vendor.example/#AboutUs' target='_blank' style='color:#333333;text-decoration:none;'>Vendor<span style='color:#0259af;'>C</span><span style='color:#5f9429;'>O</span></a></td>";
                        string oldConDocFooter = "<td align='right' valign='top' bgcolor='#eeeeee' style='color:#333333;padding-right:20px;padding-left:20px;font-size:18px;font-weight:bold;text-align:right;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'>VENDOR <span style='color:#004ba8;font-size:18px;font-weight:bold;font-family:Trebuchet MS,Arial,Verdana,sans-serif'>C</span><span style='color:#659832;font-size:18px;font-weight:bold;font-family:Trebuchet MS,Arial,Verdana,sans-serif'>O</span></td>";
                        string newFooterText = "";
                        string newConOrDocFooter = "";
                        if (!string.IsNullOrEmpty(footerUrl))
                        {
                            newFooterText = "<td width='39%' align='right' valign='middle'  style='border:0px !important;color:#999999;font-size:14px;text-transform:uppercase; font-weight:700;font-family: Verdana,arial,sans-serif;' ><a href='" + footerUrl + "' target='_blank' style='color:#333333;text-decoration:none;'>" + footerText + "</a></td>";
                            newConOrDocFooter = "<td align='right' valign='top' bgcolor='#eeeeee' style='color:#333333;padding-right:20px;padding-left:20px;font-size:18px;font-weight:bold;text-align:right;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'><a href='" + footerUrl + "' target='_blank' style='color:#333333;text-decoration:none;'>" + footerText + "</a></td>";
                        }
                        else
                        {
                            newFooterText = "<td width='39%' align='right' valign='middle'  style='border:0px !important;color:#999999;font-size:14px;text-transform:uppercase; font-weight:700;font-family: Verdana,arial,sans-serif;' ><a href='' target='_blank' style='color:#333333;text-decoration:none;'>" + footerText + "</a></td>";
                            newConOrDocFooter = "<td align='right' valign='top' bgcolor='#eeeeee' style='color:#333333;padding-right:20px;padding-left:20px;font-size:18px;font-weight:bold;text-align:right;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'><a href='' target='_blank' style='color:#333333;text-decoration:none;'>" + footerText + "</a></td>";
                        }
                        EmailFrame = EmailFrame.Replace(oldFooterText, newFooterText);
                        ConOrDocFrame = ConOrDocFrame.Replace(oldConDocFooter, newConOrDocFooter);
                    }

                    MailMessage objMailMessage = new MailMessage();

                    var emails = mailTo.Split(';');
                    var emailsName = mailToName.Split(';');
                    // Names pair by position, and a position with no name gets an empty display
                    // name.
                    foreach (var data in emails.Select((value, i) => new { i, value }))
                    {

                        if (!string.IsNullOrEmpty(data.value.Trim()))
                        {
                            objMailMessage.To.Add(new MailAddress(data.value.Trim(), emailsName.Count() > data.i ? emailsName[data.i] : ""));
                        }
                    }
                    objMailMessage.From = new MailAddress(mailFrom, "eContracts365");
                    objMailMessage.Subject = subject;
                    // Only this exact value selects the compact template. Any other value,
                    // including the default "", uses the standard template with its Sent To and
                    // Sent On cells.
                    if (CheckEmail == "AuthorisationEmail")
                    {
                        body = string.Format(ConOrDocFrame, body, sentTo, DateTime.Now.ToString(acDateFormat));

                    }
                    else
                    {
                        body = string.Format(EmailFrame, body, sentTo, DateTime.Now.ToString(acDateFormat));
                    }
                    objMailMessage.IsBodyHtml = true;
                 
                    objMailMessage.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(body, null, "text/html"));
                    SmtpClient objSmtpClient = new SmtpClient(SendGridServer);
                    if (!string.IsNullOrEmpty(SendGridPort))
                    {
                        objSmtpClient.Port = Convert.ToInt32(SendGridPort);
                    }
                    NetworkCredential credentials = new NetworkCredential(SendGridKey, SendGridPwd);
                    objSmtpClient.Credentials = credentials;
                    objSmtpClient.EnableSsl = true;
                    objSmtpClient.Send(objMailMessage);
                }
            }
            catch (Exception ex)
            {
                // Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                // Short log overload: only the exception, label and tenant are recorded.
                objErrorLog.LogError(ex, "UtilityManager : SendEmail", TenantID, "");
            }
        }
        /// <summary>
        /// Sends one HTML mail without attachments, in which every address shares the display name
        /// mailToName. The exact text "Contract Up for Renewal" in the last argument selects the
        /// compact template. Any other value uses the standard template with sentTo and the date
        /// formatted with AcDateFormat.
        /// </summary>
        public void SendEmailNew(string mailFrom, string mailTo, string mailToName, string sentTo, string subject, string body, string AcDateFormat, string headerText, string footerText, string footerUrl,string ContractUpForRenewal="")
        {
            try
            {
                // The framed HTML goes into a separate variable, so body keeps the caller's text.
                string htmlBody = "";
                
                if (!string.IsNullOrEmpty(SendGridKey) && !string.IsNullOrEmpty(SendGridPwd))
                {
                    string EmailFrame = UtilityManager.EmailFrameWithoutFooter;
                    string ConOrDocFrame = UtilityManager.EmailFrameForConOrDoc;
                    if (!string.IsNullOrEmpty(headerText))
                    {
                        string oldTextVal = "<td height='10' align='center' valign='middle' style='border:0px !important;color:#ffffff;  font-weight:700;font-size:24px;font-family:ebura regular, amerika Sans, Verdana, arial, sans-serif'>eContracts</td>";
                        string newTextVal = "<td height='10' align='center' valign='middle' style='border:0px !important;color:#ffffff;  font-weight:700;font-size:24px;font-family:ebura regular, amerika Sans, Verdana, arial, sans-serif'>" + headerText + "</td>";
                        EmailFrame = EmailFrame.Replace(oldTextVal, newTextVal);
                        string ConOrDocHeaderText = "<td align='center' valign='top' bgcolor='#226db5' style='color:#ffffff;font-size:20px;font-weight:bold;text-align:center;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'>eContracts</td>";
                        string FrameHeaderText = "<td align='center' valign='top' bgcolor='#226db5' style='color:#ffffff;font-size:20px;font-weight:bold;text-align:center;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'>" + headerText + "</td>";
                        ConOrDocFrame = ConOrDocFrame.Replace(ConOrDocHeaderText, FrameHeaderText);
                    }
                    if (!string.IsNullOrEmpty(footerText))
                    {
                        string oldFooterText = "<td width='39%' align='right' valign='middle'  style='border:0px !important;color:#999999;font-size:14px;text-transform:uppercase; font-weight:700;font-family: Verdana,arial,sans-serif;' ><a href='http://www.vendor.example/#AboutUs' target='_blank' style='color:#333333;text-decoration:none;'>Vendor<span style='color:#0259af;'>C</span><span style='color:#5f9429;'>O</span></a></td>";
                        string oldConDocFooter = "<td align='right' valign='top' bgcolor='#eeeeee' style='color:#333333;padding-right:20px;padding-left:20px;font-size:18px;font-weight:bold;text-align:right;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'>VENDOR <span style='color:#004ba8;font-size:18px;font-weight:bold;font-family:Trebuchet MS,Arial,Verdana,sans-serif'>C</span><span style='color:#659832;font-size:18px;font-weight:bold;font-family:Trebuchet MS,Arial,Verdana,sans-serif'>O</span></td>";
                        string newFooterText = "";
                        string newConOrDocFooter = "";
                        if (!string.IsNullOrEmpty(footerUrl))
                        {
                            newFooterText = "<td width='39%' align='right' valign='middle'  style='border:0px !important;color:#999999;font-size:14px;text-transform:uppercase; font-weight:700;font-family: Verdana,arial,sans-serif;' ><a href='" + footerUrl + "' target='_blank' style='color:#333333;text-decoration:none;'>" + footerText + "</a></td>";
                            newConOrDocFooter = "<td align='right' valign='top' bgcolor='#eeeeee' style='color:#333333;padding-right:20px;padding-left:20px;font-size:18px;font-weight:bold;text-align:right;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'><a href='" + footerUrl + "' target='_blank' style='color:#333333;text-decoration:none;'>" + footerText + "</a></td>";
                        }
                        else
                        {
                            newFooterText = "<td width='39%' align='right' valign='middle'  style='border:0px !important;color:#999999;font-size:14px;text-transform:uppercase; font-weight:700;font-family: Verdana,arial,sans-serif;' ><a href='' target='_blank' style='color:#333333;text-decoration:none;'>" + footerText + "</a></td>";
                            newConOrDocFooter = "<td align='right' valign='top' bgcolor='#eeeeee' style='color:#333333;padding-right:20px;padding-left:20px;font-size:18px;font-weight:bold;text-align:right;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'><a href='' target='_blank' style='color:#333333;text-decoration:none;'>" + footerText + "</a></td>";
                        }
                        EmailFrame = EmailFrame.Replace(oldFooterText, newFooterText);
                        ConOrDocFrame = ConOrDocFrame.Replace(oldConDocFooter, newConOrDocFooter);
                    }

                    MailMessage objMailMessage = new MailMessage();

                    // There is no position pairing here. For example, "a@x;b@y" with name "Team"
                    // shows both addresses as "Team".
                    var emails = mailTo.Split(';');
                    foreach (string email in emails)
                    {

                        if (!string.IsNullOrEmpty(email.Trim()))
                            objMailMessage.To.Add(new MailAddress(email.Trim(), mailToName));

                    }
                    objMailMessage.From = new MailAddress(mailFrom, "eContracts365");
                    objMailMessage.Subject = subject;
                    if(ContractUpForRenewal == "Contract Up for Renewal")
                    {
                        htmlBody = string.Format(ConOrDocFrame, body, sentTo, DateTime.Now.ToString(AcDateFormat));
                    }
                    else
                    {
                        htmlBody = string.Format(EmailFrame, body, sentTo, DateTime.Now.ToString(AcDateFormat));
                    }
                    
                    objMailMessage.IsBodyHtml = true;
                

                    objMailMessage.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(htmlBody, null, "text/html"));
                    SmtpClient objSmtpClient = new SmtpClient(SendGridServer);
                    if (!string.IsNullOrEmpty(SendGridPort))
                    {
                        objSmtpClient.Port = Convert.ToInt32(SendGridPort);
                    }
                    NetworkCredential credentials = new NetworkCredential(SendGridKey, SendGridPwd);
                    objSmtpClient.Credentials = credentials;
                    objSmtpClient.EnableSsl = true;
                    objSmtpClient.Send(objMailMessage);
                }
            }
            catch (Exception ex)
            {
                // Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                // Only the exception and the label are logged.
                objErrorLog.LogError(ex, "UtilityManager : SendEmailNew", "", "");
            }
        }

        /// <summary>
        /// Writes each UTF-16 code unit of the input as lowercase hex with at least two digits, so
        /// "Hi" gives "4869". Code units above 0xFF produce three or four digits ('€' gives
        /// "20ac"), which ConvertHexToString cannot split back. Only text within 0x00–0xFF
        /// therefore round-trips. An empty input gives "", and null throws.
        /// </summary>
        public string ConvertStringToHex(String asciiString)
        {
            string hex = "";
            foreach (char c in asciiString)
            {
               int tmp = c;
                // Converts the code to its decimal text, parses that back to UInt32, and formats
                // it with x2, which pads to two digits but never truncates.
                hex += String.Format("{0:x2}", Convert.ToUInt32(tmp.ToString()));
            }
            return hex;
        }

        /// <summary>
        /// Reads two hex digits at a time, in either case, and turns each pair into one char, so
        /// "4869" gives "Hi". An odd length makes the final Substring(0, 2) throw
        /// ArgumentOutOfRangeException, and non-hex digits throw FormatException. Neither exception
        /// is caught here.
        /// </summary>
        public string ConvertHexToString(String HexValue)
        {
            string StrValue = "";
            while (HexValue.Length > 0)
            {
                StrValue += Convert.ToChar(Convert.ToUInt32(HexValue.Substring(0, 2), 16)).ToString();
                // Drops the pair just read. Each pass copies the remainder, and the loop ends when
                // nothing is left.
                HexValue = HexValue.Substring(2, HexValue.Length - 2);
            }
            return StrValue;
        }

        /// <summary>
        /// Collects every descendant of an area depth-first: each child is added, followed by its
        /// whole subtree, before the next child. For example, children A and B with A1 under A give
        /// [A, A1, B]. One storage query runs per area visited. The parent links must form a tree,
        /// because a cycle would recurse without end.
        /// </summary>
        public List<BusinessAreasEntity> GetChildBusinessAreasListEntity(string tenantID, string businessAreaID)
        {
            // The list is created outside the try, so a failure part-way through still returns the
            // areas gathered so far, never null.
            List<BusinessAreasEntity> objBusinessAreasEntityList = new List<BusinessAreasEntity>();
            try
            {
                IEnumerable<BusinessAreasEntity> objBusinessAreaList = null;
                objBusinessAreaList = GetChildBusinessAreaByID(tenantID, businessAreaID);
                // If the child query failed and returned null, this foreach throws, and the catch
                // returns the list collected up to that point.
                foreach (var item in objBusinessAreaList)
                {
                    objBusinessAreasEntityList.Add(item);

                    List<BusinessAreasEntity> childBusinessAreas = new List<BusinessAreasEntity>();
                    // Each call goes one level deeper, so the recursion depth equals the height of
                    // the subtree below the starting area.
                    childBusinessAreas = GetChildBusinessAreasListEntity(tenantID, item.RowKey);
                    objBusinessAreasEntityList.AddRange(childBusinessAreas);
                }
            }
            catch (Exception ex)
            {
                // Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "General : GetChildBusinessAreasListEntity", tenantID, LogPriority.High.ToString(), ModuleType.MetadataSettings.ToString(), LogType.DisplayIssue.ToString(), new string[] { businessAreaID });
            }
            return objBusinessAreasEntityList;
        }

        /// <summary>
        /// HTML note appended to the body when SendEmail or SendEmailSchedule receives DocORCon
        /// "DocumentShare". It travels inside the body argument, so string.Format does not
        /// interpret it.
        /// </summary>
        public static string EmailFrameSharedocument = "<div>\r\n<p style='font-weight:400;font-style:normal;text-decoration:none;background-color:inherit;color:#000000;font-family:Calibri;font-size:12.0pt;font-variant:normal;text-align:left;direction:ltr;'></p>\r\n<p style='font-weight:400;font-style:normal;text-decoration:none;background-color:inherit;color:#000000;font-family:Calibri;font-size:12.0pt;font-variant:normal;text-align:left;direction:ltr;'>Clicking above link will open this document in a protected window. You can view the document and download a copy if required.</p>\r\n</div>\r\n<div style='position: absolute; word-wrap: break-word; width: 580px; height: 210px; top: 250; left: 10px; background-color: #134A82;'>\r\n<p style='font-weight:400;font-style:normal;text-decoration:none;background-color:inherit;color:#EFEFEF;font-family:Calibri;font-size:12.0pt;font-variant:normal;text-align:left;direction:ltr;padding-left: 8px'>Note: After the link is opened, you can also do the following:</p>\r\n<ul>\r\n<li value='1' style='font-weight:400;font-style:normal;text-decoration:none;background-color:inherit;color:#EFEFEF;font-family:Calibri;font-size:12.0pt;font-variant:normal;text-align:left;direction:ltr;'>Post a comment</li>\r\n<li value='2' style='font-weight:400;font-style:normal;text-decoration:none;background-color:inherit;color:#EFEFEF;font-family:Calibri;font-size:12.0pt;font-variant:normal;text-align:left;direction:ltr;'>Suggest changes to the document. To suggest changes, </li>\r\n<ul>\r\n<li value='1' style='font-weight:400;font-style:normal;text-decoration:none;background-color:inherit;color:#EFEFEF;font-family:Calibri;font-size:12.0pt;font-variant:normal;text-align:left;direction:ltr;'>Download a copy of the document </li>\r\n<li value='2' style='font-weight:400;font-style:normal;text-decoration:none;background-color:inherit;color:#EFEFEF;font-family:Calibri;font-size:12.0pt;font-variant:normal;text-align:left;direction:ltr;'>Make changes </li>\r\n<li value='3' style='font-weight:400;font-style:normal;text-decoration:none;background-color:inherit;color:#EFEFEF;font-family:Calibri;font-size:12.0pt;font-variant:normal;text-align:left;direction:ltr;'>Upload the new version on same page (use upload button)</li>\r\n</ul>\r\n</ul>\r\n</div>";
        /// <summary>
        /// Compact template used for document, contract, authorisation, amendment and renewal mail;
        /// it contains only the {0} body placeholder. Its header and footer cells must match the
        /// literals in the send methods exactly, otherwise those replacements silently change
        /// nothing.
        /// </summary>
        public static string EmailFrameForConOrDoc="<table width='600' border='0' cellspacing='0' cellpadding='0'>\r\n            <tr>\r\n              <td align='center' valign='top' bgcolor='#fafafa'><table width='100%' border='0' cellspacing='0' cellpadding='0'>\r\n                  <tr>\r\n                    <td align='center' valign='top' bgcolor='#ffffff'><table width='100%' border='0' cellspacing='0' cellpadding='0'>\r\n                        <tr>\r\n                          <td align='center' valign='top' bgcolor='#226db5' style='color:#ffffff;font-size:20px;font-weight:bold;text-align:center;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'>eContracts</td>\r\n                        </tr>\r\n                      </table></td>\r\n                  </tr>\r\n                  <tr><td>{0}</td></tr>\r\n                  <tr>\r\n                    <td align='right' valign='top' bgcolor='#eeeeee' style='color:#333333;padding-right:20px;padding-left:20px;font-size:18px;font-weight:bold;text-align:right;font-family:Trebuchet MS,Arial,Verdana,sans-serif;padding-top:8px;padding-bottom:8px'>VENDOR <span style='color:#004ba8;font-size:18px;font-weight:bold;font-family:Trebuchet MS,Arial,Verdana,sans-serif'>C</span><span style='color:#659832;font-size:18px;font-weight:bold;font-family:Trebuchet MS,Arial,Verdana,sans-serif'>O</span></td>\r\n                  </tr>\r\n                </table></td>\r\n            </tr>\r\n          </table>";
        /// <summary>
        /// Template with {0} for the body, {1} for Sent To and {2} for Sent On, plus a footer of
        /// links. The local variables named EmailFrame in the send methods hold
        /// EmailFrameWithoutFooter, not this field.
        /// </summary>
        public static string EmailFrame = "<table width='100%' border='0' cellspacing='0' cellpadding='0'>\r\n  <tr>\r\n    <td style='border:0px !important;'><table width='100%' border='0' cellspacing='0' cellpadding='0'>\r\n      <tr>\r\n        <td bgcolor='#29324a' style='border:0px !important;'><table width='600' border='0' align='center' cellpadding='0' cellspacing='0'>\r\n          <tr>\r\n            <td height='10' style='border:0px !important;'>&nbsp;</td>\r\n          </tr>\r\n          <tr>\r\n            <td height='10' align='center' valign='middle' style='border:0px !important;color:#ffffff;  font-weight:700;font-size:24px;font-family:ebura regular, amerika Sans, Verdana, arial, sans-serif'>eContracts</td>\r\n          </tr>\r\n          <tr>\r\n            <td height='10' style='border:0px !important;'>&nbsp;</td>\r\n          </tr>\r\n          <tr>\r\n            <td height='10' bgcolor='#FFFFFF' style='border:0px !important;'>&nbsp;</td>\r\n          </tr>\r\n        </table></td>\r\n      </tr>\r\n      <tr>\r\n        <td bgcolor='#f1f1f1' style='border:0px !important;'><table width='600' border='0' align='center' cellpadding='0' cellspacing='0'>\r\n          <tr>\r\n            <td align='left' valign='top' bgcolor='#FFFFFF' style='border:0px !important;'><table width='100%' border='0' cellspacing='0' cellpadding='10' >\r\n              <tr>\r\n                <td style='border:0px !important;'>\r\n                  {0}\r\n                </td>\r\n              </tr>\r\n              <tr>\r\n                <td style='border:0px !important;'><table width='100%' border='0' cellspacing='0' cellpadding='10'>\r\n                  <tr>\r\n                    <td style='border:0px !important;border-top:1px dashed #c7c7c7 !important;'><table width='100%' border='0' cellspacing='0' cellpadding='0'>\r\n                      <tr>\r\n                        <td align='left' valign='middle'  style='border:0px !important;color:#999999;font-size:12px;font-family: Verdana,arial,sans-serif;'><span style='color:#555555;'>Sent To:</span> {1}</td>\r\n                        <td align='right' valign='middle'  style='border:0px !important;color:#999999;font-size:12px;font-family: Verdana,arial,sans-serif;'><span style='color:#555555;'>Sent On:</span> {2}</td>\r\n                      </tr>\r\n                    </table></td>\r\n                  </tr>\r\n                </table></td>\r\n              </tr>\r\n            </table></td>\r\n          </tr>\r\n        </table></td>\r\n      </tr>\r\n      <tr>\r\n        <td bgcolor='#f1f1f1' style='border:0px !important;'>&nbsp;</td>\r\n      </tr>\r\n      <tr>\r\n        <td bgcolor='#f1f1f1' style='border:0px !important;'><table width='600' border='0' align='center' cellpadding='10' cellspacing='0'>\r\n          <tr>\r\n            <td bgcolor='#ffffff' style='border:0px !important;border-top:1px solid #29324a !important;'><table width='100%' border='0' cellspacing='0' cellpadding='0'>\r\n              <tr>\r\n                <td width='61%' align='left' valign='middle'  style='border:0px !important;color:#999999;font-size:12px;font-family: Verdana,arial,sans-serif;' ><a href='http://www.vendor.example/#AboutUs' target='_blank' style='color:#2da4ff;text-decoration:none;'>About Us</a> | <a href='http://www.vendor.example/#products' target='_blank' style='color:#2da4ff;text-decoration:none;'>Product</a><br />\r\n100 Example Street, Suite 1, Springfield, ST 00000</td>\r\n                <td width='39%' align='right' valign='middle'  style='border:0px !important;color:#999999;font-size:14px;text-transform:uppercase; font-weight:700;font-family: Verdana,arial,sans-serif;' ><a href='http://www.vendor.example/#AboutUs' target='_blank' style='color:#333333;text-decoration:none;'>Vendor<span style='color:#0259af;'>C</span><span style='color:#5f9429;'>O</span></a></td>\r\n              </tr>\r\n            </table></td>\r\n          </tr>\r\n        </table></td>\r\n      </tr>\r\n      <tr>\r\n        <td bgcolor='#f1f1f1' style='border:0px !important;'>&nbsp;</td>\r\n      </tr>\r\n    </table></td>\r\n  </tr>\r\n</table>";
        /// <summary>
        /// Standard template behind each send method's local EmailFrame, with {0} for the body, {1}
        /// for Sent To and {2} for Sent On. Its footer row holds a no-reply notice and the branded
        /// cell that footerText replaces.
        /// </summary>
        public static string EmailFrameWithoutFooter = "<table width='100%' border='0' cellspacing='0' cellpadding='0'>\r\n  <tr>\r\n    <td style='border:0px !important;'><table width='100%' border='0' cellspacing='0' cellpadding='0'>\r\n      <tr>\r\n        <td bgcolor='#29324a' style='border:0px !important;'><table width='600' border='0' align='center' cellpadding='0' cellspacing='0'>\r\n          <tr>\r\n            <td height='10' style='border:0px !important;'>&nbsp;</td>\r\n          </tr>\r\n          <tr>\r\n            <td height='10' align='center' valign='middle' style='border:0px !important;color:#ffffff;  font-weight:700;font-size:24px;font-family:ebura regular, amerika Sans, Verdana, arial, sans-serif'>eContracts</td>\r\n          </tr>\r\n          <tr>\r\n            <td height='10' style='border:0px !important;'>&nbsp;</td>\r\n          </tr>\r\n          <tr>\r\n            <td height='10' bgcolor='#FFFFFF' style='border:0px !important;'>&nbsp;</td>\r\n          </tr>\r\n        </table></td>\r\n      </tr>\r\n      <tr>\r\n        <td bgcolor='#f1f1f1' style='border:0px !important;'><table width='600' border='0' align='center' cellpadding='0' cellspacing='0'>\r\n          <tr>\r\n            <td align='left' valign='top' bgcolor='#FFFFFF' style='border:0px !important;'><table width='100%' border='0' cellspacing='0' cellpadding='10' >\r\n              <tr>\r\n                <td style='border:0px !important;'>\r\n                  {0}\r\n                </td>\r\n              </tr>\r\n              <tr>\r\n                <td style='border:0px !important;'><table width='100%' border='0' cellspacing='0' cellpadding='10'>\r\n                  <tr>\r\n                    <td style='border:0px !important;border-top:1px dashed #c7c7c7 !important;'><table width='100%' border='0' cellspacing='0' cellpadding='0'>\r\n                      <tr>\r\n                        <td align='left' valign='middle'  style='border:0px !important;color:#999999;font-size:12px;font-family: Verdana,arial,sans-serif;'><span style='color:#555555;'>Sent To:</span> {1}</td>\r\n                        <td align='right' valign='middle'  style='border:0px !important;color:#999999;font-size:12px;font-family: Verdana,arial,sans-serif;'><span style='color:#555555;'>Sent On:</span> {2}</td>\r\n                      </tr>\r\n                    </table></td>\r\n                  </tr>\r\n                </table></td>\r\n              </tr>\r\n            </table></td>\r\n          </tr>\r\n        </table></td>\r\n      </tr>\r\n      <tr>\r\n        <td bgcolor='#f1f1f1' style='border:0px !important;'>&nbsp;</td>\r\n      </tr>\r\n <tr>\r\n        <td bgcolor='#f1f1f1' style='border:0px !important;'><table width='600' border='0' align='center' cellpadding='10' cellspacing='0'>\r\n          <tr>\r\n            <td bgcolor='#ffffff' style='border:0px !important;border-top:1px solid #29324a !important;'><table width='100%' border='0' cellspacing='0' cellpadding='0'>\r\n              <tr>\r\n                 <td width='61%' align='left' valign='middle'  style='border:0px !important;color:#999999;font-size:12px;font-family: Verdana,arial,sans-serif;' >This is an auto-generated email, please do not reply.</td>\r\n<td width='39%' align='right' valign='middle'  style='border:0px !important;color:#999999;font-size:14px;text-transform:uppercase; font-weight:700;font-family: Verdana,arial,sans-serif;' ><a href='http://www.vendor.example/#AboutUs' target='_blank' style='color:#333333;text-decoration:none;'>Vendor<span style='color:#0259af;'>C</span><span style='color:#5f9429;'>O</span></a></td>\r\n              </tr>\r\n            </table></td>\r\n          </tr>\r\n        </table></td>\r\n      </tr>\r\n      <tr>\r\n        <td bgcolor='#f1f1f1' style='border:0px !important;'>&nbsp;</td>\r\n      </tr>\r\n    </table></td>\r\n  </tr>\r\n</table>";
        /// <summary>
        /// Same as EmailFrameWithoutFooter, except that the Sent To cell has no {1}. Format
        /// therefore drops the recipient argument, and only {2}, the date, is shown.
        /// </summary>
        public static string EmailFrameWithoutFooterAndSentTo = "<table width='100%' border='0' cellspacing='0' cellpadding='0'>\r\n  <tr>\r\n    <td style='border:0px !important;'><table width='100%' border='0' cellspacing='0' cellpadding='0'>\r\n      <tr>\r\n        <td bgcolor='#29324a' style='border:0px !important;'><table width='600' border='0' align='center' cellpadding='0' cellspacing='0'>\r\n          <tr>\r\n            <td height='10' style='border:0px !important;'>&nbsp;</td>\r\n          </tr>\r\n          <tr>\r\n            <td height='10' align='center' valign='middle' style='border:0px !important;color:#ffffff;  font-weight:700;font-size:24px;font-family:ebura regular, amerika Sans, Verdana, arial, sans-serif'>eContracts</td>\r\n          </tr>\r\n          <tr>\r\n            <td height='10' style='border:0px !important;'>&nbsp;</td>\r\n          </tr>\r\n          <tr>\r\n            <td height='10' bgcolor='#FFFFFF' style='border:0px !important;'>&nbsp;</td>\r\n          </tr>\r\n        </table></td>\r\n      </tr>\r\n      <tr>\r\n        <td bgcolor='#f1f1f1' style='border:0px !important;'><table width='600' border='0' align='center' cellpadding='0' cellspacing='0'>\r\n          <tr>\r\n            <td align='left' valign='top' bgcolor='#FFFFFF' style='border:0px !important;'><table width='100%' border='0' cellspacing='0' cellpadding='10' >\r\n              <tr>\r\n                <td style='border:0px !important;'>\r\n                  {0}\r\n                </td>\r\n              </tr>\r\n              <tr>\r\n                <td style='border:0px !important;'><table width='100%' border='0' cellspacing='0' cellpadding='10'>\r\n                  <tr>\r\n                    <td style='border:0px !important;border-top:1px dashed #c7c7c7 !important;'><table width='100%' border='0' cellspacing='0' cellpadding='0'>\r\n                      <tr>\r\n                        <td align='left' valign='middle'  style='border:0px !important;color:#999999;font-size:12px;font-family: Verdana,arial,sans-serif;'><span style='color:#555555;'></td>\r\n                        <td align='right' valign='middle'  style='border:0px !important;color:#999999;font-size:12px;font-family: Verdana,arial,sans-serif;'><span style='color:#555555;'>Sent On:</span> {2}</td>\r\n                      </tr>\r\n                    </table></td>\r\n                  </tr>\r\n                </table></td>\r\n              </tr>\r\n            </table></td>\r\n          </tr>\r\n        </table></td>\r\n      </tr>\r\n      <tr>\r\n        <td bgcolor='#f1f1f1' style='border:0px !important;'>&nbsp;</td>\r\n      </tr>\r\n <tr>\r\n        <td bgcolor='#f1f1f1' style='border:0px !important;'><table width='600' border='0' align='center' cellpadding='10' cellspacing='0'>\r\n          <tr>\r\n            <td bgcolor='#ffffff' style='border:0px !important;border-top:1px solid #29324a !important;'><table width='100%' border='0' cellspacing='0' cellpadding='0'>\r\n              <tr>\r\n                 <td width='61%' align='left' valign='middle'  style='border:0px !important;color:#999999;font-size:12px;font-family: Verdana,arial,sans-serif;' >This is an auto-generated email, please do not reply.</td>\r\n<td width='39%' align='right' valign='middle'  style='border:0px !important;color:#999999;font-size:14px;text-transform:uppercase; font-weight:700;font-family: Verdana,arial,sans-serif;' ><a href='http://www.vendor.example/#AboutUs' target='_blank' style='color:#333333;text-decoration:none;'>Vendor<span style='color:#0259af;'>C</span><span style='color:#5f9429;'>O</span></a></td>\r\n              </tr>\r\n            </table></td>\r\n          </tr>\r\n        </table></td>\r\n      </tr>\r\n      <tr>\r\n        <td bgcolor='#f1f1f1' style='border:0px !important;'>&nbsp;</td>\r\n      </tr>\r\n    </table></td>\r\n  </tr>\r\n</table>";
    }
}
