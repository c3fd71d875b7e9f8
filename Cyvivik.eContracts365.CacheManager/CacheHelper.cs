using Cyvivik.eContracts365.ErrorLogManager;
using System;
using System.Linq;
using System.Runtime.Caching;

namespace Cyvivik.eContracts365.CacheManager
{
    /// <summary>
    /// Reads single values (such as the "andSearch" search switch) from the same MemoryCache
    /// that the cache classes of this namespace use.
    /// </summary>
    public static class CacheHelper
    {
        /// <summary>
        /// Returns the value stored under the key, or null when there is none.
        /// </summary>
        public static object GetFromCache(string key)
        {
            object value = null;

            try
            {
                ObjectCache OCache = MemoryCache.Default;

                if (!string.IsNullOrEmpty(key))
                    value = OCache[key];
            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "CacheManager : GetFromCache", "", LogPriority.Low.ToString(),
                ModuleType.API.ToString(), LogType.User.ToString());
            }

            return value;
        }

        /// <summary>
        /// Drops an account's cached tables (ContractCache, DocCache, UsersCache), so that their next read
        /// reloads them: what a cache-update request ("cache" queue message) of the account asks for. Not only
        /// inside a web request, since the remote event receivers write too.
        /// </summary>
        public static void ClearTableCaches(string accountID)
        {
            try
            {
                ObjectCache OCache = MemoryCache.Default;
                string[] keyPrefixes = { "Contract_", "IContract_", "Doc_", "Users_" };

                foreach (string key in (from ck in OCache where keyPrefixes.Any(p => ck.Key.StartsWith(p + accountID + "_")) select ck.Key).ToList())
                    OCache.Remove(key);
            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "CacheManager : ClearTableCaches", accountID, LogPriority.Low.ToString(),
                ModuleType.API.ToString(), LogType.User.ToString());
            }
        }
    }
}
