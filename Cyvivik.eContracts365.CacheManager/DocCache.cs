using Cyvivik.eContracts365.TableEntities;
using System.Collections.Generic;

namespace Cyvivik.eContracts365.CacheManager
{
    /// <summary>
    /// Per-account cache of the "ContractDocuments" table, kept the same way as CounterpartyCache
    /// under the keys "Doc_{accountID}_{stamp}".
    /// </summary>
    public class DocCache
    {
        public IEnumerable<DocumentEntity> GetDocCache(string accountID)
        {
            return TableCache.Get<DocumentEntity>(accountID, "Doc", "ContractDocuments", "GetDocCache");
        }
    }
}
