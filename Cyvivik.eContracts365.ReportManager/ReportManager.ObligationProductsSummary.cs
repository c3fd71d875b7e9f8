/*
 * Builds the obligation products summary report for one account. It queries the account's
 * obligation catalog in table storage with conditions parsed from a filter string, and keeps
 * entries tied to active, non-draft contracts from the contract cache, optionally within one
 * business area. It then keeps only entries whose obligation text matches a non-deleted row in the
 * Obligations table. Owner and performer filters narrow that obligations set, and amount and
 * quantity flags narrow the final list, which is deduplicated by RowKey. The storage handler and
 * error logger are instance fields created on first use, and an exception is logged rather than
 * thrown.
 */
using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Cyvivik.eContracts365.ReportManager
{
    public partial class ReportManager
    {
        /// <summary>
        /// filterBy is a ';'-separated list of name:value segments whose values are '~'-separated.
        /// Within a segment the values are OR-ed, and each segment is AND-ed onto the account's
        /// partition key. For example "Status:Open~Closed" yields PartitionKey eq account and
        /// (Status eq Open or Status eq Closed). A segment with any other name becomes an equality
        /// test on the column of that name.
        /// </summary>
        public IEnumerable<ObligationCatalogEntity> GetObligationProductsSummaryReportWithBusinessArea(string accountID, string businessAreaPath, string filterBy)
        {
            IEnumerable<ObligationCatalogEntity> ResultObligationResult = null;
            IEnumerable<ContractsEntity> Contract;
            List<ObligationCatalogEntity> Result = new List<ObligationCatalogEntity>();
            List<ObligationCatalogEntity> ResultObligationResponse = new List<ObligationCatalogEntity>();
            IEnumerable<ObligationsEntity> ResultFinal = null;
            IEnumerable<ObligationsEntity> ResultFinalObligation = null;
            try
            {
                // The handler is kept on the instance and reused by later calls once created.
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }

                //Step ..1 Fetch Enterprise Obligations and filter with dashboard parameter

                CloudTable table = tbl.GetTableReference("ObligationCatalog");
                // Creating the table if it is missing lets a new account query an empty catalog
                // instead of hitting a missing table.
                table.CreateIfNotExists();

                // Both the catalog query and the Obligations query start from this condition, so
                // neither reads rows of another account.
                string PartitionKeyCondition = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                //Enterprice Obligation filter
                ContractCache objCC = new ContractCache();

                //Get Contract cache data from Contract Cache Memory
                Contract = objCC.GetContractCache(accountID).ToList();
                // Only the literal "Yes" marks a contract as deleted or draft; any other value,
                // null included, counts as active.
                Contract = Contract.ToList().Where(contract => contract.InRecycleBin != "Yes" && contract.IsDraft != "Yes");
                string[] strFilter = new string[] { "" };
                // An empty path or "All" keeps contracts of every business area.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                {
                    Contract = Contract.ToList().Where(contract => contract.BusinessAreaPath == businessAreaPath);
                }

                // Seeded with the partition key; the PerformedBy values, OR-ed together, are
                // AND-ed onto the account, so the Obligations query never spans other accounts.
                string ObligationOwnerCond = PartitionKeyCondition;
                // Collects the PerformedBy values; they narrow the Obligations query, not the
                // catalog query.
                string PerformedByCond = string.Empty;

                // Set by an ObligationOwner or PerformedBy segment; it selects the owner branch of
                // step 3.
                bool blnIsOwner = false;
                string TransactionCondition = string.Empty;
                bool blnIsFinancial = false;
                bool blnIsProduct = false;

                string strFinancial = string.Empty;
                // 1 keeps catalog entries with a non-zero amount, 0 keeps those with a zero
                // amount; intIsProduct works the same way for quantity.
                int intIsFinancial = 1;
                int intIsProduct = 1;
                string FinalFilterCondition = string.Empty;



                // Accumulates the catalog query: the partition key AND-ed with one condition per
                // segment.
                string FilterFinalCondition = PartitionKeyCondition;

                List<string> pramcondition = new List<string>();

                if (!string.IsNullOrEmpty(filterBy))
                {


                    foreach (var item in filterBy.Split(';'))
                    {
                        // An item without ':' yields the whole item as both name and value.
                        var pramname = item.Split(':').First();

                        if (pramname == "ObligationOwner")
                        {
                            blnIsOwner = true;
                            // Owner names are not turned into a table condition; they are matched
                            // in memory against the obligations in step 3.
                            strFinancial = item.Split(':').Last();
                        }
                        else
                        {
                            var pramvalue = item.Split(':').Last();

                            foreach (var filterValue in pramvalue.Split('~'))
                            {
                                // Empty values and "All" add no condition, so "Status:All" leaves
                                // status unfiltered.
                                if (!string.IsNullOrEmpty(filterValue) && filterValue != "All")
                                {


                                    DateTime DateParseFrom = new DateTime();
                                    DateTime DateParseTo = new DateTime();
                                    bool dateRange = false;

                                    // Any field not in this list whose value contains " to " is
                                    // read as a date range in MM/dd/yyyy form.
                                    if (pramname != "Status" && pramname != "ObligationCatalogName" && pramname != "ObligationOwner" && pramname != "FinancialAvailable" && pramname != "ProductAvailable" && filterValue.Contains(" to "))
                                    {
                                        string[] Strsepdate = new string[] { " to " };
                                        string[] DateFilter = filterValue.Split(Strsepdate, StringSplitOptions.RemoveEmptyEntries);

                                        DateTime.TryParseExact(DateFilter[0], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateParseFrom);
                                        DateTime.TryParseExact(DateFilter[1], "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateParseTo);
                                        dateRange = true;

                                    }
                                    if (dateRange)
                                    {
                                        // The upper bound is the day after the To date with
                                        // LessThan, so rows at any time on the To day are
                                        // included. The range replaces, rather than ORs with, the
                                        // segment's earlier condition.
                                        FinalFilterCondition = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate(pramname, QueryComparisons.GreaterThanOrEqual, DateParseFrom), TableOperators.And,
                                                TableQuery.GenerateFilterConditionForDate(pramname, QueryComparisons.LessThan, DateParseTo.AddDays(1)));
                                    }
                                    else if (pramname == "ContractValue")
                                    {
                                        // The whole segment value is split here rather than the
                                        // current value, so "ContractValue:100~500" gives >= 100
                                        // and <= 500. Each pass of the value loop rebuilds the
                                        // same condition.
                                        string[] ContractFilter2 = item.Split(':').Last().Split('~');
                                        if (ContractFilter2.Length == 2)
                                        {
                                            FinalFilterCondition = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDouble(pramname, QueryComparisons.GreaterThanOrEqual, Convert.ToDouble(ContractFilter2[0])), TableOperators.And,
                                                TableQuery.GenerateFilterConditionForDouble(pramname, QueryComparisons.LessThanOrEqual, Convert.ToDouble(ContractFilter2[1])));
                                        }
                                    }
                                    else if (pramname == "Status")
                                    {
                                        // A status of "0" adds no condition.
                                        if (filterValue != "0")
                                        {
                                            if (string.IsNullOrEmpty(FinalFilterCondition)) FinalFilterCondition = TableQuery.GenerateFilterCondition(pramname, QueryComparisons.Equal, filterValue);
                                            else FinalFilterCondition = TableQuery.CombineFilters(FinalFilterCondition, TableOperators.Or, TableQuery.GenerateFilterCondition(pramname, QueryComparisons.Equal, filterValue));
                                        }
                                    }
                                    else if (pramname == "PerformedBy")
                                    {
                                        // Setting the owner flag sends step 3 down the owner
                                        // branch even when no ObligationOwner segment is given.
                                        blnIsOwner = true;
                                        if (string.IsNullOrEmpty(PerformedByCond)) PerformedByCond = TableQuery.GenerateFilterCondition("PerformedBy", QueryComparisons.Equal, filterValue);
                                        else PerformedByCond = TableQuery.CombineFilters(PerformedByCond, TableOperators.Or, TableQuery.GenerateFilterCondition("PerformedBy", QueryComparisons.Equal, filterValue));
                                    }
                                    else if (pramname == "FinancialAvailable")
                                    {
                                        // "FinancialAvailable:No" sets the flag to 0, so only
                                        // zero-amount entries are kept; "Yes" or "0" leaves it at
                                        // 1.
                                        blnIsFinancial = true;
                                        //intIsFinancial=1 meaning obligation amount is available
                                        if (filterValue != "All" && filterValue != "0" && filterValue != "Yes")
                                        {
                                            intIsFinancial = 0;
                                        }
                                    }
                                    else if (pramname == "TransactionType")
                                    {

                                        // Because intIsFinancial stays 1 here, a TransactionType
                                        // filter alone also drops catalog entries whose amount is
                                        // zero.
                                        blnIsFinancial = true;
                                        // Transaction types are collected here and applied to the
                                        // catalog query below; the flag also turns on the amount
                                        // filter.
                                        if (TransactionCondition == string.Empty) TransactionCondition = TableQuery.GenerateFilterCondition("ObligationTransactionType", QueryComparisons.Equal, filterValue);
                                        else TransactionCondition = TableQuery.CombineFilters(TransactionCondition, TableOperators.Or, TableQuery.GenerateFilterCondition("ObligationTransactionType", QueryComparisons.Equal, filterValue));


                                    }
                                    else if (pramname == "ProductAvailable")
                                    {
                                        // "ProductAvailable:No" keeps only entries without a
                                        // quantity; "Yes" or "0" keeps only entries with one.
                                        blnIsProduct = true;
                                        //intIsProduct=1 meaning obligation quantity is available
                                        if (filterValue != "All" && filterValue != "0" && filterValue != "Yes")
                                        {
                                            intIsProduct = 0;
                                        }
                                    }
                                    else
                                    {
                                        // Values of the same unlisted field are OR-ed, as with
                                        // Status.
                                        if (string.IsNullOrEmpty(FinalFilterCondition)) FinalFilterCondition = TableQuery.GenerateFilterCondition(pramname, QueryComparisons.Equal, filterValue);
                                        else FinalFilterCondition = TableQuery.CombineFilters(FinalFilterCondition, TableOperators.Or, TableQuery.GenerateFilterCondition(pramname, QueryComparisons.Equal, filterValue));
                                    }


                                }
                            }
                        }
                        // Resetting after each segment keeps one segment's OR group from leaking
                        // into the next.
                        if (!string.IsNullOrEmpty(FinalFilterCondition)) FilterFinalCondition = TableQuery.CombineFilters(FilterFinalCondition, TableOperators.And, FinalFilterCondition);
                        FinalFilterCondition = string.Empty;
                    }
                }

                // The performers end up as account AND (p1 OR p2 ...) on the Obligations query.
                if (!string.IsNullOrEmpty(PerformedByCond)) ObligationOwnerCond = TableQuery.CombineFilters(ObligationOwnerCond, TableOperators.And, PerformedByCond);
                // Transaction types are AND-ed onto the catalog query only after every segment has
                // been read.
                if (!string.IsNullOrEmpty(TransactionCondition)) FilterFinalCondition = TableQuery.CombineFilters(FilterFinalCondition, TableOperators.And, TransactionCondition);

                TableQuery<ObligationCatalogEntity> finalQuery = new TableQuery<ObligationCatalogEntity>().Where(FilterFinalCondition);
                // The catalog rows returned here are matched against contracts and obligations in
                // memory below.
                ResultObligationResult = table.ExecuteQuery<ObligationCatalogEntity>(finalQuery);

                //Enterprice Obligation filter done


                // Step... 2
                // Check and intersect to fetch all enterprise or with contract obligation as Final Output

                if (Contract != null)
                {
                    // Keeps only catalog entries whose ContractID is the RowKey of an active
                    // contract in the business area. When no contracts remain, no entry is
                    // kept.
                    Result = ResultObligationResult.Join(Contract,
                m => m.ContractID,
                c => c.RowKey,
                (m, c) => m
                ).ToList(); //Fetch all Data based on ContractID Of ObligationCatalog
                }
                else
                {
                    Result = ResultObligationResult.ToList(); //Fetch all Data
                }


                //Step..3
                #region Check Owner and fetch corresponding records

                if (blnIsOwner)
                {


                    // The Obligations query is scoped to the account plus any PerformedBy values.
                    if (!string.IsNullOrEmpty(ObligationOwnerCond))
                    {

                        CloudTable cloudObligationTable = tbl.GetTableReference("Obligations");
                        cloudObligationTable.CreateIfNotExists();

                        TableQuery<ObligationsEntity> queryObli = new TableQuery<ObligationsEntity>().Where(ObligationOwnerCond);
                        ResultFinal = cloudObligationTable.ExecuteQuery(queryObli);
                        // Deleted obligations are dropped in memory after the query, not in the
                        // query filter.
                        ResultFinal = ResultFinal.Where(obligation => obligation.InRecycleBin != "Yes");
                    }

                    //If there is condition for obligation owner

                    if (!string.IsNullOrEmpty(strFinancial))
                    {
                        // Each '~'-separated owner name is matched on its own, and the matches are
                        // combined.
                        string[] obligationowner = strFinancial.Split('~');

                        //Check for each Obligation owner seperatly
                        for (int idxObligation = 0; idxObligation < obligationowner.Length; idxObligation++)
                        {
                            // Matching ignores case and is by substring, so "fin" matches an owner
                            // list "Finance Team;Ops".
                            var strparticipants = obligationowner[idxObligation].ToLower().Trim();
                            if (idxObligation == 0)
                            {
                                // The first name seeds the set and later names are appended. An
                                // obligation that matches two names appears twice until the
                                // GroupBy on ObligationText below.
                                ResultFinalObligation = ResultFinal.Where(u => u.ObligationOwner.ToLower().Trim().Split(';').Any(x => x.Contains(strparticipants)));

                            }
                            else
                            {
                                ResultFinalObligation = ResultFinalObligation.Concat(ResultFinal.Where(u => u.ObligationOwner.ToLower().Trim().Split(';').Any(y => y.Contains(strparticipants))));

                            }

                        }
                    }
                    else
                    {
                        // With only a PerformedBy filter, every non-deleted obligation from the
                        // query is kept.
                        ResultFinalObligation = ResultFinal;
                    }
                }
                else
                {
                    //No obligation owner condition then get all data with another filter condition with partitionkey


                    if (!string.IsNullOrEmpty(ObligationOwnerCond))
                    {

                        CloudTable cloudObligationTable = tbl.GetTableReference("Obligations");
                        cloudObligationTable.CreateIfNotExists();

                        TableQuery<ObligationsEntity> queryObli = new TableQuery<ObligationsEntity>().Where(ObligationOwnerCond);
                        ResultFinal = cloudObligationTable.ExecuteQuery(queryObli);
                        ResultFinal = ResultFinal.Where(obligation => obligation.InRecycleBin != "Yes");

                        // Without owner filters, the obligations set is every non-deleted
                        // obligation of the account.
                        ResultFinalObligation = ResultFinal;
                    }

                }
                #endregion

                // All Obligations are fetched.

                // Step 4...6 Check the corresponding Catalog obligation with transaction

                if (ResultFinalObligation.Count() > 0)
                {

                    // Keeping one obligation per ObligationText makes the join yield each catalog
                    // entry once per matching text, not once per obligation.
                    ResultFinalObligation = ResultFinalObligation.ToList().GroupBy(x => x.ObligationText).Select(y => y.First());
                    // A catalog entry survives only if some remaining obligation has exactly the
                    // same ObligationText. When no obligations remain, the response stays the
                    // empty list it was created as.
                    ResultObligationResponse = Result.Join(ResultFinalObligation,
                 m => m.ObligationText, // Define the join key on ObligationCatalogEntity obj
                 c => c.ObligationText, // Define the join key on ObligationsEntity obj
                 (m, c) => m //Define the obj to be used.
                 ).ToList();
                }


                var ResultObligationFinal = ResultObligationResponse;


                if (ResultObligationFinal.Count > 0)
                {

                    // The amount and quantity tests run only when a segment turned them on, and
                    // after the obligation match.
                    if (blnIsFinancial)
                    {

                        if (intIsFinancial == 1)
                        {
                            // intIsFinancial 1 keeps entries with an amount; for example amounts
                            // 0, 250 and 0 leave only the 250 entry.
                            ResultObligationFinal = ResultObligationFinal.Where(obligationca => obligationca.ObligationAmount != 0).ToList();
                        }
                        else
                        {
                            ResultObligationFinal = ResultObligationFinal.Where(obligationca => obligationca.ObligationAmount == 0).ToList();
                        }
                    }

                    if (blnIsProduct)
                    {

                        if (intIsProduct == 1)
                        {
                            // Here "available" means the quantity is not empty, null or the literal text "null".
                            ResultObligationFinal = ResultObligationFinal.Where(obligationca => obligationca.ObligationQuantity != "" && obligationca.ObligationQuantity != null && obligationca.ObligationQuantity != "null").ToList();
                        }
                        else
                        {
                            // This is the exact complement of the test above, so every entry falls
                            // into one of the two sets.
                            ResultObligationFinal = ResultObligationFinal.Where(obligationca => obligationca.ObligationQuantity == "" || obligationca.ObligationQuantity == null || obligationca.ObligationQuantity == "null").ToList();
                        }
                    }
                }

                // Removes repeats left by the contract and obligation joins, keeping the first
                // entry for each RowKey in order.
                ResultObligationResponse = ResultObligationFinal.GroupBy(x => x.RowKey).Select(y => y.First()).ToList();
                
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The business area and the raw filter string are logged with the error so the
                // failing request can be reproduced.
                objErrorLog.LogError(ex, "ReportManager : GetObligationProductsSummaryReportWithBusinessArea", accountID, Cyvivik.eContracts365.ErrorLogManager.LogPriority.High.ToString(),
                Cyvivik.eContracts365.ErrorLogManager.ModuleType.ObligationCatalog.ToString(), Cyvivik.eContracts365.ErrorLogManager.LogType.Exception.ToString(), businessAreaPath, filterBy);
            }
            // On an exception this is whatever the response held at that point: the empty list, or
            // the joined list before the amount, quantity and RowKey steps.
            return ResultObligationResponse;
        }
    }
}
