/*
 * Reads and writes labels, label categories and label rules in Azure Table storage, keeping each
 * account's rows in a partition keyed by the account ID. Every method shares the partial class's
 * objTableStorage and objErrorLog fields, creating them on first use. Each method catches
 * exceptions in its body and logs them with its inputs, then returns null, false or nothing
 * instead of throwing. Queries select by partition key plus a stored property such as
 * LabelCategory or LabelID, and some methods filter further and sort in memory.
 * DeleteLabelCategory builds on GetLabelCategoryDetails and GetLabelByCategory, and SaveLabelRules
 * on GetLabelRulesByLabelID; both can queue an XML message naming the labels they changed through
 * General.AddMessage.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        /// <summary>
        /// Returns the account's labels whose LabelTitle exactly matches one of the
        /// semicolon-separated names. The match is case-sensitive. All labels in the partition are
        /// fetched and then filtered in memory. Returns null if an exception is caught.
        /// </summary>
        public IEnumerable<LabelEntity> GetLabelsByLabelNames(string accountID, string labelNames)
        {
            IEnumerable<LabelEntity> objLabels = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                // Creating the table when it is missing means a new account's first query returns
                // an empty sequence instead of failing.
                CloudTable objCloudTab = objTableStorage.GetTableReference("Labels");
                objCloudTab.CreateIfNotExists();
                TableQuery<LabelEntity> objQueryPrtkey = new TableQuery<LabelEntity>()
                          .Where(
                          TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                // ExecuteQuery yields results lazily, and the Where below is deferred too. Storage
                // is read only when the caller enumerates the result, so errors at that point are
                // raised in the caller rather than caught here.
                objLabels = objCloudTab.ExecuteQuery(objQueryPrtkey);

                string[] labelNamesArr = labelNames.Split(';');
                // Names are trimmed, blanks are dropped and duplicates removed. For example, " A;
                // ;B;A" becomes ["A","B"], so padded titles in the input still match.
                labelNamesArr = labelNamesArr.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                objLabels = objLabels.Where(l => labelNamesArr.Contains(l.LabelTitle));
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "LookupValuesManager : GetLabelsByLabelNames", accountID , LogPriority.Medium.ToString(), ModuleType.CTContractTemplate.ToString(), LogType.ERR.ToString(), labelNames);
            }
            return objLabels;
        }

        /// <summary>
        /// Lists the account's labels for a picker. It optionally limits them to one category,
        /// excludes labels already selected, keeps those matching the search text, and sorts by
        /// category and then title. Returns null on a caught exception.
        /// </summary>
        public IEnumerable<LabelEntity> SearchLabel(string accountID, string selectedLabels, string searchText, string catagoryName)
        {
            IEnumerable<LabelEntity> objLabels = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable objCloudTab = objTableStorage.GetTableReference("Labels");
                objCloudTab.CreateIfNotExists();
                string FilterCondition = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // An empty category name or the literal "All" means no category filter, so only
                // the partition key is sent to storage.
                if (!string.IsNullOrEmpty(catagoryName) && catagoryName != "All")
                {
                    FilterCondition = TableQuery.CombineFilters(FilterCondition, TableOperators.And, TableQuery.GenerateFilterCondition("LabelCategory", QueryComparisons.Equal, catagoryName));
                }
                TableQuery<LabelEntity> objQueryPrtkey = new TableQuery<LabelEntity>().Where(FilterCondition);
                // ToList runs the storage query here, inside the try. The in-memory filters and
                // sort that follow then work on this list and make no further storage calls.
                objLabels = objCloudTab.ExecuteQuery(objQueryPrtkey).ToList();

                if (!string.IsNullOrEmpty(selectedLabels))
                {
                    string[] selectedLabelsArr = selectedLabels.Split(';');
                    // Selected labels are parsed the same way as in GetLabelsByLabelNames and then
                    // excluded by exact title.
                    selectedLabelsArr = selectedLabelsArr.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                    objLabels = objLabels.Where(l => !selectedLabelsArr.Contains(l.LabelTitle));
                }
                if (!string.IsNullOrEmpty(searchText))
                {
                    // The search text is matched case-insensitively as a substring of either the
                    // title or the category. For example, "pay" matches the title "Payment Terms"
                    // and also any label whose category contains "Pay".
                    objLabels = objLabels.Where(l => l.LabelTitle.ToLower().Contains(searchText.ToLower()) || l.LabelCategory.ToLower().Contains(searchText.ToLower()));
                }
                objLabels = objLabels.OrderBy(a => a.LabelCategory).ThenBy(a => a.LabelTitle);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "LookupValuesManager : SearchLabel", accountID, LogPriority.Medium.ToString(), ModuleType.CTContractTemplate.ToString(), LogType.ERR.ToString(), selectedLabels, searchText , catagoryName);
            }
            return objLabels;
        }

        /// <summary>
        /// Returns the account's labels stored under exactly this category, ordered by title.
        /// Unlike SearchLabel, the category filter is always applied, so "All" matches only a
        /// category literally named "All". Returns null on a caught exception.
        /// </summary>
        public IEnumerable<LabelEntity> GetLabelByCategory(string accountID , string catagoryName)
        {
            IEnumerable<LabelEntity> objLabels= null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable objCloudTab = objTableStorage.GetTableReference("Labels");
                objCloudTab.CreateIfNotExists();
                string FilterCondition = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                FilterCondition = TableQuery.CombineFilters(FilterCondition, TableOperators.And, TableQuery.GenerateFilterCondition("LabelCategory", QueryComparisons.Equal, catagoryName));
                TableQuery<LabelEntity> objQueryPrtkey = new TableQuery<LabelEntity>().Where(FilterCondition);
                // ToList runs the query inside the try. OrderBy is deferred but sorts only that
                // in-memory list.
                objLabels = objCloudTab.ExecuteQuery(objQueryPrtkey).ToList().OrderBy(a => a.LabelTitle);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "LookupValuesManager : GetLabelByCategory", accountID , LogPriority.Medium.ToString(), ModuleType.CTContractTemplate.ToString(), LogType.ERR.ToString(), catagoryName);
            }
            return objLabels;
        }
        /// <summary>
        /// Stores a new category under the account's partition with a freshly generated RowKey, so
        /// any RowKey the caller supplied is replaced. Returns true once InsertItem returns without
        /// an exception, and false after logging one.
        /// </summary>
        public bool AddLabelCategory(string accountID , LabelCategoryEntity categoryEntity)
        {
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                categoryEntity.PartitionKey = accountID;
                categoryEntity.RowKey = objTableStorage.GenerateRowKey();                
                objTableStorage.InsertItem("LabelCategory", categoryEntity,true);
                return true;
            }
            catch (Exception ex)
            {                
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                StringWriter writer = new StringWriter();
                // The entity is serialized to XML so the log records the exact values that failed
                // to insert.
                XmlSerializer xmlSerializer = new XmlSerializer(categoryEntity.GetType());
                xmlSerializer.Serialize(writer, categoryEntity);
                objErrorLog.LogError(ex, "LookupValuesManager : AddLabelCategory", accountID , LogPriority.High.ToString(), ModuleType.CTContractTemplate.ToString(), LogType.ERR.ToString(), writer.ToString());
                return false;
            }
        }
        /// <summary>
        /// Writes the category through MergeOrInsert using the RowKey the caller supplies. Only
        /// PartitionKey is forced to the account ID. Returns true when no exception occurs, and
        /// false after logging with the entity serialized as XML.
        /// </summary>
        public bool UpdateLabelCategory(string accountID , LabelCategoryEntity categoryEntity)
        {
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                categoryEntity.PartitionKey = accountID;
                objTableStorage.MergeOrInsert("LabelCategory", categoryEntity , true);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                StringWriter writer = new StringWriter();
                XmlSerializer xmlSerializer = new XmlSerializer(categoryEntity.GetType());
                xmlSerializer.Serialize(writer, categoryEntity);
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateLabelCategory", accountID , LogPriority.High.ToString(), ModuleType.CTContractTemplate.ToString(), LogType.ERR.ToString(), writer.ToString());
                return false;
            }
        }
        /// <summary>
        /// Finds a category by its LabelCategory property rather than by RowKey, and returns the
        /// first match. Returns null when nothing matches or an exception is caught.
        /// </summary>
        public LabelCategoryEntity GetLabelCategoryDetails(string accountID , string LabelCategory)
        {
            LabelCategoryEntity objLabelCategoryEntity = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable objCloudTab = objTableStorage.GetTableReference("LabelCategory");
                objCloudTab.CreateIfNotExists();
                TableQuery<LabelCategoryEntity> objQueryPrtkey = new TableQuery<LabelCategoryEntity>().Where(
                          TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And,
                          TableQuery.GenerateFilterCondition("LabelCategory", QueryComparisons.Equal, LabelCategory)));
                // The query is not materialized, so Count and FirstOrDefault each enumerate it
                // separately.
                IEnumerable<LabelCategoryEntity> objcatlog = objCloudTab.ExecuteQuery(objQueryPrtkey);
                if(objcatlog.Count()>0)
                    objLabelCategoryEntity = objcatlog.FirstOrDefault();                
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "LookupValuesManager : GetLabelCategoryDetails", accountID , LogPriority.High.ToString(), ModuleType.CTContractTemplate.ToString(), LogType.ERR.ToString(), LabelCategory);
            }
            return objLabelCategoryEntity;
        }
        /// <summary>
        /// Removes a category, every label stored under it, and then the category row itself. It
        /// then queues a "MultiDelete" message listing the removed label titles. If the category is
        /// not found, nothing is deleted and no message is sent.
        /// </summary>
        public void DeleteLabelCategory(string accountID, string category)
        {
            try
            {
                List<string> lblNames = new List<string>();
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                LabelCategoryEntity entity = GetLabelCategoryDetails(accountID, category);
                if (entity != null)
                {
                    // GetLabelByCategory returns null on a caught error. In that case no labels
                    // are deleted, but the category row is still removed and the message lists no
                    // titles.
                    var labels = GetLabelByCategory(accountID, category);
                    if (labels != null)
                    {
                        foreach (var l in labels)
                        {
                            // Labels are deleted one at a time. If a delete throws, the loop stops
                            // and the exception is logged below. The category row and any
                            // remaining labels stay in place, and no message is queued.
                            objTableStorage.Delete("Labels", l, true);
                            if(!string.IsNullOrEmpty(l.LabelTitle))
                                lblNames.Add(l.LabelTitle);
                        }
                    }
                    // The category row goes only after its labels, so an earlier failure leaves
                    // the category in place to retry.
                    objTableStorage.Delete("LabelCategory", entity, true);
                    string strMessage = "";
                    strMessage += "<Message>";
                    // The account ID and titles are XML-escaped before being concatenated into the
                    // message.
                    strMessage += "<TenantID>" + System.Security.SecurityElement.Escape(accountID) + "</TenantID>";
                    // Titles are joined with ";" before escaping. For example, labels "A" and "B"
                    // give <LabelID>A;B</LabelID>.
                    strMessage += "<LabelID>" + System.Security.SecurityElement.Escape(string.Join(";", lblNames)) + "</LabelID>";
                    strMessage += "<Operation>MultiDelete</Operation>";
                    strMessage += "<RelationalData>LabelAutoUpdateAllContracts</RelationalData>";
                    strMessage += "</Message>";
                    General objGeneral = new General();
                    objGeneral.AddMessage(strMessage);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteLabelCategory", accountID, LogPriority.High.ToString(), ModuleType.CTContractTemplate.ToString(), LogType.ERR.ToString(), category);
            }
        }
        /// <summary>
        /// Returns the account's rule rows whose LabelID property equals entityID. The sequence is
        /// lazy, so the storage read happens when it is enumerated. Returns null on a caught
        /// exception.
        /// </summary>
        public IEnumerable<LabelRulesEntity> GetLabelRulesByLabelID(string accountID, string entityID)
        {
            IEnumerable<LabelRulesEntity> objLabelRulesEntity = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable objCloudTab = objTableStorage.GetTableReference("LabelRules");
                objCloudTab.CreateIfNotExists();
                TableQuery<LabelRulesEntity> objQueryPrtkey = new TableQuery<LabelRulesEntity>()
                          .Where(
                          TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And,
                          TableQuery.GenerateFilterCondition("LabelID", QueryComparisons.Equal, entityID)));
                objLabelRulesEntity = objCloudTab.ExecuteQuery(objQueryPrtkey);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "LookupValuesManager : GetLabelRulesByLabelID", accountID, LogPriority.Medium.ToString(), ModuleType.CTContractTemplate.ToString(), LogType.ERR.ToString(), entityID);
            }
            return objLabelRulesEntity;
        }

        /// <summary>
        /// Same as GetLabelRulesByLabelID but matches the LabelName property, so it depends on the
        /// name stored when the rules were saved.
        /// </summary>
        public IEnumerable<LabelRulesEntity> GetLabelRulesByLabelName(string accountID, string entityName)
        {
            IEnumerable<LabelRulesEntity> objLabelRulesEntity = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable objCloudTab = objTableStorage.GetTableReference("LabelRules");
                objCloudTab.CreateIfNotExists();
                TableQuery<LabelRulesEntity> objQueryPrtkey = new TableQuery<LabelRulesEntity>()
                          .Where(
                          TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And,
                          TableQuery.GenerateFilterCondition("LabelName", QueryComparisons.Equal, entityName)));
                objLabelRulesEntity = objCloudTab.ExecuteQuery(objQueryPrtkey);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "LookupValuesManager : GetLabelRulesByLabelName", accountID, LogPriority.Medium.ToString(), ModuleType.CTContractTemplate.ToString(), LogType.ERR.ToString(), entityName);
            }
            return objLabelRulesEntity;
        }

       /// <summary>
       /// Returns every rule row in the account's partition, across all labels, as a lazily read
       /// sequence. Returns null on a caught exception.
       /// </summary>
       public IEnumerable<LabelRulesEntity> GetLabelRuleAll(string accountID)
        {           
            IEnumerable<LabelRulesEntity> objLabelRulesEntity = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable objCloudTab = objTableStorage.GetTableReference("LabelRules");
                objCloudTab.CreateIfNotExists();
                TableQuery<LabelRulesEntity> objQueryPrtkey = new TableQuery<LabelRulesEntity>()
                          .Where(
                          TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                objLabelRulesEntity = objCloudTab.ExecuteQuery(objQueryPrtkey);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "LookupValuesManager : GetLabelRuleAll", accountID, LogPriority.Medium.ToString(), ModuleType.CTContractTemplate.ToString(), LogType.ERR.ToString());
            }
            return objLabelRulesEntity;
        }

        /// <summary>
        /// Replaces a label's rules. It deletes the stored rule rows for the LabelID, stamps the
        /// label's Modified and ModifiedBy, then inserts one row per rule with a non-null condition
        /// list. Returns true when that work completes. Because old rows are deleted first, a
        /// failure partway through leaves only the rules inserted so far, and the method returns
        /// false.
        /// </summary>
        public bool SaveLabelRules(string accountID, LabelRulesConfiguration LabelRulesConfiguration)
        {
            bool bStatus = false;
            string strLabelID = "";
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                if (objTableStorage != null)
                {
                    strLabelID = LabelRulesConfiguration.LabelID;
                    string strLabelName = LabelRulesConfiguration.LabelName;
                    if (!string.IsNullOrEmpty(LabelRulesConfiguration.LabelID))
                    {
                        // Existing rules are found by LabelID. An empty LabelID skips the
                        // deletion, so earlier rows are not removed.
                        var objLabelRulesEntity = GetLabelRulesByLabelID(accountID, strLabelID);
                        if (objLabelRulesEntity != null)
                        {
                            foreach (var objLabel in objLabelRulesEntity)                           
                                objTableStorage.Delete("LabelRules", objLabel, true);                            
                        }
                    }
                    // The label row is merged rather than replaced, so only the properties set
                    // here are meant to change.
                    LabelEntity objLabelEntity = GetLabelDetails(accountID, LabelRulesConfiguration.LabelID);
                    objLabelEntity.Modified = DateTime.UtcNow;
                    objLabelEntity.ModifiedBy = LabelRulesConfiguration.ModifiedBy;
                    objTableStorage.Merge("Labels", objLabelEntity, true);

                    // ruleID counts inserted rows and advances only after an insert. Rules with a
                    // null condition list are skipped without using a number. For example, rules
                    // [c1, null, c2] are stored as rule 1 and rule 2.
                    int ruleID = 0;
                    var objLabelRulesEnt = new LabelRulesEntity();
                    objLabelRulesEnt.PartitionKey = accountID;
                    objLabelRulesEnt.LabelID = strLabelID;
                    objLabelRulesEnt.LabelName = strLabelName;
                    objLabelRulesEnt.Modified = DateTime.UtcNow;
                    objLabelRulesEnt.ModifiedBy = LabelRulesConfiguration.ModifiedBy;
                    if (LabelRulesConfiguration.LabelRules != null)
                    {
                        foreach (var _objLabelRules in LabelRulesConfiguration.LabelRules)
                        {
                            // The same entity instance is reused for every rule, so RowKey,
                            // RuleID, Operator and ConditionInXML are overwritten each pass; a
                            // rule whose condition list is empty gets no ConditionInXML.
                            // RowKey starts with "Rule" and the 1-based position,
                            // e.g. the third inserted rule gets "Rule3-" plus a generated key.
                            objLabelRulesEnt.RowKey = "Rule" + (ruleID + 1) + "-" + objTableStorage.GenerateRowKey();
                            objLabelRulesEnt.RuleID = ruleID + 1;

                            var writer = new StringWriter();
                            if (_objLabelRules.LabelRuleCondition != null)
                            {
                                objLabelRulesEnt.Operator = _objLabelRules.Operator;
                                objLabelRulesEnt.ConditionInXML = null;
                                if (_objLabelRules.LabelRuleCondition.Count() > 0)
                                {
                                    // The serializer is built from the list's runtime type, and
                                    // the XML it produces is stored as-is in ConditionInXML.
                                    XmlSerializer xmlSerializer = new XmlSerializer(_objLabelRules.LabelRuleCondition.GetType());
                                    xmlSerializer.Serialize(writer, _objLabelRules.LabelRuleCondition);
                                    string strLabelRules = writer.ToString();
                                    objLabelRulesEnt.ConditionInXML = strLabelRules;
                                }
                                objTableStorage.InsertItem("LabelRules", objLabelRulesEnt, true);
                                ruleID++;
                            }
                        }
                    }
                    // Success is recorded before the message step. If looking up the feature row
                    // or queuing the message throws, the exception is logged and the method still
                    // returns true.
                    bStatus = true;
                    if (!string.IsNullOrEmpty(strLabelID))
                    {
                        // The update message is queued only when the feature row with RowKey "18"
                        // exists and its Status is exactly "ON".
                        FeaturesEntity objFeat = GetFeaturesByRowKey(accountID, "18");
                        if (objFeat != null && objFeat.Status == "ON")
                        {
                            string strMessage = "";
                            strMessage += "<Message>";
                            strMessage += "<TenantID>" + accountID + "</TenantID>";
                            strMessage += "<LabelID>" + strLabelID + "</LabelID>";
                            strMessage += "<Operation>Update</Operation>";
                            strMessage += "<RelationalData>LabelAutoUpdateAllContracts</RelationalData>";
                            strMessage += "</Message>";
                            General objGeneral = new General();
                            objGeneral.AddMessage(strMessage);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The whole configuration is serialized into the log entry, including rules not
                // yet inserted when the failure happened.
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                StringWriter writer = new StringWriter();
                XmlSerializer xmlSerializer = new XmlSerializer((LabelRulesConfiguration.GetType()));
                xmlSerializer.Serialize(writer, LabelRulesConfiguration);
                objErrorLog.LogError(ex, "LookupValuesManager : LabelRulesConfiguration", accountID, LogPriority.High.ToString(), ModuleType.MSAppSetting.ToString(), LogType.ERR.ToString(), writer.ToString());
            }
            return bStatus;
        }
    }
}
