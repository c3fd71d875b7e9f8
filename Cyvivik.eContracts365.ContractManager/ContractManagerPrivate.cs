using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Linq;

namespace Cyvivik.eContracts365.ContractManager
{
    /// <summary>
    /// Contract look-ups of the settings pages, for the account of the session.
    /// </summary>
    public class ContractManagerPrivate
    {
        TableStorageHandler objTableStorage = new TableStorageHandler();

        /// <summary>The contracts (comma-separated IDs) that use the form instance, "" when none does.</summary>
        public string GetContractIdUsingProjectForm(string instanceGuid)
        {
            CloudTable table = objTableStorage.GetTableReference("StatusForms");
            table.CreateIfNotExists();
            TableQuery<StatusFormEntity> query = new TableQuery<StatusFormEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, Convert.ToString(GeneralHandler.SessionGet("AccountID"))));
            return string.Join(", ", table.ExecuteQuery(query).Where(f => f.InstanceGuid == instanceGuid && !string.IsNullOrEmpty(f.ContractID)).Select(f => f.ContractID).Distinct());
        }
    }
}
