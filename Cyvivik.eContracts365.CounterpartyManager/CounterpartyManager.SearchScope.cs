/*
 * Filters a counterparty list against one or more search scopes and returns every match found. The
 * scope string is split on '~', and each part selects a group of fields: the counterparty name,
 * the address fields, contact names, or, for any other value, all of these at once. Contact names
 * are loaded through GetCounterpartyContacts and linked to counterparties by matching
 * CounterpartyID to RowKey. MatchExact decides how keywords combine: the first keyword alone, any
 * keyword, or every keyword. Each scope's matches are appended in scope order, so a counterparty
 * found by two scopes appears twice.
 */
using System;
using System.Data;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.ContractManager;
using LinqKit;
using Cyvivik.eContracts365.CacheManager;

namespace Cyvivik.eContracts365.CounterpartyManager
{
    public partial class CounterpartyManager
    {
        /// <summary>
        /// The Counterparty parameter is reused to hold each scope's filter query. The original
        /// input survives only in cp.
        /// </summary>
        private IEnumerable<CounterpartyEntity> SearchScope(IEnumerable<CounterpartyEntity> Counterparty,string searchScope, string[] searchKeyArr, string MatchExact, string searchKeyword ,string accountID)
        {
            // An empty searchScope splits into one empty part. That part falls to the default
            // branch, which searches every field.
            string[] searchArea = searchScope.Split('~');
            // This is materialised once so that every scope filters the full input, not the
            // previous scope's query that Counterparty now holds.
            List<CounterpartyEntity> cp = Counterparty.ToList();

            // The result accumulator. It is never de-duplicated across scopes.
            List<CounterpartyEntity> cpEntity = new List<CounterpartyEntity>();
            foreach (string ss in searchArea)
            {

                switch (ss)
                {
                    case "CounterpartyName":

                        // Exact Keyword uses only the first keyword and lowers both sides. First
                        // throws InvalidOperationException when searchKeyArr is empty.
                        if (MatchExact == "Exact Keyword")
                        {
                            Counterparty = cp.Where(u => u.CounterpartyName.ToLower().Contains(searchKeyArr.First().ToLower()));
                        }
                        else if (MatchExact == "Any Keyword")
                        {
                            // Only the field is lowered here, not the keywords, so matching is
                            // case-insensitive only for keywords already in lowercase. For
                            // example, "Acme Ltd" becomes "acme ltd", which contains "acme" but
                            // not "Acme".
                            Counterparty = cp.Where(u => searchKeyArr.Any(s => u.CounterpartyName.ToLower().Contains(s)));
                        }
                        else if (MatchExact == "All Keyword")
                        {
                            // All over an empty keyword array is true, so with no keywords every
                            // counterparty matches.
                            Counterparty = cp.Where(u => searchKeyArr.All(s => u.CounterpartyName.ToLower().Contains(s)));
                        }

                        // Where is deferred, so Count runs the predicate over cp, and AddRange
                        // runs it again. If MatchExact is none of the three strings, Counterparty
                        // keeps its earlier value. On the first pass that is the whole input, and
                        // on later passes it is the previous scope's query, which is then added
                        // again.
                        if (Counterparty.Count() != 0)
                        {
                            cpEntity.AddRange(Counterparty);
                        }

                        break;
                    case "Location":
                        if (MatchExact == "Exact Keyword")
                        {
                            // A hit in any one of the six address fields is enough. A null field
                            // makes ToLower throw NullReferenceException.
                            Counterparty = cp.Where(u => u.Country.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                                                        u.AddressLine1.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                                                        u.AddressLine2.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                                                        u.City.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                                                        u.State.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                                                        u.Zip.ToLower().Contains(searchKeyArr.First().ToLower()));
                        }
                        else if (MatchExact == "Any Keyword")
                        {
                            Counterparty = cp.Where(u => searchKeyArr.Any(s => u.Country.ToLower().Contains(s) ||
                                                        u.AddressLine1.ToLower().Contains(s) ||
                                                        u.AddressLine2.ToLower().Contains(s) ||
                                                        u.City.ToLower().Contains(s) ||
                                                        u.State.ToLower().Contains(s) ||
                                                        u.Zip.ToLower().Contains(s)));

                        }
                        else if (MatchExact == "All Keyword")
                        {
                            // Each keyword may be found in a different field. For example, the
                            // keywords "paris" and "75001" both match a counterparty with City
                            // "Paris" and Zip "75001".
                            Counterparty = cp.Where(u => searchKeyArr.All(s => u.Country.ToLower().Contains(s) ||
                                                        u.AddressLine1.ToLower().Contains(s) ||
                                                        u.AddressLine2.ToLower().Contains(s) ||
                                                        u.City.ToLower().Contains(s) ||
                                                        u.State.ToLower().Contains(s) ||
                                                        u.Zip.ToLower().Contains(s)));
                        }

                        if (Counterparty.Count() != 0)
                        {
                            cpEntity.AddRange(Counterparty);
                        }

                        break;
                    case "ContactName":

                        if (MatchExact == "Exact Keyword")
                        {

                            // Contacts are fetched for the account only when this scope is used,
                            // and again in each matching branch.
                            IEnumerable<CounterpartyContactEntity> counterpartyContacts = GetCounterpartyContacts(accountID);
                            var CounterpartyIDArr = counterpartyContacts
                                .Where(n => n.ContactName.ToLower().Contains(searchKeyArr.First().ToLower()))
                                .Select(n => n.CounterpartyID).Distinct().ToArray();

                            // This joins contact to counterparty by comparing CounterpartyID with
                            // RowKey. Array Contains is a linear scan for each counterparty.
                            Counterparty = cp.Where(u => CounterpartyIDArr.Contains(u.RowKey));
                        }
                        else if (MatchExact == "Any Keyword")
                        {
                            IEnumerable<CounterpartyContactEntity> counterpartyContacts = GetCounterpartyContacts(accountID);
                            var CounterpartyIDArr = counterpartyContacts.Where(n => searchKeyArr.Any(s => n.ContactName.ToLower().Contains(s)))
                                .Select(n => n.CounterpartyID).Distinct().ToArray();

                            // The result is a counterparty whose contacts include at least one
                            // name holding at least one keyword.
                            Counterparty = cp.Where(u => CounterpartyIDArr.Contains(u.RowKey));

                        }
                        else if (MatchExact == "All Keyword")
                        {
                            IEnumerable<CounterpartyContactEntity> counterpartyContacts = GetCounterpartyContacts(accountID);
                            // A single contact's name must hold every keyword. Keywords spread
                            // across several contacts of the same counterparty do not match.
                            var CounterpartyIDArr = counterpartyContacts.Where(n => searchKeyArr.All(s => n.ContactName.ToLower().Contains(s)))
                                .Select(n => n.CounterpartyID).Distinct().ToArray();

                            Counterparty = cp.Where(u => CounterpartyIDArr.Contains(u.RowKey));
                        }

                        if (Counterparty.Count() != 0)
                        {
                            cpEntity.AddRange(Counterparty);
                        }
                        break;
                    default:

                        // Contacts are fetched before MatchExact is checked, so the lookup runs
                        // even when no branch below applies.
                        IEnumerable<CounterpartyContactEntity> counterpartyIDs = GetCounterpartyContacts(accountID);

                        // This stays null when MatchExact is unrecognised. In that case
                        // Counterparty keeps its earlier value, as described for the name scope.
                        string[] CounterIDArr = null;

                        if (MatchExact == "Any Keyword")
                        {
                            // The Any and All branches here strip spaces from contact names and
                            // fields, but not from keywords. For example, "New York" becomes
                            // "newyork", which matches the keywords "york" and "newyork" but never
                            // "new york".
                            CounterIDArr = counterpartyIDs
                                .Where(n => searchKeyArr.Any(s => n.ContactName.Replace(" ", "").ToLower().Contains(s)))
                                .Select(n => n.CounterpartyID).Distinct().ToArray();

                            // A counterparty qualifies either when some keyword hits any of ten
                            // fields or when one of its contacts matched above.
                            Counterparty = cp.Where(u => searchKeyArr.Any(s => u.CounterpartyName.Replace(" ", "").ToLower().Contains(s) ||
                                u.CounterpartyType.Replace(" ", "").ToLower().Contains(s) ||
                                u.Country.Replace(" ", "").ToLower().Contains(s) ||
                                u.Status.Replace(" ", "").ToLower().Contains(s) ||
                                u.AddressLine1.Replace(" ", "").ToLower().Contains(s) ||
                                u.AddressLine2.Replace(" ", "").ToLower().Contains(s) ||
                                u.City.Replace(" ", "").ToLower().Contains(s) ||
                                u.State.Replace(" ", "").ToLower().Contains(s) ||
                                u.ContactNo.Replace(" ", "").ToLower().Contains(s) ||
                                u.Zip.Replace(" ", "").ToLower().Contains(s)) ||
                                CounterIDArr.Contains(u.RowKey));

                        }
                        else if (MatchExact == "Exact Keyword")
                        {

                            // Exact Keyword in this branch keeps spaces and lowers the first
                            // keyword, unlike the Any and All branches.
                            CounterIDArr = counterpartyIDs
                                .Where(n => n.ContactName.ToLower().Contains(searchKeyArr.First().ToLower()))
                                .Select(n => n.CounterpartyID).Distinct().ToArray();

                            // Status and ContactNo are searched only in this all-fields branch,
                            // not in the named scopes.
                            Counterparty = cp.Where(u => u.CounterpartyName.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                               u.CounterpartyType.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                               u.Country.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                               u.Status.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                               u.AddressLine1.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                               u.AddressLine2.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                               u.City.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                               u.State.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                               u.ContactNo.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                               u.Zip.ToLower().Contains(searchKeyArr.First().ToLower()) ||
                               CounterIDArr.Contains(u.RowKey));

                        }
                        else if (MatchExact == "All Keyword")
                        {

                            CounterIDArr = counterpartyIDs
                                .Where(n => searchKeyArr.All(s => n.ContactName.Replace(" ", "").ToLower().Contains(s)))
                                .Select(n => n.CounterpartyID).Distinct().ToArray();

                            // Every keyword must hit some field, each possibly a different one.
                            // The contact test is applied as a whole, so a contact whose name
                            // holds all keywords is enough on its own.
                            Counterparty = cp.Where(u => searchKeyArr.All(s => u.CounterpartyName.Replace(" ", "").ToLower().Contains(s) ||
                                u.CounterpartyType.Replace(" ", "").ToLower().Contains(s) ||
                                u.Country.Replace(" ", "").ToLower().Contains(s) ||
                                u.Status.Replace(" ", "").ToLower().Contains(s) ||
                                u.AddressLine1.Replace(" ", "").ToLower().Contains(s) ||
                                u.AddressLine2.Replace(" ", "").ToLower().Contains(s) ||
                                u.City.Replace(" ", "").ToLower().Contains(s) ||
                                u.State.Replace(" ", "").ToLower().Contains(s) ||
                                u.ContactNo.Replace(" ", "").ToLower().Contains(s) ||
                                u.Zip.Replace(" ", "").ToLower().Contains(s)) ||
                                CounterIDArr.Contains(u.RowKey));

                        }
                        // As in the other scopes, the predicate runs once for Count and once more
                        // for AddRange.
                        if (Counterparty.Count() != 0)
                        {
                            cpEntity.AddRange(Counterparty);
                        }
                        break;
                }
            }
            // Matches come back in scope order. A counterparty appears once for each scope that
            // found it.
            return cpEntity;
        }
    }
}
