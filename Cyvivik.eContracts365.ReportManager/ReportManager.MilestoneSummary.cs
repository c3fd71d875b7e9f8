/*
 * Builds a milestone report for one account by turning a semicolon-separated filter string into an
 * Azure Table query over the Milestones table, then narrowing the rows in memory. Contracts for
 * the account come from the contract cache. Recycled and draft contracts are removed, and the rest
 * are cut to the requested business areas. Only milestones whose ContractID matches a remaining
 * contract are returned. Owner filters are matched in memory after the query, and every filter key
 * must pass IsTablePropertyName before it enters the query text. Any exception is logged and an
 * empty list comes back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Globalization;
using Cyvivik.eContracts365.CacheManager;




namespace Cyvivik.eContracts365.ReportManager
{
    public partial class ReportManager
    {
        /// <summary>
        /// Expects filterBy as groups "Key:v1~v2" joined by ';'. Values within a group are ORed,
        /// groups are ANDed, and the result is ANDed with the account's partition. For example,
        /// "Status:A~B;Delayed:Yes" gives PartitionKey eq account and ((Status eq 'A' or Status eq
        /// 'B') and (Delayed condition)). A null or empty filterBy queries the whole partition.
        /// </summary>
        public IEnumerable<MilestonesEntity> GetMilestoneSummaryReportWithBusinessArea(string accountID, string businessAreaPath, string filterBy)
        {
            IEnumerable<MilestonesEntity> getMilestoneLog = null;
            List<ContractsEntity> contractList = new List<ContractsEntity>();
            List<MilestonesEntity> filteredMilestone = new List<MilestonesEntity>();
            try
            {
                // The table handler field is created on first use and reused by later calls on
                // this instance.
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                CloudTable tableInstance = tbl.GetTableReference("Milestones");
                // Creating the table when it is absent lets the query below run even before any
                // milestone has been stored.
                tableInstance.CreateIfNotExists();

                bool isOwnerFilter = false;
                string ownerValue = string.Empty;
                ContractCache cCache;
                // Every query is limited to the account's partition; this condition is ANDed in at
                // the end whether or not filterBy adds anything.
                string requiredFilter = TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID);
                cCache = new CacheManager.ContractCache();
                contractList = cCache.GetContractCache(accountID).ToList();
                // Contracts marked "Yes" in InRecycleBin or IsDraft are dropped here, so the join
                // at the end also drops their milestones.
                contractList = contractList.Where(contract => contract.InRecycleBin != "Yes" && contract.IsDraft != "Yes").ToList();
                // Holds the values of a BusinessAreaPath filter group, read by the contract filter
                // when such a group is met.
                string[] valueArr = { "" };
                // An empty path or "All" keeps contracts of every business area; any other value
                // must equal BusinessAreaPath exactly.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                {
                    contractList = contractList.Where(contract => contract.BusinessAreaPath == businessAreaPath).ToList();
                }

                // filterItem accumulates the condition for the current group, and filterString
                // holds the AND of all finished groups.
                string filterItem = string.Empty;
                string filterString = string.Empty;
                if (!string.IsNullOrEmpty(filterBy))
                {
                    foreach (string filterValue in filterBy.Split(';'))
                    {
                        // For "Status:A~B" the key is "Status" and the values are "A" and "B".
                        // With several colons the values come after the last one. With no colon,
                        // First and Last both return the whole entry, so it acts as its own key
                        // and value.
                        string key = filterValue.Split(':').First();
                        foreach (string value in filterValue.Split(':').Last().Split('~'))
                        {
                            // Empty values, such as those from a trailing '~', and "All" add no
                            // condition.
                            if (!string.IsNullOrEmpty(value) && value != "All")
                            {
                                // The key is written into the filter text as a property name, so
                                // only bare identifiers are accepted. The ArgumentException is
                                // caught below, logged, and an empty list is returned.
                                if (!IsTablePropertyName(key))
                                {
                                    throw new ArgumentException("Invalid filter property name.", "filterBy");
                                }
                                DateTime fromDT = new DateTime();
                                DateTime toDT = new DateTime();
                                bool containsDate = false;
                                // A key outside the four listed whose value holds " to " is read
                                // as a range "MM/dd/yyyy to MM/dd/yyyy".
                                if (key != "Status" && key != "BusinessAreaPath" && key != "MilestoneType" && key != "MilestoneOwner" && value.Contains(" to "))
                                {
                                    string[] fromToDate = value.Split(new string[] { " to " }, StringSplitOptions.RemoveEmptyEntries);
                                    // A side that fails to parse leaves its DateTime at
                                    // DateTime.MinValue, and the range is still applied with that
                                    // bound.
                                    DateTime.TryParseExact(fromToDate[0], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out fromDT);
                                    DateTime.TryParseExact(fromToDate[1], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out toDT);

                                    containsDate = true;
                                }
                                // An empty filterItem marks the first value in this group that
                                // adds a condition; later values are ORed onto it in the else
                                // branch.
                                if (string.IsNullOrEmpty(filterItem))
                                {
                                    {
                                        if (containsDate)
                                        {
                                            // The upper bound is the day after the end date,
                                            // compared with LessThan, so the whole end day counts:
                                            // a range ending on day D matches anything before
                                            // midnight starting D+1.
                                            filterItem = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate(key, QueryComparisons.GreaterThanOrEqual, fromDT),
                                                    "and",
                                                    TableQuery.GenerateFilterConditionForDate(key, QueryComparisons.LessThan, toDT.AddDays(1)));

                                        }
                                        else
                                        {
                                            // BusinessAreaPath narrows the contract list, not the
                                            // table query. Every value of the group becomes the
                                            // allowed set, including any "All" or empty entries,
                                            // and it is intersected with the earlier business area
                                            // filter. The break then leaves the value loop, since
                                            // the whole group has been used.
                                            if (key == "BusinessAreaPath")
                                            {
                                                valueArr = filterValue.Split(':').Last().Split('~');
                                                contractList = contractList.Where(contract => valueArr.Contains(contract.BusinessAreaPath) && contract.InRecycleBin != "Yes" && contract.IsDraft != "Yes").ToList();
                                                break;

                                            }
                                            // A Status value of "0" adds no condition, so the next
                                            // Status value still takes this first-value branch.
                                            if (key == "Status")
                                            {
                                                if (value != "All" && value != "0")
                                                {
                                                    filterItem = TableQuery.GenerateFilterCondition(key, QueryComparisons.Equal, value);
                                                }
                                            }
                                            else if (key == "Delayed")
                                            {
                                                if (value == "Yes")
                                                {
                                                    // "Delayed:Yes" matches a milestone whose
                                                    // MilestoneStatus is Delayed, or whose MilestoneDate
                                                    // is before now with MilestoneCompleted "No".
                                                    string part_completed = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate("MilestoneDate", QueryComparisons.LessThan, DateTime.Now),
                                                        "and",
                                                        TableQuery.GenerateFilterCondition("MilestoneCompleted", QueryComparisons.Equal, "No"));
                                                    filterItem = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("MilestoneStatus", QueryComparisons.Equal, "Delayed"),
                                                        "or",
                                                        part_completed);
                                                }
                                                else
                                                {
                                                    // Any other Delayed value except "0" matches
                                                    // milestones dated now or later, or already
                                                    // completed; "0" adds nothing.
                                                    if (value != "All" && value != "0")
                                                    {
                                                        filterItem = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate("MilestoneDate", QueryComparisons.GreaterThanOrEqual, DateTime.Now),
                                                        "or",
                                                        TableQuery.GenerateFilterCondition("MilestoneCompleted", QueryComparisons.Equal, "Yes"));
                                                    }
                                                }
                                            }
                                            else if(key == "MilestoneOwner")
                                            {
                                                // Owner values stay out of the query and only set
                                                // the flag and value used after it. A later owner
                                                // value overwrites an earlier one, so only the last
                                                // is applied.
                                                isOwnerFilter = true;
                                                ownerValue = value;
                                            }
                                            else
                                            {
                                                // Other keys are exact equality matches, e.g.
                                                // "MilestoneType:X" becomes MilestoneType eq 'X'.
                                                filterItem = TableQuery.GenerateFilterCondition(key, QueryComparisons.Equal, value);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                        // A date range here replaces the accumulated condition
                                        // instead of ORing onto it, so for a date key the last
                                        // range value is the one queried.
                                        if (containsDate)
                                        {
                                            filterItem = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate(key, QueryComparisons.GreaterThanOrEqual, fromDT),
                                                    "and",
                                                    TableQuery.GenerateFilterConditionForDate(key, QueryComparisons.LessThan, toDT.AddDays(1)));

                                        }
                                        else
                                        {
                                            // Further Status values are ORed onto the group's
                                            // condition.
                                            if (key == "Status")
                                            {
                                                if (value != "All" || value != "0")
                                                {
                                                    filterItem = TableQuery.CombineFilters(filterItem,
                                                    "or",
                                                    TableQuery.GenerateFilterCondition(key, QueryComparisons.Equal, value));
                                                }
                                            }
                                            else if (key == "Delayed")
                                            {
                                                if (value == "Yes")
                                                {
                                                    string part_completed = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate("MilestoneDate", QueryComparisons.LessThan, DateTime.Now),
                                                        "and",
                                                        TableQuery.GenerateFilterCondition("MilestoneCompleted", QueryComparisons.Equal, "No"));
                                                    // The same Delayed condition is built as the
                                                    // first-value case and then ORed onto the group as
                                                    // one parenthesised term.
                                                    part_completed = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("MilestoneStatus", QueryComparisons.Equal, "Delayed"),
                                                        "or",
                                                        part_completed);
                                                    filterItem = TableQuery.CombineFilters(filterItem,
                                                    "or", part_completed);
                                                }
                                                else
                                                {
                                                    // "0" leaves the group unchanged, as in the
                                                    // first-value case.
                                                    if (value != "All" && value != "0")
                                                    {
                                                        filterItem = TableQuery.CombineFilters(filterItem,
                                                        "or",
                                                        TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate("MilestoneDate", QueryComparisons.GreaterThanOrEqual, DateTime.Now),
                                                        "or",
                                                        TableQuery.GenerateFilterCondition("MilestoneCompleted", QueryComparisons.Equal, "Yes")));
                                                    }

                                                }
                                            }
                                            else if (key == "MilestoneOwner")
                                            {
                                                // As in the first-value branch, the owner value
                                                // overwrites any earlier one.
                                                isOwnerFilter = true;
                                                ownerValue = value;
                                            }
                                            else
                                            {
                                                // Further values of an equality key are ORed, e.g.
                                                // "MilestoneType:X~Y" gives (MilestoneType eq 'X')
                                                // or (MilestoneType eq 'Y').
                                                filterItem = TableQuery.CombineFilters(filterItem,
                                                        "or",
                                                        TableQuery.GenerateFilterCondition(key, QueryComparisons.Equal, value));

                                            }
                                        }
                                }
                            }
                        }

                        // A group that produced no condition adds nothing: only All or empty
                        // values, owner, business area, or Status "0". Any other group is ANDed
                        // onto the groups before it.
                        if (string.IsNullOrEmpty(filterString))
                        {
                            if (!string.IsNullOrEmpty(filterItem))
                                filterString = filterItem;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(filterItem))
                                filterString = TableQuery.CombineFilters(filterString, "and", filterItem);
                        }

                        // Cleared so the next group starts again in the first-value branch.
                        filterItem = string.Empty;
                    }

                    // The partition condition wraps the combined groups, giving (PartitionKey eq
                    // account) and (groups).
                    if (!string.IsNullOrEmpty(filterString))
                        filterString = TableQuery.CombineFilters(requiredFilter, "and", filterString);
                    else
                        filterString = requiredFilter;
                }
                else
                {
                    // Without filterBy, only the partition condition is queried.
                    filterString = requiredFilter;
                }

                TableQuery<MilestonesEntity> projectionQuery = new TableQuery<MilestonesEntity>().Where(filterString);
                getMilestoneLog = tableInstance.ExecuteQuery(projectionQuery);
                // Where is deferred, so the owner test runs when the join below enumerates, still
                // inside the try. String.Contains is an ordinal, case-sensitive substring test:
                // "ann" matches "Joanna" but not "Ann".
                if (isOwnerFilter)
                    getMilestoneLog = getMilestoneLog.Where(u => u.MilestoneOwner.Contains(ownerValue));

                // When contracts remain, only milestones whose ContractID equals a contract RowKey
                // are kept. Join emits one row per matching pair, so each milestone appears once
                // for each matching contract. When the list is empty, no milestones are returned.
                if (contractList != null && contractList.Count() > 0)
                {
                    filteredMilestone = getMilestoneLog.Join(contractList, m => m.ContractID, c => c.RowKey, (m, c) => m).ToList();
                }
                else
                {
                    filteredMilestone = new List<MilestonesEntity>();
                }

            }
            catch (Exception ex)
            {
                // The error logger is created on first use and kept in the field.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The business area and the raw filter string are logged with the exception so the
                // failing request can be traced.
                objErrorLog.LogError(ex, "ReportManager : GetMilestoneSummaryReportWithBusinessArea", accountID,
                    LogPriority.Normal.ToString(),
                   ModuleType.ReportManager.ToString(),
                    LogType.BusinessProcessLog.ToString(), businessAreaPath, filterBy);
            }
            // On success this is the joined list. After an exception it is still the empty list,
            // because filteredMilestone is only reassigned once the join completes.
            return filteredMilestone;
        }

        /// <summary>
        /// Returns true only for a non-empty name that starts with a letter or underscore and
        /// contains only letters, digits and underscores. "MilestoneDate" and "_x1" pass; "1x",
        /// "Milestone Date" and "Status eq 'x'" fail. char.IsLetter also accepts non-ASCII letters.
        /// </summary>
        private static bool IsTablePropertyName(string name)
        {
            if (string.IsNullOrEmpty(name) || !(char.IsLetter(name[0]) || name[0] == '_'))
                return false;
            return name.All(c => char.IsLetterOrDigit(c) || c == '_');
        }
    }
}
