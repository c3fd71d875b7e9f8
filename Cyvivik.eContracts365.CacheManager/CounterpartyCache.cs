/*
 * Keeps per-account counterparty lists in the process-wide MemoryCache in two parallel forms,
 * CounterpartyEntity and ICounterpartyEntity, each under a key ending in a 17-digit time stamp, so
 * the newest version is the one with the largest stamp. Readers find the largest stamp and load
 * the whole account partition from the Counterparty table on a miss; on a hit they overlay any
 * rows waiting in CounterpartyTemp onto a returned copy. UpdateCounterpartyCache swaps one row in
 * both cached lists under a static lock, writes a new stamped version and then deletes the
 * matching CounterpartyTemp row. The cache is used only while HttpContext.Current is set; without
 * it every call goes to table storage. The read and update paths prune older stamped versions, and
 * ClearCounterpartyCache drops all of them.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Runtime.InteropServices;
using System.Web;

namespace Cyvivik.eContracts365.CacheManager
{
    /// <summary>
    /// Each instance holds its own storage and error-log handlers. Only the update lock is static,
    /// so updates are serialized across all instances in the process, while reads, refreshes and
    /// clears take no lock.
    /// </summary>
    public class CounterpartyCache
    {
        /// <summary>
        /// Every public method that touches storage re-creates this if it is null.
        /// </summary>
        private TableStorageHandler objTableStorage = new TableStorageHandler();
        private eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
        /// <summary>
        /// Shared by every instance and used only by UpdateCounterpartyCache.
        /// </summary>
        private static readonly object objUpdateLock = new object();

        /// <summary>
        /// Returns true only when a cached version existed, both cached lists were rewritten, and a
        /// matching CounterpartyTemp row was found and deleted. It returns false after a full
        /// rebuild when no cached version existed, when no temp row was found, or on any logged
        /// exception. A row missing from Counterparty storage is dropped from the cached lists, so
        /// one call handles both changes and removals.
        /// </summary>
        public bool UpdateCounterpartyCache(string accountID, string conid)
        {
            bool blUpdateCache = false;
            IEnumerable<CounterpartyEntity> lstCounterpartyEntity = null;
            
            // The lock covers the whole try/catch, including the storage queries, so concurrent
            // updates for any account wait on one another.
            lock (objUpdateLock)
            try
            {
                ObjectCache OCache = null;
                string strLatestTimestamp = "";
                long[] alltimestamps = new long[] { };

                if (HttpContext.Current != null)
                {
                    OCache = MemoryCache.Default;

                    // Each key's last '_'-separated part is parsed as a number. For
                    // "Counterparty_A1_100" and "Counterparty_A1_200" the stamps are 100 and 200,
                    // and 200 is taken as latest. Taking the last part keeps this working if the
                    // account ID itself contains '_'. Keys starting with "ICounterparty_" do not
                    // match this prefix.
                    alltimestamps = (from ck in OCache where ck.Key.StartsWith("Counterparty_" + accountID + "_") select (Int64.Parse((ck.Key.Split('_')).Last()))).ToArray();

                    // With no stamps, the lookup below uses an empty stamp ("Counterparty_A1_").
                    // That finds nothing and leads to the rebuild branch.
                    if (alltimestamps.Length > 0)
                        strLatestTimestamp = alltimestamps.Max().ToString();
                }
                
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }

                CloudTable mytbl = objTableStorage.GetTableReference("Counterparty");
                mytbl.CreateIfNotExists();

                // Point lookup on PartitionKey (account) and RowKey (counterparty id). It runs
                // before the cache check, so it also runs when the rebuild branch is taken.
                string filter = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, conid));
                var query = new TableQuery<Cyvivik.eContracts365.TableEntities.ICounterpartyEntity>().Where(filter);

                // Null when the row no longer exists in storage, which turns the update into a
                // removal.
                Cyvivik.eContracts365.TableEntities.ICounterpartyEntity objCounterpartyNewEntity = mytbl.ExecuteQuery(query).FirstOrDefault();

                // If OCache is null (no HttpContext), the list stays null and the rebuild branch
                // runs.
                if (OCache != null)
                    lstCounterpartyEntity = (IEnumerable<CounterpartyEntity>)OCache["Counterparty_" + accountID + "_" + strLatestTimestamp];

                // The in-place update runs whenever a cached version exists, an empty one included.
                // Otherwise the whole account is rebuilt from storage further down.
                if (lstCounterpartyEntity != null)
                {
                    IEnumerable<ICounterpartyEntity> lstICounterpartyEntity = null;

                    // Read at the same stamp as the CounterpartyEntity list. If that key is
                    // absent, ToList below throws and the catch returns false.
                    lstICounterpartyEntity = (IEnumerable<ICounterpartyEntity>)OCache["ICounterparty_" + accountID + "_" + strLatestTimestamp];
                    
                    // Working copies. The cached lists are not changed in place; the new version
                    // is stored under a fresh key.
                    List<CounterpartyEntity> cpList = lstCounterpartyEntity.ToList<CounterpartyEntity>();
                    List<ICounterpartyEntity> icpList = lstICounterpartyEntity.ToList<ICounterpartyEntity>();

                    // SingleOrDefault throws if two cached entries share the RowKey, which ends
                    // the call in the catch.
                    CounterpartyEntity cpListEntity = cpList.SingleOrDefault(r => r.RowKey == conid);
                    ICounterpartyEntity icpListEntity = icpList.SingleOrDefault(r => r.RowKey == conid);

                    // Both lists are pruned only when the CounterpartyEntity list held the row;
                    // the ICounterpartyEntity match is removed alongside it.
                    if (cpListEntity != null)
                    {
                        cpList.Remove(cpListEntity);
                        icpList.Remove(icpListEntity);
                    }

                    if (objCounterpartyNewEntity != null)
                    {
                        icpList.Add(objCounterpartyNewEntity);
                        
                        OperationContext operationContext = new OperationContext();

                        // The conversion copies the keys and Timestamp and reads the rest through
                        // ReadEntity. The load paths below use the same conversion, so both lists
                        // keep matching contents.
                        CounterpartyEntity objCounterpartyEntity = new CounterpartyEntity();
                        objCounterpartyEntity.RowKey = objCounterpartyNewEntity.RowKey;
                        objCounterpartyEntity.PartitionKey = objCounterpartyNewEntity.PartitionKey;

                        objCounterpartyEntity.Timestamp = objCounterpartyNewEntity.Timestamp;
                        // The cast requires the ICounterpartyEntity instance to also be a property
                        // dictionary; otherwise it throws and the call returns false.
                        objCounterpartyEntity.ReadEntity((IDictionary<string, EntityProperty>)objCounterpartyNewEntity, operationContext);
                        cpList.Add(objCounterpartyEntity);
                    }

                    lstCounterpartyEntity = cpList;
                    lstICounterpartyEntity = icpList;

                    // A fresh 17-digit stamp, year down to milliseconds. It fits in a long and
                    // sorts after earlier stamps, so later readers pick this version.
                    strLatestTimestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    // The indexer stores without the six-month expiry policy that
                    // GetCounterpartyCache sets.
                    OCache["Counterparty_" + accountID + "_" + strLatestTimestamp] = lstCounterpartyEntity;
                    OCache["ICounterparty_" + accountID + "_" + strLatestTimestamp] = lstICounterpartyEntity;

                    blUpdateCache = true;


                    // Always true at this point. The CounterpartyTemp row for this counterparty is
                    // looked up and deleted, and only whether it exists decides the return value.
                    if (blUpdateCache)
                    {
                        CloudTable mytbl1 = objTableStorage.GetTableReference("CounterpartyTemp");
                        mytbl1.CreateIfNotExists();

                        string filter1 = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, conid));
                        var query1 = new TableQuery<Cyvivik.eContracts365.TableEntities.ICounterpartyEntity>().Where(filter1);

                        Cyvivik.eContracts365.TableEntities.ICounterpartyEntity objCounterpartyNewEntityTemp = mytbl1.ExecuteQuery(query1).FirstOrDefault();

                        if (objCounterpartyNewEntityTemp != null)
                        {
                            blUpdateCache = true;
                            objTableStorage.Delete("CounterpartyTemp", objCounterpartyNewEntityTemp, false);
                        }
                        else
                            blUpdateCache = false;
                    }
                }
                else
                {
                    // Rebuilds the whole account from storage and stores it under a new stamp; its
                    // result is discarded and this call reports false.
                    this.GetCounterpartyCache(accountID);
                    blUpdateCache = false;
                }

                //delete the previous cache
                if (alltimestamps.Length > 1 && OCache != null)
                {
                    // Uses the stamps found at the start, so it runs only if more than one version
                    // existed then; a single older version survives this call and a later call
                    // removes it. After an in-place update every earlier stamp differs from the
                    // new one, so all are removed.
                    foreach (Int64 strEachTimestamp in alltimestamps)
                    {
                        if (strEachTimestamp.ToString() != strLatestTimestamp)
                        {
                            OCache.Remove("ICounterparty_" + accountID + "_" + strEachTimestamp.ToString());
                            OCache.Remove("Counterparty_" + accountID + "_" + strEachTimestamp.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, in storage calls or casts, is logged at low priority and reported
                // as false. Cache entries written before the failure remain.
                blUpdateCache = false;
                this.objErrorLog.LogError(ex, "CacheManager : UpdateCounterpartyCache", accountID, LogPriority.Low.ToString(),
                ModuleType.API.ToString(), LogType.User.ToString());
            }

            return blUpdateCache;
        }

        /// <summary>
        /// Returns the account's counterparties: from the latest cached version with pending
        /// CounterpartyTemp rows overlaid, or, on a miss, loaded from the Counterparty table and
        /// cached for six months. On an exception it logs and returns the list built so far, which
        /// can be empty or partial but is never null.
        /// </summary>
        public List<CounterpartyEntity> GetCounterpartyCache(string accountID)
        {
            QueueStorageHandler objQueueStorageHandler = new QueueStorageHandler("testcache");

            List<CounterpartyEntity> lstCounterpartyEntity = new List<CounterpartyEntity>();
            List<ICounterpartyEntity> lstICounterpartyEntity = new List<ICounterpartyEntity>();

            try
            {
                ObjectCache OCache = null;
                string strLatestTimestamp = "";
                long[] alltimestamps = new long[] { };

                if (HttpContext.Current != null)
                {
                    OCache = MemoryCache.Default;

                    alltimestamps = (from ck in OCache where ck.Key.StartsWith("Counterparty_" + accountID + "_")  select(Int64.Parse((ck.Key.Split('_')).Last()))).ToArray();

                    if (alltimestamps.Length > 0)
                        strLatestTimestamp = alltimestamps.Max().ToString();
                }

                // A miss covers three cases: no cache (no HttpContext), no stamped version, or the
                // latest version having expired or been removed.
                if (OCache == null || OCache["Counterparty_" + accountID + "_" + strLatestTimestamp] == null)
                {
                    if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }

                    CloudTable mytbl = objTableStorage.GetTableReference("Counterparty");
                    mytbl.CreateIfNotExists();

                    string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                    var query = new TableQuery<Cyvivik.eContracts365.TableEntities.ICounterpartyEntity>().Where(filter);

                    // The whole partition for the account, materialized once so the same list
                    // feeds both cached forms.
                    lstICounterpartyEntity = mytbl.ExecuteQuery(query).ToList<ICounterpartyEntity>();

                    OperationContext operationContext = new OperationContext();

                    foreach (var objCounterpartyNewEntity in lstICounterpartyEntity)
                    {
                        var objCounterpartyEntity = new CounterpartyEntity();
                        objCounterpartyEntity.RowKey = objCounterpartyNewEntity.RowKey;
                        objCounterpartyEntity.PartitionKey = objCounterpartyNewEntity.PartitionKey;

                        objCounterpartyEntity.Timestamp = objCounterpartyNewEntity.Timestamp;
                        objCounterpartyEntity.ReadEntity((IDictionary<string, EntityProperty>)objCounterpartyNewEntity, operationContext);

                        lstCounterpartyEntity.Add(objCounterpartyEntity);
                    }

                    // New stamp for the version being stored. It also decides which old stamps the
                    // cleanup below removes.
                    strLatestTimestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    CacheItemPolicy policy = new CacheItemPolicy();
                    policy.AbsoluteExpiration = DateTimeOffset.Now.AddMonths(6);

                    if (OCache != null)
                    {
                        // Add does not overwrite an existing key. If another call already stored
                        // this stamp, its lists stay cached while this call returns its own.
                        OCache.Add("Counterparty_" + accountID + "_" + strLatestTimestamp, lstCounterpartyEntity, policy);
                        OCache.Add("ICounterparty_" + accountID + "_" + strLatestTimestamp, lstICounterpartyEntity, policy);
                    }
                }
                else
                {
                    UtilityManager.UtilityManager objUtility = new UtilityManager.UtilityManager();

                    // Rows still present here have not yet been removed by
                    // UpdateCounterpartyCache.
                    var lstTemp = objUtility.GetEntitiesByAccountID<CounterpartyEntity>(accountID, "CounterpartyTemp");
                    lstCounterpartyEntity = (List<CounterpartyEntity>)OCache["Counterparty_" + accountID + "_" + strLatestTimestamp];

                    if (lstTemp.Count() > 0)
                    {
                        // The overlay is applied to a copy and not written back, so it repeats on
                        // every call until the temp rows are deleted. Each temp row replaces the
                        // cached row with the same RowKey, or is appended if none matches. For
                        // example, cached A and B plus temp B gives A and the temp B.
                        List<CounterpartyEntity> cpList = lstCounterpartyEntity.ToList<CounterpartyEntity>();
                        foreach (CounterpartyEntity con in lstTemp)
                        {
                            CounterpartyEntity cpListEntity = cpList.SingleOrDefault(r => r.RowKey == con.RowKey);
                            if (cpListEntity != null)
                                cpList.Remove(cpListEntity);
                            if (con != null)
                                cpList.Add(con);
                        }

                        lstCounterpartyEntity = cpList;
                    }
                }

                // Drops null entries from whichever branch built the list. The result is a new
                // list, never the cached instance.
                lstCounterpartyEntity = lstCounterpartyEntity.Where(c => c != null).ToList();

                //delete the previous cache
                if (alltimestamps.Length > 1 && OCache != null)
                {
                    // On a hit the current latest stamp is kept and every older one goes; on a
                    // miss the freshly written stamp is kept. It runs only when more than one
                    // stamp was found at the start.
                    foreach (Int64 strEachTimestamp in alltimestamps)
                    {
                        if (strEachTimestamp.ToString() != strLatestTimestamp)
                        {
                            OCache.Remove("Counterparty_" + accountID + "_" + strEachTimestamp.ToString());
                            OCache.Remove("ICounterparty_" + accountID + "_" + strEachTimestamp.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.objErrorLog.LogError(ex, "CacheManager : GetCounterpartyCache", accountID, LogPriority.Low.ToString(),
                ModuleType.API.ToString(), LogType.User.ToString());
            }

            return lstCounterpartyEntity;
        }

        /// <summary>
        /// After this, the next read reloads from storage. Without an HttpContext it does nothing.
        /// </summary>
        public void ClearCounterpartyCache(string accountID)
        {
            try
            {
                ObjectCache OCache = null;

                if (HttpContext.Current != null)
                    OCache = MemoryCache.Default;

                // Keys are stored as "Counterparty_{accountID}_{stamp}" and
                // "ICounterparty_{accountID}_{stamp}". Every stamped version of both is removed.
                if (OCache != null)
                {
                    // Keys are gathered into a list first, so removal does not happen while the
                    // cache query is being enumerated.
                    List<string> lstKeys = (from ck in OCache where ck.Key.StartsWith("Counterparty_" + accountID + "_") || ck.Key.StartsWith("ICounterparty_" + accountID + "_") select ck.Key).ToList();
                    foreach (string strKey in lstKeys)
                        OCache.Remove(strKey);
                }
            }
            catch (Exception ex)
            {
                this.objErrorLog.LogError(ex, "CacheManager : ClearCounterpartyCache", accountID, LogPriority.Low.ToString(),
                ModuleType.API.ToString(), LogType.User.ToString());
            }
        }

        /// <summary>
        /// Reloads the account from the Counterparty table unconditionally and stores it under a
        /// new stamp, ignoring any cached version and any CounterpartyTemp rows. Older versions are
        /// not removed here; they stay until a later read or update prunes them or
        /// ClearCounterpartyCache runs. On an exception it logs and returns the list built so far.
        /// </summary>
        public List<CounterpartyEntity> RefreshCounterpartyCache(string accountID)
        {
            List<CounterpartyEntity> lstCounterpartyEntity = new List<CounterpartyEntity>();
            List<ICounterpartyEntity> lstICounterpartyEntity = new List<ICounterpartyEntity>();

            try
            {
                ObjectCache OCache = null;

                if (HttpContext.Current != null)
                    OCache = MemoryCache.Default;

                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }

                // The stamp is taken before the storage query. A version stored by another call
                // during the query can get a later stamp and become the one readers pick.
                string strLatestTimestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    
                CloudTable mytbl = objTableStorage.GetTableReference("Counterparty");
                mytbl.CreateIfNotExists();

                string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                var query = new TableQuery<Cyvivik.eContracts365.TableEntities.ICounterpartyEntity>().Where(filter);

                lstICounterpartyEntity = mytbl.ExecuteQuery(query).ToList<ICounterpartyEntity>();

                OperationContext operationContext = new OperationContext();
                    
                foreach (var objCounterpartyNewEntity in lstICounterpartyEntity)
                {
                    var objCounterpartyEntity = new CounterpartyEntity();
                    objCounterpartyEntity.RowKey = objCounterpartyNewEntity.RowKey;
                    objCounterpartyEntity.PartitionKey = objCounterpartyNewEntity.PartitionKey;

                    objCounterpartyEntity.Timestamp = objCounterpartyNewEntity.Timestamp;
                    objCounterpartyEntity.ReadEntity((IDictionary<string, EntityProperty>)objCounterpartyNewEntity, operationContext);

                    lstCounterpartyEntity.Add(objCounterpartyEntity);
                }

                if (OCache != null)
                {
                    OCache["Counterparty_" + accountID + "_" + strLatestTimestamp] = lstCounterpartyEntity;
                    OCache["ICounterparty_" + accountID + "_" + strLatestTimestamp] = lstICounterpartyEntity;
                }
            }
            catch (Exception ex)
            {
                this.objErrorLog.LogError(ex, "CacheManager : RefreshCounterpartyCache", accountID, LogPriority.Low.ToString(),
                ModuleType.API.ToString(), LogType.User.ToString());
            }

            return lstCounterpartyEntity;
        }

        /// <summary>
        /// Same flow as GetCounterpartyCache but returns the ICounterpartyEntity form, with no null
        /// filter. On a miss with a cache, both forms are stored through the indexer with no expiry
        /// policy.
        /// </summary>
        public IEnumerable<ICounterpartyEntity> GetICounterpartyCache(string accountID)
        {
            IEnumerable<ICounterpartyEntity> lstICounterpartyEntity = new List<ICounterpartyEntity>();

            try
            {
                ObjectCache OCache = null;
                string strLatestTimestamp = "";
                long[] alltimestamps = new long[] { };

                if (HttpContext.Current != null)
                {
                    OCache = MemoryCache.Default;

                    // Stamps come from the ICounterparty_ keys, so this path follows the
                    // ICounterpartyEntity form even if the two forms' latest stamps differ.
                    alltimestamps = (from ck in OCache where ck.Key.StartsWith("ICounterparty_" + accountID + "_")  select(Int64.Parse((ck.Key.Split('_')).Last()))).ToArray();

                    if (alltimestamps.Length > 0)
                        strLatestTimestamp = alltimestamps.Max().ToString();
                }

                if (OCache == null || OCache["ICounterparty_" + accountID + "_" + strLatestTimestamp] == null)
                {
                    if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }

                    CloudTable mytbl = objTableStorage.GetTableReference("Counterparty");
                    mytbl.CreateIfNotExists();

                    string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                    var query = new TableQuery<Cyvivik.eContracts365.TableEntities.ICounterpartyEntity>().Where(filter);

                    if (OCache != null)
                    {
                        lstICounterpartyEntity = mytbl.ExecuteQuery(query).ToList<ICounterpartyEntity>();
                        List<CounterpartyEntity> lstCounterpartyEntity = new List<CounterpartyEntity>();

                        OperationContext operationContext = new OperationContext();

                        foreach (var objCounterpartyNewEntity in lstICounterpartyEntity)
                        {
                            var objCounterpartyEntity = new CounterpartyEntity();
                            objCounterpartyEntity.RowKey = objCounterpartyNewEntity.RowKey;
                            objCounterpartyEntity.PartitionKey = objCounterpartyNewEntity.PartitionKey;

                            objCounterpartyEntity.Timestamp = objCounterpartyNewEntity.Timestamp;
                            objCounterpartyEntity.ReadEntity((IDictionary<string, EntityProperty>)objCounterpartyNewEntity, operationContext);

                            lstCounterpartyEntity.Add(objCounterpartyEntity);
                        }

                        strLatestTimestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        OCache["Counterparty_" + accountID + "_" + strLatestTimestamp] = lstCounterpartyEntity;
                        OCache["ICounterparty_" + accountID + "_" + strLatestTimestamp] = lstICounterpartyEntity;
                    }
                    else
                    {
                        // Without a cache nothing is stored, and the query result is handed back
                        // without a list copy.
                        lstICounterpartyEntity = mytbl.ExecuteQuery(query);
                    }
                }
                else
                {
                    UtilityManager.UtilityManager objUtility = new UtilityManager.UtilityManager();

                    var lstTemp = objUtility.GetEntitiesByAccountID<ICounterpartyEntity>(accountID, "CounterpartyTemp");
                    // The cast requires the cached value to be a List; every write path in this
                    // class stores one.
                    lstICounterpartyEntity = (List<ICounterpartyEntity>)OCache["ICounterparty_" + accountID + "_" + strLatestTimestamp];

                    if (lstTemp.Count() > 0)
                    {
                        // Same overlay as in GetCounterpartyCache, applied to a copy and not
                        // written back. The temp rows are read in the ICounterpartyEntity form.
                        List<ICounterpartyEntity> cpList = lstICounterpartyEntity.ToList<ICounterpartyEntity>();
                        foreach (ICounterpartyEntity con in lstTemp)
                        {
                            ICounterpartyEntity cpListEntity = cpList.SingleOrDefault(r => r.RowKey == con.RowKey);
                            if (cpListEntity != null)
                                cpList.Remove(cpListEntity);
                            if (con != null)
                                cpList.Add(con);
                        }

                        lstICounterpartyEntity = cpList;
                    }
                }

                //delete the previous cache
                if (alltimestamps.Length > 1 && OCache != null)
                {
                    // Keeps only the stamp chosen above, using stamps found at the start, so it
                    // runs only when more than one existed then.
                    foreach (Int64 strEachTimestamp in alltimestamps)
                    {
                        if (strEachTimestamp.ToString() != strLatestTimestamp)
                        {
                            OCache.Remove("Counterparty_" + accountID + "_" + strEachTimestamp.ToString());
                            OCache.Remove("ICounterparty_" + accountID + "_" + strEachTimestamp.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged, and whatever the variable holds is returned: an empty list
                // if the failure came before any assignment.
                this.objErrorLog.LogError(ex, "CacheManager : GetICounterpartyCache", accountID, LogPriority.Low.ToString(),
                ModuleType.API.ToString(), LogType.User.ToString());
            }

            return lstICounterpartyEntity;
        }
    }
}
