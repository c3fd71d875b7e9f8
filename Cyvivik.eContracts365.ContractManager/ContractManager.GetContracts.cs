/*
 * Loads the contracts of one account and narrows them for listing screens. GetContracts is the
 * single source. Inside a web request it reads through ContractCache; otherwise it queries the
 * Contracts table partition whose key is the account ID. The recycle-bin and ordered listings
 * filter that set by flags, business area and status, then pass it to per-user permission trimming
 * and sorting. GetContractsByPermissionNew and GetContractsByPermissionShared give each kept
 * contract a Permission of Manage, Contribute or View, using the highest grant that matches. The
 * contract-returning methods catch their own exceptions, log them through the lazily created
 * objErrorLog field and return whatever result they held.
 */
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using LinqKit;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage.Table.DataServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Serialization;
using System.IO;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {
        #region "Get"

        /// <summary>
        /// Returns all contract entities of the account, from the cache or from storage. On any
        /// failure the error is logged and null is returned, so callers that filter the result must
        /// expect null.
        /// </summary>
        public IEnumerable<ContractsEntity> GetContracts(string accountID)
        {
            IEnumerable<ContractsEntity> contractsAll = null;
            try
            {
                // HttpContext.Current is set only on a thread serving a web request. That thread
                // takes the cache path, while non-web callers go straight to table storage.
                if (HttpContext.Current != null)
                {
                    ContractCache objCache = new ContractCache();
                    contractsAll = objCache.GetContractCache(accountID);
                }
                else
                {
                    // objTableStorage is a field shared with the rest of ContractManager. It is
                    // created on first use and reused by later calls.
                    if (objTableStorage == null)
                    {
                        objTableStorage = new TableStorageHandler();
                    }

                    //Step 3
                    //Create the CloudTable object that represents the "Contracts" table.
                    CloudTable table = objTableStorage.GetTableReference("Contracts");
                    // Creating the table when it is missing lets the query run on a fresh storage
                    // account instead of failing, at the cost of a storage round trip on every
                    // call.
                    table.CreateIfNotExists();

                    //Step 4
                    //Construct the query operation for all contract entities of the account.
                    TableQuery<ContractsEntity> query = new TableQuery<ContractsEntity>().Where(
                       TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                    // Every entity in the account's partition is returned. ToList runs the query
                    // at once, so storage errors surface inside this try block rather than when
                    // the caller enumerates.
                    contractsAll = table.ExecuteQuery<ContractsEntity>(query).ToList();
                }
            }
            catch (Exception ex)
            {
                // The error log is created on the first failure and kept in a field for later
                // calls.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContracts", accountID, LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.Admin.ToString());
            }
            return contractsAll;

        }

        /// <summary>
        /// Reads the stream from its current position to the end as text, using StreamReader's
        /// default encoding detection. Any read error yields null instead of an exception. The
        /// reader is not disposed, so the stream stays open for the caller.
        /// </summary>
        public string ToString(Stream stream)
        {
            try
            {
                StreamReader reader = new StreamReader(stream);
                string text = reader.ReadToEnd();
                return text;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Lists the account's contracts that are in the recycle bin, meaning InRecycleBin is
        /// exactly "Yes". With a userID the set goes through GetContractsByPermission; without one,
        /// every listed contract is marked View.
        /// </summary>
        public IEnumerable<ContractsEntity> GetContractsInRecycleBin(string accountID, string userID, string userName)
        {
            IEnumerable<ContractsEntity> contractsAll = null;
            try
            {
                contractsAll = GetContracts(accountID);
                // If GetContracts returned null, this Where throws ArgumentNullException, which is
                // logged below, and the method returns null.
                contractsAll = contractsAll.Where(c => c.InRecycleBin == "Yes");

                // check if there's user passed as parameter
                if (!string.IsNullOrEmpty(userID))
                {
                    var results = GetContractsByPermission(accountID, userID, contractsAll);
                    contractsAll = results;
                }
                else
                {
                    // ToList is needed because ForEach is defined on List. It also forces the
                    // filter to run here, so every recycled contract gets View.
                    contractsAll.ToList().ForEach(d => d.Permission = "View");
                }

                // check if there's user passed as parameter
                if (!string.IsNullOrEmpty(userID))
                {
                    var results = GetContractsByPermission(accountID, userID, contractsAll);
                    contractsAll = results;
                }
                else
                {
                    contractsAll.ToList().ForEach(d => d.Permission = "View");
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractsInRecycleBin", accountID, LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.Admin.ToString());
            }
            return contractsAll;

        }

     

        /// <summary>
        /// Returns the account's live, non-draft contracts, optionally narrowed by business area,
        /// lifecycle stage and user permission, then sorted. A failure is logged with every
        /// argument, and the method returns the sequence it held at that point, which is null if
        /// GetContracts failed.
        /// </summary>
        public IEnumerable<ContractsEntity> GetContractsOrderBy(string accountID, string businessAreaLocation, string stage, string userID, string sortBy, string orderBy)
        {
            IEnumerable<ContractsEntity> contractsAll = null;

            try
            {

                contractsAll = GetContracts(accountID);
                // IsDraft must be "No" or empty; a null IsDraft fails both tests and is excluded,
                // while a null InRecycleBin is kept. For the business area below, "All" or an
                // empty value means no area filter; any other value must equal BusinessAreaPath
                // exactly.
                contractsAll = contractsAll.Where(c => c.InRecycleBin != "Yes" && (c.IsDraft == "No" || c.IsDraft == ""));

                // check if there's businessAreaLocation passed as parameter

                if (!string.IsNullOrEmpty(businessAreaLocation) && businessAreaLocation != "All")
                    contractsAll = contractsAll.Where(c => c.BusinessAreaPath == businessAreaLocation);



                // check if there's stage passed as parameter
                if (!string.IsNullOrEmpty(stage))
                {
                    // Stage is compared in lower case. "pipeline" keeps statuses from New through
                    // signature, and "active" keeps signed and later statuses, including ended
                    // ones such as Expired and Terminated. Any other non-empty stage applies no
                    // status filter.
                    if (stage.ToLower() == "pipeline")
                    {
                        contractsAll = contractsAll.Where(c => c.Status == "New" || c.Status == "Drafting" || 
                                                          c.Status == "Awaiting Review" || c.Status == "Reviewed" || c.Status == "Awaiting Approval" || 
                                                          c.Status == "Approved" || c.Status == "In Negotiation" || c.Status == "Negotiation Complete" || 
                                                          c.Status == "Awaiting Signatures" || c.Status == "Ready for Signature");
                    }
                    else if (stage.ToLower() == "active")
                    {
                        // Status values are matched exactly, so a status outside both lists is
                        // kept only when no stage is given.
                        contractsAll = contractsAll.Where(c => c.Status == "Signed" || c.Status == "Active" || c.Status == "Up for Renewal" || c.Status == "Renewed" || c.Status == "Extended" || c.Status == "About to Expire" || c.Status == "On Hold" || c.Status == "Replaced" || c.Status == "Expired" || c.Status == "Cancelled" || c.Status == "Terminated" || c.Status == "Archived");
                    }

                }

                // check if there's user passed as parameter
                if (!string.IsNullOrEmpty(userID))
                {
                    // Permission trimming runs after the flag, area and status filters, so it only
                    // sees contracts that already passed them.
                    var results = GetContractsByPermission(accountID, userID, contractsAll);
                    contractsAll = results;
                }

                //SORTING 
                if (string.IsNullOrEmpty(orderBy))
                {
                    orderBy = "ASC";
                }
                // ToList runs all the filters above before sorting, so their errors are caught
                // here. Example: sortBy "Title" with orderBy "desc" gives the sort expression
                // "Title DESC", and an empty orderBy gives "Title ASC".
                contractsAll = OrderByHelper.OrderBy(contractsAll.ToList(), sortBy + " " + orderBy.ToUpper());
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractsOrderBy", accountID, LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.Admin.ToString(), "businessAreaLocation:" + businessAreaLocation, "stage:" + stage, "userID:" + userID, "sortBy:" + sortBy, "orderBy:" + orderBy);
            }

            return contractsAll;

        }

        #endregion


        #region "Other Methods"

        /// <summary>
        /// Gives each contract the highest permission of the user found by userID in the account's
        /// Users table. A Global Contract Owner gets every contract with Manage. Other users get
        /// only contracts that name them in an owner, administrator or permission list, or that are
        /// marked public. Drafts created by someone else are then dropped in both cases, and an
        /// unknown user yields an empty list.
        /// </summary>
        List<ContractsEntity> GetContractsByPermissionNew(string accountID, string userID, IEnumerable<ContractsEntity> contracts)
        {

            List<ContractsEntity> contractsAll = new List<ContractsEntity>();
            General.General objGeneral;
            try
            {
                objGeneral = new General.General();
                string userName = string.Empty;
                // A null UserType, or for other users a null BusinessArea, BusinessAreaContribute
                // or BusinessAreaRead, throws before anything is added. The catch logs it and an
                // empty list is returned.
                var user = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, TableNames.Users.ToString(), "RowKey", userID);
                if (user != null)
                {

                    // Contains is a substring test, so any UserType text that includes "Global
                    // Contract Owner" qualifies.
                    if (user.UserType.Contains("Global Contract Owner"))
                    {
                        contractsAll = contractsAll.Concat(contracts.ToList()).ToList();
                        contractsAll.ForEach(d => d.Permission = "Manage");
                    }
                    else
                    {
                        userName = user.UserName;
                        string[] arrBusinessAreas = user.BusinessArea.Split(';').Select(x => x.Trim()).ToArray();
                        string[] arrBusinessAreasContribute = user.BusinessAreaContribute.Split(';').Select(x => x.Trim()).ToArray();
                        string[] arrBusinessAreasRead = user.BusinessAreaRead.Split(';').Select(x => x.Trim()).ToArray();

                        // IsInUserList is called with the user's UserName, not the ID, so list
                        // membership is keyed by name.
                        contracts = contracts.Where(d => IsInUserList(d.ContractAreaAdministrators, userName) || IsInUserList(d.BusinessAreaOwners, userName) || IsInUserList(d.FullControlPermissions, userName) || IsInUserList(d.ReadWritePermissions, userName) || IsInUserList(d.ReadOnlyPermissions, userName) || d.IsPublic == "Yes").ToList();

                        // Tiers run from highest to lowest, and business-area owners and
                        // full-control users get Manage first.
                        var list = contracts.Where(d => IsInUserList(d.BusinessAreaOwners, userName) || IsInUserList(d.FullControlPermissions, userName)).ToList();
                        list.ForEach(d => d.Permission = "Manage");
                        if (list.Count() > 0)
                        {
                            contractsAll = contractsAll == null ? list.ToList() : contractsAll.Concat(list).ToList();

                            // Contracts already granted are removed by RowKey, so a lower tier
                            // cannot overwrite their Permission. The lambda captures the
                            // contractsAll variable, not its current value, so when it is
                            // enumerated later it excludes everything added by then. Example: a
                            // contract listing the user in both FullControlPermissions and
                            // ReadOnlyPermissions ends with Manage only.
                            contracts = contracts.Where(u => !contractsAll.Select(t2 => t2.RowKey).Contains(u.RowKey));
                        }


                        if (contracts.Count() > 0)
                        {

                            list = contracts.Where(d => IsInUserList(d.ReadWritePermissions, userName)).ToList();
                            list.ForEach(d => d.Permission = "Contribute");
                            if (list.Count() > 0)
                            {

                                contractsAll = contractsAll == null ? list.ToList() : contractsAll.Concat(list).ToList();

                                contracts = contracts.Where(u => !contractsAll.Select(t2 => t2.RowKey).Contains(u.RowKey));
                            }
                        }

                        if (contracts.Count() > 0)
                        {

                            // Public contracts, and those of a contract area administrator, fall to
                            // View only if no higher grant matched them earlier.
                            list = contracts.Where(d => IsInUserList(d.ReadOnlyPermissions, userName) || IsInUserList(d.ContractAreaAdministrators, userName) || d.IsPublic == "Yes").ToList();
                            list.ForEach(d => d.Permission = "View");
                            if (list.Count() > 0)
                            {


                                contractsAll = contractsAll == null ? list.ToList() : contractsAll.Concat(list).ToList();

                            }
                        }
                    }
                    if (contractsAll != null)
                    {
                        // Drafts are kept only for their creator, compared by UserName, and this
                        // check applies to global owners too.
                        contractsAll = contractsAll.Where(c => !(c.IsDraft == "Yes" && c.CreatedBy != user.UserName)).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                string contractIDs = "";
                // The log entry holds each contract in the working sequence, serialized to XML and
                // joined with semicolons. By this point contracts may already be the narrowed
                // sequence rather than the caller's input. An exception thrown while serializing
                // is not caught and reaches the caller.
                foreach (ContractsEntity c in contracts)
                {
                    StringWriter sw = new StringWriter();
                    XmlSerializer serializer = new XmlSerializer(c.GetType());
                    serializer.Serialize(sw, c);
                    contractIDs = contractIDs + ";" + sw.ToString();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractsByPermissionNew", accountID, LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.Admin.ToString(), userID, contractIDs);
            }
            // After a failure the partly built list is returned, not null.
            return contractsAll;

        }



        
        /// <summary>
        /// Uses the same tiered assignment for shared access: FullControlPermissions give Manage,
        /// ReadWritePermissions give Contribute, and ReadOnlyPermissions or a public flag give
        /// View. There is no global-owner shortcut, no owner or administrator check and no draft
        /// filter. Contracts matching none of these are left out, and an unknown user yields an
        /// empty list.
        /// </summary>
        List<ContractsEntity> GetContractsByPermissionShared(string accountID, string userID, IEnumerable<ContractsEntity> contracts)
        {

            List<ContractsEntity> contractsAll = new List<ContractsEntity>();
            General.General objGeneral;
            try
            {
                objGeneral = new General.General();
                string userName = string.Empty;
                var user = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, TableNames.Users.ToString(), "RowKey", userID);
                if (user != null)
                {

                    userName = user.UserName;

                    var list = contracts.Where(d => IsInUserList(d.FullControlPermissions, userName)).ToList();
                    list.ForEach(d => d.Permission = "Manage");
                    if (list.Count > 0)
                    {
                        contractsAll = contractsAll.Concat(list).ToList();

                        // Removing granted RowKeys keeps each contract at its highest tier. The
                        // lazy filter reads contractsAll when enumerated, so later counts see the
                        // latest list.
                        contracts = contracts.Where(u => !contractsAll.Select(t2 => t2.RowKey).Contains(u.RowKey));
                    }

                    if (contracts.Count() > 0)
                    {

                        list = contracts.Where(d => IsInUserList(d.ReadWritePermissions, userName)).ToList();
                        list.ForEach(d => d.Permission = "Contribute");
                        if (list.Count > 0)
                        {

                            contractsAll = contractsAll.Concat(list).ToList();

                            contracts = contracts.Where(u => !contractsAll.Select(t2 => t2.RowKey).Contains(u.RowKey));
                        }
                    }


                    if (contracts.Count() > 0)
                    {

                        // Public contracts reach this tier only if no full-control or read-write
                        // grant matched them earlier.
                        list = contracts.Where(d => IsInUserList(d.ReadOnlyPermissions, userName) || d.IsPublic == "Yes").ToList();
                        list.ForEach(d => d.Permission = "View");
                        if (list.Count > 0)
                        {


                            contractsAll = contractsAll.Concat(list).ToList();

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                string contractIDs = "";
                // Builds the same XML dump of the remaining contracts as
                // GetContractsByPermissionNew.
                foreach (ContractsEntity c in contracts)
                {
                    StringWriter sw = new StringWriter();
                    XmlSerializer serializer = new XmlSerializer(c.GetType());
                    serializer.Serialize(sw, c);
                    contractIDs = contractIDs + ";" + sw.ToString();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractsByPermissionShared", accountID, LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.Admin.ToString(), userID, contractIDs);
            }
            return contractsAll;

        }
        #endregion
    }
}
