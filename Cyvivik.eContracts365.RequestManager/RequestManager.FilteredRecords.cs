/*
 * Narrows a tenant's requests for list views, finds the contracts a request links to, and loads a
 * tenant's global field settings. GetFilteredRecords starts from GetRequests and stacks deferred
 * filters on it: business area, a dynamic LINQ condition built from customQuery, keyword, view and
 * user. It then hands the result to GetRequestsByPermission, materialises it and sorts it with a
 * dynamic OrderBy. EnsureRequestEntityProperty checks every caller-supplied field name before it
 * is put into a dynamic expression string. GetRelatedContractToRequest matches a request's
 * semicolon-separated contract titles against the contract cache or the "Contracts" table. The
 * shared objTableStorage and objErrorLog fields are created on first use by whichever method needs
 * them.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvivik.eContracts365.UtilityManager;
using System.Web;
using Cyvivik.eContracts365.CacheManager;
using System.Linq.Dynamic.Core;
using System.Reflection;

namespace Cyvivik.eContracts365.RequestManager
{
    public partial class RequestManager
    {
        /// <summary>
        /// Filters a tenant's requests in this order: business area, saved filters, keyword, view,
        /// user permissions, then sort. Each step narrows the result of the one before. Any
        /// exception is logged and swallowed. The caller then gets an empty list, never a partly
        /// narrowed one and never an exception; a failing sort leaves the narrowed list unsorted.
        /// </summary>
        public IEnumerable<RequestEntity> GetFilteredRecords(string accountID, string businessAreaPath, string userID, string userName, string searchKeyword, string customQuery, string sortBy, string orderBy, string viewname)
        {

            // Most steps only build deferred LINQ queries. The list is materialised with ToList
            // before the sort step, so errors up to that point are caught here.
            IEnumerable<RequestEntity> objRequestList = null;
            IEnumerable<RequestEntity> objFilteredList = Enumerable.Empty<RequestEntity>();
            try
            {
                // GetRequests supplies the starting set for the account. Every later step wraps it
                // in another filter, so nothing runs until the list is enumerated.
                objRequestList = GetRequests(accountID);

                #region Filter DropDown list
                // Collects the dynamic LINQ expression. Each key of customQuery adds one
                // parenthesised group of OR-ed conditions, and the groups are joined with AND.
                string filter = "";
                // With a specific area, rows are kept whatever their recycle-bin flag, and the
                // view step decides on them later. With no area or "All", recycled rows are
                // dropped here unless the view is "In Recycle Bin", which needs exactly those
                // rows.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                {
                    objRequestList = objRequestList.Where(c => c.BusinessAreaPath == businessAreaPath);
                }
                else
                {
                    if (viewname != "In Recycle Bin")
                    {
                        objRequestList = objRequestList.Where(c => c.InRecycleBin != "Yes");
                    }
                }
                #endregion Filter DropDown list

                #region GlobalFilter

                string customFilter = string.Empty;
                // Parameter values for the expression, referenced as @0, @1 and so on. It is never
                // cleared between keys, so the indexes keep counting up across the whole query.
                List<object> filterValues = new List<object>();
                if (!string.IsNullOrEmpty(customQuery))
                {
                    // Expected shape is "Key:v1,v2;Key2:v3". Taking First and Last of the colon
                    // split ignores any middle segments. A segment with no colon uses the whole
                    // text as both the key and the value list.
                    string[] globalFilterItems = customQuery.Split(';');
                    foreach (string globalItem in globalFilterItems)
                    {
                        string key = globalItem.Split(':').First();
                        string[] values = globalItem.Split(':').Last().Split(','); ;
                        foreach (string item in values)
                        {
                            // Empty values, such as those from a trailing comma, add nothing.
                            if (!string.IsNullOrEmpty(item))
                            {
                                // The first value of a date key starts the group. Later values
                                // take the OR-appending branch below. Non-date keys always go to
                                // that branch, and it handles an empty group itself.
                                if (string.IsNullOrEmpty(customFilter) && (key == "RenewalDate" || key == "ExpiryDate"))
                                {
                                    DateTime dateValue;
                                    // "90 daysgt" means later than 90 days from now. Dates are
                                    // written into the expression as quoted text using DateTime's
                                    // default ToString for the current culture.
                                    if (item == "90 daysgt")
                                    {
                                        dateValue = DateTime.Now.AddDays(90);
                                        customFilter = key + " > \"" + dateValue + "\"";
                                    }
                                    else if (item == "Overdue")
                                    {
                                        customFilter = key + " < \"" + DateTime.Now + "\"";
                                    }
                                    else if (item == "Overdue / Expired")
                                    {
                                        // Replaces the date condition with a status test, so this
                                        // value filters on Status rather than on the key's date.
                                        customFilter = "Status = \"Expired\"";
                                    }
                                    else
                                    {

                                        dateValue = DateTime.Now.AddDays(Convert.ToDouble(item));
                                        customFilter = "(" + key + " < \"" + dateValue + "\" AND " + key + " > \"" + DateTime.Now + "\")";
                                    }

                                }
                                else
                                {
                                    if (key == "RenewalDate" || key == "ExpiryDate")
                                    {
                                        DateTime dateValue;
                                        if (item == "90 daysgt")
                                        {
                                            dateValue = DateTime.Now.AddDays(90);
                                            customFilter = customFilter + " OR " + key + " > \"" + dateValue + "\"";
                                        }
                                        else if (item == "Overdue")
                                        {
                                            customFilter = customFilter + " OR " + key + " < \"" + DateTime.Now + "\"";
                                        }
                                        else if (item == "Overdue / Expired")
                                        {
                                            // Overwrites, rather than appends to, any conditions
                                            // already built for this key. Later values of the same
                                            // key still append with OR.
                                            customFilter = "Status = \"Expired\"";
                                        }
                                        else
                                        {
                                            dateValue = DateTime.Now.AddDays(Convert.ToDouble(item));
                                            var value = "(" + key + " < \"" + dateValue + "\"";
                                            value = value + " AND " + key + " > \"" + DateTime.Now + "\")";
                                            customFilter = customFilter + " OR " + value;
                                        }
                                    }
                                    else
                                    {
                                        // Non-date keys come from the caller, so the key must name
                                        // a public RequestEntity property (any case) before it is
                                        // written into the expression. An unknown key throws, and
                                        // the method returns an empty list.
                                        EnsureRequestEntityProperty(key);
                                        if (string.IsNullOrEmpty(customFilter))
                                            customFilter = key + " = @" + filterValues.Count;
                                        else
                                            customFilter = customFilter + " OR " + key + " = @" + filterValues.Count;
                                        // The value is added after the text that refers to it, so
                                        // @Count matches its index. For example,
                                        // "Status:Open,Closed" gives "Status = @0 OR Status = @1"
                                        // with values ["Open","Closed"].
                                        filterValues.Add(item);
                                    }

                                }
                            }
                        }
                        // A key whose values were all empty contributes no group, so no stray "AND
                        // ()" is produced.
                        if (!string.IsNullOrEmpty(customFilter))
                        {
                            if (string.IsNullOrEmpty(filter))
                                filter = "(" + customFilter + ")";
                            else
                                filter = filter + " AND (" + customFilter + ")";
                        }
                        // Reset per key so the next group starts empty and the first-value check
                        // above applies to it again.
                        customFilter = string.Empty;

                    }

                }

                if (!string.IsNullOrEmpty(filter))
                {
                    // AsQueryable lets System.Linq.Dynamic.Core parse the string predicate over
                    // the in-memory sequence. The values are bound in order to the @n
                    // placeholders.
                    var queryableData = objRequestList.AsQueryable();
                    objRequestList = queryableData.Where(filter, filterValues.ToArray());
                }
                #endregion GlobalFilter

                #region Keyword Search
                // Case-insensitive substring match across eleven text fields. Each field is
                // dereferenced, so a null one throws when the list is materialised, and the catch
                // then returns an empty list.
                if (!string.IsNullOrEmpty(searchKeyword))
                {
                    objRequestList = objRequestList.Where(u => u.RequestTitle.ToLower().Contains(searchKeyword.ToLower()) || u.Description.ToLower().Contains(searchKeyword.ToLower()) || u.RequestType.ToLower().Contains(searchKeyword.ToLower()) || u.ContractArea.ToLower().Contains(searchKeyword.ToLower()) || u.Status.ToLower().Contains(searchKeyword.ToLower())
                                                  || u.Counterparty.ToLower().Contains(searchKeyword.ToLower()) || u.BusinessArea.ToLower().Contains(searchKeyword.ToLower()) || u.BusinessAreaPath.ToLower().Contains(searchKeyword.ToLower())
                                                  || u.CompanyProfile.ToLower().Contains(searchKeyword.ToLower()) || u.ApprovedBy.ToLower().Contains(searchKeyword.ToLower()) || u.CreatedBy.ToLower().Contains(searchKeyword.ToLower()));
                }
                #endregion Keyword Search

                #region HomeMenu
                // The people fields hold semicolon-separated names. Each is lower-cased, "; " is
                // collapsed to ";", the text is split and each part is trimmed before an exact
                // comparison with the lower-cased userName. For example, "Ann; Bob " becomes
                // ["ann","bob"] and matches "BOB".
                if (viewname == "All")
                {
                    // With a specific area chosen, the view shows every non-recycled request in
                    // that area, regardless of the user.
                    if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                    {
                        objRequestList = objRequestList.Where(c => c.BusinessAreaPath == businessAreaPath && c.InRecycleBin != "Yes");
                    }
                    else
                    {
                        objRequestList = objRequestList.Where(c => c.InRecycleBin != "Yes" && (c.AssignedTo.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.CreatedBy.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.Approvers.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.Reviewers.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || (c.IsDraft == "Yes" && (c.CreatedBy.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())))
                                                            || c.RequestCollaborators.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.Requestor.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())));
                    }
                }
                else if (viewname == "Draft")
                {
                    // Drafts are shown only to the person listed in CreatedBy, whatever area was
                    // chosen.
                    objRequestList = objRequestList.Where(c => c.InRecycleBin != "Yes" && c.IsDraft == "Yes" && c.CreatedBy.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower()));
                }
                else if (viewname == "Pending")
                {
                    // Pending means not a draft and not Completed or Cancelled. It follows the
                    // same area-versus-user split as the "All" view.
                    if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                    {
                        objRequestList = objRequestList.Where(c => c.BusinessAreaPath == businessAreaPath && c.InRecycleBin != "Yes" && c.IsDraft != "Yes" && c.Status != "Completed" && c.Status != "Cancelled");
                    }
                    else
                    {
                        objRequestList = objRequestList.Where(c => c.InRecycleBin != "Yes" && c.IsDraft != "Yes" && c.Status != "Completed" && c.IsDraft != "Yes" && c.Status != "Cancelled" && (c.AssignedTo.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.CreatedBy.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.Submittedby.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.Approvers.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.Reviewers.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.RequestCollaborators.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.Requestor.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())));
                    }

                }
                else if (viewname == "Unassigned")
                {
                    // Unassigned means AssignedTo is empty or whitespace. A null AssignedTo throws
                    // when the list is enumerated.
                    objRequestList = objRequestList.Where(c => c.InRecycleBin != "Yes" && c.IsDraft != "Yes" && string.IsNullOrEmpty(c.AssignedTo.Trim()));
                }
                else if (viewname == "Submitted")
                {
                    // Here the "; " collapse is skipped, but each part is still trimmed, so the
                    // match works the same way as in the other views.
                    objRequestList = objRequestList.Where(c => c.InRecycleBin != "Yes" && c.IsDraft != "Yes" && c.Submittedby.ToLower().Split(';').Select(x => x.Trim()).Contains(userName.ToLower()));
                }
                else if (viewname == "Assigned")
                {
                    objRequestList = objRequestList.Where(c => c.InRecycleBin != "Yes" && c.IsDraft != "Yes" && c.AssignedTo.ToLower().Split(';').Select(x => x.Trim()).Contains(userName.ToLower()));
                }
                else if (viewname == "Delayed")
                {
                    // Only requests with a RequiredByDate are kept. The comparison uses calendar
                    // dates, so yesterday counts as delayed and today does not. This view has no
                    // user restriction.
                    objRequestList = objRequestList.Where(c => c.InRecycleBin != "Yes" && c.IsDraft != "Yes" && c.Status != "Completed" && c.Status != "Cancelled" && (c.RequiredByDate != null ? c.RequiredByDate.Value.Date < DateTime.Now.Date : false));
                }
                else if (viewname == "Completed")
                {
                    // Completed requests use the same pattern: the whole area when one is chosen,
                    // otherwise only requests that name the user.
                    if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                    {
                        objRequestList = objRequestList.Where(c => c.BusinessAreaPath == businessAreaPath && c.InRecycleBin != "Yes" && c.IsDraft != "Yes" && c.Status == "Completed");
                    }
                    else
                    {
                        objRequestList = objRequestList.Where(c => c.InRecycleBin != "Yes" && c.IsDraft != "Yes" && c.Status == "Completed" && (c.AssignedTo.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.CreatedBy.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.Submittedby.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.Approvers.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.Reviewers.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.RequestCollaborators.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.Requestor.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())));
                    }

                }
                else if (viewname == "Cancelled")
                {
                    // Cancelled requests mirror the Completed view, with the status test swapped.
                    if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                    {
                        objRequestList = objRequestList.Where(c => c.BusinessAreaPath == businessAreaPath && c.InRecycleBin != "Yes" && c.IsDraft != "Yes" && c.Status == "Cancelled");
                    }
                    else
                    {
                        objRequestList = objRequestList.Where(c => c.InRecycleBin != "Yes" && c.IsDraft != "Yes" && c.Status == "Cancelled" && (c.AssignedTo.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.CreatedBy.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.Submittedby.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.Approvers.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.Reviewers.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.RequestCollaborators.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())
                                                            || c.Requestor.ToLower().Trim().Replace("; ", ";").Split(';').Select(x => x.Trim()).Contains(userName.ToLower())));
                    }

                }
                else if (viewname == "In Recycle Bin")
                {
                    // Keeps only recycled rows. This works because the earlier area step left them
                    // in for this view. Any view name not listed here, including null, adds no
                    // view filter.
                    objRequestList = objRequestList.Where(c => c.InRecycleBin == "Yes");
                }

                #endregion

                #region User_Permission

                // Without a userID the permission step is skipped entirely. Otherwise the narrowed
                // sequence is passed in and GetRequestsByPermission's result replaces it.
                if (!string.IsNullOrEmpty(userID))
                {
                    var _userPermission = GetRequestsByPermission(accountID, userID, objRequestList);
                    objRequestList = _userPermission;

                }

                #endregion

                #region Column Sorting
                // Materialising here runs every deferred filter inside the try. Storing the list
                // in objFilteredList as well means a later sort failure still returns these rows.
                objFilteredList = objRequestList = objRequestList.ToList();
                if (!string.IsNullOrEmpty(sortBy))
                {
                    if (string.IsNullOrEmpty(orderBy))
                    {
                        orderBy = "ASC";
                    }
                    // sortBy goes into a dynamic OrderBy string, so it must name a RequestEntity
                    // property. An unknown name throws, and the unsorted list is returned.
                    EnsureRequestEntityProperty(sortBy);
                    string direction = orderBy.ToUpper();
                    // Direction is upper-cased before checking, so "desc" is accepted as "DESC".
                    // Anything else throws, and the unsorted list is returned.
                    if (direction.Trim() != "ASC" && direction.Trim() != "DESC" && direction.Trim() != "ASCENDING" && direction.Trim() != "DESCENDING")
                    {
                        throw new ArgumentException("Unknown sort order: " + orderBy);
                    }
                    // For example, sortBy "Status" with orderBy "desc" produces the ordering
                    // "Status DESC".
                    objRequestList = objRequestList.ToList().OrderBy(sortBy + " " + direction);
                }
                #endregion
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // accountID is passed as its own argument. The array holds the other inputs as
                // context for the log entry.
                objErrorLog.LogError(ex, "RequestManager : GetFilteredRecords", accountID, LogPriority.High.ToString(), ModuleType.RequestManager.ToString(), LogType.Trace.ToString(), new[] { businessAreaPath, userID, searchKeyword, customQuery, sortBy, orderBy });
                // Holds either the empty starting list or the materialised but unsorted list,
                // depending on how far the method got.
                objRequestList = objFilteredList;
            }
            return objRequestList;
        }

        /// <summary>
        /// Rejects a null, empty or whitespace name, or one that is not a public instance property
        /// of RequestEntity. The match ignores case and surrounding spaces. For example, "status"
        /// passes, but "Status;" throws ArgumentException.
        /// </summary>
        private static void EnsureRequestEntityProperty(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || typeof(RequestEntity).GetProperty(name.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) == null)
            {
                throw new ArgumentException("Unknown field: " + name);
            }
        }


        /// <summary>
        /// Returns null if the request is not found, if an exception occurs first, or if the table
        /// branch finds no contracts for the tenant. Otherwise it returns the matching contracts
        /// ordered by title, possibly an empty array.
        /// </summary>
        public IEnumerable<ContractsEntity> GetRelatedContractToRequest(string accountid, string RequestID)
        {
            IEnumerable<ContractsEntity> ContractDetails = null;
            RequestEntity objRequest = GetRequestDetails(accountid, RequestID, "");
            if (objRequest != null)
            {
                try
                {
                    string RelatedContracts = objRequest.RelatedContracts != null && objRequest.RelatedContracts != "" ? objRequest.RelatedContracts.TrimStart(';').TrimEnd(';') != "" ? objRequest.RelatedContracts.TrimStart(';').TrimEnd(';') : "" : "";
                    // A null RelatedContracts throws here, and the method logs it and returns
                    // null. The loaded request's field is rewritten in place. For example, "Lease
                    // A; Supply B" splits into ["Lease A","Supply B"].
                    objRequest.RelatedContracts = objRequest.RelatedContracts.Replace("; ", ";");
                    string[] ContractList = objRequest.RelatedContracts.Split(';');
                    // Inside a web request the contract cache is used. Outside one, such as in a
                    // background job, the table is queried directly.
                    if (HttpContext.Current != null)
                    {
                        ContractCache objContractCache = new ContractCache();
                        ContractDetails = objContractCache.GetContractCache(accountid);
                        if (ContractDetails.Count() > 0)
                        {
                            // Titles must match exactly, including case. The result is
                            // materialised as an array and ordered by title. If the cache is
                            // empty, it is returned as is.
                            ContractDetails = ContractDetails.Where(CTL => ContractList.Any(val => CTL.ContractTitle.Equals(val))).ToArray();
                            ContractDetails = ContractDetails.OrderBy(li => li.ContractTitle).ToArray();
                        }
                    }
                    else
                    {

                        // Shared with the other methods and created only once per instance.
                        if (objTableStorage == null)
                        {
                            objTableStorage = new TableStorageHandler();
                        }
                        CloudTable objTableReference = objTableStorage.GetTableReference("Contracts");
                        // The table is created if missing, so an unknown tenant yields no rows
                        // rather than an error. All of the tenant's contracts are fetched by
                        // PartitionKey and then filtered in memory.
                        objTableReference.CreateIfNotExists();
                        TableQuery<ContractsEntity> ContractsQueryObj = new TableQuery<ContractsEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountid));
                        IEnumerable<ContractsEntity> contractsResult = objTableReference.ExecuteQuery(ContractsQueryObj);
                        if (contractsResult.Count() > 0)
                        {
                            contractsResult = contractsResult.Where(CTL => ContractList.Any(val => CTL.ContractTitle.Equals(val))).ToArray();
                            ContractDetails = contractsResult.OrderBy(li => li.ContractTitle).ToArray();
                        }
                    }

                }
                catch (Exception ex)
                {
                    if (objErrorLog == null)
                    {
                        objErrorLog = new eContracts365ErrorLog();
                    }
                    // Logged under the ContractManager module type. The method then returns
                    // whatever ContractDetails held at the point of failure.
                    objErrorLog.LogError(ex, "RequsetManager : GetRelatedContractToRequest", accountid, LogPriority.High.ToString(), ModuleType.ContractManager.ToString(), LogType.Trace.ToString(), new[] { RequestID });
                }
            }

            return ContractDetails;
        }

        /// <summary>
        /// Returns the tenant's newest configuration row by Timestamp. It returns null if the
        /// partition is empty or any storage call fails.
        /// </summary>
        public GlobalFieldConfiguration GetGlobalFields(string tenantID)
        {
            GlobalFieldConfiguration globalLanguageObj = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTableReference = objTableStorage.GetTableReference("GlobalFieldConfiguration");
                objTableReference.CreateIfNotExists();
                string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);
                TableQuery<GlobalFieldConfiguration> languageQuery = new TableQuery<GlobalFieldConfiguration>().Where(filter);
                // Every row in the tenant's partition is fetched, and the newest one is chosen in
                // memory.
                globalLanguageObj = objTableReference.ExecuteQuery(languageQuery).OrderByDescending(a => a.Timestamp).FirstOrDefault();

            }
            catch (Exception e)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // This call uses a shorter LogError overload, without the priority, module and
                // input arguments.
                objErrorLog.LogError(e, "RequestManager : GetGlobalFields", tenantID, "GlobalFieldConfiguration");
            }
            return globalLanguageObj;
        }

    }
}
