using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;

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
        /// The next run of an integration: RecurrenceDate is the run it counts from (the last run, or now
        /// when there was none) and RecurrenceStartDate the next one, one "Hourly", "Daily", "Weekly",
        /// "Monthly" or "Yearly" step later (UTC). The start option "Immediately" with no last run starts
        /// now. Another recurrence type gives no next date.
        /// </summary>
        public IntegrationOccurrence GetIntegrationValues(string accountID, string recurrenceType, string recurrenceStartOption, DateTime? lastRecurrenceDate)
        {
            DateTime from = lastRecurrenceDate ?? DateTime.UtcNow;
            IntegrationOccurrence occurrence = new IntegrationOccurrence { RecurrenceDate = from };
            if (lastRecurrenceDate == null && string.Equals(recurrenceStartOption, "Immediately", StringComparison.OrdinalIgnoreCase))
            {
                occurrence.RecurrenceStartDate = from;
                return occurrence;
            }
            switch ((recurrenceType ?? "").Trim().ToLower())
            {
                case "hourly": occurrence.RecurrenceStartDate = from.AddHours(1); break;
                case "daily": occurrence.RecurrenceStartDate = from.AddDays(1); break;
                case "weekly": occurrence.RecurrenceStartDate = from.AddDays(7); break;
                case "monthly": occurrence.RecurrenceStartDate = from.AddMonths(1); break;
                case "yearly": occurrence.RecurrenceStartDate = from.AddYears(1); break;
            }
            return occurrence;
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
        /// The account's milestones, of the contract if one is given, of the owner if one is given (one of the
        /// ;-separated MilestoneOwner names, any case), holding the keyword, matching the "Key:v1,v2;Key2:v"
        /// filters, without those dated before today (UTC) when hidePastDates is "Yes"; sorted by sortBy
        /// (orderBy ASC/DESC) or by MilestoneDate, and a page of pageSize from startIndex when pageSize is above 0.
        /// </summary>
        public IEnumerable<MilestonesEntity> GetFilteredMilestones(string accountID, string contractID, string milestoneOwner, string searchKeyword, string customQuery, string sortBy, string orderBy, int? pageSize, int? startIndex, string hidePastDates)
        {
            IEnumerable<MilestonesEntity> milestones = (GetEntities<MilestonesEntity>(accountID, "Milestones") ?? new List<MilestonesEntity>())
                .Where(m => string.IsNullOrEmpty(contractID) || m.ContractID == contractID)
                .Where(m => IsNamedIn(m.MilestoneOwner, milestoneOwner))
                .Where(m => hidePastDates != "Yes" || m.MilestoneDate == null || m.MilestoneDate >= DateTime.UtcNow.Date)
                .Where(m => HasKeyword(searchKeyword, m.MilestoneTitle, m.MilestoneDescription, m.MilestoneType, m.ContractTitle, m.MilestoneStatus, m.MilestoneOwner));
            return SortAndPage(FilterByCustomQuery(milestones, customQuery), sortBy, orderBy, m => m.MilestoneDate, pageSize, startIndex);
        }

        /// <summary>
        /// The account's obligations of the owner if one is given (one of the ;-separated ObligationOwner
        /// names, any case), holding the keyword, matching the "Key:v1,v2" filters; sorted by sortBy or
        /// by DueDate, and a page of pageSize from startIndex when pageSize is above 0.
        /// </summary>
        public IEnumerable<ObligationsEntity> GetFilteredObligations(string accountID, string obligationOwner, string searchKeyword, string customQuery, string sortBy, string orderBy, int? pageSize, int? startIndex)
        {
            IEnumerable<ObligationsEntity> obligations = (GetEntities<ObligationsEntity>(accountID, "Obligations") ?? new List<ObligationsEntity>())
                .Where(o => IsNamedIn(o.ObligationOwner, obligationOwner))
                .Where(o => HasKeyword(searchKeyword, o.ObligationTitle, o.Description, o.ObligationType, o.ContractTitle, o.ObligationStatus, o.ObligationOwner));
            return SortAndPage(FilterByCustomQuery(obligations, customQuery), sortBy, orderBy, o => o.DueDate, pageSize, startIndex);
        }

        private static bool IsNamedIn(string names, string name)
        {
            return string.IsNullOrEmpty(name) || (names ?? "").Split(';').Any(n => string.Equals(n.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private static bool HasKeyword(string keyword, params string[] values)
        {
            return string.IsNullOrEmpty(keyword) || values.Any(v => v != null && v.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Keeps the rows whose column Key holds one of v1, v2 for each "Key:v1,v2" part; "All" and empty values are skipped.
        /// </summary>
        private static IEnumerable<T> FilterByCustomQuery<T>(IEnumerable<T> rows, string customQuery)
        {
            foreach (string part in (customQuery ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                System.Reflection.PropertyInfo property = typeof(T).GetProperty(part.Split(':').First().Trim());
                string[] values = part.Split(':').Last().Split(',').Where(v => !string.IsNullOrEmpty(v) && v != "All").ToArray();
                if (property != null && values.Length > 0)
                {
                    rows = rows.Where(r => values.Contains(Convert.ToString(property.GetValue(r)))).ToList();
                }
            }
            return rows;
        }

        private static IEnumerable<T> SortAndPage<T>(IEnumerable<T> rows, string sortBy, string orderBy, Func<T, DateTime?> defaultOrder, int? pageSize, int? startIndex)
        {
            System.Reflection.PropertyInfo property = string.IsNullOrEmpty(sortBy) ? null : typeof(T).GetProperty(sortBy);
            bool descending = string.Equals(orderBy, "DESC", StringComparison.OrdinalIgnoreCase);
            IEnumerable<T> sorted = property == null ? rows.OrderBy(defaultOrder)
                : descending ? rows.OrderByDescending(r => property.GetValue(r)) : rows.OrderBy(r => property.GetValue(r));
            if (pageSize > 0)
            {
                sorted = sorted.Skip(startIndex ?? 0).Take(pageSize.Value);
            }
            return sorted.ToList();
        }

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

        #region Export and import
        // The tables each export holds (the account's rows); an import writes back only the tables of its kind.
        private static readonly string[] ConfigurationTables = { "BusinessAreas", "ContractTypes", "ContractFields", "ContractFieldGroups", "ContractStatus", "ContractRole", "ContractTermTypes", "CounterpartyFields", "CustomLookups", "LegalEntities", "Currencies", "Labels", "LabelCategory", "LabelRules", "Features", "GlobalFieldConfiguration", "GlobalSettings", "ApprovalSheetTemplate", "ApprovalFieldGroups", "DocumentSettings", "RequestTypes", "Organisations", "Amendments", "Products", "Alerts" };
        private static readonly string[] CounterpartyTables = { "Counterparty", "CounterpartyContacts", "RelatedCounterparties" };
        private static readonly string[] ContractsandMetadataTables = { "Contracts", "ContractTerms", "RelatedContracts", "Milestones", "Obligations" };

        /// <summary>
        /// Writes the account's settings tables as the XML file fileName inside the zip file at zipFilePath.
        /// </summary>
        public void GetExportConfiguration(string accountID, string fileName, string zipFilePath)
        {
            ExportTables(accountID, ConfigurationTables, fileName, zipFilePath);
        }

        /// <summary>
        /// Writes the account's counterparties, their contacts and relations as the XML file fileName inside the zip file at zipFilePath.
        /// </summary>
        public void GetExportCounterparty(string accountID, string fileName, string zipFilePath)
        {
            ExportTables(accountID, CounterpartyTables, fileName, zipFilePath);
        }

        /// <summary>
        /// Writes the account's contracts with their terms, relations, milestones and obligations as the XML file fileName inside the zip file at zipFilePath.
        /// </summary>
        public void GetExportContractsandMetadata(string accountID, string fileName, string zipFilePath)
        {
            ExportTables(accountID, ContractsandMetadataTables, fileName, zipFilePath);
        }

        /// <summary>
        /// Writes the settings tables of an export (the zip file, or its XML file, at filePath) into the account.
        /// </summary>
        public void GetImportConfiguration(string accountID, string filePath)
        {
            ImportTables(accountID, ConfigurationTables, filePath);
        }

        /// <summary>
        /// Writes the counterparty tables of an export (the zip file, or its XML file, at filePath) into the account.
        /// </summary>
        public void GetImportCounterparty(string accountID, string filePath)
        {
            ImportTables(accountID, CounterpartyTables, filePath);
        }

        /// <summary>
        /// Writes the contract tables of an export (the zip file, or its XML file, at filePath) into the account.
        /// </summary>
        public void GetImportContractsandMetadata(string accountID, string filePath)
        {
            ImportTables(accountID, ContractsandMetadataTables, filePath);
        }

        /// <summary>
        /// &lt;Export&gt;&lt;Table Name&gt;&lt;Row RowKey&gt;&lt;Column Name Type&gt;value... of the account's rows, zipped. A failure throws to the caller.
        /// </summary>
        private void ExportTables(string accountID, string[] tableNames, string fileName, string zipFilePath)
        {
            if (objTableStorage == null)
            {
                objTableStorage = new TableStorageHandler();
            }
            XElement export = new XElement("Export", new XAttribute("AccountID", accountID));
            foreach (string tableName in tableNames)
            {
                XElement tableElement = new XElement("Table", new XAttribute("Name", tableName));
                CloudTable table = objTableStorage.GetTableReference(tableName);
                if (table.Exists())
                {
                    TableQuery<DynamicTableEntity> query = new TableQuery<DynamicTableEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                    foreach (DynamicTableEntity row in table.ExecuteQuery(query))
                    {
                        tableElement.Add(new XElement("Row", new XAttribute("RowKey", row.RowKey),
                            row.Properties.Where(p => p.Value.PropertyAsObject != null).Select(p => new XElement("Column", new XAttribute("Name", p.Key), new XAttribute("Type", p.Value.PropertyType), ColumnText(p.Value)))));
                    }
                }
                export.Add(tableElement);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(zipFilePath));
            using (FileStream zipStream = new FileStream(zipFilePath, FileMode.Create))
            using (ZipArchive zip = new ZipArchive(zipStream, ZipArchiveMode.Create))
            using (Stream entry = zip.CreateEntry(fileName).Open())
            {
                new XDocument(export).Save(entry);
            }
        }

        private void ImportTables(string accountID, string[] tableNames, string filePath)
        {
            if (objTableStorage == null)
            {
                objTableStorage = new TableStorageHandler();
            }
            XDocument document;
            if (string.Equals(Path.GetExtension(filePath), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                using (ZipArchive zip = new ZipArchive(File.OpenRead(filePath), ZipArchiveMode.Read))
                using (Stream entry = zip.Entries.First(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).Open())
                {
                    document = XDocument.Load(entry);
                }
            }
            else
            {
                document = XDocument.Load(filePath);
            }
            foreach (XElement tableElement in document.Root.Elements("Table").Where(t => tableNames.Contains((string)t.Attribute("Name"))))
            {
                string tableName = (string)tableElement.Attribute("Name");
                List<DynamicTableEntity> rows = tableElement.Elements("Row").Select(r =>
                {
                    DynamicTableEntity row = new DynamicTableEntity(accountID, (string)r.Attribute("RowKey"));
                    foreach (XElement column in r.Elements("Column"))
                    {
                        row.Properties[(string)column.Attribute("Name")] = ParseColumn((EdmType)Enum.Parse(typeof(EdmType), (string)column.Attribute("Type")), column.Value);
                    }
                    return row;
                }).ToList();
                objTableStorage.GetTableReference(tableName).CreateIfNotExists();
                if (rows.Count > 0 && !objTableStorage.InsertOrMergeBulk(tableName, rows, true))
                {
                    throw new InvalidOperationException("The rows of " + tableName + " were not written.");
                }
            }
        }

        private static string ColumnText(EntityProperty property)
        {
            switch (property.PropertyType)
            {
                case EdmType.Binary: return Convert.ToBase64String(property.BinaryValue);
                case EdmType.DateTime: return property.DateTime.Value.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                default: return Convert.ToString(property.PropertyAsObject, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        private static EntityProperty ParseColumn(EdmType type, string text)
        {
            System.Globalization.CultureInfo invariant = System.Globalization.CultureInfo.InvariantCulture;
            switch (type)
            {
                case EdmType.Binary: return new EntityProperty(Convert.FromBase64String(text));
                case EdmType.Boolean: return new EntityProperty(bool.Parse(text));
                case EdmType.DateTime: return new EntityProperty(DateTime.Parse(text, invariant, System.Globalization.DateTimeStyles.RoundtripKind));
                case EdmType.Double: return new EntityProperty(double.Parse(text, invariant));
                case EdmType.Guid: return new EntityProperty(Guid.Parse(text));
                case EdmType.Int32: return new EntityProperty(int.Parse(text, invariant));
                case EdmType.Int64: return new EntityProperty(long.Parse(text, invariant));
                default: return new EntityProperty(text);
            }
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
