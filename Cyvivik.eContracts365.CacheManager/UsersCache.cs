using Cyvivik.eContracts365.TableEntities;
using System.Collections.Generic;

namespace Cyvivik.eContracts365.CacheManager
{
    /// <summary>
    /// Per-account cache of the "Users" table (users and groups), kept the same way as
    /// CounterpartyCache under the keys "Users_{accountID}_{stamp}".
    /// </summary>
    public class UsersCache
    {
        public IEnumerable<UsersEntity> GetUsersCache(string accountID)
        {
            return TableCache.Get<UsersEntity>(accountID, "Users", "Users", "GetUsersCache");
        }
    }
}
