/*
 * Builds the contract lists shown on dashboards and search pages for one account, each call
 * returning a filtered sequence of ContractsEntity rows. Most methods load every contract of the
 * account through GetContracts or ContractCache. They drop recycle-bin and draft rows in memory,
 * then narrow by exact, case-sensitive Status strings or by role fields. Most of them sort newest
 * Timestamp first. When a userID is supplied, the list is finally trimmed by a permission helper.
 * Exceptions are caught and logged through the shared objErrorLog field, which is created on first
 * use, as objTableStorage is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Data;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using System.Xml.XPath;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using System.Dynamic;
using System.Web;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.CacheManager;
using LinqKit;
using Cyvivik.eContracts365.ErrorLogManager;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {
        #region Contracts Type Dashboard Methods [Recently Active Contracts&Recently Renewed Contracts]
        /// <summary>
        /// Get Recently Active Contract
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="userID"></param>
        /// <returns>IEnumerable<ContractsEntity></returns>
        public IEnumerable<ContractsEntity> GetRecentActiveContracts(string accountID, string userID)
        {
            IContractsEntity oContractsEntity = new IContractsEntity();
            IEnumerable<ContractsEntity> ContractList = null;
            try
            {
                // The table handler is a shared field created lazily, so the first caller pays its
                // construction and later calls reuse it.
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }
                Microsoft.WindowsAzure.Storage.Table.CloudTable cloudTable = objTableStorage.GetTableReference("Contracts");
                // Creating the table when absent lets a new account query an empty table instead
                // of failing with a missing-table error.
                cloudTable.CreateIfNotExists();

                string filter1 = Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("Status", QueryComparisons.Equal, "Active");
                // Filtering by PartitionKey keeps the query within one account's partition, since
                // rows are partitioned by accountID.
                string filter2 = Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                // Yields a server-side filter of the form (PartitionKey eq accountID) and (Status
                // eq 'Active'), so only active rows of this account are transferred.
                string combinedFilter = Microsoft.WindowsAzure.Storage.Table.TableQuery.CombineFilters(filter2, TableOperators.And, filter1);


                Microsoft.WindowsAzure.Storage.Table.TableQuery<ContractsEntity> query
                    = new Microsoft.WindowsAzure.Storage.Table.TableQuery<ContractsEntity>().Where(combinedFilter);

              
                // Table storage returns rows in key order, so the recency ordering has to be done
                // in memory after ToList materialises the results.
                ContractList = cloudTable.ExecuteQuery(query).ToList()
                    .OrderByDescending<ContractsEntity, DateTimeOffset>(a => a.Timestamp);
                // A row survives only when InRecycleBin is not "Yes" and IsDraft is exactly "No"
                // or empty. A null IsDraft fails both tests and is excluded, while a null
                // InRecycleBin passes.
                ContractList = ContractList.Where(contract => contract.InRecycleBin != "Yes" && (contract.IsDraft == "No" || contract.IsDraft == ""));

                // With an empty userID no permission trimming happens and every matching row of
                // the account is returned.
                if (!string.IsNullOrEmpty(userID))
                {
                    // The helper receives the already filtered and ordered sequence, and its List
                    // result replaces it, so the caller gets a materialised list.
                    List<ContractsEntity> lst = GetContractsByPermission(accountID, userID, ContractList);
                    ContractList = lst;
                }
            }
            catch (Exception exc)
            {
                // On failure the error is logged and null is returned.
                ContractList = null;
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(exc, "ContractManager : GetRecentActiveContracts", accountID, LogPriority.Low.ToString(), ModuleType.ContractManager.ToString(), LogType.Functionality.ToString(), userID);
 
            }
            return ContractList;
        }

        /// <summary>
        /// Get Recently Renewed Contracts
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="userID"></param>
        /// <returns>IEnumerable<ContractsEntity></returns>
        public IEnumerable<ContractsEntity> GetRecentlyRenewedContracts(string accountID, string userID)
        {
            IEnumerable<ContractsEntity> ContractList = null;
            string filterString = "";
            try
            {
                // Unlike GetRecentActiveContracts, this starts from the account's full contract
                // set from GetContracts and does all filtering in memory.
                ContractList = GetContracts(accountID);
                ContractList = ContractList.Where(contract => contract.InRecycleBin != "Yes" && (contract.IsDraft == "No" || contract.IsDraft == ""))
                    .OrderByDescending<ContractsEntity, DateTimeOffset>(a => a.Timestamp);

                // A Dynamic LINQ expression, parsed at run time against ContractsEntity
                // properties, so Status must name a real property. For example, a row with Status
                // "Renewed" passes and one with "Active" does not.
                filterString = "Status=\"Extended\" OR Status=\"Renewed\"";

                // filterString is assigned just above, so this branch runs on every successful
                // pass.
                if (!string.IsNullOrEmpty(filterString))
                {
                    // AsQueryable wraps the in-memory sequence so the string-based Where of
                    // System.Linq.Dynamic.Core can be applied, and the Timestamp ordering is kept.
                    var query = ContractList.AsQueryable();
                    ContractList = query.Where(filterString);
                }

                if (!string.IsNullOrEmpty(userID))
                {
                    List<ContractsEntity> lst = GetContractsByPermission(accountID, userID, ContractList);
                    ContractList = lst;
                }
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(exc, "ContractManager : GetRecentlyRenewedContracts", accountID, LogPriority.Low.ToString(), ModuleType.ContractManager.ToString(), LogType.Functionality.ToString(), userID);

            }
            return ContractList;
        }
        /// <summary>
        /// Get Recently Active and Renewed Contracts
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="userID"></param>
        /// <returns>IEnumerable<ContractsEntity></returns>
        public IEnumerable<ContractsEntity> GetRecentlyActiveAndRenewedContracts(string accountID, string userID)
        {
            IEnumerable<ContractsEntity> ContractList = null;
            string filterString = "";
            try
            {
                // Same pipeline as GetRecentlyRenewedContracts, with "Active" added to the status
                // set below.
                ContractList = GetContracts(accountID);
                ContractList = ContractList.Where(contract => contract.InRecycleBin != "Yes" && (contract.IsDraft == "No" || contract.IsDraft == ""))
                    .OrderByDescending<ContractsEntity, DateTimeOffset>(a => a.Timestamp);

                // The trailing space is ignored by the expression parser.
                filterString = "Status=\"Extended\" OR Status=\"Renewed\" OR Status=\"Active\" ";

                if (!string.IsNullOrEmpty(filterString))
                {
                    var query = ContractList.AsQueryable();
                    ContractList = query.Where(filterString);
                }

                if (!string.IsNullOrEmpty(userID))
                {
                    List<ContractsEntity> lst = GetContractsByPermission(accountID, userID, ContractList);
                    ContractList = lst;
                }
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }
				objErrorLog.LogError(exc, "ContractManager : GetRecentlyActiveAndRenewedContracts", accountID, LogPriority.Low.ToString(), ModuleType.ContractManager.ToString(), LogType.Functionality.ToString(), userID);
            }
            return ContractList;
        }
        #endregion

        #region Contracts Search Methods
        /// <summary>
        /// Get Active and Renewed Contracts
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="userID"></param>
        /// <returns>IEnumerable<ContractsEntity></returns>
        public IEnumerable<ContractsEntity> GetActiveContracts(string accountID, string userID)
        {
            IEnumerable<ContractsEntity> ContractList = null;
            try
            {
                ContractList = GetContracts(accountID);
                // The five statuses listed here count as active. No ordering is applied, so rows
                // keep the order GetContracts produced.
                ContractList = ContractList.Where(c => (c.InRecycleBin != "Yes" && (c.IsDraft == "No" || c.IsDraft == "")
                    && (c.Status == "Active" || c.Status == "Up for Renewal" || c.Status == "Renewed"
                         || c.Status == "Extended" || c.Status == "About to Expire")));


                if (!string.IsNullOrEmpty(userID))
                {
                    List<ContractsEntity> lst = GetContractsByPermission(accountID, userID, ContractList);
                    ContractList = lst;
                }

            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                objErrorLog.LogError(exc, "ContractManager : GetActiveContracts", accountID, LogPriority.Low.ToString(), ModuleType.ContractManager.ToString(), LogType.Functionality.ToString(), userID);
            }
            return ContractList;
        }

        /// <summary>
        /// Get Unassigned Contracts
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="stage"></param>
        /// <param name="userID"></param>
        /// <returns>IEnumerable<ContractsEntity></returns>
        public IEnumerable<ContractsEntity> GetUnassignedContracts(string accountID, string stage, string userID)
        {
            IEnumerable<ContractsEntity> ContractList = null;
            string filterString = "";
            try
            {
                ContractList = GetContracts(accountID);
                // Unassigned means ContractManagers is exactly the empty string. A null value does
                // not match and is left out.
                ContractList = ContractList.Where(contract => contract.InRecycleBin != "Yes" && (contract.IsDraft == "No" || contract.IsDraft == "")
                    && contract.ContractManagers == "")
                    .OrderByDescending<ContractsEntity, DateTimeOffset>(a => a.Timestamp);

                // stage is compared after ToLower, so "Pipeline" and "PIPELINE" both select the
                // eight pre-signature statuses. An unrecognised or empty stage leaves filterString
                // empty, and no status filter is applied.
                if (!string.IsNullOrEmpty(stage))
                {
                    if (stage.ToLower() == "pipeline")
                        filterString = "Status=\"New\" OR Status=\"Drafting\" OR Status=\"Awaiting Review\" " +
                            "OR Status=\"Reviewed\" OR Status=\"Awaiting Approval\" OR Status=\"Approved\" " +
                            "OR Status=\"In Negotiation\" OR Status=\"Negotiation Complete\" ";
                    else if (stage.ToLower() == "active")
                        filterString = "Status=\"Signed\" OR Status=\"Active\" OR Status=\"Up for Renewal\" " +
                            "OR Status=\"Renewed\" OR Status=\"Extended\" OR Status=\"About to Expire\" OR Status=\"On Hold\" " +
                            "OR Status=\"Replaced\" OR Status=\"Expired\" OR Status=\"Cancelled\" " +
                            "OR Status=\"Terminated\" OR Status=\"Archived\" ";

                }

                if (!string.IsNullOrEmpty(filterString))
                {
                    var query = ContractList.AsQueryable();
                    // For stage "active", a contract in "Expired" or "Archived" is kept along with
                    // running ones, because that list covers every post-signature status.
                    ContractList = query.Where(filterString);
                }
                // The recycle-bin, draft and empty-manager conditions are applied again to the
                // status-filtered sequence before the permission step.
                ContractList = ContractList.Where(contract => contract.InRecycleBin != "Yes" && (contract.IsDraft == "No" || contract.IsDraft == "")
                    && contract.ContractManagers == "");

                if (!string.IsNullOrEmpty(userID))
                {
                    List<ContractsEntity> lst = GetContractsByPermission(accountID, userID, ContractList);
                    ContractList = lst;
                }
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                // stage and userID are passed to the log as extra context so a failing call can be
                // reproduced.
                objErrorLog.LogError(exc, "ContractManager : GetUnassignedContracts", accountID, LogPriority.Low.ToString(), ModuleType.ContractManager.ToString(), LogType.Functionality.ToString(), stage, userID);
            }
            return ContractList;
        }

        /// <summary>
        /// Get Upcoming Expirations Contracts
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="userID"></param>
        /// <returns>IEnumerable<ContractsEntity></returns>
        public IEnumerable<ContractsEntity> GetUpcomingExpirationsContracts(string accountID, string userID)
        {
            IEnumerable<ContractsEntity> ContractList = null;
            try
            {
                ContractList = GetContracts(accountID);
                // Only non-renewable contracts count as upcoming expirations. Renewable must be
                // "No" or empty and Status exactly "About to Expire", so a renewable contract in
                // that status is not listed here.
                ContractList = ContractList.Where(contract => contract.InRecycleBin != "Yes" && (contract.IsDraft == "No" || contract.IsDraft == "")
                    && (contract.Renewable == "No" || contract.Renewable == "")
                    && (contract.Status == "About to Expire"))
                    .OrderByDescending<ContractsEntity, DateTimeOffset>(a => a.Timestamp);


                if (!string.IsNullOrEmpty(userID))
                {
                    List<ContractsEntity> lst = GetContractsByPermission(accountID, userID, ContractList);
                    ContractList = lst;
                }
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                objErrorLog.LogError(exc, "ContractManager : GetUpcomingExpirationsContracts", accountID, LogPriority.Low.ToString(), ModuleType.ContractManager.ToString(), LogType.Functionality.ToString(), userID);
            }
            return ContractList;
        }

        /// <summary>
        /// Lists renewable contracts awaiting renewal, the counterpart of
        /// GetUpcomingExpirationsContracts. Renewable must be exactly "Yes" and Status exactly "Up
        /// for Renewal", with recycle-bin and draft rows excluded, newest Timestamp first, and a
        /// permission trim when userID is given.
        /// </summary>
        public IEnumerable<ContractsEntity> GetUpcomingRenewalContracts(string accountID, string userID)
        {
            IEnumerable<ContractsEntity> ContractList = null;
            try
            {
                ContractList = GetContracts(accountID);
                ContractList = ContractList.Where(contract => contract.InRecycleBin != "Yes" && (contract.IsDraft == "No" || contract.IsDraft == "")
                    && contract.Renewable == "Yes" 
                    && contract.Status == "Up for Renewal")
                    .OrderByDescending<ContractsEntity, DateTimeOffset>(a => a.Timestamp);

                if (!string.IsNullOrEmpty(userID))
                {
                    List<ContractsEntity> lst = GetContractsByPermission(accountID, userID, ContractList);
                    ContractList = lst;
                }
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                objErrorLog.LogError(exc, "ContractManager : GetUpcomingRenewalContracts", accountID, LogPriority.Low.ToString(), ModuleType.ContractManager.ToString(), LogType.Functionality.ToString(), userID);
            }
            return ContractList;
        }

        /// <summary>
        /// Get My contract
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="businessAreaPath"></param>
        /// <param name="userID"></param>
        /// <param name="userName"></param>
        /// <param name="noOfItem"></param>
        /// <returns>IEnumerable<ContractsEntity></returns>
        public IEnumerable<ContractsEntity> GetMyContracts(string accountID, string businessAreaPath, string userID, string userName, int noOfItem)
        {
            IEnumerable<ContractsEntity> ContractList = null;
            try
            {
                // Reads the account's contracts from ContractCache rather than GetContracts.
                ContractCache objCache = new ContractCache();
                ContractList = objCache.GetContractCache(accountID);
                // The draft test here is IsDraft != "Yes", so rows whose IsDraft is null or any
                // value other than "Yes" are kept, unlike the stricter test in the other methods.
                ContractList = ContractList.Where(c => c.InRecycleBin != "Yes" && c.IsDraft != "Yes");

                    // An empty path or "All" skips the business-area filter, and any other value
                    // must equal BusinessAreaPath exactly.
                    if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                        ContractList = ContractList.Where(c => c.BusinessAreaPath == businessAreaPath);

                    // A case-insensitive substring test across eight role fields. For example,
                    // userName "ann" matches ContractManagers "Joanne;Bob". This differs from the
                    // exact-token test in GetContractsByBusinessAreaPathOrUser.
                    ContractList = ContractList.Where(u => u.ContractManagers.ToLower().Contains(userName.ToLower())
                        || u.ProjectManager.ToLower().Contains(userName.ToLower()) || u.BusinessOwners.ToLower().Contains(userName.ToLower())
                        || u.CreatedBy.ToLower().Contains(userName.ToLower()) || u.Approvers.ToLower().Contains(userName.ToLower())
                        || u.Reviewers.ToLower().Contains(userName.ToLower()) || u.Signees.ToLower().Contains(userName.ToLower()) || u.ContractRoleUsers.ToLower().Contains(userName.ToLower()));

                // Zero means no limit. Take runs before the permission step, so with noOfItem 5,
                // if two of those five rows are then removed, only three are returned.
                if (noOfItem != 0)
                    ContractList = ContractList.Take(noOfItem);
                               

                if (!string.IsNullOrEmpty(userID))
                {
                    // A separate helper from GetContractsByPermission is used for this list.
                    List<ContractsEntity> lst = GetContractsByPermissionForMyContracts(accountID, userID, ContractList);
                    ContractList = lst;
                }
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                objErrorLog.LogError(exc, "ContractManager : GetMyContracts", accountID, LogPriority.Low.ToString(), ModuleType.ContractManager.ToString(), LogType.Functionality.ToString(), businessAreaPath, userID, userName, noOfItem.ToString());
            }
            return ContractList;
        }

        #endregion

        # region Contracts Selection
        /// <summary>
        /// Get Contracts By Business Area Path
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="businessAreaPath"></param>
        /// <param name="userID"></param>
        /// <param name="userName"></param>
        /// <returns>IEnumerable<ContractsEntity></returns>
        public IEnumerable<ContractsEntity> GetContractsByBusinessAreaPathOrUser(string accountID, string businessAreaPath, string userID, string userName)
        {
            IEnumerable<ContractsEntity> ContractList = null;
            try
            {
                // HttpContext.Current is null outside an ASP.NET request, for example in
                // background processing. In that case the contracts are loaded through
                // GetContracts instead of the cache.
                if(HttpContext.Current != null)
                {
                    ContractCache objCache = new ContractCache();
                    ContractList = objCache.GetContractCache(accountID);
                }
                else
                {
                    ContractList = GetContracts(accountID);
                }

                // Recycle-bin rows are dropped for both branches and the list is ordered
                // alphabetically by ContractTitle, not by Timestamp.
                ContractList = ContractList.Where(c => c.InRecycleBin != "Yes")
                                                .OrderBy(c => c.ContractTitle);

                // The two branches are exclusive. A specific path filters only by business area
                // and excludes drafts, while an empty path or "All" filters only by user
                // membership and keeps drafts.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                {
                    ContractList = ContractList.Where(c => c.BusinessAreaPath == businessAreaPath
                        && c.InRecycleBin != "Yes"
                        && (c.IsDraft == "No" || c.IsDraft == ""));
                }
                else
                    ContractList = ContractList.Where(c => c.ContractManagers.ToLower().Trim().Replace("; ", ";").Split(';').Contains(userName.ToLower())
                        || c.BusinessOwners.ToLower().Trim().Replace("; ", ";").Split(';').Contains(userName.ToLower())
                        || c.CreatedBy.ToLower().Trim().Replace("; ", ";").Split(';').Contains(userName.ToLower())
                        || c.Approvers.ToLower().Trim().Replace("; ", ";").Split(';').Contains(userName.ToLower())
                        || c.Reviewers.ToLower().Trim().Replace("; ", ";").Split(';').Contains(userName.ToLower())
                        || c.Signees.ToLower().Trim().Replace("; ", ";").Split(';').Contains(userName.ToLower()) || c.Requestor.ToLower().Trim().Replace("; ", ";").Split(';').Contains(userName.ToLower())
                        || c.ContractRoleUsers.ToLower().Trim().Replace("; ", ";").Split(';').Contains(userName.ToLower()));


                // A non-empty userID trims the result to the contracts that user is permitted to
                // see, after the business-area or membership filter.
                if (!string.IsNullOrEmpty(userID))
                {
                    List<ContractsEntity> lst = GetContractsByPermission(accountID, userID, ContractList);
                    ContractList = lst;
                }
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                { objErrorLog = new eContracts365ErrorLog(); }

                objErrorLog.LogError(exc, "ContractManager : GetContractsByBusinessAreaPathOrUser", accountID, LogPriority.Low.ToString(), ModuleType.ContractManager.ToString(), LogType.Functionality.ToString(), businessAreaPath, userID, userName);
                // On failure the error is logged with businessAreaPath, userID and userName, and
                // null is returned.
                ContractList = null;
                
            }
            return ContractList;
        }
        #endregion
    }
}
