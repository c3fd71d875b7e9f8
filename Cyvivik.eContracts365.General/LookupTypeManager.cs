using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvivik.eContracts365.General
{
    /// <summary>
    /// The lookup types ("LookupTypes") of the account of the session.
    /// </summary>
    public class LookupTypeManager
    {
        TableStorageHandler objTableStorage = new TableStorageHandler();

        /// <summary>The account's lookup types by name, as Id and Name for a dropdown.</summary>
        public object GetLookupDropdown()
        {
            return GeneralHandler.SessionAccountRows<LookupTypeEntity>(objTableStorage, "LookupTypes").OrderBy(l => l.Name).Select(l => new { l.Id, l.Name }).ToList();
        }
    }
}
