/*
 * Reads request entities from the Azure Table "Requests", whose partitions are keyed by account
 * ID, and works out what each user may do with them. The query methods each get a table reference,
 * create the table if it is missing, build an OData filter string, run it and return the results
 * as a list. On any exception they log it and return null. The permission methods load the user's
 * row from the "Users" table through UtilityManager.GetSingleEntity and write the resulting tier
 * ("Manage", "Contribute" or "View") onto the passed entities in place, so callers see those
 * changes on their own objects.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using LinqKit;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Cyvivik.eContracts365.RequestManager
{
    public partial class RequestManager
    {
        QueueStorageHandler objQueueStorage = new QueueStorageHandler("requests");
        /// <summary>
        /// Shared handlers. Before each method uses the table handler or the error log, it checks
        /// for null and creates a new instance, so a null in these fields is tolerated.
        /// </summary>
        TableStorageHandler objTableStorage = new TableStorageHandler();
        eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
        General.General objGeneral = new General.General();
        UtilityManager.UtilityManager objUtilityManager = new Cyvivik.eContracts365.UtilityManager.UtilityManager();

        /// <summary>
        /// Replaces the instances made by the field initializers with new ones. The queue handler
        /// keeps the instance from its initializer.
        /// </summary>
        public RequestManager()
        {
            objGeneral = new General.General();
            objTableStorage = new TableStorageHandler();
            objErrorLog = new eContracts365ErrorLog();
            objUtilityManager = new UtilityManager.UtilityManager();
        }
                     
        /// <summary>
        /// Returns every request in the account's partition. Returns null, not an empty list, when
        /// the table call fails, so callers must check for null.
        /// </summary>
        public IEnumerable<RequestEntity> GetRequests(string accountID)
        {
            IEnumerable<RequestEntity> requests = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("Requests");
                // Creates the "Requests" table on first use, so an empty storage account yields an
                // empty list instead of an error.
                cloudTable.CreateIfNotExists();

                string strQry = string.Empty;
                // The RowKey condition is ANDed with the PartitionKey equality on the next line.
                // The partition filter is what limits the results to one account.
                strQry = TableQuery.GenerateFilterCondition("RowKey", "ne", null);
                strQry = TableQuery.CombineFilters(strQry, TableOperators.And, TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                TableQuery<RequestEntity> query = new TableQuery<RequestEntity>().Where(strQry);

                // ToList runs the whole query at once, so no later enumeration goes back to
                // storage.
                requests = cloudTable.ExecuteQuery(query).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequests", accountID, LogPriority.High.ToString(), ModuleType.RequestManager.ToString(), LogType.Exception.ToString());
            }
            // This is still null if the try block threw before the assignment.
            return requests;
        }

        /// <summary>
        /// Same query as GetRequests, materialized as IRequestEntity. Errors are logged under the
        /// GetRequests label.
        /// </summary>
        public IEnumerable<IRequestEntity> GetIRequests(string accountID)
        {
            IEnumerable<IRequestEntity> requests = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("Requests");
                cloudTable.CreateIfNotExists();

                string strQry = string.Empty;
                strQry = TableQuery.GenerateFilterCondition("RowKey", "ne", null);
                strQry = TableQuery.CombineFilters(strQry, TableOperators.And, TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                TableQuery<IRequestEntity> query = new TableQuery<IRequestEntity>().Where(strQry);

                requests = cloudTable.ExecuteQuery(query).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequests", accountID, LogPriority.High.ToString(), ModuleType.RequestManager.ToString(), LogType.Exception.ToString());
            }
            return requests;
        }
        /// <summary>
        /// Returns only requests whose InRecycleBin property is the exact string "Yes". Other
        /// values such as "yes" or "true" are not matched.
        /// </summary>
        public IEnumerable<RequestEntity> GetRequestsInRecyclebin(string accountID)
        {
            IEnumerable<RequestEntity> requests = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("Requests");
                cloudTable.CreateIfNotExists();

                string strQry = string.Empty;
                strQry = TableQuery.GenerateFilterCondition("RowKey", "ne", null);
                strQry = TableQuery.CombineFilters(strQry, TableOperators.And, TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                // Each CombineFilters call wraps the earlier filter and ANDs on one more
                // condition, so all three conditions must hold.
                strQry = TableQuery.CombineFilters(strQry, TableOperators.And, TableQuery.GenerateFilterCondition("InRecycleBin", QueryComparisons.Equal, "Yes"));
                TableQuery<RequestEntity> query = new TableQuery<RequestEntity>().Where(strQry);

                requests = cloudTable.ExecuteQuery(query).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequestsInRecyclebin", accountID, LogPriority.High.ToString(), ModuleType.RequestManager.ToString(), LogType.Exception.ToString());
            }
            return requests;
        }

        /// <summary>
        /// Returns the account's requests that match requestStatus exactly and are not marked as
        /// being in the recycle bin. requestStatus is also passed to the error log as context.
        /// </summary>
        public IEnumerable<RequestEntity> GetRequestsByRequestStatus(string accountID, string requestStatus)
        {
            IEnumerable<RequestEntity> requests = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("Requests");
                cloudTable.CreateIfNotExists();

                string strQry = string.Empty;
                strQry = TableQuery.GenerateFilterCondition("RowKey", "ne", null);
                strQry = TableQuery.CombineFilters(strQry, TableOperators.And, TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                // This is the opposite of the recycle-bin filter, so the two queries split the
                // account's requests on the InRecycleBin value "Yes".
                strQry = TableQuery.CombineFilters(strQry, TableOperators.And, TableQuery.GenerateFilterCondition("InRecycleBin", QueryComparisons.NotEqual, "Yes"));
                strQry = TableQuery.CombineFilters(strQry, TableOperators.And, TableQuery.GenerateFilterCondition("Status", QueryComparisons.Equal, requestStatus));
                TableQuery<RequestEntity> query = new TableQuery<RequestEntity>().Where(strQry);

                requests = cloudTable.ExecuteQuery(query).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequestsByRequestStatus", accountID, LogPriority.High.ToString(), ModuleType.RequestManager.ToString(), LogType.Exception.ToString(), requestStatus);
            }
            return requests;
        }

        /// <summary>
        /// Filters the given requests down to those the user may see and sets Permission on each
        /// entity it keeps. The result starts as an empty list. It stays empty if the user row is
        /// not found, and it is still returned, possibly partly filled, after an exception. Each
        /// request gets only the highest tier it qualifies for, because later tiers skip RowKeys
        /// that are already collected. For example, a user who is a Reviewer on a request and also
        /// holds Manage rights on its BusinessAreaPath ends up with "Manage".
        /// </summary>
        public List<RequestEntity> GetRequestsByPermission(string accountID, string userID, IEnumerable<RequestEntity> requests)
        {
            List<RequestEntity> requestsAll = new List<RequestEntity>();
            try
            {
                General.General objGeneral = new General.General();

                string userName = string.Empty;

                // Looks up the user by RowKey inside the account's partition of the "Users" table.
                UsersEntity user = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "RowKey", userID);

                if (user != null)
                {
                    // This is a substring check on UserType, so any type string containing "Global
                    // Contract Owner" grants Manage on every input request.
                    if (user.UserType.Contains("Global Contract Owner"))
                    {
                        requestsAll = requestsAll.Concat(requests).ToList();
                        // Sets the Permission on the caller's own entity objects.
                        requestsAll.ForEach(d => d.Permission = "Manage");
                    }
                    else
                    {
                        
                        userName = user.UserName;
                        // Splitting a field with no ';' gives one item. Empty items are dropped,
                        // so an empty field gives no items. A
                        // null field throws.
                        var businessArea = user.BusinessArea.Split(';').Select(x => x.Trim()).Where(x => x != "").ToArray(); //All users have Manage permission in business area
                        var businessAreaContribute = user.BusinessAreaContribute.Split(';').Select(x => x.Trim()).Where(x => x != "").ToArray();
                        var businessAreaRead = user.BusinessAreaRead.Split(';').Select(x => x.Trim()).Where(x => x != "").ToArray();

                        // Narrow to requests this user has any link to. Name fields are split on
                        // ';' and each name is matched exactly. Business
                        // areas use an exact Equals against BusinessAreaPath. Any null field here
                        // throws and ends up in the catch below.
                        requests = requests.Where(d => IsUserListed(d.CreatedBy, userName) ||
                                                IsUserListed(d.AssignedTo, userName) ||
                                                IsUserListed(d.RequestCollaborators, userName)
                                                || IsUserListed(d.Requestor, userName)
                                                || IsUserListed(d.ContractAreaAdministrators, userName)
                                                || IsUserListed(d.BusinessAreaOwners, userName)
                                                || businessArea.Any(val => d.BusinessAreaPath.Equals(val))
                                                //Approvers
                                                || IsUserListed(d.Approvers, userName)
                                                //Reviewers
                                                || IsUserListed(d.Reviewers, userName)
                                                || businessAreaContribute.Any(val => d.BusinessAreaPath.Equals(val))
                                                || businessAreaRead.Any(val => d.BusinessAreaPath.Equals(val))
                                                ).ToList();
                        // Manage tier: the user is a creator, an assignee or a contract area
                        // administrator, or the request's BusinessAreaPath is one of the user's
                        // Manage business areas.
                        var requestManage = requests
                                                .Where(d => IsUserListed(d.CreatedBy, userName) ||
                                                IsUserListed(d.AssignedTo, userName)
                                                || IsUserListed(d.ContractAreaAdministrators, userName)
                                                || businessArea.Any(val => d.BusinessAreaPath.Equals(val))
                                                ).ToList();
                        requestManage.ForEach(d => d.Permission = "Manage");
                        if (requestManage.Count > 0)
                        {
                            requestsAll = requestsAll.Concat<RequestEntity>(requestManage).ToList();
                            // This Where is lazy and captures the variable requestsAll, not its
                            // current list. Each later enumeration of requests therefore excludes
                            // every RowKey collected so far, including those added after this
                            // line.
                            requests = requests.Where(u2 => !requestsAll.Select(t2 => t2.RowKey).Contains(u2.RowKey));
                        }
                        // Count() re-runs the whole chain of lazy filters. The Where on the next
                        // line then runs it again.
                        if (requests.Count() > 0)
                        {
                            
                            // Contribute tier: the user is an approver, reviewer, collaborator,
                            // requestor or business area owner, or the path is one of the user's
                            // Contribute areas. Requests already marked Manage are no longer in
                            // this sequence.
                            var requestContribute = requests.Where(d => IsUserListed(d.Approvers, userName) ||
                                                    IsUserListed(d.Reviewers, userName) ||
                                                    IsUserListed(d.RequestCollaborators, userName) ||
                                                    IsUserListed(d.Requestor, userName) ||
                                                    businessAreaContribute.Any(val => d.BusinessAreaPath.Equals(val)) //Same as Contribtue
                                                    || IsUserListed(d.BusinessAreaOwners, userName)
                                                    ).ToList();
                            requestContribute.ForEach(d => d.Permission = "Contribute");
                            if (requestContribute.Count > 0)
                            {
                                requestsAll = requestsAll.Concat<RequestEntity>(requestContribute).ToList();
                                requests = requests.Where(u2 => !requestsAll.Select(t2 => t2.RowKey).Contains(u2.RowKey));
                            }
                        }
                        if (requests.Count() > 0)
                        {
                            //Other user from here
                            //Read
                            var requestRead = requests.Where(d => businessAreaRead.Any(val => d.BusinessAreaPath.Equals(val))).ToList();
                            requestRead.ForEach(d => d.Permission = "View");
                            if (requestRead.Count > 0)
                            {
                                requestsAll = requestsAll.Concat<RequestEntity>(requestRead).ToList();
                            }
                        }
                    }
                    //Drafts are visible only to their creator
                    if(requestsAll != null)
                    {
                        // Compares the whole CreatedBy field with the user name, without splitting
                        // on ';'. This also applies to Global Contract Owners, so a draft whose
                        // CreatedBy lists several names is dropped for everyone.
                        requestsAll = requestsAll.Where(c => c.IsDraft != "Yes" || c.CreatedBy == user.UserName).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Builds the log context by serializing each request to XML, each one preceded by
                // ';'. It uses whatever sequence requests held when the error happened, which may
                // be the input or a narrowed version of it.
                string requestNo = "";
                foreach (var item in requests)
                {
                    StringWriter myWriter = new StringWriter();
                    XmlSerializer mySerializer = new XmlSerializer(item.GetType());
                    mySerializer.Serialize(myWriter, item);
                    requestNo = requestNo + ";" +myWriter.ToString();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequestsByPermission", accountID, LogPriority.High.ToString(), ModuleType.RequestManager.ToString(), LogType.Exception.ToString(), userID, requestNo);
            }
            // On exception, this returns whatever had been collected before the failure.
            return requestsAll;
        }

        /// <summary>
        /// Works out the tier for a single request and returns the same entity with Permission set.
        /// It returns null when the user is not found, the request is not visible to them, or an
        /// exception occurs.
        /// </summary>
        private RequestEntity GetRequestPermission(string accountID, string userID, RequestEntity requests)
        {
            try
            {
                General.General objGeneral = new General.General();
                string userName = string.Empty;

                UsersEntity user = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "RowKey", userID);

                if (user != null)
                {
                    // Global Contract Owners get Manage before the draft check, so they also get
                    // Manage on other users' drafts.
                    if (user.UserType.Contains("Global Contract Owner"))
                    {
                        requests.Permission = "Manage";
                    }
                    else
                    {
                        if (requests.IsDraft == "Yes")
                        {
                            // Splits CreatedBy on ';' and matches names exactly, so a draft is
                            // visible to any one of its listed creators.
                            if (requests.CreatedBy.Split(';').Select(x => x.Trim()).ToArray().Contains(user.UserName))
                                requests.Permission = "Manage";
                            else
                                requests = null;
                        }
                        else
                        {
                            userName = user.UserName;
                            // Unlike GetRequestsByPermission, empty items are kept after
                            // splitting.
                            var businessArea = user.BusinessArea.Split(';').Select(x => x.Trim()).ToArray(); //All users have Manage permission in business area
                            var businessAreaContribute = user.BusinessAreaContribute.Split(';').Select(x => x.Trim()).ToArray();
                            var businessAreaRead = user.BusinessAreaRead.Split(';').Select(x => x.Trim()).ToArray();

                            // The name checks here use substring Contains on the whole field
                            // instead of IsUserListed, and business areas are compared with the
                            // request's BusinessArea rather than BusinessAreaPath. The first
                            // branch that matches sets the tier.
                            if ((requests.CreatedBy.Contains(userName) ||
                                    requests.AssignedTo.Contains(userName)
                                    || requests.ContractAreaAdministrators.Contains(userName)
                                    || businessArea.Any(val => requests.BusinessArea.Equals(val))
                                    ))
                            {
                                requests.Permission = "Manage";
                            }
                            else if (requests.Approvers.Contains(userName) ||
                                        requests.Reviewers.Contains(userName) ||
                                        requests.BusinessAreaOwners.Contains(userName) ||
                                        businessAreaContribute.Any(val => requests.BusinessArea.Equals(val)))
                            {
                                requests.Permission = "Contribute";
                            }
                            else if (businessAreaRead.Any(val => requests.BusinessArea.Equals(val)))
                            {
                                requests.Permission = "View";
                            }
                            else
                            {
                                requests = null;
                            }
                        }

                    }
                }
                else
                {
                    // A user ID with no matching row gets no access.
                    requests = null;
                }

            }
            catch (Exception ex)
            {
                // Clears the result so that a failed check never returns a partly evaluated
                // request.
                requests = null;
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequestsByPermission", accountID, LogPriority.High.ToString(), ModuleType.RequestManager.ToString(), LogType.Exception.ToString(), userID, "");
            }
            return requests;
        }

        /// <summary>
        /// True when userName equals one of the ';'-separated names after trimming. The comparison
        /// is exact and case-sensitive. For example, "Ann; Bob" with "Bob" gives true, while "Bo"
        /// gives false. A null names value throws.
        /// </summary>
        private static bool IsUserListed(string names, string userName)
        {
            return names.Split(';').Select(x => x.Trim()).Contains(userName);
        }
    }
}
