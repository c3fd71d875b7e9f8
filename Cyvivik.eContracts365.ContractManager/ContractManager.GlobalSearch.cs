/*
 * Searches an account's cached contracts by applying column filters parsed from a
 * semicolon-separated query to the cached entities. The surviving entities are copied into
 * ContractsEntity objects, drafts and recycled items are dropped, and the list can pass through
 * the keyword scope and amendment searches defined elsewhere in ContractManager. When a user ID is
 * given, GetContractsByPermission reduces the list before it is ranked. The shared objTableStorage
 * and objErrorLog fields are created here only when still null. Filters are LINQ Where clauses
 * over the cached sequence, so they run only when that sequence is enumerated during the copy.
 */
using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Web;

namespace Cyvivik.eContracts365.ContractManager {
    public partial class ContractManager {
        /// <summary>
        /// Filters the account's cached contracts in memory, hides drafts and recycled items,
        /// optionally adds amendment matches, limits results to what the user may see, and ranks
        /// them by keyword position and then recency. Returns null if anything fails before the
        /// cached list is copied, or while the user's permissions are applied.
        /// </summary>
        public IEnumerable<ContractsEntity> GlobalContractSearch(string accountID, string businessAreaPath, string userID, string userName, string customQuery, string searchKeyword, string MatchExact) {
            IEnumerable<ContractsEntity> ContractSearch = null;
            IEnumerable<IContractsEntity> tempsearch = null;
            // Stays true unless a keyword is given whose scopes are missing or are Amendments
            // alone; it then decides whether amendment hits are added to the contract results or
            // intersected with them.
            Boolean CloudTblOutput = true;
            // Maps a column name to lowercase values; a contract passes when its column text
            // contains any one of them, and it must pass every column listed.
            Dictionary<string, List<string>> StringSearchDict = new Dictionary<string, List<string>>();
            // Same shape as StringSearchDict but filled by StringMul filters, which also require
            // the column text to be non-empty.
            Dictionary<string, List<string>> MultipleSearchDict = new Dictionary<string, List<string>>();
            try {
                ContractCache cache = new ContractCache();
                // Filtering starts from the account's cached entities, and every filter below
                // narrows this sequence.
                tempsearch = cache.GetIContractCache(accountID);
                // The table handler is shared with the rest of the class and is created on first
                // use.
                if (objTableStorage == null) {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable Contracts = objTableStorage.GetTableReference("Contracts");
                Contracts.CreateIfNotExists();

                // Builds a table filter on the account and business area; an empty path or the
                // value "All" adds no business-area condition, and date filters are appended to it
                // further down.
                string CondExp = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All") {
                    CondExp = TableQuery.CombineFilters(CondExp, TableOperators.And, TableQuery.GenerateFilterCondition("BusinessAreaPath", QueryComparisons.Equal, businessAreaPath));
                }
                string QueryStr = string.Empty;
                Dictionary<string, List<double>> NumberSearchDict = new Dictionary<string, List<double>>();
                string[] query = null;
                if (!string.IsNullOrEmpty(customQuery)) {
                    // Each non-empty segment is column:type:value or column:value, and the value
                    // holds two bounds or several alternatives separated by '|'; for example
                    // "Amount:Number:100|500" is a numeric range on Amount.
                    foreach (string filter in customQuery.Split(';')) {
                        if (filter != "") {
                            QueryStr = string.Empty;
                            query = filter.Trim().Split(':');
                            // A segment without a colon uses the same text as both column name and
                            // value, and it falls to the text case.
                            var columnName = query.First();
                            string inputType = "";
                            string val = query.Last();
                            if (!string.IsNullOrEmpty(val.Trim())) {
                                var arr = val.Split('|');
                                // Only a three-part filter carries a type; two parts leave the
                                // type empty, which the switch treats as a text filter.
                                if (query.Length == 3)
                                    inputType = query[1];
                                switch (inputType) {
                                    case "Date":
                                        DateTime? fromDate = null, toDate = null;
                                        DateTime DateVal = DateTime.Now;
                                        // The start bound is tried as month/day/year in the
                                        // invariant culture first, then as anything
                                        // Convert.ToDateTime accepts in the current culture; text
                                        // neither accepts throws, and the catch ends the search.
                                        if (!string.IsNullOrEmpty(arr[0].Trim())) {
                                            DateTime startDate;
                                            if (!DateTime.TryParseExact(arr[0].Trim(), "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out startDate))
                                                startDate = Convert.ToDateTime(arr[0].Trim());
                                            QueryStr = TableQuery.GenerateFilterConditionForDate(columnName, QueryComparisons.GreaterThanOrEqual, startDate);
                                            fromDate = startDate;
                                        }
                                        if (arr.Length == 2) {
                                            if (!string.IsNullOrEmpty(arr[1].Trim())) {
                                                DateTime endDate;
                                                if (!DateTime.TryParseExact(arr[1].Trim(), "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out endDate))
                                                    endDate = Convert.ToDateTime(arr[1].Trim());
                                                // One day is added so the end day is inclusive: an
                                                // end day D becomes an exclusive bound at the start
                                                // of D+1, so contracts stamped at any time on D
                                                // still match.
                                                if (string.IsNullOrEmpty(QueryStr))
                                                    QueryStr = TableQuery.GenerateFilterConditionForDate(columnName, QueryComparisons.LessThan, endDate.AddDays(1));
                                                else
                                                    QueryStr = TableQuery.CombineFilters(QueryStr, TableOperators.And, TableQuery.GenerateFilterConditionForDate(columnName, QueryComparisons.LessThan, endDate.AddDays(1)));
                                                toDate = endDate.AddDays(1);
                                            }
                                        }
                                        // Cached entities that lack the column, or whose value
                                        // does not parse as a date, are dropped; with one bound
                                        // only that side is checked, and with neither no date
                                        // filter applies.
                                        if (fromDate != null && toDate != null)
                                            tempsearch = tempsearch.Where(x => x.ContainsKey(columnName) ? DateTime.TryParse(x[columnName].PropertyAsObject.ToString(), out DateVal) ? DateVal >= fromDate && DateVal < toDate : false : false);
                                        else if (fromDate != null && toDate == null)
                                            tempsearch = tempsearch.Where(x => x.ContainsKey(columnName) ? DateTime.TryParse(x[columnName].PropertyAsObject.ToString(), out DateVal) ? DateVal >= fromDate : false : false);
                                        else if (fromDate == null && toDate != null)
                                            tempsearch = tempsearch.Where(x => x.ContainsKey(columnName) ? DateTime.TryParse(x[columnName].PropertyAsObject.ToString(), out DateVal) ? DateVal < toDate : false : false);
                                        break;
                                    case "Number":
                                    case "Number-D":
                                    case "Number-P":
                                    case "Number-PD":
                                        if (!NumberSearchDict.ContainsKey(columnName)) {
                                            List<double> Vals = new List<double>();
                                            // An empty lower bound adds nothing, so "|500"
                                            // produces no filter at all rather than an upper-only
                                            // range.
                                            if (!string.IsNullOrEmpty(arr[0].Trim())) {
                                                Vals.Add(Convert.ToDouble(arr[0].Trim()));
                                                if (arr.Length == 2) {
                                                    if (!string.IsNullOrEmpty(arr[1].Trim())) {
                                                        Vals.Add(Convert.ToDouble(arr[1].Trim()));
                                                    }
                                                }
                                            }
                                            if (Vals.Count() > 0) {
                                                NumberSearchDict.Add(columnName, Vals);
                                            }
                                        }
                                        break;
                                    case "StringMul":
                                        List<string> strMulVals = new List<string>();
                                        // Empty alternatives are dropped and the rest are trimmed
                                        // and lowered, so "A| b" becomes "a" and "b".
                                        strMulVals = arr.Where(x => !string.IsNullOrEmpty(x)).Select(x => x.Trim().ToLower()).ToList();
                                        // Dictionary.Add throws when the same column appears twice
                                        // as StringMul, and the catch then returns null.
                                        if (strMulVals.Count() > 0)
                                            MultipleSearchDict.Add(columnName, strMulVals);
                                        break;
                                    default:
                                        List<string> strVals = new List<string>();
                                        strVals = arr.Where(x => !string.IsNullOrEmpty(x)).Select(x => x.Trim().ToLower()).ToList();
                                        // Dictionary.Add throws when the same column appears twice
                                        // as a text filter, and the catch then returns null.
                                        if (strVals.Count() > 0)
                                            StringSearchDict.Add(columnName, strVals);
                                        break;
                                }
                                // Only the date case sets QueryStr, so only date filters are
                                // appended to the table filter.
                                if (!string.IsNullOrEmpty(QueryStr))
                                    CondExp = TableQuery.CombineFilters(CondExp, TableOperators.And, QueryStr);
                            }
                        }
                    }
                }
                // Numeric ranges are inclusive at both ends: "100|500" keeps 100, 500 and every
                // value between, and a single value keeps that value and anything above it.
                foreach (KeyValuePair<string, List<double>> KeyValue in NumberSearchDict) {
                    var keyNum = KeyValue.Key;
                    var valNum = KeyValue.Value.FirstOrDefault();
                    var fromVal = KeyValue.Value.First();
                    double? toVal = null;
                    double DoubleVal = 0;
                    if (KeyValue.Value.Count() == 2)
                        toVal = KeyValue.Value.Last();
                    if (toVal != null)
                        tempsearch = tempsearch.Where(x => x.ContainsKey(keyNum) ? double.TryParse(x[keyNum].PropertyAsObject.ToString(), out DoubleVal) ? DoubleVal >= fromVal && DoubleVal <= toVal : false : false);
                    else
                        tempsearch = tempsearch.Where(x => x.ContainsKey(keyNum) ? double.TryParse(x[keyNum].PropertyAsObject.ToString(), out DoubleVal) ? DoubleVal >= fromVal : false : false);
                }
                // Text filters are ANDed across columns and ORed across one column's values, using
                // case-insensitive substring matching; values "lease" and "nda" keep a contract
                // whose column reads "Master Lease".
                foreach (KeyValuePair<string, List<string>> KeyValue in StringSearchDict) {
                    tempsearch = tempsearch.Where(x => x.ContainsKey(KeyValue.Key) && KeyValue.Value.Where(y => x[KeyValue.Key].StringValue.ToLower().Contains(y)).Count() > 0);
                }
                foreach (KeyValuePair<string, List<string>> KeyValue in MultipleSearchDict) {
                    tempsearch = tempsearch.Where(x => (x.ContainsKey(KeyValue.Key)) && (!string.IsNullOrEmpty(x[KeyValue.Key].StringValue)) && (KeyValue.Value.Where(y => x[KeyValue.Key].StringValue.ToLower().Contains(y)).Count() > 0));
                }

                // Project it as ContractsEntity
                var ce = new OperationContext();
                List<ContractsEntity> lstContractsEntitymain = new List<ContractsEntity>();
                // Enumerating here runs all the deferred filters above over the cache, and each
                // hit is rebuilt as a ContractsEntity from its keys, timestamp and properties.
                foreach (IContractsEntity objIContractsEntity in tempsearch) {
                    var item = new ContractsEntity();
                    item.RowKey = objIContractsEntity.RowKey;
                    item.PartitionKey = objIContractsEntity.PartitionKey;
                    item.Timestamp = objIContractsEntity.Timestamp;
                    item.ReadEntity(objIContractsEntity, ce);
                    lstContractsEntitymain.Add(item);
                }
                ContractSearch = lstContractsEntitymain.AsEnumerable();
                // Recycled contracts are hidden, and only an IsDraft of "No" or empty passes, so a
                // null or any other value is excluded.
                ContractSearch = ContractSearch.Where(contract => contract.InRecycleBin != "Yes" && (contract.IsDraft == "No" || contract.IsDraft == ""));
                bool Amendments = false;
                List<string> SearchByWords = new List<string>();
                if (!string.IsNullOrEmpty(searchKeyword)) {
                    // The keyword takes the form scopes:words with scopes separated by '~'; for
                    // example "Title~Amendments:acme" requests the scopes Title and Amendments for
                    // the word "acme".
                    SearchByWords = searchKeyword.Split(':').ToList();

                    string inputText = "";
                    string[] searchScopes = null;
                    // A one-character keyword skips scope parsing, which leaves searchScopes null,
                    // so no scope search runs and CloudTblOutput becomes false.
                    if (searchKeyword.Length > 1) {
                        inputText = SearchByWords.First();
                        searchScopes = inputText.Split('~').ToArray();
                        if (searchScopes.Contains("Amendments"))
                            Amendments = true;
                        // The this. prefix is needed because the string parameter MatchExact hides
                        // the method of the same name; the method's result replaces the word list.
                        SearchByWords = this.MatchExact(MatchExact, searchKeyword, SearchByWords);
                    }

                    // A scope search runs unless Amendments is the only scope, and its result
                    // replaces ContractSearch.
                    if (searchScopes != null &&
                        !(searchScopes.Count() == 1 && searchScopes.Contains("Amendments"))) {
                        ContractSearch = ISearchScope(inputText, searchKeyword, MatchExact, SearchByWords, tempsearch, ContractSearch);
                        CloudTblOutput = true;
                    }
                    else
                        CloudTblOutput = false;
                }
                if (Amendments) {
                    IEnumerable<ContractsEntity> ContractSearchAmendments = SearchAmendments(accountID, searchKeyword, MatchExact, SearchByWords);
                    var queryresultlist = new List<ContractsEntity>();
                    // After a scope search, amendment hits are appended as SearchAmendments
                    // returns them; otherwise only amendment hits whose RowKey is also in the
                    // filtered list are kept, and the amendment-side entity is returned.
                    if (CloudTblOutput) {
                        queryresultlist = ContractSearch.ToList();
                        queryresultlist.AddRange(ContractSearchAmendments);
                    }
                    else {
                        queryresultlist = ContractSearch.Join(ContractSearchAmendments, c => c.RowKey, a => a.RowKey, (c, a) => a).ToList();
                    }
                    // ContractComparer removes duplicates, so a contract found by both searches
                    // appears once.
                    ContractSearch = queryresultlist.Distinct(new ContractComparer());
                }
                // Without a user ID no permission filter applies and every result stays.
                if (!string.IsNullOrEmpty(userID)) {
                    IEnumerable<ContractsEntity> ContractSearchAll = ContractSearch;
                    ContractSearch = null;
                    IEnumerable<ContractsEntity> ContractSearchPerm = GetContractsByPermission(accountID, userID, ContractSearchAll);
                    ContractSearch = ContractSearchPerm;
                }

                // The ordering is deferred, so its key selector runs when the caller enumerates
                // the result, outside this try block; ties, including every non-match, go newest
                // Timestamp first.
                ContractSearch = ContractSearch
                .OrderBy(c => {
                    // Ranks by the first position of the keyword's last colon-separated part in
                    // the lowercased title, number, counterparty, company profile, originating
                    // party and status joined together; for "Title:acme", a title starting with
                    // "Acme" ranks 0, a contract without "acme" gets int.MaxValue, and an empty
                    // keyword gives every contract 0.
                    int sortOrder = ((c.ContractTitle + c.ContractNumber + c.Counterparty + c.CompanyProfile + c.OriginatingParty + c.Status).ToLower()
                                .IndexOf((searchKeyword ?? "").Split(':').Last().ToLower()));
                    return (sortOrder == -1) ? int.MaxValue : sortOrder;
                })
                .ThenByDescending(c => c.Timestamp)
                ;
            }
            catch (Exception ex) {
                // The error log is created on first use and shared with the rest of the class; the
                // entry records the search inputs at high priority.
                if (objErrorLog == null) {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GlobalContractSearch", accountID, LogPriority.High.ToString(), ModuleType.Contracts.ToString()
                   , LogType.Error.ToString(), businessAreaPath, userID, userName, customQuery, searchKeyword);
            }
            // Returns null when an exception is caught before the cached list has been copied into
            // ContractSearch, or while the user's permissions are applied.
            return ContractSearch;
        }
    }
}
