/*
 * Reads and writes reporting data in Azure Table Storage for one account at a time, using the
 * account or tenant ID as the partition key of each query it builds. Each public method gets a
 * CloudTable from the shared TableStorageHandler, creates the table if it is missing, runs a query
 * or an upsert, and on an exception passes its arguments to the shared error logger instead of
 * throwing. The two summary methods turn a compact filterBy string into an OData filter: values
 * for one field are OR-ed, fields are AND-ed, and EnsureValidPropertyName checks each field name
 * first. Except in the user lookup, query results are handed back as lazy sequences, so the
 * storage requests run when the caller enumerates them.
 */
namespace Cyvivik.eContracts365.ReportManager
{
    using Cyvivik.eContracts365.ErrorLogManager;
    using Cyvivik.eContracts365.StorageHandler;
    using Cyvivik.eContracts365.TableEntities;
    using Cyvivik.eContracts365.UtilityManager;
    using Microsoft.WindowsAzure.Storage.Table;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml.Serialization;

    public partial class ReportManager
    {
        /// <summary>
        /// Shared storage handler. Each method checks it for null and replaces it before use.
        /// </summary>
        private TableStorageHandler tbl = new TableStorageHandler();
        /// <summary>
        /// Error logger, used only from the catch blocks, which recreate it if it is null before
        /// logging.
        /// </summary>
        private eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
        private UtilityManager objUtilityManager = new UtilityManager();

        public ReportManager()
        {
            tbl = new TableStorageHandler();
            objErrorLog = new eContracts365ErrorLog();
            objUtilityManager = new UtilityManager();
        }

        /// <summary>
        /// Returns the first Dashboard row in the account's partition, or null when the partition
        /// is empty or the query throws.
        /// </summary>
        public DashboardEntity GetDashboard(string accountID)
        {
            DashboardEntity dashBoard = null;
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }

                // CreateIfNotExists means a first call for a new deployment yields an empty table
                // and a null result instead of a storage error.
                CloudTable dashBoardTable = tbl.GetTableReference("Dashboard");
                dashBoardTable.CreateIfNotExists();
                TableQuery<DashboardEntity> query = new TableQuery<DashboardEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                IEnumerable<DashboardEntity> entities = dashBoardTable.ExecuteQuery(query);
                // Table Storage returns rows of a partition ordered by RowKey, so First() picks
                // the row with the lowest RowKey.
                if (entities.Count() > 0) dashBoard = entities.First();
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exc, $"ReportManager : GetDashboard", accountID, LogPriority.High.ToString(), ModuleType.Reports.ToString(), LogType.Function.ToString());
            }
            return dashBoard;
        }

        /// <summary>
        /// Upserts the dashboard into the Dashboard table. The entity's own PartitionKey and RowKey
        /// decide which row is written. accountID is used only when logging a failure.
        /// </summary>
        public void AddUpdateDashboard(string accountID, DashboardEntity dashboard)
        {
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }

                tbl.ReplaceOrInsert("Dashboard", dashboard, true);
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // On failure the whole entity is XML-serialized into the log entry, so the data
                // that failed to save can be inspected later. XmlSerializer is built from the
                // runtime type, so derived entity types serialize with all their fields.
                StringWriter sw = new StringWriter();
                XmlSerializer xs = new XmlSerializer(dashboard.GetType());
                xs.Serialize(sw, dashboard);
                objErrorLog.LogError(exc, $"ReportManager : AddUpdateDashboard", accountID, LogPriority.Medium.ToString(), ModuleType.Reports.ToString(), LogType.Function.ToString(), sw.ToString());
            }
        }

        /// <summary>
        /// Returns the account's non-group users sorted by UserName. When a business area path is
        /// given, the list is narrowed to users holding that path at the requested access level.
        /// </summary>
        public IEnumerable<UsersEntity> GetUsersByBusinessAreaPathandAcess(string accountID, string businessAreaPath, string access)
        {
            IEnumerable<UsersEntity> result = null;

            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }

                CloudTable usersTable = tbl.GetTableReference("Users");
                usersTable.CreateIfNotExists();
                TableQuery<UsersEntity> query = new TableQuery<UsersEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                // A user counts as a group only when IsGroup is exactly "Yes", so null or other
                // values are kept. ToList forces the storage read to happen inside the try. The
                // later Where calls are deferred.
                result = usersTable.ExecuteQuery(query).Where(u => u.IsGroup != "Yes").ToList().OrderBy(a => a.UserName);
                // With a null or empty path the full sorted list is returned and access is
                // ignored.
                if (!string.IsNullOrEmpty(businessAreaPath))
                {
                    // Each access level reads its own semicolon-separated field. Any access value
                    // other than these three leaves the list unfiltered.
                    switch (access)
                    {
                        case "Full Access":
                            // Matching is by whole segment. For BusinessArea "Legal;Legal/HR", the
                            // path "Legal" or "Legal/HR" matches, but "Leg" does not. A null field
                            // becomes "", which splits to a single empty segment and matches no
                            // non-empty path.
                            result = result.Where(u => (u.BusinessArea ?? string.Empty).Split(';').Contains(businessAreaPath));
                            break;
                        case "Contribute":
                            result = result.Where(u => (u.BusinessAreaContribute ?? string.Empty).Split(';').Contains(businessAreaPath));
                            break;
                        case "Read":
                            result = result.Where(u => (u.BusinessAreaRead ?? string.Empty).Split(';').Contains(businessAreaPath));
                            break;
                    }
                }
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exc, $"ReportManager : GetUsersByBusinessAreaPathandAcess", accountID, LogPriority.High.ToString(), ModuleType.Reports.ToString(), LogType.Function.ToString(), businessAreaPath, access);
            }
            return result;
        }

        /// <summary>
        /// Builds a filter over the account's Workflows partition from businessAreaPath and
        /// filterBy and returns the matching rows. userID is used only in the error log.
        /// </summary>
        public IEnumerable<WorkflowEntity> GetWorkflowActivitySummary(string accountID, string businessAreaPath, string userID, string filterBy)
        {
            IEnumerable<WorkflowEntity> entities = null;

            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }

                CloudTable workflowTable = tbl.GetTableReference("Workflows");
                workflowTable.CreateIfNotExists();

                string userAgg = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                // An empty path or "All" adds no business area restriction.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                    userAgg = TableQuery.CombineFilters(userAgg, TableOperators.And, TableQuery.GenerateFilterCondition("BusinessAreaPath", QueryComparisons.Equal, businessAreaPath));

                string totalfilter = string.Empty;
                string FinalfilterQuery = string.Empty;
                List<string> statuses = new List<string>();

                // filterBy holds items separated by ';', each written "Field:value1~value2". The
                // values of one item are OR-ed into totalfilter, and the items are AND-ed into
                // FinalfilterQuery. For example, "Status:Active~Draft;Initiator:u1" becomes
                // ((Status eq 'Active') or (Status eq 'Draft')) and (Initiator eq 'u1').
                if (!string.IsNullOrEmpty(filterBy))
                {
                    string[] filterValues = filterBy.Split(';');

                    foreach (string item in filterValues)
                    {
                        // The field is the text before the first ':' and the values come from the
                        // text after the last ':'. An item with no ':' therefore uses the same
                        // text as both field and value.
                        string filter = item.Split(':').First();

                        string[] filterStatus = item.Split(':').Last().Split('~');

                        foreach (string value in filterStatus)
                        {
                            // Empty values and "0" are skipped entirely, so an item whose values
                            // are all skipped contributes nothing.
                            if (!string.IsNullOrEmpty(value) && value != "0")
                            {
                                // Field names go into the filter text as written, while
                                // GenerateFilterCondition quotes the values. The name is therefore
                                // checked before use. A bad name throws ArgumentException, the
                                // catch logs it, and the method returns null.
                                EnsureValidPropertyName(filter);
                                DateTime startDate = new DateTime();
                                DateTime endDate = new DateTime();
                                bool isDate = false;
                                // Any field not named here is treated as a date range when its
                                // value contains " to ", as in "Created:01/01/2020 to 01/31/2020".
                                if (filter != "Status" && filter != "WorkflowType" && filter != "Participants" && filter != "Initiator" && value.Contains(@" to "))
                                {
                                    // Splitting on " to " with RemoveEmptyEntries yields the start
                                    // text in dates[0] and the end text in dates[1].
                                    string[] dates = value.Split(new[] { @" to " }, StringSplitOptions.RemoveEmptyEntries);

                                    // Dates are read strictly as month/day/year and assumed to be
                                    // UTC. If parsing fails, the out value is DateTime.MinValue.
                                    DateTime.TryParseExact(dates[0], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out startDate);
                                    DateTime.TryParseExact(dates[1], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out endDate);
                                    isDate = true;
                                }

                                if (string.IsNullOrEmpty(totalfilter))
                                {
                                    if (isDate)
                                    {
                                        // The end bound is one day past the end date and uses
                                        // LessThan, so the whole end day is included. An end of
                                        // "01/31/2020" gives Created < 02/01/2020 at midnight,
                                        // which keeps a row stamped 01/31/2020 at 23:59.
                                        totalfilter = TableQuery.CombineFilters(
                                   TableQuery.GenerateFilterConditionForDate(filter, QueryComparisons.GreaterThanOrEqual, startDate),
                                   TableOperators.And,
                                   TableQuery.GenerateFilterConditionForDate(filter, QueryComparisons.LessThan, endDate.AddDays(1)));
                                    }
                                    else
                                    {
                                        // A Status value of "All" adds no condition, so
                                        // "Status:All" leaves status unrestricted. Participants
                                        // never adds a condition. Every other field becomes an
                                        // equality test.
                                        if (filter == "Status")
                                        {
                                            if (value != "All" && value != "0")
                                            {
                                                totalfilter = TableQuery.GenerateFilterCondition(filter, QueryComparisons.Equal, value);
                                            }
                                        }
                                        else if (filter != "Participants")
                                        {
                                            if (filter != "Workflow Type")
                                                totalfilter = TableQuery.GenerateFilterCondition(filter, QueryComparisons.Equal, value);
                                            else
                                                totalfilter = TableQuery.GenerateFilterCondition(filter, QueryComparisons.Equal, value);
                                        }
                                    }
                                }
                                else
                                {
                                    if (isDate)
                                    {
                                        totalfilter = TableQuery.CombineFilters(
                                   TableQuery.GenerateFilterConditionForDate(filter, QueryComparisons.GreaterThanOrEqual, startDate),
                                   TableOperators.And,
                                   TableQuery.GenerateFilterConditionForDate(filter, QueryComparisons.LessThan, endDate.AddDays(1)));
                                    }
                                    else
                                    {
                                        // Values after the first one in an item are joined with OR
                                        // onto the conditions already collected for that item.
                                        if (filter == "Status")
                                        {
                                            if (value != "All" && value != "0")
                                            {
                                                totalfilter = TableQuery.CombineFilters(totalfilter, TableOperators.Or, TableQuery.GenerateFilterCondition(filter, QueryComparisons.Equal, value));
                                            }
                                        }
                                        else if(filter != "Participants")
                                        {
                                            totalfilter = TableQuery.CombineFilters(totalfilter, TableOperators.Or, TableQuery.GenerateFilterCondition(filter, QueryComparisons.Equal, value));
                                        }
                                    }
                                }
                            }
                        }
                        // The first item that yields a condition starts FinalfilterQuery, and
                        // later non-empty items are AND-ed on. An item that yields nothing is
                        // dropped rather than producing an empty clause.
                        if (string.IsNullOrEmpty(FinalfilterQuery))
                        {
                            FinalfilterQuery = totalfilter;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(totalfilter))
                            {
                                FinalfilterQuery = TableQuery.CombineFilters(FinalfilterQuery, TableOperators.And, totalfilter);
                            }
                        }
                        // Reset so that the next item's values start a fresh OR group.
                        totalfilter = string.Empty;
                    }
                    // The partition and business area conditions are AND-ed in front, so every
                    // result stays within the account's partition whatever filterBy holds.
                    if (!string.IsNullOrEmpty(FinalfilterQuery))
                        FinalfilterQuery = TableQuery.CombineFilters(userAgg, TableOperators.And, FinalfilterQuery);
                    else
                        FinalfilterQuery = userAgg;
                }
                else
                {
                    FinalfilterQuery = userAgg;
                }

                // ExecuteQuery follows continuation tokens as the sequence is enumerated, so large
                // partitions are read page by page when the caller iterates.
                TableQuery<WorkflowEntity> query1 = new TableQuery<WorkflowEntity>().Where(FinalfilterQuery);
                entities = workflowTable.ExecuteQuery(query1);
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(exc, $"ReportManager : GetWorkflowActivitySummary", accountID, LogPriority.High.ToString(), ModuleType.Reports.ToString(), LogType.Function.ToString(), businessAreaPath, userID, filterBy);
            }
            return entities;
        }

        /// <summary>
        /// Returns every workflow in the tenant's partition, with no further filtering.
        /// </summary>
        public IEnumerable<WorkflowEntity> GetWorkflows(string tenantID)
        {
            IEnumerable<WorkflowEntity> entities = null;

            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }

                CloudTable workflowTable = tbl.GetTableReference("Workflows");
                workflowTable.CreateIfNotExists();
                TableQuery<WorkflowEntity> query = new TableQuery<WorkflowEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID));
                entities = workflowTable.ExecuteQuery(query);
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exc, $"ReportManager : GetWorkflows", tenantID, LogPriority.High.ToString(), ModuleType.Reports.ToString(), LogType.Function.ToString());
            }
            return entities;
        }

        /// <summary>
        /// Returns the account's UserActivity rows whose Timestamp falls within the last ten days.
        /// </summary>
        public IEnumerable<UserActivityEntity> GetActivities(string accountID)
        {
            IEnumerable<UserActivityEntity> userActivity = null;

            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }

                CloudTable documentTable = tbl.GetTableReference("UserActivity");
                documentTable.CreateIfNotExists();

                string userAgg = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // The window is measured back from the current moment. Run at noon on the 20th, it
                // keeps rows stamped from noon on the 10th onward.
                DateTime dt = DateTime.Now;
                dt = dt.AddDays(-10);
                // Timestamp is the system property that Table Storage sets on each write, so this
                // filters by last modification time.
                string str = TableQuery.GenerateFilterConditionForDate("Timestamp", QueryComparisons.GreaterThanOrEqual, dt);
                userAgg = TableQuery.CombineFilters(userAgg, TableOperators.And, str);

                TableQuery<UserActivityEntity> query = new TableQuery<UserActivityEntity>().Where(userAgg);
                userActivity = documentTable.ExecuteQuery(query);
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exc, $"ReportManager : GetActivities", accountID, LogPriority.High.ToString(), ModuleType.Reports.ToString(), LogType.Function.ToString());
            }
            return userActivity;
        }

        /// <summary>
        /// Returns the given contracts that have had no activity since date. A contract is dropped
        /// when any of the account's activity rows stamped at or after date names its RowKey as
        /// ObjectID or as ParentObjectID.
        /// </summary>
        public IEnumerable<ContractsEntity> GetActivities(string accountID, IEnumerable<ContractsEntity> contracts, DateTime date)
        {
            IEnumerable<UserActivityEntity> userActivity = null;
            IEnumerable<ContractsEntity> filteredContracts = null;

            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }

                CloudTable documentTable = tbl.GetTableReference("UserActivity");
                documentTable.CreateIfNotExists();
                string userAgg = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                TableQuery<UserActivityEntity> query = new TableQuery<UserActivityEntity>().Where(userAgg);
                userActivity = documentTable.ExecuteQuery(query);

                // Both filters are deferred. Neither the activity rows nor the contracts are read
                // until the caller enumerates the result.
                filteredContracts = contracts.Where(c => !userActivity
                                                            .Where(t2 => t2.Timestamp >= date)
                                                            .Select(t2 => t2.ObjectID)
                                                            .Contains(c.RowKey));

                // Example: contract C1 with an activity at date plus one hour whose ParentObjectID
                // is C1 is removed here, even if no activity has ObjectID C1.
                filteredContracts = filteredContracts.Where(c => !userActivity
                                                            .Where(t2 => t2.Timestamp >= date)
                                                            .Select(t2=> t2.ParentObjectID)
                                                            .Contains(c.RowKey));
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exc, $"ReportManager : GetActivities", accountID, LogPriority.High.ToString(), ModuleType.Reports.ToString(), LogType.Function.ToString());
            }
            return filteredContracts;
        }

        /// <summary>
        /// Applies the same filterBy scheme as GetWorkflowActivitySummary to the account's
        /// ContractDocuments partition. userID is used only in the error log.
        /// </summary>
        public IEnumerable<DocumentEntity> GetDocumentRecentlyUpdatedSummary(string accountID, string businessAreaPath, string userID, string filterBy)
        {
            IEnumerable<DocumentEntity> entities = null;

            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }

                // The document rows are stored in the ContractDocuments table, and a missing table
                // is created on first use.
                CloudTable documentTable = tbl.GetTableReference("ContractDocuments");

                documentTable.CreateIfNotExists();

                string userAgg = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                // An empty path or "All" adds no business area restriction, as in the workflow
                // summary.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                    userAgg = TableQuery.CombineFilters(userAgg, TableOperators.And, TableQuery.GenerateFilterCondition("BusinessAreaPath", QueryComparisons.Equal, businessAreaPath));

                string totalfilter = string.Empty;
                string FinalfilterQuery = string.Empty;
                List<string> statuses = new List<string>();

                if (!string.IsNullOrEmpty(filterBy))
                {
                    string[] filterValues = filterBy.Split(';');

                    foreach (string item in filterValues)
                    {
                        string filter = item.Split(':').First();

                        string[] filterStatus = item.Split(':').Last().Split('~');

                        foreach (string value in filterStatus)
                        {
                            // Unlike the workflow summary, "0" is not skipped here and, except for
                            // Status, becomes an ordinary equality value.
                            if (!string.IsNullOrEmpty(value))
                            {
                                EnsureValidPropertyName(filter);
                                DateTime startDate = new DateTime();
                                DateTime endDate = new DateTime();
                                bool isDate = false;
                                // These fields are always compared by equality, even when a value
                                // contains " to ". Any other field with " to " in its value is
                                // read as a date range.
                                if (filter != "Status" && filter != "BusinessAreaPath" && filter != "DocumentStatus" && filter != "DocumentType" && filter != "CreationMode" && filter != "Counterparty" && value.Contains(@" to "))
                                {
                                    string[] dates = value.Split(new[] { @" to " }, StringSplitOptions.RemoveEmptyEntries);

                                    // The dates are parsed as month/day/year in UTC. A value that
                                    // fails to parse leaves DateTime.MinValue as that bound.
                                    DateTime.TryParseExact(dates[0], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out startDate);
                                    DateTime.TryParseExact(dates[1], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out endDate);
                                    isDate = true;
                                }

                                if (string.IsNullOrEmpty(totalfilter))
                                {
                                    if (isDate)
                                    {
                                        // A range such as "Modified:03/01/2021 to 03/05/2021"
                                        // keeps rows from 03/01 inclusive up to, but not
                                        // including, 03/06 at midnight.
                                        totalfilter = TableQuery.CombineFilters(
                                   TableQuery.GenerateFilterConditionForDate(filter, QueryComparisons.GreaterThanOrEqual, startDate),
                                   TableOperators.And,
                                   TableQuery.GenerateFilterConditionForDate(filter, QueryComparisons.LessThan, endDate.AddDays(1)));
                                    }
                                    else
                                    {
                                        // Status "All" or "0" adds nothing, and Participants never
                                        // adds a condition. Any other field becomes an equality
                                        // test on its raw value.
                                        if (filter == "Status" && (value != "All" && value != "0"))
                                        {
                                            totalfilter = TableQuery.GenerateFilterCondition(filter, QueryComparisons.Equal, value);
                                        }
                                        else if(filter != "Participants" && filter != "Status")
                                        {
                                            totalfilter = TableQuery.GenerateFilterCondition(filter, QueryComparisons.Equal, value);
                                        }
                                    }
                                }
                                else
                                {
                                    if (isDate)
                                    {
                                        totalfilter = TableQuery.CombineFilters(
                                   TableQuery.GenerateFilterConditionForDate(filter, QueryComparisons.GreaterThanOrEqual, startDate),
                                   TableOperators.And,
                                   TableQuery.GenerateFilterConditionForDate(filter, QueryComparisons.LessThan, endDate.AddDays(1)));
                                    }
                                    else
                                    {
                                        // Later values of the same item are OR-ed onto its group
                                        // under the same Status and Participants rules.
                                        if (filter == "Status" && (value != "All" && value != "0"))
                                        {
                                            totalfilter = TableQuery.CombineFilters(totalfilter, TableOperators.Or, TableQuery.GenerateFilterCondition(filter, QueryComparisons.Equal, value));
                                        }
                                        else if (filter != "Participants" && filter != "Status")
                                        {
                                            totalfilter = TableQuery.CombineFilters(totalfilter, TableOperators.Or, TableQuery.GenerateFilterCondition(filter, QueryComparisons.Equal, value));
                                        }
                                    }
                                }

                            }
                        }
                        // Items are AND-ed together as in the workflow summary, and an item that
                        // produces nothing is skipped.
                        if (string.IsNullOrEmpty(FinalfilterQuery))
                        {
                            FinalfilterQuery = totalfilter;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(totalfilter))
                            {
                                FinalfilterQuery = TableQuery.CombineFilters(FinalfilterQuery, TableOperators.And, totalfilter);
                            }
                        }
                        totalfilter = string.Empty;
                    }
                    // The partition and business area filter always leads, so results never leave
                    // the account's partition.
                    if (!string.IsNullOrEmpty(FinalfilterQuery)) FinalfilterQuery = TableQuery.CombineFilters(userAgg, TableOperators.And, FinalfilterQuery);
                    else FinalfilterQuery = userAgg;
                }
                else
                {
                    FinalfilterQuery = userAgg;
                }

                // The query is returned unenumerated, and its pages are fetched as the caller
                // iterates.
                TableQuery<DocumentEntity> query = new TableQuery<DocumentEntity>().Where(FinalfilterQuery);
                entities = documentTable.ExecuteQuery(query);
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exc, $"ReportManager : GetDocumentRecentlyUpdatedSummary", accountID, LogPriority.High.ToString(), ModuleType.Reports.ToString(), LogType.Function.ToString(), businessAreaPath, userID, filterBy);
            }
            return entities;
        }

        /// <summary>
        /// Accepts only identifier-like names: the first character must be a letter or '_', and the
        /// rest letters, digits or '_'. "DueDate" and "_x1" pass. "Due Date", "1st" and "a eq a"
        /// fail.
        /// </summary>
        private static void EnsureValidPropertyName(string name)
        {
            if (string.IsNullOrEmpty(name) || !(char.IsLetter(name[0]) || name[0] == '_') || !name.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
            {
                // The error names filterBy as the parameter because the rejected field name was
                // taken from that argument.
                throw new ArgumentException("Invalid filter property name.", "filterBy");
            }
        }


    }
}
