/*
 * Resolves notification recipients into a table of user names and emails, and reads contracts and
 * renewal records from Azure table storage for one account, whose ID is used as the partition key
 * in the queries and writes built here. The recipient resolver expands contract groups in braces,
 * bracketed role names and plain user names, using either a caller-supplied user list or storage
 * lookups. Most contract lookups fetch the account's contracts through GetContracts and narrow
 * them with deferred LINQ filters, while a few build server-side filters directly. Methods share
 * the objTableStorage and objErrorLog fields and create each on first need. All methods except
 * Dispose log failures through objErrorLog instead of throwing, so callers see null, a partial
 * table or no effect rather than an exception.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using System.Collections.Generic;
using System.Linq;
using LinqKit;
using Microsoft.WindowsAzure.Storage.RetryPolicies;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Storage;
using System.Collections;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.CacheManager;
using System.Web;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {
        // Logic to get group and user info
        public Hashtable GetUserFromGroupAndUser(string accountID, string contractID, string groupAndUser, ContractsEntity ltContracts, IEnumerable<DocumentEntity> ltDocuments, IEnumerable<UsersEntity> UsersList)
        {
            // The table maps each user name to that user's EmailID. It is returned even when an
            // exception interrupts the loop, and then holds whatever entries were added before the
            // failure.
            Hashtable objHashtable = new Hashtable();
            try
            {
                #region logic for get user email
                // An empty or null groupAndUser skips all work and returns an empty table.
                if (!String.IsNullOrEmpty(groupAndUser))
                {
                    // Entries are separated by semicolons. For example, "{Approvers};
                    // user1;;[Legal]" splits into "{Approvers}", " user1", "" and "[Legal]". The
                    // empty piece is dropped below, and the rest are trimmed one by one inside the
                    // loop.
                    String[] strSplitArr = groupAndUser.Split(';');
                    List<string> listStr = new List<string>();

                    if (strSplitArr.Length > 0)
                    {
                        listStr.AddRange(strSplitArr.ToList());
                        // Only truly empty pieces are removed here. A whitespace-only piece
                        // survives this filter, trims to an empty string in the loop, matches none
                        // of the three branches and is skipped.
                        listStr = listStr.Where(x => !String.IsNullOrEmpty(x)).ToList();
                    }

                    for (int intIndex = 0; intIndex < listStr.Count(); intIndex++)
                    {
                        string strGroup = listStr[intIndex].Trim();
                        string[] strPeoples = null;

                        // A braced token names a group of people stored on the contract, so it is
                        // expanded only when a contract is supplied. With ltContracts null,
                        // "{Approvers}" misses this branch and the role branch, reaches the people
                        // branch and is looked up literally as a user name.
                        if (strGroup.StartsWith("{") && strGroup.EndsWith("}") && ltContracts != null)
                        {
                            #region group logic

                            // Tokens are matched by exact text. An unrecognised braced token
                            // leaves strPeoples null, so the expansion loop below adds nobody.
                            if (strGroup == "{Contract Managers}")
                            {
                                if (!String.IsNullOrEmpty(ltContracts.ContractManagers))
                                    strPeoples = ltContracts.ContractManagers.Split(';');
                            }
                            else if (strGroup == "{Business Owners}")
                            {
                                if (!String.IsNullOrEmpty(ltContracts.BusinessOwners))
                                    strPeoples = ltContracts.BusinessOwners.Split(';');
                            }
                            else if (strGroup == "{Approvers}")
                            {
                                if (!String.IsNullOrEmpty(ltContracts.Approvers))
                                    strPeoples = ltContracts.Approvers.Split(';');
                            }
                            else if (strGroup == "{Signees}")
                            {
                                if (!String.IsNullOrEmpty(ltContracts.Signees))
                                    strPeoples = ltContracts.Signees.Split(';');
                            }
                            else if (strGroup == "{Business Users}")
                            {
                                if (!String.IsNullOrEmpty(ltContracts.BusinessUsers))
                                    strPeoples = ltContracts.BusinessUsers.Split(';');
                            }
                            else if (strGroup == "{Project Managers}")
                            {
                                if (!String.IsNullOrEmpty(ltContracts.ProjectManager))
                                    strPeoples = ltContracts.ProjectManager.Split(';');
                            }
                            else if (strGroup == "{Business Area Owner}")
                            {
                                if (!String.IsNullOrEmpty(ltContracts.BusinessAreaOwners))
                                    strPeoples = ltContracts.BusinessAreaOwners.Split(';');
                            }
                            else if (strGroup == "{Contract Area Admin}")
                            {
                                if (!String.IsNullOrEmpty(ltContracts.ContractAreaAdministrators))
                                    strPeoples = ltContracts.ContractAreaAdministrators.Split(';');
                            }
                            else if (strGroup == "{Requestor}")
                            {
                                if (!String.IsNullOrEmpty(ltContracts.Requestor))
                                    strPeoples = ltContracts.Requestor.Split(';');
                            }
                            else if (strGroup == "{Milestone Owner}")
                            {
                                // {Milestone Owner} and, further down, {Contract Owner} both
                                // resolve to the same ContractManagers field as {Contract
                                // Managers}.
                                if (!String.IsNullOrEmpty(ltContracts.ContractManagers))
                                    strPeoples = ltContracts.ContractManagers.Split(';');
                            }
                            else if (strGroup == "{Document Creator}")
                            {
                                // Unlike the other groups, this one is built from the documents
                                // rather than the contract. Each document whose SendReminderTo
                                // text contains "{Document Creator}" adds its CreatedBy value, so
                                // two such documents by different creators yield two names. A
                                // repeated name is dropped later by the key check.
                                foreach (DocumentEntity dt in ltDocuments)
                                {
                                    if (!String.IsNullOrEmpty(dt.SendReminderTo))
                                    {
                                        string strSndRmdTo = dt.SendReminderTo;
                                        if (strSndRmdTo.Contains("{Document Creator}"))
                                        {
                                            if (strPeoples != null)
                                            {
                                                // Append
                                                strPeoples = strPeoples.Concat(new string[] { dt.CreatedBy }).ToArray();
                                            }
                                            else
                                            {
                                                strPeoples = new string[] { dt.CreatedBy };
                                            }
                                        }
                                    }
                                }
                            }
                            else if (strGroup == "{Contract Record Creator}")
                            {
                                if (!String.IsNullOrEmpty(ltContracts.CreatedBy))
                                    strPeoples = ltContracts.CreatedBy.Split(';');
                            }
                            else if (strGroup == "{Contract Owner}")
                            {
                                if (!String.IsNullOrEmpty(ltContracts.ContractManagers))
                                    strPeoples = ltContracts.ContractManagers.Split(';');
                            }

                            // Each name from the group is trimmed and used as the key. A key
                            // already present is skipped, so a person who appears in several
                            // groups is added once and keeps the first email found.
                            for (int intIdx = 0; strPeoples != null && intIdx < strPeoples.Count(); intIdx++)
                            {
                                if (!String.IsNullOrEmpty(strPeoples[intIdx]))
                                {
                                    if (!objHashtable.ContainsKey(strPeoples[intIdx].Trim()))
                                    {
                                        UsersEntity ltUsersEntity = null;
                                        // A non-empty user list is the only source: a name missing
                                        // from it is dropped with no storage lookup. Only a null
                                        // or empty list triggers a per-name query through
                                        // objUtilityManager.
                                        if (UsersList != null && UsersList.Count() != 0)
                                        {
                                            ltUsersEntity = UsersList.FirstOrDefault(x => x.UserName == strPeoples[intIdx].Trim());
                                            // Only the exact value "No" marks a user as disabled.
                                            // A null or any other IsEnabled value counts as
                                            // enabled, and a disabled user is not added.
                                            if (ltUsersEntity != null && ltUsersEntity.IsEnabled != "No")
                                            {
                                                objHashtable.Add(strPeoples[intIdx].Trim(), ltUsersEntity.EmailID);
                                            }
                                        }
                                        else
                                        {
                                            // On this path each name costs one lookup against the
                                            // UserName column of the Users table.
                                            ltUsersEntity = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", strPeoples[intIdx].Trim());
                                            if (ltUsersEntity != null && ltUsersEntity.IsEnabled != "No")
                                            {
                                                objHashtable.Add(strPeoples[intIdx].Trim(), ltUsersEntity.EmailID);
                                            }
                                        }
                                    }
                                }
                            }
                            #endregion
                        }
                        else if (!String.IsNullOrEmpty(strGroup) && (!(strGroup.IndexOf("[") == -1)))
                        {
                            #region role logic
                            // Role
                            string strRole = strGroup.Replace("[", "");
                            // Any token containing "[" is treated as a role. Every bracket
                            // character is stripped, so "[Legal]" becomes "Legal". The role's
                            // users always come from GetUsersByRole, never from the supplied
                            // UsersList, and are keyed by their untrimmed UserName.
                            strRole = strRole.Replace("]", "");
                            IEnumerable<UsersEntity> ltRoleUsers = objUtilityManager.GetUsersByRole(accountID, strRole);
                            foreach (UsersEntity usr in ltRoleUsers)
                            {
                                // Null entries in the role result are skipped along with disabled
                                // users.
                                if (usr != null && usr.IsEnabled != "No")
                                {
                                    if (!objHashtable.ContainsKey(usr.UserName))
                                    {
                                        objHashtable.Add(usr.UserName, usr.EmailID);
                                    }
                                }
                            }
                            #endregion
                        }
                        else if (!String.IsNullOrEmpty(strGroup))
                        {
                            #region People Logic
                            // A plain token is taken as a single user name. The same
                            // list-or-storage rule as in the group expansion decides where it is
                            // looked up.
                            if (!objHashtable.ContainsKey(strGroup))
                            {
                                UsersEntity userEntity = null;
                                if (UsersList != null && UsersList.Count() != 0)
                                {
                                    userEntity = UsersList.FirstOrDefault(x => x.UserName == strGroup);
                                    if (userEntity != null && userEntity.IsEnabled != "No")
                                    {
                                        objHashtable.Add(strGroup, userEntity.EmailID);
                                    }
                                }
                                else
                                {
                                    userEntity = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "UserName", strGroup);
                                    if (userEntity != null && userEntity.IsEnabled != "No")
                                    {
                                        objHashtable.Add(strGroup, userEntity.EmailID);
                                    }
                                }
                            }
                            #endregion
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // The logger is created on the first failure and kept on the instance for later
                // calls. The raw groupAndUser string is logged with the contract ID for context.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : GetUserFromGroupAndUser", accountID, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.General.ToString(), contractID, groupAndUser);
            }

            return objHashtable;
        }

        // Dispose
        public void Dispose()
        {
            ContractManager objContractManager = new ContractManager();
            // Releases the shared storage handler that the query and write methods here create on
            // first use.
            objTableStorage.Dispose();
        }

        //Get Contracts by RequestTitle
        public IEnumerable<ContractsEntity> GetContractsByRequestTitle(String accountID, String RequestTitle)
        {
            IEnumerable<ContractsEntity> objContracts = null;
            try
            {
                // The handler is created lazily and cached on the instance, so later calls reuse
                // it.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTable = objTableStorage.GetTableReference("Contracts");
                // Creating the table when it is absent lets a query against fresh storage return
                // an empty result instead of failing on a missing table.
                objTable.CreateIfNotExists();

                string queryPartitionKey = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // Both conditions run on the server: the account partition and an exact match on
                // RequestTitle.
                string queryString = TableQuery.CombineFilters(queryPartitionKey, TableOperators.And, TableQuery.GenerateFilterCondition("RequestTitle", QueryComparisons.Equal, RequestTitle));

                TableQuery<ContractsEntity> query = new TableQuery<ContractsEntity>().Where(queryString);
                // ExecuteQuery returns a lazily paged sequence, so the request is sent, and any
                // storage error raised, only when the caller enumerates it, outside this try
                // block. Null is returned only if an earlier step throws.
                objContracts = objTable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : GetContractsByRequestTitle", accountID, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.General.ToString(), RequestTitle);
            }

            return objContracts;
        }

        //Get Contracts by BusinessArea
        public IEnumerable<ContractsEntity> GetContractsByBusinessArea(String accountID, String BusinessArea)
        {
            IEnumerable<ContractsEntity> objContracts = null;
            try
            {
                objContracts = GetContracts(accountID);
                // The filter is deferred LINQ over GetContracts and runs when the caller
                // enumerates. Recycle-binned contracts are excluded, and only an IsDraft of "No"
                // or the empty string counts as final. A null IsDraft is therefore excluded, while
                // a null InRecycleBin passes.
                objContracts = objContracts.Where(c => c.InRecycleBin != "Yes" && (c.IsDraft == "No" || c.IsDraft == "") && c.BusinessArea == BusinessArea);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : GetContractsByBusinessArea", accountID, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.General.ToString(), BusinessArea);
            }

            return objContracts;
        }

        //Get Contracts by BusinessArea
        public IEnumerable<ContractsEntity> GetContractsByBusinessArea(String accountID, String BusinessArea, String ContractArea)
        {
            IEnumerable<ContractsEntity> objContracts = null;
            try
            {
                objContracts = GetContracts(accountID);
                // Same rules as the overload above, with an exact ContractArea match added, so
                // both areas must match.
                objContracts = objContracts.Where(c => c.InRecycleBin != "Yes" && (c.IsDraft == "No" || c.IsDraft == "") && c.ContractArea == ContractArea && c.BusinessArea == BusinessArea);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : GetContractsByBusinessArea", accountID, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.General.ToString(), BusinessArea, ContractArea);
            }

            return objContracts;
        }

        //Get Contracts by BusinessArea
        public IEnumerable<ContractsEntity> GetContractsByBusinessAreaAll(String accountID, String BusinessArea, String ContractArea)
        {
            IEnumerable<ContractsEntity> objContracts = null;
            try
            {
                var comLogic = new General.General();

                List<string> lstBusinessAreas = new List<string>();

                // Unlike GetContractsByBusinessArea, no recycle-bin or draft condition is applied
                // here, so deleted and draft contracts are included.
                objContracts = GetContracts(accountID);
                // A null or empty ContractArea means no contract-area condition at all.
                if (!String.IsNullOrEmpty(ContractArea))
                {
                    objContracts = objContracts.Where(c => c.ContractArea == ContractArea);
                }

                // The final filter keeps contracts in the named area itself or in any area of this
                // child list. For example, area "Sales" with children "Sales North" and "Sales
                // South" matches all three.
                lstBusinessAreas = comLogic.GetChildBusinessAreaListByName(accountID, BusinessArea);

                objContracts = objContracts.Where(c => c.BusinessArea == BusinessArea || lstBusinessAreas.Contains(c.BusinessArea));
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : GetContractsByBusinessAreaAll", accountID, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.General.ToString(), BusinessArea, ContractArea);
            }

            return objContracts;
        }

        //Get Contracts by ContractArea
        public IEnumerable<ContractsEntity> GetContractsByContractAreaAll(String accountID, String ContractArea)
        {
            IEnumerable<ContractsEntity> objContracts = null;
            try
            {
                objContracts = GetContracts(accountID);
                // This applies no recycle-bin, draft or business-area condition. It returns every
                // contract of the account whose ContractArea matches exactly.
                objContracts = objContracts.Where(c => c.ContractArea == ContractArea);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : GetContractsByContractAreaAll", accountID, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.General.ToString(), ContractArea);
            }

            return objContracts;
        }

        //Get Contracts by LegalEntity
        public IEnumerable<ContractsEntity> GetContractsByLegalEntity(String accountID, String LegalEntity)
        {
            IEnumerable<ContractsEntity> objContracts = null;
            try
            {
                objContracts = GetContracts(accountID);
                // The legal entity is compared with the CompanyProfile field, using the same
                // recycle-bin and draft rules as GetContractsByBusinessArea.
                objContracts = objContracts.Where(c => c.InRecycleBin != "Yes" && (c.IsDraft == "No" || c.IsDraft == "") && c.CompanyProfile == LegalEntity);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : GetContractsByLegalEntity", accountID, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.General.ToString(), LegalEntity);
            }

            return objContracts;
        }

        /// <summary>
        /// Get Contracts By LegalEntity All
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="LegalEntity"></param>
        /// <returns></returns>
        public IEnumerable<ContractsEntity> GetContractsByLegalEntityAll(String accountID, String LegalEntity)
        {
            IEnumerable<ContractsEntity> objContracts = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTable = objTableStorage.GetTableReference("Contracts");
                objTable.CreateIfNotExists();

                string queryPartitionKey = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // Unlike GetContractsByLegalEntity, this filters CompanyProfile on the server and
                // applies no recycle-bin or draft condition, so deleted and draft contracts are
                // returned too.
                string queryString = TableQuery.CombineFilters(queryPartitionKey, TableOperators.And, TableQuery.GenerateFilterCondition("CompanyProfile", QueryComparisons.Equal, LegalEntity));

                TableQuery<ContractsEntity> query = new TableQuery<ContractsEntity>().Where(queryString);
                objContracts = objTable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : GetContractsByLegalEntityAll", accountID, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.General.ToString(), LegalEntity);
            }

            return objContracts;
        }

        /// <summary>
        /// Inserts or updates the contract renewal settings.
        /// </summary>
        /// <param name="renewalentity"></param>
        public void UpdateorInsertRenewalSettings(string accountID, ContractRenewalEntity renewalentity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // The caller's entity is changed in place. Its PartitionKey is forced to the
                // account, and on insert it receives the new RowKey, which the caller can read
                // afterwards.
                renewalentity.PartitionKey = accountID;

                // An empty RowKey means a new record. Any other value is treated as an existing
                // row to overwrite.
                if (String.IsNullOrEmpty(renewalentity.RowKey))
                {
                    renewalentity.RowKey = objTableStorage.GenerateRowKey();
                    objTableStorage.InsertItem("ContractRenewalSettings", renewalentity, true);
                }
                else
                {
                    // The "*" ETag makes the replace unconditional: it overwrites every stored
                    // property with no concurrency check. If no row with that key exists, the call
                    // fails and the error is logged.
                    renewalentity.ETag = "*";
                    objTableStorage.ReplaceItem("ContractRenewalSettings", renewalentity, true);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : UpdateorInsertRenewalSettings", accountID, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.General.ToString(), "");
            }
        }

        /// <summary>
        /// Get Renewal Setting Details
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns></returns>
        public ContractRenewalEntity GetRenewalSettingDetails(String accountID, String contractid)
        {
            ContractRenewalEntity renewalDetails = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTable = objTableStorage.GetTableReference("ContractRenewalSettings");
                objTable.CreateIfNotExists();

                string queryPartitionKey = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // The contract is matched on the ContractID property, not the RowKey, so storage
                // searches the whole account partition for it.
                string queryRowKey = TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractid);
                string queryString = TableQuery.CombineFilters(queryPartitionKey, TableOperators.And, queryRowKey);

                TableQuery<ContractRenewalEntity> query = new TableQuery<ContractRenewalEntity>().Where(queryString);
                var renewal = objTable.ExecuteQuery(query);
                // If several settings rows share the contract ID, the first one returned wins.
                // With none, null is returned.
                if (renewal.Count() > 0)
                    renewalDetails = renewal.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetRenewalSettingDetails", accountID, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.General.ToString(), contractid);
            }

            return renewalDetails;
        }

        /// <summary>
        /// Get Renewal Settings
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns></returns>
        public IEnumerable<ContractRenewalEntity> GetRenewalSettings(String accountID)
        {
            IEnumerable<ContractRenewalEntity> renewalSettings = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTable = objTableStorage.GetTableReference("ContractRenewalSettings");
                objTable.CreateIfNotExists();

                string queryPartitionKey = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // Only the partition condition applies, so every renewal setting of the account is
                // returned as a lazily paged sequence.
                string queryString = queryPartitionKey;

                TableQuery<ContractRenewalEntity> query = new TableQuery<ContractRenewalEntity>().Where(queryString);
                renewalSettings = objTable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetRenewalSettings", accountID, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.General.ToString());
            }

            return renewalSettings;
        }

        /// <summary>
        /// Inserts or updates the ContractRenewalHistory table.
        /// </summary>
        /// <param name="renewalentity"></param>
        public void UpdateorInsertRenewalHistory(string accountID, RenewalHistoryEntity renewalentity)
        {
            try
            {
                // A fresh handler is used here instead of the shared objTableStorage field, so
                // this method neither creates nor reuses the cached one.
                TableStorageHandler _tableStorageHandler = new TableStorageHandler();

                renewalentity.PartitionKey = accountID;
                // Modified is stamped with the server's local time on every call, while Created is
                // set only on insert.
                renewalentity.Modified = DateTime.Now;

                if (String.IsNullOrEmpty(renewalentity.RowKey))
                {
                    renewalentity.Created = DateTime.Now;

                    renewalentity.RowKey = _tableStorageHandler.GenerateRowKey();
                    _tableStorageHandler.InsertItem("ContractRenewalHistory", renewalentity, true);
                }
                else
                {
                    // Unlike the settings method, an update here merges. Properties sent overwrite
                    // the stored ones, stored properties absent from the entity are kept, and "*"
                    // skips the concurrency check.
                    renewalentity.ETag = "*";
                    _tableStorageHandler.Merge("ContractRenewalHistory", renewalentity, true);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "ContractManager : UpdateorInsertRenewalHistory", accountID, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.General.ToString(), "");
            }
        }

        /// <summary>
        /// Get Renewal History Details
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns></returns>
        public RenewalHistoryEntity GetRenewalHistoryDetails(String accountID, String renewalhistoryid)
        {
            RenewalHistoryEntity overrideDetails = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objTable = objTableStorage.GetTableReference("ContractRenewalHistory");
                objTable.CreateIfNotExists();

                string queryPartitionKey = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // Partition and row key together identify at most one entity, so the first match
                // is the only one. Null is returned when the ID does not exist.
                string queryRowKey = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, renewalhistoryid);
                string queryString = TableQuery.CombineFilters(queryPartitionKey, TableOperators.And, queryRowKey);

                TableQuery<RenewalHistoryEntity> query = new TableQuery<RenewalHistoryEntity>().Where(queryString);
                var renewal = objTable.ExecuteQuery(query);
                if (renewal.Count() > 0)
                    overrideDetails = renewal.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetRenewalHistoryDetails", accountID, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.General.ToString(), renewalhistoryid);
            }

            return overrideDetails;
        }
    }
}
