/*
 * Reads and maintains per-account contract field definitions stored in the "ContractFields" table.
 * Each update or delete of a field carries the change into three XML field lists held on the
 * account's GlobalFieldConfiguration entity: report, search and workflow. A delete also strips the
 * field's column from the account's saved contract reports. The field lists are edited by exact
 * text replacement of a re-encoded `<Field>` fragment, then written back before the field row
 * itself. Lazily created storage and error-log helpers are shared by every method, and each method
 * catches its own exceptions and logs them instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml;
using System.Text;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure;

using Cyvivik.eContracts365.StorageHandler;
using System.IO;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;
using System.Web;

namespace Cyvivik.eContracts365.General
{
	public partial class LookupValuesManager
	{
        #region "Contract Field getter, setters"

        /// <summary>
        /// this function gets the visible contract fields of the given group for the given tenant
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="fieldGroup"></param>
        /// <returns></returns>
        public IEnumerable<ContractFieldsEntity> GetContractFieldsByGroup(string accountID, string fieldGroup)
        {
            // Stays null if anything in the try throws, so callers get null rather than an empty
            // sequence on failure and must check for it.
            IEnumerable<ContractFieldsEntity> lstContractFieldNames = null;

            try
            {
                // Every method here creates the shared table helper on first use, so any of them
                // may be called first.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudStorageAccount mStorageAccount = objTableStorage.GetCloudStorageAccount();
                // Create the table client.
                CloudTableClient tableClient = mStorageAccount.CreateCloudTableClient();
                // Creating the table when absent means a brand-new account gets an empty result
                // instead of a storage error.
                CloudTable table = tableClient.GetTableReference("ContractFields");
                table.CreateIfNotExists();

                // Three conditions are ANDed server-side: the partition must be the account,
                // FieldGroup must match exactly, and Visible must not equal the string "false".
                // Rows with any other Visible value are kept. For example, group "Financial"
                // returns rows with Visible "true" but drops those with Visible "false".
                TableQuery<ContractFieldsEntity> query = new TableQuery<ContractFieldsEntity>().Where(
                    TableQuery.CombineFilters(
                        TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                        "and",
                        TableQuery.CombineFilters(
                        TableQuery.GenerateFilterCondition("FieldGroup", QueryComparisons.Equal, fieldGroup),
                        "and",
                        TableQuery.GenerateFilterCondition("Visible", QueryComparisons.NotEqual, "false"))
                        )
                        );

                // OrderBy is deferred, so the sort by Timestamp, oldest first, runs only when the
                // caller enumerates the result. That happens after this method's try block has
                // returned.
                lstContractFieldNames = table.ExecuteQuery(query).OrderBy(a => a.Timestamp);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logged at low priority, with the group name as extra context, and the method
                // then returns the null initialised above.
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFieldsByGroup", accountID, LogPriority.P3Low.ToString(), ModuleType.LookupValues.ToString(), LogType.Exception.ToString(), fieldGroup);
            }

            return lstContractFieldNames;
        }

        /// <summary>
        /// this function adds a new contract field
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="contractFieldsEntity"></param>
        public bool AddContractField(string accountID, ContractFieldsEntity contractFieldsEntity)
        {
            // Returns true after the insert call completes and false when any step throws. The
            // caller gets no exception either way.
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // The account ID becomes the partition key, so the field is visible to
                // GetContractFieldsByGroup for that account only. Any keys the caller set are
                // overwritten.
                contractFieldsEntity.PartitionKey = accountID;
                // A fresh row key from the table helper makes each call add a new row, even for a
                // field name that already exists.
                contractFieldsEntity.RowKey = objTableStorage.GenerateRowKey();
                // Created and Modified are each stamped with their own DateTime.UtcNow call, so
                // they can differ by a few ticks.
                contractFieldsEntity.Created = DateTime.UtcNow;
                contractFieldsEntity.Modified = DateTime.UtcNow;
                objTableStorage.InsertItem("ContractFields", contractFieldsEntity, true);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The entity is serialized to XML so the log records exactly what failed to
                // insert. A null entity would make GetType throw here, and that exception would
                // leave the method instead of returning false.
                StringWriter sw = new StringWriter();
                System.Xml.Serialization.XmlSerializer xmlSerializerr = new System.Xml.Serialization.XmlSerializer(contractFieldsEntity.GetType());
                xmlSerializerr.Serialize(sw, contractFieldsEntity);
                objErrorLog.LogError(ex, "LookupValuesManager : AddContractField", accountID, LogPriority.P2Medium.ToString(), ModuleType.LookupValues.ToString(), LogType.Exception.ToString(), sw.ToString());
                return false;
            }
        }

        /// <summary>
        /// this function adds a new contract field keeping its original keys
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="contractFieldsEntity"></param>
        public bool ImportContractField(string accountID, ContractFieldsEntity contractFieldsEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // Unlike AddContractField, the caller's PartitionKey and RowKey are kept as given,
                // so an imported field keeps its identity. Only the timestamps are reset to now.
                contractFieldsEntity.Created = DateTime.UtcNow;
                contractFieldsEntity.Modified = DateTime.UtcNow;
                objTableStorage.InsertItem("ContractFields", contractFieldsEntity, true);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter sw = new StringWriter();
                System.Xml.Serialization.XmlSerializer xmlSerializerr = new System.Xml.Serialization.XmlSerializer(contractFieldsEntity.GetType());
                xmlSerializerr.Serialize(sw, contractFieldsEntity);
                objErrorLog.LogError(ex, "LookupValuesManager : ImportContractField", accountID, LogPriority.P2Medium.ToString(), ModuleType.LookupValues.ToString(), LogType.Exception.ToString(), sw.ToString());
                return false;
            }
        }

        /// <summary>
        /// this function updates the contract field
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="entityID"></param>
        /// <param name="contractFieldsEntity"></param>
        public void UpdateContractField(string accountID, string entityID,ContractFieldsEntity contractFieldsEntity)
        {
            ContractFieldsEntity contractField;
            GlobalFieldConfiguration globalConfig;
            // Set when any of the three global field lists is rewritten, so
            // GlobalFieldConfiguration is only merged when one of them actually matched the field.
            bool bchanged = false;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                
                // Keys come from the arguments, not from the incoming entity, so the row addressed
                // is always accountID/entityID.
                contractFieldsEntity.PartitionKey = accountID;
                contractFieldsEntity.RowKey = entityID;
                // A null group name is normalised to an empty string, and a non-empty one is kept
                // unchanged.
                contractFieldsEntity.CustomFieldsGroupName = contractFieldsEntity.CustomFieldsGroupName != null && contractFieldsEntity.CustomFieldsGroupName != "" ? contractFieldsEntity.CustomFieldsGroupName : "";
                // An ETag of "*" makes the storage write unconditional, so a concurrent change to
                // the row is overwritten rather than rejected.
                contractFieldsEntity.ETag = "*";

                // The stored row supplies the values the caller must not change. If it comes back
                // null, the next line throws, the catch logs, and nothing is written.
                contractField = GetContractFieldDetails(accountID, entityID);
                contractFieldsEntity.Created = contractField.Created;
                contractFieldsEntity.CreatedBy = contractField.CreatedBy;
                // FieldName is always restored from the stored row. The replacement fragments
                // below therefore keep the old name, and only display name, type and the
                // search-list extras can change.
                contractFieldsEntity.FieldName = contractField.FieldName;
                contractFieldsEntity.Modified = DateTime.UtcNow;
                // ModifiedBy is cleared on every update rather than taken from the caller.
                contractFieldsEntity.ModifiedBy = String.Empty;
                // One configuration entity per account holds the three XML field lists. When none
                // exists, only the ContractFields row is merged.
                globalConfig = objUtilityManager.GetSingleEntityByAccountID<GlobalFieldConfiguration>(accountID, "GlobalFieldConfiguration");

                if (globalConfig != null)
                {
                    // Each list is handled only when it holds text; an empty or null list is left
                    // untouched.
                    if (globalConfig.ReportContractFields != "" && globalConfig.ReportContractFields != null)
                    {
                        string fieldType = "";
                        string fieldDisplayName = "";


                        string existingFieldList = Convert.ToString(globalConfig.ReportContractFields); ;
                        XDocument xmlExistingFields = new XDocument();
                        existingFieldList = HttpUtility.HtmlEncode(existingFieldList);
                        existingFieldList = existingFieldList.Replace("&lt;", "<").Replace("&gt;", ">");
                        // Only the angle brackets are turned back after HtmlEncode, so ampersands
                        // and quotes stay entity-escaped in the text; the parsed element values
                        // read below come back decoded, so the exact-string Replace further down
                        // encodes them again.
                        xmlExistingFields = XDocument.Parse(@existingFieldList);

                        // Matching trims and lower-cases both names, so " Amount" and "amount"
                        // match. A Field element without a FieldName child throws here, which
                        // aborts the whole update into the catch.
                        IEnumerable<XElement> ContractFields = from x in xmlExistingFields.Descendants("Field")
                                                               where x.Element("FieldName").Value.Trim().ToLower() == contractField.FieldName.Trim().ToLower()
                                                               select x;

                        // If several Field elements match, the values of the last one win. Only
                        // that element's text is then used to build the fragment to replace.
                        foreach (XElement contractFieldsXML in ContractFields)
                        {
                            fieldDisplayName = contractFieldsXML.Element("FieldDisplayName").Value;
                            fieldType = contractFieldsXML.Element("FieldType").Value;
                        }

                        // Count() re-runs the query over the parsed document. Zero matches leaves
                        // this list unchanged and bchanged as it was.
                        if (ContractFields != null && ContractFields.Count() > 0)
                        {
                            // The old fragment is rebuilt with no whitespace and with children in
                            // exactly this order. It matches only if the stored text has that
                            // exact shape; otherwise Replace finds nothing and the list is written
                            // back unchanged apart from the decode below. Every occurrence of the
                            // fragment is replaced.
                            existingFieldList = existingFieldList.Replace("<Field><FieldName>" + HttpUtility.HtmlEncode(contractField.FieldName) + "</FieldName><FieldDisplayName>" + HttpUtility.HtmlEncode(fieldDisplayName) + "</FieldDisplayName><FieldType>" + HttpUtility.HtmlEncode(fieldType) + "</FieldType></Field>", "<Field><FieldName>" + HttpUtility.HtmlEncode(contractFieldsEntity.FieldName) + "</FieldName><FieldDisplayName>" + HttpUtility.HtmlEncode(contractFieldsEntity.FieldDisplayName) + "</FieldDisplayName><FieldType>" + HttpUtility.HtmlEncode(contractFieldsEntity.FieldType) + "</FieldType></Field>");
                            // The decode undoes the encoding added above before the list is
                            // stored. Example: a stored display name "R&D" was encoded to
                            // "R&amp;D", parsed back to "R&D", matched as "R&amp;D" by the
                            // Replace, and is stored again as "R&D".
                            existingFieldList = HttpUtility.HtmlDecode(existingFieldList);
                            globalConfig.ReportContractFields = existingFieldList;
                            // The flag is set whenever a match was found, even if the textual
                            // Replace itself changed nothing.
                            bchanged = true;
                        }
                    }

                    // The search list has three more children than the report list: Description,
                    // DefaultField and ChoiceValues. Each of the three lists is handled
                    // independently, so a field may be changed in one list, some lists, or all of
                    // them.
                    if (globalConfig.SearchFields != "" && globalConfig.SearchFields != null)
                    {
                        string fieldType = "";
                        string fieldDisplayName = "";
                        string description = "";
                        string defaultField = "";
                        string choiceValues = "";

                        string existingFieldList = Convert.ToString(globalConfig.SearchFields); ;
                        XDocument xmlExistingFields = new XDocument();
                        existingFieldList = HttpUtility.HtmlEncode(existingFieldList);
                        existingFieldList = existingFieldList.Replace("&lt;", "<").Replace("&gt;", ">");
                        xmlExistingFields = XDocument.Parse(@existingFieldList);

                        IEnumerable<XElement> ContractFields = from x in xmlExistingFields.Descendants("Field")
                                                               where x.Element("FieldName").Value.Trim().ToLower() == contractField.FieldName.Trim().ToLower()
                                                               select x;

                        // Any matching search Field must have all five children, or .Value on a
                        // missing one throws and the update is abandoned.
                        foreach (XElement contractFieldsXML in ContractFields)
                        {
                            fieldDisplayName = contractFieldsXML.Element("FieldDisplayName").Value;
                            fieldType = contractFieldsXML.Element("FieldType").Value;
                            description = contractFieldsXML.Element("Description").Value;
                            defaultField = contractFieldsXML.Element("DefaultField").Value;
                            choiceValues = contractFieldsXML.Element("ChoiceValues").Value;
                        }

                        if (ContractFields != null && ContractFields.Count() > 0)
                        {
                            // The same exact-shape rule applies. The six children must appear in
                            // this order with no whitespace, or the entry is not replaced.
                            existingFieldList = existingFieldList.Replace("<Field><FieldName>" + HttpUtility.HtmlEncode(contractField.FieldName) + "</FieldName><FieldDisplayName>" + HttpUtility.HtmlEncode(fieldDisplayName) + "</FieldDisplayName><FieldType>" + HttpUtility.HtmlEncode(fieldType) + "</FieldType><Description>" + HttpUtility.HtmlEncode(description) + "</Description><DefaultField>" + HttpUtility.HtmlEncode(defaultField) + "</DefaultField><ChoiceValues>" + HttpUtility.HtmlEncode(choiceValues) + "</ChoiceValues></Field>", "<Field><FieldName>" + HttpUtility.HtmlEncode(contractFieldsEntity.FieldName) + "</FieldName><FieldDisplayName>" + HttpUtility.HtmlEncode(contractFieldsEntity.FieldDisplayName) + "</FieldDisplayName><FieldType>" + HttpUtility.HtmlEncode(contractFieldsEntity.FieldType) + "</FieldType><Description>" + HttpUtility.HtmlEncode(contractFieldsEntity.Description) + "</Description><DefaultField>" + HttpUtility.HtmlEncode(contractFieldsEntity.DefaultField) + "</DefaultField><ChoiceValues>" + HttpUtility.HtmlEncode(contractFieldsEntity.ChoiceValues) + "</ChoiceValues></Field>");
                            existingFieldList = HttpUtility.HtmlDecode(existingFieldList);
                            globalConfig.SearchFields = existingFieldList;
                            bchanged = true;
                        }
                    }


                    // The workflow list uses the same three-child shape as the report list.
                    if (globalConfig.WorkFlowContractFields != "" && globalConfig.WorkFlowContractFields != null)
                    {
                        string fieldType = "";
                        string fieldDisplayName = "";


                        string existingFieldList = Convert.ToString(globalConfig.WorkFlowContractFields); ;
                        XDocument xmlExistingFields = new XDocument();
                        existingFieldList = HttpUtility.HtmlEncode(existingFieldList);
                        existingFieldList = existingFieldList.Replace("&lt;", "<").Replace("&gt;", ">");
                        xmlExistingFields = XDocument.Parse(@existingFieldList);

                        IEnumerable<XElement> ContractFields = from x in xmlExistingFields.Descendants("Field")
                                                               where x.Element("FieldName").Value.Trim().ToLower() == contractField.FieldName.Trim().ToLower()
                                                               select x;

                        foreach (XElement contractFieldsXML in ContractFields)
                        {
                            fieldDisplayName = contractFieldsXML.Element("FieldDisplayName").Value;
                            fieldType = contractFieldsXML.Element("FieldType").Value;
                        }

                        if (ContractFields != null && ContractFields.Count() > 0)
                        {
                            existingFieldList = existingFieldList.Replace("<Field><FieldName>" + HttpUtility.HtmlEncode(contractField.FieldName) + "</FieldName><FieldDisplayName>" + HttpUtility.HtmlEncode(fieldDisplayName) + "</FieldDisplayName><FieldType>" + HttpUtility.HtmlEncode(fieldType) + "</FieldType></Field>", "<Field><FieldName>" + HttpUtility.HtmlEncode(contractFieldsEntity.FieldName) + "</FieldName><FieldDisplayName>" + HttpUtility.HtmlEncode(contractFieldsEntity.FieldDisplayName) + "</FieldDisplayName><FieldType>" + HttpUtility.HtmlEncode(contractFieldsEntity.FieldType) + "</FieldType></Field>");
                            existingFieldList = HttpUtility.HtmlDecode(existingFieldList);
                            globalConfig.WorkFlowContractFields = existingFieldList;
                            bchanged = true;
                        }
                    }
                }
                // The configuration is written before the field row. If that write throws, the
                // ContractFields merge is skipped, so the field row is not updated either.
                if (bchanged)
                    objTableStorage.Merge("GlobalFieldConfiguration", globalConfig, true);
                // The merge goes through the shared table helper, and because the ETag is "*" it
                // does not depend on the row's current version.
                objTableStorage.Merge("ContractFields", contractFieldsEntity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The log receives both the entity ID and the XML-serialized incoming entity, as
                // it stands after the key and timestamp changes above.
                StringWriter sw = new StringWriter();
                System.Xml.Serialization.XmlSerializer xmlSerializerr = new System.Xml.Serialization.XmlSerializer(contractFieldsEntity.GetType());
                xmlSerializerr.Serialize(sw, contractFieldsEntity);
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateContractField", accountID, LogPriority.P2Medium.ToString(), ModuleType.LookupValues.ToString(), LogType.Exception.ToString(), entityID, sw.ToString());
            }
        }

        /// <summary>
        /// this function deletes the contract field
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="entityID"></param>
        public void DeleteContractField(string accountID, string entityID)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The stored row supplies the field name used to find the field in every list and
                // saved report. A null result throws on first use and is logged.
                ContractFieldsEntity contractFieldsEntity = GetContractFieldDetails(accountID, entityID);
                GlobalFieldConfiguration globalConfig = objUtilityManager.GetSingleEntityByAccountID<GlobalFieldConfiguration>(accountID, "GlobalFieldConfiguration");
                bool bchanged = false;
              // Deletion uses the same parse-and-match steps as UpdateContractField, but replaces
              // the matched fragment with nothing.
              if (globalConfig != null)
                {
                    if (globalConfig.ReportContractFields != "" && globalConfig.ReportContractFields != null)
                    {
                        string fieldType = "";
                        string fieldDisplayName = "";


                        string existingFieldList = Convert.ToString(globalConfig.ReportContractFields); ;
                        XDocument xmlExistingFields = new XDocument();
                        // HtmlEncode followed by restoring only the angle brackets leaves text
                        // content escaped. For example, "A&B" inside an element becomes "A&amp;B"
                        // in the string, while the tags stay parseable.
                        existingFieldList = HttpUtility.HtmlEncode(existingFieldList);
                        existingFieldList = existingFieldList.Replace("&lt;", "<").Replace("&gt;", ">");
                        xmlExistingFields = XDocument.Parse(@existingFieldList);

                        IEnumerable<XElement> contractFields = from x in xmlExistingFields.Descendants("Field")
                                                               where x.Element("FieldName").Value.Trim().ToLower() == contractFieldsEntity.FieldName.Trim().ToLower()
                                                               select x;

                        foreach (XElement contractFieldsXML in contractFields)
                        {
                            fieldDisplayName = contractFieldsXML.Element("FieldDisplayName").Value;
                            fieldType = contractFieldsXML.Element("FieldType").Value;
                        }

                        if (contractFields != null && contractFields.Count() > 0)
                        {
                            // Removing a fragment by exact text means a Field whose stored text
                            // differs in whitespace or child order stays in the list, even though
                            // bchanged is set.
                            existingFieldList = existingFieldList.Replace("<Field><FieldName>" + HttpUtility.HtmlEncode(contractFieldsEntity.FieldName) + "</FieldName><FieldDisplayName>" + HttpUtility.HtmlEncode(fieldDisplayName) + "</FieldDisplayName><FieldType>" + HttpUtility.HtmlEncode(fieldType) + "</FieldType></Field>", "");
                            // The decode turns entity-escaped text back into its stored form
                            // before the list is saved.
                            existingFieldList = HttpUtility.HtmlDecode(existingFieldList);
                            globalConfig.ReportContractFields = existingFieldList;
                            bchanged = true;
                        }
                    }

                    if (globalConfig.SearchFields != "" && globalConfig.SearchFields != null)
                    {
                        string fieldType = "";
                        string fieldDisplayName = "";
                        string description = "";
                        string defaultField = "";
                        string choiceValues = "";

                        string existingFieldList = Convert.ToString(globalConfig.SearchFields); ;
                        XDocument xmlExistingFields = new XDocument();
                        existingFieldList = HttpUtility.HtmlEncode(existingFieldList);
                        existingFieldList = existingFieldList.Replace("&lt;", "<").Replace("&gt;", ">");
                        xmlExistingFields = XDocument.Parse(@existingFieldList);

                        IEnumerable<XElement> contractFields = from x in xmlExistingFields.Descendants("Field")
                                                               where x.Element("FieldName").Value.Trim().ToLower() == contractFieldsEntity.FieldName.Trim().ToLower()
                                                               select x;

                        foreach (XElement contractFieldsXML in contractFields)
                        {
                            fieldDisplayName = contractFieldsXML.Element("FieldDisplayName").Value;
                            fieldType = contractFieldsXML.Element("FieldType").Value;
                            description = contractFieldsXML.Element("Description").Value;
                            defaultField = contractFieldsXML.Element("DefaultField").Value;
                            choiceValues = contractFieldsXML.Element("ChoiceValues").Value;
                        }

                        if (contractFields != null && contractFields.Count() > 0)
                        {
                            // The search-list fragment must list all six children in this order,
                            // without whitespace, to be removed.
                            existingFieldList = existingFieldList.Replace("<Field><FieldName>" + HttpUtility.HtmlEncode(contractFieldsEntity.FieldName) + "</FieldName><FieldDisplayName>" + HttpUtility.HtmlEncode(fieldDisplayName) + "</FieldDisplayName><FieldType>" + HttpUtility.HtmlEncode(fieldType) + "</FieldType><Description>" + HttpUtility.HtmlEncode(description) + "</Description><DefaultField>" + HttpUtility.HtmlEncode(defaultField) + "</DefaultField><ChoiceValues>" + HttpUtility.HtmlEncode(choiceValues) + "</ChoiceValues></Field>", "");
                            existingFieldList = HttpUtility.HtmlDecode(existingFieldList);
                            globalConfig.SearchFields = existingFieldList;
                            bchanged = true;
                        }
                    }

                    if (globalConfig.WorkFlowContractFields != "" && globalConfig.WorkFlowContractFields != null)
                    {
                        string fieldType = "";
                        string fieldDisplayName = "";


                        string existingFieldList = Convert.ToString(globalConfig.WorkFlowContractFields); ;
                        XDocument xmlExistingFields = new XDocument();
                        existingFieldList = HttpUtility.HtmlEncode(existingFieldList);
                        existingFieldList = existingFieldList.Replace("&lt;", "<").Replace("&gt;", ">");
                        xmlExistingFields = XDocument.Parse(@existingFieldList);

                        IEnumerable<XElement> contractFields = from x in xmlExistingFields.Descendants("Field")
                                                               where x.Element("FieldName").Value.Trim().ToLower() == contractFieldsEntity.FieldName.Trim().ToLower()
                                                               select x;

                        foreach (XElement contractFieldsXML in contractFields)
                        {
                            fieldDisplayName = contractFieldsXML.Element("FieldDisplayName").Value;
                            fieldType = contractFieldsXML.Element("FieldType").Value;
                        }

                        if (contractFields != null && contractFields.Count() > 0)
                        {
                            // The workflow-list entry is removed the same way as the report-list
                            // entry.
                            existingFieldList = existingFieldList.Replace("<Field><FieldName>" + HttpUtility.HtmlEncode(contractFieldsEntity.FieldName) + "</FieldName><FieldDisplayName>" + HttpUtility.HtmlEncode(fieldDisplayName) + "</FieldDisplayName><FieldType>" + HttpUtility.HtmlEncode(fieldType) + "</FieldType></Field>", "");
                            existingFieldList = HttpUtility.HtmlDecode(existingFieldList);
                            globalConfig.WorkFlowContractFields = existingFieldList;
                            bchanged = true;
                        }
                    }
                }
                // Saved reports are cleaned only when the field has a non-blank name; a name of
                // spaces only skips this step.
                if (!string.IsNullOrEmpty(contractFieldsEntity.FieldName.Trim().ToLower()))
                {
                    // A report column is recognised as a `<Field>` holding only a `<FieldName>`,
                    // with the trimmed name and no whitespace. For example, the name "Amount"
                    // gives `<Field><FieldName>Amount</FieldName></Field>`.
                    string FieldName = "<Field><FieldName>" + contractFieldsEntity.FieldName.Trim() + "</FieldName></Field>";
                    ReportManager.ReportManager objReportManager = new ReportManager.ReportManager();
                    // Only saved reports whose ParentReportName equals "Contract" are examined.
                    IEnumerable<UserSavedReportsEntity> objEntities = objUtilityManager.GetEntities<UserSavedReportsEntity>(accountID, "UserSavedReports", "ParentReportName", "Contract");

                    if (objEntities != null && objEntities.Count() > 0)
                    {
                        // The filter ignores case, so reports that differ only in case are
                        // selected too.
                        objEntities = from c in objEntities where c.ReportDisplayColumns.ToLower().Contains(FieldName.ToLower()) select c; 
                        if (objEntities != null && objEntities.Count() > 0)
                        {
                            foreach (var item in objEntities)
                            {
                                // Replace is case-sensitive and removes every exact occurrence. A
                                // report selected only by a case difference keeps its text but is
                                // still passed to UpdateUserSavedReport.
                                item.ReportDisplayColumns = item.ReportDisplayColumns.Replace(FieldName, "");
                                objReportManager.UpdateUserSavedReport(accountID, item.RowKey, item);
                            }
                        }
                    }
                }
                // The configuration is written after the saved reports and before the row is
                // deleted. A failure here leaves the reports already changed and the field row
                // still present.
                if (bchanged)
                    objTableStorage.Merge("GlobalFieldConfiguration", globalConfig, true);

                // The field row is deleted last, so any earlier failure leaves it in place for
                // another attempt.
                objTableStorage.Delete("ContractFields", contractFieldsEntity, true);
              
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Failures are logged with the entity ID only, without the entity itself.
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteContractField", accountID, LogPriority.P2Medium.ToString(), ModuleType.LookupValues.ToString(), LogType.Exception.ToString(), entityID);
            }
        }

        /// <summary>
        /// this function removes the contract field from the group.
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="entityID"></param>
        public void RemoveContractFieldFromGroup(string accountID, string entityID)
        {
            try {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // A null result makes the group check throw, and the catch logs it.
                ContractFieldsEntity contractFieldsEntity = GetContractFieldDetails(accountID, entityID);

                // A grouped field is detached by clearing its group and keeping the row. A field
                // with no group is deleted outright instead.
                if (contractFieldsEntity.FieldGroup != null && contractFieldsEntity.FieldGroup != "")
                {
                    contractFieldsEntity.FieldGroup = "";
                    // The row is merged with FieldGroup set to an empty string.
                    // GetContractFieldsByGroup for the old group then no longer returns it.
                    objTableStorage.Merge("ContractFields", contractFieldsEntity, true);

                    // The message is built by plain concatenation with the account ID inserted
                    // unescaped. It names the tenant, the operation UpdateCustomMetadata and the
                    // related data ContractType.
                    String messageBody = "";
                    messageBody = messageBody + "<Message>";
                    messageBody = messageBody + "<TenantID>" + accountID + "</TenantID>";
                    messageBody = messageBody + "<Operation>UpdateCustomMetadata</Operation>";
                    messageBody = messageBody + "<RelationalData>ContractType</RelationalData>";
                    messageBody = messageBody + "</Message>";

                    General objGeneral = new General();
                    // A message is queued only on the detach path, not when the row is deleted.
                    objGeneral.AddMessage(messageBody);
                }
                else
                {
                    objTableStorage.Delete("ContractFields", contractFieldsEntity, true);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : RemoveContractFieldFromGroup", accountID, LogPriority.P2Medium.ToString(), ModuleType.LookupValues.ToString(), LogType.Exception.ToString(), entityID);
            }
        }

        /// <summary>
        /// this function removes the contract field from the specific contract type.
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="contracttypeid"></param>
        /// <param name="fieldname"></param>
        public void RemoveFieldFromContractType(string accountID, string contracttypeid, string fieldname)
        {
            try
            {
                string Metadata = string.Empty;
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // The contract type's current field list is loaded, and the new metadata XML is
                // rebuilt from it without the named field.
                IEnumerable<ContractFieldsEntity> cListmetadata = this.GetIEnumContractTypeMetadata(accountID, contracttypeid);

                // The name comparison is exact and case-sensitive. A name that matches nothing
                // still rewrites the metadata with every field kept.
                IEnumerable<ContractFieldsEntity> c = cListmetadata.Where(u => u.FieldName == fieldname);
                // Except compares entities with their default equality. With both sides
                // materialised from the same enumeration, the matched objects are the ones
                // dropped.
                IEnumerable<ContractFieldsEntity> cList = cListmetadata.ToList().Except(c.ToList());

                // The whole `<ContractTypeMetadata>` document is regenerated from scratch. Values
                // are concatenated without XML escaping, so they go into the document exactly as
                // they are held.
                Metadata = "<ContractTypeMetadata>";
                foreach (ContractFieldsEntity i in cList)
                {
                    // Each of the three form visibility settings defaults to "Show" when empty or
                    // null, and is trimmed otherwise. For example, " Hide " becomes "Hide" and ""
                    // becomes "Show".
                    string newform = i.Newform != null && i.Newform != "" ? i.Newform.Trim() : "Show";
                    string finalizingfrom = i.Finalizingfrom != null && i.Finalizingfrom != "" ? i.Finalizingfrom.Trim() : "Show";
                    string closeoutform = i.Closeoutform != null && i.Closeoutform != "" ? i.Closeoutform.Trim() : "Show";
                    // One `<Metadata>` element is appended per remaining field, with children in
                    // this fixed order.
                    Metadata = Metadata + "<Metadata><FieldName>" + i.FieldName + "</FieldName><FieldType>" + i.FieldType + "</FieldType><ChoiceValues>" + i.ChoiceValues + "</ChoiceValues><Description>" + i.Description + "</Description><FieldGroup>" + i.FieldGroup + "</FieldGroup><FieldHelp>" + i.FieldHelp + "</FieldHelp><HelpText>" + i.HelpText + "</HelpText><FeaturedMetadata>" + i.FeaturedMetadata + "</FeaturedMetadata><FinancialField>" + i.FinancialField + "</FinancialField><FieldDisplayName>" + i.FieldDisplayName + "</FieldDisplayName><Country>" + i.Country + "</Country><CommentYes>" + i.CommentYes + "</CommentYes><CommentNo>" + i.CommentNo + "</CommentNo><CommentRequired>" + i.CommentRequired + "</CommentRequired><Newform>" + newform.Trim() + "</Newform><Finalizingfrom>" + finalizingfrom.Trim() + "</Finalizingfrom><Closeoutform>" + closeoutform.Trim() + "</Closeoutform><CustomFieldsGroupName>" + i.CustomFieldsGroupName + "</CustomFieldsGroupName><DefaultURL>" + i.DefaultURL + "</DefaultURL></Metadata>";
                }
                Metadata += "</ContractTypeMetadata>";

                ContractTypesEntity contractTypes = new ContractTypesEntity();
                // The stored contract type replaces the blank instance created on the line above.
                // Only its metadata fields are changed before the merge.
                contractTypes = GetContractTypeDetails(accountID, contracttypeid);
                // An ETag of "*" makes the merge unconditional.
                contractTypes.ETag = "*";
                contractTypes.Metadata = Metadata;
                // The XML is kept as UTF-8 bytes. A null Metadata would be stored as an empty byte
                // array, though here it has just been set.
                contractTypes.MetadataInBytes = Encoding.UTF8.GetBytes(Convert.ToString(contractTypes.Metadata != null ? contractTypes.Metadata : ""));
                // Metadata is cleared after conversion, so the entity carries the field list only
                // in MetadataInBytes.
                contractTypes.Metadata = "";
                // The merge goes through the shared table helper on the ContractTypes table.
                objTableStorage.Merge("ContractTypes", contractTypes, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Both the contract type ID and the field name are logged as context.
                objErrorLog.LogError(ex, "LookupValuesManager : RemoveFieldFromContractType", accountID, LogPriority.P2Medium.ToString(), ModuleType.LookupValues.ToString(), LogType.Exception.ToString(), contracttypeid, fieldname);
            }
        }

        #endregion
    }
}
