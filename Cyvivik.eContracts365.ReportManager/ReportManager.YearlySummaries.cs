/*
 * Builds yearly summary reports from Azure Table storage. Each report method turns a
 * semicolon-separated filter string into a query on one account's partition of the Obligations
 * table, and adds a current-year DueDate window unless the caller named DueDate. The obligations
 * returned are then kept only if they belong to a cached contract that is neither recycled nor a
 * draft and that matches the business area. Those obligations are matched to catalog entries
 * loaded through GetObligationCatalogs, and the catalog entries are what the reports return. All
 * four methods share the lazily created tbl handler and objErrorLog logger, and they catch and log
 * exceptions instead of throwing them.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;

using Microsoft.WindowsAzure.Storage;                           // Namespace for Storage Client Library
using Microsoft.WindowsAzure.Storage.Auth;                      // Namespace for Auth
using Microsoft.WindowsAzure.Storage.Blob;                      // Namespace for Blob storage types
using Microsoft.WindowsAzure.Storage.Table;                    // Namespace for Table storage types

using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Globalization;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.CacheManager;

namespace Cyvivik.eContracts365.ReportManager
{
    public partial class ReportManager
    {
        /// <summary>
        /// Returns the catalog entries of one account whose obligations pass the filters and belong
        /// to an active contract. filterBy has the form Name:v1~v2;Name2:v3, where the values of
        /// one name are ORed together and different names are ANDed. On any exception the method
        /// logs and returns whatever finalCatalogList holds, which is normally the empty list
        /// created below.
        /// </summary>
        public IEnumerable<ObligationCatalogEntity> GetProductsYearlySummaryReport(string accountID, string businessAreaPath, string filterBy)
        {
            IEnumerable<ObligationCatalogEntity> catalogList = null;
            IEnumerable<ContractsEntity> contracts = null;
            // Starts as an empty list so the method returns an empty sequence rather than null
            // when nothing matches or an exception is caught.
            IEnumerable<ObligationCatalogEntity> finalCatalogList = new List<ObligationCatalogEntity>();
            IEnumerable<ObligationsEntity> obligationList = null;
            IEnumerable<ObligationsEntity> contractsWithObligations = null;
            try
            {
                // The table handler is a shared field, created on first use by whichever method of
                // this class runs first.
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                CloudTable oTable = tbl.GetTableReference("Obligations");
                // Creating the table when it is absent lets the query below run against an
                // existing, possibly empty table.
                oTable.CreateIfNotExists();

                // Every query is scoped to the account's partition. This condition is put in front
                // of the parsed field conditions once parsing ends.
                string obligationFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                ContractCache cache = new ContractCache();
                // A new ContractCache is made on each call, and its contents are copied to a list
                // so the Where clauses below work on a fixed in-memory sequence.
                contracts = (cache.GetContractCache(accountID)).ToList();
                // Drops contracts that are in the recycle bin or still drafts. The test compares
                // with the exact text Yes, so any other value, null included, keeps the contract.
                // Where is deferred and is evaluated later by Count and Join.
                contracts = contracts.ToList().Where(contract => (contract.InRecycleBin != "Yes" && contract.IsDraft != "Yes"));
                // Null, empty or All means every business area. Any other value keeps only
                // contracts whose path matches exactly.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                {
                    contracts = contracts.ToList().Where(contract => contract.BusinessAreaPath == businessAreaPath);
                }
                string filter = string.Empty;
                string finalFilter = string.Empty;
                // Set whenever the caller names DueDate, even when its values are only All or
                // empty. In that case the default year window below is also skipped, so no due
                // date condition is applied at all.
                bool isDueDateFilter = false;
                if (!string.IsNullOrEmpty(filterBy))
                {
                    foreach (string reportFilter in filterBy.Split(';'))
                    {
                        // First gives the field name and Last gives the value list. A part with no
                        // colon is therefore treated as a field whose single value is its own
                        // name.
                        string reportFilterName = reportFilter.Split(':').First();
                        if (reportFilterName == "DueDate")
                        {
                            isDueDateFilter = true;
                        }

                        // ObligationOwner adds no condition to the storage query.
                        if (reportFilterName != "ObligationOwner")
                        {
                            // Each ~ separated value is handled in its own pass. For example,
                            // Status:Open~Closed makes two passes, with Open and then with Closed.
                            foreach (string filterValue in reportFilter.Split(':').Last().Split('~'))
                            {
                                // Empty and All values add nothing, so Status:All leaves the field
                                // unfiltered.
                                if (!string.IsNullOrEmpty(filterValue) && filterValue != "All")
                                {
                                    // new DateTime() is DateTime.MinValue, and TryParseExact also
                                    // sets the out variable to MinValue when the text does not
                                    // parse.
                                    DateTime dateFrom = new DateTime(); DateTime dateTo = new DateTime();
                                    bool dateRange = false;
                                    // Any field other than Status and Counterparty whose value
                                    // holds " to " is read as a MM/dd/yyyy range. Both dates are
                                    // parsed in the invariant culture and treated as UTC.
                                    if (reportFilterName != "Status" && reportFilterName != "Counterparty" && filterValue.Contains(" to "))
                                    {
                                        // A value with text on only one side of " to " leaves a
                                        // single entry, so reading index 1 throws, and the outer
                                        // catch logs the exception.
                                        string[] dateRangeValues = filterValue.Split(new string[] { " to " }, StringSplitOptions.RemoveEmptyEntries);
                                        DateTime.TryParseExact(dateRangeValues[0], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dateFrom);
                                        DateTime.TryParseExact(dateRangeValues[1], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dateTo);
                                        dateRange = true;
                                    }
                                    // The first accepted value of a field starts that field's
                                    // filter. Later values of the same field take the else branch
                                    // and are ORed onto it.
                                    if (string.IsNullOrEmpty(filter))
                                    {
                                        if (dateRange)
                                        {
                                            // The upper bound is the day after dateTo, compared
                                            // with LessThan, so times on the final day of the
                                            // range are included.
                                            filter = TableQuery.CombineFilters(
                                            TableQuery.GenerateFilterConditionForDate(reportFilterName, QueryComparisons.GreaterThanOrEqual, dateFrom),
                                            TableOperators.And, TableQuery.GenerateFilterConditionForDate(reportFilterName, QueryComparisons.LessThan, dateTo.AddDays(1)));
                                        }
                                        else if (reportFilterName == "ContractValue")
                                        {
                                            string[] amtRange = reportFilter.Split(':').Last().Split('~');
                                            if (amtRange.Length == 2)
                                            {
                                                filter = TableQuery.CombineFilters(
                                                TableQuery.GenerateFilterConditionForDouble(reportFilterName, QueryComparisons.GreaterThanOrEqual, Convert.ToDouble(amtRange[0])),
                                                TableOperators.And, TableQuery.GenerateFilterConditionForDouble(reportFilterName, QueryComparisons.LessThanOrEqual, Convert.ToDouble(amtRange[1])));
                                            }
                                        }
                                        else if (reportFilterName == "Status")
                                        {
                                            // A Status of 0 is treated like All and adds no
                                            // condition.
                                            if (filterValue != "All" && filterValue != "0")
                                            {
                                                filter = TableQuery.GenerateFilterCondition(reportFilterName, QueryComparisons.Equal, filterValue);
                                            }
                                        }
                                        else
                                        {
                                            // Any other field, such as Counterparty, is matched by
                                            // exact string equality.
                                            filter = TableQuery.GenerateFilterCondition(reportFilterName, QueryComparisons.Equal, filterValue);
                                        }
                                    }
                                    else
                                    {
                                        if (dateRange)
                                        {
                                            filter = TableQuery.CombineFilters(
                                            TableQuery.GenerateFilterConditionForDate(reportFilterName, QueryComparisons.GreaterThanOrEqual, dateFrom),
                                            TableOperators.And, TableQuery.GenerateFilterConditionForDate(reportFilterName, QueryComparisons.LessThan, dateTo.AddDays(1)));
                                        }
                                        else if (reportFilterName == "ContractValue")
                                        {
                                            // Recomputes the same two bounds from the whole list,
                                            // so the ContractValue filter ends up as it was after
                                            // the first value.
                                            string[] amtRange = reportFilter.Split(':').Last().Split('~');
                                            if (amtRange.Length == 2)
                                            {
                                                filter = TableQuery.CombineFilters(
                                                TableQuery.GenerateFilterConditionForDouble(reportFilterName, QueryComparisons.GreaterThanOrEqual, Convert.ToDouble(amtRange[0])),
                                                TableOperators.And, TableQuery.GenerateFilterConditionForDouble(reportFilterName, QueryComparisons.LessThanOrEqual, Convert.ToDouble(amtRange[1])));
                                            }
                                        }
                                        else if (reportFilterName == "Status")
                                        {
                                            if (filterValue != "All" || filterValue != "0")
                                            {
                                                filter = TableQuery.CombineFilters(filter, TableOperators.Or,
                                                    TableQuery.GenerateFilterCondition(reportFilterName, QueryComparisons.Equal, filterValue));
                                            }
                                        }
                                        else
                                        {
                                            // For example, Counterparty:A~B becomes (Counterparty
                                            // eq 'A') or (Counterparty eq 'B').
                                            filter = TableQuery.CombineFilters(filter, TableOperators.Or,
                                                TableQuery.GenerateFilterCondition(reportFilterName, QueryComparisons.Equal, filterValue));
                                        }
                                    }
                                }
                            }
                        }

                        // After each field, its OR group is ANDed onto finalFilter. For example,
                        // Status:Open;Counterparty:A gives (Status eq 'Open') and (Counterparty eq
                        // 'A'). A field that added nothing leaves finalFilter unchanged.
                        if (string.IsNullOrEmpty(finalFilter))
                        {
                            if (!string.IsNullOrEmpty(filter)) finalFilter = filter;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(filter)) finalFilter = TableQuery.CombineFilters(finalFilter, TableOperators.And, filter);
                        }

                        // Cleared so the next field starts its own OR group instead of extending
                        // this one.
                        filter = string.Empty;
                    }
                    // The partition condition always comes first. With no usable field conditions,
                    // the query filters by partition only.
                    if (!string.IsNullOrEmpty(finalFilter)) finalFilter = TableQuery.CombineFilters(obligationFilter, TableOperators.And, finalFilter);
                    else finalFilter = obligationFilter;
                }
                else
                {
                    finalFilter = obligationFilter;
                }
                
                // Without a DueDate field, the report covers the current calendar year by the
                // server's local clock, from January 1 to December 31 at midnight.
                if (!isDueDateFilter)
                {
                    int year = DateTime.Now.Year;
                    DateTime dueDateFrom = new DateTime(year, 1, 1);
                    DateTime dueDateTo = new DateTime(year, 12, 31);
                    string dueDateFilter = TableQuery.CombineFilters(
                            TableQuery.GenerateFilterConditionForDate("DueDate", QueryComparisons.GreaterThanOrEqual, dueDateFrom),
                            TableOperators.And, TableQuery.GenerateFilterConditionForDate("DueDate", QueryComparisons.LessThanOrEqual, dueDateTo));
                    finalFilter = TableQuery.CombineFilters(finalFilter, TableOperators.And, dueDateFilter);
                }


                var query = new TableQuery<ObligationsEntity>().Where(finalFilter);
                // The rows returned are the account's obligations that pass every condition. The
                // in-memory joins below narrow them further.
                obligationList = oTable.ExecuteQuery(query);

                if (contracts != null)
                {
                    
                    // When no contract survives the filters, contractsWithObligations stays null,
                    // no catalog is read and the empty list is returned.
                    if (contracts.Count() > 0)
                    {
                        // The inner join pairs an obligation's ContractID with a contract's RowKey
                        // and keeps only the obligation. This drops obligations whose contract was
                        // filtered out or is missing from the cache.
                        contractsWithObligations = obligationList.Join(contracts, m => m.ContractID, c => c.RowKey, (m, c) => m).ToList();
                    }
                }
                else
                {
                    contractsWithObligations = obligationList.ToList();
                }
               
                // The catalog table is read only when at least one obligation survived.
                if (contractsWithObligations != null && contractsWithObligations.Count() > 0)
                {
                    catalogList = GetObligationCatalogs(accountID);
                    // Keeps catalog entries whose ObligationID equals the RowKey of a surviving
                    // obligation, in catalog order. An entry appears once for each matching
                    // obligation. If GetObligationCatalogs returned null after its own logged
                    // failure, Join throws, the catch below logs again and the empty list is
                    // returned.
                    finalCatalogList = catalogList.Join(contractsWithObligations, m => m.ObligationID, c => c.RowKey, (m, c) => m).ToList();
                }

            }
            catch (Exception ex)
            {
                // The logger is a shared field, created when the first error occurs.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logged at critical priority with the raw businessAreaPath and filterBy, and not
                // rethrown, so the caller sees only the list returned below.
                objErrorLog.LogError(ex, "ReportManager : GetProductsYearlySummaryReport", accountID, LogPriority.Critical.ToString(), ModuleType.DALEngine.ToString(),
                    LogType.Async.ToString(), businessAreaPath, filterBy);
            }
            return finalCatalogList;
        }

        /// <summary>
        /// Follows the product report's flow, but ObligationCatalogName values are not sent to
        /// storage. They are set aside and used after loading to keep only catalog entries with
        /// those names. Counterparty goes through the date-range check and exact match like any
        /// other field here.
        /// </summary>
        public IEnumerable<ObligationCatalogEntity> GetCounterpartyYearlySummaryReport(string accountID, string businessAreaPath, string filterBy)
        {
            IEnumerable<ObligationCatalogEntity> catalogList = null;
            IEnumerable<ContractsEntity> contracts = null;
            IEnumerable<ObligationCatalogEntity> finalCatalogList = new List<ObligationCatalogEntity>();
            IEnumerable<ObligationsEntity> obligationList = null;
            IEnumerable<ObligationsEntity> contractsWithObligations = null;
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                CloudTable oTable = tbl.GetTableReference("Obligations");
                oTable.CreateIfNotExists();

                string obligationFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                ContractCache cache = new ContractCache();
                contracts = (cache.GetContractCache(accountID)).ToList();
                contracts = contracts.ToList().Where(contract => (contract.InRecycleBin != "Yes" && contract.IsDraft != "Yes"));
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                {
                    contracts = contracts.ToList().Where(contract => contract.BusinessAreaPath == businessAreaPath);
                }
                string filter = string.Empty;
                string finalFilter = string.Empty;
                bool isDueDateFilter = false;
                // Stays null unless an ObligationCatalogName field has at least one value that is
                // neither empty nor All. Null means no name filter on the catalog.
                string[] obligationCatalogNames = null;
                if (!string.IsNullOrEmpty(filterBy))
                {
                    foreach (string reportFilter in filterBy.Split(';'))
                    {
                        string reportFilterName = reportFilter.Split(':').First();
                        if (reportFilterName == "DueDate")
                        {
                            isDueDateFilter = true;
                        }

                        if (reportFilterName != "ObligationOwner")
                        {
                            foreach (string filterValue in reportFilter.Split(':').Last().Split('~'))
                            {
                                if (!string.IsNullOrEmpty(filterValue) && filterValue != "All")
                                {
                                    DateTime dateFrom = new DateTime(); DateTime dateTo = new DateTime();
                                    bool dateRange = false;
                                    // Status and ObligationCatalogName are kept out of date
                                    // parsing in this report.
                                    if (reportFilterName != "Status" && reportFilterName != "ObligationCatalogName" && filterValue.Contains(" to "))
                                    {
                                        string[] dateRangeValues = filterValue.Split(new string[] { " to " }, StringSplitOptions.RemoveEmptyEntries);
                                        DateTime.TryParseExact(dateRangeValues[0], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dateFrom);
                                        DateTime.TryParseExact(dateRangeValues[1], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dateTo);
                                        dateRange = true;
                                    }
                                    if (string.IsNullOrEmpty(filter))
                                    {
                                        if (dateRange)
                                        {
                                            filter = TableQuery.CombineFilters(
                                            TableQuery.GenerateFilterConditionForDate(reportFilterName, QueryComparisons.GreaterThanOrEqual, dateFrom),
                                            TableOperators.And, TableQuery.GenerateFilterConditionForDate(reportFilterName, QueryComparisons.LessThan, dateTo.AddDays(1)));
                                        }
                                        else if (reportFilterName == "Status")
                                        {
                                            if (filterValue != "All" && filterValue != "0")
                                            {
                                                filter = TableQuery.GenerateFilterCondition(reportFilterName, QueryComparisons.Equal, filterValue);
                                            }
                                        }
                                        else if (reportFilterName == "ObligationCatalogName")
                                        {
                                            // The names are taken from the whole value list,
                                            // including any empty or All parts. No table condition
                                            // is built, so filter stays empty and this field adds
                                            // nothing to finalFilter.
                                            obligationCatalogNames = reportFilter.Split(':').Last().Split('~');
                                        }
                                        else
                                        {
                                            filter = TableQuery.GenerateFilterCondition(reportFilterName, QueryComparisons.Equal, filterValue);
                                        }
                                    }
                                    else
                                    {
                                        if (dateRange)
                                        {
                                            filter = TableQuery.CombineFilters(
                                            TableQuery.GenerateFilterConditionForDate(reportFilterName, QueryComparisons.GreaterThanOrEqual, dateFrom),
                                            TableOperators.And, TableQuery.GenerateFilterConditionForDate(reportFilterName, QueryComparisons.LessThan, dateTo.AddDays(1)));
                                        }
                                        else if (reportFilterName == "Status")
                                        {
                                            // Values that reach this branch have already passed
                                            // the empty and All check at the top of the loop.
                                            if (filterValue != "All" || filterValue != "0")
                                            {
                                                filter = TableQuery.CombineFilters(filter, TableOperators.Or,
                                                    TableQuery.GenerateFilterCondition(reportFilterName, QueryComparisons.Equal, filterValue));
                                            }
                                        }
                                        else if (reportFilterName == "ObligationCatalogName")
                                        {
                                            // Rebuilds the same name list from the full value
                                            // list, so later values of this field do not change
                                            // it.
                                            obligationCatalogNames = reportFilter.Split(':').Last().Split('~');
                                        }
                                        else
                                        {
                                            filter = TableQuery.CombineFilters(filter, TableOperators.Or,
                                                TableQuery.GenerateFilterCondition(reportFilterName, QueryComparisons.Equal, filterValue));
                                        }
                                    }
                                }
                            }
                        }

                        if (string.IsNullOrEmpty(finalFilter))
                        {
                            if (!string.IsNullOrEmpty(filter)) finalFilter = filter;
                        }
                        else
                        {
                            // Fields that produced no condition, such as ObligationCatalogName or
                            // ObligationOwner, leave finalFilter as it was.
                            if (!string.IsNullOrEmpty(filter)) finalFilter = TableQuery.CombineFilters(finalFilter, TableOperators.And, filter);
                        }

                        filter = string.Empty;
                    }
                    if (!string.IsNullOrEmpty(finalFilter)) finalFilter = TableQuery.CombineFilters(obligationFilter, TableOperators.And, finalFilter);
                    else finalFilter = obligationFilter;
                }
                else
                {
                    finalFilter = obligationFilter;
                }
               
                // The same default window as the product report: the local current year, used only
                // when DueDate was not named.
                if (!isDueDateFilter)
                {
                    int year = DateTime.Now.Year;
                    DateTime dueDateFrom = new DateTime(year, 1, 1);
                    DateTime dueDateTo = new DateTime(year, 12, 31);
                    string dueDateFilter = TableQuery.CombineFilters(
                            TableQuery.GenerateFilterConditionForDate("DueDate", QueryComparisons.GreaterThanOrEqual, dueDateFrom),
                            TableOperators.And, TableQuery.GenerateFilterConditionForDate("DueDate", QueryComparisons.LessThanOrEqual, dueDateTo));
                    finalFilter = TableQuery.CombineFilters(finalFilter, TableOperators.And, dueDateFilter);
                }

                var query = new TableQuery<ObligationsEntity>().Where(finalFilter);
                // The query yields the account's obligations that pass the storage-side
                // conditions. The catalog name filter is applied later, in memory.
                obligationList = oTable.ExecuteQuery(query);

                // When no active contract is left, the join keeps no obligations, so nothing is
                // reported, as in the product report.
                if (contracts != null)
                {
                    contractsWithObligations = obligationList.Join(contracts, m => m.ContractID, c => c.RowKey, (m, c) => m).ToList();
                }
                else
                {
                    contractsWithObligations = obligationList.ToList();
                }

                // contracts comes from ToList and Where, neither of which returns null, so
                // contractsWithObligations is assigned before this check.
                if (contractsWithObligations.Count() > 0)
                {
                    catalogList = GetObligationCatalogs(accountID);
                    // Names are matched exactly and case-sensitively against the array. For
                    // example, ObligationCatalogName:Audit~Renewal keeps only catalog entries
                    // named Audit or Renewal.
                    if (obligationCatalogNames != null && obligationCatalogNames.Count() > 0)
                    {
                        catalogList = catalogList.ToList().Where(p => obligationCatalogNames.Contains(p.ObligationCatalogName));
                    }                    
                    // The join is the same as in the product report, but it runs over the
                    // name-filtered catalog, so obligations whose catalog entry was filtered out
                    // contribute nothing.
                    finalCatalogList = catalogList.Join(contractsWithObligations, m => m.ObligationID, c => c.RowKey, (m, c) => m).ToList();
                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logged under this report's own name so its failures can be told apart from those
                // of the product report.
                objErrorLog.LogError(ex, "ReportManager : GetCounterpartyYearlySummaryReport", accountID, LogPriority.Critical.ToString(), ModuleType.DALEngine.ToString(),
                    LogType.Async.ToString(), businessAreaPath, filterBy);
            }           
            return finalCatalogList;
        }

        /// <summary>
        /// Reads every catalog entry in the tenant's partition of the ObligationCatalog table. Both
        /// report methods call it with their accountID. It returns null when the read fails, after
        /// logging the exception.
        /// </summary>
        public IEnumerable<ObligationCatalogEntity> GetObligationCatalogs(string tenantID)
        {
            IEnumerable<ObligationCatalogEntity> catalogList = null;
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                CloudTable oTable = tbl.GetTableReference("ObligationCatalog");
                // Ensures the table exists, so a tenant with no catalog gets an empty sequence
                // rather than a failed query.
                oTable.CreateIfNotExists();

                // Filters on partition key only. The tenant ID is the same value the reports use
                // to scope the Obligations table.
                var query = new TableQuery<ObligationCatalogEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID));
                catalogList = oTable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                // Creates the shared logger if no earlier failure has done so.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : GetObligationCatalogs", tenantID, LogPriority.Critical.ToString(), ModuleType.DALEngine.ToString(),
                    LogType.Async.ToString());
            }
            return catalogList;

        }

        /// <summary>
        /// Reads every row in the tenant's partition of the ObligationFinancials table, using the
        /// same pattern as GetObligationCatalogs. It returns null when the read fails, after
        /// logging the exception.
        /// </summary>
        public IEnumerable<ObligationFinancialsEntity> GetObligationFinancials(string tenantID)
        {
            IEnumerable<ObligationFinancialsEntity> financialsList = null;
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                CloudTable oTable = tbl.GetTableReference("ObligationFinancials");
                oTable.CreateIfNotExists();

                // Filters on partition key only, so every financials row of the tenant is returned
                // without further conditions.
                var query = new TableQuery<ObligationFinancialsEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID));
                financialsList = oTable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logged at critical priority under this method's name. The null result is
                // returned to the caller instead of an exception.
                objErrorLog.LogError(ex, "ReportManager : GetObligationFinancials", tenantID, LogPriority.Critical.ToString(), ModuleType.DALEngine.ToString(),
                    LogType.Async.ToString());
            }
            return financialsList;

        }
    }
}
