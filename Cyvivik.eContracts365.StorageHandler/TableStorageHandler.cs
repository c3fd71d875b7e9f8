using Cyvivik.eContracts365.ErrorLogManager;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
namespace Cyvivik.eContracts365.StorageHandler
{
    /// <summary>
    /// Writes entities to Azure Table storage for all managers. Every write takes the table name,
    /// creates the table when it is missing, and returns null (single entity) or false (bulk) on
    /// failure after logging it. The bool updateCache asks for a cache refresh of the tenant
    /// (the entity's PartitionKey) once the write is stored: a "cache" queue message, the same
    /// one the callers that pass false send themselves after their bulk writes.
    /// </summary>
    public class TableStorageHandler : IDisposable
    {
        // Created on the first error only: eContracts365ErrorLog builds a TableStorageHandler itself.
        eContracts365ErrorLog objErrorLog;
        #region Get Settings
        /// <summary>
        /// The cloud service configuration is read first and web.config appSettings second. Null
        /// when both are empty. StorageKey and StorageDomain follow the same order.
        /// </summary>
        private static string StorageName
        {
            get
            {
                if (!String.IsNullOrEmpty(CloudConfigurationManager.GetSetting("StorageName")))
                    return CloudConfigurationManager.GetSetting("StorageName");
                else if (!String.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("StorageName"))))
                    return Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("StorageName"));
                else
                    return null;
            }
        }
        private static string StorageKey
        {
            get
            {
                if (!String.IsNullOrEmpty(CloudConfigurationManager.GetSetting("StorageKey")))
                    return CloudConfigurationManager.GetSetting("StorageKey");
                else if (!String.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("StorageKey"))))
                    return Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("StorageKey"));
                else
                    return null;
            }
        }
        private static string StorageDomain
        {
            get
            {
                if (!String.IsNullOrEmpty(CloudConfigurationManager.GetSetting("StorageDomain")))
                    return CloudConfigurationManager.GetSetting("StorageDomain");
                else if (!String.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("StorageDomain"))))
                    return Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("StorageDomain"));
                else
                    return null;
            }
        }
        /// <summary>
        /// Built once, when the type is first used, so a settings change takes effect only after a
        /// process restart. String.Format writes a missing (null) setting as an empty part of the
        /// string.
        /// </summary>
        static string strConn = String.Format("DefaultEndpointsProtocol=https;AccountName={0};AccountKey={1};EndpointSuffix={2}", StorageName, StorageKey, StorageDomain);
        /// <summary>
        /// The string is parsed again on every access, so each caller gets a new account object.
        /// </summary>
        private static CloudStorageAccount CloudStorageAccount
        {
            get
            {
                if (strConn != null)
                    return CloudStorageAccount.Parse(strConn);
                else
                    return null;
            }
        }
        private CloudTableClient CloudTableClient
        {
            get
            {
                return CloudStorageAccount.CreateCloudTableClient();
            }
        }
        #endregion
        #region Public Methods
        public CloudStorageAccount GetCloudStorageAccount()
        {
            return CloudStorageAccount;
        }
        /// <summary>
        /// Only builds a reference. No request is made, and the table may not exist yet.
        /// </summary>
        public CloudTable GetTableReference(string tableName)
        {
            return CloudTableClient.GetTableReference(tableName);
        }
        /// <summary>
        /// A new unique key (a GUID: no characters that row keys or XML forbid).
        /// </summary>
        public string GenerateRowKey()
        {
            return Guid.NewGuid().ToString();
        }
        /// <summary>
        /// Fails with a conflict when the PartitionKey/RowKey pair already exists; the
        /// StorageException is logged and null is returned. Insert sends the same operation.
        /// </summary>
        public TableResult InsertItem(string tableName, ITableEntity entity, bool updateCache = true)
        {
            return Execute(tableName, entity, TableOperation.Insert, updateCache, "InsertItem");
        }
        public TableResult Insert(string tableName, ITableEntity entity, bool updateCache = true)
        {
            return Execute(tableName, entity, TableOperation.Insert, updateCache, "Insert");
        }
        /// <summary>
        /// Merge, Replace and Delete need the entity's ETag set ("*" matches any version). The
        /// library rejects a null ETag before any request, and that error is only traced.
        /// </summary>
        public TableResult Merge(string tableName, ITableEntity entity, bool updateCache = true)
        {
            return Execute(tableName, entity, TableOperation.Merge, updateCache, "Merge");
        }
        public TableResult Replace(string tableName, ITableEntity entity, bool updateCache = true)
        {
            return Execute(tableName, entity, TableOperation.Replace, updateCache, "Replace");
        }
        public TableResult ReplaceItem(string tableName, ITableEntity entity, bool updateCache = true)
        {
            return Execute(tableName, entity, TableOperation.Replace, updateCache, "ReplaceItem");
        }
        public TableResult Delete(string tableName, ITableEntity entity, bool updateCache = true)
        {
            return Execute(tableName, entity, TableOperation.Delete, updateCache, "Delete");
        }
        /// <summary>
        /// An upsert that keeps stored properties the entity does not carry. ReplaceOrInsert and
        /// InsertOrUpdate remove them instead.
        /// </summary>
        public TableResult MergeOrInsert(string tableName, ITableEntity entity, bool updateCache = true)
        {
            return Execute(tableName, entity, TableOperation.InsertOrMerge, updateCache, "MergeOrInsert");
        }
        public TableResult ReplaceOrInsert(string tableName, ITableEntity entity, bool updateCache = true)
        {
            return Execute(tableName, entity, TableOperation.InsertOrReplace, updateCache, "ReplaceOrInsert");
        }
        public TableResult InsertOrUpdate(string tableName, ITableEntity entity, bool updateCache = true)
        {
            return Execute(tableName, entity, TableOperation.InsertOrReplace, updateCache, "InsertOrUpdate");
        }
        /// <summary>
        /// Returns true only when every entity was written. See ExecuteBulk for partial failure.
        /// </summary>
        public bool InsertOrMergeBulk<T>(string tableName, IEnumerable<T> entities, bool updateCache = true) where T : ITableEntity
        {
            return ExecuteBulk(tableName, entities, TableOperation.InsertOrMerge, updateCache, "InsertOrMergeBulk");
        }
        public bool MergeBulk<T>(string tableName, IEnumerable<T> entities, bool updateCache = true) where T : ITableEntity
        {
            return ExecuteBulk(tableName, entities, TableOperation.Merge, updateCache, "MergeBulk");
        }
        public bool ReplaceBulk<T>(string tableName, IEnumerable<T> entities, bool updateCache = true) where T : ITableEntity
        {
            return ExecuteBulk(tableName, entities, TableOperation.Replace, updateCache, "ReplaceBulk");
        }
        public bool DeleteBulk<T>(string tableName, IEnumerable<T> entities, bool updateCache = true) where T : ITableEntity
        {
            return ExecuteBulk(tableName, entities, TableOperation.Delete, updateCache, "DeleteBulk");
        }
        /// <summary>
        /// Releases only the error log reference. The handler keeps no other state to release.
        /// </summary>
        public void Dispose()
        {
            objErrorLog = null;
        }
        #endregion
        #region Private Methods
        private TableResult Execute(string tableName, ITableEntity entity, Func<ITableEntity, TableOperation> operation, bool updateCache, string method)
        {
            // Stays null on any failure, so callers must check the result before using it.
            TableResult result = null;
            try
            {
                // CreateIfNotExists costs one extra request per write, but lets the first write to
                // a new table succeed.
                CloudTable table = GetTableReference(tableName);
                table.CreateIfNotExists();
                result = table.Execute(operation(entity));
                // Reached only after the write succeeds, so a failed write asks for no refresh. A
                // failing queue post is handled inside InsertMessage and does not change the
                // returned result.
                if (updateCache)
                    UpdateCache(entity.PartitionKey);
            }
            catch (StorageException ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "TableStorageHandler : " + method, entity.PartitionKey, LogPriority.Error.ToString(), ModuleType.Storage.ToString(), LogType.System.ToString(), tableName, entity.RowKey);
            }
            catch (Exception ex)
            {
                Trace.TraceError("TableStorageHandler : " + method + " : " + tableName + " : " + ex.Message);
            }
            finally
            {
                Trace.TraceInformation("TableStorageHandler : " + method + " : " + tableName + " : Pass");
            }
            return result;
        }
        /// <summary>
        /// Not atomic. Entities are written one by one, grouped by PartitionKey in order of each
        /// key's first appearance, with their order kept inside a group. When one fails, the
        /// entities already written stay stored and false is returned.
        /// </summary>
        private bool ExecuteBulk<T>(string tableName, IEnumerable<T> entities, Func<ITableEntity, TableOperation> operation, bool updateCache, string method) where T : ITableEntity
        {
            bool result = false;
            string partitionKey = "";
            try
            {
                CloudTable table = GetTableReference(tableName);
                table.CreateIfNotExists();
                // One operation per entity rather than a TableBatchOperation: Azurite, the storage
                // this program runs against, cannot read the sub-requests of a batch sent to an
                // account host name (https://account.table.domain/...) and answers 500.
                foreach (var partition in entities.GroupBy(e => e.PartitionKey))
                {
                    // Kept for the error log: on failure it names the partition whose group was
                    // being written.
                    partitionKey = partition.Key;
                    foreach (T entity in partition)
                        table.Execute(operation(entity));
                    // One refresh per partition, after all of its entities are written. A
                    // partition that fails midway gets none, while earlier partitions have already
                    // had theirs.
                    if (updateCache)
                        UpdateCache(partition.Key);
                }
                // Also reached for an empty sequence, which writes nothing and asks for no
                // refresh.
                result = true;
            }
            catch (StorageException ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "TableStorageHandler : " + method, partitionKey, LogPriority.Error.ToString(), ModuleType.Storage.ToString(), LogType.System.ToString(), tableName);
            }
            catch (Exception ex)
            {
                Trace.TraceError("TableStorageHandler : " + method + " : " + tableName + " : " + ex.Message);
            }
            finally
            {
                Trace.TraceInformation("TableStorageHandler : " + method + " : " + tableName + " : Pass");
            }
            return result;
        }
        /// <summary>
        /// Asks for a cache refresh of one tenant, in the message form the managers send to the
        /// "cache" queue themselves.
        /// </summary>
        private void UpdateCache(string tenantID)
        {
            // Example for tenant "t1":
            // <Message><TenantID>t1</TenantID><Cache>UpdateCache</Cache></Message>. The key is not
            // XML-escaped, so a PartitionKey holding < or & gives a message that
            // QueueStorageHandler cannot parse and does not queue.
            string message = "";
            message += "<Message>";
            message += "<TenantID>" + tenantID + "</TenantID>";
            message += "<Cache>UpdateCache</Cache>";
            message += "</Message>";
            // Each call builds a new queue handler and, through it, a new storage account object.
            new QueueStorageHandler("cache").InsertMessage(message);
        }
        #endregion
    }
}
