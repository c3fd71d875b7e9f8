/*
 * Looks up one account's contract data in Azure Table storage: contracts filtered by project, a
 * single contract by its key, and a contract type by name. Each method creates the shared table
 * handler and error logger fields on first use. On a caught exception it logs the error with the
 * account and the searched value, and returns null instead of throwing.
 */
using LinqKit;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

//Import the references
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {
        /// <summary>
        /// Gets the list of contracts available for the given project
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="projectName"></param>
        /// <returns></returns>
        public IEnumerable<ContractsEntity> GetContractsByProject(string accountID, string projectName)
        {
            // Stays null if GetContracts or the filter setup throws, so callers must handle a null
            // result.
            IEnumerable<ContractsEntity> objContractEnumerable = null;
            try
            {
                //Add condition on project name & accountid
                objContractEnumerable = GetContracts(accountID);
                // Keeps contracts that are not in the recycle bin, whose IsDraft is exactly "No"
                // (the IsNullOrEmpty check excludes the empty-string case), and whose
                // semicolon-separated Project list contains projectName, compared trimmed and
                // case-insensitively. For example, Project "Alpha; Beta" matches projectName "
                // beta ". Where is deferred, so this lambda runs only when the caller enumerates
                // the result, outside this try block.
                objContractEnumerable = objContractEnumerable.Where(c => c.InRecycleBin != "Yes" && ((c.IsDraft == "No" || c.IsDraft == "") && (!string.IsNullOrEmpty(c.IsDraft))) && ((c.Project ?? "").ToLower().Trim().Split(';').Select(XT => XT.Trim()).ToList().Contains(projectName.ToLower().Trim())));

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractsByProject", accountID, LogPriority.Medium.ToString(), ModuleType.GCM.ToString(), LogType.Close.ToString(), projectName);
            }
            return objContractEnumerable;
        }
        public IContractsEntity GetContractDetails(string accountID, string contractID)
        {
            IContractsEntity objContractEntity = null;
            try
            {
                // The table handler field is shared by the class's methods and is built only when
                // first needed.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable cloudTable = objTableStorage.GetTableReference("Contracts");
                // Matches on both PartitionKey (the account) and RowKey (the contract id), so at
                // most one entity comes back.
                TableQuery<IContractsEntity> query = new TableQuery<IContractsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), "and", TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, contractID)));
                // FirstOrDefault gives null when the contract does not exist, rather than an
                // exception.
                objContractEntity = cloudTable.ExecuteQuery<IContractsEntity>(query).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractDetails", accountID, LogPriority.Medium.ToString(), ModuleType.GCM.ToString(), LogType.Close.ToString(), contractID);
            }
            return objContractEntity;
        }
        /// <summary>
        /// To get the contract type details
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="contractTypeName"></param>
        /// <returns></returns>
        public ContractTypesEntity GetContractTypeDetailsByTypeName(string accountID, string contractTypeName)
        {
            ContractTypesEntity objContractTypesEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                //1. Get reference for the table
                CloudTable cloudTable = objTableStorage.GetTableReference("ContractTypes");
                // Makes sure the table exists before it is queried.
                cloudTable.CreateIfNotExists();

                //2. Get entity data from cloud table
                TableQuery<ContractTypesEntity> query = new TableQuery<ContractTypesEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), "and", TableQuery.GenerateFilterCondition("ContractType", QueryComparisons.Equal, contractTypeName)));
                // ContractType is an ordinary property, not a key, so the filter narrows rows
                // within the account's partition. The result is enumerated by Count and again by
                // First.
                IEnumerable<ContractTypesEntity> contractTypesEntity = cloudTable.ExecuteQuery(query);

                //2.1 Convert metadata json string
                if (contractTypesEntity.Count() > 0)
                    contractTypesEntity = contractTypesEntity.Select(c =>
                    {
                        // Fills the text Metadata from its UTF-8 bytes, using an empty string when
                        // no bytes are stored. This runs lazily when First reads the result.
                        c.Metadata = (c.MetadataInBytes != null) ? System.Text.Encoding.UTF8.GetString(c.MetadataInBytes) : "";
                        return c;
                    }
                    );


                //3. Return the current object
                objContractTypesEntity = contractTypesEntity.First();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractTypeDetailsByTypeName", accountID, LogPriority.Medium.ToString(), ModuleType.GCM.ToString(), LogType.Close.ToString(), contractTypeName);
            }
            // Null when no type with that name exists, because First throws on an empty sequence
            // and the catch logs that error.
            return objContractTypesEntity;
        }
    }
}
