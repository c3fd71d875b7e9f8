/*
 * Filters contracts by keyword, either over a caller-chosen set of named table properties or over
 * a fixed list of contract fields. A '~'-separated scope selects the first mode, where a LinqKit
 * predicate is run against the dictionary-style entities in icontracts and each match is copied
 * into a new ContractsEntity. With no usable scope, the comma-separated keyword is re-parsed and
 * matched against the typed contracts. The "Exact Keyword", "Any Keyword" and "All Keyword" modes
 * decide which keywords must match. Any exception is logged through the shared objErrorLog field
 * and the contracts argument is returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.CacheManager;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.ErrorLogManager;

using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Cyvivik.eContracts365.General;
using LinqKit;
using System.Linq.Expressions;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {
        /// <summary>
        /// Returns either the scoped matches or the filtered contracts; an unknown MatchExact value
        /// leaves contracts as passed.
        /// </summary>
        private IEnumerable<ContractsEntity> ISearchScope(string searchScope, string searchKeyword,string MatchExact, List<string> searchKeyArr, IEnumerable<IContractsEntity> icontracts, IEnumerable<ContractsEntity> contracts)
        {
            try
            {
                // Clauses are combined with Or, so an entity matches when any one scope field
                // satisfies its clause.
                var predicate = PredicateBuilder.New<IContractsEntity>();
                var searchScopeArr = searchScope.Split('~').ToList();
                IEnumerable<IContractsEntity> iamendment = null;
                List<ContractsEntity> lamendment = new List<ContractsEntity>();
                // "Amendments" is removed before the count check, so a scope of only "Amendments"
                // falls through to the field-list search below.
                searchScopeArr = searchScopeArr.Where(c => c != "Amendments").ToList();
                if (!string.IsNullOrEmpty(searchScope) && searchScopeArr.Count > 0)
                {
                    // Each iteration captures its own sc, so every clause tests a different
                    // property name.
                    foreach (string sc in searchScopeArr)
                    {
                        switch (MatchExact)
                        {                        
                            case "Exact Keyword":
                                // Only the first keyword is used, so an empty searchKeyArr throws
                                // here when the predicate is evaluated, and the catch returns
                                // contracts unfiltered.
                                predicate = predicate.Or(p => p.ContainsKey(sc) && p[sc].StringValue.ToLower().Contains(searchKeyArr.First().ToLower()));
                                break;
                            case "Any Keyword":
                                predicate = predicate.Or(p => p.ContainsKey(sc) && searchKeyArr.Any(s => p[sc].StringValue.ToLower().Contains(s.ToLower())));
                                break;
                            case "All Keyword":
                                // Unlike the field-list "All Keyword" search, every keyword must
                                // appear within this one property, e.g. keywords "north" and
                                // "lease" both inside Region.
                                predicate = predicate.Or(p => p.ContainsKey(sc) && searchKeyArr.All(s => p[sc].StringValue.ToLower().Contains(s.ToLower())));
                                break;
                        }
                    }
                    // The query is lazy and runs only when the loop below enumerates it.
                    iamendment = icontracts.Where(predicate);

                    if (iamendment != null)
                    {
                        OperationContext op = new OperationContext();
                        // Each match is rebuilt as a ContractsEntity so the result has the same
                        // type as the other branch; the keys and Timestamp are set here and the
                        // remaining properties are read from the entity's dictionary by
                        // ReadEntity.
                        foreach (IContractsEntity am in iamendment)
                        {
                            ContractsEntity a = new ContractsEntity();
                            a.RowKey = am.RowKey;
                            a.PartitionKey = am.PartitionKey;
                            a.Timestamp = am.Timestamp;
                            a.ReadEntity(am, op);

                            lamendment.Add(a);
                        }
                    }

                    return lamendment; // return the final search result 
                }
                else
                {
                    // In this branch the passed searchKeyArr is ignored and rebuilt from
                    // searchKeyword.
                    searchKeyArr = searchKeyword.Split(',').ToList(); // split search-key as per string matching comparison
                    // Blank entries are dropped, text after the last ':' is kept and lowercased,
                    // and duplicates are removed, e.g. "status: Active, north,,Active" becomes
                    // ["active", "north"].
                    searchKeyArr = searchKeyArr.Where(n => !string.IsNullOrEmpty(n.Trim())).Select(n => n.Split(':').Last().Trim().ToLower()).Distinct().ToList();
                    if (MatchExact == "Any Keyword")
                    {
                        // A contract is kept if at least one keyword occurs in at least one of the
                        // 25 listed fields; a null field throws, which the catch turns into an
                        // unfiltered result.
                        contracts = contracts.Where(p => searchKeyArr.Any(s => p.ContractIdGenerated.ToLower().Contains(s) || p.Summary.ToLower().Contains(s) || p.ContractNumber.ToLower().Contains(s) ||
                p.Description.ToLower().Contains(s) || p.ContractingParty.ToLower().Contains(s) || p.Counterparty.ToLower().Contains(s) || p.Source.ToLower().Contains(s) ||
                p.Department.ToLower().Contains(s) || p.Owner.ToLower().Contains(s) || p.Status.ToLower().Contains(s) || p.ContractExecution.ToLower().Contains(s) ||
                p.ContractType.ToLower().Contains(s) || p.ContractValue.ToString().ToLower().Contains(s) || p.Role.ToLower().Contains(s) || p.Region.ToLower().Contains(s) ||
                p.Sowref.ToLower().Contains(s) || p.OSow.ToLower().Contains(s) || p.VendorCode.ToLower().Contains(s) || p.Sector.ToLower().Contains(s) ||
                p.Parent.ToLower().Contains(s) || p.VersionNo.ToLower().Contains(s) || p.AmendmentIds.ToLower().Contains(s) || p.Zone.ToLower().Contains(s) ||
                p.Renewal.ToLower().Contains(s) || p.ValueUnits.ToLower().Contains(s))).ToList();
                    }
                    else if (MatchExact == "Exact Keyword")
                    {
                        // Only the first parsed keyword is matched; if parsing left no keywords,
                        // First throws and the catch returns contracts unfiltered.
                        contracts = contracts.Where(p => p.ContractIdGenerated.ToLower().Contains(searchKeyArr.First().ToLower()) || p.Summary.ToLower().Contains(searchKeyArr.First().ToLower()) || p.ContractNumber.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                p.Description.ToLower().Contains(searchKeyArr.First().ToLower()) || p.ContractingParty.ToLower().Contains(searchKeyArr.First().ToLower()) || p.Counterparty.ToLower().Contains(searchKeyArr.First().ToLower()) || p.Source.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                p.Department.ToLower().Contains(searchKeyArr.First().ToLower()) || p.Owner.ToLower().Contains(searchKeyArr.First().ToLower()) || p.Status.ToLower().Contains(searchKeyArr.First().ToLower()) || p.ContractExecution.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                p.ContractType.ToLower().Contains(searchKeyArr.First().ToLower()) || p.ContractValue.ToString().ToLower().Contains(searchKeyArr.First().ToLower()) || p.Role.ToLower().Contains(searchKeyArr.First().ToLower()) || p.Region.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                p.Sowref.ToLower().Contains(searchKeyArr.First().ToLower()) || p.OSow.ToLower().Contains(searchKeyArr.First().ToLower()) || p.VendorCode.ToLower().Contains(searchKeyArr.First().ToLower()) || p.Sector.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                p.Parent.ToLower().Contains(searchKeyArr.First().ToLower()) || p.VersionNo.ToLower().Contains(searchKeyArr.First().ToLower()) || p.AmendmentIds.ToLower().Contains(searchKeyArr.First().ToLower()) || p.Zone.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                p.Renewal.ToLower().Contains(searchKeyArr.First().ToLower()) || p.ValueUnits.ToLower().Contains(searchKeyArr.First().ToLower())).ToList();
                    }
                    else if (MatchExact == "All Keyword")
                    {
                        // Each keyword must occur somewhere, but different keywords may match
                        // different fields; an empty keyword list keeps every contract because All
                        // is true on an empty list.
                        contracts = contracts.Where(p => searchKeyArr.All(s => p.ContractIdGenerated.ToLower().Contains(s) || p.Summary.ToLower().Contains(s) || p.ContractNumber.ToLower().Contains(s) ||
                p.Description.ToLower().Contains(s) || p.ContractingParty.ToLower().Contains(s) || p.Counterparty.ToLower().Contains(s) || p.Source.ToLower().Contains(s) ||
                p.Department.ToLower().Contains(s) || p.Owner.ToLower().Contains(s) || p.Status.ToLower().Contains(s) || p.ContractExecution.ToLower().Contains(s) ||
                p.ContractType.ToLower().Contains(s) || p.ContractValue.ToString().ToLower().Contains(s) || p.Role.ToLower().Contains(s) || p.Region.ToLower().Contains(s) ||
                p.Sowref.ToLower().Contains(s) || p.OSow.ToLower().Contains(s) || p.VendorCode.ToLower().Contains(s) || p.Sector.ToLower().Contains(s) ||
                p.Parent.ToLower().Contains(s) || p.VersionNo.ToLower().Contains(s) || p.AmendmentIds.ToLower().Contains(s) || p.Zone.ToLower().Contains(s) ||
                p.Renewal.ToLower().Contains(s) || p.ValueUnits.ToLower().Contains(s))).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                // The logger is created on first failure and then kept in the field for later
                // calls.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : ISearchScope", "", LogPriority.Medium.ToString(), ModuleType.Contract.ToString(), LogType.Error.ToString(), new string[] { "", "", "", "", searchKeyword });
            }
            // After an exception, contracts still holds the value passed in, because the
            // assignment above happens only after ToList finishes.
            return contracts;
        }
    }
}
