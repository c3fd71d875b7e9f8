/*
 * Builds the pipeline contract report for one account by narrowing that account's cached contracts
 * through a chain of filters and returning the surviving cache entries. GetPipelineContractSummary
 * first applies the date, status, business-area and semicolon-separated filterBy clauses to the
 * interface entities. It then copies them into concrete ContractsEntity objects, so that it can
 * filter on typed fields such as workflow state, duration and labels, and on the user's
 * permissions. Finally it joins the result back to the original entries. LabelsFilter supplies the
 * label test, and any exception is logged and turns into an empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using System.Globalization;
using Cyvivik.eContracts365.CacheManager;
using Microsoft.WindowsAzure.Storage;
using System.Data.SqlClient;
using Microsoft.WindowsAzure.Storage.Table;
namespace Cyvivik.eContracts365.ReportManager
{
    public partial class ReportManager
    {
        #region Get Pipeline Contract Summary

        /// <summary>
        /// filterBy holds entries separated by ';', each written as "Column:value1~value2".
        /// accountID selects the cache and the pending-activity records, and a non-empty userID
        /// adds a permission filter.
        /// </summary>
        public IEnumerable<IContractsEntity> GetPipelineContractSummary(string accountID, string businessAreaPath, string userID, string filterBy)
        {
            string pendingActivity = string.Empty;
            string durationFilter = string.Empty;
            // Labels, PendingActivity and Duration are only recorded while filterBy is parsed.
            // These variables carry them to the typed filters applied after the copy into
            // ContractsEntity.
            bool isLaheledMatch = false;
            List<string> LabelsLt = new List<string>();
            IEnumerable<ContractsEntity> table = null;
            IEnumerable<IContractsEntity> tableEntityCollection = null;
            try
            {
                
                DateTime dateValue = DateTime.Now;
                string[] valueArr = (new string[] { "New", "Drafting", "Awaiting Review", "Reviewed", "Awaiting Approval", "Approved", "In Negotiation", "Negotiation Complete", "Cancelled" });
                ContractCache cacheObj = new ContractCache();
                tableEntityCollection = cacheObj.GetIContractCache(accountID);
                // Keeps entries whose Timestamp date is on or before today's local date and whose
                // Status is not "Deleted". The ToList fixes this set before the optional filters.
                tableEntityCollection = tableEntityCollection.Where(m => m.Timestamp.Date <= dateValue.Date && m.Status != "Deleted").ToList();

                #region Base Where clause

                // An empty or "All" business area means no filter, otherwise the match is exact.
                // Entries without a BusinessAreaPath key are dropped.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                    tableEntityCollection = tableEntityCollection.Where(x => x.ContainsKey("BusinessAreaPath") && x["BusinessAreaPath"].StringValue == businessAreaPath);

                #endregion
                #region Filter Clause

                if (!string.IsNullOrEmpty(filterBy))
                {
                    foreach (string paramstr in filterBy.Split(';'))
                    {
                        // First and Last of the ':' split are used, so an entry with no ':' gives
                        // the same text as both column and value.
                        string columnName = paramstr.Split(':').First();
                        foreach (string value in paramstr.Split(':').Last().Split('~'))
                        {
                            DateTime dtFromDate = new DateTime();
                            DateTime dtToDate = new DateTime();
                            if (!string.IsNullOrEmpty(value))
                            {
                                // A value containing " to " on any column other than these four is
                                // read as a date range. Each such value adds its own range
                                // condition, because this branch does not break out of the value
                                // loop.
                                if (columnName != "Status" && columnName != "BusinessAreaPath" && columnName != "ContractType" && columnName != "ContractTermType" && value.Contains(" to "))
                                {
                                    var dates = value.Split(new string[] { " to " }, StringSplitOptions.RemoveEmptyEntries);
                                    // The bounds must be in MM/dd/yyyy form. A bound that fails
                                    // TryParseExact is left at DateTime.MinValue. Entity values
                                    // are read with DateTime.Parse, so a missing or unparseable
                                    // value throws and ends in the catch with an empty result.
                                    DateTime.TryParseExact(dates[0], "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out dtFromDate);
                                    DateTime.TryParseExact(dates[1], "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out dtToDate);
                                    tableEntityCollection = tableEntityCollection.Where(m => DateTime.Parse(m[columnName].StringValue) >= dtFromDate && DateTime.Parse(m[columnName].StringValue) <= dtToDate).ToList();
                              }
                                else if (columnName == "Labels")
                                {
                                    isLaheledMatch = true;
                                    // Takes every value of the entry at once and then breaks, so
                                    // later values are not revisited. Repeated Labels entries keep
                                    // adding to the same list.
                                    LabelsLt.AddRange(paramstr.Split(':').Last().Split('~').Where(x => !string.IsNullOrEmpty(x)).Select(x => x.Trim().ToLower()).ToList());
                                    break;
                                }
                                else if(columnName == "PendingActivity")
                                {
                                    // Only the first value counts. The value loop keeps running
                                    // but assigns the same text again.
                                    pendingActivity = paramstr.Split(':').Last().Split('~')[0];
                                }
                                else if (columnName == "Duration")
                                {
                                    durationFilter = paramstr.Split(':').Last().Split('~')[0];
                                }
                                else
                                {

                                    // The first non-empty value decides the case.
                                    // "Status:All~Approved" hits "All" first and skips the filter,
                                    // while "Status:Approved~All" filters on both values and keeps
                                    // only "Approved" contracts.
                                    if (columnName == "Status" && value != "All" && value != "0")
                                    {
                                        valueArr = paramstr.Split(':').Last().Split('~');
                                        // Each list filter is materialised at once because
                                        // valueArr is one variable captured by every lambda. A
                                        // deferred query would see whatever a later entry assigns
                                        // to it.
                                        tableEntityCollection = tableEntityCollection.Where(m => valueArr.Contains(m[columnName].StringValue)).ToList();
                                        break;
                                    }
                                    else if (columnName == "CompanyProfile" && value != "All" && value != "0")
                                    {
                                        valueArr = paramstr.Split(':').Last().Split('~');
                                        // Unlike Status and the fallback branch, these columns
                                        // drop empty values and trim the rest before the exact
                                        // match.
                                        valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray();
                                        tableEntityCollection = tableEntityCollection.Where(m => valueArr.Contains(m[columnName].StringValue)).ToList();
                                        break;
                                    }
                                    else if (columnName == "Approvers" && value != "All" && value != "0")
                                    {
                                        valueArr = paramstr.Split(':').Last().Split('~');
                                        valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray();
                                        tableEntityCollection = tableEntityCollection.Where(m => valueArr.Contains(m[columnName].StringValue)).ToList();
                                        break;
                                    }
                                    else if (columnName == "Reviewers" && value != "All" && value != "0")
                                    {
                                        valueArr = paramstr.Split(':').Last().Split('~');
                                        valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray();
                                        tableEntityCollection = tableEntityCollection.Where(m => valueArr.Contains(m[columnName].StringValue)).ToList();
                                        break;
                                    }
                                    else if (columnName == "Signees" && value != "All" && value != "0")
                                    {
                                        valueArr = paramstr.Split(':').Last().Split('~');
                                        valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray();
                                        tableEntityCollection = tableEntityCollection.Where(m => valueArr.Contains(m[columnName].StringValue)).ToList();
                                        break;
                                    }
                                    else if ((columnName == "Status" || columnName == "CompanyProfile" || columnName == "Approvers" || columnName == "Reviewers" || columnName == "Signees") && (value == "All" || value == "0"))
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        // Any other column is matched exactly against all of its
                                        // values, untrimmed.
                                        valueArr = paramstr.Split(':').Last().Split('~');
                                        tableEntityCollection = tableEntityCollection.Where(m => valueArr.Contains(m[columnName].StringValue)).ToList();
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                #endregion

                // The round trip through WriteEntity and ReadEntity fills the typed properties
                // that the later filters read. PartitionKey, RowKey and Timestamp are set by hand
                // because the property dictionary from WriteEntity carries only the ordinary
                // properties.
                List<ContractsEntity> contractEntity = new List<ContractsEntity>();
                OperationContext ctx = new OperationContext();
                foreach (IContractsEntity item in tableEntityCollection)
                {
                    ContractsEntity newItem = new ContractsEntity();
                    newItem.ReadEntity(item.WriteEntity(ctx), ctx);
                    newItem.RowKey = item.RowKey;
                    newItem.PartitionKey = item.PartitionKey;
                    newItem.Timestamp = item.Timestamp;
                    contractEntity.Add(newItem);
                }

                #region Extend clause

                table = contractEntity.AsEnumerable();
                // Contracts in the recycle bin and drafts never appear in the report.
                table = table.Where(contract => contract.InRecycleBin != "Yes" && contract.IsDraft != "Yes");

                // "0" or an empty value means no pending-activity filter, and an unrecognised
                // value leaves the table unchanged.
                if (pendingActivity != "0" && pendingActivity != "")
                {
                    // A pending-activity record belongs to a contract when either its ParentObjID
                    // or its ObjectID equals the contract's RowKey.
                    List<ContractPendingActivity> PendAct = ContractPendingActivity(accountID);
                    
                    if (pendingActivity == "Any")
                    {
                        var contractsApp = table.Where(contract => contract.ApprovalWorkflow == "In Progress" || contract.ApprovalWorkflow == "Stopped");
                        // Contracts already picked for an in-progress or stopped approval workflow
                        // are excluded here. Concat therefore yields each contract once, which
                        // keeps the RowKey join from duplicating entries.
                        var contractsSign = table.Where(x => PendAct.Where(y => y.ParentObjID == x.RowKey || y.ObjectID == x.RowKey).Count() > 0 && !contractsApp.Select(z => z.RowKey).ToList().Contains(x.RowKey));
                        table = contractsApp.Concat(contractsSign);
                    }
                    else if (pendingActivity == "ApprovalWorkflow")
                    {
                        table = table.Where(contract => contract.ApprovalWorkflow == "In Progress" || contract.ApprovalWorkflow == "Stopped");
                    }
                    else if (pendingActivity == "ReviewWorkflow")
                    {
                        table = table.Where(x => PendAct.Where(y => (y.ParentObjID == x.RowKey || y.ObjectID == x.RowKey) && y.WorkflowTitle == "Review").Count() > 0);
                    }
                    else if (pendingActivity == "SignatureWorkflow")
                    {
                        table = table.Where(x => PendAct.Where(y => (y.ParentObjID == x.RowKey || y.ObjectID == x.RowKey) && y.WorkflowTitle == "Sign").Count() > 0);
                    }
                }

                if (!string.IsNullOrEmpty(durationFilter))
                {
                    // Duration is EndDate minus StartDate in days. A span of 400 days passes codes
                    // "3" and "4" but not "1", "2" or "5", and exactly 1825 days passes none of
                    // "1" to "5". Codes "1" to "5" drop contracts missing either date, "6" keeps
                    // only open-ended contracts, and other codes change nothing.
                    switch (durationFilter)
                    {
                        case "1":
                            table = table.Where(contract => contract.StartDate.HasValue && contract.EndDate.HasValue);
                            table = table.Where(contract => (contract.EndDate.Value.Subtract(contract.StartDate.Value)).TotalDays <= 180);
                            break;

                        case "2":
                            table = table.Where(contract => contract.StartDate.HasValue && contract.EndDate.HasValue);
                            table = table.Where(contract => (contract.EndDate.Value.Subtract(contract.StartDate.Value)).TotalDays <= 365);
                            break;
                        case "3":
                            table = table.Where(contract => contract.StartDate.HasValue && contract.EndDate.HasValue);
                            table = table.Where(contract => (contract.EndDate.Value.Subtract(contract.StartDate.Value)).TotalDays < 1095);
                            break;
                        case "4":
                            table = table.Where(contract => contract.StartDate.HasValue && contract.EndDate.HasValue);
                            table = table.Where(contract => (contract.EndDate.Value.Subtract(contract.StartDate.Value)).TotalDays < 1825);
                            break;
                        case "5":
                            table = table.Where(contract => contract.StartDate.HasValue && contract.EndDate.HasValue);
                            table = table.Where(contract => (contract.EndDate.Value.Subtract(contract.StartDate.Value)).TotalDays > 1825);
                            break;
                        case "6":
                            table = table.Where(contract => !contract.EndDate.HasValue);
                            break;
                    }
                }

                if (isLaheledMatch)
                {
                    // Keeps a contract when any of its labels equals any requested label, using
                    // the list collected while parsing.
                    table = table.Where(contract => LabelsFilter(contract, LabelsLt));
                }
                #endregion

                //filter on permissions
                if (!string.IsNullOrEmpty(userID))
                {
                    // Permission filtering runs last, on the already narrowed set.
                    table = GetContractsByPermission(accountID, userID, table);
                }

                // The join returns the original cached interface entries, in their current order,
                // for the ContractsEntity rows that survived. The deferred typed filters only run
                // at this point, so their exceptions also reach the catch.
                tableEntityCollection = tableEntityCollection.Join(table, m => m.RowKey, c => c.RowKey, (m, c) => m).ToList();
            }
            catch (Exception ex)
            {
                // The logger field is created on first use and then reused by later calls on the
                // same instance.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : GetPipelineContractSummary", accountID, LogPriority.High.ToString(), ModuleType.Report.ToString(), LogType.Backend.ToString(), businessAreaPath, userID, filterBy);
                // On failure the caller gets an empty list, so this method never returns null.
                tableEntityCollection = new List<IContractsEntity>();
            }
            return tableEntityCollection;
        }
        #endregion

        /// <summary>
        /// True when one of the contract's ';'-separated Labels, trimmed and lower-cased, is in
        /// labels (which the caller has trimmed and lower-cased).
        /// </summary>
        private static bool LabelsFilter(ContractsEntity contract, List<string> labels)
        {
            // A contract with Labels "Legal; HR" matches a requested list containing "hr", since
            // each part is trimmed and lower-cased before the exact comparison.
            return !string.IsNullOrEmpty(contract.Labels) && contract.Labels.Split(';').Select(l => l.Trim().ToLower()).Any(l => labels.Contains(l));
        }
    }
}
