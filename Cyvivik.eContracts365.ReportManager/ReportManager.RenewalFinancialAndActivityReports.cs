using System;
using System.Collections.Generic;
using System.Linq;

using System.Data;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.CacheManager;

namespace Cyvivik.eContracts365.ReportManager
{
    public partial class ReportManager
    {
        /// <summary>
        /// Returns the account's contracts that pass every supplied filter; a null or empty string
        /// or a null date skips that filter. filterBy takes entries of the form "Column:v1~v2"
        /// separated by ';', and an entry with an empty value part is ignored.
        /// </summary>
        public IEnumerable<IContractsEntity> GetContractUpcomingRenewalReports(string accountID, string isRenewed, DateTime? renewedOnFrom, DateTime? renewedOnTo, DateTime? renewalFrom, DateTime? renewalTo, string filterBy)
        {
            IEnumerable<IContractsEntity> contractList = null;
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                ContractCache objCacheManager = new ContractCache();
                contractList = objCacheManager.GetIContractCache(accountID).ToList();
                string[] valueArr = { "" };
                string valueStr;
                DateTime DateVal = DateTime.Now;
                if (!string.IsNullOrEmpty(filterBy))
                {
                    // Example trace: "Status:Active~Draft;Type:Sales" keeps contracts whose Status
                    // is Active or Draft and whose Type is Sales. Matching is exact on the
                    // property's string value, and a contract lacking the column is dropped.
                    foreach (string val in filterBy.Split(';'))
                    {
                        var column = val.Split(':').First();
                        valueStr = val.Split(':').Last();
                        if (!string.IsNullOrEmpty(valueStr))
                        {
                            valueArr = valueStr.Split('~');
                            // The ToList here matters because valueArr is declared outside the
                            // loop and reassigned for the next entry, so a deferred Where would
                            // read the last entry's values instead of its own.
                            contractList = contractList.Where(x => x.ContainsKey(column) && valueArr.Contains(x[column].StringValue)).ToList();
                        }
                    }
                }
                if (!string.IsNullOrEmpty(isRenewed))
                {
                    // IsRenewed is compared as text, so isRenewed must match the stored string
                    // form exactly.
                    contractList = contractList.Where(x => x.ContainsKey("IsRenewed") && x["IsRenewed"].StringValue == isRenewed).ToList();
                }
                if (renewedOnFrom.HasValue)
                {
                    // Both LastRenewedDate bounds are inclusive. When either bound is given, a
                    // contract whose value is missing or does not parse as a date is excluded.
                    // DateVal is shared by every lambda, which works only because ToList evaluates
                    // each filter at once.
                    contractList = contractList.Where(x => x.ContainsKey("LastRenewedDate") && (DateTime.TryParse(x["LastRenewedDate"].PropertyAsObject.ToString(), out DateVal) ? DateVal >= renewedOnFrom.Value : false)).ToList();
                }
                if (renewedOnTo.HasValue)
                {
                    contractList = contractList.Where(x => x.ContainsKey("LastRenewedDate") && (DateTime.TryParse(x["LastRenewedDate"].PropertyAsObject.ToString(), out DateVal) ? DateVal <= renewedOnTo.Value : false)).ToList();
                }
                //Renewal from and to
                if (renewalFrom.HasValue)
                {
                    // The same inclusive, parse-or-exclude rule applies to RenewalDate, so giving
                    // renewalFrom and renewalTo the same instant keeps only contracts renewing at
                    // exactly that instant.
                    contractList = contractList.Where(x => x.ContainsKey("RenewalDate") && (DateTime.TryParse(x["RenewalDate"].PropertyAsObject.ToString(), out DateVal) ? DateVal >= renewalFrom.Value : false)).ToList();
                }
                if (renewalTo.HasValue)
                {
                    contractList = contractList.Where(x => x.ContainsKey("RenewalDate") && (DateTime.TryParse(x["RenewalDate"].PropertyAsObject.ToString(), out DateVal) ? DateVal <= renewalTo.Value : false)).ToList();
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The parameter array records the failing request; null dates are logged as empty
                // text.
                objErrorLog.LogError(ex, "ReportManager : GetContractUpcomingRenewalReports",
                       accountID,
                       LogPriority.High.ToString(),
                       ModuleType.eContracts365WebApp.ToString(),
                       LogType.ApplicationError.ToString(),
                       new string[] { isRenewed, renewedOnFrom.ToString(), renewedOnTo.ToString(), renewalFrom.ToString(), renewalTo.ToString(), filterBy });
            }
            // After an exception this is null if the cache read failed, or else the list as
            // narrowed by the last filter that completed.
            return contractList;
        }

        /// <summary>
        /// Returns the account's cached contracts filtered by filterBy (the same "Column:v1~v2;..."
        /// format as the renewal report), by a comma-separated transactionType list and by an
        /// inclusive ContractValue range.
        /// </summary>
        public IEnumerable<IContractsEntity> GetContractFinancialReport(string accountID, string transactionType, double contractValueFrom, double contractValueTo, string filterBy)
        {
            IEnumerable<IContractsEntity> contractList = null;
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                ContractCache objCacheManager = new ContractCache();
                // Unlike the renewal report, no ToList is applied here, so when no filter runs the
                // cache's enumerable is returned as it came.
                contractList = objCacheManager.GetIContractCache(accountID);
                string[] valueArr = { "New", "Drafting", "Awaiting Review", "Reviewed", "Awaiting Approval", "Approved","In Negotiation", "Negotiation Complete","Cancelled" };
                List<string> lstValue = new List<string>();
                string valueStr;
                if (!string.IsNullOrEmpty(filterBy))
                {
                    foreach (string val in filterBy.Split(';'))
                    {
                        var column = val.Split(':').First();
                        // The inner loop reapplies the filter once for each non-empty sub-value,
                        // always with the entry's full value set. "Status:A~B" therefore filters
                        // twice with the same result, while "Status:" or "Status:~" adds no
                        // filter.
                        foreach (string strSubval in val.Split(':').Last().Split('~'))
                        {
                            if (!string.IsNullOrEmpty(strSubval))
                            {
                                valueArr = val.Split(':').Last().Split('~');
                                contractList = contractList.Where(x => x.ContainsKey(column) && valueArr.Contains(x[column].StringValue)).ToList();
                            }
                        }
                    }
                }
                valueStr = string.Empty;
                if (!string.IsNullOrEmpty(transactionType))
                {
                    // Example: "Purchase,Sale" keeps contracts whose TransactionType is exactly
                    // Purchase or Sale; a space after the comma would become part of the second
                    // value.
                    valueArr = transactionType.Split(',');
                    contractList = contractList.Where(x => x.ContainsKey("TransactionType") && valueArr.Contains(x["TransactionType"].StringValue)).ToList();
                }

                 // A bound of zero or less means no bound. With contractValueFrom 1000 and
                 // contractValueTo 0, every contract worth at least 1000 is kept, and an upper
                 // bound of zero cannot be expressed.
                 if (contractValueFrom > 0)
                {
                    double DoubleVal = 0;
                    // ContractValue is read through its text form and parsed as a double; whenever
                    // a bound applies, a missing or unparseable value drops the contract.
                    contractList = contractList.Where(x => x.ContainsKey("ContractValue") && (double.TryParse(x["ContractValue"].PropertyAsObject.ToString(), out DoubleVal) ? DoubleVal >= contractValueFrom : false)).ToList();
                }
                if (contractValueTo > 0)
                {
                    double DoubleVal = 0;
                    contractList = contractList.Where(x => x.ContainsKey("ContractValue") && (double.TryParse(x["ContractValue"].PropertyAsObject.ToString(), out DoubleVal) ? DoubleVal <= contractValueTo : false)).ToList();
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : GetContractFinancialReport",
                       accountID,
                       LogPriority.High.ToString(),
                       ModuleType.eContracts365WebApp.ToString(),
                       LogType.ApplicationError.ToString(),
                       new string[] { transactionType, Convert.ToString(contractValueFrom), Convert.ToString(contractValueTo), filterBy });
            }
            return contractList;
        }

        public IEnumerable<TodosEntity> GetContractActivityReport(string accountID, string activityType, string activityStatus)
        {
            IEnumerable<TodosEntity> todoList = null;
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                Microsoft.WindowsAzure.Storage.Table.CloudTable todoTable = tbl.GetTableReference("Todos");
                todoTable.CreateIfNotExists();

                string searchCriteria = string.Empty;
                // Every query is ANDed with PartitionKey equal to accountID, so rows from other
                // partitions are never returned.
                string condition = Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("PartitionKey", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, accountID);
                List<string> valueArr = new List<string>();

                if (!string.IsNullOrEmpty(activityType))
                {
                    foreach (string strSubval in activityType.Split(','))
                    {
                        if (!string.IsNullOrEmpty(strSubval))
                        {
                            if (string.IsNullOrEmpty(searchCriteria))
                            {
                                searchCriteria = Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("TodoType", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, strSubval);
                            }
                            else
                            {
                                searchCriteria = Microsoft.WindowsAzure.Storage.Table.TableQuery.CombineFilters(searchCriteria, Microsoft.WindowsAzure.Storage.Table.TableOperators.Or,
                                    Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("TodoType", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, strSubval));
                            }
                        }
                    }
                    condition = Microsoft.WindowsAzure.Storage.Table.TableQuery.CombineFilters(condition, Microsoft.WindowsAzure.Storage.Table.TableOperators.And, searchCriteria);
                    searchCriteria = string.Empty;
                }
                if (!string.IsNullOrEmpty(activityStatus))
                {
                    foreach (string strSubval in activityStatus.Split(','))
                    {
                        if (!string.IsNullOrEmpty(strSubval))
                        {
                            if (string.IsNullOrEmpty(searchCriteria))
                            {
                                searchCriteria = Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("Status", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, strSubval);
                            }
                            else
                            {
                                searchCriteria = Microsoft.WindowsAzure.Storage.Table.TableQuery.CombineFilters(searchCriteria, Microsoft.WindowsAzure.Storage.Table.TableOperators.Or,
                                    Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("Status", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, strSubval));
                            }
                        }
                    }
                    // The Status group is ANDed in the same way, giving partition and (types) and
                    // (statuses).
                    condition = Microsoft.WindowsAzure.Storage.Table.TableQuery.CombineFilters(condition, Microsoft.WindowsAzure.Storage.Table.TableOperators.And, searchCriteria);
                }
                Microsoft.WindowsAzure.Storage.Table.TableQuery<TodosEntity> query = new Microsoft.WindowsAzure.Storage.Table.TableQuery<TodosEntity>().Where(condition);
                // ExecuteQuery fetches results as the returned sequence is enumerated, so storage
                // errors while paging surface in the caller, outside this method's catch.
                todoList = todoTable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : GetContractActivityReport",
                       accountID,
                       LogPriority.High.ToString(),
                       ModuleType.eContracts365WebApp.ToString(),
                       LogType.ApplicationError.ToString(),
                       new string[] { activityType, activityStatus });
            }
            // Null if building or starting the query threw.
            return todoList;
        }
    }
}
