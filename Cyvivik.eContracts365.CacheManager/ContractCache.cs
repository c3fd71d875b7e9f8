/*
 * Loads one account's partition of the "Contracts" table and hands it back either as typed
 * ContractsEntity rows or as whole IContractsEntity rows. Each getter finds the newest stamp under
 * its own prefix and reads storage only when that newest key holds nothing. A storage read stores
 * both lists under one fresh stamp, so either getter can be served by the other's write. After
 * that, the Contract and IContract keys of every older stamp are removed. ToContracts builds the
 * typed list from the whole rows.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Web;

namespace Cyvivik.eContracts365.CacheManager
{
    /// <summary>
    /// Per-account cache of the "Contracts" table, kept the same way as CounterpartyCache: two
    /// lists stored under the same stamp, "Contract_{accountID}_{stamp}" with the typed
    /// ContractsEntity rows and "IContract_{accountID}_{stamp}" with the whole rows
    /// (IContractsEntity, custom fields included).
    /// </summary>
    public class ContractCache
    {
        /// <summary>
        /// Both getters re-create this handler if it has been set to null.
        /// </summary>
        private TableStorageHandler objTableStorage = new TableStorageHandler();
        private eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();

        public IEnumerable<ContractsEntity> GetContractCache(string accountID)
        {
            List<ContractsEntity> lstContractsEntity = new List<ContractsEntity>();
            List<IContractsEntity> lstIContractsEntity = new List<IContractsEntity>();

            try
            {
                ObjectCache OCache = null;
                string strLatestTimestamp = "";
                // Starts empty so that, with no cache, the clean-up loop below is skipped.
                long[] alltimestamps = new long[] { };

                // MemoryCache is only used inside a web request. Without HttpContext, OCache stays
                // null and the account is read straight from storage.
                if (HttpContext.Current != null)
                {
                    OCache = MemoryCache.Default;

                    // Cache keys are "Contract_{accountID}_{stamp}" with the stamp written as
                    // yyyyMMddHHmmssfff, so the largest stamp is the newest version.
                    alltimestamps = (from ck in OCache where ck.Key.StartsWith("Contract_" + accountID + "_") select (Int64.Parse((ck.Key.Split('_')).Last()))).ToArray();

                    // With no key for the account the stamp stays "", so the lookup below asks for
                    // "Contract_{accountID}_", which no write ever stores, and storage is read.
                    if (alltimestamps.Length > 0)
                        strLatestTimestamp = alltimestamps.Max().ToString();
                }

                // Storage is also read when the newest key was removed after the keys were listed,
                // for example by CacheHelper.ClearTableCaches.
                if (OCache == null || OCache["Contract_" + accountID + "_" + strLatestTimestamp] == null)
                {
                    if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }

                    CloudTable mytbl = objTableStorage.GetTableReference("Contracts");
                    // On a store where the table does not exist yet, this creation lets the query
                    // return no rows instead of failing.
                    mytbl.CreateIfNotExists();

                    string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                    var query = new TableQuery<Cyvivik.eContracts365.TableEntities.IContractsEntity>().Where(filter);

                    // ToList runs the query now, so the cached list does not re-query storage on
                    // each enumeration.
                    lstIContractsEntity = mytbl.ExecuteQuery(query).ToList<IContractsEntity>();

                    lstContractsEntity = ToContracts(lstIContractsEntity);

                    // Stamps only grow with time: with shortened stamps 100 and 250 in the cache,
                    // 250 is read and the keys of 100 are removed below.
                    strLatestTimestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    CacheItemPolicy policy = new CacheItemPolicy();
                    policy.AbsoluteExpiration = DateTimeOffset.Now.AddMonths(6);

                    if (OCache != null)
                    {
                        // Add keeps an entry already stored under the same key, so two loads in
                        // the same millisecond leave the first list in place.
                        OCache.Add("Contract_" + accountID + "_" + strLatestTimestamp, lstContractsEntity, policy);
                        OCache.Add("IContract_" + accountID + "_" + strLatestTimestamp, lstIContractsEntity, policy);
                    }
                }
                else
                {
                    // The cast holds because both getters store a List<ContractsEntity> under this
                    // prefix.
                    lstContractsEntity = (List<ContractsEntity>)OCache["Contract_" + accountID + "_" + strLatestTimestamp];
                }

                lstContractsEntity = lstContractsEntity.Where(c => c != null).ToList();

                //delete the previous cache
                if (alltimestamps.Length > 1 && OCache != null)
                {
                    // After a storage read strLatestTimestamp is the new stamp, so every listed
                    // stamp is older and removed.
                    foreach (Int64 strEachTimestamp in alltimestamps)
                    {
                        if (strEachTimestamp.ToString() != strLatestTimestamp)
                        {
                            OCache.Remove("Contract_" + accountID + "_" + strEachTimestamp.ToString());
                            OCache.Remove("IContract_" + accountID + "_" + strEachTimestamp.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the list built so far is returned: empty if the read failed, else the
                // rows already loaded.
                this.objErrorLog.LogError(ex, "CacheManager : GetContractCache", accountID, LogPriority.Low.ToString(),
                ModuleType.API.ToString(), LogType.User.ToString());
            }

            return lstContractsEntity;
        }

        /// <summary>
        /// Same flow as GetContractCache but keyed on the IContract prefix, returning the whole
        /// rows with every column.
        /// </summary>
        public IEnumerable<IContractsEntity> GetIContractCache(string accountID)
        {
            IEnumerable<IContractsEntity> lstIContractsEntity = new List<IContractsEntity>();

            try
            {
                ObjectCache OCache = null;
                string strLatestTimestamp = "";
                long[] alltimestamps = new long[] { };

                if (HttpContext.Current != null)
                {
                    OCache = MemoryCache.Default;

                    alltimestamps = (from ck in OCache where ck.Key.StartsWith("IContract_" + accountID + "_") select (Int64.Parse((ck.Key.Split('_')).Last()))).ToArray();

                    if (alltimestamps.Length > 0)
                        strLatestTimestamp = alltimestamps.Max().ToString();
                }

                if (OCache == null || OCache["IContract_" + accountID + "_" + strLatestTimestamp] == null)
                {
                    if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }

                    CloudTable mytbl = objTableStorage.GetTableReference("Contracts");
                    mytbl.CreateIfNotExists();

                    string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                    var query = new TableQuery<Cyvivik.eContracts365.TableEntities.IContractsEntity>().Where(filter);

                    // Only when a cache is available is the paired Contract list built, so both
                    // keys are written with the same stamp.
                    if (OCache != null)
                    {
                        // ToList runs the query once, and the same rows feed both cached lists.
                        lstIContractsEntity = mytbl.ExecuteQuery(query).ToList<IContractsEntity>();
                        List<ContractsEntity> lstContractsEntity = ToContracts(lstIContractsEntity);

                        strLatestTimestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // The indexer replaces any entry under the key and sets no six-month
                        // policy, unlike Add in GetContractCache.
                        OCache["Contract_" + accountID + "_" + strLatestTimestamp] = lstContractsEntity;
                        OCache["IContract_" + accountID + "_" + strLatestTimestamp] = lstIContractsEntity;
                    }
                    else
                    {
                        // Outside a web request the query result is returned unread; storage is
                        // queried when the caller enumerates it.
                        lstIContractsEntity = mytbl.ExecuteQuery(query);
                    }
                }
                else
                {
                    // The cast holds because both getters store a List<IContractsEntity> under
                    // this prefix.
                    lstIContractsEntity = (List<IContractsEntity>)OCache["IContract_" + accountID + "_" + strLatestTimestamp];
                }

                //delete the previous cache
                if (alltimestamps.Length > 1 && OCache != null)
                {
                    foreach (Int64 strEachTimestamp in alltimestamps)
                    {
                        // Both the Contract and IContract keys of an older stamp go, keeping the
                        // pairs together.
                        if (strEachTimestamp.ToString() != strLatestTimestamp)
                        {
                            OCache.Remove("Contract_" + accountID + "_" + strEachTimestamp.ToString());
                            OCache.Remove("IContract_" + accountID + "_" + strEachTimestamp.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.objErrorLog.LogError(ex, "CacheManager : GetIContractCache", accountID, LogPriority.Low.ToString(),
                ModuleType.API.ToString(), LogType.User.ToString());
            }

            return lstIContractsEntity;
        }

        /// <summary>
        /// The typed rows of the whole rows: keys and Timestamp copied, then the columns read by name.
        /// </summary>
        private static List<ContractsEntity> ToContracts(IEnumerable<IContractsEntity> lstIContractsEntity)
        {
            // ReadEntity is given only the column dictionary, so keys and Timestamp are copied by
            // hand before it.
            List<ContractsEntity> lstContractsEntity = new List<ContractsEntity>();
            OperationContext operationContext = new OperationContext();

            foreach (var objContractsNewEntity in lstIContractsEntity)
            {
                var objContractsEntity = new ContractsEntity();
                objContractsEntity.RowKey = objContractsNewEntity.RowKey;
                objContractsEntity.PartitionKey = objContractsNewEntity.PartitionKey;
                objContractsEntity.Timestamp = objContractsNewEntity.Timestamp;
                // Each whole row is cast to its column dictionary; a row that is not one throws,
                // and the calling getter logs it.
                objContractsEntity.ReadEntity((IDictionary<string, EntityProperty>)objContractsNewEntity, operationContext);
                lstContractsEntity.Add(objContractsEntity);
            }
            return lstContractsEntity;
        }
    }
}
