/*
 * Returns an account's counterparties filtered, scoped and sorted for an advanced view. The method
 * loads every counterparty for the account and turns each enabled "default" filter node in the
 * filter XML into a condition. The conditions are OR-ed into one predicate and applied in memory.
 * Matches are projected into CounterpartyEntity objects, narrowed by the view scope taken from the
 * filters ("regional" or "withContract"), and optionally sorted by timestamp or name.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvivik.eContracts365.UtilityManager;
using Microsoft.WindowsAzure.Storage.Blob;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.ContractManager;
using LinqKit;
using System.Linq.Expressions;
using System.Xml;

namespace Cyvivik.eContracts365.CounterpartyManager
{
    public partial class CounterpartyManager
    {
        #region Get Counterparty and related Entities based
        /// <summary>
        /// On any exception the error is logged and the method returns whatever newResult held,
        /// which is null if the failure came before the projection.
        /// </summary>
        public IEnumerable<CounterpartyEntity> GetAdvanceViewCounterparty(string accountID, string businessAreaPath, string userID, string userName, string filterXml, string sortBy, string orderBy, string viewname)
        {
            IEnumerable<CounterpartyEntity> newResult = null;
            IEnumerable<ICounterpartyEntity> counterparty = null;
            try
            {
                counterparty = GetCounterpartiesAll(accountID);
                string viewFor = string.Empty;
                // Each filter adds an alternative with Or, so a row matches when it satisfies any
                // one enabled filter, not all of them.
                var predicate = PredicateBuilder.New<ICounterpartyEntity>();
                if (!string.IsNullOrEmpty(filterXml))
                {
                    XmlDocument filterDoc = new XmlDocument();
                    // Clearing the resolver stops LoadXml from resolving external entities or DTDs
                    // named in the filter XML.
                    filterDoc.XmlResolver = null;
                    filterDoc.LoadXml(filterXml);
                    var filterNode = filterDoc.SelectNodes("//filter");
                    foreach (XmlNode xn in filterNode)
                    {
                        // Child positions are fixed: 0 is the enabled flag, 1 the filter kind, 3
                        // the column, 4 the column type, 5 the value, 6 the criteria and 7 the
                        // view scope. A node with fewer children throws and ends in the catch
                        // block.
                        if (xn.ChildNodes.Item(0).InnerText == "Yes")
                        {
                            if (xn.ChildNodes.Item(1).InnerText == "default")
                            {
                                // These locals are declared inside the loop, so each lambda
                                // captures its own filter's column and value, not the last one's.
                                string columnName = xn.ChildNodes.Item(3).InnerText;
                                string criteria = xn.ChildNodes.Item(6).InnerText;
                                string type = xn.ChildNodes.Item(4).InnerText;
                                string columnValue = xn.ChildNodes.Item(5).InnerText;
                                // Only the scope of the last processed default filter survives,
                                // because each filter overwrites it.
                                viewFor = xn.ChildNodes.Item(7).InnerText;
                                if (criteria != "empty" && criteria != "any" && criteria != "like" && criteria != "notlike")
                                {
                                    // Types outside this list add no condition, and criteria other
                                    // than eq and ne add none for these types.
                                    switch (type)
                                    {
                                        case "Single Line Text":
                                        case "Choice":
                                        case "Lookup":
                                        case "User":
                                        case "Yes/No":
                                        case "Multi Line Text":
                                        case "Taxonomy":
                                        case "Custom Lookup":
                                        case "Standard Lookup":
                                        case "Multi- Choice (Dropdown)":
                                            if (criteria == "eq")
                                            {
                                                // Stored values are split on ';' and filter values
                                                // on ','. Both sides are trimmed and lower-cased.
                                                // For example, stored "Vendor; Partner" against
                                                // "partner,Client" intersects on "partner", so the
                                                // row matches.
                                                predicate = predicate.Or(p => p.Keys.Contains(columnName) && p[columnName].StringValue.Split(';').Select(s => s.Trim().ToLower()).Intersect(columnValue.Split(',').Select(r => r.Trim().ToLower())).Count() > 0);
                                            }
                                            else if (criteria == "ne")
                                            {
                                                // Rows without the column fail this condition too,
                                                // because the key check comes first.
                                                predicate = predicate.Or(p => p.Keys.Contains(columnName) && !(p[columnName].StringValue.Split(';').Select(s => s.Trim().ToLower()).Intersect(columnValue.Split(',').Select(r => r.Trim().ToLower())).Count() > 0));
                                            }
                                            break;
                                    }
                                }
                                else if (criteria == "empty")
                                {
                                    // Only rows that have the column can match, so a missing
                                    // property counts neither as empty nor as any.
                                    predicate = predicate.Or(p => p.Keys.Contains(columnName) && String.IsNullOrEmpty(p[columnName].StringValue));
                                }
                                else if (criteria == "any")
                                {
                                    predicate = predicate.Or(p => p.Keys.Contains(columnName) && !String.IsNullOrEmpty(p[columnName].StringValue));
                                }
                                else if (criteria == "like")
                                {
                                    string[] columnValueArr = null;
                                    columnValueArr = columnValue.Split(',').Select(s => s.ToLower()).ToArray();
                                    if (columnValueArr != null)
                                    {
                                        // This is a case-insensitive substring match against any
                                        // comma-separated term: stored "Acme Ltd" matches
                                        // "ltd,foo".
                                        predicate = predicate.Or(p => p.Keys.Contains(columnName) && columnValueArr.Any(val => p[columnName].StringValue.Trim().ToLower().Contains(val.Trim().ToLower())));
                                    }
                                    else
                                    {
                                        predicate = predicate.Or(p => p.Keys.Contains(columnName) && p[columnName].StringValue.Trim().ToLower().Contains(columnValue.Trim().ToLower()));
                                    }
                                }
                                else if (criteria == "notlike")
                                {
                                    string[] excludedValueArr = null;
                                    excludedValueArr = columnValue.Split(',').Select(s => s.ToLower()).ToArray();
                                    if (excludedValueArr != null)
                                    {
                                        // The row is kept only when none of the comma-separated
                                        // terms appears as a substring of the stored value.
                                        predicate = predicate.Or(p => p.Keys.Contains(columnName) && !excludedValueArr.Any(val => p[columnName].StringValue.Trim().ToLower().Contains(val.Trim().ToLower())));
                                    }
                                    else
                                    {
                                        predicate = predicate.Or(p => p.Keys.Contains(columnName) && !(p[columnName].StringValue.Trim().ToLower().Contains(columnValue.Trim().ToLower())));
                                    }
                                }
                            }
                        }
                    }
                }
                // The filter is applied only when at least one condition was added; otherwise
                // every counterparty passes through.
                if (predicate.IsStarted)
                    counterparty = counterparty.AsQueryable().Where(predicate);
                // A missing property becomes an empty string, so later comparisons on these fields
                // never see null. ToList materialises the filtered set here.
                newResult = counterparty.Select(c => new CounterpartyEntity
                {
                    RowKey = c.RowKey,
                    CounterpartyName = c.ContainsKey("CounterpartyName") ? c["CounterpartyName"].StringValue : "",
                    CounterpartyType = c.ContainsKey("CounterpartyType") ? c["CounterpartyType"].StringValue : "",
                    Status = c.ContainsKey("Status") ? c["Status"].StringValue : "",
                    BusinessAreasPath = c.ContainsKey("BusinessAreasPath") ? c["BusinessAreasPath"].StringValue : "",
                    IsGlobal = c.ContainsKey("IsGlobal") ? c["IsGlobal"].StringValue : "",
                    Timestamp = c.Timestamp
                }).ToList();
                if (viewFor == "regional")
                {
                    // Regional scope keeps non-global rows whose business area path begins with
                    // the caller's path.
                    newResult = newResult.Where(c => c.IsGlobal == "No" && c.BusinessAreasPath.StartsWith(businessAreaPath)).ToList();
                }
                else if (viewFor == "withContract")
                {
                    ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
                    // Contracts are fetched for the business area with empty values for the last
                    // two arguments, and those without a Created date are dropped before ordering.
                    IEnumerable<ContractsEntity> contracts = objContractManager.GetContractsByBusinessAreaPathOrUser(accountID, businessAreaPath, "", "");
                    contracts = contracts.Where(c => c.Created != null);
                    string[] cps = contracts.OrderByDescending(c => c.Created).Select(c => c.Counterparty).ToArray();
                    // A contract's Counterparty field can hold several names separated by ';'.
                    // Joining and re-splitting flattens them into one list, newest contract first.
                    string[] cpbyname = String.Join(";", cps).Split(';');
                    // Blank entries are removed, names are trimmed, and the first ten distinct
                    // names are kept. Distinct keeps first occurrences, so contracts "A;B", "B",
                    // "C" give A, B, C.
                    cpbyname = cpbyname.Where(n => !(string.IsNullOrEmpty(n.Trim()))).Select(n => n.Trim()).Distinct().Take(10).ToArray();
                    List<CounterpartyEntity> lstcpe = new List<CounterpartyEntity>();
                    CounterpartyEntity objCounterpartyEntity = null;
                    foreach (string cpn in cpbyname)
                    {
                        // The exact, case-sensitive name match keeps the recent-contract order.
                        // Names with no matching counterparty are skipped, so fewer than ten rows
                        // can come back.
                        objCounterpartyEntity = newResult.FirstOrDefault(a => a.CounterpartyName == cpn);
                        if (objCounterpartyEntity != null)
                            lstcpe.Add(objCounterpartyEntity);
                    }
                    newResult = lstcpe;
                }

                if (!string.IsNullOrEmpty(sortBy))
                {
                    if (string.IsNullOrEmpty(orderBy))
                    {
                        // A missing direction defaults to ascending. Any value other than "ASC"
                        // sorts descending.
                        orderBy = "ASC";
                    }

                    // An unrecognised sort column leaves the current order. The sorted sequence is
                    // deferred and is evaluated when the caller enumerates it.
                    switch (sortBy)
                    {
                        case "Timestamp":
                            if (orderBy == "ASC")
                                newResult = newResult.OrderBy(lt => lt.Timestamp);
                            else
                                newResult = newResult.OrderByDescending(lt => lt.Timestamp);
                            break;

                        case "CounterpartyName":
                            if (orderBy == "ASC")
                                newResult = newResult.OrderBy(lt => lt.CounterpartyName);
                            else
                                newResult = newResult.OrderByDescending(lt => lt.CounterpartyName);
                            break;

                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    // The shared logger field is created lazily on the first error and then
                    // reused.
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The parameter array records the request context, with an empty string in the
                // third slot, alongside the account, high priority, counterparty module and catch
                // type.
                objErrorLog.LogError(ex, "CounterpartyManager : GetAdvanceViewCounterparty", accountID, LogPriority.High.ToString(),
                    ModuleType.Counterparty.ToString(), LogType.Catch.ToString(), new string[]{
                    businessAreaPath,
                    userID,
                    "",
                    filterXml,
                    sortBy,
                    orderBy
                });
            }

            return newResult;
        }
        #endregion
    }
}
