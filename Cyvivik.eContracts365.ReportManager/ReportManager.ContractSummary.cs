/*
 * Builds a report list of one account's contracts from the contract cache, keeping the cache's own
 * entity objects in the result. It narrows them in stages: by pipeline stage, then business area,
 * then each column filter parsed from filterBy. Next it copies the survivors into typed
 * ContractsEntity objects so that draft, recycle-bin, duration, label and permission checks can
 * use typed properties. The typed list is joined back to the cache entities by RowKey. Any
 * exception is logged and yields an empty list instead of propagating.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Globalization;

namespace Cyvivik.eContracts365.ReportManager
{
    public partial class ReportManager
    {

        #region  Get All Contrats Stage Wise



        /// <summary>
        /// Returns the account's cached contracts narrowed by stage, business area, the filterBy
        /// string and the user's permissions; on any exception the error is logged and an empty
        /// list is returned.
        /// </summary>
        public IEnumerable<IContractsEntity> GetContractSummary(string accountID, string businessAreaPath, string userID, string filterBy, string stage)
        {
            // Holds the typed copies; after the join it decides which cache entities survive.
            List<ContractsEntity> lmContractcustom = new List<ContractsEntity>();
            List<IContractsEntity> lmContract = new List<IContractsEntity>();
            try
            {
                string[] valueArr;
                ContractCache objContractCache = new ContractCache();
                // Every later step narrows this one account-wide set; nothing is added back.
                var lstContracts = objContractCache.GetIContractCache(accountID);
                // Statuses that count as a running contract for the "Contracts" stage. valueArr is
                // reused later for filter values, so each lambda that reads it is materialized
                // with ToList before the next reassignment.
                valueArr = new[] { "New", "Drafting", "Awaiting Review", "Reviewed", "Awaiting Approval", "Approved", "In Negotiation", "Negotiation Complete", "Cancelled" };
                if (stage == "Contracts")
                {
                    lstContracts = lstContracts.Where(x => valueArr.Contains(x["Status"].StringValue));
                    lmContract = lstContracts.ToList();
                }
                else if (stage == "Pipelines")
                {
                    // Pipelines are prospective deals: status Potential or Potential Renewal, and
                    // not yet finalized, meaning FinalizedBy is absent or empty.
                    lstContracts = lstContracts.Where(x => x["Status"].StringValue == "Potential" || x["Status"].StringValue == "Potential Renewal");
                    lstContracts = lstContracts.Where(x => !x.ContainsKey("FinalizedBy") || string.IsNullOrEmpty(x["FinalizedBy"].StringValue));
                    lmContract = lstContracts.ToList();
                }
                else
                {
                    // Any other stage value, including null, applies no status restriction.
                    lmContract = lstContracts.ToList();
                }


                // Exact, case-sensitive match on the path; contracts with no BusinessAreaPath are
                // dropped. An empty value or "All" skips the check.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                        lmContract = lmContract.Where(x => x.ContainsKey("BusinessAreaPath") &&x["BusinessAreaPath"].StringValue == businessAreaPath).ToList();


                    
                // Duration code taken from the filter and applied only after conversion, because
                // it needs the typed StartDate and EndDate.
                string dt = string.Empty;
                bool isLabel = false;
                #region Filters
                
                var LabelsLt = new List<string>();
                if (!string.IsNullOrEmpty(filterBy))
                {
 
                    // filterBy has the form "Column:value1~value2;Column2:value". For example,
                    // "Status:Approved~Reviewed;Labels:urgent" filters status to either value and
                    // sets a label filter.
                    string[] ColumnNameArr = filterBy.Split(';');
                    foreach (var filter in ColumnNameArr)
                    {

                        var columnName = filter.Split(':').First();

                        // Labels are only collected here, trimmed and lowercased. They are matched
                        // later against the typed Labels property.
                        if (columnName == "Labels")
                        {
                            isLabel = true;
                            LabelsLt.AddRange(filter.Split(':').Last().Split('~').Where(x=>!string.IsNullOrEmpty(x)).Select(x=>x.Trim().ToLower()).ToList());
                        }
                        else
                        {
                        

                        // Most branches below filter with the whole value list and then break, so
                        // they act on the first non-empty value only. The date-range and
                        // ContractValue branches have no break, so they run once per value.
                        foreach (string filterValue in filter.Split(':').Last().Split('~'))
                        {
                            if (!string.IsNullOrEmpty(filterValue))
                            {
                                DateTime dtToDate = new DateTime();
                                DateTime dtFromDate = new DateTime();
                                // A value written as "MM/dd/yyyy to MM/dd/yyyy" on any column
                                // except Status is a date range. Several ranges in one filter are
                                // applied one after another, so only contracts inside all of them
                                // remain.
                                if (columnName != "Status" && filterValue.Contains(" to "))
                                {
                                    
                                    var dates = filterValue.Split(new string[] { " to " }, StringSplitOptions.RemoveEmptyEntries);
                                    DateTime.TryParseExact(dates[0], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dtFromDate);
                                    DateTime.TryParseExact(dates[1], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dtToDate);
                                    DateTime dateval;

                                    dateval = DateTime.Now;

                                    // Both bounds are inclusive and compare the UTC date part, so
                                    // the time of day is ignored. Contracts without the column are
                                    // removed.
                                    lmContract = lmContract.Where(x => x.ContainsKey(columnName) && (Convert.ToDateTime(x[columnName].DateTime).ToUniversalTime().Date >= dtFromDate) && (Convert.ToDateTime(x[columnName].DateTime).ToUniversalTime().Date <= dtToDate)).ToList();
                                }
                                else if (columnName == "ContractValue")
                                {
                                    var value = filter.Split(':').Last().Split('~');
                                    // A value range needs exactly two numbers. "1000~5000" keeps
                                    // values greater than 1000 and up to and including 5000. The
                                    // branch runs for each value, but repeating the same filter
                                    // leaves the list unchanged.
                                    if (value.Length == 2)
                                    {
                                        var fromVal = Convert.ToDouble(value[0]);
                                        var toVal = Convert.ToDouble(value[1]);
                                        double doubleVal = 0;
                                        lmContract = lmContract.Where(x => x.ContainsKey(columnName) && x[columnName].DoubleValue > fromVal && x[columnName].DoubleValue <= toVal).ToList();
                                    }
                                }

                                else if (columnName == "Duration")
                                {
                                    valueArr = filter.Split(':').Last().Split('~');
                                    // Only the first code is kept; the switch below interprets it.
                                    dt = valueArr[0];
                                    break;
                                }
                                else if (columnName == "Status" && filterValue != "All" && filterValue != "0")
                                {
                                    valueArr = filter.Split(':').Last().Split('~');
                                    // Status values are compared untrimmed against the whole list
                                    // from this filter.
                                    lmContract = lmContract.Where(x => valueArr.Contains(x["Status"].StringValue)).ToList();
                                    break;
                                }
                                else if (columnName == "CompanyProfile" && filterValue != "All"&& filterValue != "0")
                                {
                                    valueArr = filter.Split(':').Last().Split('~');
                                    // Empty entries are removed and the rest trimmed before an
                                    // exact match on the stored string.
                                    valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray();
                                    lmContract = lmContract.Where(x => valueArr.Contains(x["CompanyProfile"].StringValue)).ToList();
                                    break;
                                }
                                else if (columnName == "Approvers" && filterValue != "All" && filterValue != "0")
                                {
                                    valueArr = filter.Split(':').Last().Split('~');
                                    valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray(); 
                                    lmContract = lmContract.Where(x =>  valueArr.Contains(x["Approvers"].StringValue)).ToList();
                                    break;
                                }
                                else if (columnName == "Reviewers" && filterValue != "All" && filterValue != "0")
                                {
                                    valueArr = filter.Split(':').Last().Split('~');
                                    valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray(); 
                                    lmContract = lmContract.Where(x =>   valueArr.Contains(x["Reviewers"].StringValue)).ToList();
                                    break;
                                }
                                else if (columnName == "Signees" && filterValue != "All" && filterValue != "0")
                                {
                                    valueArr = filter.Split(':').Last().Split('~');
                                    valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray(); 
                                    lmContract = lmContract.Where(x =>   valueArr.Contains(x["Signees"].StringValue)).ToList();
                                    break;
                                }
                                else if ((columnName == "Status" || columnName == "CompanyProfile" || columnName == "Approvers" || columnName == "Reviewers" || columnName == "Signees") && (filterValue == "All" || filterValue == "0"))
                                {
                                    // "All" or "0" means no restriction for these columns.
                                    break;
                                }
                                else
                                {
                                    valueArr = filter.Split(':').Last().Split('~');
                                    // Any other column is an exact string match against the listed
                                    // values. Contracts lacking the column are dropped.
                                    lmContract = lmContract.Where(x => x.ContainsKey(columnName) && valueArr.Contains(x[columnName].StringValue)).ToList();
                                    break;
                                }

                            }
                        }
                    }

                }

                }
                List<ContractsEntity> lstContractsEntity = new List<ContractsEntity>();
                OperationContext ctx = new OperationContext();

                foreach (var c in lmContract)
                {
                    var contract = new ContractsEntity();
                    // The cache entity's properties are written out and read into a typed
                    // ContractsEntity. Keys and Timestamp are copied separately because they are
                    // not part of the property set.
                    contract.ReadEntity(c.WriteEntity(ctx), ctx);
                    contract.RowKey = c.RowKey;
                    contract.PartitionKey = c.PartitionKey;
                    contract.Timestamp = c.Timestamp;
                    lstContractsEntity.Add(contract);
                }

                lmContractcustom = lstContractsEntity;

                // Drafts and recycled contracts never appear in the summary, whatever the filters.
                lmContractcustom = lmContractcustom.Where(contract => contract.InRecycleBin != "Yes" && contract.IsDraft != "Yes").ToList();

                if (!string.IsNullOrEmpty(dt))
                {

                    // Spans are EndDate minus StartDate in days. For example, code "2" keeps spans
                    // of 365 days or less, and "5" keeps spans over 1825. Codes 1 to 5 drop
                    // contracts missing either date; "6" keeps only contracts with no end date.
                    // Unknown codes leave the list unchanged.
                    switch (dt)
                    {
                        case "1":
                            lmContractcustom = lmContractcustom.Where(contract =>
                            contract.StartDate.HasValue && contract.EndDate.HasValue && (contract.EndDate.Value.Subtract(contract.StartDate.Value).TotalDays <= 180)).ToList();
                            break;
                        case "2":
                            lmContractcustom = lmContractcustom.Where(contract =>
                            contract.StartDate.HasValue && contract.EndDate.HasValue && (contract.EndDate.Value.Subtract(contract.StartDate.Value).TotalDays <= 365)).ToList();
                            break;
                        case "3":
                            lmContractcustom = lmContractcustom.Where(contract =>
                            contract.StartDate.HasValue && contract.EndDate.HasValue && (contract.EndDate.Value.Subtract(contract.StartDate.Value).TotalDays < 1095)).ToList();
                            break;
                        case "4":
                            lmContractcustom = lmContractcustom.Where(contract =>
                           contract.StartDate.HasValue && contract.EndDate.HasValue && (contract.EndDate.Value.Subtract(contract.StartDate.Value).TotalDays < 1825)).ToList();
                            break;
                        case "5":
                            lmContractcustom = lmContractcustom.Where(contract =>
                            contract.StartDate.HasValue && contract.EndDate.HasValue && (contract.EndDate.Value.Subtract(contract.StartDate.Value).TotalDays > 1825)).ToList();
                            break;
                        case "6":
                            lmContractcustom = lmContractcustom.Where(contract => !contract.EndDate.HasValue).ToList();
                            break;
                    }
                }
                if (isLabel)
                {
                    // Stored labels are semicolon-separated and compared lowercased. One matching
                    // label is enough to keep the contract, and contracts with no labels are
                    // dropped.
                    lmContractcustom = lmContractcustom.Where(x => (!string.IsNullOrEmpty(x.Labels) && x.Labels.Split(';').Select(a => a.Trim().ToLower()).Any(y=> LabelsLt.Contains(y))) ).ToList();
                }

                #endregion
                #region Permission-Filter
                if (!string.IsNullOrEmpty(userID))
                {
                    // Permission filtering runs only for a given user; with no userID every
                    // remaining contract is kept.
                    lmContractcustom = GetContractsByPermission(accountID, userID, lmContractcustom);
                }

                
                #endregion

                // Maps the typed survivors back to the original cache entities by RowKey, keeping
                // the earlier order. A RowKey appearing twice in the typed list would yield the
                // entity twice.
                lmContract = lmContract.Join(lmContractcustom, m => m.RowKey, c => c.RowKey, (m, c) => m).ToList();


            }
            catch (Exception ex)
            {
                // The error logger is created on first use and then reused.
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "ReportManager : GetContractSummary", accountID, LogPriority.FatalCode.ToString(), ModuleType.ReportManagerCode.ToString(),
                  LogType.DatabaseCode.ToString(), new[] { businessAreaPath, userID, filterBy, stage });
                // Callers get an empty list rather than a partly filtered one.
                lmContract = new List<IContractsEntity>();
            }
            return lmContract;
        }

        #endregion
    }
}
