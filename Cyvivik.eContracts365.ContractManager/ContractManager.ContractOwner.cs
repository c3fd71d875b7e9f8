using System;
using System.Linq;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.ErrorLogManager;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {
        /// <summary>
        /// The ;-separated mail IDs of the contract's owners: the users with full control on it
        /// (its business area owners and full control users), with or without the account's
        /// Global Contract Owners.
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="contractID"></param>
        /// <param name="includeGlobalOwners">true: the Global Contract Owners count as owners too</param>
        /// <returns></returns>
        public string GetContractOwner(string accountID, string contractID, bool includeGlobalOwners)
        {
            try
            {
                string fullControl = GetUserEmail(accountID, contractID).FullControl;
                if (includeGlobalOwners)
                    return fullControl;
                UtilityManager.UtilityManager objUtility = new UtilityManager.UtilityManager();
                string[] globalOwners = objUtility.GetEntitiesByAccountID<UsersEntity>(accountID, "Users")
                    .Where(u => u.UserType != null && u.UserType.Contains("Global Contract Owner")).Select(u => u.O365EmailID).ToArray();
                return string.Join(";", fullControl.Split(';').Where(m => m != "" && !globalOwners.Contains(m)));
            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "ContractManager : GetContractOwner", accountID, LogPriority.Medium.ToString(), ModuleType.Contracts.ToString(), LogType.Error.ToString(), contractID);
                return "";
            }
        }
    }
}
