/*
 * Manages per-tenant account data in Azure Table Storage: account settings and account rows, users
 * with their roles and business-area assignments, license limits and history, and authorized
 * signatories, plus a reversible string cipher. A typical method gets a table from the shared
 * TableStorageHandler and queries it with the account ID as PartitionKey. If an exception is
 * caught, the method sends it to the shared error log and returns null, false or an empty string.
 * Writes usually read the stored row first so that keys, ETag and creation fields carry over into
 * the insert, merge or replace. License figures are rebuilt from the tenant's contract areas,
 * contract types, users, contracts and counterparties. User lists come from a cache when an HTTP
 * context exists and from the table otherwise.
 */
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.ErrorLogManager;
using System.IO;
using System.Linq;
using System.Web;
using System.Security.Cryptography;
using CE = Cyvivik.eContracts365.CacheManager;
using System.Text;
using System.Xml.Serialization;
namespace Cyvivik.eContracts365.AccountManager
{
    public class AccountManager
    {
        /// <summary>
        /// These three collaborators are shared by every method of the instance. Most methods
        /// re-create the storage handler and the error log when they find them null, so a call
        /// never depends on the constructor having run first.
        /// </summary>
        TableStorageHandler objTableStorage = new TableStorageHandler();
        eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
        UtilityManager.UtilityManager objUtilityManager = new UtilityManager.UtilityManager();

        /// <summary>
        /// Constructor
        /// </summary>
        public AccountManager()
        {
            objTableStorage = new TableStorageHandler();
            objErrorLog = new eContracts365ErrorLog();
            objUtilityManager = new UtilityManager.UtilityManager();
        }
        public void Dispose()
        {
            new AccountManager();
            // The storage handler is created by this class in its field initializer and
            // constructor, so this class is the one that disposes it.
            objTableStorage.Dispose();
        }
        #region Account Settings

        /// <summary>
        /// GetAccountSettingDetails
        /// </summary>
        /// <param name="accountID">string</param>
        /// <returns>AccountSettingEntity</returns>
        public AccountSettingEntity GetAccountSettingDetails(string accountID)
        {
            // Stays null when no AccountSetting row has this PartitionKey or when the query
            // throws. Callers such as UpdateAccountSetting treat null as "no settings stored yet"
            // and insert instead of merging.
            AccountSettingEntity setting = null;
            try
            {
                // Same lazy re-creation as in the other storage methods, so a handler cleared
                // after Dispose is rebuilt instead of raising a null reference.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("AccountSetting");
                // Creating the table on first use means a query against a new storage account
                // returns no rows, instead of failing on a missing table.
                cloudTable.CreateIfNotExists();
                TableQuery<AccountSettingEntity> query = new TableQuery<AccountSettingEntity>()
                    .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                IEnumerable<AccountSettingEntity> employees = cloudTable.ExecuteQuery(query);
                // UpdateAccountSetting writes the row with PartitionKey and RowKey both equal to
                // the account ID, so at most one row is expected here and the first one is taken.
                if (employees.Count() > 0)
                    setting = employees.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The account ID goes into the log entry, so a failed lookup can be traced to its
                // tenant. The method still returns null.
                objErrorLog.LogError(ex, "AccountManager : GetAccountSettingDetails", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString());
            }
            return setting;
        }

        /// <summary>
        /// UpdateAccountSetting
        /// </summary>
        /// <param name="accountID">string</param>
        /// <param name="accountSetting">AccountSettingEntity</param>
        /// <returns>string</returns>
        public string UpdateAccountSetting(string accountID, AccountSettingEntity accountSetting)
        {
            // The result is "Saved" after an insert, "Updated" after a merge, or an empty string
            // when an exception was caught and logged.
            string resultdata = string.Empty;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // The stored row, if any, decides between insert and merge. It also supplies the
                // creation fields and the ETag for the merge branch.
                AccountSettingEntity asDetails = GetAccountSettingDetails(accountID);


                // Both keys are forced to the account ID, so each account has exactly one settings
                // row whatever keys the caller set.
                accountSetting.PartitionKey = accountID;
                accountSetting.RowKey = accountID;

                if (asDetails == null)
                {
                    // For a first save, Created and Modified are both the current UTC time, and
                    // CreatedBy is copied from ModifiedBy because the caller only fills in the
                    // modifier.
                    accountSetting.Created = DateTime.UtcNow;
                    accountSetting.CreatedBy = accountSetting.ModifiedBy;
                    accountSetting.Modified = DateTime.UtcNow;
                    // On both branches the subscription plan and its active and valid-till dates
                    // are overwritten with fixed values, so caller-supplied values for these three
                    // fields never reach storage.
                    accountSetting.SubscriptionPlan = "eCONTRACTS- STANDARD";
                    accountSetting.ActiveDate = Convert.ToDateTime("12/26/2013");
                    accountSetting.ValidTillDate = Convert.ToDateTime("12/25/2014");
                    objTableStorage.InsertItem("AccountSetting", accountSetting, true);
                    resultdata = "Saved";
                }
                else
                {
                    accountSetting.SubscriptionPlan = "eCONTRACTS- STANDARD";
                    accountSetting.ActiveDate = Convert.ToDateTime("12/26/2013");
                    accountSetting.ValidTillDate = Convert.ToDateTime("12/25/2014");
                    // Created and CreatedBy come from the stored row, so an update can never
                    // change who created the settings or when.
                    accountSetting.Created = asDetails.Created;
                    accountSetting.CreatedBy = asDetails.CreatedBy;
                    accountSetting.Modified = DateTime.UtcNow;
                    // A merge needs an ETag; the posted entity has none, so take the stored row's.
                    accountSetting.ETag = asDetails.ETag;

                    // If Created date is min then update with date "12/26/2013"                    
                    if (accountSetting.Created.ToShortDateString() == "01/01/0001")
                    {
                        accountSetting.Created = Convert.ToDateTime("12/26/2013");
                    }

                    // Merge only overwrites the properties carried by the entity, so stored
                    // columns that the entity type lacks are kept.
                    objTableStorage.Merge("AccountSetting", accountSetting, true);
                    resultdata = "Updated";
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The entity is serialized to XML and attached to the log entry, so the exact
                // values that failed to save can be inspected later.
                StringWriter stringwriter = new System.IO.StringWriter();
                XmlSerializer serializer = new XmlSerializer(accountSetting.GetType());
                serializer.Serialize(stringwriter, accountSetting);
                objErrorLog.LogError(ex, "AccountManager : UpdateAccountSetting", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), stringwriter.ToString());
            }
            return resultdata;
        }

        /// <summary>
        /// UpdateAccountSettingbyCompany
        /// </summary>
        /// <param name="accountID">string</param>
        /// <param name="accountSetting">AccountSettingEntity</param>
        /// <returns>string</returns>
        public string UpdateAccountSettingbyCompany(string accountID, AccountSettingEntity accountSetting)
        {
            // Only the company and address fields of the argument are copied onto the stored row.
            // Other stored settings stay as they are. When no row exists, nothing is written and
            // the result stays an empty string.
            string resultdata = string.Empty;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                AccountSettingEntity asDetails = GetAccountSettingDetails(accountID);


                if (asDetails != null)
                {
                    // The same fixed plan and date values as in UpdateAccountSetting are applied
                    // here too.
                    asDetails.SubscriptionPlan = "eCONTRACTS- STANDARD";
                    asDetails.ActiveDate = Convert.ToDateTime("12/26/2013");
                    asDetails.ValidTillDate = Convert.ToDateTime("12/25/2014");
                    asDetails.Modified = DateTime.UtcNow;                    
                    asDetails.CompanyName = accountSetting.CompanyName;
                    asDetails.Country = accountSetting.Country;
                    asDetails.Address = accountSetting.Address;
                    asDetails.Address2 = accountSetting.Address2;
                    asDetails.City = accountSetting.City;
                    asDetails.StateProvince = accountSetting.StateProvince;
                    asDetails.ZipPostalCode = accountSetting.ZipPostalCode;                    

                    // The stored entity is merged back with the ETag from its own read, so the
                    // write is tied to the row version just fetched.
                    objTableStorage.Merge("AccountSetting", asDetails, true);
                    resultdata = "Updated";
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter stringwriter = new System.IO.StringWriter();
                XmlSerializer serializer = new XmlSerializer(accountSetting.GetType());
                serializer.Serialize(stringwriter, accountSetting);
                objErrorLog.LogError(ex, "AccountManager : UpdateAccountSettingbyCompany", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), stringwriter.ToString());
            }
            return resultdata;
        }


        #endregion Account Settings

        #region Accounts
        /// <summary>
        /// GetAccounts
        /// </summary>
        /// <returns>IEnumerable<AccountsEntity> </returns>
        public IEnumerable<AccountsEntity> GetAccounts()
        {
            // Returns every row of the Accounts table across all partitions. ToList runs the query
            // once, so enumerating the result again does not issue new storage requests. The
            // result is null if the query throws.
            IEnumerable<AccountsEntity> accounts = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("Accounts");
                cloudTable.CreateIfNotExists();

                TableQuery<AccountsEntity> query = new TableQuery<AccountsEntity>();
                accounts = cloudTable.ExecuteQuery(query).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : GetAccounts", "", LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString());
            }
            return accounts;
        }

        /// <summary>
        /// GetAccountDetail
        /// </summary>
        /// <param name="accountID">string</param>
        /// <returns>AccountsEntity</returns>
        public AccountsEntity GetAccountDetail(string accountID)
        {
            // The Accounts row for a tenant is found by PartitionKey alone, and the first match is
            // returned. The result is null when nothing matches.
            AccountsEntity accounts = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("Accounts");
                cloudTable.CreateIfNotExists();
                TableQuery<AccountsEntity> query = new TableQuery<AccountsEntity>()
                    .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                IEnumerable<AccountsEntity> employees = cloudTable.ExecuteQuery(query);
                if (employees.Count() > 0)
                    accounts = employees.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : GetAccountDetail", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString());
            }
            return accounts;
        }

        /// <summary>
        /// GetAccountDetail for Host URL
        /// </summary>
        /// <param name="hostURL">string</param>
        /// <returns>AccountsEntity</returns>
        public AccountsEntity GetAccountByHostURL(string hostURL)
        {
            AccountsEntity accounts = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("Accounts");
                cloudTable.CreateIfNotExists();
                TableQuery<AccountsEntity> query = new TableQuery<AccountsEntity>();

                // The comparison runs in memory after every account has been downloaded, and both
                // sides are lowercased, so "A.Example" and "a.example" match.
                IEnumerable<AccountsEntity> employees = cloudTable.ExecuteQuery(query).Where(a => a.HostURL.ToLower() == hostURL.ToLower());
                if (employees.Count() > 0)
                    accounts = employees.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // No account ID is known on this path, so the host URL is logged as the extra
                // detail instead.
                objErrorLog.LogError(ex, "AccountManager : GetAccountByHostURL", "", LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), hostURL);
            }
            return accounts;
        }

        /// <summary>
        /// AddAccount
        /// </summary>
        /// <param name="account">AccountsEntity</param>
        public void AddAccount(AccountsEntity account)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The caller must set PartitionKey and RowKey, because this method does not assign
                // them.
                var resultdata = objTableStorage.InsertItem("Accounts", account, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter stringwriter = new System.IO.StringWriter();
                XmlSerializer serializer = new XmlSerializer(account.GetType());
                serializer.Serialize(stringwriter, account);
                objErrorLog.LogError(ex, "AccountManager : AddAccount", "", LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), stringwriter.ToString());
            }
        }

        /// <summary>
        /// UpdateAccount
        /// </summary>
        /// <param name="accountID">string</param>
        /// <param name="account">AccountsEntity</param>
        public void UpdateAccount(string accountID, AccountsEntity account)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // Both keys are forced to the account ID before merging, so the account ID
                // parameter decides which row is updated.
                account.PartitionKey = accountID;
                account.RowKey = accountID;
                objTableStorage.Merge("Accounts", account, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter stringwriter = new System.IO.StringWriter();
                XmlSerializer serializer = new XmlSerializer(account.GetType());
                serializer.Serialize(stringwriter, account);
                objErrorLog.LogError(ex, "AccountManager : UpdateAccount", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), stringwriter.ToString());
            }
        }

        #endregion Accounts
        
        #region Users

        /// <summary>
        /// GetUsers
        /// </summary>
        /// <param name="accountID">string</param>
        /// <returns>IEnumerable<UsersEntity> </returns>
        public IEnumerable<UsersEntity> GetUsers(string accountID)
        {
            // Returns only rows whose IsGroup is not "Yes", ordered by UserName. The result is
            // null if an exception is caught.
            IEnumerable<UsersEntity> users = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("Users");
                cloudTable.CreateIfNotExists();
                // Inside a web request the per-account users cache is used instead of the table,
                // so the result can lag behind recent writes until that cache is refreshed.
                if (HttpContext.Current != null)
                {
                    CE.UsersCache cache = new CE.UsersCache();
                    // ToList materializes the filtered cache entries before sorting, so later
                    // enumerations reuse that list.
                    users = cache.GetUsersCache(accountID).Where(u => u.IsGroup != "Yes").ToList().OrderBy(a=>a.UserName);                    
                }
                else
                {
                    // Outside a web request, for example in background jobs, the Users table is
                    // queried directly for the account's partition.
                    TableQuery<UsersEntity> query = new TableQuery<UsersEntity>()
                                   .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                    users = cloudTable.ExecuteQuery(query).Where(u => u.IsGroup != "Yes").ToList().OrderBy(a => a.UserName);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : GetUsers", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString());
            }
            return users;
        }
        /// <summary>
        /// GetUsers
        /// </summary>
        /// <param name="accountID">string</param>
        /// <returns>IEnumerable<UsersEntity> </returns>
        public IEnumerable<UsersEntity> GetUsersAndGroups(string accountID)
        {
            // Same two data sources as GetUsers, but group rows are kept, so the result holds
            // users and groups together, ordered by UserName.
            IEnumerable<UsersEntity> users = null;
            CloudTableClient tableClient = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                if (objTableStorage != null)
                {
                    // A new table client is built from the handler's storage account instead of
                    // using GetTableReference on the handler.
                    CloudStorageAccount storageAccount = objTableStorage.GetCloudStorageAccount();
                    tableClient = storageAccount.CreateCloudTableClient();
                    CloudTable cloudTable = tableClient.GetTableReference("Users");
                    cloudTable.CreateIfNotExists();

                    if (HttpContext.Current != null)
                    {
                        CE.UsersCache cache = new CE.UsersCache();
                        // The cache branch applies no IsGroup filter, matching the table branch
                        // below.
                        users = cache.GetUsersCache(accountID).OrderBy(a=>a.UserName);
                    }
                    else
                    {
                        TableQuery<UsersEntity> query = new TableQuery<UsersEntity>()
                                       .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                        users = cloudTable.ExecuteQuery(query).ToList().OrderBy(a => a.UserName);
                    }                    
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : GetUsersAndGroups", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString());
            }
            return users;
        }

        /// <summary>
        /// GetUsersByRole
        /// </summary>
        /// <param name="accountID">string</param>
        /// <param name="Role">string</param>
        /// <returns>IEnumerable<UsersEntity></returns>
        public IEnumerable<UsersEntity> GetUsersByRole(string accountID, string Role)
        {
            // Builds on GetUsers, so groups are already excluded and the cache rules apply. An
            // empty Role returns all users.
            IEnumerable<UsersEntity> users = null;
            try
            {
                users = GetUsers(accountID);
                if (!string.IsNullOrEmpty(Role))
                    users = users.Where(x => x.UserRoleSetting.ToLower().Split(';').Contains(Role.ToLower().Trim()));
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : GetUsers", accountID, "");
            }
            return users;
        }

        /// <summary>
        /// GetUsersConcateStringByRole
        /// </summary>
        /// <param name="accountID">string</param>
        /// <param name="Role">string</param>
        /// <returns>string</returns>
        public string GetUsersConcateStringByRole(string accountID, string Role)
        {
            IEnumerable<UsersEntity> users = null;
            // Starts empty, so an account with no matching users yields an empty string rather
            // than null.
            string Email = "";
            try
            {
                users = GetUsers(accountID);
                if (!string.IsNullOrEmpty(Role))
                    users = users.Where(x => x.UserRoleSetting.ToLower().Split(';').Contains(Role.ToLower().Trim()));
                foreach (var user in users)
                {
                    // Every name is followed by a semicolon, so users "a" and "b" give "a;b;" with
                    // a trailing separator.
                    Email = Email + user.UserName +";";
                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : GetUsers", accountID, "");
            }
            return Email;
        }

        /// <summary>
        /// GetUsersByContractArea
        /// </summary>
        /// <param name="accountID">string</param>
        /// <param name="businessArea">string</param>
        /// <returns>IEnumerable<UsersEntity></returns>
        public IEnumerable<UsersEntity> GetUsersByContractArea(string accountID, string businessArea)
        {
            // Reads the Users table directly, without the cache, and keeps non-group users who
            // have the given area at any level of any path in their four area lists.
            IEnumerable<UsersEntity> users = null;
            List<UsersEntity> usersByBA = new List<UsersEntity>();
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("Users");

                cloudTable.CreateIfNotExists();

                TableQuery<UsersEntity> query = new TableQuery<UsersEntity>()
                                   .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                // ToList materializes the partition once, so the loop below does not re-query
                // storage.
                users = cloudTable.ExecuteQuery(query).Where(u => u.IsGroup != "Yes").ToList().OrderBy(a => a.UserName);

                // When businessArea is empty, no user is added and the method returns an empty
                // sequence, not the full user list.
                if (!string.IsNullOrEmpty(businessArea))
                {
                    foreach (var user in users)
                    {
                        string BusinessAreaAll;
                        bool status;
                        // The four permission lists are joined with ';' into one string, so a
                        // single scan covers owner, full, contribute and read access.
                        BusinessAreaAll = user.BusinessArea + ';' + user.BusinessAreaContribute + ';' + user.BusinessAreaRead + ';' + user.OwnerOfBusinessAreas;
                        status = false;
                        status = PathsListContainsContractArea(businessArea, BusinessAreaAll);
                        if (status)
                        {
                            usersByBA.Add(user);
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
                objErrorLog.LogError(ex, "AccountManager : GetUsers", accountID, "");
            }

            // Returns the collected list, which is empty rather than null even when an exception
            // was logged.
            return usersByBA.AsEnumerable();
        }


        /// <summary>
        /// Tells whether any ';'-separated path in the list contains businessArea as one of its
        /// '&gt;'-separated segments, comparing after trimming and case-sensitively.
        /// </summary>
        private bool PathsListContainsContractArea(string businessArea, string BusinessAreaAll)
        {
            try
            {
                if (!string.IsNullOrEmpty(BusinessAreaAll))
                {
                    List<string> BussinessAreaArray;
                    BussinessAreaArray = BusinessAreaAll.Split(';').ToList();
                    foreach (string PathName in BussinessAreaArray)
                    {
                        if (!string.IsNullOrEmpty(PathName))
                        {
                            // "Legal > EU > France" splits into three segments. businessArea "EU"
                            // matches the trimmed middle segment, so a user holding a sub-path
                            // counts for every ancestor named in it.
                            List<string> strArray = PathName.Split('>').ToList();
                            int businessAreaIndex = strArray.FindIndex(x => x.Trim().Equals(businessArea));
                            if (businessAreaIndex >= 0)
                            {
                                return true;
                            }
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
                objErrorLog.LogError(ex, "AccountManager : PathsListContainsContractArea", "", "");
            }
            return false;
        }
        /// <summary>
        /// GetUserDetails
        /// </summary>
        /// <param name="accountID">string</param>
        /// <param name="userID">string</param>
        /// <param name="o365EmailID">string</param>
        /// <returns>UsersEntity</returns>
        public UsersEntity GetUserDetails(string accountID, string userID, string o365EmailID, string userName)
        {
            // Every non-empty optional argument adds another equality condition, combined with
            // AND. With all three empty, the first user of the account partition is returned.
            UsersEntity user = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("Users");
                cloudTable.CreateIfNotExists();
                string query = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                if (!string.IsNullOrEmpty(userID))
                {
                    // For example, a userID plus a userName produce "PartitionKey eq account AND
                    // RowKey eq id AND UserName eq name", so both must hold on the same row.
                    query = TableQuery.CombineFilters(query, TableOperators.And,
                        TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, userID));
                }
                if (!string.IsNullOrEmpty(o365EmailID))
                {
                    query = TableQuery.CombineFilters(query, TableOperators.And,
                        TableQuery.GenerateFilterCondition("O365EmailID", QueryComparisons.Equal, o365EmailID));
                }
                if (!string.IsNullOrEmpty(userName))
                {
                    query = TableQuery.CombineFilters(query, TableOperators.And,
                        TableQuery.GenerateFilterCondition("UserName", QueryComparisons.Equal, userName));
                }
                // The combined filter string is given to a typed query so rows deserialize as
                // UsersEntity.
                TableQuery<UsersEntity> q = new TableQuery<UsersEntity>().Where(query);
                IEnumerable<UsersEntity> employees = cloudTable.ExecuteQuery(q);
                // Count runs the query to test for a match before First takes a row. A lookup
                // without matches therefore returns null instead of throwing.
                if (employees.Count() > 0)
                    user = employees.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : GetUserDetails", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), userID, o365EmailID, userName);
            }
            return user;
        }

        /// <summary>
        /// Loads a user like GetUserDetails. For users who are not global contract owners, it adds
        /// read access to every sub-path below the top-level areas they own. The additions only
        /// change the returned object and are not written back.
        /// </summary>
        public UsersEntity GetUserDetailswithContractAreaAdmin(string accountID, string userID, string o365EmailID, string userName)
        {
            UsersEntity user = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("Users");
                cloudTable.CreateIfNotExists();
                string query = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                if (!string.IsNullOrEmpty(userID))
                {
                    query = TableQuery.CombineFilters(query, TableOperators.And,
                        TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, userID));
                }
                if (!string.IsNullOrEmpty(o365EmailID))
                {
                    query = TableQuery.CombineFilters(query, TableOperators.And,
                        TableQuery.GenerateFilterCondition("O365EmailID", QueryComparisons.Equal, o365EmailID));
                }
                if (!string.IsNullOrEmpty(userName))
                {
                    query = TableQuery.CombineFilters(query, TableOperators.And,
                        TableQuery.GenerateFilterCondition("UserName", QueryComparisons.Equal, userName));
                }
                TableQuery<UsersEntity> q = new TableQuery<UsersEntity>().Where(query);
                IEnumerable<UsersEntity> employees = cloudTable.ExecuteQuery(q);
                if (employees.Count() > 0)
                    user = employees.FirstOrDefault();


                if (user != null)
                {
                    // Global contract owners are returned unchanged, because the derived read
                    // paths are only added for other users.
                    if (!user.UserType.Contains("Global Contract Owner"))
                    {
                        // All business areas of the account are loaded once, and the recursive
                        // helpers below walk this in-memory list instead of querying again.
                        IEnumerable<BusinessAreasEntity> ltBusinessAreas = objUtilityManager.GetEntitiesByAccountID<BusinessAreasEntity>(accountID, "BusinessAreas").OrderBy(loc => loc.BusinessAreaName);
                        IEnumerable<BusinessAreasEntity> ltBusiness = null;
                        // Keeps top-level areas (ParentBusinessAreaID "0") whose Owner list names
                        // this user. "; " is normalized to ";" first, so "a; b" splits into "a"
                        // and "b" without leading spaces.
                        ltBusiness = ltBusinessAreas.Where(C => C.ParentBusinessAreaID == "0" && C.Owner.Replace("; ",";").Split(';').Where(X => !string.IsNullOrEmpty(X)).Contains(user.UserName)).ToArray();

                        if (ltBusiness != null)
                        {
                            List<string> BussinessArea = new List<string>();
                            foreach (BusinessAreasEntity Business in ltBusiness)
                            {
                                // The same list is passed in and returned on each call, so paths
                                // from all owned areas accumulate in one list.
                                BussinessArea = GetParentBusinessArea(Business.RowKey, ltBusinessAreas, Business.BusinessAreaName, BussinessArea);                                
                            }
                            // Distinct removes paths reached twice, for example when the same
                            // subtree is collected more than once.
                            BussinessArea = BussinessArea.ToArray().Distinct().ToList();

                            foreach (string business in BussinessArea)
                            {
                                // A path is added as read access only if none of the user's four
                                // lists already holds it, so existing owner, full or contribute
                                // rights are never downgraded to read.
                                if (!user.OwnerOfBusinessAreas.Split(';').Where(BP => !string.IsNullOrEmpty(BP)).Contains(business) &&
                                                     !user.BusinessArea.Split(';').Where(BP => !string.IsNullOrEmpty(BP)).Contains(business) &&
                                                                                 !user.BusinessAreaContribute.Split(';').Where(BP => !string.IsNullOrEmpty(BP)).Contains(business) &&
                                                                                                             !user.BusinessAreaRead.Split(';').Where(BP => !string.IsNullOrEmpty(BP)).Contains(business))
                                {
                                    user.BusinessAreaRead = user.BusinessAreaRead + ";" + business;
                                }
                            }

                            // Rebuilds BusinessAreaRead without empty entries or duplicates. ";A >
                            // B;A > B" becomes "A > B".
                            user.BusinessAreaRead = string.Join(";", user.BusinessAreaRead.Split(';').Where(BUR => !string.IsNullOrEmpty(BUR)).ToArray().ToArray().Distinct().ToArray());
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
                objErrorLog.LogError(ex, "AccountManager : GetUserDetailswithContractAreaAdmin", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), userID, o365EmailID, userName);
            }
            return user;
        }


        /// <summary>
        /// Starting from an owned top-level area, this walks into each direct child and collects
        /// "Top &gt; Child" paths and all deeper paths into BussinessArea. The top-level name alone
        /// is not added.
        /// </summary>
        private List<string> GetParentBusinessArea(string ParentID, IEnumerable<BusinessAreasEntity> ltBusinessAreas, string Path,List<string> BussinessArea)
        {
            try
            {
                IEnumerable<BusinessAreasEntity> lstBusinessAreaByParentID;
                lstBusinessAreaByParentID = ltBusinessAreas.Where(B => B.ParentBusinessAreaID == ParentID).ToArray();
                foreach (BusinessAreasEntity BusinessArea in lstBusinessAreaByParentID)
                {
                    // For area A (RowKey 1) with child B (RowKey 2, parent 1) and grandchild C
                    // (parent 2), this call leads to the paths "A > B > C" and then "A > B".
                    GetChildBusinessArea(BusinessArea.RowKey, ltBusinessAreas, Path + " > " + BusinessArea.BusinessAreaName, BussinessArea);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "AccountManager : GetParentBusinessArea", "", LogPriority.Low.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), "", "", "");
            }
            return BussinessArea;
        }


        /// <summary>
        /// Recurses depth-first through children of ParentID, extending Path with " &gt; " and each
        /// child name. Each visited node's path is added after its descendants, so leaves come
        /// before their ancestors.
        /// </summary>
        private List<string> GetChildBusinessArea(string ParentID, IEnumerable<BusinessAreasEntity> ltBusinessAreas, string Path,List<string> BussinessArea)
        {
            try
            {
                IEnumerable<BusinessAreasEntity> lstBusinessAreaByParentID;
                lstBusinessAreaByParentID = ltBusinessAreas.Where(B => B.ParentBusinessAreaID == ParentID).ToArray();
                foreach (BusinessAreasEntity BusinessArea in lstBusinessAreaByParentID)
                {
                    GetChildBusinessArea(BusinessArea.RowKey, ltBusinessAreas, Path + " > " + BusinessArea.BusinessAreaName, BussinessArea);
                }

                if (lstBusinessAreaByParentID != null)
                {
                    // ToArray never returns null, so every visited node's path is added, whether
                    // it has children or not.
                    BussinessArea.Add(Path);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "AccountManager : GetChildBusinessArea", "", LogPriority.Low.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), "", "", "");
            }
            return BussinessArea;
        }

        /// <summary>
        /// ValidateMailAppUser
        /// </summary>
        /// <param name="o365EmailID">string</param>
        /// <returns>MailAppUser</returns>
        public MailAppUser ValidateMailAppUser(string o365EmailID)
        {
            // Looks the user up by O365EmailID across all partitions, then combines the user's
            // fields with the owning account's ApiKey and HostURL. The account is found through
            // the user's PartitionKey.
            MailAppUser user = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("Users");
                cloudTable.CreateIfNotExists();
                // No PartitionKey condition is used, so the email is searched across every
                // account, and the row found determines the account.
                string query = TableQuery.GenerateFilterCondition("O365EmailID", QueryComparisons.Equal, o365EmailID);
                TableQuery<UsersEntity> q = new TableQuery<UsersEntity>().Where(query);
                UsersEntity en = null;
                IEnumerable<UsersEntity> employees = null;
                employees = cloudTable.ExecuteQuery(q);
                if (employees != null)
                {
                    // On both branches the first matching row is taken; the else branch runs the
                    // same query a second time to get it.
                    if (employees.Count() > 1)
                    {
                        en = employees.FirstOrDefault();
                    }
                    else
                    {
                        en = cloudTable.ExecuteQuery(q).FirstOrDefault();
                    }
                }
                // Only selected user fields are copied, so the returned object carries identity,
                // area, designation and type, but not role or permission settings.
                user = new MailAppUser();
                user.PartitionKey = en.PartitionKey;
                user.RowKey = en.RowKey;
                user.UserName = en.UserName;
                user.BusinessArea = en.BusinessArea;
                user.Designation = en.Designation;
                user.O365EmailID = en.O365EmailID;
                user.UserType = en.UserType;
                // GetAccountDetail resolves the account from the user's PartitionKey to supply the
                // key and host for the returned user.
                AccountsEntity acc = GetAccountDetail(en.PartitionKey);
                user.ApiKey = acc.ApiKey;
                user.HostURL = acc.HostURL;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : ValidateMailAppUser", "", LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), o365EmailID);
                // Any exception in the steps above is logged and the method returns null, so
                // callers receive either a fully filled user or null.
                user = null;
            }
            return user;
        }

        /// <summary>
        /// AddUser
        /// </summary>
        /// <param name="accountID">string</param>
        /// <param name="user">UsersEntity</param>
        public void AddUser(string accountID, UsersEntity user)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The account ID becomes the partition, and a fresh RowKey from the handler serves
                // as the user ID. Any keys on the incoming entity are ignored.
                user.PartitionKey = accountID;
                user.RowKey = objTableStorage.GenerateRowKey();
                var resultdata = objTableStorage.InsertItem("Users", user, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter stringwriter = new System.IO.StringWriter();
                XmlSerializer serializer = new XmlSerializer(user.GetType());
                serializer.Serialize(stringwriter, user);
                objErrorLog.LogError(ex, "AccountManager : AddUser", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), stringwriter.ToString());
            }
        }

        /// <summary>
        /// UpdateUser
        /// </summary>
        /// <param name="accountID">string</param>
        /// <param name="userID">string</param>
        /// <param name="user">UsersEntity</param>
        public void UpdateUser(string accountID, string userID, UsersEntity user)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                UsersEntity userDetails = new UsersEntity();
                // The stored row supplies the ETag and the fields that a profile edit must not
                // change.
                userDetails = GetUserDetails(accountID, userID, "", "");
                user.PartitionKey = accountID;
                user.RowKey = userID;
                // Taking the stored ETag ties the replace to the row version just read, so it
                // matches unless the row changed in between.
                user.ETag = userDetails.ETag;
                // The email, the O365UserID and the creation fields come from storage, so a
                // profile edit cannot change identity or creation data. IsProfileCreated is always
                // set to "Yes" here.
                user.O365EmailID = userDetails.O365EmailID;
                user.O365UserID = userDetails.O365UserID;
                user.Created = userDetails.Created;
                user.IsProfileCreated = "Yes";
                user.Modified = DateTime.UtcNow;
                user.CreatedBy = userDetails.CreatedBy;
                // Replace writes the whole entity, so every other property of the incoming user
                // overwrites the stored row, including empty ones.
                objTableStorage.Replace("Users", user, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter stringwriter = new System.IO.StringWriter();
                XmlSerializer serializer = new XmlSerializer(user.GetType());
                serializer.Serialize(stringwriter, user);
                objErrorLog.LogError(ex, "AccountManager : UpdateUser", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), userID, stringwriter.ToString());
            }

        }

        public void DeleteSettingUsersRole(string accountID, string Role)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // Removes each listed role from the account's global role list, which is stored as
                // "[role]" entries, and from every user who holds it. Roles in Role are
                // ';'-separated.
                GlobalSettingsEntity globalSettings = null;
                globalSettings = objUtilityManager.GetSingleEntityByAccountID<GlobalSettingsEntity>(accountID, "GlobalSettings");
                List<string> globalBussinessArea = new List<string>();

                if (!string.IsNullOrEmpty(globalSettings.UserRoleSetting))
                {
                    // GlobalSettings.UserRoleSetting is split on ';' into entries such as
                    // "[Approver]", which the loop below removes one by one.
                    globalBussinessArea = globalSettings.UserRoleSetting.Split(';').ToList();
                }

                if (!string.IsNullOrEmpty(Role))
                {
                    string[] rlls = Role.Split(';');
                    foreach (var rll in rlls)
                    {
                        if (!string.IsNullOrEmpty(rll))
                        {


                            // Every "[rll]" entry is filtered out. With "[Approver];[Reviewer]"
                            // and Role "Approver", the list becomes just "[Reviewer]".
                            if (globalBussinessArea.Contains("[" + rll + "]"))
                                globalBussinessArea = globalBussinessArea.Where(x => x != "[" + rll + "]").ToList();

                            List<UsersEntity> lstUsers = new List<UsersEntity>();
                            // The candidate users come from the utility manager, and the test
                            // below checks them again, case-insensitively, before any change.
                            IEnumerable<UsersEntity> users = objUtilityManager.GetUsersByRole(accountID, rll);
                            foreach (UsersEntity UserNames in users)
                            {
                                if (UserNames.UserRoleSetting.ToLower().Split(';').Contains(rll.ToLower()))
                                {
                                    string[] strUserRoleSettings = UserNames.UserRoleSetting.Split(';');
                                    string userroleSettings = "";
                                    // The user's setting is rebuilt without the role,
                                    // case-insensitively, and each kept entry is followed by ';'.
                                    // "Approver;Reviewer;" minus "approver" gives "Reviewer;".
                                    foreach (var strUserRoleSetting in strUserRoleSettings)
                                    {
                                        if (!string.IsNullOrEmpty(strUserRoleSetting) && strUserRoleSetting.ToLower() != rll.ToLower())
                                        {
                                            userroleSettings = userroleSettings + strUserRoleSetting + ";";
                                        }
                                    }
                                    UserNames.UserRoleSetting = userroleSettings;
                                    lstUsers.Add(UserNames);

                                }
                            }
                            // The changed users for this role are written in one bulk
                            // insert-or-merge. The "Users" argument only reaches the error log
                            // inside UpdateUserBulk.
                            UpdateUserBulk("Users", lstUsers.AsEnumerable());

                        }
                    }
                    // The remaining global entries are joined with ';' and written once after all
                    // roles are processed. MergeOrInsert creates the settings row if it is
                    // missing.
                    globalSettings.UserRoleSetting = string.Join(";", globalBussinessArea);
                    objTableStorage.MergeOrInsert("GlobalSettings", globalSettings, true);
                }




            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : UpdateUser", accountID, "");
            }

        }
        /// <summary>
        /// Reassigns a role: OldRole is first removed everywhere, then NewRole is appended to each
        /// user named in the ';'-separated userEntity. Nothing happens when userEntity is empty.
        /// </summary>
        public void UpdateSettingUsersRole(string accountID, string OldRole, string NewRole, string userEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                if (!string.IsNullOrEmpty(userEntity))
                {
                    string[] UserNames = userEntity.Split(';');
                    List<UsersEntity> users = new List<UsersEntity>();
                    if (!string.IsNullOrEmpty(OldRole))
                    {
                        // The removal runs before the loop, and each user is re-read afterwards,
                        // so appending works on the post-removal settings. This also holds when
                        // OldRole equals NewRole.
                        DeleteSettingUsersRole(accountID, OldRole);
                    }

                    foreach (var userName in UserNames)
                    {
                        if (!string.IsNullOrEmpty(userName))
                        {
                            UsersEntity userDetails = new UsersEntity();
                            // Users are looked up by name. Names that match no row are skipped.
                            userDetails = GetUserDetails(accountID, "", "", userName);
                            if (userDetails != null)
                            {
                                string roleSetting = userDetails.UserRoleSetting;
                                // The "--Select--" text from an unselected dropdown is stripped,
                                // so it is never kept as a role.
                                roleSetting = roleSetting.Replace("--Select--", "");

                                if (!string.IsNullOrEmpty(roleSetting))
                                {
                                    string[] userBARole = roleSetting.ToLower().Split(';');
                                    // The role is appended only when missing, compared
                                    // case-insensitively. For example, "Reviewer;" plus "Approver"
                                    // becomes "Reviewer;Approver;".
                                    if (!userBARole.Contains(NewRole.ToLower()))
                                    {
                                        userDetails.UserRoleSetting = roleSetting + NewRole + ";";
                                    }
                                }
                                else
                                {
                                    // A user with no roles gets just the new role followed by ';',
                                    // matching the trailing-separator format used above.
                                    userDetails.UserRoleSetting = NewRole + ";";
                                }
                                users.Add(userDetails);

                            }
                        }
                    }
                    // All changed users are saved in one bulk call. An empty list still reaches
                    // the handler.
                    UpdateUserBulk("Users", users.AsEnumerable());
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : UpdateUser", accountID, "");
            }

        }
        /// <summary>
        /// UpdateUserBulk
        /// </summary>
        /// <param name="accountID">string</param>
        /// <param name="user">UsersEntity</param>
        public bool UpdateUserBulk(string accountID, IEnumerable<UsersEntity> user)
        {
            // Returns the handler's result for a bulk insert-or-merge into Users, or false when an
            // exception was caught. The accountID parameter is used only in the log entry.
            bool resultdata = false;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var dataentities = user;

                bool result = objTableStorage.InsertOrMergeBulk("Users", dataentities, true);
                resultdata = result;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                var xml = "";
                // On failure, every entity in the batch is serialized and the XML texts are
                // concatenated, so the log shows the full batch that failed.
                foreach (UsersEntity users in user)
                {
                    StringWriter stringwriter = new System.IO.StringWriter();
                    XmlSerializer serializer = new XmlSerializer(users.GetType());
                    serializer.Serialize(stringwriter, users);
                    xml = xml + stringwriter.ToString();
                }
                objErrorLog.LogError(ex, "AccountManager : UpdateUserBulk", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), xml);
            }
            return resultdata;
        }

        /// <summary>
        /// Adds a business-area path to the user's owner list and keeps UserType in step. An empty
        /// path strips the "Business Area Owner" type, and a non-empty one ensures it is present.
        /// </summary>
        public void UpdateUser(string accountID, string username, string businessareapath)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                UsersEntity userDetails = new UsersEntity();
                userDetails = GetUserDetails(accountID, "", "", username);
                if (!string.IsNullOrEmpty(userDetails.OwnerOfBusinessAreas))
                {
                    // The path is appended and duplicates are removed. "A;B" plus "B" becomes
                    // "A;B;B", which is reduced to "A;B".
                    userDetails.OwnerOfBusinessAreas = userDetails.OwnerOfBusinessAreas + ";" + businessareapath;
                    List<string> strbffr;
                    strbffr = userDetails.OwnerOfBusinessAreas.Split(';').ToList();
                    strbffr = strbffr.ToArray().Distinct().ToList();
                    userDetails.OwnerOfBusinessAreas = string.Join(";", strbffr);
                }
                else
                    userDetails.OwnerOfBusinessAreas = businessareapath;

                if (string.IsNullOrEmpty(businessareapath)) // If Business Area Path is empty that case Check Business Area of the user to Remove Business Area Owner Role.
                {
                    // Replace removes every occurrence of the text but leaves the separators
                    // around it. "Business User; Business Area Owner" becomes "Business User; ".
                    if (userDetails.UserType.Contains("Business Area Owner"))
                        userDetails.UserType = userDetails.UserType.Replace("Business Area Owner", "");
                    else if (userDetails.UserType.Contains("Business Area Owner;"))
                        userDetails.UserType = userDetails.UserType.Replace("Business Area Owner;", "");
                    else if (userDetails.UserType.Contains("; Business Area Owner"))
                        userDetails.UserType = userDetails.UserType.Replace("; Business Area Owner;", "");
                }
                else
                {
                    // Update Business Area User
                    if (!userDetails.UserType.Contains("Business Area Owner"))
                    {
                        // The type is appended with the "; " separator that the removal branch
                        // above looks for.
                        userDetails.UserType = userDetails.UserType + "; Business Area Owner";
                    }

                }

                // The whole re-read entity is written back with its own ETag, so only the owner
                // list and type change relative to storage.
                objTableStorage.Replace("Users", userDetails, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : UpdateUser", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), username, businessareapath);
            }

        }
        /// <summary>
        /// DeleteUser
        /// </summary>
        /// <param name="accountID">string</param>
        /// <param name="userID">string</param>
        public void DeleteUser(string accountID, string userID)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The entity is read first, because the delete needs its keys and ETag from
                // storage.
                UsersEntity userDetails = GetUserDetails(accountID, userID, "", "");
                var resultdata = objTableStorage.Delete("Users", userDetails, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : DeleteUser", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), userID);
            }
        }

        /// <summary>
        /// Finds the user whose O365EmailID matches within the given account only. Returns null
        /// when none matches or when the query throws.
        /// </summary>
        public UsersEntity ValidateUser(string accountID, string o365EmailID)
        {
            UsersEntity user = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("Users");
                cloudTable.CreateIfNotExists();
                string query = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("O365EmailID", QueryComparisons.Equal, o365EmailID));
                TableQuery<UsersEntity> q = new TableQuery<UsersEntity>().Where(query);
                user = cloudTable.ExecuteQuery(q).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : ValidateUser", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), o365EmailID);
            }
            return user;
        }
        #endregion Users

        #region ApiKey
        /// <summary>
        /// True only when a row exists with this PartitionKey and ApiKey. When no row matches,
        /// First throws; the catch logs the exception and the method returns false.
        /// </summary>
        public bool ValidateApiKey(string accountID, string apiKey)
        {
            bool isValid = false;
            AccountsEntity account = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("Accounts");
                cloudTable.CreateIfNotExists();
                string query = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("ApiKey", QueryComparisons.Equal, apiKey));
                TableQuery<AccountsEntity> q = new TableQuery<AccountsEntity>().Where(query);
                account = cloudTable.ExecuteQuery(q).First();
                if (account != null)
                {
                    // Repeats the ApiKey comparison on the returned row, as an exact,
                    // case-sensitive check in memory.
                    if (account.ApiKey == apiKey)
                    {
                        isValid = true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : ValidateApiKey", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString());
            }
            return isValid;
        }

        #endregion ApiKey

        #region Cryptography

        /// <summary>
        /// Encrypt
        /// </summary>
        /// <param name="toEncrypt">string</param>
        /// <returns>string</returns>
        public string Encrypt(string toEncrypt)
        {
            // Converts the text to UTF-8 bytes, encrypts them with TripleDES, and returns Base64.
            // Decrypt uses the same key derivation, so Decrypt(Encrypt(s)) returns s. The result
            // is an empty string on failure.
            string resultdata = string.Empty;
            try
            {
                byte[] keyArray;
                byte[] inputArray = UTF8Encoding.UTF8.GetBytes(toEncrypt);

                string secretKey = "ENCRYPTION_KEY_PLACEHOLDER";

                var hashmd5 = new MD5CryptoServiceProvider();
                // The 16-byte MD5 digest of the secret string is used as the TripleDES key, so the
                // same secret always yields the same key.
                keyArray = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(secretKey));
                hashmd5.Clear();

                var tdes = new TripleDESCryptoServiceProvider();
                tdes.Key = keyArray;
                // ECB with PKCS7 padding and no IV means equal input always gives equal output. A
                // 5-byte input pads to one 8-byte block and becomes 12 Base64 characters.
                tdes.Mode = CipherMode.ECB;
                tdes.Padding = PaddingMode.PKCS7;

                ICryptoTransform cTransform = tdes.CreateEncryptor();
                byte[] resultArray = cTransform.TransformFinalBlock(inputArray, 0, inputArray.Length);

                // Clear releases the algorithm's key material once the single transform is done.
                tdes.Clear();
                resultdata = Convert.ToBase64String(resultArray, 0, resultArray.Length);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : Encrypt", "", LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString());
            }
            return resultdata;
        }

        /// <summary>
        /// Decrypt
        /// </summary>
        /// <param name="cipherString">string</param>
        /// <returns>string</returns>
        public string Decrypt(string cipherString)
        {
            // Reverses Encrypt using the same key, mode and padding. Empty input returns an empty
            // string. Invalid Base64 or bad padding throws, which the catch logs, and the method
            // again returns an empty string.
            string resultdata = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(cipherString))
                {
                    byte[] keyArray;
                    // The input must be the Base64 text produced by Encrypt; any other text makes
                    // FromBase64String or the decryptor throw.
                    byte[] toEncryptArray = Convert.FromBase64String(cipherString);

                    string secretKey = "ENCRYPTION_KEY_PLACEHOLDER";

                    var hashmd5 = new MD5CryptoServiceProvider();
                    keyArray = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(secretKey));
                    hashmd5.Clear();

                    var tdes = new TripleDESCryptoServiceProvider();
                    tdes.Key = keyArray;
                    tdes.Mode = CipherMode.ECB;
                    tdes.Padding = PaddingMode.PKCS7;

                    ICryptoTransform cTransform = tdes.CreateDecryptor();
                    byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

                    tdes.Clear();
                    resultdata = UTF8Encoding.UTF8.GetString(resultArray);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : Decrypt", "", LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString());
            }
            return resultdata;
        }
        #endregion Cryptography


        #region search and filters
        /// <summary>
        /// Returns the account's users and groups (no IsGroup filter), narrowed by a trimmed,
        /// case-insensitive substring match on UserName, Role or PermissionSet, and sorted by
        /// UserName.
        /// </summary>
        public IEnumerable<UsersEntity> GetSearchedUsers(string accountID, string searchKeyword)
        {
            if (!string.IsNullOrEmpty(searchKeyword))
                searchKeyword = searchKeyword.Trim();
            IEnumerable<UsersEntity> users = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("Users");
                cloudTable.CreateIfNotExists();
                TableQuery<UsersEntity> query = new TableQuery<UsersEntity>()
                               .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                // The whole partition is materialized before the in-memory keyword filter, so the
                // keyword never reaches the storage query.
                users = cloudTable.ExecuteQuery(query).ToList();
                if (!string.IsNullOrEmpty(searchKeyword))
                {
                    users = users.Where(u => u.UserName.ToLower().Contains(searchKeyword.ToLower()) || u.Role.ToLower().Contains(searchKeyword.ToLower()) || u.PermissionSet.ToLower().Contains(searchKeyword.ToLower()));
                }

                users = users.OrderBy(u => u.UserName);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : GetSearchedUsers", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), searchKeyword);
            }
            return users;
        }

        /// <summary>
        /// Server-side filters come from customQuery, and the keyword and UserType filters run in
        /// memory. sortBy picks a recent-first, created-first or name order, and an empty sortBy
        /// leaves the result unsorted.
        /// </summary>
        public IEnumerable<UsersEntity> GetFilteredUsers(string accountID, string searchKeyword, string customQuery, string sortBy, string orderBy)
        {
            IEnumerable<UsersEntity> users = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("Users");
                cloudTable.CreateIfNotExists();
                string partitionQuery = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                string customQueries = string.Empty;
                string[] strUserTypeArr = null;
                string strUserType = string.Empty;
                if (!string.IsNullOrEmpty(customQuery))
                {
                    // customQuery has the form "Field:v1,v2;Field2:v3". Values for one field are
                    // combined with OR, and each field group is then combined with AND onto the
                    // partition filter.
                    foreach (string fltTypes in customQuery.Split(';'))
                    {
                        var fltType = fltTypes.Split(':').First();

                        if (fltType != "UserType")
                        {

                            foreach (string fltTypeValue in fltTypes.Split(':').Last().Split(','))
                            {
                                if (!string.IsNullOrEmpty(fltTypeValue))
                                {
                                    if (string.IsNullOrEmpty(customQueries))
                                    {
                                        // "Department:HR,Legal" becomes "(Department eq HR) or
                                        // (Department eq Legal)", which is then ANDed with the
                                        // PartitionKey condition.
                                        customQueries = TableQuery.GenerateFilterCondition(fltType, QueryComparisons.Equal, fltTypeValue);
                                    }
                                    else
                                    {
                                        customQueries = TableQuery.CombineFilters(customQueries, Microsoft.WindowsAzure.Storage.Table.TableOperators.Or, TableQuery.GenerateFilterCondition(fltType, QueryComparisons.Equal, fltTypeValue));
                                    }
                                }
                            }
                            if (!string.IsNullOrEmpty(customQueries))
                            {
                                partitionQuery = TableQuery.CombineFilters(partitionQuery, Microsoft.WindowsAzure.Storage.Table.TableOperators.And, customQueries);
                            }
                            // Cleared after each field so that the next field's OR group starts
                            // fresh instead of joining this one.
                            customQueries = string.Empty;
                        }
                        else
                        {
                            // UserType is kept out of the server query and saved for the substring
                            // filter below, since a user may hold several types in one value.
                            strUserType = fltTypes.Split(':').Last();
                        }
                    }
                }
                var query = new TableQuery<UsersEntity>().Where(partitionQuery);
                users = cloudTable.ExecuteQuery(query);

                if (!string.IsNullOrEmpty(searchKeyword))
                {
                    users = users.Where(u => u.UserName.ToLower().Contains(searchKeyword.ToLower()) || u.Role.ToLower().Contains(searchKeyword.ToLower()) || u.PermissionSet.ToLower().Contains(searchKeyword.ToLower()));
                }

                if (!string.IsNullOrEmpty(strUserType))
                {
                    strUserTypeArr = strUserType.Split(',');
                    // A user is kept if UserType contains any of the comma-separated values.
                    // "Business User" matches "Business User; Business Area Owner".
                    users = users.Where(u => strUserTypeArr.Any(val => u.UserType.Contains(val)));
                }

                if (!string.IsNullOrEmpty(sortBy))
                {
                    if (string.IsNullOrEmpty(orderBy))
                    {
                        orderBy = "ASC";
                    }
                    switch (sortBy)
                    {
                        case "Timestamp":
                            // Keeps rows whose Timestamp date falls within the last seven UTC
                            // days, including today, and puts the most recently changed first.
                            users = users.Where(c => c.Timestamp.Date >= DateTime.UtcNow.AddDays(-7).Date).OrderByDescending(a => a.Timestamp);
                            break;
                        case "Created":
                            // Keeps rows whose Timestamp date is no later than today in UTC and
                            // orders them by Created, newest first.
                            users = users.Where(c => c.Timestamp.Date <= DateTime.UtcNow.Date).OrderByDescending(u => u.Created);
                            break;
                        default:
                            // Any other sortBy value materializes the results and orders them by
                            // UserName.
                            users = users.ToList();
                            users = users.OrderBy(u => u.UserName);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : GetFilteredUsers", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), searchKeyword, customQuery, sortBy, orderBy);
            }
            return users;
        }

        /// <summary>
        /// Gets non-group users of the account from the table and, when a path is given, keeps
        /// those holding that exact full path in any of their four area lists. A sub-path or parent
        /// path does not match.
        /// </summary>
        public IEnumerable<UsersEntity> GetUsersByBusinessAreaPathandPermissions(string accountID, string businessAreaPath)
        {
            IEnumerable<UsersEntity> users = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable cloudTable = objTableStorage.GetTableReference("Users");
                cloudTable.CreateIfNotExists();

                TableQuery<UsersEntity> query = new TableQuery<UsersEntity>()
                                   .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                users = cloudTable.ExecuteQuery(query).Where(u => u.IsGroup != "Yes").ToList().OrderBy(a => a.UserName);

                if (!string.IsNullOrEmpty(businessAreaPath))
                {
                    // The match is on whole ';'-separated entries, unlike
                    // PathsListContainsContractArea, so "Legal" does not match a user who only
                    // holds "Legal > EU".
                    users = users.Where(u => u.BusinessArea.Split(';').Contains(businessAreaPath) || u.BusinessAreaContribute.Split(';').Contains(businessAreaPath) || u.BusinessAreaRead.Split(';').Contains(businessAreaPath) || u.OwnerOfBusinessAreas.Split(';').Contains(businessAreaPath));

                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : GetUsersByBusinessAreaPathandPermissions", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), businessAreaPath);
            }
            return users;
        }

        #endregion search and filters

        #region LicenceLimit
        /// <summary>
        /// Writes the account's single LicenseLimit row, with both keys set to the account ID.
        /// InsertOrMerge creates the row or merges into the existing one.
        /// </summary>
        public void AddUpdateLicenseLimit(string accountID, LicenseLimit license)
        {
            TableResult result = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("LicenseLimit");
                cloudTable.CreateIfNotExists();
                license.PartitionKey = accountID;
                license.RowKey = accountID;
                license.Modified = DateTime.UtcNow;
                // The "*" ETag makes the operation unconditional, so it does not depend on the
                // row's current version.
                license.ETag = "*";
                TableOperation insertOrMergeOperation = TableOperation.InsertOrMerge(license);
                result = cloudTable.Execute(insertOrMergeOperation);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter stringwriter = new System.IO.StringWriter();
                XmlSerializer serializer = new XmlSerializer(license.GetType());
                serializer.Serialize(stringwriter, license);

                objErrorLog.LogError(ex, "AccountManager : AddUpdateLicenseLimit", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), stringwriter.ToString());
            }
        }

        /// <summary>
        /// Replaces the whole LicenseLimit row unconditionally. Unlike InsertOrMerge, Replace fails
        /// when the row does not exist yet, and that failure is logged.
        /// </summary>
        public void UpdateLicenseLimitNew(string accountID, LicenseLimit license)
        {
            TableResult result = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("LicenseLimit");
                cloudTable.CreateIfNotExists();
                license.PartitionKey = accountID;
                license.RowKey = accountID;
                license.Modified = DateTime.UtcNow;
                license.ETag = "*";
                var replaceoperation = TableOperation.Replace(license);
                result = cloudTable.Execute(replaceoperation);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter stringwriter = new System.IO.StringWriter();
                XmlSerializer serializer = new XmlSerializer(license.GetType());
                serializer.Serialize(stringwriter, license);

                objErrorLog.LogError(ex, "AccountManager : AddUpdateLicenseLimit", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), stringwriter.ToString());
            }
        }
        /// <summary>
        /// Saves the license like AddUpdateLicenseLimit. When Status is "Expire", it first stamps
        /// ExpireDate with local time, while Modified uses UTC.
        /// </summary>
        public void AutoUpdateLicenseLimitStatus(string accountID, LicenseLimit license)
        {
            TableResult result = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("LicenseLimit");
                cloudTable.CreateIfNotExists();
                if (license.Status == "Expire")
                {
                    license.ExpireDate = DateTime.Now;
                }
                license.PartitionKey = accountID;
                license.RowKey = accountID;
                license.Modified = DateTime.UtcNow;
                license.ETag = "*";
                TableOperation insertOrMergeOperation = TableOperation.InsertOrMerge(license);
                result = cloudTable.Execute(insertOrMergeOperation);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter stringwriter = new System.IO.StringWriter();
                XmlSerializer serializer = new XmlSerializer(license.GetType());
                serializer.Serialize(stringwriter, license);

                objErrorLog.LogError(ex, "AccountManager : AutoUpdateLicenseLimitStatus", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), stringwriter.ToString());
            }
        }

        /// <summary>
        /// Each call gets a new RowKey from the handler, so every call adds a new history row
        /// instead of updating an earlier one.
        /// </summary>
        public void AddAccountHistory(string accountID, AccountHistory accounthistory)
        {
            TableResult result = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("AccountHistory");
                cloudTable.CreateIfNotExists();
                accounthistory.PartitionKey = accountID;
                accounthistory.RowKey = objTableStorage.GenerateRowKey();
                accounthistory.Modified = DateTime.UtcNow;
                accounthistory.ETag = "*";
                TableOperation insertOrMergeOperation = TableOperation.InsertOrMerge(accounthistory);
                result = cloudTable.Execute(insertOrMergeOperation);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter stringwriter = new System.IO.StringWriter();
                XmlSerializer serializer = new XmlSerializer(accounthistory.GetType());
                serializer.Serialize(stringwriter, accounthistory);

                objErrorLog.LogError(ex, "AccountManager : AddAccountHistory", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), stringwriter.ToString());
            }
        }
        /// <summary>
        /// Returns the account's history newest first by ActivityDate. The sort is deferred and
        /// runs the storage query each time the result is enumerated.
        /// </summary>
        public IEnumerable<AccountHistory> GetAccountHistory(string accountID)
        {
            IEnumerable<AccountHistory> history = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("AccountHistory");
                cloudTable.CreateIfNotExists();
                TableQuery<AccountHistory> query = new TableQuery<AccountHistory>()
                    .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                history = cloudTable.ExecuteQuery(query).OrderByDescending(x=>x.ActivityDate);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : GetAccountHistory", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString());
            }
            return history;
        }
        /// <summary>
        /// Returns the tenant's LicenseLimit row. If none exists, it builds one from current usage
        /// with every limit set to zero, stores it, and returns it.
        /// </summary>
        public LicenseLimit GetLicenseLimit(string tenantID)
        {
            LicenseLimit license = null;

            try
            {

                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("LicenseLimit");
                cloudTable.CreateIfNotExists();
                string query = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);
                query = TableQuery.CombineFilters(query, TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, tenantID));
                var q = new TableQuery<LicenseLimit>().Where(query);
                var results = cloudTable.ExecuteQuery(q);
                if (results.Count() > 0)
                    license = results.FirstOrDefault();


                if (license == null)
                {
                    // The five usage sources are loaded only when no row exists. Users come from
                    // GetUsers, so groups are excluded and the cache may be used.
                    IEnumerable<BusinessAreasEntity> contractAreas = GetContractAreas(tenantID);
                    IEnumerable<ContractTypesEntity> contractTypes = GetContractTypes(tenantID);
                    IEnumerable<UsersEntity> users = GetUsers(tenantID);
                    IEnumerable<ContractsEntity> contracts = GetContracts(tenantID);
                    IEnumerable<CounterpartyEntity> counterparties = GetCounterparties(tenantID);
                    license = new LicenseLimit();
                    // GetAccountLicence supplies the per-area XML with a limit of 100 contracts
                    // per area. It replaces the instance created on the line before.
                    license = GetAccountLicence(contractAreas, contracts);
                    license.ContractAreaLimit = 0;
                    license.ContractsLimit = 0;
                    license.CoreUsersLimit = 0;
                    license.ContractTypesLimit = 0;
                    license.Created = DateTime.UtcNow;
                    license.BusinessUserLimit = 0;
                    license.ContractAdministratorLimit = 0;
                    license.GlobalContractOwnerLimit = 0;
                    license.AccountOwnerLimit = 0;
                    license.BusinessAreaOwnerLimit = 0;
                    license.ActiveContractTypesLimit = 0;
                    license.CounterpartiesLimit = 0;
                    license.ActiveCounterpartiesLimit = 0;
                    // The Used figures are plain counts. CoreUsersActive and the per-role figures
                    // count only users whose IsEnabled is "Yes".
                    license.ContractAreaUsed = contractAreas.Count();
                    license.ContractsUsed = contracts.Count();
                    license.CoreUsersUsed = users.Count();
                    license.ContractTypesUsed = contractTypes.Count();
                    license.CoreUsersActive = users.Where(u => u.IsEnabled == "Yes").Count();
                    // Role counts use substring tests on UserType, so a user typed "Business User;
                    // Business Area Owner" is counted under both roles.
                    license.BusinessUserUsed = users.Where(u => u.IsEnabled == "Yes" && u.UserType.Contains("Business User")).Count();
                    license.ContractAdministratorUsed = users.Where(u => u.IsEnabled == "Yes" && u.UserType.Contains("Contract Area Administrator")).Count();
                    license.GlobalContractOwnerUsed = users.Where(u => u.IsEnabled == "Yes" && u.UserType.Contains("Global Contract Owner")).Count();
                    license.AccountOwnerUsed = users.Where(u => u.IsEnabled == "Yes" && u.UserType.Contains("Account Owner")).Count();
                    license.BusinessAreaOwnerUsed = users.Where(u => u.IsEnabled == "Yes" && u.UserType.Contains("Business Area Owner")).Count();
                    license.ActiveContractTypesUsed = contractTypes.Where(u => u.Active == true).Count();
                    license.CounterpartiesUsed = counterparties.Count();
                    license.ActiveCounterpartiesUsed = counterparties.Where(u => u.Status == "Active").Count();
                    license.ActiveNegotiationPortalsLimit = 0;
                    license.ActiveNegotiationPortalsUsed = 0;

                    // The new row is inserted so that later calls read it instead of rebuilding
                    // it.
                    AddUpdateLicenseLimit(tenantID, license);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : GetLicenseLimit", tenantID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString());
            }

            return license;
        }
        /// <summary>
        /// Recomputes all Used figures for the tenant and saves them. Existing limits are kept, and
        /// per-area limit XML is only filled when empty. A missing row is created with zero limits,
        /// as in GetLicenseLimit.
        /// </summary>
        public void UpdateLicenseLimit(string tenantID)
        {
            bool licenseDetailsExists = true;
            try
            {
                LicenseLimit licensenew = null;
                LicenseLimit licenseDetails = null;
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("LicenseLimit");
                cloudTable.CreateIfNotExists();
                string query = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);
                query = TableQuery.CombineFilters(query, TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, tenantID));
                TableQuery<LicenseLimit> q = new TableQuery<LicenseLimit>().Where(query);
                
                // The flag set below records whether this row existed, which decides between
                // replace and insert at the end.
                licenseDetails = cloudTable.ExecuteQuery(q).FirstOrDefault();
                
                IEnumerable<BusinessAreasEntity> contractAreas = GetContractAreas(tenantID);
                IEnumerable<ContractTypesEntity> contractTypes = GetContractTypes(tenantID);
                IEnumerable<UsersEntity> users = GetUsers(tenantID);
                IEnumerable<ContractsEntity> contracts = GetContracts(tenantID);
                IEnumerable<CounterpartyEntity> counterparties = GetCounterparties(tenantID);
                if (licenseDetails == null)
                {
                    licenseDetailsExists = false;
                    licensenew = new LicenseLimit();
                    licensenew = GetAccountLicence(contractAreas, contracts);
                    licensenew.ContractAreaLimit = 0;
                    licensenew.ContractsLimit = 0;
                    licensenew.CoreUsersLimit = 0;
                    licensenew.ContractTypesLimit = 0;
                    licensenew.Created = DateTime.UtcNow;
                    licensenew.BusinessUserLimit = 0;
                    licensenew.ContractAdministratorLimit = 0;
                    licensenew.GlobalContractOwnerLimit = 0;
                    licensenew.AccountOwnerLimit = 0;
                    licensenew.BusinessAreaOwnerLimit = 0;
                    licensenew.ActiveContractTypesLimit = 0;
                    licensenew.CounterpartiesLimit = 0;
                    licensenew.ActiveCounterpartiesLimit = 0;
                }
                else
                {                    
                    // The per-area contract limit is the overall contract limit divided evenly by
                    // the area limit, using integer division. 250 contracts over 3 areas gives 83,
                    // and a zero area limit gives 0.
                    int contractlimits = licenseDetails.ContractAreaLimit != 0 ? licenseDetails.ContractsLimit / licenseDetails.ContractAreaLimit : 0;                    
                    licensenew = licenseDetails;
                    licenseDetails = new LicenseLimit();
                    licenseDetails = GetAccountLicenceUpdate(contractAreas, contracts, contractlimits);
                    // Stored per-area limit XML is only filled when empty, so limits set earlier
                    // survive. The per-area usage XML is always refreshed.
                    if (string.IsNullOrEmpty(licensenew.ContractsforContractAreaLimit))
                        licensenew.ContractsforContractAreaLimit = licenseDetails.ContractsforContractAreaLimit;
                    licensenew.ContractsforContractAreaUsed = licenseDetails.ContractsforContractAreaUsed;
                }
                // These counts are refreshed on both branches. Rules match GetLicenseLimit:
                // enabled users only for role figures, substring tests on UserType.
                licensenew.ContractAreaUsed = contractAreas.Count();
                licensenew.ContractsUsed = contracts.Count();
                licensenew.CoreUsersUsed = users.Count();
                licensenew.ContractTypesUsed = contractTypes.Count();
                licensenew.CoreUsersActive = users.Where(u => u.IsEnabled == "Yes").Count();
                licensenew.BusinessUserUsed = users.Where(u => u.IsEnabled == "Yes" && u.UserType.Contains("Business User")).Count();
                licensenew.ContractAdministratorUsed = users.Where(u => u.IsEnabled == "Yes" && u.UserType.Contains("Contract Area Administrator")).Count();
                licensenew.GlobalContractOwnerUsed = users.Where(u => u.IsEnabled == "Yes" && u.UserType.Contains("Global Contract Owner")).Count();
                licensenew.AccountOwnerUsed = users.Where(u => u.IsEnabled == "Yes" && u.UserType.Contains("Account Owner")).Count();
                licensenew.BusinessAreaOwnerUsed = users.Where(u => u.IsEnabled == "Yes" && u.UserType.Contains("Business Area Owner")).Count();
                licensenew.ActiveContractTypesUsed = contractTypes.Where(u => u.Active == true).Count();
                licensenew.CounterpartiesUsed = counterparties.Count();
                licensenew.ActiveCounterpartiesUsed = counterparties.Where(u => u.Status == "Active").Count();
                // Existing rows are replaced outright. New rows go through InsertOrMerge, since
                // Replace would fail on a missing row.
                if (licenseDetailsExists)
                {
                    UpdateLicenseLimitNew(tenantID, licensenew);
                }
                else
                {
                    AddUpdateLicenseLimit(tenantID, licensenew);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : UpdateLicenseLimit", tenantID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString());
            }

        }
        /// <summary>
        /// Builds two XML strings listing each contract area: one with the same per-area contract
        /// limit (count) for every area, one with the number of contracts whose ContractArea equals
        /// the area name.
        /// </summary>
        private LicenseLimit GetAccountLicenceUpdate(IEnumerable<BusinessAreasEntity> contractareas, IEnumerable<ContractsEntity> contracts, int count)
        {
            LicenseLimit license = new LicenseLimit();
            string contractsUsed, limit;
            try
            {
                limit = "<LicenseLimit>";
                contractsUsed = "<LicenseLimit>";
                foreach (BusinessAreasEntity BA in contractareas)
                {
                    limit += "<ContractAreaLimit>";
                    limit += "<ContractArea>" + BA.BusinessAreaName + "</ContractArea>";
                    limit += "<Contracts>" + count.ToString() + "</Contracts>";
                    limit += "</ContractAreaLimit>";


                    contractsUsed += "<ContractAreaUsed>";
                    contractsUsed += "<ContractArea>" + BA.BusinessAreaName + "</ContractArea>";
                    // With areas "Sales" and "HR", count 83, and two contracts in Sales, the usage
                    // XML lists Sales with 2 and HR with 0, while the limit XML lists both with
                    // 83.
                    contractsUsed += "<Contracts>" + contracts.Where(d => d.ContractArea == BA.BusinessAreaName).Count() + "</Contracts>";
                    contractsUsed += "</ContractAreaUsed>";

                }
                limit += "</LicenseLimit>";
                contractsUsed += "</LicenseLimit>";
                if (string.IsNullOrEmpty(license.ContractsforContractAreaLimit))
                    license.ContractsforContractAreaLimit = limit;
                license.ContractsforContractAreaUsed = contractsUsed;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // On failure, every contract and area is serialized to XML and logged, so the
                // input that broke the build can be reproduced.
                var sw1 = "";
                foreach (ContractsEntity contract in contracts)
                {
                    StringWriter stringwriter = new System.IO.StringWriter();
                    XmlSerializer serializer = new XmlSerializer(contract.GetType());
                    serializer.Serialize(stringwriter, contract);
                    sw1 += stringwriter.ToString();
                }
                var sw2 = "";
                foreach (BusinessAreasEntity ba in contractareas)
                {
                    StringWriter sw = new System.IO.StringWriter();
                    XmlSerializer serializer = new XmlSerializer(ba.GetType());
                    serializer.Serialize(sw, ba);
                    sw2 += sw.ToString();
                }
                objErrorLog.LogError(ex, "AccountManager : GetAccountLicenceUpdate", "", LogPriority.High.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), sw2, sw1);
            }
            return license;
        }
        /// <summary>
        /// Returns all contracts of the account, materialized with ToList so that the license
        /// counting can enumerate them repeatedly without re-querying.
        /// </summary>
        public IEnumerable<ContractsEntity> GetContracts(string accountID)
        {
            IEnumerable<ContractsEntity> contracts = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("Contracts");
                cloudTable.CreateIfNotExists();
                TableQuery<ContractsEntity> query = new TableQuery<ContractsEntity>()
                    .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                contracts = cloudTable.ExecuteQuery(query).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : GetContracts", accountID, LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.ExceptionLog.ToString());
            }
            return contracts;
        }
        /// <summary>
        /// Same XML layout as GetAccountLicenceUpdate, but every area gets a fixed limit of 100
        /// contracts. It is used when a tenant has no license row yet.
        /// </summary>
        private LicenseLimit GetAccountLicence(IEnumerable<BusinessAreasEntity> contractareas, IEnumerable<ContractsEntity> contracts)
        {
            LicenseLimit license = new LicenseLimit();
            string contractsUsed, limit;
            try
            {
                limit = "<LicenseLimit>";
                contractsUsed = "<LicenseLimit>";
                foreach (BusinessAreasEntity BA in contractareas)
                {
                    limit += "<ContractAreaLimit>";
                    limit += "<ContractArea>" + BA.BusinessAreaName + "</ContractArea>";
                    limit += "<Contracts>100</Contracts>";
                    limit += "</ContractAreaLimit>";


                    contractsUsed += "<ContractAreaUsed>";
                    contractsUsed += "<ContractArea>" + BA.BusinessAreaName + "</ContractArea>";
                    contractsUsed += "<Contracts>" + contracts.Where(d => d.ContractArea == BA.BusinessAreaName).Count() + "</Contracts>";
                    contractsUsed += "</ContractAreaUsed>";

                }
                limit += "</LicenseLimit>";
                contractsUsed += "</LicenseLimit>";
                if (string.IsNullOrEmpty(license.ContractsforContractAreaLimit))
                    license.ContractsforContractAreaLimit = limit;
                license.ContractsforContractAreaUsed = contractsUsed;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                var sw1 = "";
                foreach (ContractsEntity contract in contracts)
                {
                    StringWriter stringwriter = new System.IO.StringWriter();
                    XmlSerializer serializer = new XmlSerializer(contract.GetType());
                    serializer.Serialize(stringwriter, contract);
                    sw1 += stringwriter.ToString();
                }
                var sw2 = "";
                foreach (BusinessAreasEntity ba in contractareas)
                {
                    StringWriter sw = new System.IO.StringWriter();
                    XmlSerializer serializer = new XmlSerializer(ba.GetType());
                    serializer.Serialize(sw, ba);
                    sw2 += sw.ToString();
                }
                objErrorLog.LogError(ex, "AccountManager : GetAccountLicence", "", LogPriority.High.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), sw2, sw1);
            }
            return license;
        }
        /// <summary>
        /// Returns only top-level business areas (ParentBusinessAreaID "0"), so the contract area
        /// count and per-area XML ignore sub-areas.
        /// </summary>
        private IEnumerable<BusinessAreasEntity> GetContractAreas(string tenantID)
        {
            IEnumerable<BusinessAreasEntity> contractAreas = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("BusinessAreas");
                cloudTable.CreateIfNotExists();

                TableQuery<BusinessAreasEntity> babquery = new TableQuery<BusinessAreasEntity>()
                    .Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), TableOperators.And, TableQuery.GenerateFilterCondition("ParentBusinessAreaID", QueryComparisons.Equal, "0")));
                contractAreas = cloudTable.ExecuteQuery(babquery).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : GetContractAreas", tenantID, LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.ExceptionLog.ToString());
            }
            return contractAreas;
        }
        /// <summary>
        /// Returns the account's contract types sorted by name, with Metadata decoded from
        /// MetadataInBytes as UTF-8, or an empty string when no bytes are stored.
        /// </summary>
        private IEnumerable<ContractTypesEntity> GetContractTypes(string accountID)
        {
            IEnumerable<ContractTypesEntity> contractTypes = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("ContractTypes");
                cloudTable.CreateIfNotExists();
                TableQuery<ContractTypesEntity> query = new TableQuery<ContractTypesEntity>()
                    .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                contractTypes = cloudTable.ExecuteQuery(query).ToList().OrderBy(a => a.ContractType);
                // Select is deferred, so the decoding runs again on each enumeration of the result
                // and sets Metadata on the same sorted entities.
                contractTypes = contractTypes.Select(c =>
                {
                    c.Metadata = c.MetadataInBytes != null ? System.Text.Encoding.UTF8.GetString(c.MetadataInBytes) : "";
                    return c;
                });
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : GetContractTypes", accountID, LogPriority.High.ToString(), ModuleType.ContractType.ToString(), LogType.ExceptionLog.ToString());
            }
            return contractTypes;
        }


        /// <summary>
        /// Method to get the list of legalentities of either confidential or negotiation document.
        /// </summary>
        /// <param name="tenantID">string - Contains the accountID which is the PartitionKey for RowKey </param>
        /// <param name="contractID">string - Contains the Confidential Document ID for Negotiation Document ID</param>
        /// <param name="contractAreaName">string - Contains the ContractArea for which the legal entity has to be filtered</param>
        /// <returns></returns>
        public IEnumerable<UsersEntity> GetAuthorizedSignatory(string tenantID, string contractID, string contractAreaName)
        {
            // Finds enabled users named as signatories of the legal entities linked to a contract
            // area or, failing that, to a contract, and returns them ordered by UserName.
            IEnumerable<UsersEntity> users = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // contractAreaName takes precedence. When it is set, contractID is not consulted,
                // even if the area has no legal entity.
                if (!string.IsNullOrEmpty(contractAreaName))
                {
                    BusinessAreasEntity ba = null;
                    CloudTable cloudTable = objTableStorage.GetTableReference("BusinessAreas");
                    cloudTable.CreateIfNotExists();
                    string query = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);
                    // The area is matched by exact name among top-level areas only
                    // (ParentBusinessAreaID "0").
                    string queryCondition = TableQuery.GenerateFilterCondition("BusinessAreaName", QueryComparisons.Equal, contractAreaName);
                    string filterCondition = TableQuery.CombineFilters(query, TableOperators.And, queryCondition);
                    filterCondition = TableQuery.CombineFilters(filterCondition, TableOperators.And, TableQuery.GenerateFilterCondition("ParentBusinessAreaID", QueryComparisons.Equal, "0"));
                    TableQuery<BusinessAreasEntity> baQuery = new TableQuery<BusinessAreasEntity>().Where(filterCondition);
                    ba = cloudTable.ExecuteQuery(baQuery).FirstOrDefault();

                    if (ba != null)
                    {
                        if (!string.IsNullOrEmpty(ba.LegalEntity))
                        {
                            users = GetLegalEntity(tenantID, ba.LegalEntity);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(contractID))
                {
                    // Without an area name, the contract row is read by its key, and its
                    // CompanyProfile lists the legal entities to use.
                    CloudTable cloudTable = objTableStorage.GetTableReference("Contracts");
                    cloudTable.CreateIfNotExists();
                    string query = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, contractID));
                    TableQuery<ContractsEntity> en = new TableQuery<ContractsEntity>().Where(query);
                    ContractsEntity contract = cloudTable.ExecuteQuery(en).FirstOrDefault();
                    if (contract != null)
                    {
                        if (!string.IsNullOrEmpty(contract.CompanyProfile))
                        {
                            users = GetLegalEntity(tenantID, contract.CompanyProfile);
                        }
                    }
                }
                users = users.OrderBy(u => u.UserName);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : GetAuthorizedSignatory", tenantID, LogPriority.High.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), contractID, contractAreaName);
            }
            return users;
        }


        /// <summary>
        /// Method to get the authorized signatory by passing the legal entity name in the array.
        /// </summary>
        /// <param name="tenantID"></param>
        /// <param name="companyProfile"></param>
        /// <returns></returns>
        private IEnumerable<UsersEntity> GetLegalEntity(string tenantID, string companyProfile)
        {
            // Takes a ';'-separated list of legal entity names and returns the enabled users
            // listed as AuthorizedSignatory on any of them. It returns null when no entity lists a
            // signatory.
            IEnumerable<UsersEntity> users = null;
            try
            {
                CloudTable cloudTable = objTableStorage.GetTableReference("LegalEntities");

                cloudTable.CreateIfNotExists();

                // "Entity A; Entity B" becomes ["Entity A", "Entity B"] after normalizing "; " to
                // ";", so names match LegalEntityName exactly.
                companyProfile= companyProfile.Replace("; ", ";");
                List<string> companyProfiles = companyProfile.Split(';').ToList<string>();

                TableQuery<LegalEntity> le = new TableQuery<LegalEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID));
                string AuthorizedSignatory = string.Empty;
                var allLegalEntities = cloudTable.ExecuteQuery(le);
                //Filter only those legal entites belonging to the contract
                var legalEntities = allLegalEntities.Where(u => companyProfiles.Contains(u.LegalEntityName));
                string[] AuthorizedSignatoryArr = null;
                if (legalEntities.Count() > 0)
                {
                    // The signatory strings of the matched entities are joined with ';' into one
                    // list, whatever the number of entities.
                    foreach (LegalEntity entity in legalEntities)
                    {
                        if (!string.IsNullOrEmpty(entity.AuthorizedSignatory))
                            if (string.IsNullOrEmpty(AuthorizedSignatory))
                                AuthorizedSignatory = entity.AuthorizedSignatory.Trim();
                            else
                                AuthorizedSignatory = AuthorizedSignatory + ";" + entity.AuthorizedSignatory.Trim();
                    }
                }
                if (!string.IsNullOrEmpty(AuthorizedSignatory))
                {
                    AuthorizedSignatoryArr = AuthorizedSignatory.Split(';');
                    // Entries are trimmed, blanks dropped, and duplicates removed, so a signatory
                    // named by two entities appears once.
                    AuthorizedSignatoryArr = AuthorizedSignatoryArr.Where(n => !string.IsNullOrEmpty(n.Trim())).Select(n => n.Trim()).Distinct().ToArray();
                    users = GetUsers(tenantID);
                    // Only users with IsEnabled "Yes" whose UserName exactly matches a signatory
                    // are kept. Groups are already excluded by GetUsers.
                    users = users.Where(u => u.IsEnabled == "Yes" && AuthorizedSignatoryArr.Contains(u.UserName));
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : GetLegalEntity", tenantID, LogPriority.High.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), companyProfile);
            }

            return users;
        }
        /// <summary>
        /// Loads the user by name, overwrites UserType with the given value, and merges the entity
        /// back.
        /// </summary>
        public void UpdateUserType(string accountID, string username, string userType)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                UsersEntity user = new UsersEntity();
                user = GetUserDetails(accountID, "", "", username);
                user.UserType = userType;
                objTableStorage.Merge("Users", user, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : UpdateUserType", accountID, "");
            }

        }

        /// <summary>
        /// GetCounterparties
        /// </summary>
        /// <param name="accountID">string</param>
        /// <returns>IEnumerable<CounterpartyEntity> </returns>
        public IEnumerable<CounterpartyEntity> GetCounterparties(string accountID)
        {
            // Returns the account's counterparties as a deferred query, so each enumeration, for
            // example each Count in the license code, issues a new storage request.
            IEnumerable<CounterpartyEntity> counterparty = null;
            try
            {
                CloudTable cloudTable = objTableStorage.GetTableReference("Counterparty");

                cloudTable.CreateIfNotExists();
                TableQuery<CounterpartyEntity> query = new TableQuery<CounterpartyEntity>()
                    .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                counterparty = cloudTable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "CounterpartyManager : GetCounterparties", accountID, LogPriority.High.ToString(), ModuleType.Counterparty.ToString(), LogType.ExceptionLog.ToString());
            }
            return counterparty;
        }

        /// <summary>
        /// GetAccountDetail for Host URL
        /// </summary>
        /// <param name="accountID">string</param>
        /// <returns>AccountsEntity</returns>
        public AccountsEntity GetAccountDetailsForDocument(string accountID)
        {
            // Reads only the HostURL column of the account's row, so other properties of the
            // returned entity keep their default values.
            AccountsEntity accounts = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("Accounts");
                cloudTable.CreateIfNotExists();
                // SelectColumns projects the query onto HostURL, which keeps the response small
                // when only the host is needed.
                var query = new TableQuery<AccountsEntity>() { SelectColumns = new List<string>() { "HostURL" } }
                    .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                IEnumerable<AccountsEntity> employees = cloudTable.ExecuteQuery(query);
                if (employees.Count() > 0)
                    accounts = employees.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : GetAccountDetail", accountID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString());
            }
            return accounts;
        }

        /// <summary>
        /// Method to get the list of legalentities of either confidential or negotiation document.
        /// </summary>
        /// <param name="tenantID">string - Contains the accountID which is the PartitionKey for RowKey </param>
        /// <param name="contractID">string - Contains the Confidential Document ID for Negotiation Document ID</param>
        /// <param name="contractAreaName">string - Contains the ContractArea for which the legal entity has to be filtered</param>
        /// <param name="contractType">string - Contains the ContractType for which the legal entity has to be filtered</param>
        /// <returns></returns>
        public IEnumerable<UsersEntity> GetAuthorizedSignatory(string tenantID, string contractID, string contractAreaName, string contractType)
        {
            // Same lookup as the three-argument overload, with an extra contractType source. The
            // precedence is area name, then contract type, then contract ID, then all non-group
            // users of the tenant. The result is not sorted here.
            IEnumerable<UsersEntity> users = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                if (!string.IsNullOrEmpty(contractAreaName))
                {
                    BusinessAreasEntity ba = null;
                    CloudTable cloudTable = objTableStorage.GetTableReference("BusinessAreas");
                    cloudTable.CreateIfNotExists();
                    string query = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);
                    string queryCondition = TableQuery.GenerateFilterCondition("BusinessAreaName", QueryComparisons.Equal, contractAreaName);
                    string filterCondition = TableQuery.CombineFilters(query, TableOperators.And, queryCondition);
                    filterCondition = TableQuery.CombineFilters(filterCondition, TableOperators.And, TableQuery.GenerateFilterCondition("ParentBusinessAreaID", QueryComparisons.Equal, "0"));
                    TableQuery<BusinessAreasEntity> baQuery = new TableQuery<BusinessAreasEntity>().Where(filterCondition);
                    ba = cloudTable.ExecuteQuery(baQuery).FirstOrDefault();

                    if (ba != null)
                    {
                        if (!string.IsNullOrEmpty(ba.LegalEntity))
                        {
                            users = GetLegalEntity(tenantID, ba.LegalEntity);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(contractType))
                {
                    // The contract type's own signatory list is used instead of the legal
                    // entities.
                    users = GetSignatoryByContractType(tenantID, contractType);
                }
                else if (!string.IsNullOrEmpty(contractID))
                {
                    CloudTable cloudTable = objTableStorage.GetTableReference("Contracts");
                    cloudTable.CreateIfNotExists();
                    string query = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, contractID));
                    TableQuery<ContractsEntity> en = new TableQuery<ContractsEntity>().Where(query);
                    ContractsEntity contract = cloudTable.ExecuteQuery(en).FirstOrDefault();
                    if (contract != null)
                    {
                        if (!string.IsNullOrEmpty(contract.CompanyProfile))
                        {
                            users = GetLegalEntity(tenantID, contract.CompanyProfile);
                        }
                    }
                }
                else
                {
                    // With no area, type or contract given, every user from GetUsers is a
                    // candidate signatory.
                    users = GetUsers(tenantID);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : GetAuthorizedSignatory", tenantID, LogPriority.High.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), contractID, contractAreaName);
            }
            return users;
        }

        /// <summary>
        /// Reads the first contract type with this exact name and returns the enabled users named
        /// in its ';'-separated AuthorizedSignatory. It returns null when the type is missing or
        /// lists no one.
        /// </summary>
        private IEnumerable<UsersEntity> GetSignatoryByContractType(string tenantID, string contractType)
        {
            IEnumerable<UsersEntity> users = null;
            try
            {
                CloudTable cloudTable = objTableStorage.GetTableReference("ContractTypes");
                string query = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), TableOperators.And, TableQuery.GenerateFilterCondition("ContractType", QueryComparisons.Equal, contractType));
                TableQuery<ContractTypesEntity> en = new TableQuery<ContractTypesEntity>().Where(query);
                string AuthorizedSignatory = string.Empty;
                string[] AuthorizedSignatoryArr = null;
                var contractTypes = cloudTable.ExecuteQuery(en);
                ContractTypesEntity contract = null;
                if(contractTypes.Count() > 0)
                    contract = contractTypes.First();
                if (contract != null)
                {
                    // Blank entries are dropped and names trimmed, so "a; b;" yields ["a", "b"].
                    AuthorizedSignatoryArr = contract.AuthorizedSignatory.Split(';').Where(s => !string.IsNullOrEmpty(s)).Select(s => s.Trim()).ToArray();
                }
                if (AuthorizedSignatoryArr != null && AuthorizedSignatoryArr.Count() > 0)
                {
                    AuthorizedSignatoryArr = AuthorizedSignatoryArr.Where(n => !string.IsNullOrEmpty(n.Trim())).Select(n => n.Trim()).Distinct().ToArray();
                    users = GetUsers(tenantID);
                    // Filters the tenant's non-group users to enabled ones whose UserName exactly
                    // matches a listed signatory.
                    users = users.Where(u => u.IsEnabled == "Yes" && AuthorizedSignatoryArr.Contains(u.UserName));
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "AccountManager : GetSignatoryByContractType", tenantID, LogPriority.Critical.ToString(), ModuleType.Account.ToString(), LogType.ExceptionLog.ToString(), "", "");
            }

            return users;
        }
        #endregion LicenceLimit
    }
}
