/*
 * Works out, for one contract or one user, who may see which contracts held in Azure Table
 * storage. GetUserEmail turns a contract's role and permission fields, plus business-area
 * membership, into three ';'-separated email strings for full control, contribute and read-only
 * access. The three list methods load an account's contracts with GetContracts, narrow them by
 * recycle-bin, draft or stage flags and by the user's name in role fields, then either hand them
 * to a permission helper or mark each as "View". The methods share the lazily created
 * objTableStorage and objErrorLog fields. Each catches every exception, logs it and returns
 * whatever it had built so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LinqKit;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.UtilityManager;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.General;
using System.Data;
using System.Web;
using Cyvivik.eContracts365.CacheManager;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {
        /// <summary>
        /// Email ids for full control,read/write,read have been saved as ;-seperated
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="contractID"></param>
        /// <param name="usersAll"></param>
        /// <returns></returns>
        public UserPermission GetUserEmail(string accountID, string contractID, List<UsersEntity> usersAll = null)
        {
            // Returned even when the contract is missing or an exception occurs; its three
            // properties are assigned only at the end, so any early exit leaves them as
            // constructed.
            UserPermission objUserPermission = new UserPermission();
            string FullControl = string.Empty;
            string Contribute = string.Empty;
            string Readonly = string.Empty;
            string userNameFull = string.Empty;
            try
            {
                // Looks the contract up by account and contract ID only, passing the other
                // arguments empty; a null result skips all work below.
                ContractsEntity contract = GetContractDetails(accountID, "", contractID, "", "");
                if (contract != null)
                {
                    // The table handler is shared by the class and created on first use.
                    if (objTableStorage == null)
                        objTableStorage = new TableStorageHandler();
                    string usersPK = string.Empty;
                    List<UsersEntity> listUsers = usersAll;
                    // Callers can pass users they already loaded to skip this query; a null or
                    // empty list loads every user whose PartitionKey equals accountID.
                    if (listUsers == null || listUsers.Count == 0)
                    {
                        CloudTable tableReference = objTableStorage.GetTableReference("Users");
                        // For an account without a Users table, this creates an empty one, so the
                        // query returns nothing and every email string stays empty.
                        tableReference.CreateIfNotExists();
                        string userPK = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                        string combinedUser = string.Empty;
                        TableQuery<UsersEntity> queryUser = new TableQuery<UsersEntity>().Where(userPK);
                        listUsers = tableReference.ExecuteQuery(queryUser).ToList();
                    }
                    // listOnlyUsers keeps all non-group users and is the source for every
                    // name-to-email lookup below; listUsers is then narrowed to non-group users
                    // whose UserType contains "Global Contract Owner".
                    List<UsersEntity> listOnlyUsers = new List<UsersEntity>(listUsers.Where(u => u.IsGroup != "Yes"));
                    listUsers = new List<UsersEntity>(listUsers.Where(c => c.UserType.Contains("Global Contract Owner") && c.IsGroup != "Yes"));
                    // Global contract owners always get full control; with owners u1 and u2,
                    // FullControl becomes ";e1;e2" and, after trimming, "e1;e2".
                    foreach (UsersEntity users in listUsers)
                    {
                        FullControl = FullControl + ";" + users.O365EmailID;
                        userNameFull = userNameFull + ";" + users.UserName;
                    }

                    // Removes the leading ';' from concatenating onto an empty string and any
                    // trailing ';' left by joining an empty list.
                    FullControl = FullControl.TrimStart(';').TrimEnd(';');
                    userNameFull = userNameFull.TrimStart(';').TrimEnd(';');
                    string[] userNameArr = (contract.BusinessAreaOwners + ";" + contract.FullControlPermissions).Split(';');
                    string[] userNameSelArr = userNameFull.Split(';');
                    // Contract names are trimmed, blanks and the "Not Assigned" placeholder are
                    // dropped, and duplicates are removed; names already in userNameFull are
                    // skipped, and the rest are matched exactly and case-sensitively against
                    // UserName.
                    userNameArr = userNameArr.Where(n => n.Trim() != "" && n.Trim() != "Not Assigned" && !userNameSelArr.Contains(n.Trim())).Select(n => n.Trim()).Distinct().ToArray();
                    // Emails and names are appended from the same filter of listOnlyUsers, so both
                    // strings list the same users in the same order.
                    FullControl = FullControl + ";" + string.Join(";", listOnlyUsers.Where(u => userNameArr.Contains(u.UserName)).Select(u => u.O365EmailID).ToArray());
                    userNameFull = userNameFull + ";" + string.Join(";", listOnlyUsers.Where(u => userNameArr.Contains(u.UserName)).Select(u => u.UserName).ToArray());

                    FullControl = FullControl.TrimStart(';').TrimEnd(';');
                    userNameFull = userNameFull.TrimStart(';').TrimEnd(';');
                    // A user belongs to the contract's business area when one entry of
                    // BusinessArea, after "; " is collapsed to ";", equals BusinessAreaPath
                    // exactly; "Legal; Legal/HR" splits into "Legal" and "Legal/HR".
                    IEnumerable<UsersEntity> userList = listOnlyUsers.Where(u => u.BusinessArea.Trim().Replace("; ", ";").Split(';').Contains(contract.BusinessAreaPath));
                    userNameSelArr = userNameFull.Split(';');
                    if (userList.Count() > 0)
                    {
                        FullControl = FullControl + ";" + string.Join(";", userList.Where(u => !userNameSelArr.Contains(u.UserName)).Select(u => u.O365EmailID).ToArray());
                        userNameFull = userNameFull + ";" + string.Join(";", userList.Where(u => !userNameSelArr.Contains(u.UserName)).Select(u => u.UserName).ToArray());
                        FullControl = FullControl.TrimStart(';').TrimEnd(';');
                        userNameFull = userNameFull.TrimStart(';').TrimEnd(';');
                    }
                    userNameSelArr = userNameFull.Split(';');
                    // The contribute tier comes from ReadWritePermissions and ProjectManager,
                    // skipping anyone already given full control.
                    userNameArr = (contract.ReadWritePermissions + ";" + contract.ProjectManager).Split(';');
                    userNameArr = userNameArr.Where(n => n.Trim() != "" && n.Trim() != "Not Assigned" && !userNameSelArr.Contains(n.Trim())).Select(n => n.Trim()).Distinct().ToArray();
                    Contribute = Contribute + ";" + string.Join(";", listOnlyUsers.Where(u => userNameArr.Contains(u.UserName)).Select(u => u.O365EmailID).ToArray());
                    userNameFull = userNameFull + ";" + string.Join(";", listOnlyUsers.Where(u => userNameArr.Contains(u.UserName)).Select(u => u.UserName).ToArray());

                    Contribute = Contribute.TrimStart(';').TrimEnd(';');
                    userNameFull = userNameFull.TrimStart(';').TrimEnd(';');
                    IEnumerable<UsersEntity> userListContribute = listOnlyUsers.Where(u => u.BusinessAreaContribute.Trim().Replace("; ", ";").Split(';').Contains(contract.BusinessAreaPath));
                    userNameSelArr = userNameFull.Split(';');
                    if (userListContribute.Count() > 0)
                    {
                        Contribute = Contribute + ";" + string.Join(";", userListContribute.Where(u => !userNameSelArr.Contains(u.UserName)).Select(u => u.O365EmailID).ToArray());
                        userNameFull = userNameFull + ";" + string.Join(";", userListContribute.Where(u => !userNameSelArr.Contains(u.UserName)).Select(u => u.UserName).ToArray());
                        Contribute = Contribute.TrimStart(';').TrimEnd(';');
                        userNameFull = userNameFull.TrimStart(';').TrimEnd(';');
                    }
                    userNameSelArr = userNameFull.Split(';');
                    // The read-only tier draws on administrators, read-only permissions, the
                    // requestor and CC users, skipping names in the full-control and contribute
                    // tiers.
                    userNameArr = (contract.ContractAreaAdministrators + ";" + contract.ReadOnlyPermissions + ";" + contract.Requestor + ";" + contract.CCUsers).Split(';');
                    userNameArr = userNameArr.Where(n => n.Trim() != "" && n.Trim() != "Not Assigned" && !userNameSelArr.Contains(n.Trim())).Select(n => n.Trim()).Distinct().ToArray();
                    Readonly = Readonly + ";" + string.Join(";", listOnlyUsers.Where(u => userNameArr.Contains(u.UserName)).Select(u => u.O365EmailID).ToArray());
                    Readonly = Readonly.TrimStart(';').TrimEnd(';');
                    IEnumerable<UsersEntity> userListRead = listOnlyUsers.Where(u => u.BusinessAreaRead.Trim().Replace("; ", ";").Split(';').Contains(contract.BusinessAreaPath));
                    userNameSelArr = userNameFull.Split(';');
                    if (userListRead.Count() > 0)
                    {
                        Readonly = Readonly + ";" + string.Join(";", userListRead.Where(u => !userNameSelArr.Contains(u.UserName)).Select(u => u.O365EmailID).ToArray());
                        Readonly = Readonly.TrimStart(';').TrimEnd(';');
                    }
                    objUserPermission.FullControl = FullControl;
                    objUserPermission.Contribute = Contribute;
                    objUserPermission.Readonly = Readonly;
                }
            }
            catch (Exception ex)
            {
                //Logging Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                 // The contract ID is logged as extra context; the method still returns the
                 // permission object.
                 objErrorLog.LogError(ex,
                                    "ContractManager :GetUserEmail",
                                     accountID,
                                     Convert.ToString(LogPriority.Low),
                                     Convert.ToString(ModuleType.ContractManager),
                                     Convert.ToString(LogType.Critical),
                                    contractID);

            }
            return objUserPermission;

        }
        /// <summary>
        /// If useriD is passed, get the permission attribute and save in Permission. If userID is passed as empty, assign View to Permission.
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="userID"></param>
        /// <param name="userName"></param>
        /// <returns></returns>
        public IEnumerable<ContractsEntity> GetContractsSavedAsDraft(string accountID, string userID, string userName)
        {
            IEnumerable<ContractsEntity> allContracts = null;
            try
            {
                allContracts = GetContracts(accountID);
                // Keeps only drafts that are not in the recycle bin.
                allContracts = allContracts.Where(c => c.InRecycleBin != "Yes" && c.IsDraft == "Yes");
                // Matching is a case-insensitive substring test on the whole field text, not per
                // ';' token, so a short name also matches any longer value that contains it.
                allContracts = allContracts.Where(u => (u.ContractManagers.ToLower().Contains(userName.ToLower()) || u.ProjectManager.ToLower().Contains(userName.ToLower()) ||
                                                 u.BusinessOwners.ToLower().Contains(userName.ToLower()) || u.CreatedBy.ToLower().Contains(userName.ToLower()) ||
                                                 u.Approvers.ToLower().Contains(userName.ToLower()) || u.Reviewers.ToLower().Contains(userName.ToLower()) ||
                                                 u.Signees.ToLower().Contains(userName.ToLower())) || u.ContractRoleUsers.ToLower().Contains(userName.ToLower())
                                                 );
                // With a userID, per-user permission filtering is left to
                // GetContractsByPermission; without one, each contract is labelled "View".
                if (!string.IsNullOrEmpty(userID))
                {
                    List<ContractsEntity> listContracts = GetContractsByPermission(accountID, userID, allContracts);
                    allContracts = listContracts;
                }
                else
                {
                    // ToList runs the deferred filters here, so errors inside them reach this
                    // catch; the method still returns the deferred query, which the caller
                    // enumerates again.
                    allContracts.ToList().ForEach(d => d.Permission = "View");
                }

            }
            catch (Exception ex)
            {
                //Logging Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex,
                                   "ContractManager : GetContractsSavedAsDraft",
                                    accountID,
                                    Convert.ToString(LogPriority.Low),
                                    Convert.ToString(ModuleType.ContractManager),
                                    Convert.ToString(LogType.Critical),
                                   userID, userName);
            }
            // Null if GetContracts threw; otherwise the filtered sequence or the
            // permission-filtered list.
            return allContracts;
        }

        /// <summary>
        /// If useriD is passed, get the permission attribute and save in Permission. If userID is passed as empty, assign View to Permission.
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="userID"></param>
        /// <returns></returns>
        public IEnumerable<ContractsEntity> GetSharedContracts(string accountID, string userID, string userName)
        {
            IEnumerable<ContractsEntity> allContracts = null;
            try
            {
                allContracts = GetContracts(accountID);
                // Drafts and recycled contracts are excluded, and the newest Timestamp comes
                // first.
                allContracts = allContracts.Where(contract => contract.InRecycleBin != "Yes" && contract.IsDraft != "Yes").OrderByDescending(a => a.Timestamp);
                // A contract is shared with the user when the name is a whole ';'-separated token
                // in a permission field and in none of the role fields; tokens are compared
                // lower-cased but untrimmed. Example: FullControlPermissions "Ann;Bob", user
                // "bob", ContractManagers "Cy" gives a match.
                allContracts = allContracts.Where(u => (u.FullControlPermissions.ToLower().Split(';').Contains(userName.ToLower()) ||
                    u.ReadOnlyPermissions.ToLower().Split(';').Contains(userName.ToLower()) ||
                    u.ReadWritePermissions.ToLower().Split(';').Contains(userName.ToLower())) &&
                    !u.ContractManagers.ToLower().Split(';').Contains(userName.ToLower()) &&
                    !u.ProjectManager.ToLower().Split(';').Contains(userName.ToLower()) &&
                    !u.BusinessOwners.ToLower().Split(';').Contains(userName.ToLower()) &&
                    !u.CreatedBy.ToLower().Split(';').Contains(userName.ToLower()) &&
                    !u.Approvers.ToLower().Split(';').Contains(userName.ToLower()) &&
                    !u.Reviewers.ToLower().Split(';').Contains(userName.ToLower()) &&
                    u.Signees.ToLower().Split(';').Contains(userName.ToLower()) == false
                );
                if (!string.IsNullOrEmpty(userID))
                {
                    // Shared contracts go through GetContractsByPermissionShared instead of the
                    // helper used by the other two lists.
                    List<ContractsEntity> listContracts = GetContractsByPermissionShared(accountID, userID, allContracts);
                    allContracts = listContracts;
                }
                else
                {
                    allContracts.ToList().ForEach(d => d.Permission = "View");
                }
            }
            catch (Exception ex)
            {
                //Logging Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex,
                                   "ContractManager : GetSharedContracts",
                                    accountID,
                                    Convert.ToString(LogPriority.Low),
                                    Convert.ToString(ModuleType.ContractManager),
                                    Convert.ToString(LogType.Critical),
                                   userID, userName);
            }
            // Null if GetContracts threw; otherwise the ordered, filtered sequence or the helper's
            // list.
            return allContracts;
        }

        /// <summary>
        /// If useriD is passed, get the permission attribute and save in Permission. If userID is passed as empty, assign View to Permission.
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="userID"></param>
        /// <param name="userName"></param>
        /// <returns></returns>
        public IEnumerable<ContractsEntity> GetContractsOwnedByMe(string accountID, string userID, string userName)
        {
            IEnumerable<ContractsEntity> allContracts = null;
            try
            {
                allContracts = GetContracts(accountID);
                // Only contracts whose Stage is exactly "Pipeline" and not recycled are
                // considered.
                allContracts = allContracts.Where(c => c.InRecycleBin != "Yes" && c.Stage == "Pipeline");
                // The user owns a contract when the lower-cased name is a whole token in
                // BusinessAreaOwners, BusinessOwners or ContractManagers.
                allContracts = allContracts.Where(u =>
                    u.BusinessAreaOwners.ToLower().Split(';').Contains(userName.ToLower()) ||
                    u.BusinessOwners.ToLower().Split(';').Contains(userName.ToLower())||
                    u.ContractManagers.ToLower().Split(';').Contains(userName.ToLower())
                    );
                if (!string.IsNullOrEmpty(userID))
                {
                    // As in the draft list, a userID routes the contracts through
                    // GetContractsByPermission.
                    List<ContractsEntity> listContracts = GetContractsByPermission(accountID, userID, allContracts);
                    allContracts = listContracts;
                }
                else
                {
                    // Without a userID, each contract is given the "View" permission label.
                    allContracts.ToList().ForEach(d => d.Permission = "View");
                }
            }
            catch (Exception ex)
            {
                //Logging Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex,
                                   "ContractManager : GetContractsOwnedByMe",
                                    accountID,
                                    Convert.ToString(LogPriority.Low),
                                    Convert.ToString(ModuleType.ContractManager),
                                    Convert.ToString(LogType.Critical),
                                   userID, userName);
            }
            // Null if GetContracts threw; otherwise the filtered contracts.
            return allContracts;
        }
    }
}
