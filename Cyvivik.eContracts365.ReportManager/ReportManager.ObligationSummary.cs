/*
 * Builds the obligation summary report for one account by combining Azure Table queries with
 * in-memory filtering. Contracts from the contract cache are narrowed to live, non-draft ones in
 * the requested business area, and the filterBy string is parsed into a table-storage filter over
 * the Obligations partition for the account. Matching obligations are kept only when their
 * ContractID matches one of those contracts, and then, when requested, narrowed by whether their
 * text has financial or product entries in the ObligationCatalog table. The result is deduplicated
 * by RowKey, and any exception is logged rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.CacheManager;

using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Office2010.Excel;
using DocumentFormat.OpenXml.Spreadsheet;
using pt = DocumentFormat.OpenXml.Presentation;
using a = DocumentFormat.OpenXml.Drawing;
using C = DocumentFormat.OpenXml.Drawing.Charts;
using cs = DocumentFormat.OpenXml.Drawing.ChartDrawing;


using DocumentFormat.OpenXml.Vml.Presentation;
using Microsoft.WindowsAzure.Storage.Blob;

using S = iTextSharp.text;
using iTextSharp.text;
using iTextSharp.text.pdf;
namespace Cyvivik.eContracts365.ReportManager
{
    public partial class ReportManager
    {

        /// <summary>
        /// Returns obligations for accountID whose contracts pass the area and filter rules.
        /// filterBy has the form "Column:v1~v2;Column2:v3". Values of one column are ORed and
        /// different columns are ANDed, so "ObligationType:A~B;Status:Open" gives (ObligationType
        /// eq A or ObligationType eq B) and Status eq Open, all scoped to PartitionKey eq
        /// accountID. Some columns are applied in memory instead of in the table query.
        /// </summary>
        public IEnumerable<ObligationsEntity> GetObligationSummaryReportWithBusinessArea(string accountID, string businessAreaPath, string filterBy)
        {
            // Working results for each stage. oblAccountResultBA starts as an empty list, so the
            // method never returns null, even when it fails early.
            IEnumerable<ObligationsEntity> oblResultBA = null;
            List<ContractsEntity> contractResultBA = new List<ContractsEntity>();
            List<ObligationsEntity> oblAccountResultBA = new List<ObligationsEntity>();
            // One catalog entry per distinct ObligationText, used by the product and financial
            // stages.
            IEnumerable<ObligationCatalogEntity> EntityWithProducts = null;
            IEnumerable<ObligationCatalogEntity> EntityWithFinancials = null;
            try
            {
                // The shared table handler is created lazily and reused across calls on this
                // instance.
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                CloudTable table = tbl.GetTableReference("Obligations");
                // Creating the table when it is missing lets the query below return no rows
                // instead of failing on an absent table.
                table.CreateIfNotExists();
                // Every obligation and catalog query is scoped to the account's partition. This
                // condition is ANDed onto the parsed filters or used alone when there are none.
                string qryAccountOnly = TableQuery.GenerateFilterCondition(
                                                    "PartitionKey",
                                                    QueryComparisons.Equal,
                                                    accountID);

                // Contracts for the account come from the cache, not from table storage, and are
                // joined to obligations later by ContractID.
                ContractCache objContractCache = new ContractCache();

                #region businessAreaPath AND global Filter
                // Retrieve the BA Results First
                contractResultBA = objContractCache.GetContractCache(accountID).ToList();
                // Contracts in the recycle bin or still in draft are dropped, so their obligations
                // never reach the report.
                contractResultBA = contractResultBA.Where(contract => contract.InRecycleBin != "Yes" && contract.IsDraft != "Yes").ToList();

                // An empty path or "All" means no business-area restriction from the parameter. A
                // BusinessAreaPath entry in filterBy is applied separately later, so both can
                // narrow the contracts.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                {
                    contractResultBA = contractResultBA.Where(contract => contract.BusinessAreaPath == businessAreaPath).ToList();
                }
                #endregion
                #region Get data from catalog


                #region Filter By


                // When set, an in-memory owner check runs after the table query, because it uses
                // substring matching and not equality.
                bool OnwerCheck = false;

                string OwnerValue = "";


                // qryCombinedResult holds the OR of values for the column being parsed, and
                // qryCombinedResultGlobal holds the AND across columns. qryCombinedResultFinancial
                // collects TransactionType values for the catalog query.
                string qryCombinedResult = string.Empty;
                string qryCombinedResultFinancial = string.Empty;
                // The flags turn on the catalog stages. A value of 1 keeps obligations that have
                // catalog entries of that kind, and 0 keeps those without them.
                bool flagFinancialIsActive = false;
                bool flagproductIsActive = false;
                int valueFilterFinancial = 1;
                int valueFilterProduct = 1;
                string qryCombinedResultGlobal = string.Empty;

                // A BusinessAreaPath value from filterBy is kept here and applied to the contract
                // list rather than to the obligation query.
                string BAPath = "";
                if (!string.IsNullOrEmpty(filterBy))
                {
                    // Each ';'-separated entry is one column. The column name is the text before
                    // the first ':' and its values are the text after the last ':', split on '~'.
                    foreach (String filter in filterBy.Split(';'))
                    {
                        string columnName = filter.Split(':').First();
                        // Entries whose column is not accepted by IsTablePropertyName are skipped
                        // whole, so they add no condition.
                        if (!IsTablePropertyName(columnName))
                        {
                            continue;
                        }
                        foreach (String filterValue in filter.Split(':').Last().Split('~'))
                        {
                            // Empty values and "All" add no condition, so "Status:All" leaves that
                            // column unfiltered.
                            if (!string.IsNullOrEmpty(filterValue) && filterValue != "All")
                            {
                                #region Temp check for date
                                DateTime startdate = new DateTime();
                                DateTime enddate = new DateTime();
                                bool isDateRange = false;

                                // For any column outside this list, a value containing " to " is
                                // read as a date range in MM/dd/yyyy form. Parse results are not
                                // checked, so unparsed parts stay at DateTime's default value.
                                if (columnName != "Status" && columnName != "BusinessAreaPath" && columnName != "ObligationType" && columnName != "ObligationOwner" && columnName != "ObligationStatus" && columnName != "FinancialAvailable" && columnName != "TransactionType" && columnName != "ProductAvailable" && filterValue.Contains(" to "))
                                {
                                    string[] delimiters = new string[] { " to " };
                                    string[] daterange = filterValue.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
                                    DateTime.TryParseExact(daterange[0], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out startdate);
                                    DateTime.TryParseExact(daterange[1], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out enddate);

                                    isDateRange = true;

                                }

                                #endregion
                                // The first usable value of a column starts qryCombinedResult.
                                // Later values of the same column take the branch that ORs onto
                                // it.
                                if (string.IsNullOrEmpty(qryCombinedResult))
                                {
                                    if (isDateRange)
                                    {
                                        // The upper bound is the day after the end date with
                                        // LessThan, so the whole end day is included. A range
                                        // ending on day D covers up to, but not including,
                                        // midnight starting D+1.
                                        qryCombinedResult = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate(columnName, QueryComparisons.GreaterThanOrEqual, startdate),
                                                                                                TableOperators.And, TableQuery.GenerateFilterConditionForDate(columnName, QueryComparisons.LessThan, enddate.AddDays(1)));
                                    }
                                    else if (columnName == "ContractValue")
                                    {
                                        // ContractValue reads its bounds from the whole value list
                                        // and not from the current value. "ContractValue:100~500"
                                        // gives ContractValue >= 100 and <= 500, and any other
                                        // count of values adds no condition.
                                        string[] rangeval = filter.Split(':').Last().Split('~');
                                        if (rangeval.Length == 2)
                                        {
                                            qryCombinedResult = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDouble(columnName, QueryComparisons.GreaterThanOrEqual, Convert.ToDouble(rangeval[0])),
                                                                                                    TableOperators.And, TableQuery.GenerateFilterConditionForDouble(columnName, QueryComparisons.LessThanOrEqual, Convert.ToDouble(rangeval[1])));
                                        }
                                    }
                                    else if (columnName == "Status")
                                    {
                                        // A non-empty Status value other than "All" or "0"
                                        // becomes an equality filter.
                                        if (filterValue != "All" && filterValue != "0")
                                        {
                                            qryCombinedResult = TableQuery.GenerateFilterCondition(columnName, QueryComparisons.Equal,
                                                                                                filterValue);
                                        }
                                    }
                                    else if (columnName == "Delayed")
                                    {
                                        // "Yes" matches obligations marked Delayed, or past due
                                        // while not Complete or Cancelled. DueDate is compared
                                        // with the server's local DateTime.Now.
                                        if (filterValue == "Yes")
                                        {
                                            string qryDelayed = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate("DueDate", QueryComparisons.LessThan, DateTime.Now), TableOperators.And, TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("ObligationStatus", QueryComparisons.NotEqual, "Complete"), TableOperators.And, TableQuery.GenerateFilterCondition("ObligationStatus", QueryComparisons.NotEqual, "Cancelled")));
                                            qryCombinedResult = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("ObligationStatus", QueryComparisons.Equal, "Delayed"), TableOperators.Or, qryDelayed);
                                        }
                                        else if (filterValue != "All" && filterValue != "0")
                                        {
                                            // Any other value selects obligations not yet due, or
                                            // already Complete.
                                            qryCombinedResult = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate("DueDate", QueryComparisons.GreaterThanOrEqual, DateTime.Now), TableOperators.Or, TableQuery.GenerateFilterCondition("ObligationStatus", QueryComparisons.Equal, "Complete"));
                                        }
                                    }
                                    else if (columnName == "FinancialAvailable")
                                    {
                                        // FinancialAvailable adds nothing to the obligation query.
                                        // It only turns on the catalog stage, and any value other
                                        // than "All", "0" or "Yes" switches it to exclusion, so
                                        // "No" sets the mode to 0.
                                        flagFinancialIsActive = true;
                                        if (!((filterValue == "All") || (filterValue == "0")) && (filterValue != "Yes"))
                                        {
                                            valueFilterFinancial = 0;
                                        }
                                    }
                                    else if (columnName == "TransactionType")
                                    {
                                        // TransactionType values filter the ObligationCatalog
                                        // query on ObligationTransactionType, not the Obligations
                                        // query, and they also turn on the financial stage.
                                        flagFinancialIsActive = true;
                                        if (qryCombinedResultFinancial == string.Empty)
                                        {
                                            // The first TransactionType value starts the catalog
                                            // filter. Later ones are ORed onto it, so
                                            // "TransactionType:Buy~Sell" matches either.
                                            qryCombinedResultFinancial = TableQuery.GenerateFilterCondition("ObligationTransactionType", QueryComparisons.Equal,
                                                                                                filterValue);
                                        }
                                        else
                                        {
                                            qryCombinedResultFinancial = TableQuery.CombineFilters(qryCombinedResultFinancial, TableOperators.Or,
                                                TableQuery.GenerateFilterCondition("ObligationTransactionType", QueryComparisons.Equal,
                                                                                                filterValue));
                                        }


                                    }
                                    else if (columnName == "ProductAvailable")
                                    {
                                        // ProductAvailable mirrors FinancialAvailable but drives
                                        // the product stage, which checks ObligationQuantity in
                                        // the catalog.
                                        flagproductIsActive = true;
                                        if (!((filterValue == "All") || (filterValue == "0")) && (filterValue != "Yes"))
                                        {
                                            valueFilterProduct = 0;
                                        }
                                    }
                                    else if (columnName == "Status")
                                    {
                                        if (filterValue != "All" || filterValue != "0")
                                        {
                                            qryCombinedResult = TableQuery.GenerateFilterCondition(columnName, QueryComparisons.Equal,
                                                                                                filterValue);
                                        }
                                    }
                                    else if (columnName == "ObligationOwner")
                                    {
                                        // Only the last owner value seen is kept, and it is
                                        // matched by substring after the query.
                                        OnwerCheck = true;
                                        OwnerValue = filterValue;
                                    }
                                    else if (columnName == "BusinessAreaPath")
                                    {
                                        // Only the last BusinessAreaPath value seen is kept.
                                        BAPath = filterValue;
                                    }
                                    else
                                    {
                                        // Any other column becomes an equality test on the value
                                        // as given.
                                        qryCombinedResult = TableQuery.GenerateFilterCondition(columnName, QueryComparisons.Equal,
                                                                                           filterValue);
                                    }

                                }
                                else
                                {
                                    // A later date-range value replaces the column's condition
                                    // with its own range instead of ORing it with earlier values.
                                    if (isDateRange)
                                    {
                                        qryCombinedResult = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate(columnName, QueryComparisons.GreaterThanOrEqual, startdate),
                                                                                                TableOperators.And, TableQuery.GenerateFilterConditionForDate(columnName, QueryComparisons.LessThan, enddate.AddDays(1)));
                                    }
                                    else if (columnName == "ContractValue")
                                    {
                                        // As for the first value, the range comes from the whole
                                        // value list, so the second value of "100~500" rebuilds
                                        // the same range condition.
                                        string[] rangeval = filter.Split(':').Last().Split('~');
                                        if (rangeval.Length == 2)
                                        {
                                            qryCombinedResult = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDouble(columnName, QueryComparisons.GreaterThanOrEqual, Convert.ToDouble(rangeval[0])),
                                                                                                    TableOperators.And, TableQuery.GenerateFilterConditionForDouble(columnName, QueryComparisons.LessThanOrEqual, Convert.ToDouble(rangeval[1])));
                                        }
                                    }
                                    else if (columnName == "Delayed")
                                    {
                                        if (filterValue == "Yes")
                                        {
                                            string qryDelayed = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate("DueDate", QueryComparisons.LessThan, DateTime.Now), TableOperators.And, TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("ObligationStatus", QueryComparisons.NotEqual, "Complete"), TableOperators.And, TableQuery.GenerateFilterCondition("ObligationStatus", QueryComparisons.NotEqual, "Cancelled")));
                                            qryDelayed = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("ObligationStatus", QueryComparisons.Equal, "Delayed"), TableOperators.Or, qryDelayed);
                                            // The Delayed clause is ORed onto the conditions
                                            // already built for this column.
                                            qryCombinedResult = TableQuery.CombineFilters(qryCombinedResult, TableOperators.Or, qryDelayed);
                                        }
                                        else if (filterValue != "All" && filterValue != "0")
                                        {
                                            // The not-delayed clause is ORed onto the column's
                                            // existing conditions, the same way the "Yes" clause
                                            // is.
                                            qryCombinedResult = TableQuery.CombineFilters(qryCombinedResult, TableOperators.Or, TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate("DueDate", QueryComparisons.GreaterThanOrEqual, DateTime.Now), TableOperators.Or, TableQuery.GenerateFilterCondition("ObligationStatus", QueryComparisons.Equal, "Complete")));
                                        }
                                    }
                                    else if (columnName == "FinancialAvailable")
                                    {
                                        // Same handling as for a column's first value. These flags
                                        // do not depend on value order.
                                        flagFinancialIsActive = true;
                                        if (!((filterValue == "All") || (filterValue == "0")) && (filterValue != "Yes"))
                                        {
                                            valueFilterFinancial = 0;
                                        }
                                    }
                                    else if (columnName == "TransactionType")
                                    {
                                        flagFinancialIsActive = true;
                                        if (qryCombinedResultFinancial == string.Empty)
                                        {
                                            qryCombinedResultFinancial = TableQuery.GenerateFilterCondition("ObligationTransactionType", QueryComparisons.Equal,
                                                                                                filterValue);
                                        }
                                        else
                                        {
                                            qryCombinedResultFinancial = TableQuery.CombineFilters(qryCombinedResultFinancial, TableOperators.Or,
                                                TableQuery.GenerateFilterCondition("ObligationTransactionType", QueryComparisons.Equal,
                                                                                                filterValue));
                                        }


                                    }
                                    else if (columnName == "ProductAvailable")
                                    {
                                        flagproductIsActive = true;
                                        if (!((filterValue == "All") || (filterValue == "0")) && (filterValue != "Yes"))
                                        {
                                            valueFilterProduct = 0;
                                        }
                                    }
                                    else if (columnName == "ObligationOwner")
                                    {
                                        OnwerCheck = true;
                                        OwnerValue = filterValue;
                                    }
                                    else if (columnName == "BusinessAreaPath")
                                    {
                                        BAPath = filterValue;
                                    }
                                    else
                                    {
                                        // Further values of a plain column are ORed, so
                                        // "ObligationType:A~B" gives ObligationType eq A or
                                        // ObligationType eq B. A second Status value also lands
                                        // here, since this branch has no separate Status case.
                                        qryCombinedResult = TableQuery.CombineFilters(qryCombinedResult, TableOperators.Or, TableQuery.GenerateFilterCondition(columnName, QueryComparisons.Equal,
                                                                                           filterValue));
                                    }


                                }
                            }


                        }

                        //Now combine all the filters
                        if (string.IsNullOrEmpty(qryCombinedResultGlobal))
                        {
                            // The first column with a condition starts the global filter.
                            if (!string.IsNullOrEmpty(qryCombinedResult)) qryCombinedResultGlobal = qryCombinedResult;
                        }
                        else
                        {
                            // Each later column is ANDed, so every filtered column must match.
                            if (!string.IsNullOrEmpty(qryCombinedResult)) qryCombinedResultGlobal = TableQuery.CombineFilters(qryCombinedResultGlobal, TableOperators.And, qryCombinedResult);
                        }
                        // The per-column condition is cleared so the next column starts a fresh OR
                        // group.
                        qryCombinedResult = string.Empty;

                    }

                    // The account partition condition is always ANDed in. If no column produced a
                    // condition, the partition condition alone is used.
                    if (!string.IsNullOrEmpty(qryCombinedResultGlobal)) qryCombinedResultGlobal = TableQuery.CombineFilters(qryAccountOnly, TableOperators.And, qryCombinedResultGlobal); else qryCombinedResultGlobal = qryAccountOnly;
                }
                else
                {
                    // Without filterBy, every obligation in the account's partition is queried.
                    qryCombinedResultGlobal = qryAccountOnly;
                }

                // The combined filter string becomes the query's server-side filter over the
                // Obligations table.
                TableQuery<ObligationsEntity> tableQuery = new TableQuery<ObligationsEntity>().Where(qryCombinedResultGlobal);
                oblResultBA = table.ExecuteQuery(tableQuery);

                // The owner filter is deferred LINQ over the query result and runs when the join
                // below enumerates it. It is a case-sensitive substring test.
                if (OnwerCheck)
                    oblResultBA = oblResultBA.Where(u => u.ObligationOwner.Contains(OwnerValue));
                #endregion



                // An empty contract list yields an empty report without touching the obligation
                // rows.
                if (contractResultBA != null && contractResultBA.Count() > 0)
                {

                    // The filterBy business area narrows contracts further, on top of any
                    // businessAreaPath parameter filter applied earlier.
                    if (BAPath != "")
                    {
                        contractResultBA = contractResultBA.Where(u => u.BusinessAreaPath == BAPath).ToList();
                    }
                    // An inner join on obligation ContractID and contract RowKey keeps only
                    // obligations of the remaining contracts. Each matching pair yields one row,
                    // so any repeats are removed by the RowKey grouping at the end.
                    oblAccountResultBA = oblResultBA.Join(contractResultBA,
                                    m => m.ContractID,
                                    c => c.RowKey,
                                    (m, c) => m).ToList();


                }
                else
                {
                    // With no cached contracts left after filtering, no obligation belongs to a
                    // live contract in the chosen area, so the report is empty.
                    oblAccountResultBA = new List<ObligationsEntity>();
                }


                // This is the same list instance as oblAccountResultBA, not a copy. The catalog
                // stages read from it and assign new lists to oblAccountResultBA.
                List<ObligationsEntity> obligationsResult = oblAccountResultBA;


                // With no obligations left, both catalog stages are skipped and no catalog rows
                // are fetched.
                if (obligationsResult.Count > 0)
                {



                    if (flagFinancialIsActive)
                    {

                        CloudTable tableObliigationCat = tbl.GetTableReference("ObligationCatalog");
                        tableObliigationCat.CreateIfNotExists();

                        // In mode 1, only obligations whose ObligationText matches a catalog entry
                        // with a non-zero ObligationAmount are kept, optionally restricted to the
                        // requested transaction types.
                        if (valueFilterFinancial == 1)
                        {
                            List<ObligationsEntity> listObligationCatUsedFinancial = new List<ObligationsEntity>();
                            if (qryCombinedResultFinancial != string.Empty)
                            {
                                // The collected TransactionType conditions are ANDed with the
                                // account partition, so they act as an OR group within the
                                // account.
                                qryCombinedResultFinancial = TableQuery.CombineFilters(qryCombinedResultFinancial, TableOperators.And, TableQuery.GenerateFilterCondition("PartitionKey",
                                                                                QueryComparisons.Equal,
                                                                                accountID));

                                TableQuery<ObligationCatalogEntity> tableQueryView = new TableQuery<ObligationCatalogEntity>().Where(qryCombinedResultFinancial);
                                EntityWithFinancials = tableObliigationCat.ExecuteQuery(tableQueryView);
                                // Entries with zero amount are dropped, and grouping by
                                // ObligationText keeps one entry per text, so the join below
                                // cannot repeat an obligation.
                                EntityWithFinancials = EntityWithFinancials.Where(u => u.ObligationAmount != 0).GroupBy(x => x.ObligationText).Select(y => y.First()).AsEnumerable();
                            }
                            else
                            {
                                TableQuery<ObligationCatalogEntity> tableQueryView = new TableQuery<ObligationCatalogEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey",
                                                                               QueryComparisons.Equal,
                                                                               accountID));
                                EntityWithFinancials = tableObliigationCat.ExecuteQuery(tableQueryView);
                                EntityWithFinancials = EntityWithFinancials.Where(u => u.ObligationAmount != 0).GroupBy(x => x.ObligationText).Select(y => y.First()).AsEnumerable();
                            }

                            if (EntityWithFinancials != null)
                            {
                                if (EntityWithFinancials.Count() > 0)
                                {
                                    // Obligations are joined to the catalog on ObligationText. An
                                    // obligation whose text has no non-zero-amount entry is
                                    // dropped.
                                    listObligationCatUsedFinancial = obligationsResult.Join(EntityWithFinancials,
                                                                                                m => m.ObligationText,
                                                                                                c => c.ObligationText,
                                                                                                (m, c) => m).ToList();
                                    oblAccountResultBA = listObligationCatUsedFinancial;
                                }
                                else
                                {
                                    // No qualifying catalog entry means no obligation passes, so
                                    // the result becomes empty.
                                    oblAccountResultBA = listObligationCatUsedFinancial;
                                }
                            }

                        }
                        else
                        {
                            // In mode 0, TransactionType conditions are not used. All of the
                            // account's catalog entries with a non-zero amount define which texts
                            // to exclude.
                            TableQuery<ObligationCatalogEntity> tableQueryView = new TableQuery<ObligationCatalogEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey",
                                                                                QueryComparisons.Equal,
                                                                                accountID));
                            EntityWithFinancials = tableObliigationCat.ExecuteQuery(tableQueryView);
                            EntityWithFinancials = EntityWithFinancials.Where(u => u.ObligationAmount != 0).GroupBy(x => x.ObligationText).Select(y => y.First()).AsEnumerable();
                            if (EntityWithFinancials != null)
                            {
                                if (EntityWithFinancials.Count() > 0)
                                {
                                    // Keeps obligations whose text matches none of those entries.
                                    // If the catalog has no such entries, the list stays
                                    // unchanged.
                                    oblAccountResultBA = obligationsResult.AsEnumerable().Where(a => !(EntityWithFinancials.Select(b => b.ObligationText).Contains(a.ObligationText))).ToList();
                                }
                            }
                        }
                    }

                }
                // The product stage works on the output of the financial stage, so both conditions
                // apply when both are given.
                var oblResultAddTemp = oblAccountResultBA;
                // An empty list after the financial stage skips the product lookup.
                if (oblResultAddTemp.Count() > 0)
                {



                    if (flagproductIsActive)
                    {

                        CloudTable tableObliigationCat = tbl.GetTableReference("ObligationCatalog");
                        tableObliigationCat.CreateIfNotExists();

                        // Mode 1 keeps obligations whose ObligationText has a catalog entry with a
                        // non-null, non-empty ObligationQuantity.
                        if (valueFilterProduct == 1)
                        {
                            List<ObligationsEntity> listObligationCatUsedProduct = new List<ObligationsEntity>();
                            TableQuery<ObligationCatalogEntity> tableQueryView = new TableQuery<ObligationCatalogEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey",
                                                                                QueryComparisons.Equal,
                                                                                accountID));
                            EntityWithProducts = tableObliigationCat.ExecuteQuery(tableQueryView);
                            // Grouping by ObligationText leaves one entry per text, so the join
                            // below keeps each obligation at most once.
                            EntityWithProducts = EntityWithProducts.Where(u => u.ObligationQuantity != null && u.ObligationQuantity != "").GroupBy(x => x.ObligationText).Select(y => y.First()).AsEnumerable();
                            if (EntityWithProducts != null)
                            {
                                if (EntityWithProducts.Count() > 0)
                                {
                                    // The inner join on ObligationText drops obligations without a
                                    // product entry.
                                    listObligationCatUsedProduct = oblResultAddTemp.Join(EntityWithProducts,
                                                                                                m => m.ObligationText,
                                                                                                c => c.ObligationText,
                                                                                                (m, c) => m).ToList();
                                    oblAccountResultBA = listObligationCatUsedProduct;
                                }
                                else
                                {
                                    // With no product entries in the catalog, no obligation
                                    // qualifies and the result is empty.
                                    oblAccountResultBA = listObligationCatUsedProduct;
                                }
                            }

                        }
                        else
                        {
                            // Mode 0 loads all of the account's catalog entries and excludes
                            // obligations whose text has a non-empty quantity.
                            TableQuery<ObligationCatalogEntity> tableQueryView = new TableQuery<ObligationCatalogEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey",
                                                                                QueryComparisons.Equal,
                                                                                accountID));
                            EntityWithProducts = tableObliigationCat.ExecuteQuery(tableQueryView);
                            EntityWithProducts = EntityWithProducts.Where(u => u.ObligationQuantity != null && u.ObligationQuantity != "").GroupBy(x => x.ObligationText).Select(y => y.First()).AsEnumerable();
                            if (EntityWithProducts != null)
                            {
                                if (EntityWithProducts.Count() > 0)
                                {
                                    // Obligations are kept when their text matches no product
                                    // entry. An empty product set leaves the list unchanged.
                                    oblAccountResultBA = oblResultAddTemp.AsEnumerable().Where(a => !(EntityWithProducts.Select(b => b.ObligationText)).Contains(a.ObligationText)).ToList();
                                }


                            }
                        }
                    }


                }




                #endregion


                // Duplicates by RowKey are removed, keeping the first occurrence, so each
                // obligation appears once in the report.
                oblAccountResultBA = oblAccountResultBA.GroupBy(x => x.RowKey).Select(y => y.First()).ToList();

            }
            catch (Exception ex)
            {
                // The error logger is created on first use and shared on this instance.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The exception is logged with the area and filter arguments as context and not
                // rethrown.
                objErrorLog.LogError(ex, "ReportManager : GetObligationSummaryReportWithBusinessArea", accountID, LogPriority.Medium.ToString(), ModuleType.ReportManager.ToString(), LogType.Logic.ToString(), new String[] { businessAreaPath, filterBy });
            }
            // After a failure this holds whatever the last completed stage produced, which is the
            // initial empty list if the error came before the contract join.
            return oblAccountResultBA;
        }
    }
}
