/*
 * Reads and writes per-account rows in three Azure tables: document templates in
 * "TemplateDocuments", report settings in "ReportSettings", and milestones on rows in
 * "ContractTypes". In every table the PartitionKey is the account ID. Each method creates the
 * shared storage handler on first use, then builds a partition filter and, for point lookups, a
 * RowKey filter. Most of the storage work sits inside a try/catch that logs the exception through
 * the shared error log and returns null, false or nothing instead of rethrowing. Some methods
 * chain others: DeleteTemplateDocument reads the row through GetTemplate first, and
 * GetReportDetails seeds a missing row through AddBlankReport. UpdateReport turns comma-separated
 * field names into XML metadata before merging.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure.Storage.Blob;
using Cyvivik.eContracts365.TableEntities;
using System.IO;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Queue;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ContractManager;

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        /// <summary>
        /// Returns the account's templates that apply to the given contract area. Templates whose
        /// ContractArea is empty count as general and are kept for every area. Example: rows with
        /// ContractArea "", "Sales" and "HR", queried with "Sales", yield the "" and "Sales" rows,
        /// sorted by TemplateName. Returns null when any step throws.
        /// </summary>
        public IEnumerable<DocumentTemplateEntity> GetTemplateDocuments(string accountID, string contractArea)
        {
            IEnumerable<DocumentTemplateEntity> returnObj = null;
            try
            {
                #region Access TableStorage
                // objTableStorage is a shared field created on first use, so each method checks it
                // for null before touching storage.
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();

                CloudTable table = objTableStorage.GetTableReference("TemplateDocuments");
                // Creates the table on first access, so a new account or environment gets an empty
                // result instead of a missing-table error.
                table.CreateIfNotExists();
                #endregion

                // Only the PartitionKey filter is sent to Table storage. The ContractArea test
                // below runs in memory over every template of the account.
                var query = new TableQuery<DocumentTemplateEntity>()
                            .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                // ToList loads the rows once, and OrderBy then sorts them when the caller
                // enumerates the result. An empty ContractArea string has a Count() of zero, which
                // marks a general template.
                returnObj = table.ExecuteQuery(query).Where(a => a.ContractArea.Count() == 0 || a.ContractArea == contractArea).ToList().OrderBy(a => a.TemplateName);
            }
            catch (Exception ex)
            {
                // The error log is also a shared field created on first failure. It records the
                // exception with the method name, account and inputs, and the method then returns
                // its default value.
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : GetTemplateDocuments", accountID, LogPriority.Critical.ToString(), ModuleType.GeneralSettings.ToString(), LogType.BusinessLogicLayer.ToString(), contractArea);
            }
            return returnObj;
        }

        /// <summary>
        /// Returns only the account's general templates, those with an empty ContractArea, sorted
        /// by TemplateName. These are the same rows that GetTemplateDocuments includes for every
        /// area.
        /// </summary>
        public IEnumerable<DocumentTemplateEntity> GetTemplateDocumentsExcludeContractArea(string accountID)
        {
            IEnumerable<DocumentTemplateEntity> returnObj = null;
            try
            {
                #region Access TableStorage
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();

                CloudTable table = objTableStorage.GetTableReference("TemplateDocuments");
                table.CreateIfNotExists();
                #endregion

                var query = new TableQuery<DocumentTemplateEntity>()
                            .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                returnObj = table.ExecuteQuery(query).Where(a => a.ContractArea.Count() == 0).ToList().OrderBy(a => a.TemplateName);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : GetTemplateDocumentsExcludeContractArea", accountID, LogPriority.Critical.ToString(), ModuleType.GeneralSettings.ToString(), LogType.BusinessLogicLayer.ToString());
            }
            return returnObj;
        }

        /// <summary>
        /// Reports whether the account already has a template with this name, comparing trimmed,
        /// lower-cased names, so " Master NDA " matches "master nda". Unlike GetTemplateByName, the
        /// match runs in memory after loading every template in the partition.
        /// </summary>
        public bool CheckDocumentTemplateNameExists(string accountID, string vDocumentTemplateName)
        {
            bool isExists = false;
            IEnumerable<DocumentTemplateEntity> templatedocs = null;
            try
            {
                #region Access TableStorage
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();
                CloudTable table = objTableStorage.GetTableReference("TemplateDocuments");
                table.CreateIfNotExists();
                #endregion

                var query = new TableQuery<DocumentTemplateEntity>()
                    .Where(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                templatedocs = table.ExecuteQuery(query).ToList();
                // This Where is deferred, so the name comparison runs only when ToList is called
                // below.
                templatedocs = templatedocs.Where(s => s.TemplateName.ToLower().Trim().Equals(vDocumentTemplateName.ToLower().Trim()));
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : CheckDocumentTemplateNameExists", accountID, LogPriority.Critical.ToString(), ModuleType.GeneralSettings.ToString(), LogType.BusinessLogicLayer.ToString(), vDocumentTemplateName);
            }

            // templatedocs stays null when the load fails, so a storage error reports false.
            if (templatedocs != null)
            {
                if (templatedocs.ToList().Count > 0)
                {
                    isExists = true;
                }
            }

            return isExists;
        }

        /// <summary>
        /// Reads the row through GetTemplate first, so the entity handed to Delete carries the
        /// stored keys and ETag. Errors are logged with the entity ID and are not rethrown.
        /// </summary>
        public void DeleteTemplateDocument(string accountID, string entityID)
        {
            try
            {
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();

                DocumentTemplateEntity objTemplate = GetTemplate(accountID, entityID);
                objTableStorage.Delete("TemplateDocuments", objTemplate);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteTemplateDocument", accountID, LogPriority.Critical.ToString(), ModuleType.GeneralSettings.ToString(), LogType.BusinessLogicLayer.ToString(), entityID);
            }
        }

        /// <summary>
        /// Point lookup by PartitionKey (account) and RowKey (template ID). Returns null when no
        /// row matches or the query fails.
        /// </summary>
        public DocumentTemplateEntity GetTemplate(string accountID, string entityID)
        {
            DocumentTemplateEntity returnObj = null;
            try
            {
                #region Access TableStorage
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();

                CloudTable table = objTableStorage.GetTableReference("TemplateDocuments");
                table.CreateIfNotExists();
                #endregion

                var query = new TableQuery<DocumentTemplateEntity>()
                            .Where(
                                            TableQuery.CombineFilters(
                                                                                TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                                                                                TableOperators.And,
                                                            TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, entityID)));

                IEnumerable<DocumentTemplateEntity> templatedocs = table.ExecuteQuery(query);

                // Count() enumerates the query result and FirstOrDefault enumerates it again.
                if (templatedocs.Count() > 0)
                    returnObj = templatedocs.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : GetTemplate", accountID, LogPriority.Critical.ToString(), ModuleType.GeneralSettings.ToString(), LogType.BusinessLogicLayer.ToString(), entityID);
            }
            return returnObj;
        }

        /// <summary>
        /// Looks up by the TemplateName property inside the account's partition. Table storage runs
        /// the filter as an exact match, without the trimming and case folding that
        /// CheckDocumentTemplateNameExists applies. If several rows share the name, the first one
        /// returned wins.
        /// </summary>
        public DocumentTemplateEntity GetTemplateByName(string accountID, string templateName)
        {
            DocumentTemplateEntity returnObj = null;
            try
            {
                #region Access TableStorage
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();

                CloudTable table = objTableStorage.GetTableReference("TemplateDocuments");
                table.CreateIfNotExists();
                #endregion

                var query = new TableQuery<DocumentTemplateEntity>()
                            .Where(
                                            TableQuery.CombineFilters(
                                                                                TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                                                                                TableOperators.And,
                                                            TableQuery.GenerateFilterCondition("TemplateName", QueryComparisons.Equal, templateName)));

                IEnumerable<DocumentTemplateEntity> templatedocs = table.ExecuteQuery(query);
                if (templatedocs.Count() > 0)
                    returnObj = templatedocs.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : GetTemplateByName", accountID, LogPriority.Critical.ToString(), ModuleType.GeneralSettings.ToString(), LogType.BusinessLogicLayer.ToString(), templateName);
            }
            return returnObj;
        }

        /// <summary>
        /// Writes the template under the given account and template ID, overriding any keys the
        /// caller set on the entity.
        /// </summary>
        public void UpdateDocumentTemplate(string accountID, string templateID, DocumentTemplateEntity documentTemplate)
        {
            try
            {
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();
                documentTemplate.PartitionKey = accountID;
                documentTemplate.RowKey = templateID;
                // A null ContractArea is stored as "", which the listing methods treat as a
                // general template shown for every contract area.
                documentTemplate.ContractArea = documentTemplate.ContractArea != null ? documentTemplate.ContractArea : "";
                // The wildcard ETag makes the write apply whatever the stored row's current
                // version is.
                documentTemplate.ETag = "*";
                objTableStorage.Merge("TemplateDocuments", documentTemplate);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                // The entity being written is serialized to XML and logged with the template ID,
                // so the attempted values can be inspected.
                using (StringWriter writer = new StringWriter())
                {
                    var serializer = new System.Xml.Serialization.XmlSerializer(documentTemplate.GetType());
                    serializer.Serialize(writer, documentTemplate);
                    objErrorLog.LogError(ex, "LookupValuesManager : UpdateDocumentTemplate", accountID, LogPriority.Critical.ToString(), ModuleType.GeneralSettings.ToString(), LogType.BusinessLogicLayer.ToString(), templateID, writer.ToString());
                }
            }
        }

        /// <summary>
        /// Returns the report settings row for the account and report ID. When no row exists, it
        /// seeds a blank row through AddBlankReport with a title chosen from the report ID. In that
        /// case this call returns a new, empty ReportsEntity rather than the inserted row.
        /// </summary>
        public ReportsEntity GetReportDetails(string accountID, string reportID)
        {
            ReportsEntity returnObj = null;
            try
            {
                #region Access TableStorage
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();
                CloudTable table = objTableStorage.GetTableReference("ReportSettings");
                table.CreateIfNotExists();
                #endregion

                var query = new TableQuery<ReportsEntity>()
                            .Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                                                                                                    TableOperators.And,
                                                                                                    TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, reportID)));

                // The query is executed once to count the rows and again to take the first one.
                if (table.ExecuteQuery(query).Count() > 0)
                {
                    returnObj = table.ExecuteQuery(query).First();
                }
                else
                {
                    ReportsEntity addReport = new ReportsEntity();
                    string reportTitle=string.Empty;
                    // Only IDs "1" through "7" have titles. Each test is independent and at most
                    // one can match. Example: "3" gives "Contract Financial", while "8" leaves the
                    // title empty.
                    if (reportID == "1")
                        reportTitle = "Contract Summary";
                    if (reportID == "2")
                        reportTitle = "Upcoming Renewal";
                    if (reportID == "3")
                        reportTitle = "Contract Financial";
                    if (reportID == "4")
                        reportTitle = "Contract Activity";
                    if (reportID == "5")
                        reportTitle = "Contract Ownership";
                    if (reportID == "6")
                        reportTitle = "Expirations and Terminations";
                    if (reportID == "7")
                        reportTitle = "Contract Milestone";

                    returnObj = addReport;
                    // After this insert, the next call for the same ID finds the stored row and
                    // takes the first branch.
                    AddBlankReport(accountID, reportID, reportTitle);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : GetReportDetails", accountID, LogPriority.High.ToString(), ModuleType.ReportingAnalytics.ToString(), LogType.BusinessLogicLayer.ToString(), reportID);
            }
            return returnObj;
        }

        /// <summary>
        /// Lists all report settings of the account sorted by ReportTitle, or returns null on
        /// failure.
        /// </summary>
        public IEnumerable<ReportsEntity> GetReports(string accountID)
        {
            IEnumerable<ReportsEntity> returnObj = null;
            try
            {
                #region Access TableStorage
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();
                CloudTable table = objTableStorage.GetTableReference("ReportSettings");
                table.CreateIfNotExists();
                #endregion

                var query = new TableQuery<ReportsEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                // ToList loads the partition once, and the ordering is applied when the caller
                // enumerates the result.
                returnObj = table.ExecuteQuery(query).ToList().OrderBy(a => a.ReportTitle);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : GetReports", accountID, LogPriority.High.ToString(), ModuleType.ReportingAnalytics.ToString(), LogType.BusinessLogicLayer.ToString());
            }
            return returnObj;
        }

        /// <summary>
        /// Stores the report under the given account and report ID. ReportColumns and ReportFilters
        /// arrive as comma-separated field names, and each is replaced by XML describing every
        /// field before the merge.
        /// </summary>
        public void UpdateReport(string accountID, string reportID, ReportsEntity reportEntity)
        {
            try
            {
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();
                reportEntity.PartitionKey = accountID;
                reportEntity.RowKey = reportID;
                reportEntity.ETag = "*";

                if (reportEntity.ReportColumns != null)
                {
                    string strReportFieldsMetadata = "<ReportColumns>";
                    // Split does not trim, so "Title, Value" looks up "Title" and " Value".
                    // Example: "Title,Value" becomes a ReportColumns element holding two Metadata
                    // elements, each with the field's name, type, display name and choice values.
                    foreach (string strField in reportEntity.ReportColumns.Split(','))
                    {
                        // Each name costs one field lookup. If any step in this loop throws, the
                        // catch logs it and the Merge below never runs, so nothing is saved.
                        ContractFieldsEntity contractFieldsEntity = GetContractFieldbyFieldName(accountID, strField);
                        // Field values are concatenated into the XML. Only "<" in the display name
                        // and choice values is escaped: readers escape every "&" before parsing.
                        strReportFieldsMetadata += "<Metadata><FieldName>" + contractFieldsEntity.FieldName + "</FieldName><FieldType>" + contractFieldsEntity.FieldType +
                                                   "</FieldType><FieldDisplayName>" + (contractFieldsEntity.FieldDisplayName ?? "").Replace("<", "&lt;") + "</FieldDisplayName><ChoiceValues>"
                                                   + (contractFieldsEntity.ChoiceValues ?? "").Replace("<", "&lt;") + "</ChoiceValues></Metadata>";
                    }
                    strReportFieldsMetadata += "</ReportColumns>";
                    reportEntity.ReportColumns = strReportFieldsMetadata;
                }

                if (reportEntity.ReportFilters != null)
                {
                    // Same expansion as for ReportColumns, wrapped in a ReportFilters element
                    // instead.
                    string strReportFieldsMetadata = "<ReportFilters>";
                    foreach (string strField in reportEntity.ReportFilters.Split(','))
                    {
                        ContractFieldsEntity contractFieldsEntity = GetContractFieldbyFieldName(accountID, strField);
                        strReportFieldsMetadata += "<Metadata><FieldName>" + contractFieldsEntity.FieldName + "</FieldName><FieldType>" + contractFieldsEntity.FieldType +
                                                   "</FieldType><FieldDisplayName>" + (contractFieldsEntity.FieldDisplayName ?? "").Replace("<", "&lt;") + "</FieldDisplayName><ChoiceValues>"
                                                   + (contractFieldsEntity.ChoiceValues ?? "").Replace("<", "&lt;") + "</ChoiceValues></Metadata>";
                    }
                    strReportFieldsMetadata += "</ReportFilters>";
                    reportEntity.ReportFilters = strReportFieldsMetadata;
                }

                // The entity reaches storage only after both expansions have finished without
                // throwing.
                objTableStorage.Merge("ReportSettings", reportEntity);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                using (StringWriter writer = new StringWriter())
                {
                    // The entity logged here already holds whatever expansion finished before the
                    // failure.
                    var serializer = new System.Xml.Serialization.XmlSerializer(reportEntity.GetType());
                    serializer.Serialize(writer, reportEntity);
                    objErrorLog.LogError(ex, "LookupValuesManager : UpdateReport", accountID, LogPriority.Critical.ToString(), ModuleType.ReportingAnalytics.ToString(), LogType.BusinessLogicLayer.ToString(), reportID, writer.ToString());
                }
            }
        }

        /// <summary>
        /// Inserts a placeholder settings row with an empty audience, filters and columns, and
        /// returns it. An insert failure is logged, and the unsaved entity is still returned.
        /// </summary>
        private ReportsEntity AddBlankReport(string accountID, string reportID, string reportTitle)
        {
            ReportsEntity returnObj = new ReportsEntity();

            try
            {
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();
                returnObj.PartitionKey = accountID;
                returnObj.RowKey = reportID;
                returnObj.ETag = "*";
                returnObj.ReportTitle = reportTitle;
                returnObj.Audience = "";
                returnObj.ReportFilters = "";
                returnObj.ReportColumns = "";
                objTableStorage.Insert("ReportSettings", returnObj);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : AddBlankReport", accountID, LogPriority.High.ToString(), ModuleType.ReportingAnalytics.ToString(), LogType.BusinessLogicLayer.ToString(), reportID, reportTitle);
            }

            return returnObj;
        }

        /// <summary>
        /// Inserts a new report row in the account's partition. RowKey is not set here, so the
        /// caller must provide it on the entity.
        /// </summary>
        public void AddReport(string accountID, ReportsEntity reportEntity)
        {
            try
            {
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();
                reportEntity.PartitionKey = accountID;
                reportEntity.ETag = "*";

                objTableStorage.Insert("ReportSettings", reportEntity);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                using (StringWriter writer = new StringWriter())
                {
                    var serializer = new System.Xml.Serialization.XmlSerializer(reportEntity.GetType());
                    serializer.Serialize(writer, reportEntity);
                    objErrorLog.LogError(ex, "LookupValuesManager : AddReport", accountID, LogPriority.Critical.ToString(), ModuleType.ReportingAnalytics.ToString(), LogType.BusinessLogicLayer.ToString(), writer.ToString());
                }
            }
        }

        /// <summary>
        /// Reads the contract type and replaces its Milestones, with null becoming "". It then
        /// stamps ModifiedBy and the UTC modified time and merges the entity back into
        /// ContractTypes. Failures are logged with the contract type ID, milestones and user name.
        /// </summary>
        public void UpdateContractTypeMilestones(string accountID, string contractTypeID, string milestones, string userName)
        {
            try
            {
                if (objTableStorage == null) objTableStorage = new TableStorageHandler();

                ContractTypesEntity loContractTypeEntity = new ContractTypesEntity();
                loContractTypeEntity = GetContractTypeDetails(accountID, contractTypeID);
                if (milestones != null) loContractTypeEntity.Milestones = milestones; else loContractTypeEntity.Milestones = "";
                loContractTypeEntity.ETag = "*";
                loContractTypeEntity.ModifiedBy = userName;
                loContractTypeEntity.Modified = DateTime.UtcNow;
                // The Metadata text moves into MetadataInBytes as UTF-8 bytes, and the string
                // property is then cleared. As a result, the entity passed to Merge carries its
                // Metadata only in byte form. Example: "abc" becomes the three bytes 97, 98 and
                // 99.
                loContractTypeEntity.MetadataInBytes = System.Text.Encoding.UTF8.GetBytes(Convert.ToString((loContractTypeEntity.Metadata != null) ? loContractTypeEntity.Metadata : ""));
                loContractTypeEntity.Metadata = "";

                objTableStorage.Merge("ContractTypes", loContractTypeEntity);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null) objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateContractTypeMilestones", accountID, LogPriority.Critical.ToString(), ModuleType.ContractType.ToString(), LogType.BusinessLogicLayer.ToString(), contractTypeID, milestones, userName);
            }
        }
    }
}
