/*
 * Reads report data for one account from Azure Table Storage and narrows it by caller-supplied
 * filters. It also builds the contract list that cycle-time reports use and writes report-share
 * history. Most methods follow one path: they create the shared `tbl` handler if it is missing,
 * get a table reference, create the table if needed, and build an OData filter with `PartitionKey`
 * equal to the account ID. Any remaining conditions are ANDed onto that filter before the query
 * runs. `getCycleTimeContracts` instead filters cached contract entities in memory, then applies
 * the recycle-bin, draft and permission rules. Errors are logged through the lazily created
 * `objErrorLog` and swallowed, so callers get a null, empty or partial result rather than an
 * exception.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage.Blob.Protocol;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;

namespace Cyvivik.eContracts365.ReportManager
{
    public partial class ReportManager
    {
        /// <summary>
        /// get saved report
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns></returns>
        public IEnumerable<CustomReportsEntity> getSavedReport(string accountID)
        {
            // Stays null if anything throws before the query is assigned, so callers must handle a
            // null sequence.
            IEnumerable<CustomReportsEntity> resultReport = null;
            try
            {
                // `tbl` is a field shared by every method of the class and is created on first
                // use. Each method repeats this check so that any of them can be the first one
                // called.
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                CloudTable objReportTable = tbl.GetTableReference("CustomReports");

                // Creating the table on demand lets an account with no saved reports get an empty
                // result instead of a missing-table error.
                objReportTable.CreateIfNotExists();

                // Only the partition is filtered, so every saved report of the account is
                // returned.
                string filterRowKeyConditionObject = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                TableQuery<CustomReportsEntity> queryReport = new TableQuery<CustomReportsEntity>()
                                                               .Where(filterRowKeyConditionObject);
                // The SDK's `ExecuteQuery` sequence is lazy: storage is read as the caller
                // enumerates, so errors raised at that point are not caught by this try block.
                resultReport = objReportTable.ExecuteQuery(queryReport);
            }
            catch (Exception ex)
            {
                // The logger is also created lazily and kept in the shared field for later calls.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : getSavedReport", accountID, LogPriority.High.ToString(), ModuleType.ReportManager.ToString(), LogType.Exception.ToString(), accountID);
            }
            finally
            { }

            return resultReport;
        }

        /// <summary>
        /// get saved report by rowid
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="reportid"></param>
        /// <returns></returns>
        public CustomReportsEntity getSavedReportById(string accountID, string reportid)
        {
            // Starts as a blank entity, so an exception returns a blank entity. A query that
            // matches nothing instead sets this to null through `FirstOrDefault`, so callers can
            // receive either.
            CustomReportsEntity resultReport = new CustomReportsEntity();
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                CloudTable objReportTable = tbl.GetTableReference("CustomReports");

                objReportTable.CreateIfNotExists();

                // Matching both `PartitionKey` and `RowKey` addresses at most one entity, which
                // makes this a point lookup within the account.
                string filterRowKeyConditionObject = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey",
                        QueryComparisons.Equal, accountID), "and",
                        TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, reportid));

                TableQuery<CustomReportsEntity> queryReport = new TableQuery<CustomReportsEntity>()
                                                               .Where(filterRowKeyConditionObject);
                resultReport = objReportTable.ExecuteQuery(queryReport).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : getSavedReport", accountID, LogPriority.High.ToString(), ModuleType.ReportManager.ToString(), LogType.Exception.ToString(), accountID);
            }
            finally
            { }

            return resultReport;
        }

        /// <summary>
        /// get counterparty contacts by filterBy
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="filterBy"></param>
        /// <returns></returns>
        public IEnumerable<CounterpartyContactEntity> GetCounterpartyContactsAll(string accountID, string filterBy)
        {

            // Stays null when an exception occurs before the query is assigned.
            IEnumerable<CounterpartyContactEntity> mcounterPartyContact = null;

            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                CloudTable objContractTable = tbl.GetTableReference("CounterpartyContacts");

                objContractTable.CreateIfNotExists();

                // Every path below ends with this partition condition ANDed in front, so results
                // never cross accounts.
                string filterPartitionConditionOpj = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                string filterCondition = "";
                string filterConditionTemp = "";

                if (!string.IsNullOrEmpty(filterBy))
                {
                    // `filterBy` is a list of groups split on ';', each written as `Column:v1~v2`.
                    // For example, `Status:A~B;Type:C` becomes (`Status` eq `A` or `Status` eq
                    // `B`) and (`Type` eq `C`).
                    string[] filterGrp = filterBy.Split(';');
                    foreach (string value in filterGrp)
                    {
                        // A group without ':' yields the same string from `First` and `Last`, so
                        // it is used as both the column name and its single value.
                        string column = value.Split(':').First();
                        foreach (string columnValue in value.Split(':').Last().Split('~'))
                        {
                            if (filterConditionTemp == "")
                            {
                                filterConditionTemp = TableQuery.GenerateFilterCondition(column, QueryComparisons.Equal, columnValue);
                            }
                            else
                            {
                                // Values within one group are ORed, so a row matches if the column
                                // equals any of them.
                                filterConditionTemp = TableQuery.CombineFilters(filterConditionTemp, "or", TableQuery.GenerateFilterCondition(column, QueryComparisons.Equal, columnValue));
                            }
                        }

                        // Each completed group is ANDed onto the conditions of earlier groups.
                        if (!string.IsNullOrEmpty(filterConditionTemp))
                        {
                            if (string.IsNullOrEmpty(filterCondition))
                            {
                                filterCondition = filterConditionTemp;
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(filterConditionTemp)) filterCondition = TableQuery.CombineFilters(filterCondition, "and", filterConditionTemp);
                            }
                        }

                        // Clearing the temporary condition makes the next group start a fresh OR
                        // chain rather than extending this one.
                        filterConditionTemp = string.Empty;
                    }

                    // If every group produced nothing, only the partition filter is used.
                    if (!string.IsNullOrEmpty(filterCondition)) filterCondition = TableQuery.CombineFilters(filterPartitionConditionOpj, "and", filterCondition);
                    else filterCondition = filterPartitionConditionOpj;
                }
                else
                {
                    filterCondition = filterPartitionConditionOpj;
                }

                TableQuery<CounterpartyContactEntity> queryContract = new TableQuery<CounterpartyContactEntity>()
                                                               .Where(filterCondition);
                // Returned lazily, as with the saved-report query, so the read happens when the
                // caller enumerates.
                mcounterPartyContact = objContractTable.ExecuteQuery(queryContract);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : GetCounterpartyContactsAll", accountID, LogPriority.MediumHigh.ToString(), ModuleType.Contracts.ToString(), LogType.Exception.ToString(), filterBy);
            }
            return mcounterPartyContact;
        }

        /// <summary>
        /// get contract action data
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="actions"></param>
        /// <param name="itemCategory"></param>
        /// <returns></returns>
        public IEnumerable<ContractActivitiesEntity> GetCycleTimePipeline(string accountID, string actions, string itemCategory)
        {
            // Null is returned if the query fails.
            IEnumerable<ContractActivitiesEntity> resultAction = null;

            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                CloudTable objReportTable = tbl.GetTableReference("ContractActivities");

                objReportTable.CreateIfNotExists();

                string filterRowKeyConditionObject = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                string filterCondition = "";

                // `actions` is split on ';' and the parts are ORed on the `Action` column. For
                // example, `Created;Signed` gives `PartitionKey` and (`Action` eq `Created` or
                // `Action` eq `Signed`).
                if (!string.IsNullOrEmpty(actions))
                {
                    string[] actionList = actions.Split(';');
                    string actionCondition = "";
                    foreach (string action in actionList)
                    {
                        string actionFilter = TableQuery.GenerateFilterCondition("Action", QueryComparisons.Equal, action);
                        actionCondition = string.IsNullOrEmpty(actionCondition) ? actionFilter : TableQuery.CombineFilters(actionCondition, "or", actionFilter);
                    }
                    filterCondition = TableQuery.CombineFilters(
                                                          filterRowKeyConditionObject,
                                                          "and",
                                                          actionCondition
                                                      );
                }

                // `itemCategory` is ANDed onto the action filter if there is one, or else directly
                // onto the partition filter.
                if (!string.IsNullOrEmpty(itemCategory))
                {
                    filterCondition = TableQuery.CombineFilters(
                                                          string.IsNullOrEmpty(filterCondition) ? filterRowKeyConditionObject : filterCondition,
                                                          "and",
                                                          TableQuery.GenerateFilterCondition("ItemCategory", QueryComparisons.Equal, itemCategory)
                                                      );

                }

                TableQuery<ContractActivitiesEntity> queryReport = null;

                // With neither `actions` nor `itemCategory` given, `filterCondition` is still
                // empty, so only the partition filter is applied.
                if (!string.IsNullOrEmpty(filterCondition)) queryReport = new TableQuery<ContractActivitiesEntity>()
                                                               .Where(filterCondition);
                else queryReport = new TableQuery<ContractActivitiesEntity>()
                                                               .Where(filterRowKeyConditionObject);


                // `ToList` runs the query inside the try block, so storage errors here are logged
                // and turn the result into null.
                resultAction = objReportTable.ExecuteQuery(queryReport).ToList();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : GetCycleTimePipeline", accountID, LogPriority.MediumHigh.ToString(), ModuleType.Contracts.ToString(), LogType.Exception.ToString(), itemCategory);
            }

            return resultAction;
        }

        /// <summary>
        /// get all contracts
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="businessAreaPath"></param>
        /// <param name="filterBy"></param>
        /// <param name="userID"></param>
        /// <returns></returns>
        public IEnumerable<ContractsEntity> getCycleTimeContracts(string accountID, string businessAreaPath, string filterBy, string userID)
        {
            // Holds the account's cached contracts as property-bag entities. Each filter step
            // below replaces this list with a narrower one.
            IEnumerable<IContractsEntity> resultReport = null;
            // Stays an empty list if an error occurs before the conversion loop runs, so this
            // method never returns null.
            List<ContractsEntity> reportResultReturn = new List<ContractsEntity>();
            try
            {
                CacheManager.ContractCache objCmtContracts = new CacheManager.ContractCache();
                // Loads every contract of the account from the cache; all filtering after this
                // point happens in memory.
                resultReport = objCmtContracts.GetIContractCache(accountID).ToList();
                string[] valueArr = { 
                                        "New",
                                        "Drafting",
                                        "Awaiting Review",
                                        "Reviewed",
                                        "Awaiting Approval",
                                        "Approved",
                                        "In Negotiation",
                                        "Negotiation Complete",
                                        "Cancelled"
                                    };

                // An empty path or `All` keeps every business area. Any other value keeps only
                // contracts whose `BusinessAreaPath` matches it exactly.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                    resultReport = resultReport.Where(x => x.ContainsKey("BusinessAreaPath") && x["BusinessAreaPath"].StringValue == businessAreaPath).ToList();

                string filterCondition = string.Empty,
                       filterConditionTemp = string.Empty,
                        strDuration = string.Empty;
                List<string> labelValue = new List<string>();
                List<string> contractValue = new List<string>();
                if (!string.IsNullOrEmpty(filterBy))
                {
                    // Uses the same `Column:v1~v2` groups split on ';' as the other filters.
                    // Separate groups narrow the list one after another, which ANDs them.
                    string[] filterGrp = filterBy.Split(';');

                    foreach (string value in filterGrp)
                    {
                        string columnName = value.Split(':').First();
                        if (columnName == "Labels")
                        {
                            // Label values are trimmed, lower-cased and collected, and empty
                            // entries are dropped. This branch does not filter the contract list.
                            labelValue.AddRange(value.Split(':').Last().Split('~').Where(x => !string.IsNullOrEmpty(x)).Select(x => x.Trim().ToLower()).ToList());
                        }
                        else
                        {
                            foreach (string columnValue in value.Split(':').Last().Split('~'))
                            {
                                // Empty values, such as those left by a trailing '~', are skipped.
                                if (!string.IsNullOrEmpty(columnValue))
                                {
                                    DateTime dtFromDate = new DateTime();
                                    DateTime dtToDate = new DateTime();

                                    // Any column except `Status` whose value contains ` to ` is
                                    // treated as a date range.
                                    if (columnName != "Status" && columnValue.Contains(" to "))
                                    {
                                        // Both ends are parsed as MM/dd/yyyy. A failed parse
                                        // leaves `DateTime.MinValue`. A range with only one side
                                        // left after splitting has no second element, which throws
                                        // and sends control to the catch block.
                                        string[] DateArray = columnValue.Split(new string[] { " to " }, StringSplitOptions.RemoveEmptyEntries);
                                        DateTime.TryParseExact(DateArray[0], "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out dtFromDate);
                                        DateTime.TryParseExact(DateArray[1], "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out dtToDate);
                                        DateTime DateVal = DateTime.Now;
                                        // The range is inclusive at both ends, and the upper bound
                                        // is midnight of the end day. Contracts without the
                                        // column, or whose value does not parse as a date, are
                                        // dropped.
                                        resultReport = resultReport.Where(x => x.ContainsKey(columnName) && (DateTime.TryParse(x[columnName].PropertyAsObject.ToString(), out DateVal) ? (DateVal >= dtFromDate && DateVal <= dtToDate) : false)).ToList();
                                    }
                                    else
                                    {
                                        if (columnName == "ContractValue")
                                        {
                                            // The whole group is read as a numeric range, so
                                            // `ContractValue:1000~5000` keeps values from 1000 to
                                            // 5000 inclusive. Groups with any count other than two
                                            // values apply no filter.
                                            contractValue = value.Split(':').Last().Split('~').ToList();
                                            if (contractValue.Count == 2)
                                            {
                                                double fromVal = Convert.ToDouble(contractValue[0]);
                                                double toVal = Convert.ToDouble(contractValue[1]);
                                                double DblVal = 0;
                                                // The filter runs once for each value in the group,
                                                // but repeating the same range gives the same list.
                                                resultReport = resultReport.Where(x => x.ContainsKey(columnName) && (double.TryParse(x[columnName].PropertyAsObject.ToString(), out DblVal) ? (DblVal >= fromVal && DblVal <= toVal) : false)).ToList();
                                            }
                                        }
                                        else
                                        {

                                            if (columnName == "Duration")
                                            {
                                                valueArr = value.Split(':').Last().Split('~');
                                                // Only the first duration value is kept, and `break`
                                                // skips the rest of the group's values.
                                                strDuration = valueArr[0];
                                                break;
                                            }
                                            else if (columnName == "Status" && columnValue != "All" && columnValue != "0")
                                            {
                                                valueArr = value.Split(':').Last().Split('~');
                                                // Keeps contracts whose Status is any of the group's
                                                // values, e.g. "Status:New~Approved" keeps both.
                                                // "All" or "0" as the first value means no Status
                                                // filter.
                                                resultReport = resultReport.Where(x => x.ContainsKey(columnName) && valueArr.Contains(x[columnName].StringValue)).ToList();
                                                // The `break` makes the whole group apply once as a
                                                // set match rather than once per value.
                                                break;
                                            }
                                            else if (columnName == "Status")
                                            {
                                                // A first `Status` value of `All` or `0` stops
                                                // processing the group without filtering.
                                                break;
                                            }
                                            else
                                            {
                                                // Any other column is matched exactly against the
                                                // group's values, and contracts lacking that column
                                                // are dropped.
                                                valueArr = value.Split(':').Last().Split('~');

                                                resultReport = resultReport.Where(x => x.ContainsKey(columnName) && valueArr.Contains(x[columnName].StringValue)).ToList();
                                                // Leaves the value loop because the set match above
                                                // already covered every value in the group.
                                                break;
                                            }

                                        }
                                    }

                                }
                            }

                        }
                    }

                }

                List<ContractsEntity> reportResult = new List<ContractsEntity>();
                OperationContext context = new OperationContext();
                // Each cached entity is copied into a typed `ContractsEntity` by writing out its
                // properties and reading them back.
                foreach (IContractsEntity obj in resultReport)
                {
                    ContractsEntity objC365 = new ContractsEntity();
                    objC365.ReadEntity(obj.WriteEntity(context), context);
                    // The key and timestamp are copied separately because `WriteEntity` output
                    // carries only the regular properties.
                    objC365.RowKey = obj.RowKey;
                    objC365.PartitionKey = obj.PartitionKey;
                    objC365.Timestamp = obj.Timestamp;
                    reportResult.Add(objC365);
                }
                reportResultReturn = reportResult;
                // Contracts marked `Yes` for `InRecycleBin` or `IsDraft` are excluded. Any other
                // value, including null, keeps the contract.
                reportResultReturn = reportResultReturn.Where(contract => contract.InRecycleBin != "Yes").Where(contract => contract.IsDraft != "Yes").ToList<ContractsEntity>();

                // Permission trimming is applied only when a user is given. An empty `userID`
                // returns every contract that passed the filters.
                if (!string.IsNullOrEmpty(userID))
                {
                    reportResultReturn = GetContractsByPermission(accountID, userID, reportResultReturn);
                }


            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The business area, user and filter text are logged so the failing request can be
                // reproduced.
                objErrorLog.LogError(ex, "ReportManager : getCycleTimeContracts", accountID, LogPriority.MediumHigh.ToString(), ModuleType.Contracts.ToString(), LogType.Exception.ToString(), businessAreaPath, userID, filterBy);
            }
            finally
            { }

            return reportResultReturn.AsEnumerable<ContractsEntity>();
        }

        /// <summary>
        /// create share report history
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="ReportHistory"></param>
        public void CreateShareReportHistory(string accountID, ReportHistory ReportHistory)
        {
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                // History rows are partitioned by account, which is the partition
                // `GetShareReportHistory` reads.
                ReportHistory.PartitionKey = accountID;
                // The row key comes from the handler's generator, which gives each share record
                // its own row in the partition.
                ReportHistory.RowKey = tbl.GenerateRowKey();
                tbl.InsertItem("ReportHistory", ReportHistory, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The failed record is serialized to XML and included in the log, because the
                // write is lost and callers see no exception.
                System.IO.StringWriter writer = new System.IO.StringWriter();
                var ser = new System.Xml.Serialization.XmlSerializer(ReportHistory.GetType());
                ser.Serialize(writer, ReportHistory);
                objErrorLog.LogError(ex, "Report : CreateShareReportHistory", accountID, LogPriority.High.ToString(), ModuleType.Reports.ToString(), LogType.Exception.ToString(), writer.ToString());
            }
        }

        /// <summary>
        /// get share report history by filterby
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="filterBy"></param>
        /// <param name="isExecDash"></param>
        /// <param name="ExecDashRowkey"></param>
        /// <param name="isBusinessDash"></param>
        /// <param name="BusinessAreaPathLocation"></param>
        /// <returns></returns>
        public IEnumerable<ReportHistory> GetShareReportHistory(string accountID, string filterBy, string isExecDash, string ExecDashRowkey, string isBusinessDash, string BusinessAreaPathLocation)
        {
            IEnumerable<ReportHistory> resultReport = null;

            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                CloudTable objReportTable = tbl.GetTableReference("ReportHistory");

                objReportTable.CreateIfNotExists();
                // `SharedFrom` cannot be expressed as a server-side equality, so its values are
                // gathered here and applied in memory after the query.
                bool CheckOwnerFilter = false;
                string OwnerValue = "";
                string filterPartitionConditionOpj = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                string filterCondition = "";
                string filterConditionTemp = "";

                // Uses the same `Column:v1~v2` groups split on ';' as the other filters. Empty
                // values and `All` are ignored.
                if (!string.IsNullOrEmpty(filterBy))
                {
                    string[] filterGrp = filterBy.Split(';');
                    foreach (string value in filterGrp)
                    {
                        string column = value.Split(':').First();
                        foreach (string columnValue in value.Split(':').Last().Split('~'))
                        {
                            if (!string.IsNullOrEmpty(columnValue) && columnValue != "All")
                            {
                                DateTime dtFromDate = new DateTime();
                                DateTime dtToDate = new DateTime();
                                bool isDateType = false;

                                // A ` to ` value in any column except `SharedFrom` is read as a
                                // date range. `SharedFrom` values are always treated as owner
                                // names.
                                if (column != "SharedFrom" && columnValue.Contains(" to "))
                                {
                                    string[] DateArray = columnValue.Split(new string[] { " to " }, StringSplitOptions.RemoveEmptyEntries);
                                    DateTime.TryParseExact(DateArray[0], "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out dtFromDate);
                                    DateTime.TryParseExact(DateArray[1], "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out dtToDate);
                                    isDateType = true;
                                }

                                // Equality values in a group are ORed together. A date range
                                // replaces whatever the group had built so far instead of being
                                // ORed with it.
                                if (string.IsNullOrEmpty(filterConditionTemp))
                                {
                                    if (isDateType == true)
                                    {
                                        // The range is from the start day up to, but not
                                        // including, the day after the end. This includes every
                                        // time on the end day, so a range ending on day D keeps
                                        // entries late on D.
                                        filterConditionTemp = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate(column, QueryComparisons.GreaterThanOrEqual, dtFromDate),
                                            "and", TableQuery.GenerateFilterConditionForDate(column, QueryComparisons.LessThan, dtToDate.AddDays(1)));
                                    }
                                    else
                                    {
                                        if (column == "SharedFrom")
                                        {
                                            CheckOwnerFilter = true;
                                            // Owner values build a ';'-terminated list, for
                                            // example `alpha;beta;`.
                                            OwnerValue = OwnerValue + columnValue + ";";
                                        }
                                        else
                                        {
                                            filterConditionTemp = TableQuery.GenerateFilterCondition(column, QueryComparisons.Equal, columnValue);
                                        }
                                    }
                                }
                                else
                                {
                                    if (isDateType == true)
                                    {
                                        // Same half-open date range as the first-value case.
                                        filterConditionTemp = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate(column, QueryComparisons.GreaterThanOrEqual, dtFromDate),
                                            "and", TableQuery.GenerateFilterConditionForDate(column, QueryComparisons.LessThan, dtToDate.AddDays(1)));
                                    }
                                    else
                                    {
                                        if (column == "SharedFrom")
                                        {
                                            CheckOwnerFilter = true;
                                            OwnerValue = OwnerValue + columnValue + ";";
                                        }
                                        else
                                        {
                                            filterConditionTemp = TableQuery.CombineFilters(filterConditionTemp, "or", TableQuery.GenerateFilterCondition(column, QueryComparisons.Equal, columnValue));
                                        }
                                    }
                                }

                            }
                        }

                        // Each group's condition is ANDed onto the earlier groups; a group that
                        // produced nothing, such as one made only of owners, adds no condition.
                        if (string.IsNullOrEmpty(filterCondition))
                        {
                            if (!string.IsNullOrEmpty(filterConditionTemp)) filterCondition = filterConditionTemp;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(filterConditionTemp)) filterCondition = TableQuery.CombineFilters(filterCondition, "and", filterConditionTemp);
                        }
                        // Reset so the next group starts its own condition.
                        filterConditionTemp = string.Empty;
                    }

                    // The partition condition always leads, so only the account's history is
                    // searched.
                    if (!string.IsNullOrEmpty(filterCondition)) filterCondition = TableQuery.CombineFilters(filterPartitionConditionOpj, "and", filterCondition);
                    else filterCondition = filterPartitionConditionOpj;
                }
                else
                {
                    filterCondition = filterPartitionConditionOpj;
                }

                TableQuery<ReportHistory> queryReport = new TableQuery<ReportHistory>()
                                                               .Where(filterCondition);
                // Returned lazily unless one of the in-memory filters below follows.
                resultReport = objReportTable.ExecuteQuery(queryReport);
                if (CheckOwnerFilter)
                {
                    // An entry's `SharedFrom` is split on ';' and trimmed, and the entry is kept
                    // if any part appears as a substring of the owner list. Because the match is
                    // by substring, `alp` matches within `alpha;beta;`. Entries with an empty
                    // `SharedFrom` are dropped.
                    resultReport = resultReport.Where(x => !string.IsNullOrEmpty(x.SharedFrom) && x.SharedFrom.Split(';').Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).Any(el => OwnerValue.Contains(el))).ToList();
                }

                // The executive-dashboard filter takes precedence. When `isExecDash` is `Yes`, the
                // business-area arguments are ignored.
                if (isExecDash == "Yes")
                {
                    resultReport = resultReport.Where(x => x.IsEXCDashboard == ExecDashRowkey);
                }
                else if (isBusinessDash == "Yes")
                {
                    // The business area location must match exactly; only the exact value `Yes` in
                    // either flag enables its filter.
                    resultReport = resultReport.Where(x => x.BusinessAreaLocation == BusinessAreaPathLocation);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Only the account is logged with the exception. The method then returns null, or
                // the query defined before the failure.
                objErrorLog.LogError(ex, "Report : GetShareReportHistory", accountID, "");
            }
            return resultReport;
        }


    }
}
