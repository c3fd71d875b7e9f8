/*
 * Gives a user a permission level of "Manage", "Contribute" or "View" on contracts, and drops
 * contracts the user may not see. It does this by matching the user's UserName, fetched from the
 * Users table, against semicolon-separated name lists stored on each contract. The list methods
 * work in tiers: each tier filters what is left, sets Permission on the matching entities in
 * place, appends them to the result and then removes them by RowKey, so a higher tier always wins.
 * GetContractDetails queries the Contracts table and runs the single-contract overload on the row
 * it finds. Errors are logged through an error log that is created on first use; the input
 * contracts are serialized to XML as extra detail.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.DocumentManager;
using System.IO;
using System.Xml.Serialization;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {
        /// <summary>
        /// Matches only on the explicit lists: full control gives Manage, read-write gives
        /// Contribute, and read-only or IsPublic "Yes" gives View. There is no Global Contract
        /// Owner shortcut and no business-area lists here. If no user record comes back, the result
        /// is an empty list. The returned entities are the caller's own objects with Permission
        /// overwritten.
        /// </summary>
        public List<ContractsEntity> GetContractsByPermissionSharedcontract(string accountID, string userID, IEnumerable<ContractsEntity> contracts)
        {
            List<ContractsEntity> contractsAll = new List<ContractsEntity>();
            try
            {
                General.General objGeneral = new General.General();
                string userName = string.Empty;
                var objUsers = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "RowKey", userID);
                if (objUsers != null)
                {
                    userName = objUsers.UserName;
                    // IsInUserList splits the field, so a null permission field throws here. The
                    // catch block then returns whatever contractsAll held at that point.
                    var filtered = contracts.Where(d => IsInUserList(d.FullControlPermissions, userName)).ToList();
                    filtered.ForEach(d => d.Permission = "Manage");
                    if (filtered.Count > 0)
                    {
                        contractsAll = contractsAll.Concat(filtered).ToList();
                        // The exclusion is deferred and captures the contractsAll variable, so
                        // each later Count or Where runs it against the current list. Example: for
                        // A (full control), B (read-write) and C (public), this leaves {B,C}, the
                        // next tier takes B, and {C} is left for View.
                        contracts = contracts.Where(u => !contractsAll.Select(t2 => t2.RowKey).Contains(u.RowKey));
                    }

                    if (contracts.Count() > 0)
                    {
                        filtered = contracts.Where(d => IsInUserList(d.ReadWritePermissions, userName)).ToList();
                        filtered.ForEach(d => d.Permission = "Contribute");
                        if (filtered.Count > 0)
                        {
                            contractsAll = contractsAll.Concat(filtered).ToList();
                            contracts = contracts.Where(u => !contractsAll.Select(t2 => t2.RowKey).Contains(u.RowKey));
                        }
                    }

                    if (contracts.Count() > 0)
                    {
                        // A public contract only reaches View if neither higher tier has already
                        // claimed it.
                        filtered = contracts.Where(d => IsInUserList(d.ReadOnlyPermissions, userName) || d.IsPublic == "Yes").ToList();
                        filtered.ForEach(d => d.Permission = "View");
                        if (filtered.Count > 0)
                        {
                            contractsAll = contractsAll.Concat(filtered).ToList();
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog(); //Instance of Error log
                }
                string json = "";
                // Serializes each contract still in the current, possibly narrowed, sequence to
                // XML. Each item is added with a leading ';', and the joined text is passed as the
                // log's extra detail.
                foreach (var x in contracts)
                {
                    StringWriter sw = new StringWriter();
                    XmlSerializer xs = new XmlSerializer(x.GetType());
                    xs.Serialize(sw, x);
                    json = json + ";" + sw.ToString();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractsByPermissionSharedcontract", accountID, Convert.ToString(LogPriority.Medium), Convert.ToString(ModuleType.Contract), Convert.ToString(LogType.Error), userID, json);
            }
            // After an error this holds only the contracts classified before the failure.
            return contractsAll;
        }

        /// <summary>
        /// The list overload delegates entirely to GetContractsByPermissionNew, so its rules are
        /// set there and not by the tiers in this file.
        /// </summary>
        public List<ContractsEntity> GetContractsByPermission(string accountID, string userID, IEnumerable<ContractsEntity> contracts)
        {
            return GetContractsByPermissionNew(accountID, userID, contracts);
        }

        /// <summary>
        /// Returns the same entity with Permission set, or null when the user is unknown, has no
        /// access or an error occurs. Checks run in this order: Global Contract Owner, then the
        /// draft rule, then the permission lists.
        /// </summary>
        public ContractsEntity GetContractsByPermission(string accountID, string userID, ContractsEntity contracts)
        {
            try
            {
                string userName = string.Empty;             
                General.General objGeneral = new General.General();
                var objUsers = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "RowKey", userID);
                // With no user record the result becomes null, and the block below is skipped.
                if (objUsers == null)
                {
                    contracts = null;
                }
                if (objUsers != null)
                {
                    // UserType is tested with a substring Contains, so any UserType text
                    // containing this phrase counts.
                    if (objUsers.UserType.Contains("Global Contract Owner"))
                    {
                        contracts.Permission = "Manage";
                        return contracts;
                    }
                    userName = objUsers.UserName;                    
                    // Drafts ignore every permission list: only a name listed in the
                    // semicolon-separated CreatedBy field gets Manage, and everyone else gets
                    // null.
                    if (contracts.IsDraft == "Yes" )
                    {
                        if (contracts.CreatedBy.Split(';').Select(x => x.Trim()).ToArray().Contains(userName))
                            contracts.Permission = "Manage";
                        else
                            contracts = null;
                    }
                    else
                    {
                        string[] BusinessArea = objUsers.BusinessArea.Split(';').Select(x => x.Trim()).ToArray();
                        string[] BusinessAreaContribute = objUsers.BusinessAreaContribute.Split(';').Select(x => x.Trim()).ToArray();
                        string[] BusinessAreaRead = objUsers.BusinessAreaRead.Split(';').Select(x => x.Trim()).ToArray();

                        // The first matching branch wins. For example, a user listed in both
                        // ReadWritePermissions and ReadOnlyPermissions gets Contribute.
                        // BusinessAreaOwners count as full control here.
                        if (contracts.FullControlPermissions.Split(';').Select(x => x.Trim()).ToArray().Contains(userName) || contracts.BusinessAreaOwners.Split(';').Select(x => x.Trim()).ToArray().Contains(userName))
                        {
                            contracts.Permission = "Manage";
                        }
                        else if (contracts.ReadWritePermissions.Split(';').Select(x => x.Trim()).ToArray().Contains(userName))
                        {
                            contracts.Permission = "Contribute";
                        }
                        else if (contracts.ReadOnlyPermissions.Split(';').Select(x => x.Trim()).ToArray().Contains(userName) || contracts.ContractAreaAdministrators.Split(';').Select(x => x.Trim()).ToArray().Contains(userName) || contracts.IsPublic == "Yes")
                        {
                            contracts.Permission = "View";
                        }
                        else
                        {
                            contracts = null;
                        }
                    }

                                   
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog(); //Instance of Error log
                }
                // Serializes the contract that was passed in for the log entry. The method then
                // returns null, so callers cannot tell an error apart from a denial.
                StringWriter sw = new StringWriter();
                XmlSerializer xs = new XmlSerializer(contracts.GetType());
                xs.Serialize(sw, contracts);
                string json = sw.ToString();
                objErrorLog.LogError(ex, "ContractManager : GetContractsByPermission", accountID, Convert.ToString(LogPriority.Medium), Convert.ToString(ModuleType.Contract), Convert.ToString(LogType.Error), userID, json);
                contracts = null;
            }
            return contracts;
        }

        /// <summary>
        /// Global Contract Owners get every input contract with Manage. For other users, the input
        /// is first cut down to contracts where the user appears in any of the five lists or that
        /// are public. Then BusinessAreaOwners or full control give Manage, read-write gives
        /// Contribute, and read-only, ContractAreaAdministrators or public give View. Drafts get no
        /// special handling.
        /// </summary>
        public List<ContractsEntity> GetContractsByPermissionForMyContracts(string accountID, string userID, IEnumerable<ContractsEntity> contracts)
        {
            List<ContractsEntity> contractsAll = new List<ContractsEntity>();
            try
            {
                General.General objGeneral = new General.General();
                string userName = string.Empty;
                var objUsers = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "RowKey", userID);
                if (objUsers != null)
                {
                    if (objUsers.UserType.Contains("Global Contract Owner"))
                    {
                        // Concat copies the input references into the result, so setting Manage on
                        // the next line changes the caller's entities.
                        contractsAll = contractsAll.Concat(contracts).ToList();
                        contractsAll.ForEach(d => d.Permission = "Manage");
                    }
                    else
                    {
                        userName = objUsers.UserName;
                        string[] BusinessArea = objUsers.BusinessArea.Split(';').Select(x => x.Trim()).ToArray();
                        string[] BusinessAreaContribute = objUsers.BusinessAreaContribute.Split(';').Select(x => x.Trim()).ToArray();
                        string[] BusinessAreaRead = objUsers.BusinessAreaRead.Split(';').Select(x => x.Trim()).ToArray();

                        // ToList materializes the pre-filter once, so the tiers below only ever
                        // see contracts the user is named on or that are public.
                        contracts = contracts.Where(d => (IsInUserList(d.ContractAreaAdministrators, userName) ||
                                        IsInUserList(d.BusinessAreaOwners, userName) || IsInUserList(d.FullControlPermissions, userName) ||
                                        IsInUserList(d.ReadWritePermissions, userName) || IsInUserList(d.ReadOnlyPermissions, userName) || d.IsPublic == "Yes"
                                        )).ToList();

                        // Business-area owners rank with full control here, matching the
                        // single-contract overload.
                        var filtered = contracts.Where(d => (IsInUserList(d.BusinessAreaOwners, userName) || IsInUserList(d.FullControlPermissions, userName))).ToList();
                        filtered.ForEach(d => d.Permission = "Manage");
                        if (filtered.Count > 0)
                        {
                            contractsAll = contractsAll.Concat(filtered).ToList();
                            contracts = contracts.Where(u => !contractsAll.Select(t2 => t2.RowKey).Contains(u.RowKey));
                        }

                        if (contracts.Count() > 0)
                        {
                            filtered = contracts.Where(d => (IsInUserList(d.ReadWritePermissions, userName))).ToList();
                            filtered.ForEach(d => d.Permission = "Contribute");
                            if (filtered.Count > 0)
                            {
                                contractsAll = contractsAll.Concat(filtered).ToList();
                                contracts = contracts.Where(u => !contractsAll.Select(t2 => t2.RowKey).Contains(u.RowKey));
                            }
                        }

                        if (contracts.Count() > 0)
                        {
                            // Every contract that passes the pre-filter and is not claimed above
                            // matches this tier, so after this no pre-filtered contract is left
                            // without a permission.
                            filtered = contracts.Where(d => (IsInUserList(d.ReadOnlyPermissions, userName) || IsInUserList(d.ContractAreaAdministrators, userName) || d.IsPublic == "Yes")).ToList();
                            filtered.ForEach(d => d.Permission = "View");
                            if (filtered.Count > 0)
                            {
                                contractsAll = contractsAll.Concat(filtered).ToList();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog(); //Instance of Error log
                }
                string json = "";
                // The same XML logging as in GetContractsByPermissionSharedcontract, over the
                // sequence as narrowed at the time of the failure.
                foreach (var x in contracts) {
                    StringWriter sw = new StringWriter();
                    XmlSerializer xs = new XmlSerializer(x.GetType());
                    xs.Serialize(sw, x);
                    json = json + ";" + sw.ToString();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractsByPermissionForMyContracts", accountID, Convert.ToString(LogPriority.Medium), Convert.ToString(ModuleType.Contract), Convert.ToString(LogType.Error), userID, json);
            }
            // After an error, the result holds only the tiers completed before it.
            return contractsAll;
        }

        /// <summary>
        /// Each semicolon-separated entry is trimmed and then compared exactly and
        /// case-sensitively. For example, "alice; bob" with "bob" gives the entries "alice" and
        /// "bob", so the result is true, while "Bob" gives false. A null list throws
        /// NullReferenceException.
        /// </summary>
        private static bool IsInUserList(string userList, string userName)
        {
            return userList.Split(';').Select(x => x.Trim()).Contains(userName);
        }

       

        //==========================================================================
        //Method Name: GetContractDetails
        //Parameter Name: accountID,userID,contractID,contractTitle,contractNumber
        //Method Description: To get contract details
        //=========================================================================
        public ContractsEntity GetContractDetails(string accountID,string userID, string contractID, string contractTitle, string contractNumber)
        {
            // Stays null unless a matching row is found and, when userID is given, the user passes
            // the permission check.
            ContractsEntity objContractsEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                //To get the reference of an existing table.
                CloudTable table = objTableStorage.GetTableReference("Contracts");

                //To create the tables if it not exists
                table.CreateIfNotExists();

                // PartitionKey holds the account, so every lookup is scoped to accountID.
                string partitionKeyFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // Only one key is used, in the order contractID, then contractTitle, then
                // contractNumber. With all three empty, the filter is just the partition, so the
                // first contract of the account is returned.
                if (!string.IsNullOrEmpty(contractID)) {
                    partitionKeyFilter = TableQuery.CombineFilters(partitionKeyFilter, TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, contractID));
                }
                else if (!string.IsNullOrEmpty(contractTitle))
                {
                    partitionKeyFilter = TableQuery.CombineFilters(partitionKeyFilter, TableOperators.And, TableQuery.GenerateFilterCondition("ContractTitle", QueryComparisons.Equal, contractTitle));
                }
                else if (!string.IsNullOrEmpty(contractNumber))
                {
                    partitionKeyFilter = TableQuery.CombineFilters(partitionKeyFilter, TableOperators.And, TableQuery.GenerateFilterCondition("ContractNumber", QueryComparisons.Equal, contractNumber));
                }
                TableQuery<ContractsEntity> rangeQuery = new TableQuery<ContractsEntity>().Where(partitionKeyFilter);
                var result = table.ExecuteQuery(rangeQuery);

                if (result.Count() > 0)
                {
                    // Title and number are not unique keys, so when several rows match only the
                    // first one is kept.
                    objContractsEntity = result.First();
                    if (!string.IsNullOrEmpty(userID))
                    {
                        // With a userID the row goes through the single-contract permission check
                        // and may come back as null. With an empty userID no permission check runs
                        // at all.
                        ContractsEntity objContractsEntity_ = GetContractsByPermission(accountID, userID, objContractsEntity); //filter to get contracts by permissions
                        objContractsEntity = objContractsEntity_;
                    }                    
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog(); //Instance of Error log
                }

                // The three lookup values are logged, so it shows which of id, title or number was
                // searched.
                objErrorLog.LogError(ex, "ContractManager : GetContractDetails", accountID, Convert.ToString(LogPriority.Medium), Convert.ToString(ModuleType.Contract), Convert.ToString(LogType.Error), userID, contractID,contractTitle, contractNumber);
            }

            return objContractsEntity;
        }

        //==========================================================================
        //Method Name: GetContractDetailsAll
        //Parameter Name: accountID,contractID
        //Method Description: To get contract details by contract id
        //=========================================================================
        public IContractsEntity GetContractDetailsAll(string accountID, string contractID)
        {
            // A point lookup by account and RowKey with no permission check. It reads the row as
            // IContractsEntity and returns null when nothing matches or on error.
            IContractsEntity objContractsEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                //To get the reference of an existing table.
                CloudTable table = objTableStorage.GetTableReference("Contracts");

                //To create the tables if it not exists
                table.CreateIfNotExists();

                string partitionKeyFilter = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),TableOperators.And,
                                                                TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, contractID));

                TableQuery<IContractsEntity> rangeQuery = new TableQuery<IContractsEntity>().Where(partitionKeyFilter);
                var result = table.ExecuteQuery(rangeQuery);
                // Only the first row is kept when the query returns any.
                if (result.Count() > 0) objContractsEntity = result.First();
                           
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog(); //Instance of Error log
                }

                objErrorLog.LogError(ex, "ContractManager : GetContractDetailsAll", accountID, Convert.ToString(LogPriority.Medium), Convert.ToString(ModuleType.Contract), Convert.ToString(LogType.Error), contractID);
            }

            return objContractsEntity;
        }

        //==========================================================================
        //Method Name: GetContractsAll
        //Parameter Name: accountID
        //Method Description: To get all contracts that are neither drafts nor in the recycle bin
        //=========================================================================
        public IEnumerable<IContractsEntity> GetContractsAll(string accountID)
        {
            // Holds the result of ExecuteQuery, which the storage library enumerates lazily. The
            // query therefore runs when the caller iterates it, and any storage error then
            // surfaces outside this try block. It stays null if building the query throws.
            IEnumerable<IContractsEntity> objContractsEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                //To get the reference of an existing table.
                CloudTable table = objTableStorage.GetTableReference("Contracts");

                //To create the tables if it not exists
                table.CreateIfNotExists();

                string partitionKeyFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // Both exclusions test for the literal "Yes", so values such as "No" or any other
                // text count as not recycled and not draft.
                string isRecycleFilter = TableQuery.GenerateFilterCondition("InRecycleBin", QueryComparisons.NotEqual, "Yes");
                string recycleInfilter = TableQuery.CombineFilters(partitionKeyFilter, TableOperators.And, isRecycleFilter);
                // The final filter is account AND not recycled AND not draft, all evaluated by the
                // table service rather than in memory.
                recycleInfilter = TableQuery.CombineFilters(recycleInfilter, TableOperators.And, TableQuery.GenerateFilterCondition("IsDraft", QueryComparisons.NotEqual, "Yes"));

                TableQuery<IContractsEntity> rangeQuery = new TableQuery<IContractsEntity>().Where(recycleInfilter);
                objContractsEntity = table.ExecuteQuery(rangeQuery);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog(); //Instance of Error log
                }

                objErrorLog.LogError(ex, "ContractManager : GetContractsAll", accountID, Convert.ToString(LogPriority.Medium), Convert.ToString(ModuleType.Contract), Convert.ToString(LogType.Error));
            }

            return objContractsEntity;
        }
        

    }

}
