/*
 * Reads and writes user activity records in the UserActivity table of Azure Table Storage. Each
 * record's PartitionKey is the account ID and its RowKey, generated by the storage handler, serves
 * as the activity ID. Each list query starts from a PartitionKey condition and ANDs on optional
 * UserID, Object, ActionType, ObjectID and Timestamp conditions. It runs that query on a
 * CloudTable obtained from the shared TableStorageHandler, then passes the rows to
 * ApplyActivityDateAsTimestamp and sorts them newest first. Date bounds are evaluated by the
 * service against the stored Timestamp, while the returned Timestamp is replaced by ActivityDate
 * wherever one is present. The query and write methods catch every exception in their bodies, log
 * it with the method name, account and arguments, and return null or nothing instead of
 * rethrowing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Microsoft.WindowsAzure.Storage.Table;
using System.Xml.Serialization;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.ErrorLogManager;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;

namespace Cyvivik.eContracts365.General
{
    /// <summary>
    /// Holds no static state; both fields are per instance, and the query and write methods
    /// re-create them when null, so those methods can be called in any order after construction.
    /// </summary>
    public class UserActivityManager
    {
        /// <summary>
        /// Shared by the query and write methods for table references, row key generation, inserts,
        /// merges and deletes.
        /// </summary>
        private TableStorageHandler objTableStorage = new TableStorageHandler();
        /// <summary>
        /// Receives every exception caught by the query and write methods; each catch block creates
        /// it on demand if it is null, so logging does not depend on the constructor having run.
        /// </summary>
        private eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
        /// <summary>
        /// Replaces the instances the field initializers have just created, so a new manager starts
        /// with a fresh handler and logger either way.
        /// </summary>
        public UserActivityManager()
        {
            objTableStorage = new TableStorageHandler();
            objErrorLog = new eContracts365ErrorLog();
        }

        /// <summary>
        /// Releases the table storage handler. The class declares no IDisposable interface, so a
        /// using block cannot call this and callers invoke it directly when finished.
        /// </summary>
        public void Dispose()
        {
            UserActivityManager objUserActivity = new UserActivityManager();
            objTableStorage.Dispose();
        }

        /// <summary>
        /// Returns every activity row in one account's partition, newest first by ActivityDate
        /// where set and otherwise by stored Timestamp. On any failure it logs and returns null, so
        /// callers must check for null rather than expect an empty sequence.
        /// </summary>
        public IEnumerable<UserActivityEntity> GetActivities(string accountID)
        {
            IEnumerable<UserActivityEntity> objUserActivityEntity = null;
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                // The table name is a literal repeated in each method of this class, so a
                // different table name has to be changed at every call.
                CloudTable objCloudTableUserActivity = objTableStorage.GetTableReference("UserActivity");

                // CreateIfNotExists makes a request to the storage service and creates the table
                // when it is absent, so the query that follows reads an empty table rather than a
                // missing one.
                objCloudTableUserActivity.CreateIfNotExists();
                // Only PartitionKey is filtered, so this reads the whole partition for the
                // account; ExecuteQuery follows continuation tokens, so a large partition is
                // fetched over several round trips.
                var objTableQuery = new TableQuery<UserActivityEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                // ToList runs the query here, inside the try, so storage errors are caught and
                // logged by this method rather than surfacing later when the caller enumerates.
                // The order by server Timestamp is replaced by the sort on the next line.
                objUserActivityEntity = objCloudTableUserActivity.ExecuteQuery(objTableQuery).ToList().OrderByDescending(a => a.Timestamp);

                // ApplyActivityDateAsTimestamp overwrites Timestamp on the fetched entities, so
                // the sequence is sorted again on the substituted values. For example, a row
                // written at 10:05 with ActivityDate 09:00 sorts as 09:00. The final
                // OrderByDescending is deferred, but it runs over an in-memory list and does not
                // query storage again.
                objUserActivityEntity = ApplyActivityDateAsTimestamp (objUserActivityEntity).OrderByDescending(a=>a.Timestamp);  // Apply ActivityTime as TimeStamp.
            }
            catch (Exception ex)
            {
                // The logger is rebuilt here if the field has become null, because calling
                // LogError on a null field would throw from inside the catch block and escape the
                // method.
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                // The empty array means no extra parameters are recorded; the account ID is passed
                // as its own argument.
                objErrorLog.LogError(ex, "UserActivityManager : GetActivities", accountID, LogPriority.High.ToString(), ModuleType.UserActivityManager.ToString(), LogType.Error.ToString(), new string[0]);
            }
            // Still null if anything above threw, because the assignments never completed.
            return objUserActivityEntity;
        }

       /// <summary>
       /// Adds optional conditions on the Object and ActionType properties. A null or empty
       /// objectType leaves its condition out. An actionType that is null, empty or any casing of
       /// "all" also leaves its condition out, so passing null and "All" returns the same rows as
       /// the single-argument overload.
       /// </summary>
       public IEnumerable<UserActivityEntity> GetActivities(string accountID, string objectType, string actionType)
        {
            IEnumerable<UserActivityEntity> objUserActivityEntity = null;
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                CloudTable objCloudTableUserActivity = objTableStorage.GetTableReference("UserActivity");

                objCloudTableUserActivity.CreateIfNotExists();
                var objTableQuery = new TableQuery<UserActivityEntity>();
                // The filter string is built step by step; CombineFilters wraps each side in
                // parentheses, so successive ANDs nest as ((A) and (B)) and (C).
                string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                if (!string.IsNullOrEmpty(objectType))
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("Object", QueryComparisons.Equal, objectType));
                }
                // The lower-case comparison lets "ALL" or "All" skip the filter, but any other
                // value is sent to the service, which compares ActionType exactly.
                if (!string.IsNullOrEmpty(actionType) && Convert.ToString(actionType).ToLower() != "all")
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("ActionType", QueryComparisons.Equal, actionType));
                }

                // The query object created above is replaced by one carrying the full filter; only
                // this one is executed.
                objTableQuery = new TableQuery<UserActivityEntity>().Where(filter);
                objUserActivityEntity = objCloudTableUserActivity.ExecuteQuery(objTableQuery).ToList().OrderByDescending(a => a.Timestamp);

                objUserActivityEntity = ApplyActivityDateAsTimestamp(objUserActivityEntity).OrderByDescending(a => a.Timestamp);  // Apply ActivityTime as TimeStamp.
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                // Both optional arguments are logged, including null ones, so a failing call can
                // be reproduced from the log entry.
                objErrorLog.LogError(ex, "UserActivityManager : GetActivities", accountID, LogPriority.High.ToString(), ModuleType.UserActivityManager.ToString(), LogType.Error.ToString(), new string[] { objectType, actionType });
            }
            return objUserActivityEntity;
        }

        /// <summary>
        /// Like the previous overload, but restricted to rows whose server-maintained Timestamp is
        /// at or before tillDate. The cutoff applies to the stored Timestamp before ActivityDate is
        /// substituted, so a returned row can carry an ActivityDate later than tillDate.
        /// </summary>
        public IEnumerable<UserActivityEntity> GetActivitiesTillDate(string accountID,string objectType, string actionType,DateTime tillDate)
        {
            IEnumerable<UserActivityEntity> objUserActivityEntity = null;
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                CloudTable objCloudTableUserActivity = objTableStorage.GetTableReference("UserActivity");

                objCloudTableUserActivity.CreateIfNotExists();
                var objTableQuery = new TableQuery<UserActivityEntity>();

                string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // tillDate converts implicitly to DateTimeOffset. A DateTime of Local or
                // Unspecified kind takes the machine's local offset, so the same wall-clock value
                // selects different instants on servers in different time zones.
                string filterDate = TableQuery.GenerateFilterConditionForDate("Timestamp", QueryComparisons.LessThanOrEqual, tillDate);
                // The date condition is ANDed in ahead of the optional Object and ActionType
                // conditions.
                filter = TableQuery.CombineFilters(filter, TableOperators.And, filterDate);
               
                if (!string.IsNullOrEmpty(objectType))
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("Object", QueryComparisons.Equal, objectType));
                }
                if (!string.IsNullOrEmpty(actionType) && Convert.ToString(actionType).ToLower() != "all")
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("ActionType", QueryComparisons.Equal, actionType));
                }

                objTableQuery = new TableQuery<UserActivityEntity>().Where(filter);
                objUserActivityEntity = objCloudTableUserActivity.ExecuteQuery(objTableQuery).ToList().OrderByDescending(a => a.Timestamp);

                objUserActivityEntity = ApplyActivityDateAsTimestamp(objUserActivityEntity).OrderByDescending(a => a.Timestamp);  // Apply ActivityTime as TimeStamp.
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                // tillDate.ToString formats the date in the current culture for the log entry.
                objErrorLog.LogError(ex, "UserActivityManager : GetActivitiesTillDate", accountID, LogPriority.High.ToString(), ModuleType.UserActivityManager.ToString(), LogType.Error.ToString(), new string[] { objectType, actionType, tillDate.ToString() });
            }
            return objUserActivityEntity;
        }

        /// <summary>
        /// Both bounds are optional: with no fromDate the lower bound is seven days before now, and
        /// with no toDate there is no upper bound. This method also treats an actionType of "0" as
        /// no filter, which the other query methods do not.
        /// </summary>
        public IEnumerable<UserActivityEntity> GetActivitiesOnDateInterval(string accountID, string objectType, string actionType, DateTime? fromDate, DateTime? toDate)
        {
            IEnumerable<UserActivityEntity> objUserActivityEntity = null;
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                CloudTable objCloudTableUserActivity = objTableStorage.GetTableReference("UserActivity");

                objCloudTableUserActivity.CreateIfNotExists();
                var objTableQuery = new TableQuery<UserActivityEntity>();

                string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                
                // Apply From Date filter
                if (fromDate.HasValue)
                {
                    // Convert.ToDateTime on a DateTime returns the same value; the lower bound is
                    // inclusive.
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterConditionForDate("Timestamp", QueryComparisons.GreaterThanOrEqual, Convert.ToDateTime(fromDate.Value)));
                }
                else
                {
                    // DateTime.Now keeps its time of day. Called at 15:00 with fromDate null, the
                    // window starts at 15:00 seven days earlier, not at that day's midnight.
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterConditionForDate("Timestamp", QueryComparisons.GreaterThanOrEqual, DateTime.Now.AddDays(-7)));
                }
                // Apply To Date filter
                if (toDate.HasValue)
                {
                    // The upper bound is exclusive and moved one day on, so a toDate at midnight
                    // covers that whole day: a toDate of 00:00 admits anything before 00:00 of the
                    // following day. A toDate with a time part extends the window 24 hours past
                    // that time.
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterConditionForDate("Timestamp", QueryComparisons.LessThan, Convert.ToDateTime(toDate.Value).AddDays(1)));
                }

                if (!string.IsNullOrEmpty(objectType))
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("Object", QueryComparisons.Equal, objectType));
                }
                // "0", "all" in any casing, null and empty all skip this condition; any other
                // value becomes an exact ActionType match.
                if (!string.IsNullOrEmpty(actionType) && actionType != "0" && Convert.ToString(actionType).ToLower() != "all")
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("ActionType", QueryComparisons.Equal, actionType));
                }

                objTableQuery = new TableQuery<UserActivityEntity>().Where(filter);
                objUserActivityEntity = objCloudTableUserActivity.ExecuteQuery(objTableQuery).ToList().OrderByDescending(a => a.Timestamp);

                // The bounds above were tested against stored Timestamp, while the order returned
                // here uses ActivityDate where one is set.
                objUserActivityEntity = ApplyActivityDateAsTimestamp(objUserActivityEntity).OrderByDescending (a => a.Timestamp);  // Apply ActivityTime as TimeStamp.
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                // A nullable date with no value prints as an empty string, so the log shows which
                // bounds were defaulted.
                objErrorLog.LogError(ex, "UserActivityManager : GetActivitiesOnDateInterval", accountID, LogPriority.High.ToString(), ModuleType.UserActivityManager.ToString(), LogType.Error.ToString(), new string[] { objectType, actionType, fromDate.ToString(), toDate.ToString() });
            }
            return objUserActivityEntity;
        }

        /// <summary>
        /// Finds activity for one object and, when the type is contract or request, also for items
        /// recorded with that object as their parent.
        /// </summary>
        public IEnumerable<UserActivityEntity> GetActivitiesForObject(string accountID, string objectID, string objectType, string actionType)
        {
            IEnumerable<UserActivityEntity> objUserActivityEntity = null;
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                CloudTable objCloudTableUserActivity = objTableStorage.GetTableReference("UserActivity");

                objCloudTableUserActivity.CreateIfNotExists();
                var objTableQuery = new TableQuery<UserActivityEntity>();

                string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // Stays empty unless the parent clause below is built.
                string secondFilter = string.Empty;

                // The nested checks behave like the combined condition used elsewhere: null, empty
                // or "all" in any casing skips the ActionType filter.
                if (!string.IsNullOrEmpty(actionType))
                {
                    if (Convert.ToString(actionType).ToLower() != "all")
                    {
                        filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("ActionType", QueryComparisons.Equal, actionType));
                    }
                }

                // objectID is only used inside this block, so an empty objectType returns all
                // activity in the account, subject to actionType, whatever objectID holds.
                if (!string.IsNullOrEmpty(objectType))
                {
                    string thirdFilter = TableQuery.GenerateFilterCondition("ObjectID", QueryComparisons.Equal, objectID);
                    thirdFilter = TableQuery.CombineFilters(thirdFilter, TableOperators.And, TableQuery.GenerateFilterCondition("Object", QueryComparisons.Equal, objectType));
                    // The type test here is case-insensitive, but the value sent to the service in
                    // both the Object and ParentObject conditions is objectType as given, which
                    // the service compares exactly.
                    if (Convert.ToString(objectType).ToLower() == "contract" || Convert.ToString(objectType).ToLower() == "request")
                    {
                        secondFilter = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("ParentObjectID", QueryComparisons.Equal, objectID), TableOperators.And, TableQuery.GenerateFilterCondition("ParentObject", QueryComparisons.Equal, objectType));
                        // With objectType "contract" and objectID "42" the clause becomes
                        // (ObjectID eq '42' and Object eq 'contract') or (ParentObjectID eq '42'
                        // and ParentObject eq 'contract'), so child activity that names this
                        // parent is included.
                        thirdFilter = TableQuery.CombineFilters(thirdFilter, TableOperators.Or, secondFilter);
                    }
                    // The object clause is ANDed after any ActionType condition; CombineFilters
                    // parenthesizes it, so the OR stays inside its group and does not widen the
                    // partition or action filters.
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, thirdFilter);
                }

                objTableQuery = new TableQuery<UserActivityEntity>().Where(filter);
                objUserActivityEntity = objCloudTableUserActivity.ExecuteQuery(objTableQuery).ToList().OrderByDescending(a => a.Timestamp);

                objUserActivityEntity = ApplyActivityDateAsTimestamp(objUserActivityEntity).OrderByDescending(a => a.Timestamp);  // Apply ActivityTime as TimeStamp.
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                objErrorLog.LogError(ex, "UserActivityManager : GetActivitiesForObject", accountID, LogPriority.High.ToString(), ModuleType.UserActivityManager.ToString(), LogType.Error.ToString(),new string[] { objectID, objectType, actionType });
            }
            return objUserActivityEntity;
        }

        /// <summary>
        /// Point lookup by account and activity ID, where the activity ID is the RowKey set by
        /// CreateUserActivity. It returns null both when no row matches and when the lookup throws,
        /// and DeleteUserActivity relies on that.
        /// </summary>
        public UserActivityEntity GetActivityDetail(string accountID, string activityID)
        {
            UserActivityEntity objUserActivityEntity = null;
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                CloudTable objCloudTableUserActivity = objTableStorage.GetTableReference("UserActivity");

                objCloudTableUserActivity.CreateIfNotExists();
                // PartitionKey and RowKey together identify at most one entity, so this query
                // yields zero or one row.
                var objTableQuery = new TableQuery<UserActivityEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, activityID)));

                // ExecuteQuery returns a lazy sequence; the Count call and FirstOrDefault below
                // each enumerate it, and each enumeration sends the query to the service.
                var objUserActivityEntities = objCloudTableUserActivity.ExecuteQuery(objTableQuery);

                // Unlike the list methods, this returns the entity as stored, without ActivityDate
                // substituted into Timestamp.
                if (objUserActivityEntities.Count() > 0)
                { objUserActivityEntity = objUserActivityEntities.FirstOrDefault(); }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                objErrorLog.LogError(ex, "UserActivityManager : GetActivityDetail", accountID, LogPriority.High.ToString(), ModuleType.UserActivityManager.ToString(), LogType.Error.ToString(), new string[] { activityID });
            }
            return objUserActivityEntity;
        }

        /// <summary>
        /// One user's activity within the account over roughly the last month, with no Object or
        /// ActionType filters.
        /// </summary>
        public IEnumerable<UserActivityEntity> GetUserActivities(string accountID, string userID)
        {
            IEnumerable<UserActivityEntity> objUserActivityEntity = null;
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                CloudTable objCloudTableUserActivity = objTableStorage.GetTableReference("UserActivity");

                objCloudTableUserActivity.CreateIfNotExists();
                string filter = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("UserID", QueryComparisons.Equal, userID));

                // AddMonths keeps the time of day and clamps the day when the previous month is
                // shorter. From the 31st of a month that follows a 30-day month, the window
                // therefore starts on the 30th of that previous month.
                filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterConditionForDate("Timestamp", QueryComparisons.GreaterThanOrEqual, DateTime.Now.AddMonths(-1)));
                var objTableQuery = new TableQuery<UserActivityEntity>().Where(filter);

                 
                objUserActivityEntity = objCloudTableUserActivity.ExecuteQuery(objTableQuery).ToList().OrderByDescending(a => a.Timestamp);

                objUserActivityEntity = ApplyActivityDateAsTimestamp(objUserActivityEntity).OrderByDescending(a => a.Timestamp);  // Apply ActivityTime as TimeStamp.
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                objErrorLog.LogError(ex, "UserActivityManager : GetUserActivities", accountID, LogPriority.High.ToString(), ModuleType.UserActivityManager.ToString(), LogType.Error.ToString(), new string[] { userID });
            }
            return objUserActivityEntity;
        }

        /// <summary>
        /// Same account and user conditions as the overload above, but without the one-month limit,
        /// and with optional Object and ActionType conditions that follow the same rules as
        /// GetActivities.
        /// </summary>
        public IEnumerable<UserActivityEntity> GetUserActivities(string accountID, string userID, string objectType, string actionType)
        {
            IEnumerable<UserActivityEntity> objUserActivityEntity = null;
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                CloudTable objCloudTableUserActivity = objTableStorage.GetTableReference("UserActivity");

                objCloudTableUserActivity.CreateIfNotExists();
                var objTableQuery = new TableQuery<UserActivityEntity>();
                string filterAccountID = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                string filterUser = TableQuery.GenerateFilterCondition("UserID", QueryComparisons.Equal, userID);
                // The account and user conditions are combined first, so the optional ones extend
                // a single AND chain.
                string filter = TableQuery.CombineFilters(filterAccountID, TableOperators.And, filterUser);
                if (!string.IsNullOrEmpty(objectType))
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("Object", QueryComparisons.Equal, objectType));
                }
                if (!string.IsNullOrEmpty(actionType) && Convert.ToString(actionType).ToLower() != "all")
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("ActionType", QueryComparisons.Equal, actionType));
                }

                objTableQuery = new TableQuery<UserActivityEntity>().Where(filter);
                objUserActivityEntity = objCloudTableUserActivity.ExecuteQuery(objTableQuery).ToList().OrderByDescending(a => a.Timestamp);

                objUserActivityEntity = ApplyActivityDateAsTimestamp(objUserActivityEntity).OrderByDescending(a => a.Timestamp);  // Apply ActivityTime as TimeStamp.
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                objErrorLog.LogError(ex, "UserActivityManager : GetUserActivities", accountID, LogPriority.High.ToString(), ModuleType.UserActivityManager.ToString(), LogType.Error.ToString(), new string[] { userID, objectType, actionType });
            }
            return objUserActivityEntity;
        }

        /// <summary>
        /// One user's activity on the calendar day of date; the time part of date does not affect
        /// which rows match.
        /// </summary>
        public IEnumerable<UserActivityEntity> GetUserActivitiesOnDate(string accountID, string userID, string objectType, string actionType,DateTime date)
        {
            IEnumerable<UserActivityEntity> objUserActivityEntity = null;
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                CloudTable objCloudTableUserActivity = objTableStorage.GetTableReference("UserActivity");

                objCloudTableUserActivity.CreateIfNotExists();
                var objTableQuery = new TableQuery<UserActivityEntity>();
                string filterAccountID = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // The Timestamp must fall within the calendar day of date, from its midnight up to
                // the next midnight.
                string filterDate = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate("Timestamp", QueryComparisons.GreaterThanOrEqual, date.Date), TableOperators.And, TableQuery.GenerateFilterConditionForDate("Timestamp", QueryComparisons.LessThan, date.Date.AddDays(1)));
                string filterUser = TableQuery.GenerateFilterCondition("UserID", QueryComparisons.Equal, userID);
                // The user and day conditions are grouped before being ANDed with the partition
                // condition; since every operator is AND, the grouping does not change which rows
                // match.
                string filter = TableQuery.CombineFilters(filterAccountID, TableOperators.And, TableQuery.CombineFilters(filterUser, TableOperators.And, filterDate));
                if (!string.IsNullOrEmpty(objectType))
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("Object", QueryComparisons.Equal, objectType));
                }
                if (!string.IsNullOrEmpty(actionType) && Convert.ToString(actionType).ToLower() != "all")
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("ActionType", QueryComparisons.Equal, actionType));
                }

                objTableQuery = new TableQuery<UserActivityEntity>().Where(filter);
                objUserActivityEntity = objCloudTableUserActivity.ExecuteQuery(objTableQuery).ToList().OrderByDescending(a => a.Timestamp);
                // The day boundaries apply to stored Timestamp, so a row whose ActivityDate falls
                // on another day can still be returned and will show that other day after
                // substitution.
                objUserActivityEntity = ApplyActivityDateAsTimestamp(objUserActivityEntity).OrderByDescending(a => a.Timestamp);  // Apply ActivityTime as TimeStamp.
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                objErrorLog.LogError(ex, "UserActivityManager : GetUserActivitiesOnDate", accountID, LogPriority.High.ToString(), ModuleType.UserActivityManager.ToString(), LogType.Error.ToString(), new string[] { userID, objectType, actionType, date.ToString() });
            }
            return objUserActivityEntity;
        }

        /// <summary>
        /// One user's activity stored at or before tillDate with no lower bound, optionally
        /// narrowed by Object and ActionType.
        /// </summary>
        public IEnumerable<UserActivityEntity> GetUserActivitiesTillDate(string accountID, string userID, string objectType, string actionType, DateTime tillDate)
        {
            IEnumerable<UserActivityEntity> objUserActivityEntity = null;
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                CloudTable objCloudTableUserActivity = objTableStorage.GetTableReference("UserActivity");

                objCloudTableUserActivity.CreateIfNotExists();
                var objTableQuery = new TableQuery<UserActivityEntity>();
                string filterAccountID = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // The cutoff is inclusive at the exact instant of tillDate; unlike
                // GetUserActivitiesOnDate, it is not rounded to a day.
                string filterDate = TableQuery.GenerateFilterConditionForDate("Timestamp", QueryComparisons.LessThanOrEqual, tillDate);
                string filterUser = TableQuery.GenerateFilterCondition("UserID", QueryComparisons.Equal, userID);
                string filter = TableQuery.CombineFilters(filterAccountID, TableOperators.And, TableQuery.CombineFilters(filterUser, TableOperators.And, filterDate));
                if (!string.IsNullOrEmpty(objectType))
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("Object", QueryComparisons.Equal, objectType));
                }
                if (!string.IsNullOrEmpty(actionType) && Convert.ToString(actionType).ToLower() != "all")
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("ActionType", QueryComparisons.Equal, actionType));
                }

                objTableQuery = new TableQuery<UserActivityEntity>().Where(filter);
                objUserActivityEntity = objCloudTableUserActivity.ExecuteQuery(objTableQuery).ToList().OrderByDescending(a => a.Timestamp);

                objUserActivityEntity = ApplyActivityDateAsTimestamp(objUserActivityEntity).OrderByDescending(a => a.Timestamp);  // Apply ActivityTime as TimeStamp.
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                objErrorLog.LogError(ex, "UserActivityManager : GetUserActivitiesTillDate", accountID, LogPriority.High.ToString(), ModuleType.UserActivityManager.ToString(), LogType.Error.ToString(), new string[] { userID, objectType, actionType, tillDate.ToString() });
            }
            return objUserActivityEntity;
        }

        /// <summary>
        /// Both dates are required here, unlike GetActivitiesOnDateInterval, where they are
        /// nullable and defaulted.
        /// </summary>
        public IEnumerable<UserActivityEntity> GetUserActivitiesOnDateInterval(string accountID, string userID, string objectType, string actionType, DateTime fromDate, DateTime toDate)
        {
            IEnumerable<UserActivityEntity> objUserActivityEntity = null;
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                CloudTable objCloudTableUserActivity = objTableStorage.GetTableReference("UserActivity");

                objCloudTableUserActivity.CreateIfNotExists();
                var objTableQuery = new TableQuery<UserActivityEntity>();
                string filterAccountID = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                string filterUser = TableQuery.GenerateFilterCondition("UserID", QueryComparisons.Equal, userID);
                string filterFromDate = TableQuery.GenerateFilterConditionForDate("Timestamp", QueryComparisons.GreaterThanOrEqual, fromDate);
                // toDate is inclusive and used as given, with no day added. A toDate at midnight
                // admits rows only up to that instant, not the rest of that day, and a fromDate
                // later than toDate matches nothing.
                string filterToDate = TableQuery.GenerateFilterConditionForDate("Timestamp", QueryComparisons.LessThanOrEqual, toDate);
                string filter = TableQuery.CombineFilters(TableQuery.CombineFilters(filterAccountID, TableOperators.And, filterUser), TableOperators.And, TableQuery.CombineFilters(filterFromDate, TableOperators.And, filterToDate));
                if (!string.IsNullOrEmpty(objectType))
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("Object", QueryComparisons.Equal, objectType));
                }
                if (!string.IsNullOrEmpty(actionType) && Convert.ToString(actionType).ToLower() != "all")
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("ActionType", QueryComparisons.Equal, actionType));
                }

                objTableQuery = new TableQuery<UserActivityEntity>().Where(filter);
                objUserActivityEntity = objCloudTableUserActivity.ExecuteQuery(objTableQuery).ToList().OrderByDescending(a => a.Timestamp);

                objUserActivityEntity = ApplyActivityDateAsTimestamp(objUserActivityEntity).OrderByDescending(a => a.Timestamp);  // Apply ActivityTime as TimeStamp.
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                objErrorLog.LogError(ex, "UserActivityManager : GetUserActivitiesOnDateInterval", accountID, LogPriority.High.ToString(), ModuleType.UserActivityManager.ToString(), LogType.Error.ToString(), new string[] { userID, objectType, actionType, fromDate.ToString(), toDate.ToString() });
            }
            return objUserActivityEntity;
        }

        /// <summary>
        /// Unlike GetActivitiesForObject, objectID is always filtered, even when objectType is
        /// empty, and rows linked to the object only through ParentObjectID are not included.
        /// </summary>
        public IEnumerable<UserActivityEntity> GetUserActivitiesForObject(string accountID, string userID, string objectID,string objectType,string actionType)
        {
            IEnumerable<UserActivityEntity> objUserActivityEntity = null;
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                CloudTable objCloudTableUserActivity = objTableStorage.GetTableReference("UserActivity");

                objCloudTableUserActivity.CreateIfNotExists();
                var objTableQuery = new TableQuery<UserActivityEntity>();
                string filterAccountID = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                string filterUserID = TableQuery.GenerateFilterCondition("UserID", QueryComparisons.Equal, userID);
                string filterObjectID = TableQuery.GenerateFilterCondition("ObjectID", QueryComparisons.Equal, objectID);
                // The account, user and object conditions form the mandatory core, and the
                // optional Object and ActionType conditions are ANDed onto it.
                string filter = TableQuery.CombineFilters(filterAccountID, TableOperators.And, TableQuery.CombineFilters(filterUserID,TableOperators.And,filterObjectID));
                if (!string.IsNullOrEmpty(objectType))
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("Object", QueryComparisons.Equal, objectType));
                }
                if (!string.IsNullOrEmpty(actionType) && Convert.ToString(actionType).ToLower() != "all")
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("ActionType", QueryComparisons.Equal, actionType));
                }

                objTableQuery = new TableQuery<UserActivityEntity>().Where(filter);
                objUserActivityEntity = objCloudTableUserActivity.ExecuteQuery(objTableQuery).ToList().OrderByDescending(a => a.Timestamp);

                objUserActivityEntity = ApplyActivityDateAsTimestamp(objUserActivityEntity).OrderByDescending(a => a.Timestamp);  // Apply ActivityTime as TimeStamp.
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                objErrorLog.LogError(ex, "UserActivityManager : GetUserActivitiesForObject", accountID, LogPriority.High.ToString(), ModuleType.UserActivityManager.ToString(), LogType.Error.ToString(), new string[] { userID,objectID,objectType,actionType });
            }
            return objUserActivityEntity;
        }

        /// <summary>
        /// Stores one new entity under the account's partition. The passed entity is modified: its
        /// PartitionKey and RowKey are overwritten, so any keys the caller set are ignored.
        /// Afterwards the caller can read the generated RowKey as the activity ID for
        /// GetActivityDetail, UpdateUserActivity and DeleteUserActivity.
        /// </summary>
        public void CreateUserActivity(string accountID,UserActivityEntity userActivity)
        {
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }
                userActivity.PartitionKey = accountID;
                // The RowKey comes from the storage handler, not from anything in the entity.
                userActivity.RowKey = objTableStorage.GenerateRowKey();
                objTableStorage.InsertItem("UserActivity", userActivity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }
                // On failure the entity is serialized to XML so the full payload appears in the
                // log; this needs the entity type to be XML-serializable, and an exception thrown
                // while serializing is not caught here.
                var output = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(userActivity.GetType());
                serializer.Serialize(output, userActivity);

                objErrorLog.LogError(ex, "UserActivityManager : CreateUserActivity", accountID, LogPriority.High.ToString(), ModuleType.UserActivityManager.ToString(), LogType.Error.ToString(), new string[] { output.ToString()});
                return;
            }
        }

        /// <summary>
        /// Stamps every entity in the list with the account partition and its own generated RowKey,
        /// then writes them all in one InsertOrMergeBulk call. The loop stores the caller's own
        /// references in the new list, so the caller's entities are the ones modified.
        /// </summary>
        public void CreateUserActivityBulk(string accountID, List<UserActivityEntity> userActivity)
        {
            List<UserActivityEntity> objUserActList = new List<UserActivityEntity>();

            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                // An empty list still reaches InsertOrMergeBulk, with no items.
                foreach (UserActivityEntity userAct in userActivity)
                {
                    UserActivityEntity objUserAct = new UserActivityEntity();
                    objUserAct = userAct;
                    objUserAct.PartitionKey = accountID;
                    // Each entity gets its own RowKey, so two entities with identical content
                    // still become separate rows.
                    objUserAct.RowKey = objTableStorage.GenerateRowKey();
                    objUserActList.Add(objUserAct);
                }
                objTableStorage.InsertOrMergeBulk("UserActivity", objUserActList.AsEnumerable(), true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }
                var output = new StringWriter();
                // The whole list, not a single entity, is serialized for the log entry.
                XmlSerializer serializer = new XmlSerializer(userActivity.GetType());
                serializer.Serialize(output, userActivity);

                objErrorLog.LogError(ex, "UserActivityManager : CreateUserActivity", accountID, LogPriority.High.ToString(), ModuleType.UserActivityManager.ToString(), LogType.Error.ToString(), new string[] { output.ToString() });
            }
        }

        /// <summary>
        /// Writes the entity onto the row identified by account and activityID through the
        /// handler's Merge. The caller's entity is given these keys, overwriting any it carried.
        /// </summary>
        public void UpdateUserActivity(string accountID, string activityID, UserActivityEntity userActivity)
        {
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }
                userActivity.PartitionKey = accountID;
                userActivity.RowKey = activityID;

                objTableStorage.Merge("UserActivity", userActivity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }
                var output = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(userActivity.GetType());
                serializer.Serialize(output, userActivity);

                // activityID is logged on its own as well as inside the serialized entity.
                objErrorLog.LogError(ex, "UserActivityManager : UpdateUserActivity", accountID, LogPriority.High.ToString(), ModuleType.UserActivityManager.ToString(), LogType.Error.ToString(), new string[] { activityID, output.ToString() });
            }
        }

        /// <summary>
        /// Reads the stored row first and passes that entity to the handler's Delete, rather than
        /// building one from the two keys.
        /// </summary>
        public void DeleteUserActivity(string accountID, string activityID)
        {
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                // GetActivityDetail catches its own errors and returns null both for a missing row
                // and for a failed lookup; that null is handed to Delete as is.
                UserActivityEntity objUserActivityEntity = GetActivityDetail(accountID, activityID);
                objTableStorage.Delete("UserActivity", objUserActivityEntity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                objErrorLog.LogError(ex, "UserActivityManager : DeleteUserActivity", accountID, LogPriority.High.ToString(), ModuleType.UserActivityManager.ToString(), LogType.Error.ToString(), new string[] { activityID });
            }
        }

        /// <summary>
        /// Returns the most recent activity linked to a CollaborationID in the account, or null.
        /// The order here uses stored Timestamp only, since ApplyActivityDateAsTimestamp is not
        /// applied.
        /// </summary>
        public UserActivityEntity GetUserActivitiesForShareDocument(string accountID, string CollaborationID)
        {
            UserActivityEntity objUserActivityEntity = null;
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                CloudTable objCloudTableUserActivity = objTableStorage.GetTableReference("UserActivity");

                objCloudTableUserActivity.CreateIfNotExists();
                // CollaborationID is not a key property, so the service scans the account's
                // partition to find matching rows.
                var objTableQuery = new TableQuery<UserActivityEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("CollaborationID", QueryComparisons.Equal, CollaborationID)));

                // There is no ToList here, so the sort and the query run only when the sequence is
                // enumerated below.
                var objUserActivityEntities = objCloudTableUserActivity.ExecuteQuery(objTableQuery).OrderByDescending(a => a.Timestamp);

                if (objUserActivityEntities.Count() > 0)
                { objUserActivityEntity = objUserActivityEntities.FirstOrDefault(); }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                // Uses a shorter LogError overload that takes the collaboration ID as its last
                // argument.
                objErrorLog.LogError(ex, "UserActivityManager : GetUserActivitiesForShareDocument", accountID, CollaborationID);
            }
            return objUserActivityEntity;
        }

        /// <summary>
        /// Returns the last 30 days of activity for the ID passed as objectID, which the filter
        /// compares with the UserID property. Unless actionType is empty or "all", it is compared
        /// with the Object property.
        /// </summary>
        public IEnumerable<UserActivityEntity> GetUserActivitiesByuserid(string accountID, string objectID, string actionType)
        {
            IEnumerable<UserActivityEntity> objUserActivityEntity = null;
            try
            {
                // Both ends come from one DateTime.Now reading, so the window spans exactly 30
                // days up to the moment of the call.
                DateTime endDate = DateTime.Now;
                DateTime startDate = endDate.AddDays(-30);

              
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                CloudTable objCloudTableUserActivity = objTableStorage.GetTableReference("UserActivity");

                objCloudTableUserActivity.CreateIfNotExists();
                var objTableQuery = new TableQuery<UserActivityEntity>();

                string filterAccountID = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                string filterObjectID = TableQuery.GenerateFilterCondition("UserID", QueryComparisons.Equal, objectID);
                string filterFromDate = TableQuery.GenerateFilterConditionForDate("Timestamp", QueryComparisons.GreaterThanOrEqual, startDate);

                string filter = TableQuery.CombineFilters(filterAccountID, TableOperators.And,  filterObjectID);
                filter = TableQuery.CombineFilters(filter, TableOperators.And, filterFromDate);

                // The upper bound is the moment of the call, so rows written after it while the
                // query runs are left out.
                filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterConditionForDate("Timestamp", QueryComparisons.LessThanOrEqual, endDate));

                if (!string.IsNullOrEmpty(actionType))
                {
                    if (Convert.ToString(actionType).ToLower() != "all")
                    {
                        filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("Object", QueryComparisons.Equal, actionType));
                    }
                }

                objTableQuery = new TableQuery<UserActivityEntity>().Where(filter);
             
                objUserActivityEntity = objCloudTableUserActivity.ExecuteQuery(objTableQuery).ToList().OrderByDescending(a => a.Timestamp);

                objUserActivityEntity = ApplyActivityDateAsTimestamp(objUserActivityEntity).OrderByDescending(a => a.Timestamp);  // Apply ActivityTime as TimeStamp.
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                // The two parameters are logged as one string joined by "#".
                objErrorLog.LogError(ex, "UserActivityManager : GetActivitiesForObject", accountID, objectID + "#" + actionType);
            }
            return objUserActivityEntity;
        }


        /// <summary>
        /// Copies each entity's ActivityDate into its Timestamp when ActivityDate has a value, so
        /// callers and later sorts see the activity time rather than the storage write time. The
        /// entities are changed in place and the materialized list is returned. Any failure, such
        /// as a null input, is swallowed and the input is returned unchanged.
        /// </summary>
        public IEnumerable<UserActivityEntity> ApplyActivityDateAsTimestamp(IEnumerable<UserActivityEntity> userActivity)
        {
            try
            {
                // ToList forces any deferred sort or query in the input to run once, so the
                // updates below land on the same objects that are returned.
                var objUserActivity = userActivity.ToList();
                // Rows without ActivityDate keep the server Timestamp, so one result can mix
                // activity times and storage write times.
                objUserActivity.ForEach(userActivityItem => userActivityItem.Timestamp = userActivityItem.ActivityDate.HasValue ? userActivityItem.ActivityDate.Value : userActivityItem.Timestamp);
                // Returning the list rather than the original sequence keeps later enumerations
                // from re-running the source.
                userActivity = objUserActivity;
            }
            catch (Exception)
            { }

            return userActivity;
        }
    }
}
