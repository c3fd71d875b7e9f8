/*
 * Builds a filtered list of one account's contracts for a report: it reads the account's cached
 * contract entities, keeps eight working statuses and an optional business area, then applies a
 * semicolon-separated filter string column by column. Filters on typed fields (recycle bin, draft,
 * duration, labels) and the optional per-user permission check run on ContractsEntity copies of
 * the survivors. A final RowKey join maps those copies back to the cached entities that are
 * returned. Any exception is logged through the class's shared objErrorLog field and yields an
 * empty list.
 */
using System;
using System.Collections.Generic;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Linq;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.CacheManager;
using Microsoft.WindowsAzure.Storage;

namespace Cyvivik.eContracts365.ReportManager
{
    public partial class ReportManager
    {
        /// <summary>
        /// Gets contracts using Linq Where queries
        /// </summary>
        public IEnumerable<IContractsEntity> GetUntendedContractSummary(string accountID, string businessAreaPath, string userID, string filterBy)
        {
            // results holds typed ContractsEntity copies used for property-based filters; retVals
            // holds the cache's entities, is narrowed step by step, and is what the method
            // returns.
            IEnumerable<ContractsEntity> results = null;
            IEnumerable<IContractsEntity> retVals = null;
            try
            {
                ContractCache _cont = new ContractCache();
                // All later filters narrow this one collection read from the account's cache.
                retVals = _cont.GetIContractCache(accountID);
                DateTime dateVal = DateTime.Now;
                // Only these eight status strings count, compared exactly and case-sensitively; a
                // later Status filter can only narrow within them because this filter has already
                // run.
                string[] valueArr = { "New", "Drafting", "Awaiting Review", "Reviewed", "Awaiting Approval", "Approved", "In Negotiation", "Negotiation Complete" };
                // ToList evaluates the filter now, so later filter branches that replace valueArr
                // cannot change this status test.
                retVals = retVals.Where(x => valueArr.Contains(x["Status"].StringValue)).ToList();

                // Empty or "All" means no business-area filter; otherwise BusinessAreaPath must
                // match exactly, and entities without that key are dropped.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                    retVals = retVals.Where(x => x.ContainsKey("BusinessAreaPath") && x["BusinessAreaPath"].StringValue == businessAreaPath);

                // The duration code and the label list are only gathered while parsing filterBy;
                // they are applied later to the typed copies.
                string durationType = string.Empty;
                bool isLabel = false;
                List<string> LabelsLt = new List<string>();

                List<string> lsLabel = new List<string>();

                // filterBy has the form column:value~value;column:value. For example,
                // "Status:New~Drafting;Signees:a~b" gives two items, and the first yields column
                // Status with values New and Drafting; only the text after the last colon is used
                // as the value list.
                if (!string.IsNullOrEmpty(filterBy))
                {
                    foreach (string item in filterBy.Split(';'))
                    {
                        var columnName = item.Split(':').First();
                        foreach (var val in item.Split(':').Last().Split('~'))
                        {
                            // Empty values, such as those from a trailing tilde, are skipped; most
                            // branches handle the whole value list at once and then break out of
                            // the value loop.
                            if (!String.IsNullOrEmpty(val))
                            {
                                // Any column other than the three listed whose value contains " to
                                // " is treated as a MM/dd/yyyy date range; because of the break,
                                // only the first such value is used.
                                if (columnName != "Status" && columnName != "BusinessAreaPath" && columnName != "UntendedTerm" && val.Contains(" to "))
                                {
                                    string dates = val;
                                    string[] arr = dates.Split(new[] { " to " }, StringSplitOptions.RemoveEmptyEntries);
                                    DateTime fromDate;
                                    DateTime toDate;
                                    // If a bound fails to parse, TryParseExact leaves it at
                                    // DateTime.MinValue, so a bad from-date opens the lower end
                                    // and a bad to-date excludes every row.
                                    DateTime.TryParseExact(arr[0], "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out fromDate);
                                    DateTime.TryParseExact(arr[1], "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out toDate);
                                    DateTime rowDate;
                                    // Both ends are inclusive and compared by date only; rows
                                    // whose value is missing or does not parse as a date are
                                    // removed.
                                    retVals = retVals.Where(x => x.ContainsKey(columnName) && DateTime.TryParse(x[columnName].StringValue, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out rowDate) && rowDate.Date >= fromDate.Date && rowDate.Date <= toDate.Date).ToList();
                                    break;
                                }
                                else if (columnName == "Labels")
                                {
                                    isLabel = true;
                                    // Labels are trimmed and lower-cased here and later matched
                                    // against the typed Labels field, so the match ignores case.
                                    LabelsLt.AddRange(item.Split(':').Last().Split('~').Where(x => !string.IsNullOrEmpty(x)).Select(x => x.Trim().ToLower()).ToList());
                                    break;
                                }
                                else if (columnName == "ContractValue")
                                {
                                    string[] arrVal = item.Split(':').Last().Split('~');
                                    if (arrVal.Length == 2)
                                    {
                                        double fromVal = Convert.ToDouble(arrVal[0]);
                                        double toVal = Convert.ToDouble(arrVal[1]);
                                        double DoubleVal = 0;
                                        retVals = retVals.Where(x => x.ContainsKey("ContractValue") && (double.TryParse(x["ContractValue"].StringValue, out DoubleVal) && DoubleVal >= fromVal && DoubleVal <= toVal)).ToList();
                                    }
                                }
                                else if (columnName == "Duration")
                                {
                                    string[] arrVal = item.Split(':').Last().Split('~');
                                    // Only the first value is kept as the duration code; the
                                    // duration filter runs after conversion because it needs typed
                                    // StartDate and EndDate.
                                    durationType = arrVal[0];
                                }
                                else if (columnName == "UntendedTerm")
                                {
                                    // The code is the whole value text: 1 keeps entities whose
                                    // Labels property is null, 2 keeps those with an empty Labels
                                    // value, and 3 keeps those with no EndDate; other codes filter
                                    // nothing.
                                    switch (item.Split(':').Last())
                                    {
                                        case "1":
                                            retVals = retVals.Where(x => x["Labels"] == null).ToList();
                                            break;
                                        case "2":
                                            retVals = retVals.Where(x => x["Labels"] != null && (x["Labels"].StringValue == "" || x["Labels"].StringValue == null)).ToList();
                                            break;
                                        case "3":
                                            retVals = retVals.Where(x => x["EndDate"] == null).ToList();
                                            break;
                                    }
                                }
                                else if (columnName == "Status" && val != "All" && val != "0")
                                {
                                    // valueArr is reused here, which is why each filter in this
                                    // loop calls ToList before the array is replaced.
                                    valueArr = item.Split(':').Last().Split('~');
                                    retVals = retVals.Where(x => x.ContainsKey("Status") && valueArr.Contains(x["Status"].StringValue)).ToList();
                                    break;
                                }
                                else if (columnName == "CompanyProfile" && val != "All" && val != "0")
                                {
                                    valueArr = item.Split(':').Last().Split('~');
                                    valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray();
                                    // The entity field is split on commas, and the contract is
                                    // kept when at least one entry equals a trimmed filter value;
                                    // with filter "a~b" and field "b,c" the intersection is {b},
                                    // so the contract stays.
                                    retVals = retVals.Where(x => x.ContainsKey("CompanyProfile") && Convert.ToString(valueArr.Intersect(x["CompanyProfile"].StringValue.Split(',')).Count()) != "0").ToList();
                                    break;
                                }
                                else if (columnName == "Approvers" && val != "All" && val != "0")
                                {
                                    // Approvers, Reviewers and Signees use the same
                                    // at-least-one-match rule as CompanyProfile, each on its own
                                    // field.
                                    valueArr = item.Split(':').Last().Split('~');
                                    valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray();
                                    retVals = retVals.Where(x => x.ContainsKey("Approvers") && Convert.ToString(valueArr.Intersect(x["Approvers"].StringValue.Split(',')).Count()) != "0").ToList();
                                    break;
                                }
                                else if (columnName == "Reviewers" && val != "All" && val != "0")
                                {
                                    valueArr = item.Split(':').Last().Split('~');
                                    valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray();
                                    retVals = retVals.Where(x => x.ContainsKey("Reviewers") && Convert.ToString(valueArr.Intersect(x["Reviewers"].StringValue.Split(',')).Count()) != "0").ToList();
                                    break;
                                }
                                else if (columnName == "Signees" && val != "All" && val != "0")
                                {
                                    valueArr = item.Split(':').Last().Split('~');
                                    valueArr = valueArr.Where(DX => !string.IsNullOrEmpty(DX)).Select(DT => DT.Trim()).ToArray();
                                    retVals = retVals.Where(x => x.ContainsKey("Signees") && Convert.ToString(valueArr.Intersect(x["Signees"].StringValue.Split(',')).Count()) != "0").ToList();
                                    break;
                                }
                                else if ((columnName == "Status" || columnName == "CompanyProfile" || columnName == "Approvers" || columnName == "Reviewers" || columnName == "Signees") && (val == "All" || val == "0"))
                                {
                                    break;
                                }
                                else
                                {
                                    // Any other column, including BusinessAreaPath and date
                                    // columns without a range, needs an exact match with one of
                                    // the listed values.
                                    valueArr = item.Split(':').Last().Split('~');
                                    retVals = retVals.Where(x => x.ContainsKey(columnName) && valueArr.Contains(x[columnName].StringValue)).ToList();
                                    break;
                                }
                            }
                        }
                    }
                }

                //contractEntity
                var contractEntities = new List<ContractsEntity>();
                // WriteEntity and ReadEntity take an OperationContext; this one instance is shared
                // by all conversions.
                OperationContext oper = new OperationContext();
                foreach (var r in retVals)
                {
                    var e = new ContractsEntity();
                    // Round-tripping through the property dictionary copies the stored properties
                    // into the typed class; PartitionKey, RowKey and Timestamp are not part of
                    // that dictionary, so they are copied afterwards.
                    e.ReadEntity(r.WriteEntity(oper), oper);
                    // RowKey must be set because the final join matches on it.
                    e.RowKey = r.RowKey;
                    e.PartitionKey = r.PartitionKey;
                    e.Timestamp = r.Timestamp;
                    contractEntities.Add(e);
                }

                results = contractEntities.AsEnumerable();
                // Recycled and draft contracts are excluded; any value other than exactly "Yes"
                // keeps the contract.
                results = results.Where(contract => contract.InRecycleBin != "Yes" && contract.IsDraft != "Yes");

                // Codes compare EndDate minus StartDate in days: 1 up to 180, 2 up to 365, 3 under
                // 1095, 4 under 1825, and 5 over 1825. Codes 1 to 5 drop contracts missing either
                // date, and 6 keeps only contracts without an EndDate. A contract running 400 days
                // passes codes 3 and 4 but not 1, 2 or 5.
                switch (durationType)
                {
                    case "1":
                        results = results.Where(contract => contract.StartDate.HasValue && contract.EndDate.HasValue);
                        results = results.Where(contract => (contract.EndDate.Value.Subtract(contract.StartDate.Value).TotalDays <= 180));
                        break;
                    case "2":
                        results = results.Where(contract => contract.StartDate.HasValue && contract.EndDate.HasValue);
                        results = results.Where(contract => (contract.EndDate.Value.Subtract(contract.StartDate.Value).TotalDays <= 365));
                        break;
                    case "3":
                        results = results.Where(contract => contract.StartDate.HasValue && contract.EndDate.HasValue);
                        results = results.Where(contract => (contract.EndDate.Value.Subtract(contract.StartDate.Value).TotalDays < 1095));
                        break;
                    case "4":
                        results = results.Where(contract => contract.StartDate.HasValue && contract.EndDate.HasValue);
                        results = results.Where(contract => (contract.EndDate.Value.Subtract(contract.StartDate.Value).TotalDays < 1825));
                        break;
                    case "5":
                        results = results.Where(contract => contract.StartDate.HasValue && contract.EndDate.HasValue);
                        results = results.Where(contract => (contract.EndDate.Value.Subtract(contract.StartDate.Value).TotalDays > 1825));
                        break;
                    case "6":
                        results = results.Where(contract => (!contract.EndDate.HasValue));
                        break;
                }

                // A contract is kept when any of its comma-separated labels, trimmed and
                // lower-cased, equals a collected label; contracts with null Labels are dropped.
                if (isLabel)
                {
                    results = results.Where(x =>
                            x.Labels != null && x.Labels.Split(',').ToList().Where(y => !string.IsNullOrEmpty(y)).Select(y => y.Trim().ToLower()).Intersect(LabelsLt).Any()
                        );
                }
                // With no userID, permission filtering is skipped entirely.
                if (!string.IsNullOrEmpty(userID))
                    results = GetContractsByPermission(accountID, userID, results);


                // The join maps the typed survivors back to the original cache entities by RowKey,
                // keeping retVals order, so the caller gets IContractsEntity objects. ToList also
                // forces all deferred filters to run here, inside the try.
                retVals = retVals.Join(results, m => m.RowKey, c => c.RowKey, (m, c) => m).ToList();



            }
            catch (Exception ex)
            {
                // On any failure the error is logged and an empty list is returned.
                retVals = new List<IContractsEntity>();
                // objErrorLog is a field of the class and is created only on first use.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The call's inputs are passed along so the logged entry shows which account,
                // area, user and filter failed.
                objErrorLog.LogError(ex, "ReportManager : GetUntendedContractSummary", accountID, LogPriority.High.ToString(), ModuleType.Rest.ToString(), LogType.Api.ToString(), businessAreaPath, userID, filterBy);
            }
            return retVals;
        }
    }
}
