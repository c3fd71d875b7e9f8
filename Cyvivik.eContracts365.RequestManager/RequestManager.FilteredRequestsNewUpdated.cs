/*
 * Builds the list of contract requests for one account by combining a server-side table filter
 * with a chain of in-memory filters, then sorting the result. The table filter always scopes to
 * the account's partition key. It ANDs that with conditions parsed from the custom query string:
 * values for one key are ORed, and different keys are ANDed. The returned entities are then
 * narrowed in memory by view tab, search keyword, the other-query rules, business area or user
 * participation, and permission, before optional sorting. The lazily created storage handler and
 * error logger fields are shared with the rest of the class. Any exception is logged, and the
 * method returns null instead of a list.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using LinqKit;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Cyvivik.eContracts365.RequestManager
{
    public partial class RequestManager
    {
        #region Public Method

        /// <summary>
        /// This method is used to get the filtered list of request based on
        /// different parameter.
        /// </summary>
        /// <param name="accountid">Specify in which account to get request.</param>
        /// <param name="UserID">Specify the user who has logged in so that
        /// user permission can be applied.</param>
        /// <param name="UserName">Specify the user who has logged in so that
        /// the request can be filtered according to user user participation.</param>
        /// <param name="businessAreaName">Specify the name of business Area 
        /// so the request can be filtered by Business Area.</param>
        /// <param name="contractAreaName"> Specify the name of contract Area 
        /// so the request can be filtered by Contract Area.</param>
        /// <param name="BusinessAreaLocation">Specify the location of 
        /// Business Area so the  request can be filtered by it.</param>
        /// <param name="searchkeyword"> Specify the search keyword applied
        /// in the search</param>
        /// <param name="customquery"> Specify the selected filter so the request
        /// can be filtered by this parameter.</param>
        /// <param name="otherquery">Specify the filter applied by other user
        /// to the users request so the request can be filtered by this parameter.</param>
        /// <param name="sortbyfield"> Specify the field by which request will
        /// sorted.</param>
        /// <param name="orderby">Specify the order for request.</param>
        /// <param name="viewName">Specify the view as different tabs on Request page.</param>
        /// <returns>Returns the filtered list of request.</returns>
        public IEnumerable<RequestEntity> GetFilteredRequestsNewUpdated(string accountid, string UserID, string UserName, string businessAreaName,
            string contractAreaName, string BusinessAreaLocation, string searchkeyword, string customquery, string otherquery, string sortbyfield,
            string orderby, string viewName)
        {
            // Stays null until the query runs; the catch block returns null, so callers must treat
            // null as failure rather than as an empty result.
            IEnumerable<RequestEntity> Tablerequest = null;

            try
            {
                // The shared storage handler is created on first use and reused by later calls on
                // the same instance.
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                // CreateIfNotExists lets the first call on a storage account with no "Requests"
                // table return an empty sequence instead of failing on a missing table.
                var table = objTableStorage.GetTableReference("Requests");
                table.CreateIfNotExists();

                // Rows are partitioned by account id, so this condition keeps every query inside
                // one account; it is always the first operand of the final filter.
                string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountid);
                // query collects the OR group for the key currently being parsed; querypass ends
                // up as the complete filter string sent to the table.
                string query = string.Empty;
                string querypass = string.Empty;

                List<string> fstr = new List<string>();
                // A custom query segment whose key is one of these names adds no server-side
                // condition at all; the loop skips it entirely.
                var lstmail = new List<string>
                                      {
                                          "ContractManagers",
                                          "BusinessOwners",
                                          "CreatedBy",
                                          "Approvers",
                                          "Reviewers",
                                          "Signees"
                                      };

                // It is used to apply the customquery filter if it is specified.
                if (!string.IsNullOrEmpty(customquery))
                {
                    // Segments are separated by ';' and each has the form "Key:v1,v2". For
                    // example, "Status:Active,Closed;RequestType:NDA" becomes (Status eq 'Active'
                    // or Status eq 'Closed') and (RequestType eq 'NDA').
                    var queryitems = customquery.Split(';');
                    var tempquerypass = string.Empty;
                    foreach (var quer in queryitems)
                    {
                        // First() takes the text before the first colon and Last() takes the text
                        // after the last one, so a segment with no colon uses the whole segment as
                        // both key and value.
                        var key = quer.Split(':').First();
                        if (lstmail.Contains(key))
                            continue;

                        // The value list is split on commas, and the empty check below drops blank
                        // entries, so "Status:Active," yields only one condition.
                        var values = quer.Split(':').Last().Split(',');
                        foreach (var value in values)
                        {
                            if (string.IsNullOrEmpty(value))
                                continue;

                            // An empty query means this is the first usable value for the key;
                            // each later value is ORed onto it in the else branch.
                            if (string.IsNullOrEmpty(query))
                            {
                                // For the two date keys, the values are relative windows measured
                                // from the current local time, not literal dates.
                                if ((key == "RenewalDate") || (key == "ExpiryDate"))
                                {
                                    DateTime dt = new DateTime();
                                    // "90 daysgt" keeps rows whose date falls more than 90 days
                                    // after now.
                                    if (value == "90 daysgt")
                                    {
                                        dt = DateTime.Now.AddDays(90);
                                        query = TableQuery.GenerateFilterConditionForDate(key, QueryComparisons.GreaterThan, dt);
                                    }
                                    else if (value == "Overdue")
                                    {

                                        // "Overdue" keeps rows whose date is already before now.
                                        query = TableQuery.GenerateFilterConditionForDate(key, QueryComparisons.LessThan, DateTime.Now);
                                    }
                                    else if (value == "Overdue / Expired")
                                    {

                                        // This value tests the Status column for "Expired" and
                                        // ignores the date key itself.
                                        query = TableQuery.GenerateFilterCondition("Status", QueryComparisons.Equal, "Expired");
                                    }
                                    else
                                    {
                                        dt = DateTime.Now.AddDays(Convert.ToDouble(value));
                                        query = TableQuery.GenerateFilterConditionForDate(key, QueryComparisons.LessThan, dt);
                                        query = TableQuery.CombineFilters(query, TableOperators.And,
                                            TableQuery.GenerateFilterConditionForDate(key, QueryComparisons.GreaterThan, DateTime.Now));
                                    }
                                }
                                else
                                    query = TableQuery.GenerateFilterCondition(key, QueryComparisons.Equal, value);
                            }
                            else
                            {
                                // These are the same four date cases, but each result is ORed onto
                                // the conditions already built for this key. For example,
                                // "ExpiryDate:Overdue,30" gives (ExpiryDate lt now) or (ExpiryDate
                                // lt now+30 and ExpiryDate gt now).
                                if ((key == "RenewalDate") || (key == "ExpiryDate"))
                                {
                                    DateTime dt = new DateTime();
                                    if (value == "90 daysgt")
                                    {
                                        dt = DateTime.Now.AddDays(90);
                                        query = TableQuery.CombineFilters(query, TableOperators.Or,
                                            TableQuery.GenerateFilterConditionForDate(key, QueryComparisons.GreaterThan, dt));
                                    }
                                    else if (value == "Overdue")
                                    {

                                        query = TableQuery.CombineFilters(query, TableOperators.Or,
                                            TableQuery.GenerateFilterConditionForDate(key, QueryComparisons.LessThan, DateTime.Now));
                                    }
                                    else if (value == "Overdue / Expired")
                                    {

                                        // The expired status condition is OR'ed onto the
                                        // conditions already built for this key.
                                        query = TableQuery.CombineFilters(query, TableOperators.Or,
                                            TableQuery.GenerateFilterCondition("Status", QueryComparisons.Equal, "Expired"));
                                    }
                                    else
                                    {
                                        // The numeric window for a non-first value is computed the
                                        // same way as at the first value: now plus the parsed
                                        // number of days.
                                        dt = DateTime.Now.AddDays(Convert.ToDouble(value));
                                        // The two-sided window is built as its own filter first,
                                        // so it enters the OR below as a single bracketed operand.
                                        // CombineFilters wraps each side in parentheses.
                                        var dayWindowFilter = TableQuery.GenerateFilterConditionForDate(key, QueryComparisons.LessThan, dt);
                                        dayWindowFilter = TableQuery.CombineFilters(dayWindowFilter, TableOperators.And,
                                            TableQuery.GenerateFilterConditionForDate(key, QueryComparisons.GreaterThan, DateTime.Now));

                                        query = TableQuery.CombineFilters(query, TableOperators.Or,
                                           dayWindowFilter);
                                    }
                                }
                                else
                                    query = TableQuery.CombineFilters(query, TableOperators.Or, TableQuery.GenerateFilterCondition(key, QueryComparisons.Equal, value));
                            }
                        }

                        // Once all values for a key are processed, its OR group is ANDed onto the
                        // groups from earlier keys. A key that contributed nothing, because it was
                        // skipped or all its values were blank, leaves tempquerypass unchanged.
                        if (!string.IsNullOrEmpty(query))
                        {
                            if (string.IsNullOrEmpty(tempquerypass))
                                tempquerypass = query;
                            else
                                tempquerypass = TableQuery.CombineFilters(tempquerypass, TableOperators.And, query);
                        }

                        // Clearing query makes the next key start a fresh OR group instead of
                        // extending this one.
                        query = string.Empty;
                    }

                    // If no segment produced a condition, only the account partition filter is
                    // used.
                    if (tempquerypass == "")
                        querypass = filter;
                    else
                        querypass = TableQuery.CombineFilters(filter, TableOperators.And, tempquerypass);
                }
                else
                {
                    // Without a custom query, every row in the account partition is fetched and
                    // all narrowing happens in memory below.
                    querypass = filter;
                }
                // This is the only condition sent to the table service. Every Where call after
                // this point is LINQ-to-Objects, evaluated in memory as the sequence is
                // enumerated.
                var rangeQuery = new TableQuery<RequestEntity>().Where(querypass);
                Tablerequest = table.ExecuteQuery(rangeQuery);


                // Apply the filter based on selected tabs on request page.
                if (viewName == "In Recycle Bin")
                {
                    // The recycle bin view keeps only binned non-draft requests here.
                    Tablerequest = Tablerequest.Where(request => request.InRecycleBin == "Yes" && request.IsDraft != "Yes");
                }
                else if (viewName != "Draft")
                {
                    // Every view except the recycle bin and "Draft", including unrecognised view
                    // names, drops recycled rows and drafts here. "Draft" skips this step and gets
                    // its own test further down.
                    Tablerequest = Tablerequest.Where(request => request.InRecycleBin != "Yes" && request.IsDraft != "Yes");
                }


                // It is used to apply the search keyword filter.
                if (!string.IsNullOrEmpty(searchkeyword))
                {
                    // This is a case-insensitive substring match: the keyword and each field are
                    // lowercased, and a row is kept if any listed field contains the keyword.
                    Tablerequest = Tablerequest.Where(u => u.RequestTitle.ToLower().Contains(searchkeyword.ToLower()) ||
                                                      u.Description.ToLower().Contains(searchkeyword.ToLower()) ||
                                                      u.RequestType.ToLower().Contains(searchkeyword.ToLower()) ||
                                                      u.ContractArea.ToLower().Contains(searchkeyword.ToLower()) ||
                                                      u.Status.ToLower().Contains(searchkeyword.ToLower()) ||
                                                      u.ContractArea.ToLower().Contains(searchkeyword.ToLower()));
                }

                // In "My Requests" the participation test is also applied again in the area block
                // below when no business area is given, so rows must pass both checks.
                if (viewName == "My Requests")
                {
                    if (otherquery == null)
                    {
                        // Replace("; ", ";") turns "ann; bob" into "ann;bob", so the split items
                        // equal whole lowercased names. A row matches if the user appears in
                        // AssignedTo, CreatedBy, Approvers or Reviewers.
                        Tablerequest = Tablerequest.Where(u => u.AssignedTo.Replace("; ", ";").ToLower().Trim().Split(';').Contains(UserName.ToLower()) ||
                                                              u.CreatedBy.ToLower().Trim().Split(';').Contains(UserName.ToLower()) ||
                                                              u.Approvers.Replace("; ", ";").ToLower().Trim().Split(';').Contains(UserName.ToLower()) ||
                                                              u.Reviewers.Replace("; ", ";").ToLower().Trim().Split(';').Contains(UserName.ToLower()));
                    }
                    else
                    {
                        // The first character of otherquery is dropped before splitting. What
                        // remains is read as ';'-separated "Property:v1,v2" segments. For example,
                        // "Approvers:ann,bob;Reviewers:cat" yields two segments. An empty string
                        // makes Substring throw, which leads to the catch block.
                        otherquery = otherquery.Substring(1);
                        string[] arr = otherquery.Split(';');
                        // The segment count selects one of the cases below, and each case ORs one
                        // test per segment. A count above six matches no case, so no other-query
                        // filter is added.
                        switch (arr.Count())
                        {
                            case 1:
                                // Reflection reads the property named before the first colon and
                                // converts it to a string. It splits that string on ';' and drops
                                // blank items, then keeps the row if any item exactly equals one
                                // of the comma-separated values after the last colon. For example,
                                // Approvers "ann;bob" with segment "Approvers:bob,dan" matches on
                                // "bob". The comparison is case-sensitive and items are not
                                // trimmed.
                                Tablerequest = Tablerequest.Where
                                    (m => m.GetType().GetProperty(arr[0].Split(':').First()).GetValue(m, null).ToString().Split(';')
                                          .Where(x => !string.IsNullOrEmpty(x.Trim())).Select(x => x).ToArray().Any
                                        (x => arr[0].Split(':').Last().Split(',')
                                                 .Where
                                                     (y => !string.IsNullOrEmpty(y.Trim())).Select(y => y).ToArray()
                                                 .Contains(x)));
                                break;
                            // This is the same per-segment test as the single-segment case,
                            // applied to two segments and ORed, so a row passes if either segment
                            // matches.
                            case 2:
                                Tablerequest = Tablerequest.Where
                                    (m =>
                                     (m.GetType().GetProperty(arr[0].Split(':').First()).GetValue(m, null).ToString().Split(';')
                                      .Where(x => !string.IsNullOrEmpty(x.Trim()))
                                      .Select(x => x).ToArray().Any(

                                                                    x => arr[0].Split(':').Last().Split(',')
                                                                             .Where(y => !string.IsNullOrEmpty(y.Trim()))
                                                                             .Select(y => y).ToArray().Contains(x))
                                      ) ||
                                     (m.GetType().GetProperty(arr[1].Split(':').First()).GetValue(m, null).ToString().Split(';')
                                      .Where(x => !string.IsNullOrEmpty(x.Trim()))
                                      .Select(x => x).ToArray().Any(

                                                                    x => arr[1].Split(':').Last().Split(',')
                                                                             .Where(y => !string.IsNullOrEmpty(y.Trim()))
                                                                             .Select(y => y).ToArray().Contains(x))));
                                break;
                            // Three segments are tested the same way, and a match on any one of
                            // them keeps the row.
                            case 3:
                                Tablerequest = Tablerequest.Where
                                    (m =>
                                     (m.GetType().GetProperty(arr[0].Split(':').First()).GetValue(m, null).ToString().Split(';')
                                      .Where(x => !string.IsNullOrEmpty(x.Trim()))
                                      .Select(x => x).ToArray().Any(

                                                                    x => arr[0].Split(':').Last().Split(',')
                                                                             .Where(y => !string.IsNullOrEmpty(y.Trim()))
                                                                             .Select(y => y).ToArray().Contains(x))) ||
                                     (m.GetType().GetProperty(arr[1].Split(':').First()).GetValue(m, null).ToString().Split(';')
                                      .Where(x => !string.IsNullOrEmpty(x.Trim()))
                                      .Select(x => x).ToArray().Any(

                                                                    x => arr[1].Split(':').Last().Split(',')
                                                                             .Where(y => !string.IsNullOrEmpty(y.Trim()))
                                                                             .Select(y => y).ToArray().Contains(x))) ||
                                     (m.GetType().GetProperty(arr[2].Split(':').First()).GetValue(m, null).ToString().Split(';')
                                      .Where(x => !string.IsNullOrEmpty(x.Trim()))
                                      .Select(x => x).ToArray().Any(

                                                                    x => arr[2].Split(':').Last().Split(',')
                                                                             .Where(y => !string.IsNullOrEmpty(y.Trim()))
                                                                             .Select(y => y).ToArray().Contains(x))));
                                break;
                            // Four segments are tested the same way and ORed together.
                            case 4:
                                Tablerequest = Tablerequest.Where
                                    (m =>
                                     (m.GetType().GetProperty(arr[0].Split(':').First()).GetValue(m, null).ToString().Split(';')
                                      .Where(x => !string.IsNullOrEmpty(x.Trim()))
                                      .Select(x => x).ToArray().Any(

                                                                    x => arr[0].Split(':').Last().Split(',')
                                                                             .Where(y => !string.IsNullOrEmpty(y.Trim()))
                                                                             .Select(y => y).ToArray().Contains(x))) ||
                                     (m.GetType().GetProperty(arr[1].Split(':').First()).GetValue(m, null).ToString().Split(';')
                                      .Where(x => !string.IsNullOrEmpty(x.Trim()))
                                      .Select(x => x).ToArray().Any(

                                                                    x => arr[1].Split(':').Last().Split(',')
                                                                             .Where(y => !string.IsNullOrEmpty(y.Trim()))
                                                                             .Select(y => y).ToArray().Contains(x))) ||
                                     (m.GetType().GetProperty(arr[2].Split(':').First()).GetValue(m, null).ToString().Split(';')
                                      .Where(x => !string.IsNullOrEmpty(x.Trim()))
                                      .Select(x => x).ToArray().Any(

                                                                    x => arr[2].Split(':').Last().Split(',')
                                                                             .Where(y => !string.IsNullOrEmpty(y.Trim()))
                                                                             .Select(y => y).ToArray().Contains(x))) ||
                                     (m.GetType().GetProperty(arr[3].Split(':').First()).GetValue(m, null).ToString().Split(';')
                                      .Where(x => !string.IsNullOrEmpty(x.Trim()))
                                      .Select(x => x).ToArray().Any(

                                                                    x => arr[3].Split(':').Last().Split(',')
                                                                             .Where(y => !string.IsNullOrEmpty(y.Trim()))
                                                                             .Select(y => y).ToArray().Contains(x))));

                                break;
                            // Five segments are tested the same way and ORed together.
                            case 5:
                                Tablerequest = Tablerequest.Where
                                    (m =>
                                     (m.GetType().GetProperty(arr[0].Split(':').First()).GetValue(m, null).ToString().Split(';')
                                      .Where(x => !string.IsNullOrEmpty(x.Trim()))
                                      .Select(x => x).ToArray().Any(

                                                                    x => arr[0].Split(':').Last().Split(',')
                                                                             .Where(y => !string.IsNullOrEmpty(y.Trim()))
                                                                             .Select(y => y).ToArray().Contains(x))) ||
                                     (m.GetType().GetProperty(arr[1].Split(':').First()).GetValue(m, null).ToString().Split(';')
                                      .Where(x => !string.IsNullOrEmpty(x.Trim()))
                                      .Select(x => x).ToArray().Any(

                                                                    x => arr[1].Split(':').Last().Split(',')
                                                                             .Where(y => !string.IsNullOrEmpty(y.Trim()))
                                                                             .Select(y => y).ToArray().Contains(x))) ||
                                     (m.GetType().GetProperty(arr[2].Split(':').First()).GetValue(m, null).ToString().Split(';')
                                      .Where(x => !string.IsNullOrEmpty(x.Trim()))
                                      .Select(x => x).ToArray().Any(

                                                                    x => arr[2].Split(':').Last().Split(',')
                                                                             .Where(y => !string.IsNullOrEmpty(y.Trim()))
                                                                             .Select(y => y).ToArray().Contains(x))) ||
                                     (m.GetType().GetProperty(arr[3].Split(':').First()).GetValue(m, null).ToString().Split(';')
                                      .Where(x => !string.IsNullOrEmpty(x.Trim()))
                                      .Select(x => x).ToArray().Any(

                                                                    x => arr[3].Split(':').Last().Split(',')
                                                                             .Where(y => !string.IsNullOrEmpty(y.Trim()))
                                                                             .Select(y => y).ToArray().Contains(x))) ||
                                     (m.GetType().GetProperty(arr[4].Split(':').First()).GetValue(m, null).ToString().Split(';')
                                      .Where(x => !string.IsNullOrEmpty(x.Trim()))
                                      .Select(x => x).ToArray().Any(

                                                                    x => arr[4].Split(':').Last().Split(',')
                                                                             .Where(y => !string.IsNullOrEmpty(y.Trim()))
                                                                             .Select(y => y).ToArray().Contains(x)))
                                    );
                                break;
                            // Six segments, the largest count handled, are tested the same way and
                            // ORed together.
                            case 6:
                                Tablerequest = Tablerequest.Where
                                    (m =>
                                     (m.GetType().GetProperty(arr[0].Split(':').First()).GetValue(m, null).ToString().Split(';')
                                      .Where(x => !string.IsNullOrEmpty(x.Trim()))
                                      .Select(x => x).ToArray().Any(

                                                                    x => arr[0].Split(':').Last().Split(',')
                                                                             .Where(y => !string.IsNullOrEmpty(y.Trim()))
                                                                             .Select(y => y).ToArray().Contains(x))) ||
                                     (m.GetType().GetProperty(arr[1].Split(':').First()).GetValue(m, null).ToString().Split(';')
                                      .Where(x => !string.IsNullOrEmpty(x.Trim()))
                                      .Select(x => x).ToArray().Any(

                                                                    x => arr[1].Split(':').Last().Split(',')
                                                                             .Where(y => !string.IsNullOrEmpty(y.Trim()))
                                                                             .Select(y => y).ToArray().Contains(x))) ||
                                     (m.GetType().GetProperty(arr[2].Split(':').First()).GetValue(m, null).ToString().Split(';')
                                      .Where(x => !string.IsNullOrEmpty(x.Trim()))
                                      .Select(x => x).ToArray().Any(

                                                                    x => arr[2].Split(':').Last().Split(',')
                                                                             .Where(y => !string.IsNullOrEmpty(y.Trim()))
                                                                             .Select(y => y).ToArray().Contains(x))) ||
                                     (m.GetType().GetProperty(arr[3].Split(':').First()).GetValue(m, null).ToString().Split(';')
                                      .Where(x => !string.IsNullOrEmpty(x.Trim()))
                                      .Select(x => x).ToArray().Any(

                                                                    x => arr[3].Split(':').Last().Split(',')
                                                                             .Where(y => !string.IsNullOrEmpty(y.Trim()))
                                                                             .Select(y => y).ToArray().Contains(x))) ||
                                     (m.GetType().GetProperty(arr[4].Split(':').First()).GetValue(m, null).ToString().Split(';')
                                      .Where(x => !string.IsNullOrEmpty(x.Trim()))
                                      .Select(x => x).ToArray().Any(

                                                                    x => arr[4].Split(':').Last().Split(',')
                                                                             .Where(y => !string.IsNullOrEmpty(y.Trim()))
                                                                             .Select(y => y).ToArray().Contains(x))) ||
                                     (m.GetType().GetProperty(arr[5].Split(':').First()).GetValue(m, null).ToString().Split(';')
                                      .Where(x => !string.IsNullOrEmpty(x.Trim()))
                                      .Select(x => x).ToArray().Any(

                                                                    x => arr[5].Split(':').Last().Split(',')
                                                                             .Where(y => !string.IsNullOrEmpty(y.Trim()))
                                                                             .Select(y => y).ToArray().Contains(x)))
                                    );
                                break;
                        }
                    }
                }
                else if (viewName == "Pending")
                {
                    // "Pending" excludes three status values using case-sensitive Equals, so a
                    // status stored as "completed" would still count as pending.
                    Tablerequest = Tablerequest.Where(u => !u.Status.Equals("Draft") &&
                                                      !u.Status.Equals("Completed") &&
                                                      !u.Status.Equals("Cancelled"));
                }
                else if (viewName == "Past Requests")
                {
                    // "Past Requests" keeps only rows whose status is exactly "Completed" or
                    // "Cancelled".
                    Tablerequest = Tablerequest.Where(u =>
                                                      u.Status.Equals("Completed") ||
                                                      u.Status.Equals("Cancelled"));
                }
                else if (viewName == "Assigned")
                {
                    // Here Trim runs before the "; " normalisation; the user matches only as a
                    // whole lowercased item of AssignedTo.
                    Tablerequest = Tablerequest.Where(u => u.AssignedTo.ToLower().Trim().Replace("; ", ";").Split(';').Contains(
                        UserName.ToLower()));
                }
                else if (viewName == "Submitted")
                {
                    // "Submitted" keeps rows whose CreatedBy list contains the user's lowercased
                    // name.
                    Tablerequest = Tablerequest.Where(u => u.CreatedBy.ToLower().Trim().Split(';').Contains(
                        UserName.ToLower()));
                }
                else if (viewName == "Draft")
                {
                    // Because the tab step above skipped "Draft", this is where recycled rows are
                    // excluded for drafts; only drafts created by the current user remain.
                    Tablerequest = Tablerequest.Where(u => !u.InRecycleBin.Equals("Yes") && u.IsDraft.Equals(
                        "Yes") && (u.CreatedBy.ToLower().Trim().Split(';').Contains(
                        UserName.ToLower())));
                }

                // Apply filter based on business Area contract area.
                if (!string.IsNullOrEmpty(BusinessAreaLocation))
                {
                    // A location takes priority over the business area name. The stored path is
                    // trimmed, but the comparison is exact and case-sensitive.
                    Tablerequest = Tablerequest.Where(u => u.BusinessAreaPath.Trim().Equals(BusinessAreaLocation));
                }
                else if (!string.IsNullOrEmpty(businessAreaName))
                {
                    // The stored names are lowercased and trimmed, but the parameters are compared
                    // as given, so only lowercase arguments can match. Both the business area and
                    // the contract area must match.
                    Tablerequest = Tablerequest.Where(u => u.BusinessArea.ToLower().Trim().Equals(businessAreaName) && u.ContractArea.ToLower().Trim().Equals(contractAreaName));
                }
                // Apply participation filter
                else
                {
                    // Participation filtering applies only when neither area argument is given.
                    if (viewName == "My Requests")
                    {
                        Tablerequest = Tablerequest.Where(u => (u.AssignedTo.ToLower().Trim().Replace("; ", ";").Split(';').Contains(
                                                                   UserName.ToLower()) ||
                                                               u.CreatedBy.ToLower().Trim().Split(';').Contains(
                                                                   UserName.ToLower()) ||
                                                               u.Approvers.ToLower().Trim().Replace("; ", ";").Split(';').Contains(
                                                                   UserName.ToLower()) ||
                                                               u.Reviewers.ToLower().Trim().Replace("; ", ";").Split(';').Contains(
                                                                   UserName.ToLower())));
                    }
                    else if (viewName == "In Recycle Bin")
                    {
                        // The recycle bin view uses the same four-field participation test as "My
                        // Requests", without adding a recycle-bin condition.
                        Tablerequest = Tablerequest.Where(u => (u.AssignedTo.ToLower().Trim().Replace("; ", ";").Split(';').Contains(
                                                                  UserName.ToLower()) ||
                                                              u.CreatedBy.ToLower().Trim().Split(';').Contains(
                                                                  UserName.ToLower()) ||
                                                              u.Approvers.ToLower().Trim().Replace("; ", ";").Split(';').Contains(
                                                                  UserName.ToLower()) ||
                                                              u.Reviewers.ToLower().Trim().Replace("; ", ";").Split(';').Contains(
                                                                  UserName.ToLower())));
                    }
                    else
                    {
                        // All other views, including unrecognised names, require participation and
                        // also exclude recycled rows.
                        Tablerequest = Tablerequest.Where(u => (u.AssignedTo.ToLower().Trim().Replace("; ", ";").Split(';').Contains(
                                                                      UserName.ToLower()) ||
                                                                      u.CreatedBy.ToLower().Trim().Split(';').Contains(
                                                                      UserName.ToLower()) ||
                                                                      u.Approvers.ToLower().Trim().Replace("; ", ";").Split(';').Contains(
                                                                      UserName.ToLower()) ||
                                                                      u.Reviewers.ToLower().Trim().Replace("; ", ";").Split(';').Contains(
                                                                      UserName.ToLower()))
                                                                  && u.InRecycleBin!="Yes");
                    }
                }

                //Apply filter on basis of permission
                if (!string.IsNullOrEmpty(UserID))
                {
                    // Permission filtering is delegated together with the account and user id. The
                    // returned list replaces the sequence, which also forces all the earlier
                    // in-memory filters to run at this point. An empty UserID skips this step.
                    List<RequestEntity> tempRequests = GetRequestsByPermission(accountid, UserID, Tablerequest);
                    Tablerequest = tempRequests;
                }

                // Applies the sorting on the list.
                if (!string.IsNullOrEmpty(sortbyfield))
                {
                    // Sorting defaults to ascending. The direction is upper-cased and appended to
                    // the field name, so "Title" with "desc" becomes "Title DESC".
                    if (string.IsNullOrEmpty(orderby))
                    {
                        orderby = "ASC";
                    }
                    Tablerequest = OrderByHelper.OrderBy(Tablerequest.ToList(), sortbyfield + " " + orderby.ToUpper());
                }

                // Materialising the list here means any exception raised inside a filter lambda
                // happens within the try block, where it is logged, instead of surfacing later in
                // the caller.
                Tablerequest = Tablerequest.ToList();
            }
            catch (Exception ex)
            {
                // The error logger is created on first use, in the same way as the storage
                // handler.
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                // All request parameters are passed to the log, so the failing combination of
                // filters can be reproduced.
                objErrorLog.LogError(ex, "RequsetManager : GetFilteredRequestsNewUpdated", accountid, LogPriority.High.ToString(),
                        ModuleType.Request.ToString(), LogType.DataBase.ToString(), new string[] { UserID, UserName, businessAreaName, contractAreaName, BusinessAreaLocation, searchkeyword, customquery, otherquery, sortbyfield, orderby, viewName });

                return null;
            }

            // On success this is a fully built list and never the lazy query sequence.
            return Tablerequest;
        }
        #endregion
    }
}
