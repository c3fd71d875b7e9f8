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

        /// <summary>
        /// The business area of that ID, or null if there is none or the read fails.
        /// </summary>
        public BusinessAreasEntity GetBusinessAreaDetails(string accountID, string businessAreaID)
        {
            BusinessAreasEntity objBusinessArea = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable tblBusinessAreas = objTableStorage.GetTableReference("BusinessAreas");
                tblBusinessAreas.CreateIfNotExists();
                TableQuery<BusinessAreasEntity> query = new TableQuery<BusinessAreasEntity>().Where(TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And,
                    TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, businessAreaID)));
                objBusinessArea = tblBusinessAreas.ExecuteQuery(query).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "General : GetBusinessAreaDetails", accountID, LogPriority.High.ToString(), ModuleType.BusinessArea.ToString(), LogType.Error.ToString(), businessAreaID);
            }
            return objBusinessArea;
        }

        /// <summary>
        /// The path of the business area from its contract area down, names joined by " > "
        /// ("Contract Area > Business Area"), as OwnerOfBusinessAreas stores it. "" if the area
        /// is not found.
        /// </summary>
        public string GetBusinessAreaLocation(string accountID, string businessAreaID)
        {
            List<string> lstPath = new List<string>();
            try
            {
                Dictionary<string, BusinessAreasEntity> areas = GetBusinessAreas(accountID).ToDictionary(a => a.RowKey);
                string currentID = businessAreaID;
                // The walk stops at the top ("0") or at a parent that is missing or seen already.
                while (!string.IsNullOrEmpty(currentID) && currentID != "0" && areas.ContainsKey(currentID) && lstPath.Count <= areas.Count)
                {
                    BusinessAreasEntity area = areas[currentID];
                    lstPath.Insert(0, area.BusinessAreaName);
                    currentID = area.ParentBusinessAreaID == area.RowKey ? "" : area.ParentBusinessAreaID;
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "General : GetBusinessAreaLocation", accountID, LogPriority.High.ToString(), ModuleType.BusinessArea.ToString(), LogType.Error.ToString(), businessAreaID);
            }
            return string.Join(" > ", lstPath);
        }

        /// <summary>
        /// The contract areas: the top-level business areas (ParentBusinessAreaID "0").
        /// </summary>
        public IEnumerable<BusinessAreasEntity> GetContractAreas(string accountID)
        {
            IEnumerable<BusinessAreasEntity> areas = GetBusinessAreas(accountID);
            return areas == null ? null : areas.Where(a => a.ParentBusinessAreaID == "0").ToList();
        }

        /// <summary>
        /// The direct children of the business area of that ID ("0" gives the contract areas).
        /// </summary>
        public IEnumerable<BusinessAreasEntity> GetChildBusinessAreaByID(string accountID, string businessAreaID)
        {
            return new UtilityManager.UtilityManager().GetChildBusinessAreaByID(accountID, businessAreaID);
        }

        /// <summary>
        /// Merges the business area over the stored row of that ID, whatever its current version.
        /// </summary>
        public void UpdateBusinessArea(string accountID, string businessAreaID, BusinessAreasEntity businessArea)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                businessArea.PartitionKey = accountID;
                businessArea.RowKey = businessAreaID;
                businessArea.ETag = "*";
                objTableStorage.Merge("BusinessAreas", businessArea, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "General : UpdateBusinessArea", accountID, LogPriority.High.ToString(), ModuleType.BusinessArea.ToString(), LogType.Error.ToString(), businessAreaID);
            }
        }
        #endregion

        /// <summary>
        /// Merges every row of the list into the table, whatever their current versions.
        /// </summary>
        public bool UpdateBulk<T>(string accountID, IEnumerable<T> entities, string tableName) where T : ITableEntity
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                List<T> lstEntities = entities.ToList();
                foreach (T entity in lstEntities)
                {
                    entity.ETag = "*";
                }
                return lstEntities.Count == 0 || objTableStorage.MergeBulk(tableName, lstEntities, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "General : UpdateBulk", accountID, LogPriority.High.ToString(), ModuleType.General.ToString(), LogType.Error.ToString(), tableName);
                return false;
            }
        }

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
        /// Merges the amendment over the stored row of that ID, whatever its current version; false
        /// if the write fails.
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
                return objTableStorage.Merge("Amendments", amendment, true) != null;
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
        /// The account's global settings row; if none is stored yet, a new row with its defaults
        /// (PartitionKey and RowKey the account ID); null if the read fails.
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
                objGlobalSettings = tblGlobalSettings.ExecuteQuery(query).FirstOrDefault();
                if (objGlobalSettings == null)
                {
                    // Not saved yet: the defaults, keyed as the settings page saves them.
                    objGlobalSettings = new GlobalSettingsEntity();
                    objGlobalSettings.PartitionKey = accountID;
                    objGlobalSettings.RowKey = accountID;
                }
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

        /// <summary>
        /// Stores the settings row (PartitionKey and RowKey the account ID), replacing the stored
        /// one; false if the write fails.
        /// </summary>
        public bool InsertOrUpdateGlobalSettings(GlobalSettingsEntity globalSettings)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                return objTableStorage.InsertOrUpdate("GlobalSettings", globalSettings, true) != null;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "General : InsertOrUpdateGlobalSettings", globalSettings.PartitionKey, LogPriority.High.ToString(), ModuleType.GlobalSettings.ToString(), LogType.Error.ToString());
                return false;
            }
        }

        /// <summary>
        /// The backup of that ID, or null.
        /// </summary>
        public BackupHistoryEntity GetBackupHistoryById(string accountID, string backupHistoryID)
        {
            return GetEntity<BackupHistoryEntity>(accountID, "BackupHistory", backupHistoryID);
        }
        #endregion

        #region ContractRoles and ContractRelationships
        /// <summary>
        /// All contract roles of the account; null if the read fails.
        /// </summary>
        public IEnumerable<ContractRoleEntity> GetContractsByRoleAll(string accountID)
        {
            return GetEntities<ContractRoleEntity>(accountID, "ContractRole");
        }

        /// <summary>
        /// The contract role of that (internal) name, or null.
        /// </summary>
        public ContractRoleEntity GetContractRoleByRoleName(string accountID, string contractRoleName)
        {
            IEnumerable<ContractRoleEntity> roles = GetContractsByRoleAll(accountID);
            return roles == null ? null : roles.FirstOrDefault(r => r.ContractRoleName == contractRoleName);
        }

        /// <summary>
        /// Saves a contract role: an edit merges over the stored row of its RowKey, a new role is
        /// inserted under a new RowKey.
        /// </summary>
        public void UpdateSettingContractRole(string accountID, ContractRoleEntity contractRole, bool isEdit)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                contractRole.PartitionKey = accountID;
                if (isEdit)
                {
                    contractRole.ETag = "*";
                    objTableStorage.Merge("ContractRole", contractRole, true);
                }
                else
                {
                    contractRole.RowKey = objTableStorage.GenerateRowKey();
                    objTableStorage.InsertItem("ContractRole", contractRole, true);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "General : UpdateSettingContractRole", accountID, LogPriority.High.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(), contractRole.ContractRoleName);
            }
        }

        /// <summary>
        /// The account's contract relationship types; null if the read fails.
        /// </summary>
        public IEnumerable<ContractRelationshipEntity> GetContractRelationships(string accountID)
        {
            return GetEntities<ContractRelationshipEntity>(accountID, "ContractRelationship");
        }
        #endregion

        #region IntegrationSettings
        /// <summary>
        /// All integration settings of the account; null if the read fails.
        /// </summary>
        public IEnumerable<IntegrationSettingsEntity> GetIntegrationSettings(string accountID)
        {
            return GetEntities<IntegrationSettingsEntity>(accountID, "IntegrationSettings");
        }

        /// <summary>
        /// The integration setting of that ID, or null.
        /// </summary>
        public IntegrationSettingsEntity GetIntegrationSettings(string accountID, string integrationID)
        {
            return GetEntity<IntegrationSettingsEntity>(accountID, "IntegrationSettings", integrationID);
        }

        /// <summary>
        /// Inserts the setting under the keys it carries; false if the write fails.
        /// </summary>
        public bool InsertIntegrationSettings(IntegrationSettingsEntity integrationSettings)
        {
            return WriteIntegrationSettings(integrationSettings, false);
        }

        /// <summary>
        /// Merges the setting over the stored row of its keys; false if the write fails.
        /// </summary>
        public bool UpdateIntegrationSettings(IntegrationSettingsEntity integrationSettings)
        {
            return WriteIntegrationSettings(integrationSettings, true);
        }

        private bool WriteIntegrationSettings(IntegrationSettingsEntity integrationSettings, bool isUpdate)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                if (isUpdate)
                {
                    integrationSettings.ETag = "*";
                    return objTableStorage.Merge("IntegrationSettings", integrationSettings, true) != null;
                }
                return objTableStorage.InsertItem("IntegrationSettings", integrationSettings, true) != null;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "General : " + (isUpdate ? "UpdateIntegrationSettings" : "InsertIntegrationSettings"), integrationSettings.PartitionKey, LogPriority.High.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(), integrationSettings.RowKey);
                return false;
            }
        }

        /// <summary>
        /// Deletes the setting of that ID; nothing happens if there is none.
        /// </summary>
        public void DeleteIntegrationSettings(string accountID, string integrationID)
        {
            try
            {
                IntegrationSettingsEntity integrationSettings = GetIntegrationSettings(accountID, integrationID);
                if (integrationSettings != null)
                {
                    objTableStorage.Delete("IntegrationSettings", integrationSettings, true);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "General : DeleteIntegrationSettings", accountID, LogPriority.High.ToString(), ModuleType.Settings.ToString(), LogType.Error.ToString(), integrationID);
            }
        }
        #endregion

        #region Milestones and Obligations
        /// <summary>
        /// Merges the milestone over the stored row of that ID, whatever its current version.
        /// </summary>
        public void UpdateMilestone(string accountID, string milestoneID, MilestonesEntity milestone)
        {
            milestone.PartitionKey = accountID;
            milestone.RowKey = milestoneID;
            UpdateBulk(accountID, new[] { milestone }, "Milestones");
        }

        /// <summary>
        /// Merges the obligation over the stored row of that ID, whatever its current version.
        /// </summary>
        public void UpdateObligation(string accountID, string obligationID, ObligationsEntity obligation)
        {
            obligation.PartitionKey = accountID;
            obligation.RowKey = obligationID;
            UpdateBulk(accountID, new[] { obligation }, "Obligations");
        }
        #endregion

        /// <summary>
        /// All rows of the account in the table; null if the read fails.
        /// </summary>
        private IEnumerable<T> GetEntities<T>(string accountID, string tableName) where T : TableEntity, new()
        {
            IEnumerable<T> objEntities = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference(tableName);
                table.CreateIfNotExists();
                TableQuery<T> query = new TableQuery<T>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                objEntities = table.ExecuteQuery(query).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "General : GetEntities", accountID, LogPriority.High.ToString(), ModuleType.General.ToString(), LogType.Error.ToString(), tableName);
            }
            return objEntities;
        }

        /// <summary>
        /// The row of the account with that RowKey, or null.
        /// </summary>
        private T GetEntity<T>(string accountID, string tableName, string rowKey) where T : TableEntity, new()
        {
            IEnumerable<T> objEntities = GetEntities<T>(accountID, tableName);
            return objEntities == null ? null : objEntities.FirstOrDefault(e => e.RowKey == rowKey);
        }
    }
}
