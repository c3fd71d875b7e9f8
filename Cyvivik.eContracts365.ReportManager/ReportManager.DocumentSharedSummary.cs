/*
 * Builds a report of shared-document collaboration rows for one account from the
 * DocumentCollaboration Azure table, keeping only rows tied to contracts that pass cache-side
 * filters. The filterBy text is parsed into an OData filter string: conditions for one key are
 * joined with "or", and the groups for different keys are joined with "and". The result is then
 * anded with the account's partition key. Business-area values narrow the cached contract list
 * instead of the table query, and participant values are matched in memory after the query. On any
 * exception the error is logged and the still-empty list is returned.
 */
using System;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Queue; //Namespace for Queue storage type
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table.Protocol;
using System.Collections.Generic;
using System.Linq;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.CacheManager;
using System.Globalization;

namespace Cyvivik.eContracts365.ReportManager
{
    public partial class ReportManager
    {
        public IEnumerable<DocumentCollaboration> GetContractDocumentSharedSummaryReportWithBusinessArea(string accountID, string businessAreaPath, string filterBy)
        {
            IEnumerable<DocumentCollaboration> result = null;
            IEnumerable<ContractsEntity> contractsEntity = null;
            // Starts empty and is only replaced by the final join, so an empty list comes back
            // when no contract survives filtering or when an exception is thrown.
            List<DocumentCollaboration> _documentsList = new List<DocumentCollaboration>();
            // IsParticipant and participant gather "Participants" values as one semicolon-joined
            // string, e.g. values A~B give "A;B;", for matching after the query.
            Boolean IsParticipant = false;
            string participant = "";
            try
            {
                // The table handler is created on first use and kept in the shared field for later
                // calls on this instance.
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                CloudTable _coll = tbl.GetTableReference("DocumentCollaboration");
                _coll.CreateIfNotExists();

                // The partition key is the account ID, so every query built below is confined to
                // this account's rows.
                string _par = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                ContractCache contractCache = new ContractCache();
                contractsEntity = contractCache.GetContractCache(accountID).ToList();
                // Recycle-bin and draft contracts are dropped here; only documents whose
                // ContractID matches a remaining contract's RowKey survive the join at the end.
                contractsEntity = contractsEntity.Where(contract => (contract.InRecycleBin != "Yes" && contract.IsDraft != "Yes")).ToList();

                // Holds the BusinessAreaPath values from filterBy; the Where lambdas below read
                // it.
                string[] valueArr = new string[] { "" };
                // A single businessAreaPath argument narrows the contracts, while "All" or an
                // empty value leaves them unchanged.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                {
                    contractsEntity = contractsEntity.Where(contract => contract.BusinessAreaPath == businessAreaPath).ToList();
                }

                // fl builds the condition for the current key, and ool accumulates the conditions
                // across keys.
                string fl = string.Empty,ool = string.Empty;
                List<string> ltValidStatus = new List<string>();
                if (!string.IsNullOrEmpty(filterBy))
                {
                    // Status:Approved~Pending;Delayed:Yes
                    var valuepair = filterBy.Split(';');
                    // Each pair, such as "Status:Approved~Pending", gives a key taken before the
                    // first colon and values taken after the last colon, split on '~'.
                    foreach (var item in valuepair)
                    {
                        var v = item.Split(':').First();
                        // Keys with characters other than letters, digits or '_' are skipped,
                        // since v becomes a property name in the filter string.
                        if (!v.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
                            continue;
                        var value = item.Split(':').Last().Split('~');
                        foreach (var st in value)
                        {
                            if (!string.IsNullOrEmpty(st) && st != "All")
                            {
                                DateTime dt_StartDate = new DateTime(), dt_EndDate = new DateTime();
                                bool isDate = false;
                                // Any key other than Status, BusinessAreaPath and Participants
                                // whose value contains " to " is treated as an "MM/dd/yyyy to
                                // MM/dd/yyyy" range.
                                if (v != "Status" && v != "BusinessAreaPath" && v != "Participants" && st.Contains(" to "))
                                {
                                    var tempSt = st.Split(new string[] { " to " }, StringSplitOptions.RemoveEmptyEntries);

                                    // If parsing fails, the out value stays DateTime.MinValue, but
                                    // isDate is still set and the range is built with it.
                                    DateTime.TryParseExact(tempSt[0], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dt_StartDate);
                                    DateTime.TryParseExact(tempSt[1], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dt_EndDate);
                                    isDate = true;
                                }
   
                                if (string.IsNullOrEmpty(fl))
                                {
                                    if (isDate)
                                    {
                                        // The end day is included: the upper bound is the end date
                                        // plus one day with LessThan, so an end of 01/05 gives "<
                                        // 01/06" and matches every time on 01/05.
                                        fl = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate(v, QueryComparisons.GreaterThanOrEqual, dt_StartDate), "and", TableQuery.GenerateFilterConditionForDate(v, QueryComparisons.LessThan, dt_EndDate.AddDays(1)));
                                    }
                                    else
                                    {
                                        if (v == "BusinessAreaPath")
                                        {
                                            // All business-area values are applied to the contract
                                            // list at once and the value loop stops; these values
                                            // never reach the table filter.
                                            valueArr = item.Split(':').Last().Split('~');
                                            contractsEntity = contractsEntity.Where(contract => valueArr.Contains(contract.BusinessAreaPath) && (contract.InRecycleBin != "Yes" && contract.IsDraft != "Yes")).ToList();
                                            break;
                                        }
                                        else if (v == "Delayed")
                                        {
                                            if (st == "Yes")
                                            {
                                                // "Delayed:Yes" matches rows whose MilestoneStatus
                                                // is "Delayed", or whose MilestoneDate is before the
                                                // current local time while MilestoneCompleted is
                                                // "No".
                                                var f3 = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate("MilestoneDate", QueryComparisons.LessThan, DateTime.Now), "and", TableQuery.GenerateFilterCondition("MilestoneCompleted", QueryComparisons.Equal, "No"));
                                                fl = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("MilestoneStatus", QueryComparisons.Equal, "Delayed"), "or", f3);
                                            }
                                            else if (st != "All" && st != "0")
                                            {
                                                // Any other Delayed value except "All" or "0"
                                                // matches milestones dated now or later, or ones
                                                // marked completed.
                                                fl = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate("MilestoneDate", QueryComparisons.GreaterThanOrEqual, DateTime.Now), "or", TableQuery.GenerateFilterCondition("MilestoneCompleted", QueryComparisons.Equal, "Yes"));
                                            }
                                        }
                                        else
                                        {
                                            if (v == "Status" )
                                            {
                                                if (st != "All" && st != "0")
                                                {
                                                    fl = TableQuery.GenerateFilterCondition(v, QueryComparisons.Equal, st);
                                                }
                                            }else if(v == "Participants")
                                            {
                                                // Participants values are only collected, so fl
                                                // stays empty for this key and adds nothing to the
                                                // table filter.
                                                IsParticipant = true;
                                                participant = participant + st + ";";
                                            }
                                            else {
                                                // Any other key becomes an equality test on the
                                                // property of that name.
                                                fl = TableQuery.GenerateFilterCondition(v, QueryComparisons.Equal, st);
                                            }
                                           
                                        }
                                    }
                                }
                                else
                                {
                                    // Here fl already holds a condition from an earlier value of
                                    // the same key, so later values are ored onto it; e.g.
                                    // Status:Approved~Pending gives (Status eq 'Approved') or
                                    // (Status eq 'Pending').
                                    if (isDate)
                                    {
                                        fl = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate(v, QueryComparisons.GreaterThanOrEqual, dt_StartDate), "and", TableQuery.GenerateFilterConditionForDate(v, QueryComparisons.LessThan, dt_EndDate.AddDays(1)));
                                    }
                                    else
                                    {
                                        if (v == "BusinessAreaPath")
                                        {
                                            valueArr = item.Split(':').Last().Split('~');
                                            contractsEntity = contractsEntity.Where(contract => valueArr.Contains(contract.BusinessAreaPath) && (contract.InRecycleBin != "Yes" && contract.IsDraft != "Yes")).ToList();
                                            break;
                                        }
                                        else if (v == "Status")
                                        {
                                            if (st != "All" || st != "0")
                                            {
                                                fl = TableQuery.CombineFilters(fl, "or", TableQuery.GenerateFilterCondition(v, QueryComparisons.Equal, st));
                                            }
                                        }else if (v == "Delayed")
                                            {
                                                if (st == "Yes")
                                                {
                                                    var f3 = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate("MilestoneDate", QueryComparisons.LessThan, DateTime.Now), "and", TableQuery.GenerateFilterCondition("MilestoneCompleted", QueryComparisons.Equal, "No"));
                                                    f3 = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("MilestoneStatus", QueryComparisons.Equal, "Delayed"), "or", f3);
                                                    // The full Delayed condition is wrapped as one group
                                                    // before being ored onto fl, so its inner "and" and
                                                    // "or" keep their meaning.
                                                    fl = TableQuery.CombineFilters(fl, "or", f3);
                                                }
                                                else if (st != "All" && st != "0")
                                                {
                                                    fl = TableQuery.CombineFilters(fl, "or",
                                                    TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate("MilestoneDate", QueryComparisons.GreaterThanOrEqual, DateTime.Now), "or", TableQuery.GenerateFilterCondition("MilestoneCompleted", QueryComparisons.Equal, "Yes")));
                                                }
                                            }
                                        else if (v == "Participants")
                                        {
                                            IsParticipant = true;
                                            participant = participant + st + ";";
                                        }
                                        else
                                        {
                                            fl = TableQuery.CombineFilters(fl, "or", TableQuery.GenerateFilterCondition(v, QueryComparisons.Equal, st));
                                        }
                                    }
                                }
                            }
                        }
                        // After a key's values are processed, its condition is anded into ool.
                        // Keys that produced nothing, such as Participants, BusinessAreaPath or
                        // "All", add nothing.
                        if (string.IsNullOrEmpty(ool))
                        {
                            if (!string.IsNullOrEmpty(fl))
                                ool = fl;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(fl))
                                ool = TableQuery.CombineFilters(ool, "and", fl);
                        }
                        // Clearing fl makes the next key start its own "or" group instead of
                        // extending this one.
                        fl = string.Empty;
                    }
                    // The partition condition goes in front, so with no usable filters the query
                    // is just the account's partition.
                    if (!string.IsNullOrEmpty(ool))
                        ool = TableQuery.CombineFilters(_par, "and", ool);
                    else
                        ool = _par;
                }
                else
                {
                    ool = _par;
                }
                // The combined string is passed as the raw filter of a typed query, and
                // DocumentCollaboration rows are mapped from the table entities.
                TableQuery<DocumentCollaboration> _filter = new TableQuery<DocumentCollaboration>().Where(ool);
                result = _coll.ExecuteQuery(_filter);

                // A row passes when any of its semicolon-separated, trimmed participants exactly
                // equals a requested value; the comparison is case-sensitive. Rows with null
                // Participants are dropped.
                if(IsParticipant && !string.IsNullOrEmpty(participant) && result != null)
               {
                    List<string> ltPart = new List<string>();
                    ltPart = participant.Split(';').Where(x => !string.IsNullOrEmpty(x)).Select(x => x.Trim()).ToList();
                    if(ltPart.Count()  > 0 )
                       result = result.Where(x => x.Participants != null && x.Participants.Split(';').Where(xx => !string.IsNullOrEmpty(xx)).Select(xx => xx.Trim()).ToList().Any(y=>ltPart.Contains(y)));            
               }
                if (contractsEntity != null)
                {
                    if (contractsEntity.Count() > 0)
                    {
                        // The join returns each document whose ContractID equals a surviving
                        // contract's RowKey. Documents with no matching contract drop out, and an
                        // empty contract list leaves the result empty.
                        _documentsList = result.Join(contractsEntity, m => m.ContractID, c => c.RowKey, (m, c) => m).ToList();
                    }
                }
                else
                {
                    _documentsList = result.ToList();
                }
            }
            catch (Exception ex)
            {
                // The error logger is also created on first use and kept in its field.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The log entry carries the account, High priority, the report module and both
                // filter arguments, so the failing request can be traced.
                objErrorLog.LogError(ex, "ReportManager : GetContractDocumentSharedSummaryReportWithBusinessArea", accountID, LogPriority.High.ToString(), ModuleType.REPORT.ToString(), LogType.SYSTEM.ToString(), businessAreaPath, filterBy);
            }
            // Callers get a list, never null, even after an exception.
            return _documentsList;
        }
    }
}
