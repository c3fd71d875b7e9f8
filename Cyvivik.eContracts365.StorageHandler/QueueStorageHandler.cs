using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Queue;
using System;
using System.Diagnostics;
using System.Xml.Linq;
namespace Cyvivik.eContracts365.StorageHandler
{
    /// <summary>
    /// Posts messages to one Azure storage queue (contracts, relationaldata, cache ...), on the
    /// storage account that TableStorageHandler reads from the settings.
    /// </summary>
    public class QueueStorageHandler
    {
        eContracts365ErrorLog objErrorLog;
        private string queueName;
        /// <summary>
        /// queueName must follow Azure queue naming (3 to 63 lowercase letters, digits and
        /// hyphens). Any other name fails in the calls below with a StorageException.
        /// </summary>
        public QueueStorageHandler(string queueName)
        {
            this.queueName = queueName;
        }
        private CloudQueueClient CloudQueueClient
        {
            get
            {
                // Every access builds a new TableStorageHandler, account and client.
                return new TableStorageHandler().GetCloudStorageAccount().CreateCloudQueueClient();
            }
        }
        #region Public Methods
        public void InsertMessage(string message)
        {
            // The cache is cleared before the message is queued. A "cache" message that is not
            // XML, or has no TenantID element, throws at the parse above. That error is only
            // traced, so nothing is queued.
            try
            {
                // A cache-update request (<TenantID>, <Cache>UpdateCache</Cache>) reaches the tenant's cached tables here.
                if (queueName == "cache")
                    CacheHelper.ClearTableCaches(XElement.Parse(message).Element("TenantID").Value);
                CloudQueue queue = CloudQueueClient.GetQueueReference(queueName);
                // Creates the queue on first use, at the cost of one extra request per message.
                queue.CreateIfNotExists();
                queue.AddMessage(new CloudQueueMessage(message));
            }
            catch (StorageException ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "QueueStorageHandler : InsertMessage", "", LogPriority.Error.ToString(), ModuleType.Storage.ToString(), LogType.System.ToString(), queueName, message);
            }
            catch (Exception ex)
            {
                Trace.TraceError("QueueStorageHandler : InsertMessage : " + queueName + " : " + ex.Message);
            }
            finally
            {
                Trace.TraceInformation("QueueStorageHandler : InsertMessage : " + queueName + " : Pass");
            }
        }
        #endregion
    }
}
