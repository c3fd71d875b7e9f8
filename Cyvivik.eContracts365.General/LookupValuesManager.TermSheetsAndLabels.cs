/*
 * Stores, reads, updates and deletes per-account term sheets, term sheet detail fields and labels
 * in the Azure tables "TermSheets", "TermSheetDetails" and "Labels", with the account ID used as
 * the partition key throughout. Each method creates the shared objTableStorage and objErrorLog
 * fields on first use and catches every exception, logging it and returning false, null or nothing
 * rather than throwing. Updates and deletes first read the stored row through a lookup method, so
 * that row must exist before either call. Deleting a label also queues an XML message through
 * General.AddMessage once the row is gone.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml.Serialization;

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        /// <summary>
        /// Creates a new term sheet row under the account's partition with a row key from the
        /// storage handler. Returns true once InsertItem returns without throwing; any exception is
        /// logged and false is returned.
        /// </summary>
        public bool AddTermSheet(string accountID, TermSheetEntity termSheetEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // The caller's entity is changed in place: its keys and timestamps are
                // overwritten, so values the caller set on them are ignored.
                termSheetEntity.PartitionKey = accountID;
                termSheetEntity.RowKey = objTableStorage.GenerateRowKey();
                // Created and Modified each read UtcNow separately, so they can differ by a few
                // ticks.
                termSheetEntity.Created = DateTime.UtcNow;
                termSheetEntity.Modified = DateTime.UtcNow;
                objTableStorage.InsertItem("TermSheets", termSheetEntity, true);

                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The entity is written as XML into the log entry so the failed payload can be
                // inspected; an exception thrown while serializing here is not caught and leaves
                // the method.
                StringWriter stringWriter = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(termSheetEntity.GetType());
                serializer.Serialize(stringWriter, termSheetEntity);

                objErrorLog.LogError(ex, "LookupValuesManager : AddTermSheet", accountID, LogPriority.Normal.ToString(), ModuleType.Lookups.ToString(), LogType.WebService.ToString(), stringWriter.ToString());

                return false;
            }
        }

        /// <summary>
        /// Overwrites fields of an existing term sheet by merging the supplied entity into the row
        /// with the given account and entity ID. Failures are logged only, so the caller gets no
        /// sign that the update did not happen.
        /// </summary>
        public void UpdateTermSheet(string accountID, string entityID, TermSheetEntity termSheetEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                termSheetEntity.PartitionKey = accountID;
                termSheetEntity.RowKey = entityID;
                // A "*" ETag makes the merge unconditional, so it succeeds whatever version of the
                // row is stored.
                termSheetEntity.ETag = "*";

                // The stored row is read first so that Created and CreatedBy keep their original
                // values instead of whatever the incoming entity carries.
                TermSheetEntity termSheetEntityObj = GetTermSheetDetails(accountID, entityID);
                //Update Auto fields
                termSheetEntity.Created = termSheetEntityObj.Created;
                termSheetEntity.CreatedBy = termSheetEntityObj.CreatedBy;

                termSheetEntity.Modified = DateTime.UtcNow;
                termSheetEntity.ModifiedBy = "";


                // A merge only overwrites the properties present on the entity; stored properties
                // it does not carry are left unchanged.
                objTableStorage.Merge("TermSheets", termSheetEntity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter stringWriter = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(termSheetEntity.GetType());
                serializer.Serialize(stringWriter, termSheetEntity);

                objErrorLog.LogError(ex, "LookupValuesManager : UpdateTermSheet", accountID, LogPriority.Normal.ToString(), ModuleType.Lookups.ToString(), LogType.WebService.ToString(), entityID, stringWriter.ToString());
            }
        }


        /// <summary>
        /// Removes a term sheet by first loading the stored entity with GetTermSheetDetails and
        /// passing that object to Delete. Errors are logged with the entity ID and not rethrown.
        /// </summary>
        public void DeleteTermSheet(string accountID, string entityID)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                TermSheetEntity entity = GetTermSheetDetails(accountID, entityID);

                objTableStorage.Delete("TermSheets", entity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : DeleteTermSheet", accountID, LogPriority.Normal.ToString(), ModuleType.Lookups.ToString(), LogType.WebService.ToString(), entityID);
            }
        }

        /// <summary>
        /// Looks up a term sheet by its TermSheet name within the account. Returns the first match
        /// when several rows share the name, and null when none match or an error occurs.
        /// </summary>
        public TermSheetEntity GetTermSheetDetailsByTypeName(string accountID, string termSheetName)
        {
            TermSheetEntity TermSheetEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objCloudTable = objTableStorage.GetTableReference("TermSheets");
                // Creating the table when it is missing lets this read run against a new store
                // without a missing-table error.
                objCloudTable.CreateIfNotExists();

                // TermSheet is not a key property, so the filter has to test the rows in the
                // account's partition rather than address one row directly.
                TableQuery<TermSheetEntity> terms = new TableQuery<TermSheetEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("TermSheet", QueryComparisons.Equal, termSheetName)));
                var lstTSs = objCloudTable.ExecuteQuery(terms);
                if (lstTSs.Count() > 0)
                    TermSheetEntity = lstTSs.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : GetTermSheetDetailsByTypeName", accountID, LogPriority.Normal.ToString(), ModuleType.Lookups.ToString(), LogType.WebService.ToString(), termSheetName);
            }

            return TermSheetEntity;
        }

        #region TermSheetDetailsFields
        /// <summary>
        /// Inserts one detail field for a term sheet into "TermSheetDetails" under the account's
        /// partition, with a generated row key and both timestamps set to now. Returns true on
        /// success; on failure it logs the serialized entity and returns false.
        /// </summary>
        public bool AddTermSheetDetailsField(string accountID, TermSheetDetailsEntity termSheetDetailsEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                termSheetDetailsEntity.PartitionKey = accountID;
                termSheetDetailsEntity.RowKey = objTableStorage.GenerateRowKey();
                termSheetDetailsEntity.Created = DateTime.UtcNow;
                termSheetDetailsEntity.Modified = DateTime.UtcNow;
                objTableStorage.InsertItem("TermSheetDetails", termSheetDetailsEntity, true);

                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The XML copy of the entity is logged with the exception; if serialization itself
                // throws, that exception leaves the method.
                StringWriter stringWriter = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(termSheetDetailsEntity.GetType());
                serializer.Serialize(stringWriter, termSheetDetailsEntity);

                objErrorLog.LogError(ex, "LookupValuesManager : AddTermSheetDetailsField", accountID, LogPriority.Normal.ToString(), ModuleType.Lookups.ToString(), LogType.WebService.ToString(), stringWriter.ToString());

                return false;
            }
        }

        /// <summary>
        /// Merges changes into an existing detail field, keeping its original Created and
        /// CreatedBy. The row is read through GetTermSheetDetailsForField. If that returns null
        /// because no row matches, the property access below throws and the catch block logs it, so
        /// nothing is merged.
        /// </summary>
        public void UpdateTermSheetDetailsField(string accountID, string entityID, TermSheetDetailsEntity termSheetDetailsFieldsEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                termSheetDetailsFieldsEntity.PartitionKey = accountID;
                termSheetDetailsFieldsEntity.RowKey = entityID;
                // The wildcard ETag makes the merge skip the optimistic concurrency check.
                termSheetDetailsFieldsEntity.ETag = "*";

                TermSheetDetailsEntity termSheetDetailsObj = GetTermSheetDetailsForField(accountID, entityID);
                //Update Auto fields
                termSheetDetailsFieldsEntity.Created = termSheetDetailsObj.Created;
                termSheetDetailsFieldsEntity.CreatedBy = termSheetDetailsObj.CreatedBy;

                termSheetDetailsFieldsEntity.Modified = DateTime.UtcNow;
                termSheetDetailsFieldsEntity.ModifiedBy = "";


                // Only properties present on the entity are overwritten in the stored row.
                objTableStorage.Merge("TermSheetDetails", termSheetDetailsFieldsEntity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter stringWriter = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(termSheetDetailsFieldsEntity.GetType());
                serializer.Serialize(stringWriter, termSheetDetailsFieldsEntity);

                objErrorLog.LogError(ex, "LookupValuesManager : UpdateTermSheetDetailsField", accountID, LogPriority.Normal.ToString(), ModuleType.Lookups.ToString(), LogType.WebService.ToString(), entityID, stringWriter.ToString());
            }
        }

        /// <summary>
        /// Reads one detail field by account and row key. Because both PartitionKey and RowKey are
        /// matched, at most one row can come back. Returns null when nothing matches or the query
        /// throws. The update and delete methods for detail fields depend on this lookup.
        /// </summary>
        public TermSheetDetailsEntity GetTermSheetDetailsForField(string accountID, string entityID)
        {
            TermSheetDetailsEntity TermSheetDetailsEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objCloudTable = objTableStorage.GetTableReference("TermSheetDetails");
                // Makes sure the table exists so a lookup on an empty store returns null instead
                // of failing.
                objCloudTable.CreateIfNotExists();

                TableQuery<TermSheetDetailsEntity> terms = new TableQuery<TermSheetDetailsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, entityID)));
                var lstTSs = objCloudTable.ExecuteQuery(terms);
                if (lstTSs.Count() > 0)
                    TermSheetDetailsEntity = lstTSs.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : GetTermSheetDetailsForField", accountID, LogPriority.Normal.ToString(), ModuleType.Lookups.ToString(), LogType.WebService.ToString(), entityID);
            }

            return TermSheetDetailsEntity;
        }

        /// <summary>
        /// Loads the stored detail field and hands that entity to Delete, so the row removed is the
        /// one the lookup returned. Any exception is logged with the entity ID and swallowed.
        /// </summary>
        public void DeleteTermSheetDetailsField(string accountID, string entityID)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                TermSheetDetailsEntity entity = GetTermSheetDetailsForField(accountID, entityID);

                objTableStorage.Delete("TermSheetDetails", entity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : DeleteTermSheetDetailsField", accountID, LogPriority.Normal.ToString(), ModuleType.Lookups.ToString(), LogType.WebService.ToString(), entityID);
            }
        }

        /// <summary>
        /// Returns every detail field whose TermSheetID matches, within the account, sorted by
        /// Order ascending. Returns null if building the query fails.
        /// </summary>
        public IEnumerable<TermSheetDetailsEntity> GetTermSheetDetailsFields(string accountID, string termSheetId)
        {
            IEnumerable<TermSheetDetailsEntity> lstTSDetailsFieldsPartial = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objCloudTable = objTableStorage.GetTableReference("TermSheetDetails");
                objCloudTable.CreateIfNotExists();

                // TermSheetID is a plain property, so this filter tests all rows in the account's
                // partition.
                TableQuery<TermSheetDetailsEntity> terms = new TableQuery<TermSheetDetailsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("TermSheetID", QueryComparisons.Equal, termSheetId)));
                // OrderBy is deferred, so the rows are fetched and sorted only when the caller
                // enumerates the result. A storage error at that point reaches the caller and is
                // not caught or logged here.
                lstTSDetailsFieldsPartial = objCloudTable.ExecuteQuery(terms).OrderBy(a => a.Order);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : GetTermSheetDetailsFields", accountID, LogPriority.Normal.ToString(), ModuleType.Lookups.ToString(), LogType.WebService.ToString(), termSheetId);
            }

            return lstTSDetailsFieldsPartial;
        }
        #endregion TermSheetDetailsFields

        #region Labels
        /// <summary>
        /// Returns all labels of an account, grouped in the order that GetAllLabelCategories yields
        /// the categories and sorted by LabelTitle inside each group. The result is never null: on
        /// error it holds whatever labels were added before the exception.
        /// </summary>
        public IEnumerable<LabelEntity> GetLabelAll(string accountID)
        {
            IEnumerable<LabelEntity> lstLabels = null;
            List<LabelEntity> objLabelList = new List<LabelEntity>();
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objCloudTable = objTableStorage.GetTableReference("Labels");
                objCloudTable.CreateIfNotExists();

                TableQuery<LabelEntity> labels = new TableQuery<LabelEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                // ToList fetches the rows once; the OrderBy over that list is deferred and is
                // re-run each time the Where below enumerates it.
                lstLabels = objCloudTable.ExecuteQuery(labels).ToList().OrderBy(a => a.LabelCategory).ThenBy(a => a.LabelTitle);

                var AllCategories = GetAllLabelCategories(accountID);

                #region Sort Label
                // Labels are copied category by category. A label whose category is not returned
                // by GetAllLabelCategories is left out, and with no categories the result is
                // empty. Example: categories B then A, labels A:x, B:z, B:y give B:y, B:z, A:x.
                if (AllCategories != null && AllCategories.Count() > 0)
                {
                    foreach (LabelCategoryEntity LabelCategoryObj in AllCategories)
                    {
                        // A category that appears twice in the list adds its labels twice.
                        objLabelList.AddRange(lstLabels.Where(lbl => lbl.LabelCategory == LabelCategoryObj.LabelCategory));
                    }
                }
                #endregion Sort Label
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : GetLabelAll", accountID, LogPriority.Normal.ToString(), ModuleType.Lookups.ToString(), LogType.WebService.ToString());
            }

            return objLabelList;
        }

        /// <summary>
        /// Inserts a new label under the account's partition with a generated row key. Unlike the
        /// term sheet inserts, it does not set Created or Modified. Returns true when InsertItem
        /// does not throw, otherwise logs the serialized label and returns false.
        /// </summary>
        public bool AddLabel(string accountID, LabelEntity labelEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                labelEntity.PartitionKey = accountID;
                labelEntity.RowKey = objTableStorage.GenerateRowKey();
                
                TableResult insertResult = objTableStorage.InsertItem("Labels", labelEntity, true);

                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The XML form of the label goes into the log entry, and an exception thrown while
                // serializing is not caught.
                StringWriter stringWriter = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(labelEntity.GetType());
                serializer.Serialize(stringWriter, labelEntity);

                objErrorLog.LogError(ex, "LookupValuesManager : AddLabel", accountID, LogPriority.Normal.ToString(), ModuleType.Label.ToString(), LogType.WebService.ToString(), stringWriter.ToString());

                return false;
            }
        }

        /// <summary>
        /// Merges changes into an existing label after reading it with GetLabelDetails, keeping its
        /// Created and CreatedBy and stamping Modified with the current UTC time. If no label
        /// matches, the lookup returns null, the property access throws and the catch logs it, so
        /// nothing is merged.
        /// </summary>
        public void UpdateLabel(string accountID, string entityID, LabelEntity labelEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                labelEntity.PartitionKey = accountID;
                labelEntity.RowKey = entityID;
                // A "*" ETag makes the merge unconditional, so it applies whatever version of the
                // label is stored.
                labelEntity.ETag = "*";

                LabelEntity labelPriviousEntity = GetLabelDetails(accountID, entityID);
                //Update Auto fields
                labelEntity.Created = labelPriviousEntity.Created;
                labelEntity.CreatedBy = labelPriviousEntity.CreatedBy;
                labelEntity.Modified = DateTime.UtcNow;

                // A merge keeps stored properties that the incoming entity does not carry.
                objTableStorage.Merge("Labels", labelEntity, true);              
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter stringWriter = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(labelEntity.GetType());
                serializer.Serialize(stringWriter, labelEntity);

                objErrorLog.LogError(ex, "LookupValuesManager : UpdateLabel", accountID, LogPriority.Normal.ToString(), ModuleType.Label.ToString(), LogType.WebService.ToString(), entityID, stringWriter.ToString());
            }
        }

        /// <summary>
        /// Reads one label by account and row key, so at most one row can match. Returns null when
        /// nothing matches or on error. UpdateLabel and DeleteLabel rely on it to fetch the stored
        /// row.
        /// </summary>
        public LabelEntity GetLabelDetails(string accountID, string entityID)
        {
            LabelEntity LabelEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objCloudTable = objTableStorage.GetTableReference("Labels");
                objCloudTable.CreateIfNotExists();

                TableQuery<LabelEntity> terms = new TableQuery<LabelEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, entityID)));
                var lstLabels = objCloudTable.ExecuteQuery(terms);

                if (lstLabels.Count() > 0)
                    LabelEntity = lstLabels.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : GetLabelDetails", accountID, LogPriority.Normal.ToString(), ModuleType.Label.ToString(), LogType.WebService.ToString(), entityID);
            }

            return LabelEntity;
        }

        /// <summary>
        /// Deletes a label and then queues a message naming the tenant, label ID and title with a
        /// Delete operation. Because Delete runs first, a delete that throws skips the message, and
        /// the exception is logged.
        /// </summary>
        public void DeleteLabel(string accountID, string entityID)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                LabelEntity entity = GetLabelDetails(accountID, entityID);

                objTableStorage.Delete("Labels", entity, true);

                //Enqueue message for auto label change on all the contracts.
                string sbMsgItem = "";
                sbMsgItem += "<Message>";
                sbMsgItem += "<TenantID>" + SecurityElement.Escape(accountID) + "</TenantID>";
                // The ID and title come from the entity read before deletion, because the row no
                // longer exists at this point.
                sbMsgItem += "<LabelID>" + SecurityElement.Escape(entity.RowKey) + "</LabelID>";
                sbMsgItem += "<LabelTitle>" + SecurityElement.Escape(entity.LabelTitle) + "</LabelTitle>";
                sbMsgItem += "<Operation>Delete</Operation>";
                sbMsgItem += "<RelationalData>LabelAutoUpdateAllContracts</RelationalData>";               
                sbMsgItem += "</Message>";
                General objManager = new General();
                objManager.AddMessage(sbMsgItem);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : DeleteLabel", accountID, LogPriority.Normal.ToString(), ModuleType.Label.ToString(), LogType.WebService.ToString(), entityID);
            }
        }


        /// <summary>
        /// Finds a label by its LabelTitle within the account. Returns the first match when several
        /// labels share a title, and null when none match or the query fails. LabelTitle is not a
        /// key, so the filter tests the rows of the account's partition.
        /// </summary>
        public LabelEntity GetLabelDetailsByLabelTitle(string accountID, string labelName)
        {
            LabelEntity LabelEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objCloudTable = objTableStorage.GetTableReference("Labels");
                objCloudTable.CreateIfNotExists();

                TableQuery<LabelEntity> terms = new TableQuery<LabelEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("LabelTitle", QueryComparisons.Equal, labelName)));
                var lstLabels = objCloudTable.ExecuteQuery(terms);

                if (lstLabels.Count() > 0)
                    LabelEntity = lstLabels.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : GetLabelDetailsByLabelTitle", accountID, LogPriority.Normal.ToString(), ModuleType.Label.ToString(), LogType.WebService.ToString(), labelName);
            }

            return LabelEntity;
        }
        #endregion Labels
    }
}
