using Cyvivik.eContracts365.ErrorLogManager;
using System;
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
    }
}
