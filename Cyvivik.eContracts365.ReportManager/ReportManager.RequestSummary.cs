/*
 * Builds a filtered summary of one account's requests from the "Requests" Azure table and tags
 * each result with what the current user may do with it. GetRequestSummary turns the filterBy
 * string into an OData filter joined to the account partition key and optional business area, runs
 * it on the server, then applies in-memory filters for deletion, pending stage and the multi-value
 * person and company columns. When a user ID is given, GetRequestsByPermission narrows the list to
 * requests the user is linked to and sets each one's Permission. That value is then joined back
 * onto the raw query entities as a "Permission" property. Both methods log failures through the
 * shared error logger; the summary then returns null, and the permission step returns whatever it
 * had collected.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Globalization;

using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;
using Microsoft.WindowsAzure.Storage;

namespace Cyvivik.eContracts365.ReportManager
{
    public partial class ReportManager
    {
        /// <summary>
        /// filterBy is a ';'-separated list of "Column:value1~value2" segments, for example
        /// "Status:Open~Closed;RequestType:New". Several values of one column are ORed together,
        /// and the columns are ANDed with each other and with the account partition.
        /// </summary>
        public IEnumerable<IRequestEntity> GetRequestSummary(string accountID, string businessAreaPath, string userID, string filterBy, string stage)
        {
            IEnumerable<RequestEntity> requests = null;
            IEnumerable<IRequestEntity> request = null;
            try
            {
                // The table handler is a shared field created on first use and reused by later
                // calls on this instance.
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                CloudTable reqTable = tbl.GetTableReference("Requests");
                // Makes sure the table exists before it is queried.
                reqTable.CreateIfNotExists();
                // Scopes every query to the account's partition, so one account never sees another
                // account's rows.
                string PkFilter = TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID);
                // An empty path or "All" means no business-area restriction; any other path must
                // match BusinessAreaPath exactly.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                    PkFilter = TableQuery.CombineFilters(PkFilter, "and", TableQuery.GenerateFilterCondition("BusinessAreaPath", "eq", businessAreaPath));

                // qry holds the clause for the column being parsed and qryFn holds all columns so
                // far. AssignedTo, CompanyProfile, Approvers and Requestor values are collected
                // into ';'-joined strings and applied in memory as substring matches, which a
                // table filter cannot express.
                string qry = string.Empty;
                string qryFn = string.Empty;
                string AssTo = string.Empty;
                string CowPro = string.Empty;
                string AppRov = string.Empty;
                string CxtAd = string.Empty;
                string BusOwn = string.Empty;
                string Requestor = string.Empty;
                List<string> AssToList = new List<string>();

                if (!string.IsNullOrEmpty(filterBy)) // to check filter parameter
                {
                    var arr = filterBy.Split(';');
                    foreach (var x in arr)
                    {
                        // Only the text before the first ':' is the column and only the text after
                        // the last ':' is the value list. A segment with no ':' uses the same text
                        // for both.
                        var colname = x.Split(':').First();
                        var vals = x.Split(':').Last().Split('~');
                        foreach (var v in vals)
                        {
                            // Empty values are skipped, so "Status:" or a trailing '~' adds no
                            // clause.
                            if (!string.IsNullOrEmpty(v))
                            {
                                DateTime stDate = default(DateTime);
                                DateTime edDate = default(DateTime);
                                bool dateFlg = false;
                                // A value containing " to " is read as a date range "MM/dd/yyyy to
                                // MM/dd/yyyy", except for these three columns, which never hold
                                // dates.
                                if (colname != "Status" && colname != "RequestType" && colname != "AssignedTo" && v.Contains(" to "))
                                {
                                    //if date filter
                                    var vDateTime = v.Split(new string[] { " to " }, StringSplitOptions.RemoveEmptyEntries);
                                    // If a date does not parse, TryParseExact leaves
                                    // DateTime.MinValue. If there is no text after " to ",
                                    // indexing the second part throws, and the catch below returns
                                    // null.
                                    DateTime.TryParseExact(vDateTime[0], "MM/dd/yyyy",
                                    CultureInfo.InvariantCulture,
                                    DateTimeStyles.AssumeUniversal, out stDate);
                                    DateTime.TryParseExact(vDateTime[1], "MM/dd/yyyy",
                                    CultureInfo.InvariantCulture,
                                    DateTimeStyles.AssumeUniversal, out edDate);

                                    dateFlg = true;
                                }
                                if (string.IsNullOrEmpty(qry))
                                {
                                    if (dateFlg)
                                    {
                                        // The upper bound is the end date plus one day with "lt",
                                        // so the whole end day is included. "01/01/yyyy to
                                        // 01/31/yyyy" becomes ge 01/01 and lt 02/01.
                                        qry = TableQuery.CombineFilters(
                                                TableQuery.GenerateFilterConditionForDate(colname, "ge", stDate),
                                                "and",
                                                TableQuery.GenerateFilterConditionForDate(colname, "lt", edDate.AddDays(1)));

                                    }
                                    else
                                    {
                                        if (colname == "ContractValue")
                                        {
                                            var rangeBetween = x.Split(':').Last().Split('~');
                                            if (rangeBetween.Length == 2)
                                            {
                                                qry = TableQuery.CombineFilters(
                                                   TableQuery.GenerateFilterConditionForDouble(colname, "ge", Convert.ToDouble(rangeBetween[0])), "and",
                                                   TableQuery.GenerateFilterConditionForDouble(colname, "le", Convert.ToDouble(rangeBetween[1])));
                                            }
                                        }
                                        else if (colname == "AssignedTo")
                                        {
                                            // Stored with a trailing ';' so that values can be
                                            // appended; it is trimmed and split before use.
                                            AssTo += v + ";";
                                        }
                                        else if (colname == "CompanyProfile")
                                        {
                                            CowPro += v + ";";
                                        }
                                        else if (colname == "Approvers")
                                        {
                                            AppRov += v + ";";
                                        }
                                        else if (colname == "Requestor")
                                        {
                                            Requestor += v + ";";
                                        }
                                        else if (colname == "Status")
                                        {
                                            // "All" or "0" means no status restriction, so no
                                            // clause is added.
                                            if (v == "All" || v == "0")
                                            {
                                            }
                                            else
                                            {
                                                qry = TableQuery.GenerateFilterCondition(colname, "eq", v);
                                            }
                                        }
                                        else
                                        {
                                            // Any other column is matched by exact string
                                            // equality.
                                            qry = TableQuery.GenerateFilterCondition(colname, "eq", v);
                                        }
                                    }
                                }
                                else
                                {
                                    // Here qry already holds a clause for this column, so further
                                    // values are ORed onto it.
                                    if (dateFlg)
                                    {
                                        qry = TableQuery.CombineFilters(
                                                TableQuery.GenerateFilterConditionForDate(colname, "ge", stDate),
                                                "and",
                                                TableQuery.GenerateFilterConditionForDate(colname, "lt", edDate.AddDays(1)));
                                    }
                                    else
                                    {
                                        if (colname == "ContractValue")
                                        {
                                            var rangeBetween = x.Split(':').Last().Split('~');
                                            if (rangeBetween.Length == 2)
                                            {
                                                qry = TableQuery.CombineFilters(
                                                    TableQuery.GenerateFilterConditionForDouble(colname, "ge", Convert.ToDouble(rangeBetween[0])), "and",
                                               TableQuery.GenerateFilterConditionForDouble(colname, "le", Convert.ToDouble(rangeBetween[1])));
                                            }
                                        }
                                        else if (colname == "AssignedTo")
                                        {
                                            AssTo += v + ";";
                                        }
                                        else if (colname == "CompanyProfile")
                                        {
                                            CowPro += v + ";";
                                        }
                                        else if (colname == "Approvers")
                                        {
                                            AppRov += v + ";";
                                        }
                                        else if (colname == "Requestor")
                                        {
                                            Requestor += v + ";";
                                        }
                                        else if (colname == "Status")
                                        {
                                            if (v == "All" || v == "0")
                                            {
                                            }
                                            else
                                            {
                                                // "Status:Open~Closed" ends up as (Status eq 'Open')
                                                // or (Status eq 'Closed').
                                                qry = TableQuery.CombineFilters(qry, "or", TableQuery.GenerateFilterCondition(colname, "eq", v));
                                            }
                                        }
                                        else
                                        {
                                            qry = TableQuery.CombineFilters(qry, "or", TableQuery.GenerateFilterCondition(colname, "eq", v));
                                        }
                                    }
                                }
                            }
                        }
                        // Once a segment is done, its clause is ANDed onto the running filter.
                        // Segments that produced no clause, such as AssignedTo or Status:All,
                        // leave it unchanged.
                        if (string.IsNullOrEmpty(qryFn))
                        {
                            qryFn = qry;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(qry)) qryFn = TableQuery.CombineFilters(qryFn, "and", qry);
                        }
                        // Reset so that the next column starts a new OR group instead of extending
                        // this one.
                        qry = string.Empty;
                    }
                    // The partition and business-area filter always comes first. With no usable
                    // clauses the query is just that filter.
                    if (!string.IsNullOrEmpty(qryFn)) qryFn = TableQuery.CombineFilters(PkFilter, "and", qryFn);
                    else qryFn = PkFilter;
                }
                else
                {
                    qryFn = PkFilter;
                }
                // Everything up to here runs on the table service; the remaining filters run in
                // memory on the returned rows.
                var silterRequestsQry = new TableQuery<IRequestEntity>().Where(qryFn);
                request = reqTable.ExecuteQuery<IRequestEntity>(silterRequestsQry);
                List<RequestEntity> rq = new List<RequestEntity>();
                OperationContext ops = new OperationContext();
                foreach (var t in request)
                {
                    RequestEntity rq1 = new RequestEntity();
                    // Round-trips the properties into a concrete RequestEntity for typed access.
                    // Keys and timestamp are set separately because WriteEntity returns only the
                    // custom properties.
                    rq1.ReadEntity(t.WriteEntity(ops), ops);
                    rq1.RowKey = t.RowKey;
                    rq1.PartitionKey = t.PartitionKey;
                    rq1.Timestamp = t.Timestamp;
                    rq.Add(rq1);
                }

                requests = rq.AsEnumerable<RequestEntity>();
                // Keeps every row whose IsDeleted is anything but true, so rows with the flag
                // unset stay.
                requests = requests.Where(d => d.IsDeleted != true);
                if (stage == "PendingRequests")
                {
                    // For the "PendingRequests" stage, requests in any of these four end states
                    // are dropped; every other stage value applies no status filter here.
                    requests = requests.Where(d => !(d.Status == "Completed" || d.Status == "Draft" || d.Status == "Cancelled" || d.Status == "Archived"));
                }
                // A request stays if its AssignedTo contains any chosen value as a substring. With
                // "AssignedTo:u1~u2", a row assigned "u1;u9" matches.
                if (!string.IsNullOrEmpty(AssTo))
                {
                    AssTo = AssTo.TrimEnd(';');
                    string[] all = AssTo.Split(';');
                    requests = requests.Where(d => all.Any(val => d.AssignedTo.Contains(val)));
                }
                // Same substring rule for CompanyProfile: one matching value is enough.
                if (!string.IsNullOrEmpty(CowPro))
                {
                    CowPro = CowPro.TrimEnd(';');
                    string[] all = CowPro.Split(';');
                    requests = requests.Where(d => all.Any(val => d.CompanyProfile.Contains(val)));
                }
                // Same substring rule for Approvers.
                if (!string.IsNullOrEmpty(AppRov))
                {
                    AppRov = AppRov.TrimEnd(';');
                    string[] all = AppRov.Split(';');
                    requests = requests.Where(d => all.Any(val => d.Approvers.Contains(val)));
                }
                // Same substring rule for Requestor.
                if (!string.IsNullOrEmpty(Requestor))
                {
                    Requestor = Requestor.TrimEnd(';');
                    string[] all = Requestor.Split(';');
                    requests = requests.Where(d => all.Any(val => d.Requestor.Contains(val)));
                }
                // Without a user ID, no permission filter applies and each request keeps its
                // stored Permission value.
                if (!string.IsNullOrEmpty(userID))
                {
                    requests = GetRequestsByPermission(accountID, userID, requests);
                }
                // to check which user have the access of the request, carrying the permission
                // found for it.
                request = request.Join(requests,
                    r => r.RowKey,
                    d => d.RowKey,
                    (r, d) => { r["Permission"] = new EntityProperty(d.Permission); return r; }).ToList();
            }
            catch (Exception ex)
            {
                // On any failure the error is logged and the method returns null.
                request = null;
                // The logger is created on first use and kept in a shared field.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : GetRequestSummary", accountID, LogPriority.High.ToString(), ModuleType.Request.ToString(), LogType.Request.ToString(), businessAreaPath, userID, filterBy, stage);
            }
            // On success this holds the raw query entities that survived every filter, each
            // carrying the permission found for it; on failure it is null.
            return request;
        }

        /// <summary>
        /// Sorts the requests into three exclusive tiers, Manage, then Contribute, then View, and
        /// gives each request the highest tier it qualifies for. Requests the user has no link to
        /// are left out. An unknown user gets an empty list.
        /// </summary>
        private List<RequestEntity> GetRequestsByPermission(string accountID, string userID, IEnumerable<RequestEntity> requests)
        {
            List<RequestEntity> requestsAll = new List<RequestEntity>();
            try
            {
                string[] businessArea;
                string[] businessAreaContribute;
                string[] businessAreaRead;
                string userName = string.Empty;
                // Looks up the user row in the account's partition by RowKey equal to userID.
                UsersEntity user = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "RowKey", userID);
                if (user != null)
                {
                    // Global contract owners get every request with Manage, with no per-request
                    // checks.
                    if (user.UserType.Contains("Global Contract Owner"))
                    {
                        requestsAll = requestsAll.Concat(requests).ToList();
                        requestsAll.ForEach(d => d.Permission = "Manage");
                    }
                    else
                    {
                        userName = user.UserName;
                        // "A; ;B " becomes ["A","B"]: entries are trimmed, blanks removed, and
                        // business areas later compared for exact equality.
                        businessArea = user.BusinessArea.Split(';').Select(x => x.Trim()).Where(x => x != "").ToArray();
                        businessAreaContribute = user.BusinessAreaContribute.Split(';').Select(x => x.Trim()).Where(x => x != "").ToArray();
                        businessAreaRead = user.BusinessAreaRead.Split(';').Select(x => x.Trim()).Where(x => x != "").ToArray();
                        // Keeps only requests meeting at least one of the nine conditions. The
                        // tiers below split those conditions five, three and one, so each kept
                        // request lands in exactly one tier.
                        requests = requests.Where(d => IsUserListed(d.CreatedBy, userName) || IsUserListed(d.AssignedTo, userName) || IsUserListed(d.ContractAreaAdministrators, userName) || IsUserListed(d.BusinessAreaOwners, userName) || businessArea.Any(val => d.BusinessAreaPath.Equals(val)) || IsUserListed(d.Approvers, userName) || IsUserListed(d.Reviewers, userName) || businessAreaContribute.Any(val => d.BusinessAreaPath.Equals(val)) || businessAreaRead.Any(val => d.BusinessAreaPath.Equals(val))).ToList();
                        // Manage: the user is creator, assignee, contract area administrator or
                        // business area owner, or the request's path is in the user's BusinessArea
                        // list.
                        var requestsGlobalbackup = requests.Where(d => IsUserListed(d.CreatedBy, userName) || IsUserListed(d.AssignedTo, userName) || IsUserListed(d.ContractAreaAdministrators, userName) || IsUserListed(d.BusinessAreaOwners, userName) || businessArea.Any(val => d.BusinessAreaPath.Equals(val))).ToList();
                        if (requestsGlobalbackup.Count > 0)
                        {
                            requestsGlobalbackup.ForEach(d => d.Permission = "Manage");
                            requestsAll = requestsAll.Concat(requestsGlobalbackup).ToList();
                            // Removes requests already given a tier by RowKey, so a lower tier
                            // cannot overwrite Manage with Contribute or View.
                            requests = (from u in requests
                                        where (from t2 in requestsAll
                                               select t2.RowKey).Contains(u.RowKey) == false
                                        select u).ToList();
                        }
                        if (requests.Count() > 0)
                        {
                            // Contribute: the user is an approver or reviewer, or the path is in
                            // the user's contribute areas.
                            var Contribution = requests.Where(d => IsUserListed(d.Approvers, userName) || IsUserListed(d.Reviewers, userName) || businessAreaContribute.Any(val => d.BusinessAreaPath.Equals(val))).ToList();
                            if (Contribution.Count > 0)
                            {
                                Contribution.ForEach(d => d.Permission = "Contribute");
                                requestsAll = requestsAll.Concat(Contribution).ToList();
                                // Again removes the classified requests so the View pass sees only
                                // the rest.
                                requests = (from u in requests
                                            where (from t2 in requestsAll
                                                   select t2.RowKey).Contains(u.RowKey) == false
                                            select u).ToList();
                            }
                        }
                        if (requests.Count() > 0)
                        {
                            // View: the path is in the user's read areas; by this point it is the
                            // only reason left for such a request to be kept.
                            var isRead = requests.Where(d => businessAreaRead.Any(val => d.BusinessAreaPath.Equals(val))).ToList();
                            if (isRead.Count > 0)
                            {
                                isRead.ForEach(d => d.Permission = "View");
                                requestsAll = requestsAll.Concat(isRead).ToList();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the error is logged and the requests tiered so far are returned,
                // possibly none.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ReportManager : GetRequestsByPermission", accountID, LogPriority.High.ToString(), ModuleType.Request.ToString(), LogType.Request.ToString(), userID);
            }
            // The returned objects are the same instances passed in, with Permission set on them.
            return requestsAll;
        }
    }
}
