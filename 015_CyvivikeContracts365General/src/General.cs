using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvivik.eContracts365.General
{
    /// <summary>
    /// Shared reads and writes of the account's reference data (business areas, products,
    /// amendments, global settings) and the sync messages that tell the background worker a
    /// lookup value changed. Every method creates its handlers again if they were cleared.
    /// </summary>
    public class General
    {
        TableStorageHandler objTableStorage = new TableStorageHandler();
        eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();

        /// <summary>
        /// The kinds of change written to the user activity log.
        /// </summary>
        public enum Action
        {
            Create,
            Update,
            Delete
        }

        public void Dispose()
        {
            if (objTableStorage != null)
            {
                objTableStorage.Dispose();
            }
        }

        /// <summary>
        /// Posts an XML sync message (&lt;Message&gt;&lt;TenantID/&gt;...&lt;RelationalData/&gt;&lt;Operation/&gt;&lt;/Message&gt;)
        /// to the relationaldata queue, where the worker applies the change to the stored items
        /// that carry the old value.
        /// </summary>
        public void AddMessage(string message)
        {
            try
            {
                QueueStorageHandler objQueue = new QueueStorageHandler("relationaldata");
                objQueue.InsertMessage(message);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "General : AddMessage", "", LogPriority.High.ToString(), ModuleType.General.ToString(), LogType.Error.ToString(), message);
            }
        }

        #region BusinessAreas
        /// <summary>
        /// All business areas of the account, top-level areas (ParentBusinessAreaID "0") and
        /// their children alike; null if the read fails.
        /// </summary>
        public IEnumerable<BusinessAreasEntity> GetBusinessAreas(string accountID)
        {
            IEnumerable<BusinessAreasEntity> objBusinessAreas = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblBusinessAreas = objTableStorage.GetTableReference("BusinessAreas");
                tblBusinessAreas.CreateIfNotExists();
                TableQuery<BusinessAreasEntity> query = new TableQuery<BusinessAreasEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                objBusinessAreas = tblBusinessAreas.ExecuteQuery(query).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "General : GetBusinessAreas", accountID, LogPriority.High.ToString(), ModuleType.BusinessArea.ToString(), LogType.Error.ToString());
            }
            return objBusinessAreas;
        }

        /// <summary>
        /// Names of every area below the business area(s) of the given name, at any depth. The
        /// named area itself is not in the list.
        /// </summary>
        public List<string> GetChildBusinessAreaListByName(string accountID, string businessAreaName)
        {
            List<string> lstChildren = new List<string>();
            try
            {
                IEnumerable<BusinessAreasEntity> areas = GetBusinessAreas(accountID);
                if (areas != null)
                {
                    UtilityManager.UtilityManager objUtilityManager = new UtilityManager.UtilityManager();
                    foreach (var area in areas.Where(a => a.BusinessAreaName == businessAreaName))
                    {
                        lstChildren.AddRange(objUtilityManager.GetChildBusinessAreasListEntity(accountID, area.RowKey).Select(c => c.BusinessAreaName));
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "General : GetChildBusinessAreaListByName", accountID, LogPriority.High.ToString(), ModuleType.BusinessArea.ToString(), LogType.Error.ToString(), businessAreaName);
            }
            return lstChildren.Distinct().ToList();
        }
        #endregion

        #region Products
        /// <summary>
        /// The account's products; null if the read fails.
        /// </summary>
        public IEnumerable<ProductsEntity> GetProducts(string accountID)
        {
            IEnumerable<ProductsEntity> objProducts = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblProducts = objTableStorage.GetTableReference("Products");
                tblProducts.CreateIfNotExists();
                TableQuery<ProductsEntity> query = new TableQuery<ProductsEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                objProducts = tblProducts.ExecuteQuery(query).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "General : GetProducts", accountID, LogPriority.High.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString());
            }
            return objProducts;
        }

        /// <summary>
        /// Merges the product over the stored row of that ID, whatever its current version.
        /// </summary>
        public void UpdateProduct(string accountID, string productID, ProductsEntity product)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                product.PartitionKey = accountID;
                product.RowKey = productID;
                product.ETag = "*";
                product.Modified = DateTime.UtcNow;
                objTableStorage.Merge("Products", product, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "General : UpdateProduct", accountID, LogPriority.High.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(), productID);
            }
        }
        #endregion

        #region Amendments
        /// <summary>
        /// All amendments of the account; null if the read fails.
        /// </summary>
        public IEnumerable<AmendmentsEntity> GetAmendments(string accountID)
        {
            IEnumerable<AmendmentsEntity> objAmendments = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblAmendments = objTableStorage.GetTableReference("Amendments");
                tblAmendments.CreateIfNotExists();
                TableQuery<AmendmentsEntity> query = new TableQuery<AmendmentsEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                objAmendments = tblAmendments.ExecuteQuery(query).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "General : GetAmendments", accountID, LogPriority.High.ToString(), ModuleType.Amendments.ToString(), LogType.Error.ToString());
            }
            return objAmendments;
        }

        /// <summary>
        /// The amendment of that ID as a list of at most one row (callers take FirstOrDefault);
        /// an empty list if there is none or the read fails.
        /// </summary>
        public IEnumerable<AmendmentsEntity> GetAmendmentDetails(string accountID, string amendmentID)
        {
            IEnumerable<AmendmentsEntity> objAmendments = new List<AmendmentsEntity>();
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblAmendments = objTableStorage.GetTableReference("Amendments");
                tblAmendments.CreateIfNotExists();
                TableQuery<AmendmentsEntity> query = new TableQuery<AmendmentsEntity>().Where(TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And,
                    TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, amendmentID)));
                objAmendments = tblAmendments.ExecuteQuery(query).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "General : GetAmendmentDetails", accountID, LogPriority.High.ToString(), ModuleType.Amendments.ToString(), LogType.Error.ToString(), amendmentID);
            }
            return objAmendments;
        }

        /// <summary>
        /// Merges the amendment over the stored row of that ID, whatever its current version.
        /// </summary>
        public bool UpdateAmendment(string accountID, string amendmentID, AmendmentsEntity amendment)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                amendment.PartitionKey = accountID;
                amendment.RowKey = amendmentID;
                amendment.ETag = "*";
                objTableStorage.Merge("Amendments", amendment, true);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "General : UpdateAmendment", accountID, LogPriority.High.ToString(), ModuleType.Amendments.ToString(), LogType.Error.ToString(), amendmentID);
                return false;
            }
        }
        #endregion

        #region GlobalSettings
        /// <summary>
        /// The account's global settings row; a new row with its defaults if none is stored yet,
        /// null if the read fails.
        /// </summary>
        public GlobalSettingsEntity GetGlobalSettings(string accountID)
        {
            GlobalSettingsEntity objGlobalSettings = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblGlobalSettings = objTableStorage.GetTableReference("GlobalSettings");
                tblGlobalSettings.CreateIfNotExists();
                TableQuery<GlobalSettingsEntity> query = new TableQuery<GlobalSettingsEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                objGlobalSettings = tblGlobalSettings.ExecuteQuery(query).FirstOrDefault() ?? new GlobalSettingsEntity();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "General : GetGlobalSettings", accountID, LogPriority.High.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString());
            }
            return objGlobalSettings;
        }
        #endregion
    }
}
