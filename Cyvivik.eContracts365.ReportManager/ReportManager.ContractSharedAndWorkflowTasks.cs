/*
 * Builds Azure Table Storage queries for account-scoped report data: contract sharing records,
 * contract and document collaboration users, and workflow tasks. The two report methods parse a
 * filter string of the form "Column:value~value;Column:value". They OR the values of one column,
 * AND the columns together, and AND the result with a PartitionKey match on the account ID. The
 * contract sharing report also loads the account's contracts from ContractCache and joins the
 * query results to them in memory, where its business area and participant filters run. Each
 * public method creates the shared tbl and objErrorLog fields on first use, and catches and logs
 * exceptions raised inside it instead of rethrowing. EnsurePropertyName checks column names before
 * they reach any filter text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.CacheManager;
using Microsoft.WindowsAzure.Storage.Table;
using System.Collections;
using System.Globalization;
namespace Cyvivik.eContracts365.ReportManager
{
    public partial class ReportManager
    {
        /// <summary>
        /// Returns the account's ContractCollaboration rows that pass the filters and belong to a
        /// cached contract that is neither in the recycle bin nor a draft. Table-side conditions
        /// come from filterBy, while business area and participant filters run in memory. On any
        /// exception the error is logged and an empty list is returned, because
        /// objContractSummaryReport is only reassigned after the query and join have succeeded.
        /// </summary>
        public IEnumerable<ContractCollaboration> GetContractSharedSummaryReportWithBusinessArea(string accountID, string businessAreaPath, string filterBy)
        {
            // Participant values are never sent to the table query. They are gathered here as a
            // semicolon-separated string and matched against each row after the query runs.
            bool filterByParticipants = false;
            string participants = "";
            IEnumerable<ContractCollaboration> contractsCollabList = null;
            // Holds the cached contracts that the collaboration rows are joined to. Narrowing this
            // list (recycle bin, drafts, business area) is how those filters reach the result.
            IEnumerable<ContractsEntity> _entities = null;
            List<ContractCollaboration> objContractSummaryReport = new List<ContractCollaboration>();
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                // Creating the table if it is absent means a first run against a new account
                // queries an empty table rather than a missing one.
                var contractSummaryReportTable = tbl.GetTableReference("ContractCollaboration");
                contractSummaryReportTable.CreateIfNotExists();

                // Confines every query to the account's partition. It is AND-ed in at the end, or
                // used alone when no other condition is built.
                var paCondition = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                ContractCache objCache = new ContractCache();
                _entities = objCache.GetContractCache(accountID).ToList();
                // Drops contracts whose InRecycleBin or IsDraft is exactly "Yes"; any other value,
                // including null, keeps the contract.
                _entities = _entities.Where(contract => contract.InRecycleBin != "Yes" && contract.IsDraft != "Yes").ToList();

                // Only read by the business area lambdas, which run immediately after this array
                // is reassigned, so its initial single entry never takes part in matching.
                string[] valueArr = new[] { "" };

                // A specific businessAreaPath keeps only cached contracts with that exact path;
                // null, empty or "All" keeps every business area.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                {
                    _entities = _entities.Where(contract => contract.BusinessAreaPath == businessAreaPath).ToList();
                }
                
                // queryconditionColumnValue gathers the OR of one column's values and is cleared
                // after each column; finalQueryCondition gathers the AND across columns.
                string queryconditionColumnValue = string.Empty;
                string finalQueryCondition = string.Empty;

                if (!string.IsNullOrEmpty(filterBy))
                {
                    // Each ';'-separated segment is one column. Example: "Status:A~B;Delayed:Yes"
                    // gives a Status segment with values A and B, and a Delayed segment with value
                    // Yes.
                    foreach (string split2 in filterBy.Split(';'))
                    {
                        // The name is the text before the first ':' and the values are the text
                        // after the last ':', so a segment without ':' uses the whole segment as
                        // both its name and its single value.
                        string ColumnName = split2.Split(':').First();
                        // Throws ArgumentException for a name that is not a plain identifier; the
                        // catch below logs it and the method returns an empty list.
                        EnsurePropertyName(ColumnName);
                        foreach (string split in split2.Split(':').Last().Split('~'))
                        {
                            // Empty values (from ";;" or a trailing "~") and "All" add no
                            // condition for that value.
                            if (!string.IsNullOrEmpty(split) && split != "All")
                            {
                                DateTime dtFrom = new DateTime();
                                DateTime dtTo = new DateTime();
                                bool isDateRangeSplit = false;
                                // On any column except Status, BusinessAreaPath and Participants,
                                // a value containing " to " is read as a date range in the form
                                // "MM/dd/yyyy to MM/dd/yyyy".
                                if (ColumnName != "Status" && ColumnName != "BusinessAreaPath" && ColumnName != "Participants" && split.Contains(" to "))
                                {
                                    string[] splitterDash = { " to " };
                                    string[] datearr = split.Split(splitterDash, StringSplitOptions.RemoveEmptyEntries);
                                    // Both parts are parsed with the invariant culture and treated
                                    // as UTC. If a part does not match the format, TryParseExact
                                    // leaves that bound at DateTime.MinValue.
                                    DateTime.TryParseExact(datearr[0], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dtFrom);
                                    DateTime.TryParseExact(datearr[1], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dtTo);
                                    isDateRangeSplit = true;
                                }
                                // The first value of a column starts the column's condition, and
                                // later values (the else branch) are OR-ed onto it.
                                if (string.IsNullOrEmpty(queryconditionColumnValue))
                                {
                                    if (isDateRangeSplit)
                                    {
                                        // The upper bound is the day after dtTo with a strict
                                        // less-than, so the whole end day is included. A range
                                        // ending on day D matches values up to, but not including,
                                        // midnight at the start of day D+1.
                                        queryconditionColumnValue = TableQuery.CombineFilters(
                                                                        TableQuery.GenerateFilterConditionForDate(ColumnName, QueryComparisons.GreaterThanOrEqual, dtFrom),
                                                                          TableOperators.And,
                                                                        TableQuery.GenerateFilterConditionForDate(ColumnName, QueryComparisons.LessThan, dtTo.AddDays(1)));
                                    }
                                    else
                                    {
                                        // Business area values filter the cached contracts in
                                        // memory instead of the table query. All of the segment's
                                        // values are applied at once, and the break skips the rest
                                        // of them, so this column adds no table condition.
                                        if (ColumnName == "BusinessAreaPath")
                                        {
                                            valueArr = split2.Split(':').Last().Split('~');
                                            _entities = _entities.Where(contract =>
                                                    valueArr.Contains(contract.BusinessAreaPath) && contract.InRecycleBin != "Yes" && contract.IsDraft != "Yes").ToList();
                                            break;
                                        }
                                        else if (ColumnName == "ContractValue")
                                        {
                                            // ContractValue takes a "min~max" pair, and the range
                                            // is built only when the segment splits into exactly
                                            // two parts. Example: "ContractValue:1000~5000" gives
                                            // ContractValue >= 1000 and ContractValue <= 5000,
                                            // with both bounds inclusive.
                                            var valuerange = split2.Split(':').Last().Split('~');
                                            if (valuerange.Length == 2)
                                            {
                                                queryconditionColumnValue = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDouble(ColumnName, QueryComparisons.GreaterThanOrEqual, Convert.ToDouble(valuerange[0])),
                                                                                                     TableOperators.And,
                                                                                                     TableQuery.GenerateFilterConditionForDouble(ColumnName, QueryComparisons.LessThanOrEqual, Convert.ToDouble(valuerange[1])));
                                            }
                                        }
                                        else if (ColumnName == "Status")
                                        {
                                            // The status value "0" is treated like "All" and adds
                                            // no condition.
                                            if (split != "All" && split != "0")
                                            {
                                                queryconditionColumnValue = TableQuery.GenerateFilterCondition(ColumnName, QueryComparisons.Equal, split);
                                            }
                                        }
                                        else if (ColumnName == "Delayed")
                                        {
                                            // A Delayed value of "All" or "0" adds nothing, "Yes"
                                            // selects delayed milestones, and any other value
                                            // selects milestones that are not overdue.
                                            if (split == "All" || split == "0")
                                            {

                                            }
                                            else if (split == "Yes")
                                            {
                                                string dCondition = TableQuery.CombineFilters(
                                                                            TableQuery.GenerateFilterConditionForDate("MilestoneDate", QueryComparisons.LessThan, DateTime.Now),
                                                                          TableOperators.And,
                                                                            TableQuery.GenerateFilterCondition("MilestoneCompleted", QueryComparisons.Equal, "No")
                                                                          );
                                                // A milestone counts as delayed if its
                                                // MilestoneStatus is "Delayed", or if its
                                                // MilestoneDate is before the current local time and
                                                // MilestoneCompleted is "No".
                                                queryconditionColumnValue = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("MilestoneStatus", QueryComparisons.Equal, "Delayed")
                                                                            , TableOperators.Or
                                                                              , dCondition);
                                            }
                                            else
                                            {
                                                // Any value other than "Yes" matches milestones
                                                // dated now or later, or already completed.
                                                // DateTime.Now is read at the moment the condition
                                                // is built.
                                                queryconditionColumnValue = TableQuery.CombineFilters(
                                                                        TableQuery.GenerateFilterConditionForDate("MilestoneDate", QueryComparisons.GreaterThanOrEqual, DateTime.Now),
                                                                   TableOperators.Or,
                                                                        TableQuery.GenerateFilterCondition("MilestoneCompleted", QueryComparisons.Equal, "Yes")
                                                                    );
                                            }
                                        }
                                        else if (ColumnName == "Participants")
                                        {
                                            // Only records the value for the in-memory match after
                                            // the query. queryconditionColumnValue stays empty, so
                                            // this column adds no table condition.
                                            filterByParticipants = true;
                                            participants += split + ";";
                                        }
                                        else
                                        {
                                            // Any other column becomes a string equality on the
                                            // property named by ColumnName.
                                            // GenerateFilterCondition quotes the value, but the
                                            // name goes into the filter text as written, which is
                                            // why EnsurePropertyName checks it first.
                                            queryconditionColumnValue = TableQuery.GenerateFilterCondition(ColumnName, QueryComparisons.Equal, split);
                                        }
                                    }
                                }
                                else
                                {
                                    if (isDateRangeSplit)
                                    {
                                        queryconditionColumnValue = TableQuery.CombineFilters(
                                                                        TableQuery.GenerateFilterConditionForDate(ColumnName, QueryComparisons.GreaterThanOrEqual, dtFrom),
                                                                          TableOperators.And,
                                                                        TableQuery.GenerateFilterConditionForDate(ColumnName, QueryComparisons.LessThan, dtTo.AddDays(1)));
                                    }
                                    else
                                    {
                                        if (ColumnName == "BusinessAreaPath")
                                        {
                                            valueArr = split2.Split(':').Last().Split('~');
                                            _entities = _entities.Where(contract =>
                                                    valueArr.Contains(contract.BusinessAreaPath) && contract.InRecycleBin != "Yes" && contract.IsDraft != "Yes").ToList();
                                            break;
                                        }
                                        else if (ColumnName == "ContractValue")
                                        {
                                            // Reached for the second part of the pair, and it
                                            // rebuilds the same min/max range, so the column
                                            // condition equals the one built on the first pass.
                                            var valuerange = split2.Split(':').Last().Split('~');
                                            if (valuerange.Length == 2)
                                            {
                                                queryconditionColumnValue = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDouble(ColumnName, QueryComparisons.GreaterThanOrEqual, Convert.ToDouble(valuerange[0])),
                                                                                                           TableOperators.And,
                                                                                                           TableQuery.GenerateFilterConditionForDouble(ColumnName, QueryComparisons.LessThanOrEqual, Convert.ToDouble(valuerange[1])));
                                            }
                                        }
                                        else if (ColumnName == "Status")
                                        {
                                            if (split == "All" || split == "0")
                                            {

                                            }
                                            else
                                            {
                                                // Each further status value is OR-ed on, so
                                                // "Status:A~B" becomes (Status eq 'A') or (Status eq
                                                // 'B').
                                                queryconditionColumnValue = TableQuery.CombineFilters(queryconditionColumnValue, TableOperators.Or, TableQuery.GenerateFilterCondition(ColumnName, QueryComparisons.Equal, split));
                                            }
                                        }
                                        else if (ColumnName == "Delayed")
                                        {
                                            if (split == "All" || split == "0")
                                            {

                                            }
                                            else if (split == "Yes")
                                            {
                                                string dCondition = TableQuery.CombineFilters(
                                                                            TableQuery.GenerateFilterConditionForDate("MilestoneDate", QueryComparisons.LessThan, DateTime.Now),
                                                                          TableOperators.And,
                                                                            TableQuery.GenerateFilterCondition("MilestoneCompleted", QueryComparisons.Equal, "No")
                                                                          );
                                                dCondition = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("MilestoneStatus", QueryComparisons.Equal, "Delayed")
                                                                           , TableOperators.Or
                                                                             , dCondition);
                                                // A further Delayed value OR-s the whole delayed
                                                // condition onto what the column already holds.
                                                queryconditionColumnValue = TableQuery.CombineFilters(queryconditionColumnValue, TableOperators.Or,
                                                                            dCondition);
                                            }
                                            else
                                            {
                                                queryconditionColumnValue = TableQuery.CombineFilters(queryconditionColumnValue, TableOperators.Or,
                                                                    TableQuery.CombineFilters(
                                                                        TableQuery.GenerateFilterConditionForDate("MilestoneDate", QueryComparisons.GreaterThanOrEqual, DateTime.Now),
                                                                   TableOperators.Or,
                                                                        TableQuery.GenerateFilterCondition("MilestoneCompleted", QueryComparisons.Equal, "Yes")
                                                                    )
                                                                );
                                            }
                                        }
                                        else if (ColumnName == "Participants")
                                        {
                                            filterByParticipants = true;
                                            participants += split + ";";
                                        }
                                        else
                                        {
                                            // Further values of other columns are OR-ed onto the
                                            // column's condition as equality tests.
                                            queryconditionColumnValue = TableQuery.CombineFilters(queryconditionColumnValue, TableOperators.Or, TableQuery.GenerateFilterCondition(ColumnName, QueryComparisons.Equal, split));
                                        }
                                    }
                                }
                            }
                        }

                        // Columns are AND-ed together. A column whose values produced no condition
                        // (all "All", Participants or BusinessAreaPath) is left out rather than
                        // adding an empty clause.
                        if (string.IsNullOrEmpty(finalQueryCondition))
                        {
                            if (!string.IsNullOrEmpty(queryconditionColumnValue))
                                finalQueryCondition = queryconditionColumnValue;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(queryconditionColumnValue))
                                finalQueryCondition = TableQuery.CombineFilters(finalQueryCondition, TableOperators.And, queryconditionColumnValue);
                        }
                        // Cleared so that the next column starts a fresh OR group.
                        queryconditionColumnValue = string.Empty;
                    }
                    // The partition condition goes on the left; with no column conditions, the
                    // query is the partition match alone. Example: "Status:A~B;Delayed:Yes" ends
                    // as PartitionKey eq account and ((Status eq A or Status eq B) and (delayed
                    // condition)).
                    if (!string.IsNullOrEmpty(finalQueryCondition))
                        finalQueryCondition = TableQuery.CombineFilters(paCondition, TableOperators.And, finalQueryCondition);
                    else
                        finalQueryCondition = paCondition;
                }
                else
                {
                    finalQueryCondition = paCondition;
                }
                
                var entitySearch = new TableQuery<ContractCollaboration>().Where(finalQueryCondition);
                // ExecuteQuery returns a sequence that fetches result pages as it is enumerated.
                // Here enumeration happens at the ToList calls below, inside the try, so storage
                // errors are logged.
                contractsCollabList = contractSummaryReportTable.ExecuteQuery(entitySearch);

                if (filterByParticipants && !string.IsNullOrEmpty(participants) && contractsCollabList != null)
                {
                    var ltPart = new List<string>();
                    // Requested names are split on ';', trimmed, and empty entries are dropped. A
                    // row is kept when its own Participants list, split and trimmed the same way,
                    // shares at least one name. Matching is exact and case-sensitive, and rows
                    // with null Participants are dropped. Example: a request of "a;b" keeps a row
                    // whose Participants is "c; b".
                    ltPart = participants.Split(';').Where(x => !string.IsNullOrEmpty(x)).Select(x => x.Trim()).ToList();
                    if (ltPart.Count() > 0)
                        contractsCollabList = contractsCollabList.Where(x => x.Participants != null && x.Participants.Split(';').Where(xx => !string.IsNullOrEmpty(xx)).Select(xx => xx.Trim()).ToList().Any(y => ltPart.Contains(y)));
                }
                

                // The join is always done, so when the cache yields no usable contracts no rows
                // are returned.
                if (_entities!=null)
                {
                    // Inner join on ContractID = contract RowKey. Only rows whose contract passed
                    // the recycle bin, draft and business area filters survive, and the projection
                    // keeps the collaboration row itself. A row is emitted once for each cached
                    // contract with a matching RowKey.
                    objContractSummaryReport = contractsCollabList.Join(_entities, m => m.ContractID, c => c.RowKey,
                    (m, c) => m).ToList();
                }
                else
                {
                    objContractSummaryReport = contractsCollabList.ToList();
                }
            }
            catch (Exception ex)
            {
                // The logger is created on first failure and kept on the shared field. The
                // arguments are passed along so that the log entry records the requested filters.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : GetContractSharedSummaryReportWithBusinessArea", accountID, LogPriority.Medium.ToString(), ModuleType.Analytics.ToString(), LogType.Error.ToString()
                    , businessAreaPath, filterBy);
            }

            return objContractSummaryReport;
        }

        /// <summary>
        /// Returns the account's ContractCollaborationUser rows, optionally limited to one exact
        /// Status. The result is the unenumerated query sequence, so the table is read when the
        /// caller enumerates it, outside this try. If building the query throws, the error is
        /// logged and null is returned.
        /// </summary>
        public IEnumerable<ContractCollaborationUser> GetContractCollaborationUsers(string accountId, string status)
        {
            IEnumerable<ContractCollaborationUser> entities = null;
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                var table = tbl.GetTableReference("ContractCollaborationUser");
                table.CreateIfNotExists();
                var paCondition = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountId);
                string finalQueryCondition = paCondition;
                if (!string.IsNullOrEmpty(status))
                {
                    // Status must match exactly, with no "All" handling, so "All" only matches
                    // rows whose Status is literally "All". A null or empty status returns every
                    // status.
                    finalQueryCondition = TableQuery.CombineFilters(finalQueryCondition, TableOperators.And, TableQuery.GenerateFilterCondition("Status", QueryComparisons.Equal, status));
                }
                var entitySearch = new TableQuery<ContractCollaborationUser>().Where(finalQueryCondition);
                entities = table.ExecuteQuery(entitySearch);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : GetContractCollaborationUsers", accountId, LogPriority.Medium.ToString(), ModuleType.Analytics.ToString(), LogType.Error.ToString()
                    , status);
            }

            return entities;
        }

        /// <summary>
        /// Works the same way as GetContractCollaborationUsers but on the DocumentCollaborationUser
        /// table and entity: it matches the partition on accountId, adds an optional exact Status
        /// match, returns a lazily read sequence, and returns null after a logged failure.
        /// </summary>
        public IEnumerable<DocumentCollaborationUser> GetDocumentCollaborationUsers(string accountId, string status)
        {
            IEnumerable<DocumentCollaborationUser> entities = null;
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                var table = tbl.GetTableReference("DocumentCollaborationUser");
                table.CreateIfNotExists();
                var paCondition = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountId);
                string finalQueryCondition = paCondition;
                if (!string.IsNullOrEmpty(status))
                {
                    finalQueryCondition = TableQuery.CombineFilters(finalQueryCondition, TableOperators.And, TableQuery.GenerateFilterCondition("Status", QueryComparisons.Equal, status));
                }
                var entitySearch = new TableQuery<DocumentCollaborationUser>().Where(finalQueryCondition);
                entities = table.ExecuteQuery(entitySearch);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : GetDocumentCollaborationUsers", accountId, LogPriority.Medium.ToString(), ModuleType.Analytics.ToString(), LogType.Error.ToString()
                    , status);
            }

            return entities;
        }

        /// <summary>
        /// Returns the account's WorkflowTasks rows matching the filters. The condition is built as
        /// in the contract sharing report: values OR-ed within a column, columns AND-ed, and
        /// everything AND-ed with the partition. Unlike that report, business area is a table
        /// condition and there is no cache join. userID is only passed to the error log. Returns
        /// null after a logged failure, otherwise the unenumerated query sequence.
        /// </summary>
        public IEnumerable<WorkflowTaskEntity> GetWorkflowTaskActivitySummary(string accountID, string businessAreaPath, string userID, string filterBy)
        {
            IEnumerable<WorkflowTaskEntity> wfl = null;
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                var wflTable = tbl.GetTableReference("WorkflowTasks");
                wflTable.CreateIfNotExists();

                var paCondition = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                // Business area is folded into the partition condition, so it still applies when
                // filterBy produces no conditions.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                    paCondition = TableQuery.CombineFilters(paCondition, TableOperators.And, TableQuery.GenerateFilterCondition("BusinessAreaPath", QueryComparisons.Equal, businessAreaPath));

                string queryconditionColumnValue = string.Empty;
                string finalQueryCondition = string.Empty;
                if (!string.IsNullOrEmpty(filterBy))
                {
                    foreach (string split2 in filterBy.Split(';'))
                    {
                        string ColumnName = split2.Split(':').First();
                        // Rejects non-identifier column names before any of them reaches the
                        // filter text; the exception is logged and null is returned.
                        EnsurePropertyName(ColumnName);
                        foreach (string split in split2.Split(':').Last().Split('~'))
                        {
                            if (!string.IsNullOrEmpty(split) && split != "All")
                            {
                                DateTime dtFrom = new DateTime();
                                DateTime dtTo = new DateTime();
                                bool isDateRangeSplit = false;
                                // Here ContractArea and Initiator are also kept out of date-range
                                // parsing, while Participants is not on this list.
                                if (ColumnName != "Status" && ColumnName != "BusinessAreaPath" && ColumnName != "ContractArea" && ColumnName != "Initiator" && split.Contains(" to "))
                                {
                                    string[] splitterDash = { " to " };
                                    string[] datearr = split.Split(splitterDash, StringSplitOptions.RemoveEmptyEntries);
                                    DateTime.TryParseExact(datearr[0], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dtFrom);
                                    DateTime.TryParseExact(datearr[1], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dtTo);
                                    isDateRangeSplit = true;
                                }
                                if (string.IsNullOrEmpty(queryconditionColumnValue))
                                {
                                    if (isDateRangeSplit)
                                    {
                                        queryconditionColumnValue = TableQuery.CombineFilters(
                                                                        TableQuery.GenerateFilterConditionForDate(ColumnName, QueryComparisons.GreaterThanOrEqual, dtFrom),
                                                                          TableOperators.And,
                                                                        TableQuery.GenerateFilterConditionForDate(ColumnName, QueryComparisons.LessThan, dtTo.AddDays(1)));
                                    }
                                    else
                                    {
                                        // Participants values are ignored in this report: they add
                                        // neither a table condition nor an in-memory filter.
                                        if (ColumnName == "Participants")
                                        {
                                        }
                                        else if (ColumnName == "Status")
                                        {
                                            if (split == "All" || split == "0")
                                            {

                                            }
                                            else
                                            {
                                                queryconditionColumnValue = TableQuery.GenerateFilterCondition(ColumnName, QueryComparisons.Equal, split);
                                            }
                                        }
                                        else
                                        {
                                            // Any other value that is not a range becomes a string
                                            // equality on that column.
                                            queryconditionColumnValue = TableQuery.GenerateFilterCondition(ColumnName, QueryComparisons.Equal, split);
                                        }
                                    }
                                }
                                else
                                {
                                    if (isDateRangeSplit)
                                    {
                                        queryconditionColumnValue = TableQuery.CombineFilters(
                                                                        TableQuery.GenerateFilterConditionForDate(ColumnName, QueryComparisons.GreaterThanOrEqual, dtFrom),
                                                                          TableOperators.And,
                                                                        TableQuery.GenerateFilterConditionForDate(ColumnName, QueryComparisons.LessThan, dtTo.AddDays(1)));
                                    }
                                    else
                                    {
                                        if (ColumnName == "Participants")
                                        {
                                        }
                                        else if (ColumnName == "Status")
                                        {
                                            if (split == "All" || split == "0")
                                            {

                                            }
                                            else
                                            {
                                                queryconditionColumnValue = TableQuery.CombineFilters(queryconditionColumnValue, TableOperators.Or, TableQuery.GenerateFilterCondition(ColumnName, QueryComparisons.Equal, split));
                                            }
                                        }
                                        else
                                        {
                                            queryconditionColumnValue = TableQuery.CombineFilters(queryconditionColumnValue, TableOperators.Or, TableQuery.GenerateFilterCondition(ColumnName, QueryComparisons.Equal, split));
                                        }
                                    }
                                }
                            }
                        }

                        // As in the contract sharing report, a column contributes to the AND only
                        // if it produced a condition.
                        if (string.IsNullOrEmpty(finalQueryCondition))
                        {
                            if (!string.IsNullOrEmpty(queryconditionColumnValue))
                                finalQueryCondition = queryconditionColumnValue;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(queryconditionColumnValue))
                            {
                                finalQueryCondition = TableQuery.CombineFilters(finalQueryCondition, TableOperators.And, queryconditionColumnValue);
                            }
                        }
                        queryconditionColumnValue = string.Empty;
                    }
                    if (!string.IsNullOrEmpty(finalQueryCondition))
                        finalQueryCondition = TableQuery.CombineFilters(paCondition, TableOperators.And, finalQueryCondition);
                    else
                        finalQueryCondition = paCondition;
                }
                else
                {
                    finalQueryCondition = paCondition;
                }
                

                var entitySearch = new TableQuery<WorkflowTaskEntity>().Where(finalQueryCondition);
                wfl = wflTable.ExecuteQuery(entitySearch);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : GetWorkflowTaskActivitySummary", accountID, LogPriority.Medium.ToString(), ModuleType.Analytics.ToString(), LogType.Error.ToString()
                    , businessAreaPath, userID, filterBy);
            }

            return wfl;
        }

        /// <summary>
        /// Accepts a name only if, after trimming, it starts with a letter or underscore and
        /// contains only letters, digits and underscores; char.IsLetter accepts any Unicode letter.
        /// Example: "Status" and "_x1" pass, while "2x" and "Status or X" throw ArgumentException
        /// naming filterBy as the parameter.
        /// </summary>
        private static void EnsurePropertyName(string columnName)
        {
            string name = columnName.Trim();
            // A blank or whitespace-only name passes without error.
            if (name.Length == 0)
                return;
            if (!(char.IsLetter(name[0]) || name[0] == '_') || !name.All(c => char.IsLetterOrDigit(c) || c == '_'))
                throw new ArgumentException("Invalid filter column name: " + columnName, "filterBy");
        }
    }
}
