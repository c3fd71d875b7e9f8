/*
 * Builds report data for one account from table storage: the contracts a user may see, each with
 * its permission level, and milestones and counterparties narrowed by a filter string. The
 * permission method loads the user's record and gives each visible contract a single tier of
 * Manage, Contribute or View. The two summary methods turn a string shaped like
 * "Field:v1~v2;Other:v3" into a table query that is always limited to the account's partition.
 * They share the class's storage handler and error log, and each creates these on first use. On an
 * exception each method logs it and returns whatever it holds at that point instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Data;
using System.IO.Compression;

using iTextSharp.text;
using iTextSharp.text.pdf;
using DocumentFormat.OpenXml.Packaging;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage;
using System.Globalization;
using Cyvivik.eContracts365.CacheManager;


namespace Cyvivik.eContracts365.ReportManager
{
    public partial class ReportManager
    {
        /// <summary>
        /// Returns the given contracts the user may see, with Permission set on each. Manage
        /// contracts come first, then Contribute, then View. If no user record is found the list is
        /// empty. On any exception, for example from a null permission field, the error is logged
        /// and the list gathered so far is returned.
        /// </summary>
        List<ContractsEntity> GetContractsByPermission(string accountID, string userID, IEnumerable<ContractsEntity> contracts)
        {
            // Collects the ranked contracts, one tier at a time; it stays empty when the user
            // lookup returns null.
            List<ContractsEntity> contractsAll = new List<ContractsEntity>();
            try
            {
                string userName = string.Empty;
                // Fetches the account's user record whose RowKey equals userID. The permission
                // lists are then matched against this record's UserName, not against the ID.
                UsersEntity ue = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "RowKey", userID);
                if (ue != null)
                {
                    // Contains is a case-sensitive substring test, so any UserType text that
                    // includes this phrase grants Manage on every contract.
                    if (ue.UserType.Contains("Global Contract Owner"))
                    {
                        // Concatenating onto the empty list just copies every passed contract into
                        // a new list before they are all marked Manage.
                        contractsAll = contractsAll.Concat(contracts).ToList();
                        contractsAll.ForEach(d => d.Permission = "Manage");
                    }
                    else
                    {
                        userName = ue.UserName;
                        string[] ba = ue.BusinessArea.Split(';').Select(x => x.Trim()).ToArray();
                        string[] bac = ue.BusinessAreaContribute.Split(';').Select(x => x.Trim()).ToArray();
                        string[] bar = ue.BusinessAreaRead.Split(';').Select(x => x.Trim()).ToArray();

                        // Permission lists are split on ';' and matched by whole name. A contract
                        // is kept if the user is in any list or the contract is public.
                        contracts = contracts.Where(d => IsUserListed(d.ContractAreaAdministrators, userName) || IsUserListed(d.BusinessAreaOwners, userName) || IsUserListed(d.FullControlPermissions, userName) || IsUserListed(d.ReadWritePermissions, userName) || IsUserListed(d.ReadOnlyPermissions, userName) || d.IsPublic == "Yes").ToList();

                        List<ContractsEntity> cl = new List<ContractsEntity>();

                        // Top tier: business area owners and full-control users get Manage.
                        cl = contracts.Where(d => IsUserListed(d.BusinessAreaOwners, userName) || IsUserListed(d.FullControlPermissions, userName)).ToList();
                        cl.ForEach(d => d.Permission = "Manage");

                        if (cl.Count > 0)
                        {
                            contractsAll = contractsAll.Concat(cl).ToList();
                            // Drops contracts already ranked, matched by RowKey, so each contract
                            // gets only its highest tier. For example, a contract listing the user
                            // under both FullControlPermissions and ReadOnlyPermissions stays
                            // Manage and is not added again as View.
                            contracts = contracts.Where(u => !contractsAll.Select(t => t.RowKey).Contains(u.RowKey)).ToList();
                        }

                        if (contracts.Count() > 0)
                        {
                            // Second tier: of the contracts still left, those listing the user for
                            // read-write become Contribute.
                            cl = contracts.Where(d => IsUserListed(d.ReadWritePermissions, userName)).ToList();
                            cl.ForEach(d => d.Permission = "Contribute");

                            if (cl.Count > 0)
                            {
                                contractsAll = contractsAll.Concat(cl).ToList();
                                contracts = contracts.Where(u => !contractsAll.Select(t => t.RowKey).Contains(u.RowKey)).ToList();
                            }
                        }

                        if (contracts.Count() > 0)
                        {
                            // Public contracts the user has no explicit right to fall into View
                            // here, after the higher tiers have taken theirs, and so do those of
                            // a contract area administrator, as on the contract itself.
                            cl = contracts.Where(d => IsUserListed(d.ReadOnlyPermissions, userName) || IsUserListed(d.ContractAreaAdministrators, userName) || d.IsPublic == "Yes").ToList();
                            cl.ForEach(d => d.Permission = "View");

                            if (cl.Count > 0)
                            {
                                // No RowKey removal is needed after the last tier because nothing
                                // is ranked after it.
                                contractsAll = contractsAll.Concat(cl).ToList();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error log is created lazily and kept in the field, so later failures reuse
                // it.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // Logged at High priority for the Report module, with the userID passed as the
                // extra detail.
                objErrorLog.LogError(ex, "ReportManager : GetContractsByPermission", accountID, LogPriority.High.ToString(), ModuleType.Report.ToString(), LogType.Code.ToString(), userID);
            }
            return contractsAll;
        }

        /// <summary>
        /// Splits the list on ';', trims each entry and compares whole names, case-sensitively.
        /// With "Ann; Bob", "Bob" matches but "Bo" and "bob" do not. A null list throws from Split.
        /// </summary>
        private static bool IsUserListed(string list, string userName)
        {
            return list.Split(';').Select(x => x.Trim()).Contains(userName);
        }

        /// <summary>
        /// Queries the account's Milestones table with filterBy turned into a table filter. Values
        /// of one field are ORed together, separate fields are ANDed, and the whole is ANDed with
        /// PartitionKey = accountID. An empty filterBy returns every milestone in the partition. On
        /// an exception it returns null.
        /// </summary>
        public IEnumerable<MilestonesEntity> GetMilestoneSummary(string accountID, string filterBy)
        {
            IEnumerable<MilestonesEntity> data = null;
            try
            {

                // The storage handler is created on first use and kept in the field for later
                // calls.
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }

                //retrieve the reference to table
                CloudTable MilestonesTable = tbl.GetTableReference("Milestones");
                // Makes sure the table exists before it is queried, so an account with no
                // milestones gets an empty result.
                MilestonesTable.CreateIfNotExists();

                // The partition condition is applied to every query, so results never cross
                // accounts.
                string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                // _filter builds the OR of the current field's values; _filterFull builds the AND
                // across all fields handled so far.
                string _filter = string.Empty;
                string _filterFull = string.Empty;

                List<string> statuses = new List<string>();

                if (!string.IsNullOrEmpty(filterBy))
                {
                    // Each ';'-separated part is "FieldName:value1~value2". For example,
                    // "Status:Open~Closed;Owner:Ann" gives ((Status eq Open) or (Status eq
                    // Closed)) and (Owner eq Ann).
                    foreach (string field in filterBy.Split(';'))
                    {
                        // First and Last of the ':' split pick the name and the values. A part
                        // with no ':' uses its whole text as both, and a part with several ':'
                        // keeps only the text after the last one as values.
                        string fieldName = field.Split(':').First();
                        string[] values = field.Split(':').Last().Split('~');

                        foreach (string value in values)
                        {
                            // An empty value and "All" both mean no restriction, so they add no
                            // condition.
                            if (!string.IsNullOrEmpty(value) && (value != "All"))
                            {
                                DateTime d = new DateTime();
                                DateTime dt = new DateTime();

                                bool isDateFilter = false;

                                // Any value containing " to " in a field other than Status is read
                                // as a date range "MM/dd/yyyy to MM/dd/yyyy".
                                if ((fieldName != "Status") && (value.Contains(" to ")))
                                {
                                    // RemoveEmptyEntries means a range with nothing after " to "
                                    // yields a single element. Reading its second date then
                                    // throws, and the catch logs it and returns null.
                                    string[] arrFilterDate = value.Split(new string[] { " to " }, StringSplitOptions.RemoveEmptyEntries);
                                    // TryParseExact sets d to DateTime.MinValue when the text does
                                    // not match the format, so the filter is still built, using
                                    // that bound.
                                    DateTime.TryParseExact(arrFilterDate[0],
                                                             "MM/dd/yyyy",
                                                             CultureInfo.InvariantCulture,
                                                             DateTimeStyles.AssumeUniversal,
                                                             out d);

                                    DateTime.TryParseExact(arrFilterDate[1],
                                                        "MM/dd/yyyy",
                                                        CultureInfo.InvariantCulture,
                                                        DateTimeStyles.AssumeUniversal,
                                                        out dt);

                                    isDateFilter = true;
                                }

                                if (string.IsNullOrEmpty(_filter))
                                {
                                    if (isDateFilter)
                                    {
                                        // The upper bound is the day after the end date, compared
                                        // with less-than, so every time on the end date itself is
                                        // included.
                                        _filter = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate(fieldName, QueryComparisons.GreaterThanOrEqual, d), TableOperators.And, TableQuery.GenerateFilterConditionForDate(fieldName, QueryComparisons.LessThan, dt.AddDays(1)));
                                    }
                                    else
                                    {
                                        // Contract value is filtered as a numeric range, not by
                                        // exact match.
                                        if (fieldName == "ContractValue")
                                        {
                                            string[] conVal = field.Split(':').Last().Split('~');
                                            if (conVal.Length == 2)
                                            {
                                                _filter = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDouble(fieldName, QueryComparisons.GreaterThanOrEqual, Convert.ToDouble(conVal[0])), TableOperators.And, TableQuery.GenerateFilterConditionForDouble(fieldName, QueryComparisons.LessThanOrEqual, Convert.ToDouble(conVal[1])));
                                            }
                                        }
                                        else if (fieldName == "Status")
                                        {
                                            // "0" is treated like "All" for Status and adds no
                                            // condition.
                                            if ((value == "All") || (value == "0"))
                                            { }
                                            else
                                            {
                                                _filter = TableQuery.GenerateFilterCondition(fieldName, QueryComparisons.Equal, value);
                                            }
                                        }
                                        else
                                        {
                                            _filter = TableQuery.GenerateFilterCondition(fieldName, QueryComparisons.Equal, value);
                                        }
                                    }
                                }
                                else
                                {
                                    // Second and later values of the same field land here, because
                                    // _filter already holds the earlier ones.
                                    if (isDateFilter)
                                    {
                                        _filter = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate(fieldName, QueryComparisons.GreaterThanOrEqual, d), TableOperators.And, TableQuery.GenerateFilterConditionForDate(fieldName, QueryComparisons.LessThan, dt.AddDays(1)));
                                    }
                                    else
                                    {
                                        if (fieldName == "ContractValue")
                                        {
                                            string[] conVal = field.Split(':').Last().Split('~');
                                            if (conVal.Length == 2)
                                            {
                                                _filter = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDouble(fieldName, QueryComparisons.GreaterThanOrEqual, Convert.ToDouble(conVal[0])), TableOperators.And, TableQuery.GenerateFilterConditionForDouble(fieldName, QueryComparisons.LessThanOrEqual, Convert.ToDouble(conVal[1])));
                                            }
                                        }
                                        else if (fieldName == "Status")
                                        {
                                            if ((value == "All") || (value == "0"))
                                            { }
                                            else
                                            {
                                                // Another status value widens the match with OR,
                                                // e.g. (Status eq Open) or (Status eq Closed).
                                                _filter = TableQuery.CombineFilters(_filter, TableOperators.Or, TableQuery.GenerateFilterCondition(fieldName, QueryComparisons.Equal, value));
                                            }
                                        }
                                        else
                                        {
                                            _filter = TableQuery.CombineFilters(_filter, TableOperators.Or, TableQuery.GenerateFilterCondition(fieldName, QueryComparisons.Equal, value));
                                        }
                                    }
                                }
                            }

                        }

                        // Joins this field's conditions to the earlier fields' with AND. A field
                        // whose values were all skipped adds nothing.
                        if (string.IsNullOrEmpty(_filterFull))
                        {
                            if (!string.IsNullOrEmpty(_filter))
                                _filterFull = _filter;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(_filter))
                                _filterFull = TableQuery.CombineFilters(_filterFull, TableOperators.And, _filter);
                        }
                        // Cleared so the next field starts its own OR group.
                        _filter = string.Empty;
                    }
                    // The partition condition goes first; with no field conditions it is the whole
                    // filter.
                    if (!string.IsNullOrEmpty(_filterFull))
                        _filterFull = TableQuery.CombineFilters(filter, TableOperators.And, _filterFull);
                    else
                        _filterFull = filter;
                }
                else
                {
                    _filterFull = filter;
                }

                TableQuery<MilestonesEntity> query = new TableQuery<MilestonesEntity>().Where(_filterFull);
                // ExecuteQuery fetches rows as the caller enumerates the result, so storage errors
                // during that enumeration happen outside this try block.
                data = MilestonesTable.ExecuteQuery(query);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The raw filterBy string is logged as the extra detail, so the log shows which
                // filter failed.
                objErrorLog.LogError(ex, "ReportManager : GetMilestoneSummary", accountID,
                                LogPriority.High.ToString(), ModuleType.Report.ToString(), LogType.Code.ToString(), filterBy);
            }

            // Null if anything failed before the query was set up; otherwise the query result.
            return data;
        }

        /// <summary>
        /// Filters the account's Counterparty table in the same way as the milestone summary, using
        /// the same filterBy format, partition condition and OR/AND rules, but with no contract
        /// value case. The rows are copied into CounterpartyEntity objects and then joined back by
        /// RowKey, so the returned objects are the original query rows. On an exception before the
        /// query is set up it returns null; after that point it returns the query result as it
        /// stands.
        /// </summary>
        public IEnumerable<ICounterpartyEntity> GetCounterpartySummary(string accountID, string filterBy)
        {
            IEnumerable<CounterpartyEntity> data = null;
            IEnumerable<ICounterpartyEntity> ieic = null;
            try
            {

                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }

                //retrieve the reference to table
                CloudTable MilestonesTable = tbl.GetTableReference("Counterparty");
                // Despite its name, MilestonesTable here refers to the Counterparty table.
                MilestonesTable.CreateIfNotExists();

                string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                string _filter = string.Empty;
                string _filterFull = string.Empty;

                List<string> statuses = new List<string>();

                string CounterpartyTitleValue = string.Empty;
                string CounterpartyStatusValue = string.Empty;

                if (!string.IsNullOrEmpty(filterBy))
                {
                    foreach (string field in filterBy.Split(';'))
                    {
                        string fieldName = field.Split(':').First();
                        string[] values = field.Split(':').Last().Split('~');

                        foreach (string value in values)
                        {
                            if (!string.IsNullOrEmpty(value) && (value != "All"))
                            {
                                DateTime d = new DateTime();
                                DateTime dt = new DateTime();

                                bool isDateFilter = false;

                                // Text fields are excluded from date detection, so a counterparty
                                // name, type, country or status that contains " to " is matched
                                // literally instead of being parsed as a date range.
                                if ((fieldName != "Status") && (fieldName != "CounterpartyType") && (fieldName != "Country") && (fieldName != "CounterpartyName") && (value.Contains(" to ")))
                                {
                                    string[] arrFilterDate = value.Split(new string[] { " to " }, StringSplitOptions.RemoveEmptyEntries);
                                    DateTime.TryParseExact(arrFilterDate[0],
                                                             "MM/dd/yyyy",
                                                             CultureInfo.InvariantCulture,
                                                             DateTimeStyles.AssumeUniversal,
                                                             out d);

                                    DateTime.TryParseExact(arrFilterDate[1],
                                                        "MM/dd/yyyy",
                                                        CultureInfo.InvariantCulture,
                                                        DateTimeStyles.AssumeUniversal,
                                                        out dt);

                                    isDateFilter = true;
                                }

                                if (string.IsNullOrEmpty(_filter))
                                {
                                    if (isDateFilter)
                                    {
                                        _filter = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate(fieldName, QueryComparisons.GreaterThanOrEqual, d), TableOperators.And, TableQuery.GenerateFilterConditionForDate(fieldName, QueryComparisons.LessThan, dt.AddDays(1)));
                                    }
                                    else
                                    {
                                        // As in the milestone summary, a Status of "All" or "0"
                                        // adds no condition, and any other field is matched by
                                        // equality.
                                        if (fieldName == "Status")
                                        {
                                            if ((value == "All") || (value == "0"))
                                            { }
                                            else
                                            {
                                                _filter = TableQuery.GenerateFilterCondition(fieldName, QueryComparisons.Equal, value);
                                            }
                                        }
                                        else
                                        {
                                            _filter = TableQuery.GenerateFilterCondition(fieldName, QueryComparisons.Equal, value);
                                        }
                                    }
                                }
                                else
                                {
                                    if (isDateFilter)
                                    {
                                        _filter = TableQuery.CombineFilters(TableQuery.GenerateFilterConditionForDate(fieldName, QueryComparisons.GreaterThanOrEqual, d), TableOperators.And, TableQuery.GenerateFilterConditionForDate(fieldName, QueryComparisons.LessThan, dt.AddDays(1)));
                                    }
                                    else
                                    {
                                        if (fieldName == "Status")
                                        {
                                            if ((value == "All") || (value == "0"))
                                            { }
                                            else
                                            {
                                                _filter = TableQuery.CombineFilters(_filter, TableOperators.Or, TableQuery.GenerateFilterCondition(fieldName, QueryComparisons.Equal, value));
                                            }
                                        }
                                        else
                                        {
                                            _filter = TableQuery.CombineFilters(_filter, TableOperators.Or, TableQuery.GenerateFilterCondition(fieldName, QueryComparisons.Equal, value));
                                        }
                                    }
                                }
                            }
                        }

                        // Only a non-empty OR group is ANDed into the full filter, so a field
                        // whose values were all skipped leaves _filterFull unchanged.
                        if (!string.IsNullOrEmpty(_filter))
                        {
                            if (string.IsNullOrEmpty(_filterFull))
                            {
                                _filterFull = _filter;
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(_filter))
                                    _filterFull = TableQuery.CombineFilters(_filterFull, TableOperators.And, _filter);
                            }
                        }
                        _filter = string.Empty;
                    }
                    if (!string.IsNullOrEmpty(_filterFull))
                        _filterFull = TableQuery.CombineFilters(filter, TableOperators.And, _filterFull);
                    else
                        _filterFull = filter;
                }
                else
                {
                    _filterFull = filter;
                }

                TableQuery<ICounterpartyEntity> query = new TableQuery<ICounterpartyEntity>().Where(_filterFull);
                // ieic now holds the query; if a later step throws, the catch leaves it as the
                // value returned.
                ieic = MilestonesTable.ExecuteQuery(query);

                List<CounterpartyEntity> ce = new List<CounterpartyEntity>();
                //ICounterpartyEntity->CounterpartyEntity
                OperationContext ocContext = new OperationContext();
                foreach (ICounterpartyEntity lib in ieic)
                {
                    CounterpartyEntity le = new CounterpartyEntity();
                    // WriteEntity turns the row's properties into a dictionary, and ReadEntity
                    // loads that dictionary into the new CounterpartyEntity.
                    le.ReadEntity(lib.WriteEntity(ocContext), ocContext);

                    //extra properties
                    le.RowKey = lib.RowKey;
                    // Key and timestamp values are copied by hand because the read/write round
                    // trip carries only the ordinary properties, not these system ones.
                    le.PartitionKey = lib.PartitionKey;
                    le.Timestamp = lib.Timestamp;

                    ce.Add(le);
                }

                data = ce.AsEnumerable<CounterpartyEntity>();

                if (data != null)
                {
                    if (CounterpartyTitleValue != "" && CounterpartyStatusValue != "")
                    {
                        data = data.Where(s => s.CounterpartyName.Contains(CounterpartyTitleValue) && s.Status.Contains(CounterpartyStatusValue));
                    }
                    else
                    {
                        if (CounterpartyTitleValue != "")
                        {
                            data = data.Where(s => s.CounterpartyName.Any(a => s.CounterpartyName.Contains(CounterpartyTitleValue)));
                        }

                        if (CounterpartyStatusValue != "")
                        {
                            data = data.Where(s => s.Status.Contains(CounterpartyStatusValue));
                        }
                    }
                }

                // Joins the query rows to the copied entities on RowKey, so the caller gets the
                // original row objects limited to those still in data. RowKey is unique within the
                // one partition, so each row appears at most once. ToList materialises the result.
                ieic = (from m in ieic join c in data on m.RowKey equals c.RowKey select m).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ReportManager : GetCounterpartySummary", accountID,
                                LogPriority.High.ToString(), ModuleType.Report.ToString(), LogType.Code.ToString(), filterBy);
            }

            // Returns the joined list on success.
            return ieic;
        }


    }
}
