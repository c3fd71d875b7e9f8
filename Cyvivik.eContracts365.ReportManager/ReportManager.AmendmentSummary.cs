/*
 * Builds the amendment list for one account's contract amendment summary report. A filter string
 * is turned into an Azure Table Storage query over the "Amendments" table, limited to the
 * account's partition. Contract-owner and business-area filters are applied to the account's
 * cached contracts instead. The amendments returned by storage are then joined to the remaining
 * contracts by contract ID, so only amendments of matching contracts are kept. The table handler
 * and the error logger are shared fields of the partial class and are created on first use; on any
 * exception the error is logged and an empty list is returned.
 */
using System.Collections.Generic;
using Cyvivik.eContracts365.TableEntities;
using System;
using Cyvivik.eContracts365.StorageHandler;
using System.Xml.Serialization;
using Cyvivik.eContracts365.UtilityManager;
using System.Globalization;
using Cyvivik.eContracts365.CacheManager;
using System.Data;
using System.Linq;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.WindowsAzure.Storage.Table;
using System.IO.Compression;
using System.Xml.Xsl;
using Cyvivik.eContracts365.ErrorLogManager;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Cyvivik.eContracts365.ReportManager
{
    public partial class ReportManager
    {
        #region GetContractAmmendmentSummaryReportWithBusinessArea
        /// <summary>
        /// GetContractAmmendmentSummaryReportWithBusinessArea
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="businessAreaPath"></param>
        /// <param name="filterBy"></param>
        /// <returns></returns>
        public IEnumerable<AmendmentsEntity> GetContractAmmendmentSummaryReportWithBusinessArea(string accountID, string businessAreaPath, string filterBy)
        {
          
            // Holds the deferred storage query result; nothing is read from the table until the
            // join near the end enumerates it.
            IEnumerable<AmendmentsEntity> objAmendmentEntity = null;
            IEnumerable<ContractsEntity> myContractCache = null;
            // Starts as an empty list and is only replaced by the finished join, so it is still
            // empty when the cache has no contracts or an exception is thrown.
            List<AmendmentsEntity> lstContractAmendments = new List<AmendmentsEntity>();
            try
            {
                // The table handler is a field shared with other report methods and is created
                // only if no earlier call has created it.
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                CloudTable cloudTable = tbl.GetTableReference("Amendments");
                // Ensures the table exists before it is queried.
                cloudTable.CreateIfNotExists();
                string strCOFilter = string.Empty;
                // Every final query is ANDed with this condition, so only rows in the account's
                // partition are read.
                string strFilters = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                ContractCache ch = new ContractCache();
                // ToList reads the cache once, so the later Count, Where and join calls work on
                // the same in-memory contracts.
                myContractCache = ch.GetContractCache(accountID).ToList();
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                {
                    // Recycle-bin and draft contracts are dropped only when a specific area is
                    // chosen; with an empty path or "All", every cached contract is kept.
                    myContractCache = myContractCache.Where(contract => contract.BusinessAreaPath == businessAreaPath && contract.InRecycleBin != "Yes" && contract.IsDraft != "Yes");
                }
                string strFilterCondition = string.Empty;
                string strFilterValues = string.Empty;
                // Takes the BusinessAreaPath value from filterBy. It never goes into the storage
                // query and is applied to the contracts after the query.
                string BAPath = "";
                if (!(string.IsNullOrEmpty(filterBy)))
                {
                    // Expected shape is "Category:value~value;Category:value", for example
                    // "Status:Active~Pending;ContractValue:100~500".
                    var arrAmendmentFilterBy = filterBy.Split(';');
                    foreach (string el in arrAmendmentFilterBy)
                    {
                        var arrFilterBy = el.Split(':');
                        // First and Last of the ':' split; a segment without a colon gets the same
                        // string as category and values.
                        var filterByCategory = arrFilterBy.First();
                        var arrayFilterValues = arrFilterBy.Last();

                        // Owner values are kept as the raw '~' list and matched against contract
                        // role fields later, not in the table query.
                        if (filterByCategory == "ContractOwners")
                        {
                            strCOFilter = arrFilterBy.Last();
                        }
                        else
                        {
                            // Each '~' value adds to strFilterCondition, which collects the
                            // conditions of this one category before it is ANDed with the other
                            // categories.
                            foreach (var values in arrayFilterValues.Split('~'))
                            {
                                DateTime sdate = new DateTime();
                                DateTime edate = new DateTime();
                                bool isDateRange = false;

                                // Empty values and "All" add no condition, so "Status:All" leaves
                                // status unrestricted.
                                if (!(string.IsNullOrEmpty(values)) && values != "All")
                                {
                                    // Any other category whose value contains " to " is read as a
                                    // date range "MM/dd/yyyy to MM/dd/yyyy"; a part that fails to
                                    // parse is left as DateTime.MinValue.
                                    if (filterByCategory != "AmendmentType" && filterByCategory != "Status" && filterByCategory != "BusinessAreaPath" && filterByCategory != "ContractOwners" && values.Contains(" to "))
                                    {
                                        var dateValues = values.Split(new[] { " to " }, StringSplitOptions.RemoveEmptyEntries);
                                        DateTime.TryParseExact(dateValues[0], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out sdate);
                                        DateTime.TryParseExact(dateValues[1], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out edate);
                                        isDateRange = true;
                                    }

                                    // The first usable value of a category starts the condition;
                                    // later values of the same category go to the else branch
                                    // below.
                                    if (string.IsNullOrEmpty(strFilterCondition))
                                    {
                                        if (isDateRange)
                                        {
                                            // The upper bound is "less than end date plus one
                                            // day", so rows at any time on the end date still
                                            // match.
                                            strFilterCondition = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate(filterByCategory, QueryComparisons.GreaterThanOrEqual, sdate), "and", TableQuery.GenerateFilterConditionForDate(filterByCategory, QueryComparisons.LessThan, edate.AddDays(1)));
                                        }
                                        else
                                        {
                                            if (filterByCategory == "ContractValue")
                                            {
                                                // Reads the whole value list, not just the current
                                                // value: "100~500" gives ContractValue >= 100 and <=
                                                // 500. Any other value count adds nothing, and the
                                                // second loop pass rebuilds the same range.
                                                var ContractValues = arrFilterBy.Last().Split('~');

                                                if (ContractValues.Length == 2)
                                                {
                                                    strFilterCondition = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDouble(filterByCategory, QueryComparisons.GreaterThanOrEqual, Convert.ToDouble(ContractValues[0])), "and", TableQuery.GenerateFilterConditionForDouble(filterByCategory, QueryComparisons.LessThanOrEqual, Convert.ToDouble(ContractValues[1])));
                                                }
                                            }
                                            else if (filterByCategory == "Delayed")
                                            {
                                                // "Yes" matches rows marked Delayed, or rows whose
                                                // milestone date is before the current time and
                                                // whose milestone is not completed.
                                                if (values == "Yes") //Delayed
                                                {
                                                    string strDelayedFilter = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate("MilestoneDate", QueryComparisons.LessThan, DateTime.Now), "and", TableQuery.GenerateFilterCondition("MilestoneCompleted", QueryComparisons.Equal, "No"));
                                                    strFilterCondition = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("MilestoneStatus", QueryComparisons.Equal, "Delayed"), TableOperators.Or, strDelayedFilter);
                                                }
                                                else if (values != "All" && values != "0") //On track
                                                {
                                                    // Any other value except "0" matches rows whose
                                                    // milestone date is now or later, or whose milestone
                                                    // is completed; "0" adds no condition.
                                                    strFilterCondition = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate("MilestoneDate", QueryComparisons.GreaterThanOrEqual, DateTime.Now), TableOperators.Or, TableQuery.GenerateFilterCondition("MilestoneCompleted", QueryComparisons.Equal, "Yes"));
                                                }
                                            }
                                            else if (filterByCategory == "BusinessAreaPath")
                                            {
                                                // Only stored; a later value of this category
                                                // replaces an earlier one.
                                                BAPath = values;
                                            }
                                            else
                                            {
                                                // Other categories, such as AmendmentType or Status,
                                                // become a plain equality test on the column with
                                                // the same name.
                                                strFilterCondition = TableQuery.GenerateFilterCondition(filterByCategory, QueryComparisons.Equal, values);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (isDateRange)
                                        {
                                            // A later date range replaces the earlier one instead
                                            // of being ORed with it, so the last range of the
                                            // category applies.
                                            strFilterCondition = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate(filterByCategory, QueryComparisons.GreaterThanOrEqual, sdate), "and", TableQuery.GenerateFilterConditionForDate(filterByCategory, QueryComparisons.LessThan, edate.AddDays(1)));
                                        }
                                        else
                                        {
                                            if (filterByCategory == "ContractValue")
                                            {
                                                var ContractValues = arrFilterBy.Last().Split('~');

                                                if (ContractValues.Length == 2)
                                                {
                                                    strFilterCondition = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDouble(filterByCategory, QueryComparisons.GreaterThanOrEqual, Convert.ToDouble(ContractValues[0])), "and", TableQuery.GenerateFilterConditionForDouble(filterByCategory, QueryComparisons.LessThanOrEqual, Convert.ToDouble(ContractValues[1])));
                                                }
                                            }
                                            else if (filterByCategory == "Delayed")
                                            {
                                                if (values == "Yes") //Delayed
                                                {
                                                    string strDelayedFilter = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate("MilestoneDate", QueryComparisons.LessThan, DateTime.Now), "and", TableQuery.GenerateFilterCondition("MilestoneCompleted", QueryComparisons.Equal, "No"));
                                                    strDelayedFilter = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("MilestoneStatus", QueryComparisons.Equal, "Delayed"), TableOperators.Or, strDelayedFilter);
                                                    // Several Delayed values are ORed, so "Yes" together
                                                    // with an on-track value matches both kinds of rows.
                                                    strFilterCondition = TableQuery.CombineFilters(strFilterCondition, TableOperators.Or, strDelayedFilter);
                                                }
                                                else if (values != "All" && values != "0") //On track
                                                {
                                                    strFilterCondition = TableQuery.CombineFilters(strFilterCondition, TableOperators.Or, TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate("MilestoneDate", QueryComparisons.GreaterThanOrEqual, DateTime.Now), TableOperators.Or, TableQuery.GenerateFilterCondition("MilestoneCompleted", QueryComparisons.Equal, "Yes")));
                                                }
                                            }
                                            else if (filterByCategory == "BusinessAreaPath")
                                            {
                                                BAPath = values;
                                            }
                                            else
                                            {
                                                // "Status:Active~Pending" ends as (Status eq
                                                // 'Active') or (Status eq 'Pending').
                                                strFilterCondition = TableQuery.CombineFilters(strFilterCondition, TableOperators.Or, TableQuery.GenerateFilterCondition(filterByCategory, QueryComparisons.Equal, values));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Categories are ANDed together; categories that produced no condition
                        // (owners, BusinessAreaPath, "All") are skipped.
                        if (string.IsNullOrEmpty(strFilterValues))
                        {
                            if (!string.IsNullOrEmpty(strFilterCondition))
                                strFilterValues = strFilterCondition;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(strFilterCondition))
                                strFilterValues = TableQuery.CombineFilters(strFilterValues, "and", strFilterCondition);
                        }
                        // Resetting here is what makes the first-value branch run again for the
                        // next category.
                        strFilterCondition = string.Empty;
                    }

                    // The partition condition is always put first, e.g. PartitionKey eq account
                    // and ((Status ...) and (ContractValue ...)).
                    if (!string.IsNullOrEmpty(strFilterValues))
                        strFilterValues = TableQuery.CombineFilters(strFilters, "and", strFilterValues);
                    else
                        strFilterValues = strFilters;
                }
                else
                {
                    strFilterValues = strFilters;
                }
                TableQuery<AmendmentsEntity> tblQuery = new TableQuery<AmendmentsEntity>().Where(strFilterValues);
                // ExecuteQuery fetches result segments as the sequence is enumerated, so storage
                // errors surface in the join and are caught below.
                objAmendmentEntity = cloudTable.ExecuteQuery(tblQuery);
                if (myContractCache != null)
                {
                    // With no cached contracts the join is skipped and the empty list is returned,
                    // even if amendment rows exist.
                    if (myContractCache.Count() > 0)
                    {
                        IEnumerable<ContractsEntity> contractCached=null;
                        if (!string.IsNullOrEmpty(strCOFilter)&& strCOFilter!="")
                        {
                            string[] strparticipantsarray = strCOFilter.Split('~');
                            for (int iCheck = 0; iCheck < strparticipantsarray.Length; iCheck++)
                            {
                                // Matching ignores case because both the participant and the
                                // contract fields are lowercased.
                                string strparticipants = strparticipantsarray[iCheck].ToLower().Trim();
                                if (iCheck == 0)
                                {
                                    // A contract is kept if the participant text is a substring of
                                    // any ';'-separated entry in any of the nine role fields, so
                                    // partial names also match. Because strparticipants is
                                    // declared inside the loop body, each deferred Where keeps its
                                    // own participant.
                                    contractCached = myContractCache.Where(u => (u.ContractAreaAdministrators.ToLower().Trim().Split(';').Any(x => x.Contains(strparticipants))) || (u.BusinessOwners.ToLower().Trim().Split(';').Any(x => x.Contains(strparticipants))) || (u.CreatedBy.ToLower().Trim().Split(';').Any(x => x.Contains(strparticipants))) || (u.Approvers.ToLower().Trim().Split(';').Any(x => x.Contains(strparticipants))) || (u.Reviewers.ToLower().Trim().Split(';').Any(x => x.Contains(strparticipants))) || (u.Signees.ToLower().Trim().Split(';').Any(x => x.Contains(strparticipants))) || (u.BusinessAreaOwners.ToLower().Trim().Split(';').Any(y => y.Contains(strparticipants))) || (u.ContractManagers.ToLower().Trim().Split(';').Any(x => x.Contains(strparticipants))) || (u.ContractRoleUsers.ToLower().Trim().Replace("; ", ";").Split(';').Any(x => x.Contains(strparticipants))));
                                }
                                else
                                {
                                    // Contracts matching later participants are appended, so the
                                    // result is the union over all participants. A contract that
                                    // matches several participants appears only once.
                                    contractCached = contractCached.Union(myContractCache.Where(u => (u.ContractAreaAdministrators.ToLower().Trim().Split(';').Any(x => x.Contains(strparticipants))) || (u.BusinessOwners.ToLower().Trim().Split(';').Any(x => x.Contains(strparticipants))) || (u.CreatedBy.ToLower().Trim().Split(';').Any(x => x.Contains(strparticipants))) || (u.Approvers.ToLower().Trim().Split(';').Any(x => x.Contains(strparticipants))) || (u.Reviewers.ToLower().Trim().Split(';').Any(x => x.Contains(strparticipants))) || (u.Signees.ToLower().Trim().Split(';').Any(x => x.Contains(strparticipants))) || (u.BusinessAreaOwners.ToLower().Trim().Split(';').Any(y => y.Contains(strparticipants))) || (u.ContractManagers.ToLower().Trim().Split(';').Any(x => x.Contains(strparticipants))) || (u.ContractRoleUsers.ToLower().Trim().Replace("; ", ";").Split(';').Any(x => x.Contains(strparticipants)))));
                                }
                            }
                                  
                        }
                        else
                        {
                            // Without an owner filter, all cached contracts are used, already
                            // narrowed by businessAreaPath when one was given.
                            contractCached = myContractCache;
                        }
                        // When both the businessAreaPath argument and a BusinessAreaPath filter
                        // are given, a contract must match both.
                        if (BAPath != "")
                        {
                            contractCached = contractCached.Where(u => u.BusinessAreaPath == BAPath);
                        }
                            // Inner join on ContractID = contract RowKey: amendments whose
                            // contract is not in the filtered set are dropped. Enumerating here
                            // runs the storage query and all the deferred contract filters.
                            lstContractAmendments = (from m in objAmendmentEntity
                                            join c in contractCached on m.ContractID equals c.RowKey
                                            select m).ToList();
                    }
                }
                else
                {
                    lstContractAmendments = null;
                }

            }
            catch (Exception ex)
            {
               
                // The logger is created on first use and gets the area path and the raw filter
                // string as extra context.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : GetContractAmmendmentSummaryReportWithBusinessArea", accountID, LogPriority.Medium.ToString(), ModuleType.Reports.ToString(), LogType.Application.ToString(), new string[] { businessAreaPath, filterBy });
            }
            // Returns the joined amendments, or the initial empty list when the cache is empty or
            // an exception was logged.
            return lstContractAmendments;
        }
        #endregion
    }
}
