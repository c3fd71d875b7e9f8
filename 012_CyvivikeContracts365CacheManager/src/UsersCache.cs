using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Web;

namespace Cyvivik.eContracts365.CacheManager
{
    /// <summary>
    /// Per-account cache of the "Users" table (users and groups), kept the same way as
    /// CounterpartyCache under the keys "Users_{accountID}_{stamp}".
    /// </summary>
    public class UsersCache
    {
        private TableStorageHandler objTableStorage = new TableStorageHandler();
        private eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();

        public IEnumerable<UsersEntity> GetUsersCache(string accountID)
        {
            List<UsersEntity> lstUsersEntity = new List<UsersEntity>();

            try
            {
                ObjectCache OCache = null;
                string strLatestTimestamp = "";
                long[] alltimestamps = new long[] { };

                // MemoryCache is only used inside a web request. Without HttpContext, OCache stays
                // null and the account is read straight from storage.
                if (HttpContext.Current != null)
                {
                    OCache = MemoryCache.Default;

                    // Cache keys are "Users_{accountID}_{stamp}" with the stamp written as
                    // yyyyMMddHHmmssfff, so the largest stamp is the newest version.
                    alltimestamps = (from ck in OCache where ck.Key.StartsWith("Users_" + accountID + "_") select (Int64.Parse((ck.Key.Split('_')).Last()))).ToArray();

                    if (alltimestamps.Length > 0)
                        strLatestTimestamp = alltimestamps.Max().ToString();
                }

                if (OCache == null || OCache["Users_" + accountID + "_" + strLatestTimestamp] == null)
                {
                    if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }

                    CloudTable mytbl = objTableStorage.GetTableReference("Users");
                    mytbl.CreateIfNotExists();

                    string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                    var query = new TableQuery<UsersEntity>().Where(filter);

                    lstUsersEntity = mytbl.ExecuteQuery(query).ToList<UsersEntity>();

                    strLatestTimestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    CacheItemPolicy policy = new CacheItemPolicy();
                    policy.AbsoluteExpiration = DateTimeOffset.Now.AddMonths(6);

                    if (OCache != null)
                        OCache.Add("Users_" + accountID + "_" + strLatestTimestamp, lstUsersEntity, policy);
                }
                else
                {
                    lstUsersEntity = (List<UsersEntity>)OCache["Users_" + accountID + "_" + strLatestTimestamp];
                }

                // This drops null entries so callers never see them.
                lstUsersEntity = lstUsersEntity.Where(u => u != null).ToList();

                //delete the previous cache
                if (alltimestamps.Length > 1 && OCache != null)
                {
                    foreach (Int64 strEachTimestamp in alltimestamps)
                    {
                        if (strEachTimestamp.ToString() != strLatestTimestamp)
                            OCache.Remove("Users_" + accountID + "_" + strEachTimestamp.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                this.objErrorLog.LogError(ex, "CacheManager : GetUsersCache", accountID, LogPriority.Low.ToString(),
                ModuleType.API.ToString(), LogType.User.ToString());
            }

            return lstUsersEntity;
        }
    }
}
