/*
 * Stores and reads per-tenant metrics settings, summaries, components and snapshots in Azure table
 * storage, with every row partitioned by the tenant ID, and filters contract, request and
 * workflow-task entities for metrics views. The Save methods stamp the partition key, generate a
 * row key when none is set and merge-insert through the shared TableStorageHandler field. The
 * table-reading Get methods take a table reference, create the table if needed and query by
 * partition key, newest Timestamp first. AutomaticSnapShot ties these together: it reads a
 * tenant's summary, settings and components, works out date ranges with GetStartAndEndDate, groups
 * components into a nested dictionary, passes that to GenerateXMLSaveAuto to write a snapshot row,
 * and then stamps the summary's LastSnapshotDate. Methods catch their exceptions, log them through
 * the error-log field and return false, null or a partial result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Xml.Linq;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.StorageHandler;
using System.Xml.Serialization;
using System.IO;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.ErrorLogManager;

namespace Cyvivik.eContracts365.ReportManager
{
    /// <summary>
    /// Each instance owns its own error logger, table-storage handler and utility manager, created
    /// when the instance is built; the storage and logging methods re-create the first two if they
    /// find the field null, so an instance keeps working after either field is cleared.
    /// </summary>
    public class Metrics
    {
        #region Member level Variables Declarations

        /// <summary>
        /// To log the Error Message
        /// </summary>
        eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();

        /// <summary>
        /// To access the table storage
        /// </summary>
        TableStorageHandler objTableStorage = new TableStorageHandler();

        /// <summary>
        /// Used only by the three Get*Metrics methods, which load every entity of a tenant from a
        /// named table through it and then filter the result in memory with LINQ to objects.
        /// </summary>
        UtilityManager.UtilityManager objUtilityManager = new UtilityManager.UtilityManager();

        bool isPass = true;

        #endregion

        #region Public Functions Implementation

        /// <summary>
        /// To Save Metrices Setting
        /// </summary>
        /// <param name="tenantID"></param>
        /// <param name="MetricsSettingRecord"></param>
        /// <returns></returns>
        public bool SaveMetricsSetting(string tenantID, MetricsSettingEntity MetricsSettingRecord)
        {
            // Upserts one settings row for the tenant. The partition key is always overwritten
            // with tenantID, while a RowKey that is already set is kept, so saving a record that
            // was read earlier merges into that same row instead of adding a new one. Returns true
            // once MergeOrInsert returns and false after logging any exception.
            try
            {
                // Re-creates the handler if the field was cleared; the same guard opens every
                // storage method below.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                MetricsSettingRecord.PartitionKey = tenantID;
                // Null and empty RowKey both count as a new record. For example, a fresh entity
                // with RowKey "" gets a generated key and becomes a new row, while an entity that
                // already carries a RowKey is merged into the stored row with that key.
                if (MetricsSettingRecord.RowKey == null || MetricsSettingRecord.RowKey == "")
                {
                    MetricsSettingRecord.RowKey = objTableStorage.GenerateRowKey();
                }
                // The table name must match the one GetMetricsSetting and GetAllMetricsSetting
                // read from, or saved settings will not be found there.
                objTableStorage.MergeOrInsert("MetricsSettingEntity", MetricsSettingRecord, true);

                return true;

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The failing record is serialized to XML by its runtime type and attached to the
                // log entry, so the exact input that failed can be inspected afterwards.
                StringWriter strwritMetricsSettingEntitytMetricsSettingRecord = new StringWriter();
                XmlSerializer serializerSaveMetricsSetting = new XmlSerializer(MetricsSettingRecord.GetType());
                serializerSaveMetricsSetting.Serialize(strwritMetricsSettingEntitytMetricsSettingRecord, MetricsSettingRecord);
                objErrorLog.LogError(ex, "Metrics : SaveMetricsSetting", tenantID, LogPriority.Normal.ToString(), ModuleType.custommetrics.ToString(),
                    LogType.Error.ToString(), strwritMetricsSettingEntitytMetricsSettingRecord.ToString());
                return false;
            }
        }

        /// <summary>
        /// To save Metrices Summary
        /// </summary>
        /// <param name="tenantID"></param>
        /// <param name="MetricsSummaryRecord"></param>
        /// <returns></returns>
        public bool SaveMetricsSummary(string tenantID, MetricsSummary MetricsSummaryRecord)
        {
            // Same upsert rule as the settings save, against the MetricsSummary table.
            // AutomaticSnapShot calls this with a summary it has just read back, so that row's
            // RowKey is reused and the row is merged rather than duplicated.
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                MetricsSummaryRecord.PartitionKey = tenantID;

                // An empty or null RowKey gets a generated one; an existing key is left as it is
                // so the merge targets the stored row.
                if (MetricsSummaryRecord.RowKey == null || MetricsSummaryRecord.RowKey == "")
                {
                    MetricsSummaryRecord.RowKey = objTableStorage.GenerateRowKey();
                }
                objTableStorage.MergeOrInsert("MetricsSummary", MetricsSummaryRecord, true);
                return true;

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The summary that failed to save is serialized by its runtime type and logged
                // with Normal priority, the same way the settings save does.
                StringWriter strwritMetricsSummaryRecord = new StringWriter();
                XmlSerializer serializerSaveMetricsSummary = new XmlSerializer(MetricsSummaryRecord.GetType());
                serializerSaveMetricsSummary.Serialize(strwritMetricsSummaryRecord, MetricsSummaryRecord);
                objErrorLog.LogError(ex, "Metrics : SaveMetricsSummary", tenantID, LogPriority.Normal.ToString(), ModuleType.custommetrics.ToString(),
                    LogType.Error.ToString(), strwritMetricsSummaryRecord.ToString());
                return false;
            }
        }

        /// <summary>
        /// to Get Metrics Summary
        /// </summary>
        /// <param name="tenantID"></param>
        /// <returns></returns>
        public IEnumerable<MetricsSummary> GetMetricsSummary(string tenantID)
        {
            // Stays null only when an exception occurs before the query is built; a tenant with no
            // summary rows yields an empty sequence, not null.
            IEnumerable<MetricsSummary> TResults = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // Creating the table on first use lets a brand-new tenant read back an empty
                // result instead of failing on a missing table.
                CloudTable cTable = objTableStorage.GetTableReference("MetricsSummary");
                cTable.CreateIfNotExists();

                TableQuery<MetricsSummary> cQuery = new TableQuery<MetricsSummary>().Where(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID));

                // Sorted newest Timestamp first, so callers such as AutomaticSnapShot treat
                // FirstOrDefault as the current summary. OrderByDescending defers execution, so
                // the table query is only sent when the caller enumerates the returned sequence.
                TResults = cTable.ExecuteQuery(cQuery).OrderByDescending(a => a.Timestamp);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "Metrics : GetMetricsSummary", tenantID, LogPriority.High.ToString(), ModuleType.custommetrics.ToString(),
                    LogType.Error.ToString(), new string[] { });
            }
            return TResults;
        }

        /// <summary>
        /// To Get Metrices Setting
        /// </summary>
        /// <param name="tenantID"></param>
        /// <returns></returns>
        public MetricsSettingEntity GetMetricsSetting(string tenantID, string MaticsType)
        {
            // Finds one settings row by tenant and MetricsType. When several rows share that type,
            // the one with the newest Timestamp wins; null comes back when none match or the query
            // throws.
            MetricsSettingEntity TResult = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable cTable = objTableStorage.GetTableReference("MetricsSettingEntity");
                cTable.CreateIfNotExists();

                // Both conditions are joined with And into one filter string, so the storage
                // service itself narrows the rows to this tenant's partition and the given
                // MetricsType before the newest is picked.
                string cFilter = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), TableOperators.And,
                    TableQuery.GenerateFilterCondition("MetricsType", QueryComparisons.Equal, MaticsType));

                TableQuery<MetricsSettingEntity> cQuery = new TableQuery<MetricsSettingEntity>().Where(cFilter);

                TResult = cTable.ExecuteQuery(cQuery).OrderByDescending(a => a.Timestamp).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "Metrics : GetMetricsSetting", tenantID, LogPriority.High.ToString(), ModuleType.custommetrics.ToString(),
                    LogType.Error.ToString(), new string[] { MaticsType });
            }

            return TResult;
        }

        /// <summary>
        /// TO Get All Metrices setting
        /// </summary>
        /// <param name="tenantID"></param>
        /// <returns></returns>
        public IEnumerable<MetricsSettingEntity> GetAllMetricsSetting(string tenantID)
        {
            // Returns every settings row of the tenant, one per saved MetricsType record, newest
            // first; AutomaticSnapShot relies on this list to decide which metrics types and
            // components take part in a snapshot.
            IEnumerable<MetricsSettingEntity> TResult = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable cTable = objTableStorage.GetTableReference("MetricsSettingEntity");
                cTable.CreateIfNotExists();
                string cFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);

                TableQuery<MetricsSettingEntity> cQuery = new TableQuery<MetricsSettingEntity>().Where(cFilter);

                // Deferred like the other Get methods: the query runs when the sequence is
                // enumerated, and each enumeration sends it again.
                TResult = cTable.ExecuteQuery(cQuery).OrderByDescending(a => a.Timestamp);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "Metrics : GetAllMetricsSetting", tenantID, LogPriority.High.ToString(), ModuleType.custommetrics.ToString(),
                    LogType.Error.ToString(), new string[] { });
            }

            return TResult;
        }

        /// <summary>
        /// To Save Component
        /// </summary>
        /// <param name="tenantID"></param>
        /// <param name="metricComponent"></param>
        /// <returns></returns>
        public bool SaveComponent(string tenantID, MetricsComponents metricComponent)
        {
            // Upserts a component keyed by tenant and ComponentName rather than by RowKey. The
            // newest stored row with the same name is looked up first; when found, only
            // ComponentName, NoOfResults and HelpText are copied onto it before merging, so its
            // other stored properties stay as they were.
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // GetComponentByComponentName logs and returns null on failure as well as on no
                // match, and either case sends this method down the insert path.
                MetricsComponents metricComponentData = GetComponentByComponentName(tenantID, metricComponent.ComponentName);
                metricComponent.PartitionKey = tenantID;

                if (metricComponentData == null)
                {
                    // A new row always gets a generated RowKey, replacing any RowKey the caller
                    // set on metricComponent.
                    metricComponent.RowKey = objTableStorage.GenerateRowKey();
                    objTableStorage.MergeOrInsert("MetricsComponents", metricComponent, true);
                }

                else
                {
                    // The stored entity, not the incoming one, is written back, so its RowKey and
                    // the properties not copied here go into the merge unchanged.
                    metricComponentData.ComponentName = metricComponent.ComponentName;
                    metricComponentData.NoOfResults = metricComponent.NoOfResults;
                    metricComponentData.HelpText = metricComponent.HelpText;
                    objTableStorage.MergeOrInsert("MetricsComponents", metricComponentData, true);

                }
                return true;

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The incoming component, not the stored one, is serialized into the log entry.
                StringWriter strwritmetricComponent = new StringWriter();
                XmlSerializer serializerSaveComponentbyMetric = new XmlSerializer(metricComponent.GetType());
                serializerSaveComponentbyMetric.Serialize(strwritmetricComponent, metricComponent);
                objErrorLog.LogError(ex, "Metrics : SaveComponent", tenantID, LogPriority.Normal.ToString(), ModuleType.custommetrics.ToString(),
                    LogType.Error.ToString(), strwritmetricComponent.ToString());
                return false;
            }
        }

        /// <summary>
        /// To save Component Metrics By Metric
        /// </summary>
        /// <param name="tenantID"></param>
        /// <param name="metricComponent"></param>
        /// <returns></returns>
        public bool SaveComponentbyMetric(string tenantID, MetricsComponents metricComponent)
        {
            // Same lookup-by-name upsert as SaveComponent but with a different set of copied
            // fields: HelpText, ThresholdParameter, ThresholdSettings, NoOfResults and
            // ComponentTitle. ComponentName is not copied because the stored row was found by that
            // very name.
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // A null result, from no match or from a failed lookup, means the incoming
                // component is inserted as a new row.
                MetricsComponents metricComponentData = GetComponentByComponentName(tenantID, metricComponent.ComponentName);
                metricComponent.PartitionKey = tenantID;

                if (metricComponentData == null)
                {
                    metricComponent.RowKey = objTableStorage.GenerateRowKey();
                    objTableStorage.MergeOrInsert("MetricsComponents", metricComponent, true);
                }

                else
                {
                    // Only these five fields overwrite the stored row; anything else, such as
                    // FilterOption, keeps its stored value through the merge.
                    metricComponentData.HelpText = metricComponent.HelpText;
                    metricComponentData.ThresholdParameter = metricComponent.ThresholdParameter;
                    metricComponentData.ThresholdSettings = metricComponent.ThresholdSettings;
                    metricComponentData.NoOfResults = metricComponent.NoOfResults;
                    metricComponentData.ComponentTitle = metricComponent.ComponentTitle;
                    objTableStorage.MergeOrInsert("MetricsComponents", metricComponentData, true);

                }
                return true;

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter strwritmetricComponent = new StringWriter();
                XmlSerializer serializerSaveComponentbyMetric = new XmlSerializer(metricComponent.GetType());
                serializerSaveComponentbyMetric.Serialize(strwritmetricComponent, metricComponent);
                objErrorLog.LogError(ex, "Metrics : SaveComponentbyMetric", tenantID, LogPriority.Normal.ToString(), ModuleType.custommetrics.ToString(),
                    LogType.Error.ToString(), strwritmetricComponent.ToString());
                return false;
            }
        }

        /// <summary>
        /// To Get Contracts Metrics
        /// </summary>
        /// <param name="tenantID"></param>
        /// <param name="isFinalized"></param>
        /// <param name="contractArea"></param>
        /// <param name="businessArea"></param>
        /// <returns></returns>
        public IEnumerable<ContractsEntity> GetContractsMetrics(string tenantID, bool? isFinalized, string contractArea, string businessArea, string userName)
        {
            // Loads all of the tenant's contracts and narrows them in stages: recycle-bin and
            // draft rows out, an optional finalized filter, then at most one of the business-area,
            // contract-area or user filters. The Where calls are deferred, so the lambdas run only
            // when the caller enumerates; null comes back only if loading throws.
            IEnumerable<ContractsEntity> TResult = null;

            try
            {
                TResult = objUtilityManager.GetEntitiesByAccountID<ContractsEntity>(tenantID, "Contracts");
                // A null InRecycleBin or IsDraft counts as not "Yes", so such rows are kept.
                TResult = TResult.Where(x => x.InRecycleBin != "Yes" && x.IsDraft != "Yes").Select(x => x);

                // Three-way switch: null leaves finalized state unfiltered, true keeps only
                // IsFinalized "Yes", and false keeps every other value, including null or empty.
                if (isFinalized != null)
                {
                    if (isFinalized == true)
                        TResult = TResult.Where(x => x.IsFinalized == "Yes").Select(x => x);
                    else TResult = TResult.Where(x => x.IsFinalized != "Yes").Select(x => x);
                }

                // Only one narrowing filter applies, tested in the order businessArea,
                // contractArea, userName. For example, a non-empty businessArea together with a
                // userName filters by BusinessAreaPath alone and ignores the user.
                if (!string.IsNullOrEmpty(businessArea))
                {
                    TResult = TResult.Where(x => x.BusinessAreaPath == businessArea).Select(x => x);
                }
                else if (!string.IsNullOrEmpty(contractArea))
                {
                    TResult = TResult.Where(x => x.ContractArea == contractArea).Select(x => x);
                }

                else if (!string.IsNullOrEmpty(userName))
                {
                    // Each role field is lowercased, trimmed, split on ';' and each entry trimmed,
                    // then compared exactly with the lowercased userName. For example,
                    // ContractManagers "Ann Lee; Bob" becomes ["ann lee", "bob"], so userName
                    // "Bob" matches, while "Ann" does not because whole entries are compared. A
                    // match in any one of the seven fields keeps the contract.
                    TResult = TResult.Where(c => c.InRecycleBin != "Yes" &&
                        (c.ContractManagers.ToLower().Trim().Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                        c.BusinessOwners.ToLower().Trim().Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                        c.CreatedBy.ToLower().Trim().Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                        c.Approvers.ToLower().Trim().Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                        c.Reviewers.ToLower().Trim().Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                        c.ContractRoleUsers.ToLower().Trim().Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                        c.Signees.ToLower().Trim().Split(';').Select(x => x.Trim()).Contains(userName.ToLower()))
                    );
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The log receives the finalized flag and both area filters as context strings.
                objErrorLog.LogError(ex, "Metrics : GetContractsMetrics", tenantID, LogPriority.High.ToString(), ModuleType.custommetrics.ToString(),
                    LogType.Error.ToString(), new string[] { Convert.ToString(isFinalized), contractArea, businessArea });
            }

            return TResult;
        }

        /// <summary>
        /// To Get Request Metrics
        /// </summary>
        /// <param name="tenantID"></param>
        /// <param name="contractArea"></param>
        /// <param name="businessArea"></param>
        /// <returns></returns>
        public IEnumerable<RequestEntity> GetRequestMetrics(string tenantID, string contractArea, string businessArea, string userName)
        {
            // Same staged filtering as GetContractsMetrics for requests, without the finalized
            // switch; the user match checks AssignedTo, CreatedBy, Approvers, Reviewers,
            // RequestCollaborators and Requestor.
            IEnumerable<RequestEntity> TResult = null;

            try
            {
                TResult = objUtilityManager.GetEntitiesByAccountID<RequestEntity>(tenantID, "Requests");
                // Recycle-bin and draft requests are dropped before any other filter; null flags
                // count as not "Yes" and are kept.
                TResult = TResult.Where(x => x.InRecycleBin != "Yes" && x.IsDraft != "Yes").Select(x => x);

                // As with contracts, businessArea takes precedence over contractArea, which takes
                // precedence over userName; only the first non-empty one is applied.
                if (!string.IsNullOrEmpty(businessArea))
                {
                    TResult = TResult.Where(x => x.BusinessAreaPath == businessArea).Select(x => x);
                }
                else if (!string.IsNullOrEmpty(contractArea))
                {
                    TResult = TResult.Where(x => x.ContractArea == contractArea).Select(x => x);
                }

                else if (!string.IsNullOrEmpty(userName))
                {
                    // Entries are split on ';' and trimmed one by one, then compared with the
                    // lowercased userName. RequestCollaborators skips the outer Trim, but since
                    // every split entry is trimmed, a list such as " Ann; Bob " still yields "ann"
                    // and "bob".
                    TResult = TResult.Where(c => c.InRecycleBin != "Yes" &&
                        (c.AssignedTo.ToLower().Trim().Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                        c.CreatedBy.ToLower().Trim().Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                        c.Approvers.ToLower().Trim().Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                        c.Reviewers.ToLower().Trim().Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                        c.RequestCollaborators.ToLower().Split(';').Select(x => x.Trim()).Contains(userName.ToLower()) ||
                        c.Requestor.ToLower().Trim().Split(';').Select(x => x.Trim()).Contains(userName.ToLower()))
                    );
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "Metrics : GetRequestMetrics", tenantID, LogPriority.High.ToString(), ModuleType.custommetrics.ToString(),
                    LogType.Error.ToString(), new string[] { contractArea, businessArea });
            }

            return TResult;
        }

        /// <summary>
        /// To Get Work Flow Metrics
        /// </summary>
        /// <param name="tenantID"></param>
        /// <param name="contractArea"></param>
        /// <param name="businessArea"></param>
        /// <returns></returns>
        public IEnumerable<WorkflowTaskEntity> GetWorkFlowMetrics(string tenantID, string contractArea, string businessArea, string userName)
        {
            // Loads all workflow tasks of the tenant. Unlike contracts and requests, no
            // recycle-bin or draft filtering is done, and the user filter looks only at AssignTo.
            IEnumerable<WorkflowTaskEntity> TResult = null;

            try
            {
                TResult = objUtilityManager.GetEntitiesByAccountID<WorkflowTaskEntity>(tenantID, "WorkflowTasks");

                // The same precedence as the other metrics methods: business area first, then
                // contract area, then user name.
                if (!string.IsNullOrEmpty(businessArea))
                {
                    TResult = TResult.Where(x => x.BusinessAreaPath == businessArea).Select(x => x);
                }
                else if (!string.IsNullOrEmpty(contractArea))
                {
                    TResult = TResult.Where(x => x.ContractArea == contractArea).Select(x => x);
                }
                else if (!string.IsNullOrEmpty(userName))
                {
                    // For example, AssignTo "Ann; BOB" splits into ["ann", "bob"], so userName
                    // "Bob" matches because both sides are lowercased.
                    TResult = TResult.Where(x => x.AssignTo.ToLower().Trim().Split(';').Select(y => y.Trim()).Contains(userName.ToLower())).Select(x => x);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "Metrics : GetWorkFlowMetrics", tenantID, LogPriority.High.ToString(), ModuleType.custommetrics.ToString(),
                    LogType.Error.ToString(), new string[] { contractArea, businessArea });
            }

            return TResult;
        }

        /// <summary>
        /// To Get Component By Component Name
        /// </summary>
        /// <param name="tenantID"></param>
        /// <param name="componentName"></param>
        /// <returns></returns>
        public MetricsComponents GetComponentByComponentName(string tenantID, string componentName)
        {
            // Looks up a component by tenant and exact ComponentName, taking the newest by
            // Timestamp when several rows share the name. Both save methods use this as their
            // duplicate check, so its null result decides between update and insert.
            MetricsComponents TResult = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable cTable = objTableStorage.GetTableReference("MetricsComponents");
                cTable.CreateIfNotExists();
                // The match is an exact, case-sensitive string comparison done by the table
                // service, so "Status" and "status" are different components.
                string cFilter = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), TableOperators.And,
                    TableQuery.GenerateFilterCondition("ComponentName", QueryComparisons.Equal, componentName));

                TableQuery<MetricsComponents> cQuery = new TableQuery<MetricsComponents>().Where(cFilter);
                TResult = cTable.ExecuteQuery(cQuery).OrderByDescending(a => a.Timestamp).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "Metrics : GetComponentByComponentName", tenantID, LogPriority.High.ToString(), ModuleType.custommetrics.ToString(),
                    LogType.Error.ToString(), new string[] { componentName });
            }

            return TResult;
        }

        /// <summary>
        /// To Get All Metrices Component
        /// </summary>
        /// <param name="tenantID"></param>
        /// <returns></returns>
        public IEnumerable<MetricsComponents> GetAllComponent(string tenantID)
        {
            // Returns every component row of the tenant, newest first; AutomaticSnapShot picks the
            // first row per name from this order, so the newest row for a name is the one used.
            IEnumerable<MetricsComponents> TResult = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable cTable = objTableStorage.GetTableReference("MetricsComponents");
                cTable.CreateIfNotExists();

                TableQuery<MetricsComponents> cQuery = new TableQuery<MetricsComponents>().Where(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID));

                // Deferred like the other Get methods; enumerating the sequence sends the query.
                TResult = cTable.ExecuteQuery(cQuery).OrderByDescending(a => a.Timestamp);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "Metrics : GetAllComponent", tenantID, LogPriority.High.ToString(), ModuleType.custommetrics.ToString(),
                    LogType.Error.ToString(), new string[] { });
            }

            return TResult;
        }

        /// <summary>
        /// To Save MetricsSnapShots
        /// </summary>
        /// <param name="tenantID"></param>
        /// <param name="MetricsSnapshotsRecord"></param>
        /// <returns></returns>
        public bool SaveMetricsSnapshots(string tenantID, MetricsSnapshots MetricsSnapshotsRecord)
        {
            // Upserts a snapshot row. Unlike the other save methods, PartitionKey is assigned only
            // together with a new RowKey, so a record that already has a RowKey is merged under
            // whatever PartitionKey it already carries.
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                if (MetricsSnapshotsRecord.RowKey == null || MetricsSnapshotsRecord.RowKey == "")
                {
                    MetricsSnapshotsRecord.PartitionKey = tenantID;
                    MetricsSnapshotsRecord.RowKey = objTableStorage.GenerateRowKey();
                }
                // GenerateXMLSaveAuto always passes a new record here, so automatic snapshots
                // always take the generated-key branch above.
                objTableStorage.MergeOrInsert("MetricsSnapshots", MetricsSnapshotsRecord, true);
                return true;

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The snapshot record, including its XML payload, is serialized into the log entry
                // when the save fails.
                StringWriter strwritMetricsSnapshotsRecord = new StringWriter();
                XmlSerializer serializerSaveMetricsSnapshots = new XmlSerializer(MetricsSnapshotsRecord.GetType());
                serializerSaveMetricsSnapshots.Serialize(strwritMetricsSnapshotsRecord, MetricsSnapshotsRecord);
                objErrorLog.LogError(ex, "Metrics : SaveMetricsSnapshots", tenantID, LogPriority.Normal.ToString(), ModuleType.custommetrics.ToString(),
                    LogType.Error.ToString(), strwritMetricsSnapshotsRecord.ToString());
                return false;
            }
        }

        /// <summary>
        /// To Get Metrics SnapShots
        /// </summary>
        /// <param name="tenantID"></param>
        /// <returns></returns>
        public IEnumerable<MetricsSnapshots> GetMetricsSnapshots(string tenantID)
        {
            // Returns all snapshots of the tenant, manual and automatic alike, newest Timestamp
            // first.
            IEnumerable<MetricsSnapshots> TResults = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable cTable = objTableStorage.GetTableReference("MetricsSnapshots");
                cTable.CreateIfNotExists();

                TableQuery<MetricsSnapshots> cQuery = new TableQuery<MetricsSnapshots>().Where(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID));

                TResults = cTable.ExecuteQuery(cQuery).OrderByDescending(a => a.Timestamp);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "Metrics : GetMetricsSnapshots", tenantID, LogPriority.High.ToString(), ModuleType.custommetrics.ToString(),
                    LogType.Error.ToString(), new string[] { });
            }
            return TResults;
        }

        public bool AutomaticSnapShot(string accountid, string UserName)
        {
            bool isAutomaticSnapComplete = false;
            // When accountid is the literal text "{accountid}", nothing is read or written and the
            // initial false is returned.
            if (accountid != "{accountid}")
            {
                try
                {
                    // Reads go through a separate Metrics instance with its own handlers;
                    // GenerateXMLSaveAuto later runs on this instance.
                    Metrics objMetrics = new Metrics();
                    // The newest summary row, or null when the tenant has none; null later means
                    // no Summary Metrics group and a default interval of "7".
                    var metricsSummary = objMetrics.GetMetricsSummary(accountid).FirstOrDefault();

                    IEnumerable<MetricsSettingEntity> metricsSettings = objMetrics.GetAllMetricsSetting(accountid);


                    IEnumerable<MetricsComponents> metricsComponents = objMetrics.GetAllComponent(accountid);

                    // Maps each non-financial MetricsType to the StartDate/EndDate pair from
                    // GetStartAndEndDate for its SnapshotReportingperiod.
                    Dictionary<string, Dictionary<string, string>> FilteredDatewiseSnapshots = new Dictionary<string, Dictionary<string, string>>();
                    // Nested as metrics group name, then component name, then section name
                    // ("Extra"), then setting name and value; GenerateXMLSaveAuto walks exactly
                    // this shape.
                    Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, string>>>> FilteredGraphDicList = new Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, string>>>>();
                    List<string> metricstypelist = new List<string>();
                    metricstypelist = metricsSettings.Where(x => x.MetricsType != "Financial Metrics").Select(x => x.MetricsType).ToList();
                    // Dictionary.Add throws on a repeated key, so two settings rows with the same
                    // MetricsType send the whole run into the catch below. With unique types, the
                    // Where(...).FirstOrDefault() lookup returns the same row as met.
                    foreach (var met in metricsSettings)
                    {
                        if (met.MetricsType != "Financial Metrics")
                        {
                            FilteredDatewiseSnapshots.Add(met.MetricsType, GetStartAndEndDate(metricsSettings.Where(x => x.MetricsType == met.MetricsType).FirstOrDefault().SnapshotReportingperiod.ToString()));
                        }
                    }

                    List<string> metricsComponenttypelist = new List<string>();
                    List<string> allComponentlist = new List<string>();
                    Dictionary<string, List<string>> metricsTypeIndividualComponentList = new Dictionary<string, List<string>>();
                    // Builds one component-name list per non-financial metrics type, plus
                    // allComponentlist, which holds each name once across every type.
                    foreach (var met in metricsSettings)
                    {
                        if (met.MetricsType != "Financial Metrics")
                        {
                            string MetricsComponents = met.Components;
                            List<string> componentlist = new List<string>();
                            XDocument doc = new XDocument();
                            // Components must be well-formed XML, and each Component element needs
                            // Left and Right children. Their values are joined with ';' and split
                            // again, so either side may itself carry a ';'-separated list.
                            doc = XDocument.Parse(MetricsComponents);
                            // For example, one element with Left "A" and Right "B;C" and another
                            // with Left "D" and an empty Right give "A;B;C" and "D;", joined as
                            // "A;B;C;D;", which splits into A, B, C, D once the trailing empty
                            // entry is skipped.
                            IEnumerable<string> components = doc.Descendants("Component").Select(x => x.Element("Left").Value + ";" + x.Element("Right").Value);
                            if (components.Count() != 0)
                            {
                                string componentvalue = string.Join(";", components);
                                List<string> MetricsComponentsList = componentvalue.Split(';').ToList();
                                foreach (string comp in MetricsComponentsList)
                                {
                                    if (!string.IsNullOrEmpty(comp))
                                    {
                                        componentlist.Add(comp);
                                        // The per-type list keeps a name every time it appears,
                                        // while allComponentlist keeps it once, so each component
                                        // is processed only once below.
                                        if (!allComponentlist.Contains(comp))
                                            allComponentlist.Add(comp);

                                    }
                                }
                            }
                            metricsTypeIndividualComponentList.Add(met.MetricsType, componentlist);
                        }
                    }
                    // With a summary present, its Summary string is parsed into a "Summary
                    // Metrics" list, and those names are also merged into allComponentlist.
                    if (metricsSummary != null)
                    {
                        metricstypelist.Add("Summary Metrics");
                        string SummaryMetricsComponent = metricsSummary.Summary;
                        // Items are separated by ';', and only the part after the first ':' is
                        // used, split on ','. For example, "G1:A,B;G2:C;Loose" gives A, B and C:
                        // "Loose" has no ':' and is ignored, and in "G1:x:y" only x would be
                        // taken.
                        List<string> SummaryComponentList = SummaryMetricsComponent.Split(';').ToList();
                        List<string> tempsummarycomponent = new List<string>();
                        foreach (string item in SummaryComponentList)
                        {
                            string[] component = item.Split(':');
                            if (component.Count() > 1)
                            {
                                string[] miniComponent = component[1].Split(',');
                                foreach (string tempcom in miniComponent)
                                {
                                    if (!string.IsNullOrEmpty(tempcom))
                                    {
                                        tempsummarycomponent.Add(tempcom);
                                        if (!allComponentlist.Contains(tempcom)) allComponentlist.Add(tempcom);
                                    }
                                }
                            }
                        }
                        metricsTypeIndividualComponentList.Add("Summary Metrics", tempsummarycomponent);
                    }

                    // Names with no matching MetricsComponents row are skipped entirely; for the
                    // rest, the first match in the newest-first list is used.
                    foreach (string c in allComponentlist)
                    {
                        Dictionary<string, Dictionary<string, string>> FilteredGraphDic = new Dictionary<string, Dictionary<string, string>>();
                        var component = metricsComponents.Where(x => x.ComponentName == c).FirstOrDefault();
                        if (component != null)
                        {
                            // Only the part before the first ';' is read. For example,
                            // FilterOption "P:Q;R:S" gives filterType "P" and chartType "Q". Split
                            // always returns at least one element, so an empty FilterOption gives
                            // filterType "" and chartType "BarSepLegend".
                            var filterOption = component.FilterOption.Split(';').FirstOrDefault().Split(':');
                            // Takes the first non-summary type whose list contains the name.
                            // FirstOrDefault over KeyValuePair values yields a default pair with a
                            // null Key when none match, which the next line turns into "Status
                            // Metrics", so a component named only in the summary string still gets
                            // a Status entry.
                            string compType = metricsTypeIndividualComponentList.Where(x => x.Value.Contains(c) && x.Key != "Summary Metrics").FirstOrDefault().Key;
                            compType = compType != null ? compType : "Status Metrics";
                            string componentName = component.ComponentName;
                            string filterType = filterOption.Count() > 0 ? filterOption[0] : "OverAll";
                            string chartType = filterOption.Count() > 1 ? filterOption[1] : "BarSepLegend";
                            // An empty NoOfResults means 4; a non-numeric value makes
                            // Convert.ToInt32 throw and ends the run in the catch.
                            int NoOfResults = string.IsNullOrEmpty(component.NoOfResults) ? 4 : Convert.ToInt32(component.NoOfResults);
                            // Only Status, Productivity and Renewal/Expiration components get an
                            // "Extra" section; a component of any other type keeps an empty
                            // FilteredGraphDic and appears in the XML with its name only.
                            if (compType == "Status Metrics")
                            {
                                // When the type has no date range, for example a component
                                // defaulted to Status while no Status settings row exists,
                                // StartDate falls back to now and EndDate to now plus six days,
                                // matching the default branch of GetStartAndEndDate.
                                Dictionary<string, string> currentGraphDates = FilteredDatewiseSnapshots.ContainsKey(compType) ? FilteredDatewiseSnapshots[compType] : null;
                                // The group dictionary is created for the first component of a
                                // type and reused for later ones. dictCompColList.Add would throw
                                // on a repeated component name, which the distinct
                                // allComponentlist prevents.
                                if (FilteredGraphDicList.ContainsKey("Status Metrics"))
                                {
                                    Dictionary<string, Dictionary<string, Dictionary<string, string>>> dictCompColList = FilteredGraphDicList["Status Metrics"];
                                    Dictionary<string, string> dictExtraInfo = new Dictionary<string, string>();
                                    dictExtraInfo.Add("MetricsName", "Status");
                                    dictExtraInfo.Add("MetricsUrl", "StatusMetrics");
                                    dictExtraInfo.Add("FilterType", filterType);
                                    dictExtraInfo.Add("ChartType", chartType);
                                    dictExtraInfo.Add("StartDate", currentGraphDates == null ? (DateTime.UtcNow).ToString() : currentGraphDates.ContainsKey("StartDate") ? currentGraphDates["StartDate"] : (DateTime.UtcNow).ToString());
                                    dictExtraInfo.Add("EndDate", currentGraphDates == null ? (DateTime.UtcNow.AddDays(6)).ToString() : currentGraphDates.ContainsKey("EndDate") ? currentGraphDates["EndDate"] : (DateTime.UtcNow.AddDays(6)).ToString());
                                    dictExtraInfo.Add("NoOfResults", NoOfResults.ToString());
                                    FilteredGraphDic.Add("Extra", dictExtraInfo);
                                    dictCompColList.Add(componentName, FilteredGraphDic);
                                    FilteredGraphDicList["Status Metrics"] = dictCompColList;

                                }
                                else
                                {
                                    Dictionary<string, Dictionary<string, Dictionary<string, string>>> dictCompColList = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
                                    Dictionary<string, string> dictExtraInfo = new Dictionary<string, string>();
                                    dictExtraInfo.Add("MetricsName", "Status");
                                    dictExtraInfo.Add("MetricsUrl", "StatusMetrics");
                                    dictExtraInfo.Add("FilterType", filterType);
                                    dictExtraInfo.Add("ChartType", chartType);
                                    dictExtraInfo.Add("StartDate", currentGraphDates == null ? (DateTime.UtcNow).ToString() : currentGraphDates.ContainsKey("StartDate") ? currentGraphDates["StartDate"] : (DateTime.UtcNow).ToString());
                                    dictExtraInfo.Add("EndDate", currentGraphDates == null ? (DateTime.UtcNow.AddDays(6)).ToString() : currentGraphDates.ContainsKey("EndDate") ? currentGraphDates["EndDate"] : (DateTime.UtcNow.AddDays(6)).ToString());
                                    dictExtraInfo.Add("NoOfResults", NoOfResults.ToString());
                                    FilteredGraphDic.Add("Extra", dictExtraInfo);
                                    dictCompColList.Add(componentName, FilteredGraphDic);
                                    FilteredGraphDicList.Add("Status Metrics", dictCompColList);
                                }
                            }
                            else if (compType == "Productivity Metrics")
                            {
                                // Same construction for productivity components, labelled
                                // "Productivity" with URL "ProductivityMetrics" and dated by the
                                // Productivity Metrics range.
                                Dictionary<string, string> currentGraphDates = FilteredDatewiseSnapshots.ContainsKey(compType) ? FilteredDatewiseSnapshots[compType] : null;
                                if (FilteredGraphDicList.ContainsKey("Productivity Metrics"))
                                {
                                    Dictionary<string, Dictionary<string, Dictionary<string, string>>> dictCompColList = FilteredGraphDicList["Productivity Metrics"];
                                    Dictionary<string, string> dictExtraInfo = new Dictionary<string, string>();
                                    dictExtraInfo.Add("MetricsName", "Productivity");
                                    dictExtraInfo.Add("MetricsUrl", "ProductivityMetrics");
                                    dictExtraInfo.Add("FilterType", filterType);
                                    dictExtraInfo.Add("ChartType", chartType);
                                    dictExtraInfo.Add("StartDate", currentGraphDates == null ? (DateTime.UtcNow).ToString() : currentGraphDates.ContainsKey("StartDate") ? currentGraphDates["StartDate"] : (DateTime.UtcNow).ToString());
                                    dictExtraInfo.Add("EndDate", currentGraphDates == null ? (DateTime.UtcNow.AddDays(6)).ToString() : currentGraphDates.ContainsKey("EndDate") ? currentGraphDates["EndDate"] : (DateTime.UtcNow.AddDays(6)).ToString());
                                    dictExtraInfo.Add("NoOfResults", NoOfResults.ToString());
                                    FilteredGraphDic.Add("Extra", dictExtraInfo);
                                    dictCompColList.Add(componentName, FilteredGraphDic);
                                    FilteredGraphDicList["Productivity Metrics"] = dictCompColList;
                                }
                                else
                                {
                                    Dictionary<string, Dictionary<string, Dictionary<string, string>>> dictCompColList = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
                                    Dictionary<string, string> dictExtraInfo = new Dictionary<string, string>();
                                    dictExtraInfo.Add("MetricsName", "Productivity");
                                    dictExtraInfo.Add("MetricsUrl", "ProductivityMetrics");
                                    dictExtraInfo.Add("FilterType", filterType);
                                    dictExtraInfo.Add("ChartType", chartType);
                                    dictExtraInfo.Add("StartDate", currentGraphDates == null ? (DateTime.UtcNow).ToString() : currentGraphDates.ContainsKey("StartDate") ? currentGraphDates["StartDate"] : (DateTime.UtcNow).ToString());
                                    dictExtraInfo.Add("EndDate", currentGraphDates == null ? (DateTime.UtcNow.AddDays(6)).ToString() : currentGraphDates.ContainsKey("EndDate") ? currentGraphDates["EndDate"] : (DateTime.UtcNow.AddDays(6)).ToString());
                                    dictExtraInfo.Add("NoOfResults", NoOfResults.ToString());
                                    FilteredGraphDic.Add("Extra", dictExtraInfo);
                                    dictCompColList.Add(componentName, FilteredGraphDic);
                                    FilteredGraphDicList.Add("Productivity Metrics", dictCompColList);
                                }

                            }
                            else if (compType == "Renewal/Expiration Metrics")
                            {
                                // Same construction for renewal and expiration components,
                                // labelled "Renewal" with URL "RenewalMetrics" and dated by the
                                // Renewal/Expiration Metrics range.
                                Dictionary<string, string> currentGraphDates = FilteredDatewiseSnapshots.ContainsKey(compType) ? FilteredDatewiseSnapshots[compType] : null;
                                if (FilteredGraphDicList.ContainsKey("Renewal/Expiration Metrics"))
                                {
                                    Dictionary<string, Dictionary<string, Dictionary<string, string>>> dictCompColList = FilteredGraphDicList["Renewal/Expiration Metrics"];
                                    Dictionary<string, string> dictExtraInfo = new Dictionary<string, string>();
                                    dictExtraInfo.Add("MetricsName", "Renewal");
                                    dictExtraInfo.Add("MetricsUrl", "RenewalMetrics");
                                    dictExtraInfo.Add("FilterType", filterType);
                                    dictExtraInfo.Add("ChartType", chartType);
                                    dictExtraInfo.Add("StartDate", currentGraphDates == null ? (DateTime.UtcNow).ToString() : currentGraphDates.ContainsKey("StartDate") ? currentGraphDates["StartDate"] : (DateTime.UtcNow).ToString());
                                    dictExtraInfo.Add("EndDate", currentGraphDates == null ? (DateTime.UtcNow.AddDays(6)).ToString() : currentGraphDates.ContainsKey("EndDate") ? currentGraphDates["EndDate"] : (DateTime.UtcNow.AddDays(6)).ToString());
                                    dictExtraInfo.Add("NoOfResults", NoOfResults.ToString());
                                    FilteredGraphDic.Add("Extra", dictExtraInfo);
                                    dictCompColList.Add(componentName, FilteredGraphDic);
                                    FilteredGraphDicList["Renewal/Expiration Metrics"] = dictCompColList;
                                }
                                else
                                {
                                    Dictionary<string, Dictionary<string, Dictionary<string, string>>> dictCompColList = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
                                    Dictionary<string, string> dictExtraInfo = new Dictionary<string, string>();
                                    dictExtraInfo.Add("MetricsName", "Renewal");
                                    dictExtraInfo.Add("MetricsUrl", "RenewalMetrics");
                                    dictExtraInfo.Add("FilterType", filterType);
                                    dictExtraInfo.Add("ChartType", chartType);
                                    dictExtraInfo.Add("StartDate", currentGraphDates == null ? (DateTime.UtcNow).ToString() : currentGraphDates.ContainsKey("StartDate") ? currentGraphDates["StartDate"] : (DateTime.UtcNow).ToString());
                                    dictExtraInfo.Add("EndDate", currentGraphDates == null ? (DateTime.UtcNow.AddDays(6)).ToString() : currentGraphDates.ContainsKey("EndDate") ? currentGraphDates["EndDate"] : (DateTime.UtcNow.AddDays(6)).ToString());
                                    dictExtraInfo.Add("NoOfResults", NoOfResults.ToString());
                                    FilteredGraphDic.Add("Extra", dictExtraInfo);
                                    dictCompColList.Add(componentName, FilteredGraphDic);
                                    FilteredGraphDicList.Add("Renewal/Expiration Metrics", dictCompColList);
                                }
                            }
                            // A component named in the summary string is also listed under
                            // "Summary Metrics", sharing the same FilteredGraphDic object as its
                            // type group. For example, a component in both a Status setting and
                            // the summary appears under both groups in the XML with identical
                            // settings.
                            string sumCompType = metricsTypeIndividualComponentList.Where(x => x.Value.Contains(c) && x.Key == "Summary Metrics").FirstOrDefault().Key;
                            if (sumCompType != null)
                            {
                                if (FilteredGraphDicList.ContainsKey("Summary Metrics"))
                                {
                                    Dictionary<string, Dictionary<string, Dictionary<string, string>>> dictCompColList = FilteredGraphDicList["Summary Metrics"];
                                    dictCompColList.Add(componentName, FilteredGraphDic);
                                    FilteredGraphDicList["Summary Metrics"] = dictCompColList;
                                }
                                else
                                {
                                    Dictionary<string, Dictionary<string, Dictionary<string, string>>> dictCompColList = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
                                    dictCompColList.Add(componentName, FilteredGraphDic);
                                    FilteredGraphDicList.Add("Summary Metrics", dictCompColList);
                                }
                            }
                        }
                    }

                    // SnapshotInterval defaults to "7" when there is no summary or it is empty;
                    // TryParse leaves intervalDays at 0 for non-numeric text.
                    int intervalDays = 0;
                    string intervalSetting = (metricsSummary == null || string.IsNullOrEmpty(metricsSummary.SnapshotInterval)) ? "7" : metricsSummary.SnapshotInterval;
                    int.TryParse(intervalSetting, out intervalDays);
                    // Writes the snapshot row built from the grouped dictionary under accountid
                    // and UserName.
                    var isGenerated = GenerateXMLSaveAuto(accountid, FilteredGraphDicList, intervalDays, UserName);

                    // The summary is read again after the snapshot is written; if one exists, it
                    // gets LastSnapshotDate set to the current UTC time and is merged back under
                    // its existing RowKey.
                    var savedSummaryDetail = objMetrics.GetMetricsSummary(accountid).FirstOrDefault();
                    if (savedSummaryDetail != null)
                    {
                        savedSummaryDetail.LastSnapshotDate = DateTime.UtcNow;
                        objMetrics.SaveMetricsSummary(accountid, savedSummaryDetail);
                    }
                }
                catch (Exception ex)
                {
                    if (objErrorLog == null)
                    {
                        objErrorLog = new eContracts365ErrorLog();
                    }
                    // UserName is logged as context, so a failed run can be traced back to who
                    // triggered it.
                    objErrorLog.LogError(ex, "Metrics : AutomaticSnapShot", accountid, LogPriority.High.ToString(), ModuleType.custommetrics.ToString(),
                        LogType.Error.ToString(), new string[] { UserName });
                }
            }
            return isAutomaticSnapComplete;
        }

        /// <summary>
        /// To get filtered date to show in UI
        /// </summary>
        /// <param name="FilterDate"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetStartAndEndDate(string FilterDate)
        {
            // Maps a reporting-period label to a StartDate/EndDate pair written with
            // DateTime.ToString() in the current culture's format, all computed from UTC now.
            // Labels are compared exactly, including the runs of spaces inside the two-month
            // labels, and any unmatched label, null included, falls to the seven-day default.
            Dictionary<string, string> Dict = new Dictionary<string, string>();
            try
            {
                if (FilterDate == "This Week")
                {
                    // DayOfWeek counts Sunday as 0, so on a Wednesday this steps back three days
                    // to Sunday and ends on Saturday. The time of day is kept here, unlike the
                    // month-based ranges, which start at midnight.
                    DateTime firstDayOfWeek = DateTime.UtcNow.AddDays(-(int)DateTime.UtcNow.DayOfWeek);
                    DateTime dtstart = firstDayOfWeek;
                    DateTime dtend = firstDayOfWeek.AddDays(6);

                    Dict.Add("StartDate", dtstart.ToString());
                    Dict.Add("EndDate", dtend.ToString());
                }
                else if (FilterDate == "This Month")
                {

                    // For example, in February of a leap year DaysInMonth returns 29, so the range
                    // is 1 February to 29 February.
                    DateTime now = DateTime.UtcNow;
                    DateTime dtstart = new DateTime(now.Year, now.Month, 1);
                    var last = DateTime.DaysInMonth(now.Year, now.Month);
                    DateTime dtend = new DateTime(now.Year, now.Month, last);

                    Dict.Add("StartDate", dtstart.ToString());
                    Dict.Add("EndDate", dtend.ToString());
                }
                else if (FilterDate == "Last Two Months   This Month")
                {
                    // Starts two months back and ends at the end of the current month. For
                    // example, in January the range runs from 1 November of the previous year to
                    // 31 January.
                    var lastMonth = DateTime.UtcNow.AddMonths(-2);
                    DateTime dtstart = new DateTime(lastMonth.Year, lastMonth.Month, 1);
                    var last = DateTime.DaysInMonth(DateTime.UtcNow.Year, DateTime.UtcNow.Month);
                    DateTime dtend = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, last);

                    Dict.Add("StartDate", dtstart.ToString());
                    Dict.Add("EndDate", dtend.ToString());

                }
                else if (FilterDate == "This Month   Next Two Months")
                {
                    // For example, in November, AddMonths(2) is January of the next year, so the
                    // range runs from 1 November to 31 January.
                    var nextMonth = DateTime.UtcNow.AddMonths(2);
                    var last = DateTime.DaysInMonth(nextMonth.Year, nextMonth.Month);
                    DateTime dtend = new DateTime(nextMonth.Year, nextMonth.Month, last);

                    DateTime dtstart = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
                    Dict.Add("StartDate", dtstart.ToString());
                    Dict.Add("EndDate", dtend.ToString());
                }
                else if (FilterDate == "This Quarter")
                {
                    // For example, in August GetQuarter returns 3, the start month is (3 - 1) * 3
                    // + 1 = 7, so the range is 1 July to 30 September, one day before 1 October.
                    var quarterNumber = GetQuarter(DateTime.UtcNow.Date);
                    DateTime dtstart = new DateTime(DateTime.UtcNow.Date.Year, (quarterNumber - 1) * 3 + 1, 1);
                    DateTime dtend = dtstart.AddMonths(3).AddDays(-1);

                    Dict.Add("StartDate", dtstart.ToString());
                    Dict.Add("EndDate", dtend.ToString());
                }
                else if (FilterDate == "Last Quarter")
                {
                    // For example, in February the current quarter starts on 1 January; the day
                    // before is 31 December of the previous year, quarter 4, so the range is 1
                    // October to 31 December of that year.
                    var quarterNumber = GetQuarter(DateTime.UtcNow.Date);
                    var quarterStart = new DateTime(DateTime.UtcNow.Date.Year, (quarterNumber - 1) * 3 + 1, 1);
                    var lastquarterEnd = quarterStart.AddDays(-1);
                    var lastquarterNum = GetQuarter(lastquarterEnd);
                    var lastquarterstart = new DateTime(lastquarterEnd.Year, (lastquarterNum - 1) * 3 + 1, 1);

                    Dict.Add("StartDate", lastquarterstart.ToString());
                    Dict.Add("EndDate", lastquarterEnd.ToString());

                }
                else if (FilterDate == "Next Quarter")
                {
                    // For example, in November the current quarter starts on 1 October; three
                    // months on is 1 January of the next year, so the range ends on 31 March.
                    var quarterNumber = GetQuarter(DateTime.UtcNow.Date);
                    var quarterStart = new DateTime(DateTime.UtcNow.Date.Year, (quarterNumber - 1) * 3 + 1, 1);
                    var NextQuarterstart = quarterStart.AddMonths(3);
                    var NextquarterEnd = NextQuarterstart.AddMonths(3).AddDays(-1);
                    Dict.Add("StartDate", NextQuarterstart.ToString());
                    Dict.Add("EndDate", NextquarterEnd.ToString());
                }
                else if (FilterDate == "Last Year")
                {
                    // DaysInMonth for December is always 31, so this is 1 January to 31 December
                    // of the previous year.
                    DateTime target = DateTime.UtcNow.AddYears(-1);
                    var first = new DateTime(target.Year, 1, 1);
                    int last = DateTime.DaysInMonth(target.Year, 12);
                    var end = new DateTime(target.Year, 12, last);
                    Dict.Add("StartDate", first.ToString());
                    Dict.Add("EndDate", end.ToString());
                }
                else if (FilterDate == "This Year")
                {
                    // The whole current UTC year, both ends at midnight.
                    DateTime first = new DateTime(DateTime.UtcNow.Year, 1, 1);
                    DateTime last = new DateTime(DateTime.UtcNow.Year, 12, 31);
                    Dict.Add("StartDate", first.ToString());
                    Dict.Add("EndDate", last.ToString());
                }
                else if (FilterDate == "Next Year")
                {
                    // The same construction as Last Year, one year ahead.
                    DateTime target = DateTime.UtcNow.AddYears(1);
                    var first = new DateTime(target.Year, 1, 1);
                    int last = DateTime.DaysInMonth(target.Year, 12);
                    var end = new DateTime(target.Year, 12, last);
                    Dict.Add("StartDate", first.ToString());
                    Dict.Add("EndDate", end.ToString());
                }
                else
                {
                    // Covers every unmatched label: now through now plus six days, keeping the
                    // time of day.
                    DateTime dtstart = DateTime.UtcNow;
                    DateTime dtend = dtstart.AddDays(6);

                    Dict.Add("StartDate", dtstart.ToString());
                    Dict.Add("EndDate", dtend.ToString());
                }
            }

            catch (Exception ex)
            {
                // On an exception, the dictionary returned may hold only the keys added before the
                // failure.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "Metrics : GetStartAndEndDate", "", LogPriority.High.ToString(), ModuleType.custommetrics.ToString(),
                    LogType.Error.ToString(), new string[] { FilterDate });
            }

            return Dict;
        }

        /// <summary>
        /// To Create XML for Save Automatic Snapshot
        /// </summary>
        /// <param name="FilteredGraphDicList"></param>
        /// <returns></returns>
        public bool GenerateXMLSaveAuto(string accountID, Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, string>>>> FilteredGraphDicList, int intervalDays, string UserName)
        {
            // Serializes the grouped dictionary from AutomaticSnapShot into an AutomaticSnap XML
            // string and saves it as a new automatic snapshot row for the account. Returns true
            // once SaveMetricsSnapshots returns; that method catches its own storage errors, so
            // true means the XML was built and the save was attempted.
            bool isGeneratedXMLSaveAuto = false;
            string xmlstring = "";
            try
            {
                // frmonth is the current UTC month abbreviation in the current culture,
                // uppercased, so Month reads like "MAR-" followed by the four-digit year;
                // FilterDate is always "Custom".
                string frmonth = string.Format("{0:MMM}", DateTime.UtcNow).ToUpper();
                string toyear = string.Format("{0:yyyy}", DateTime.UtcNow);
                xmlstring = xmlstring + "<AutomaticSnap>" +
                   "<FilterDate>" + "Custom" + "</FilterDate>" +
                   "<Month>" + (frmonth + "-" + toyear).ToString() + "</Month>";
                // Each group becomes a Metrics element with a Name, and each of its components a
                // Component element with a CompName; values are inserted into the text as they
                // are.
                foreach (KeyValuePair<string, Dictionary<string, Dictionary<string, Dictionary<string, string>>>> metrics in FilteredGraphDicList)
                {
                    xmlstring = xmlstring + "<Metrics>" +
                    "<Name>" + metrics.Key + "</Name>";
                    Dictionary<string, Dictionary<string, Dictionary<string, string>>> singlemetricsDict = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
                    singlemetricsDict = metrics.Value;
                    foreach (KeyValuePair<string, Dictionary<string, Dictionary<string, string>>> comp in singlemetricsDict)
                    {
                        Dictionary<string, Dictionary<string, string>> singlecompDict = new Dictionary<string, Dictionary<string, string>>();
                        singlecompDict = comp.Value;
                        xmlstring = xmlstring + "<Component>" +
                        "<CompName>" + comp.Key + "</CompName>";
                        // Components without an Extra entry, such as those whose type is none of
                        // the three handled in AutomaticSnapShot, produce only CompName.
                        if (singlecompDict.ContainsKey("Extra"))
                        {
                            Dictionary<string, string> extraContent = new Dictionary<string, string>();
                            extraContent = singlecompDict["Extra"];
                            // Each missing key falls back to a default: start today, end six days
                            // on, URL "GetRenewalMetrics", filter "OverAll", chart "BarSepLegend"
                            // and 4 results. AutomaticSnapShot always fills every key, so these
                            // defaults apply only to dictionaries built elsewhere.
                            xmlstring = xmlstring +
                            "<MetricsName>" + (extraContent.ContainsKey("MetricsName") ? extraContent["MetricsName"] : "Status Metrics") + "</MetricsName>" +
                            "<StartDate>" + (!extraContent.ContainsKey("StartDate") ? ((DateTime.UtcNow).Date).ToString() : extraContent["StartDate"]) + "</StartDate>" +
                            "<EndDate>" + (!extraContent.ContainsKey("EndDate") ? ((DateTime.UtcNow.AddDays(6)).Date).ToString() : extraContent["EndDate"]) + "</EndDate>" +
                            "<MetricsUrl>" + (extraContent.ContainsKey("MetricsUrl") ? extraContent["MetricsUrl"] : "GetRenewalMetrics") + "</MetricsUrl>" +
                            "<FilterType>" + (extraContent.ContainsKey("FilterType") ? extraContent["FilterType"] : "OverAll") + "</FilterType>" +
                            "<ChartType>" + (extraContent.ContainsKey("ChartType") ? extraContent["ChartType"] : "BarSepLegend") + "</ChartType>" +
                            "<NoOfResults>" + (extraContent.ContainsKey("NoOfResults") ? extraContent["NoOfResults"] : "4") + "</NoOfResults>";

                        }
                        xmlstring = xmlstring + "</Component>";
                    }
                    xmlstring = xmlstring + "</Metrics>";
                }
                xmlstring = xmlstring + "</AutomaticSnap>";

                MetricsSnapshots singlerecord = new MetricsSnapshots();
                string userName = UserName;
                // Spaces are removed from the user name, and the timestamp uses the
                // "dMMMyyyy-HHmmss" format, so day 5 at 14:03:09 in March gives "5Mar" plus the
                // year, then "-140309", before the ".png" suffix.
                string FileName = "eContracts_AutomaticSnap_" + accountID + "_" + userName.Replace(" ", "") +
                                                    "_" + System.DateTime.UtcNow.ToString("dMMMyyyy-HHmmss") + ".png";
                // The same uppercased month-year text as in the XML header, stored on the record
                // for grouping by month.
                string month = (DateTime.UtcNow.ToString("MMM")).ToUpper() + "-" + DateTime.UtcNow.Year.ToString();

                singlerecord.CreatedBy = userName;
                singlerecord.Created = DateTime.UtcNow;
                // The XML text itself is stored in SnapshotUrl.
                singlerecord.SnapshotUrl = xmlstring;
                singlerecord.FileName = FileName;
                singlerecord.MetricsType = "AutomaticSnap";
                singlerecord.Month = month;
                singlerecord.ManualAutomatic = MetricsSnapshots.ModeSnapshot.Automatic.ToString();
                // singlerecord has no RowKey, so SaveMetricsSnapshots sets the partition to
                // accountID and generates a key, which makes every call a new row.
                SaveMetricsSnapshots(accountID, singlerecord);

                isGeneratedXMLSaveAuto = true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "Metrics : GenerateXMLSaveAuto", accountID, LogPriority.High.ToString(), ModuleType.custommetrics.ToString(),
                    LogType.Error.ToString(), new string[] { intervalDays.ToString(), UserName });
            }
            return isGeneratedXMLSaveAuto;
        }

        /// <summary>
        /// To get current Quarter
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static int GetQuarter(DateTime date)
        {
            // Months 1-3 give 1, 4-6 give 2 and 7-9 give 3; anything else, in practice 10-12,
            // gives 4. Callers turn quarter q into its first month with (q - 1) * 3 + 1, so
            // quarter 4 starts in October.
            if (date.Month >= 1 && date.Month <= 3)
                return 1;

            if (date.Month >= 4 && date.Month <= 6)
                return 2;

            if (date.Month >= 7 && date.Month <= 9)
                return 3;

            return 4;
        }

        /// <summary>
        /// To Get snap shot detail 
        /// </summary>
        /// <param name="tenantID"></param>
        /// <param name="rowid"></param>
        /// <returns></returns>
        public MetricsSnapshots GetSnapshotsDetail(string tenantID, string rowid)
        {
            // With a rowid, returns that snapshot of the tenant. With a null or empty rowid, the
            // RowKey condition is dropped and the newest snapshot of the whole partition is
            // returned instead; null means no match or a failed query.
            MetricsSnapshots result = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable cTable = objTableStorage.GetTableReference("MetricsSnapshots");
                cTable.CreateIfNotExists();
                string cFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);
                // The RowKey condition is added only when a rowid is given; without it the query
                // covers the tenant's whole snapshot partition.
                if (!string.IsNullOrEmpty(rowid))
                {
                    cFilter = TableQuery.CombineFilters(cFilter, TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, rowid));
                }

                TableQuery<MetricsSnapshots> cQuery = new TableQuery<MetricsSnapshots>().Where(cFilter);

                result = cTable.ExecuteQuery(cQuery).OrderByDescending(a => a.Timestamp).FirstOrDefault();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "Metrics : GetSnapshotsDetail", tenantID, LogPriority.High.ToString(), ModuleType.custommetrics.ToString(),
                    LogType.Error.ToString(), new string[] { rowid });
            }

            return result;
        }

        /// <summary>
        /// To Delete Snap shot Detail
        /// </summary>
        /// <param name="tenantID"></param>
        /// <param name="rowid"></param>
        /// <returns></returns>
        public bool DeleteSnapshotsDetail(string tenantID, string rowid)
        {
            // Deletes only when rowid is given and a matching row exists. An empty rowid, no match
            // or an exception all return false.
            MetricsSnapshots msnap = null;
            bool TisPass = false;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable cTable = objTableStorage.GetTableReference("MetricsSnapshots");
                cTable.CreateIfNotExists();
                string cFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);
                if (!string.IsNullOrEmpty(rowid))
                {
                    cFilter = TableQuery.CombineFilters(cFilter, TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, rowid));
                    TableQuery<MetricsSnapshots> cQuery = new TableQuery<MetricsSnapshots>().Where(cFilter);
                    // The row is read first so Delete receives the stored entity, with the keys
                    // the table actually holds.
                    msnap = cTable.ExecuteQuery(cQuery).OrderByDescending(a => a.Timestamp).FirstOrDefault();
                    if (msnap != null)
                    {
                        objTableStorage.Delete("MetricsSnapshots", msnap, true);
                        TisPass = true;
                    }
                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "Metrics : DeleteSnapshotsDetail", tenantID, LogPriority.Normal.ToString(), ModuleType.custommetrics.ToString(),
                    LogType.Error.ToString(), new string[] { rowid });
            }

            return TisPass;
        }

        /// <summary>
        /// To Get Summary Detail
        /// </summary>
        /// <param name="tenantID"></param>
        /// <param name="rowid"></param>
        /// <returns></returns>
        public MetricsSummary GetSummaryDetail(string tenantID, string rowid)
        {
            // Same lookup rule as GetSnapshotsDetail against the MetricsSummary table: a given
            // rowid selects that summary, an empty one returns the newest summary of the tenant,
            // and null means none or failure.
            MetricsSummary msum = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable cTable = objTableStorage.GetTableReference("MetricsSummary");
                cTable.CreateIfNotExists();
                string cFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);
                // Without a rowid, only the partition condition remains, so the result is the
                // tenant's newest summary row.
                if (!string.IsNullOrEmpty(rowid))
                {
                    cFilter = TableQuery.CombineFilters(cFilter, TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, rowid));
                }

                TableQuery<MetricsSummary> cQuery = new TableQuery<MetricsSummary>().Where(cFilter);

                msum = cTable.ExecuteQuery(cQuery).OrderByDescending(a => a.Timestamp).FirstOrDefault();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "Metrics : GetSummaryDetail", tenantID, LogPriority.High.ToString(), ModuleType.custommetrics.ToString(),
                    LogType.Error.ToString(), new string[] { rowid });
            }

            return msum;
        }


        #endregion

    }
}
