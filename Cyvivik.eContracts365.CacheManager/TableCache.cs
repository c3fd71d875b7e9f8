/*
 * Serves one account's partition of a named table from MemoryCache inside a web request, and
 * straight from storage otherwise. A missing newest key triggers a storage read stored under
 * "{keyPrefix}_{accountID}_{stamp}" with a six-month expiry. Older stamps under the prefix are
 * then removed.
 */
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
    /// A per-account cache of one table, kept the same way as CounterpartyCache under the keys
    /// "{keyPrefix}_{accountID}_{stamp}": DocCache and UsersCache read through it.
    /// </summary>
    internal static class TableCache
    {
        /// <summary>
        /// T must be a TableEntity with a parameterless constructor for the query to build rows;
        /// method only names the caller in the error log.
        /// </summary>
        public static IEnumerable<T> Get<T>(string accountID, string keyPrefix, string tableName, string method) where T : TableEntity, new()
        {
            List<T> lstEntity = new List<T>();
            TableStorageHandler objTableStorage = new TableStorageHandler();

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

                    // Cache keys are "{keyPrefix}_{accountID}_{stamp}" with the stamp written as
                    // yyyyMMddHHmmssfff, so the largest stamp is the newest version.
                    alltimestamps = (from ck in OCache where ck.Key.StartsWith(keyPrefix + "_" + accountID + "_") select (Int64.Parse((ck.Key.Split('_')).Last()))).ToArray();

                    if (alltimestamps.Length > 0)
                        strLatestTimestamp = alltimestamps.Max().ToString();
                }

                // The stamp is "" when no key exists, so the lookup misses and storage is read.
                if (OCache == null || OCache[keyPrefix + "_" + accountID + "_" + strLatestTimestamp] == null)
                {
                    CloudTable mytbl = objTableStorage.GetTableReference(tableName);
                    mytbl.CreateIfNotExists();

                    string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                    var query = new TableQuery<T>().Where(filter);

                    // ToList runs the query so the cached list is fixed.
                    lstEntity = mytbl.ExecuteQuery(query).ToList<T>();

                    strLatestTimestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    CacheItemPolicy policy = new CacheItemPolicy();
                    policy.AbsoluteExpiration = DateTimeOffset.Now.AddMonths(6);

                    if (OCache != null)
                        OCache.Add(keyPrefix + "_" + accountID + "_" + strLatestTimestamp, lstEntity, policy);
                }
                else
                {
                    // The cast needs the value under this prefix to be a List<T>, so each prefix
                    // must be used with only one T.
                    lstEntity = (List<T>)OCache[keyPrefix + "_" + accountID + "_" + strLatestTimestamp];
                }

                // Null rows are dropped from either source before returning.
                lstEntity = lstEntity.Where(e => e != null).ToList();

                //delete the previous cache
                if (alltimestamps.Length > 1 && OCache != null)
                {
                    // Runs only when more than one stamp was listed; every stamp other than the
                    // one just read or written is removed.
                    foreach (Int64 strEachTimestamp in alltimestamps)
                    {
                        if (strEachTimestamp.ToString() != strLatestTimestamp)
                            OCache.Remove(keyPrefix + "_" + accountID + "_" + strEachTimestamp.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is logged under "CacheManager : " plus the method argument, and the
                // list so far is returned.
                new eContracts365ErrorLog().LogError(ex, "CacheManager : " + method, accountID, LogPriority.Low.ToString(),
                ModuleType.API.ToString(), LogType.User.ToString());
            }

            return lstEntity;
        }
    }
}
