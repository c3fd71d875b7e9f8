/*
 * Reads, creates, updates and deletes contract approval sheets and approval sheet templates, which
 * are kept in two Azure tables, "ContractApprovalSheets" and "ApprovalSheetTemplate", with the
 * account or tenant ID as partition key. Sheet metadata text is stored as UTF-8 bytes in
 * MetadataInBytes: the writers encode it and clear Metadata, and the two sheet readers decode it
 * back. Updating a sheet reads the stored copy first, carries its creation fields forward, and
 * renames the linked template when the sheet name changes. Update and delete of a sheet end by
 * posting an XML message through General.AddMessage. The storage handler, error log and General
 * instances are shared fields, each created on first use by any method and reused afterwards.
 * Every method catches its own exceptions and logs them instead of rethrowing, so failures reach
 * callers only as null, false or no effect.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.IO;
using System.Xml.Serialization;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using System.Text;

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        #region Contract Approval Sheets Operations 
        /// <summary>
        /// GetContractApprovalSheetDetails : Gets the Contract Approval Sheet Details
        /// </summary>
        public ContractApprovalSheetsEntity GetContractApprovalSheetDetails(string accountID, string approvalSheetID)
        {
            // Stays null when no row matches or when the query throws, so callers get the same
            // result for both cases.
            ContractApprovalSheetsEntity objContractType = null;
            try
            {
                // Created on first use and then shared by every method of this instance.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("ContractApprovalSheets");
                // Makes sure the table exists, so for a new tenant the query below finds an empty
                // table and returns no rows instead of failing.
                table.CreateIfNotExists();
                // PartitionKey is the account and RowKey is the sheet ID, so at most one entity
                // can match.
                TableQuery<ContractApprovalSheetsEntity> rangeQuery = new TableQuery<ContractApprovalSheetsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, approvalSheetID)));
                var lstContractTypes = table.ExecuteQuery(rangeQuery);
                if (lstContractTypes.Count() > 0)
                {
                    // Select is deferred, so the decoding runs only when FirstOrDefault pulls the
                    // first entity. It changes that entity in place and returns the same instance.
                    lstContractTypes = lstContractTypes.Select(c =>
                    {
                        // Turns the stored UTF-8 bytes back into text. For example, the bytes of
                        // "<m/>" become "<m/>". Null bytes give an empty string rather than null.
                        c.Metadata = c.MetadataInBytes != null ? System.Text.Encoding.UTF8.GetString(c.MetadataInBytes) : "";
                        return c;
                    });
                    objContractType = lstContractTypes.FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The exception is logged with the sheet ID and not rethrown, so the caller
                // receives null.
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractApprovalSheetDetails", accountID, LogPriority.Default.ToString(), ModuleType.Shared.ToString(), LogType.Add.ToString(), new string[] { approvalSheetID });
            }
            return objContractType;
        }

        /// <summary>
        /// GetContractApprovalSheetDetailsBySheetName : To get the ApprovalSheetDetails using the Sheetname
        /// </summary>
        public ContractApprovalSheetsEntity GetContractApprovalSheetDetailsBySheetName(string accountID, string approvalSheetName)
        {
            ContractApprovalSheetsEntity objContractType = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("ContractApprovalSheets");
                table.CreateIfNotExists();
                // Filters on the ContractApprovalSheet property instead of RowKey. Nothing here
                // forces names to be unique, so if several rows match, FirstOrDefault below takes
                // the first one the query returns.
                TableQuery<ContractApprovalSheetsEntity> rangeQuery = new TableQuery<ContractApprovalSheetsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("ContractApprovalSheet", QueryComparisons.Equal, approvalSheetName)));
                var lstContractTypes = table.ExecuteQuery(rangeQuery);
                if (lstContractTypes.Count() > 0)
                {
                    // The same deferred decoding as in GetContractApprovalSheetDetails, so the
                    // returned entity has Metadata filled in.
                    lstContractTypes = lstContractTypes.Select(c =>
                    {
                        c.Metadata = c.MetadataInBytes != null ? System.Text.Encoding.UTF8.GetString(c.MetadataInBytes) : "";
                        return c;
                    });
                    objContractType = lstContractTypes.FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logs the requested name. On failure the caller gets null, the same as when no
                // sheet matches.
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractApprovalSheetDetailsBySheetName", accountID, LogPriority.Default.ToString(), ModuleType.Shared.ToString(), LogType.Add.ToString(), new string[] { approvalSheetName });
            }
            return objContractType;
        }

        /// <summary>
        /// AddContractApprovalSheet : Inserts the Contract Approval Sheet Details
        /// </summary>
        public void AddContractApprovalSheet(string accountID, ContractApprovalSheetsEntity approvalSheet)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // Any keys the caller set are overwritten. The account always becomes the
                // partition.
                approvalSheet.PartitionKey = accountID;
                // A fresh row key is generated, so every call inserts a new row. The caller can
                // read the new ID from approvalSheet.RowKey afterwards.
                approvalSheet.RowKey = objTableStorage.GenerateRowKey();
                // A null Metadata becomes "" and then a zero-length byte array. "<a/>" becomes 4
                // bytes.
                approvalSheet.MetadataInBytes = System.Text.UTF8Encoding.UTF8.GetBytes(Convert.ToString(approvalSheet.Metadata != null ? approvalSheet.Metadata : ""));
                // Cleared so the text is written only in its byte form.
                approvalSheet.Metadata = "";
                objTableStorage.InsertItem("ContractApprovalSheets", approvalSheet, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The whole entity is serialized to XML so the log entry holds what was being
                // inserted.
                StringWriter writer = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(approvalSheet.GetType());
                serializer.Serialize(writer, approvalSheet);
                objErrorLog.LogError(ex, "LookupValuesManager : AddContractApprovalSheet", accountID, LogPriority.Low.ToString(), ModuleType.Shared.ToString(), LogType.Add.ToString(), new string[] { writer.ToString() });
            }
        }

        /// <summary>
        /// UpdateContractApprovalSheet : Updates the Contract Approval Sheet Details
        /// </summary>
        public void UpdateContractApprovalSheet(string accountID, string approvalSheetID, ContractApprovalSheetsEntity approvalSheet)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // Get the Source Contract Approval Sheet Details
                var objSubmissionForSource = new ContractApprovalSheetsEntity();
                // Returns null when the sheet does not exist. The property reads below would then
                // throw, and the catch logs it before anything is written or queued.
                objSubmissionForSource = GetContractApprovalSheetDetails(accountID, approvalSheetID);
                // Update the template if the approval sheet name is changed
                if (objSubmissionForSource.ContractApprovalSheet != approvalSheet.ContractApprovalSheet)
                {
                    var objTemplate = GetApprovalSheetTemplate(accountID, objSubmissionForSource.ContractApprovalSheetTemplate);
                    if (objTemplate != null)
                    {
                        objTemplate.ApprovalSheet = approvalSheet.ContractApprovalSheet;
                        // This runs before the sheet merge. If the merge later throws, the
                        // template already carries the new name.
                        UpdateApprovalSheetTemplate(accountID, objTemplate.RowKey, objTemplate);
                    }
                }

                // Keys come from the arguments, not from the incoming entity, so the merge targets
                // the existing row.
                approvalSheet.PartitionKey = accountID;
                approvalSheet.RowKey = approvalSheetID;
                // The "*" ETag makes the merge unconditional, so it overwrites whatever version is
                // stored.
                approvalSheet.ETag = "*";
                // Creation fields come from the stored copy, so a caller cannot change them
                // through an update.
                approvalSheet.Created = objSubmissionForSource.Created;
                approvalSheet.CreatedBy = objSubmissionForSource.CreatedBy;
                // The caller's Metadata is discarded. The stored text, decoded by
                // GetContractApprovalSheetDetails, is re-encoded, so this overload leaves metadata
                // unchanged.
                approvalSheet.Metadata = objSubmissionForSource.Metadata;
                approvalSheet.MetadataInBytes = System.Text.UTF8Encoding.UTF8.GetBytes(Convert.ToString(approvalSheet.Metadata != null ? approvalSheet.Metadata : ""));
                approvalSheet.Metadata = "";
                // An empty template ID in the request keeps the sheet's current template ID and
                // name.
                if (String.IsNullOrEmpty(approvalSheet.ContractApprovalSheetTemplate))
                {
                    approvalSheet.ContractApprovalSheetTemplate = objSubmissionForSource.ContractApprovalSheetTemplate;
                    approvalSheet.ContractApprovalSheetTemplateName = objSubmissionForSource.ContractApprovalSheetTemplateName;
                }

                string strQueueMessage = string.Empty;

                // The message is built by plain string concatenation. The sheet name and contract
                // type values are XML-escaped so the consumer receives well-formed XML.
                strQueueMessage = strQueueMessage + "<Message>";
                strQueueMessage = strQueueMessage + "<TenantID>" + accountID + "</TenantID>";
                strQueueMessage = strQueueMessage + "<ApprovalSheetID>" + approvalSheetID + "</ApprovalSheetID>";
                // For example, a name "A & B" is written as "A &amp; B". Old values come from the
                // stored sheet and new contract types come from the request. TenantID and
                // ApprovalSheetID are inserted unescaped.
                strQueueMessage = strQueueMessage + "<OldApprovalSheetName>" + System.Security.SecurityElement.Escape(objSubmissionForSource.ContractApprovalSheet) + "</OldApprovalSheetName>";
                strQueueMessage = strQueueMessage + "<OldContractTypes>" + System.Security.SecurityElement.Escape(objSubmissionForSource.ContractType) + "</OldContractTypes>";
                strQueueMessage = strQueueMessage + "<NewContractTypes>" + System.Security.SecurityElement.Escape(approvalSheet.ContractType) + "</NewContractTypes>";
                // Appended by string concatenation, so its ToString form goes into the message.
                strQueueMessage = strQueueMessage + "<IsDefaultApprovalSheet>" + approvalSheet.IsDefaultApprovalSheet + "</IsDefaultApprovalSheet>";
                strQueueMessage = strQueueMessage + "<RelationalData>ContractApprovalSheet</RelationalData>";
                strQueueMessage = strQueueMessage + "<Operation>Update</Operation>";

                strQueueMessage = strQueueMessage + "</Message>";

                if (objGeneral == null)
                    objGeneral = new General();

                // The merge runs before the message is queued, so if the merge throws, no message
                // is sent.
                objTableStorage.Merge("ContractApprovalSheets", approvalSheet, true);

                // The consumer of this message receives both the old and the new name and contract
                // types for the sheet.
                objGeneral.AddMessage(strQueueMessage);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(approvalSheet.GetType());
                serializer.Serialize(writer, approvalSheet);
                // The log gets the sheet ID plus the serialized entity that was being written.
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateContractType", accountID, LogPriority.Low.ToString(), ModuleType.Shared.ToString(), LogType.Add.ToString(), new string[] { approvalSheetID, writer.ToString() });
            }
        }

        /// <summary>
        /// UpdateContractApprovalSheet : Updates the Contract Approval Sheet Details with the given metadata
        /// </summary>
        public void UpdateContractApprovalSheet(string accountID, string approvalSheetID, string metadataXml, ContractApprovalSheetsEntity approvalSheet)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // Get the Source Contract Approval Sheet Details
                var objSubmissionForSource = new ContractApprovalSheetsEntity();
                // Same lookup as the other overload. A missing sheet throws on the next property
                // read and is logged.
                objSubmissionForSource = GetContractApprovalSheetDetails(accountID, approvalSheetID);
                // Update the template if the approval sheet name is changed
                if (objSubmissionForSource.ContractApprovalSheet != approvalSheet.ContractApprovalSheet)
                {
                    var objTemplate = GetApprovalSheetTemplate(accountID, objSubmissionForSource.ContractApprovalSheetTemplate);
                    if (objTemplate != null)
                    {
                        objTemplate.ApprovalSheet = approvalSheet.ContractApprovalSheet;
                        UpdateApprovalSheetTemplate(accountID, objTemplate.RowKey, objTemplate);
                    }
                }

                approvalSheet.PartitionKey = accountID;
                approvalSheet.RowKey = approvalSheetID;
                approvalSheet.ETag = "*";
                approvalSheet.Created = objSubmissionForSource.Created;
                approvalSheet.CreatedBy = objSubmissionForSource.CreatedBy;
                // Unlike the other overload, the given XML replaces the stored metadata. A null
                // value is stored as zero bytes.
                approvalSheet.Metadata = metadataXml;
                approvalSheet.MetadataInBytes = System.Text.UTF8Encoding.UTF8.GetBytes(Convert.ToString(approvalSheet.Metadata != null ? approvalSheet.Metadata : ""));
                approvalSheet.Metadata = "";
                if (String.IsNullOrEmpty(approvalSheet.ContractApprovalSheetTemplate))
                {
                    approvalSheet.ContractApprovalSheetTemplate = objSubmissionForSource.ContractApprovalSheetTemplate;
                    approvalSheet.ContractApprovalSheetTemplateName = objSubmissionForSource.ContractApprovalSheetTemplateName;
                }

                // This overload ends after the merge. It posts no queue message even when the name
                // or contract types change.
                objTableStorage.Merge("ContractApprovalSheets", approvalSheet, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(approvalSheet.GetType());
                serializer.Serialize(writer, approvalSheet);
                // The metadata XML is logged along with the entity, because it is not kept on the
                // entity after encoding.
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateContractApprovalSheet", accountID, LogPriority.Low.ToString(), ModuleType.Shared.ToString(), LogType.Add.ToString(), new string[] { approvalSheetID, metadataXml, writer.ToString() });
            }
        }

        /// <summary>
        /// DeleteContractApprovalSheet : Deletes the Contract Approval Sheet information
        /// </summary>
        public void DeleteContractApprovalSheet(string accountID, string approvalSheetID)
        {
            string approvalSheetName = string.Empty;
            string contractTypes = string.Empty;
            string isDefaultApprovalSheet = string.Empty;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // When the sheet does not exist this returns null, the next line throws, and
                // nothing is deleted or queued.
                var objApprovalSheetDetails = GetContractApprovalSheetDetails(accountID, approvalSheetID);
                // Name, contract types and default flag are captured before the delete, because
                // the message below is built from them.
                approvalSheetName = objApprovalSheetDetails.ContractApprovalSheet;
                contractTypes = objApprovalSheetDetails.ContractType;
                isDefaultApprovalSheet = objApprovalSheetDetails.IsDefaultApprovalSheet;
                // The sheet row is removed first, before its templates.
                var objDataShowInGrid = objTableStorage.Delete("ContractApprovalSheets", objApprovalSheetDetails, true);

                // Remove templates based on approval sheet
                IEnumerable<ApprovalSheetTemplateEntity> objApprovalSheet = GetApprovalSheetTemplateByApprovalSheet(accountID, approvalSheetName);

                if (objApprovalSheet != null)
                {
                    foreach (ApprovalSheetTemplateEntity template in objApprovalSheet)
                    {
                        // A new blob handler is created for each template.
                        BlobStorageHandler objBlobHandler = new BlobStorageHandler();

                        // Only the last two path segments are kept. For example,
                        // ".../folder/name.pdf" gives "folder/name.pdf" as the file passed to
                        // DeleteFile.
                        string[] urlList = template.BlobDocumentURL.Split('/');
                        string strFileName = urlList[urlList.Length - 2];
                        string strExtension = urlList[urlList.Length - 1];
                        // The blob is deleted before the table row. An exception here stops the
                        // loop, leaves that template row and all later ones in place, and skips
                        // the queue message.
                        objBlobHandler.DeleteFile(strFileName + "/" + strExtension);

                        objTableStorage.Delete("ApprovalSheetTemplate", template, true);
                    }
                }

                // Built only after the sheet and its templates are deleted, from the values
                // captured before the delete.
                string strQueueMessage = string.Empty;
                strQueueMessage = strQueueMessage + "<Message>";
                strQueueMessage = strQueueMessage + "<TenantID>" + accountID + "</TenantID>";
                strQueueMessage = strQueueMessage + "<ApprovalSheetID>" + approvalSheetID + "</ApprovalSheetID>";
                strQueueMessage = strQueueMessage + "<ApprovalSheetName>" + System.Security.SecurityElement.Escape(approvalSheetName) + "</ApprovalSheetName>";
                strQueueMessage = strQueueMessage + "<ContractTypes>" + System.Security.SecurityElement.Escape(contractTypes) + "</ContractTypes>";
                strQueueMessage = strQueueMessage + "<IsDefaultApprovalSheet>" + isDefaultApprovalSheet + "</IsDefaultApprovalSheet>";
                strQueueMessage = strQueueMessage + "<RelationalData>ContractApprovalSheet</RelationalData>";
                strQueueMessage = strQueueMessage + "<Operation>Delete</Operation>";

                strQueueMessage = strQueueMessage + "</Message>";

                if (objGeneral == null)
                    objGeneral = new General();
                // If anything above throws, this message is never sent.
                objGeneral.AddMessage(strQueueMessage);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteContractApprovalSheet", accountID, LogPriority.Low.ToString(), ModuleType.Shared.ToString(), LogType.Add.ToString(), new string[] { approvalSheetID });
            }
        }
        #endregion Contract Approval Sheets Operations 

        #region Approval Sheet Template Operations 
        /// <summary>
        /// AddApprovalSheetTemplate : Insert the ApprovalSheetTemplate
        /// </summary>
        public bool AddApprovalSheetTemplate(string tenantID, ApprovalSheetTemplateEntity SumEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable table = objTableStorage.GetTableReference("ApprovalSheetTemplate");
                table.CreateIfNotExists();
                // The tenant becomes the partition and a newly generated row key is assigned, so
                // every call inserts a new template row.
                SumEntity.PartitionKey = tenantID;
                SumEntity.RowKey = objTableStorage.GenerateRowKey();
                objTableStorage.InsertItem("ApprovalSheetTemplate", SumEntity, true);
                // True only after the insert returns. Any exception is logged and turns into
                // false.
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter writer = new StringWriter();
                // The template entity is serialized to XML so the log records what was being
                // inserted.
                XmlSerializer serializer = new XmlSerializer(SumEntity.GetType());
                serializer.Serialize(writer, SumEntity);
                objErrorLog.LogError(ex, "LookupValuesManager : AddApprovalSheetTemplate", tenantID, LogPriority.Low.ToString(), ModuleType.ApprovalSheetTemplate.ToString(), LogType.Add.ToString(), new string[] { writer.ToString() });
                return false;
            }
        }

        /// <summary>
        /// GetApprovalSheetTemplates : get ApprovalSheetTemplateEntity details
        /// </summary>
        public IEnumerable<ApprovalSheetTemplateEntity> GetApprovalSheetTemplates(string accountID)
        {
            IEnumerable<ApprovalSheetTemplateEntity> lstApprovalSheetTemplateEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("ApprovalSheetTemplate");
                table.CreateIfNotExists();
                TableQuery<ApprovalSheetTemplateEntity> rangeQuery = new TableQuery<ApprovalSheetTemplateEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                // ToList reads every row of the tenant before sorting. OrderBy on the template
                // name uses the default string comparer, which depends on the current culture. A
                // tenant with no templates gets an empty sequence.
                lstApprovalSheetTemplateEntity = table.ExecuteQuery(rangeQuery).ToList().OrderBy(a => a.ApprovalSheetTemplateName);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // On failure the method returns null, which callers must tell apart from an empty
                // result.
                objErrorLog.LogError(ex, "LookupValuesManager : GetApprovalSheetTemplateDocuments", accountID, LogPriority.Low.ToString(), ModuleType.ApprovalSheetTemplate.ToString(), LogType.Add.ToString(), new string[] { });
            }
            return lstApprovalSheetTemplateEntity;
        }

        /// <summary>
        /// DeleteApprovalSheetTemplate deletes the ApprovalSheetTemplate
        /// </summary>
        public void DeleteApprovalSheetTemplate(string accountID, string entityID)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // Returns null when no template has this ID, and that null is what gets passed to
                // Delete.
                ApprovalSheetTemplateEntity objApprovalSheetTemplateEntity = GetApprovalSheetTemplate(accountID, entityID);
                // The delete goes through the shared storage handler with the fetched entity, so
                // it uses the keys that are actually stored.
                objTableStorage.Delete("ApprovalSheetTemplate", objApprovalSheetTemplateEntity, true);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteApprovalSheetTemplate", accountID, LogPriority.Low.ToString(), ModuleType.ApprovalSheetTemplate.ToString(), LogType.Add.ToString(), new string[] { entityID });
            }
        }

        /// <summary>
        /// GetApprovalSheetTemplate get ApprovalSheetTemplateEntity details
        /// </summary>
        public ApprovalSheetTemplateEntity GetApprovalSheetTemplate(string accountID, string entityID)
        {
            ApprovalSheetTemplateEntity objApprovalSheetTemplate = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("ApprovalSheetTemplate");
                table.CreateIfNotExists();
                // Matches on tenant partition and template row key, so at most one template is
                // found.
                TableQuery<ApprovalSheetTemplateEntity> rangeQuery = new TableQuery<ApprovalSheetTemplateEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, entityID)));
                var lstApprovalSheetTemplates = table.ExecuteQuery(rangeQuery);
                // Leaves the result null when nothing matches.
                if (lstApprovalSheetTemplates.Count() > 0)
                    objApprovalSheetTemplate = lstApprovalSheetTemplates.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // After logging, the caller receives null, the same as for a missing template.
                objErrorLog.LogError(ex, "LookupValuesManager : GetApprovalSheetTemplate", accountID, LogPriority.Low.ToString(), ModuleType.ApprovalSheetTemplate.ToString(), LogType.Add.ToString(), new string[] { entityID });
            }
            return objApprovalSheetTemplate;
        }

        /// <summary>
        /// UpdateApprovalSheetTemplate updates ApprovalSheetTemplate details
        /// </summary>
        public void UpdateApprovalSheetTemplate(string accountID, string templateID, ApprovalSheetTemplateEntity summeryTemplate)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The keys are overwritten from the arguments, and the "*" ETag makes the merge
                // overwrite the stored row whatever its current version.
                summeryTemplate.PartitionKey = accountID;
                summeryTemplate.RowKey = templateID;
                summeryTemplate.ETag = "*";
                // Merges the entity's properties into the existing template row.
                objTableStorage.Merge("ApprovalSheetTemplate", summeryTemplate, true);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(summeryTemplate.GetType());
                serializer.Serialize(writer, summeryTemplate);
                // The template ID and the serialized entity are logged so a failed update can be
                // traced.
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateApprovalSheetTemplate", accountID, LogPriority.Low.ToString(), ModuleType.ApprovalSheetTemplate.ToString(), LogType.Add.ToString(), new string[] { templateID, writer.ToString() });
            }
        }

        #endregion Approval Sheet Template Operations 
    }
}
