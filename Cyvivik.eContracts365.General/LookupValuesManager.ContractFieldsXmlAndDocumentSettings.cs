/*
 * Keeps per-account contract field metadata and document library settings in table storage.
 * AddFieldToContractType loads a contract type's metadata XML into a DataTable, then either
 * updates one field row or inserts it next to the other rows of its group. It writes the result
 * back as UTF-8 bytes, while UpdateContractTypeMetadata replaces that XML in one step. The two
 * GetContractFieldsAsXML methods build a `<ContractTypeMetadata>` document from the account's
 * primary-group field records, using XmlText for element text. The remaining methods insert,
 * import or merge document settings and query the ContractFields table. The objTableStorage and
 * objErrorLog fields are created on first use, and every method except XmlText logs failures
 * through objErrorLog instead of throwing.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Cyvivik.eContracts365.General
{
    using System.Linq;
    using Cyvivik.eContracts365.ErrorLogManager;
    using Cyvivik.eContracts365.StorageHandler;
    using Cyvivik.eContracts365.TableEntities;
    using Microsoft.WindowsAzure.Storage.Table;
    using System.Collections.Generic;

    public partial class LookupValuesManager
    {
        /// <summary>
        /// Adds a field to one contract type's stored metadata, or updates it, matching on
        /// FieldName. If the contract type is not found, nothing is written.
        /// </summary>
        public void AddFieldToContractType(string accountID, string contracttypeid, ContractFieldsEntity modifiedEntity)
        {
            try
            {
                // The storage handler is a field shared by the methods of this class and is
                // created on first use, so it can be called in any order.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                string xmlString = string.Empty;
                // A null result means the contract type does not exist for this account, and the
                // whole update is skipped.
                var FieldTypeData = this.GetContractTypeDetails(accountID, contracttypeid);
                if (FieldTypeData != null)
                {
                    //Lets the ampersand (&) stand in the check boxes of the contract type metadata.
                    do
                    {
                        // Stored metadata may carry "&amp;" escaped more than once, so this loop
                        // collapses every layer back to a bare "&". For example, "R&amp;amp;D"
                        // becomes "R&D" after two passes.
                        FieldTypeData.Metadata = FieldTypeData.Metadata.Replace("&amp;", "&");
                    } while (FieldTypeData.Metadata.Contains("&amp;"));

                    // Every "&" is escaped exactly once here so DataSet.ReadXml can parse text
                    // such as "R&D". This must run after the loop above, or an existing "&amp;"
                    // would become "&amp;amp;".
                    FieldTypeData.Metadata = FieldTypeData.Metadata.Replace("&", "&amp;");
                    // At this point every & is escaped exactly once, so the DataSet reader accepts
                    // the text.
                    StringReader stream = new StringReader(FieldTypeData.Metadata);
                    DataSet dataset = new DataSet();
                    dataset.ReadXml(stream);
                    // The repeated Metadata elements under the root become the rows of the first
                    // table, one row per field.
                    DataTable table = dataset.Tables[0];

                    // The row assignments below write to all of these columns. Assigning to a
                    // column the table lacks throws, so any missing one is added empty first, even
                    // if the stored XML has no such element.
                    if (!table.Columns.Contains("Newform"))
                    {
                        table.Columns.Add("Newform", typeof(String));
                    }

                    if (!table.Columns.Contains("Finalizingfrom"))
                    {
                        table.Columns.Add("Finalizingfrom", typeof(String));
                    }

                    if (!table.Columns.Contains("Closeoutform"))
                    {
                        table.Columns.Add("Closeoutform", typeof(String));
                    }

                    if (!table.Columns.Contains("CustomFieldsGroupName"))
                    {
                        table.Columns.Add("CustomFieldsGroupName", typeof(String));
                    }

                    if (!table.Columns.Contains("DefaultURL"))
                    {
                        table.Columns.Add("DefaultURL", typeof(String));
                    }

                    if (!table.Columns.Contains("FeaturedMetadata"))
                    {
                        table.Columns.Add("FeaturedMetadata", typeof(String));
                    }

                    if (!table.Columns.Contains("FinancialField"))
                    {
                        table.Columns.Add("FinancialField", typeof(String));
                    }

                    if (!table.Columns.Contains("CommentYes"))
                    {
                        table.Columns.Add("CommentYes", typeof(String));
                    }

                    if (!table.Columns.Contains("CommentNo"))
                    {
                        table.Columns.Add("CommentNo", typeof(String));
                    }

                    if (!table.Columns.Contains("CommentRequired"))
                    {
                        table.Columns.Add("CommentRequired", typeof(String));
                    }

                    if (!table.Columns.Contains("Country"))
                    {
                        table.Columns.Add("Country", typeof(String));
                    }

                    bool rowUpdated = false;

                    // The field name goes into a DataTable filter expression, so single quotes are
                    // doubled. For example, O'Brien becomes 'O''Brien'. A null FieldName is
                    // matched as an empty name.
                    var selectedRows = table.Select("FieldName = '" + (modifiedEntity.FieldName ?? "").Replace("'", "''") + "'");

                    //Keeps the form aligned when a field of any group is added or edited.
                    if (selectedRows.Count() > 0)
                    {
                        // If several rows share the name, only the first is looked at. Its index
                        // is taken before any delete so the right row is removed below.
                        var firstRow = selectedRows[0];
                        var oldRowIndex = table.Rows.IndexOf(firstRow);
                        // Update table
                        if (firstRow["FieldGroup"].ToString() == modifiedEntity.FieldGroup)
                        {
                            // The group is unchanged, so the row is overwritten in place and keeps
                            // its position on the form. FieldName and FieldGroup are left as they
                            // were.
                            firstRow["FieldType"] = modifiedEntity.FieldType;
                            firstRow["ChoiceValues"] = modifiedEntity.ChoiceValues;
                            firstRow["Description"] = modifiedEntity.Description;
                            firstRow["FieldHelp"] = modifiedEntity.FieldHelp;
                            firstRow["HelpText"] = modifiedEntity.HelpText;
                            firstRow["FieldDisplayName"] = modifiedEntity.FieldDisplayName;

                            // An empty or null visibility for any of the three forms is stored as
                            // "Show". The insert branch below uses the same default.
                            firstRow["Newform"] = modifiedEntity.Newform != null && modifiedEntity.Newform != "" ? modifiedEntity.Newform : "Show";
                            firstRow["Finalizingfrom"] = modifiedEntity.Finalizingfrom != null && modifiedEntity.Finalizingfrom != "" ? modifiedEntity.Finalizingfrom : "Show";
                            firstRow["Closeoutform"] = modifiedEntity.Closeoutform != null && modifiedEntity.Closeoutform != "" ? modifiedEntity.Closeoutform : "Show";
                            firstRow["CustomFieldsGroupName"] = modifiedEntity.CustomFieldsGroupName;
                            firstRow["DefaultURL"] = modifiedEntity.DefaultURL;
                            firstRow["FeaturedMetadata"] = modifiedEntity.FeaturedMetadata;
                            firstRow["FinancialField"] = modifiedEntity.FinancialField;
                            firstRow["Country"] = modifiedEntity.Country;
                            firstRow["CommentYes"] = modifiedEntity.CommentYes;
                            firstRow["CommentNo"] = modifiedEntity.CommentNo;
                            firstRow["CommentRequired"] = modifiedEntity.CommentRequired;
                            rowUpdated = true;
                        }
                        else
                        {
                            // The field moved to another group. Its old row is deleted and
                            // rowUpdated stays false, so the insert branch re-adds the field among
                            // the rows of its new group.
                            table.Rows[oldRowIndex].Delete();
                        }
                    }

                    // This branch covers both a brand-new field and a field whose group changed.
                    if (!rowUpdated)
                    {
                        // Quotes are doubled as in the name filter. A null FieldGroup throws here,
                        // which ends in the catch block with nothing saved.
                        selectedRows = table.Select(string.Format("FieldGroup ='{0}'", modifiedEntity.FieldGroup.Replace("'", "''")));
                        // With no rows in the target group, the new row is appended at the end of
                        // the table.
                        var rowIndex = table.Rows.Count;

                        if (selectedRows.Count() > 0)
                        {
                            // The new row goes right after the last row of its group. For example,
                            // if the group's rows sit at indices 2, 3 and 4, rowIndex is 5. Other
                            // groups keep their order.
                            rowIndex = table.Rows.IndexOf(selectedRows.Last()) + 1;
                        }

                        var drNew = table.NewRow();
                        drNew["FieldName"] = modifiedEntity.FieldName;
                        drNew["FieldType"] = modifiedEntity.FieldType;
                        drNew["ChoiceValues"] = modifiedEntity.ChoiceValues;
                        drNew["Description"] = modifiedEntity.Description;
                        drNew["FieldGroup"] = modifiedEntity.FieldGroup;
                        drNew["FieldHelp"] = modifiedEntity.FieldHelp;
                        drNew["HelpText"] = modifiedEntity.HelpText;
                        drNew["FieldDisplayName"] = modifiedEntity.FieldDisplayName;
                        drNew["Newform"] = modifiedEntity.Newform != null && modifiedEntity.Newform != "" ? modifiedEntity.Newform : "Show";
                        drNew["Finalizingfrom"] = modifiedEntity.Finalizingfrom != null && modifiedEntity.Finalizingfrom != "" ? modifiedEntity.Finalizingfrom : "Show";
                        drNew["Closeoutform"] = modifiedEntity.Closeoutform != null && modifiedEntity.Closeoutform != "" ? modifiedEntity.Closeoutform : "Show";
                        drNew["CustomFieldsGroupName"] = modifiedEntity.CustomFieldsGroupName;
                        drNew["DefaultURL"] = modifiedEntity.DefaultURL;
                        drNew["FeaturedMetadata"] = modifiedEntity.FeaturedMetadata;
                        drNew["FinancialField"] = modifiedEntity.FinancialField;
                        drNew["Country"] = modifiedEntity.Country;
                        drNew["CommentYes"] = modifiedEntity.CommentYes;
                        drNew["CommentNo"] = modifiedEntity.CommentNo;
                        drNew["CommentRequired"] = modifiedEntity.CommentRequired;

                        // When rowIndex equals the row count, InsertAt appends.
                        table.Rows.InsertAt(drNew, rowIndex);
                    }

                    StringWriter stringWriter = new System.IO.StringWriter();
                    // The whole table is written back, including rows that were neither matched
                    // nor changed.
                    table.WriteXml(stringWriter, true);

                    xmlString = stringWriter.ToString();
                    // The written XML escapes "&" as "&amp;". This loop turns it back into a bare
                    // "&", which is the form the metadata is stored in and the form the first loop
                    // expects.
                    do
                    {
                        xmlString = xmlString.Replace("&amp;", "&");
                    } while (xmlString.Contains("&amp;"));

                    // The XML now holds bare & characters again, the same form the first loop
                    // starts from on the next call.
                    FieldTypeData.Metadata = xmlString;
                    // The metadata is persisted as UTF-8 bytes. The text property is then cleared
                    // so the merged entity carries the XML only in MetadataInBytes.
                    FieldTypeData.MetadataInBytes = Encoding.UTF8.GetBytes(Convert.ToString((FieldTypeData.Metadata != null) ? FieldTypeData.Metadata : ""));
                    FieldTypeData.Metadata = "";
                    // The write goes through the shared storage handler to the ContractTypes
                    // table, using the key and ETag values returned by GetContractTypeDetails.
                    objTableStorage.Merge("ContractTypes", FieldTypeData, true);
                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter sw = new StringWriter();
                // The incoming entity is serialized to XML so the log entry records what was being
                // saved, together with the contract type ID.
                XmlSerializer serializer = new XmlSerializer(modifiedEntity.GetType());
                serializer.Serialize(sw, modifiedEntity);
                objErrorLog.LogError(ex, "LookupValuesManager : AddFieldToContractType", accountID, LogPriority.FATAL.ToString(), ModuleType.BusinessLogic.ToString(), LogType.Error.ToString(), new string[] { contracttypeid, sw.ToString() });
            }
        }

        /// <summary>
        /// Builds one XML document describing the account's primary-group contract fields, in
        /// ascending numeric Order. Failures are logged and not rethrown.
        /// </summary>
        public string GetContractFieldsAsXML(string accountID)
        {
            string xml = string.Empty;
            try
            {

                // Fields are read through a separate manager instance, not through this one.
                LookupValuesManager objLookupValuesManager = new LookupValuesManager();
                // Order is compared as a number, so "10" sorts after "2". Convert.ToInt32 turns a
                // null Order into 0.
                var contractTermInfo = objLookupValuesManager.GetContractFieldsPrimaryGroup(accountID).OrderBy(u => Convert.ToInt32(u.Order));
                var CTTInfo = (ContractFieldsEntity)null;
                CTTInfo = contractTermInfo.FirstOrDefault(CF => CF.FieldName == "ContractTermType");
                // When the field list includes ContractTermType, ten term-related fields are left
                // out of the output and the rest are re-sorted by Order.
                if (CTTInfo != null)
                {
                    contractTermInfo = contractTermInfo.Where(CFF => CFF.FieldName != "ContractTermNotes" && CFF.FieldName != "StartDate" && CFF.FieldName != "TermEndDate"
                     && CFF.FieldName != "RequiresAuth" && CFF.FieldName != "RenewalConfirmParticipants" && CFF.FieldName != "CounterpartyNotices" && CFF.FieldName != "CounterpartyNoticesRenewal"
                    && CFF.FieldName != "CounterpartyNoticesCancel" && CFF.FieldName != "NextEvaluationDate" && CFF.FieldName != "EndDate").OrderBy(u => Convert.ToInt32(u.Order));
                }

                xml = "<ContractTypeMetadata>";

                foreach (ContractFieldsEntity item in contractTermInfo)
                {
                    // An empty or null form setting becomes "Show", and set values are trimmed, so
                    // " Hide " is emitted as "Hide".
                    var _Newform = (item.Newform != null && item.Newform != "") ? item.Newform.Trim() : "Show";
                    var _Finalizingfrom = (item.Finalizingfrom != null && item.Finalizingfrom != "") ? item.Finalizingfrom.Trim() : "Show";
                    var _Closeoutform = (item.Closeoutform != null && item.Closeoutform != "") ? item.Closeoutform.Trim() : "Show";
                    // Every value goes through XmlText, so a null property becomes an empty
                    // element instead of being omitted.
                    xml += "<Metadata><FieldName>" + XmlText(item.FieldName) + "</FieldName><FieldType>" + XmlText(item.FieldType) + "</FieldType><ChoiceValues>" + XmlText(item.ChoiceValues) + "</ChoiceValues><Description>" + XmlText(item.Description) + "</Description><FieldGroup>" + XmlText(item.FieldGroup) + "</FieldGroup><FieldHelp>" + XmlText(item.FieldHelp) + "</FieldHelp><HelpText>" + XmlText(item.HelpText) + "</HelpText><FeaturedMetadata>" + XmlText(item.FeaturedMetadata) + "</FeaturedMetadata><FinancialField>" + XmlText(item.FinancialField) + "</FinancialField><Required>" + XmlText(item.Required) + "</Required><FieldDisplayName>" + XmlText(item.FieldDisplayName) + "</FieldDisplayName><Newform>" + XmlText(_Newform.Trim()) + "</Newform><Finalizingfrom>" + XmlText(_Finalizingfrom.Trim()) + "</Finalizingfrom><Closeoutform>" + XmlText(_Closeoutform.Trim()) + "</Closeoutform><Country>" + XmlText(item.Country) + "</Country><CommentYes>" + XmlText(item.CommentYes) + "</CommentYes><CommentNo>" + XmlText(item.CommentNo) + "</CommentNo><CommentRequired>" + XmlText(item.CommentRequired) + "</CommentRequired><CustomFieldsGroupName>" + XmlText(item.CustomFieldsGroupName) + "</CustomFieldsGroupName><DefaultURL>" + XmlText(item.DefaultURL) + "</DefaultURL>";
                    // Missing ShowInCreateForm and ShowInEditForm values are written as "false",
                    // never as empty elements.
                    if (string.IsNullOrEmpty(item.ShowInCreateForm)) xml += "<ShowInCreateForm>false</ShowInCreateForm>"; else xml += "<ShowInCreateForm>" + XmlText(item.ShowInCreateForm) + "</ShowInCreateForm>";
                    if (string.IsNullOrEmpty(item.ShowInEditForm)) xml += "<ShowInEditForm>false</ShowInEditForm>"; else xml += "<ShowInEditForm>" + XmlText(item.ShowInEditForm) + "</ShowInEditForm>";
                    xml += "</Metadata>";
                }

                xml += "</ContractTypeMetadata>";
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFieldsAsXML", accountID, LogPriority.ERROR.ToString(), ModuleType.BusinessLogic.ToString(), LogType.Error.ToString(), new string[] { });
            }

            return xml;
        }

        /// <summary>
        /// Applies the same field selection, ordering and defaults as GetContractFieldsAsXML. The
        /// differences are element order, with the form settings, CustomFieldsGroupName and
        /// DefaultURL after the ShowIn flags, and form values that are not trimmed.
        /// </summary>
        public string GetContractFieldsAsXMLForReplace(string accountID)
        {
            string xml = string.Empty;
            try
            {

                LookupValuesManager objLookupValuesManager = new LookupValuesManager();
                var contractTermInfo = objLookupValuesManager.GetContractFieldsPrimaryGroup(accountID).OrderBy(u => Convert.ToInt32(u.Order));
                var CTTInfo = (ContractFieldsEntity)null;
                CTTInfo = contractTermInfo.FirstOrDefault(CF => CF.FieldName == "ContractTermType");
                if (CTTInfo != null)
                {
                    contractTermInfo = contractTermInfo.Where(CFF => CFF.FieldName != "ContractTermNotes" && CFF.FieldName != "StartDate" && CFF.FieldName != "TermEndDate"
                     && CFF.FieldName != "RequiresAuth" && CFF.FieldName != "RenewalConfirmParticipants" && CFF.FieldName != "CounterpartyNotices" && CFF.FieldName != "CounterpartyNoticesRenewal"
                    && CFF.FieldName != "CounterpartyNoticesCancel" && CFF.FieldName != "NextEvaluationDate" && CFF.FieldName != "EndDate").OrderBy(u => Convert.ToInt32(u.Order));
                }

                xml = "<ContractTypeMetadata>";
                // These three locals are reassigned for every item before use, so no value carries
                // over from one field to the next.
                var Newform = "";
                var Finalizingfrom = "";
                var Closeoutform = "";
                foreach (ContractFieldsEntity item in contractTermInfo)
                {
                    // Unlike GetContractFieldsAsXML, set values keep any surrounding whitespace.
                    Newform = (item.Newform != null && item.Newform != "") ? item.Newform : "Show";
                    Finalizingfrom = (item.Finalizingfrom != null && item.Finalizingfrom != "") ? item.Finalizingfrom : "Show";
                    Closeoutform = (item.Closeoutform != null && item.Closeoutform != "") ? item.Closeoutform : "Show";
                    xml += "<Metadata><FieldName>" + XmlText(item.FieldName) + "</FieldName><FieldType>" + XmlText(item.FieldType) + "</FieldType><ChoiceValues>" + XmlText(item.ChoiceValues) + "</ChoiceValues><Description>" + XmlText(item.Description) + "</Description><FieldGroup>" + XmlText(item.FieldGroup) + "</FieldGroup><FieldHelp>" + XmlText(item.FieldHelp) + "</FieldHelp><HelpText>" + XmlText(item.HelpText) + "</HelpText><FeaturedMetadata>" + XmlText(item.FeaturedMetadata) + "</FeaturedMetadata><FinancialField>" + XmlText(item.FinancialField) + "</FinancialField><Required>" + XmlText(item.Required) + "</Required>"
                     + "<Country>" + XmlText(item.Country) + "</Country>"
                    + "<CommentYes>" + XmlText(item.CommentYes) + "</CommentYes>"
                    + "<CommentNo>" + XmlText(item.CommentNo) + "</CommentNo>"
                    + "<CommentRequired>" + XmlText(item.CommentRequired) + "</CommentRequired>"
                    + "<FieldDisplayName>" + XmlText(item.FieldDisplayName) + "</FieldDisplayName>";
                    if (string.IsNullOrEmpty(item.ShowInCreateForm)) xml += "<ShowInCreateForm>false</ShowInCreateForm>"; else xml += "<ShowInCreateForm>" + XmlText(item.ShowInCreateForm) + "</ShowInCreateForm>";
                    if (string.IsNullOrEmpty(item.ShowInEditForm)) xml += "<ShowInEditForm>false</ShowInEditForm>"; else xml += "<ShowInEditForm>" + XmlText(item.ShowInEditForm) + "</ShowInEditForm>";
                    xml += "<Newform>" + XmlText(Newform) + "</Newform>";
                    xml += "<Finalizingfrom>" + XmlText(Finalizingfrom) + "</Finalizingfrom>";
                    xml += "<Closeoutform>" + XmlText(Closeoutform) + "</Closeoutform>";
                    xml += "<CustomFieldsGroupName>" + XmlText(item.CustomFieldsGroupName) + "</CustomFieldsGroupName>";
                    xml += "<DefaultURL>" + XmlText(item.DefaultURL) + "</DefaultURL>";
                    xml += "</Metadata>";
                }

                xml += "</ContractTypeMetadata>";
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFieldsAsXMLForReplace", accountID, LogPriority.ERROR.ToString(), ModuleType.BusinessLogic.ToString(), LogType.Error.ToString(), new string[] { });
            }

            return xml;
        }

        /// <summary>
        /// Converts any value to element text: null becomes an empty string, and &lt; and &gt; are
        /// escaped. For example, "a&lt;b" becomes "a&amp;lt;b". An &amp; is left as is, the same
        /// bare form the stored metadata uses.
        /// </summary>
        public static string XmlText(object value)
        {
            return Convert.ToString(value).Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// Function to update ContractType metadata fields
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="contractTypeID"></param>
        /// <param name="metadataXml"></param>
        /// <param name="contractType"></param>
        public void UpdateContractTypeMetadata(string accountID, string contractTypeID, string metadataXml, ContractTypesEntity contractType)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                ContractTypesEntity objCTTE = new ContractTypesEntity();
                // The stored record supplies the fields that must not change. If the contract type
                // does not exist, reading from objCTTE below throws, and the error is logged with
                // nothing saved.
                objCTTE = this.GetContractTypeDetails(accountID, contractTypeID);

                // The caller's keys are overwritten, so the target record is decided only by
                // accountID and contractTypeID.
                contractType.PartitionKey = accountID;
                contractType.RowKey = contractTypeID;
                // An ETag of "*" makes the merge unconditional, so it overwrites changes saved by
                // anyone since the record was read.
                contractType.ETag = "*";
                // Creation details come from the stored record, so any values the caller put in
                // contractType for them are discarded.
                contractType.Created = objCTTE.Created;
                contractType.CreatedBy = objCTTE.CreatedBy;
                contractType.Metadata = metadataXml;
                // The metadata is stored the same way AddFieldToContractType stores it: as UTF-8
                // bytes, with the text property emptied before the merge.
                contractType.MetadataInBytes = Encoding.UTF8.GetBytes(Convert.ToString((contractType.Metadata != null) ? contractType.Metadata : ""));
                contractType.Metadata = "";
                // The approval sheet settings are copied from the stored record, so a metadata
                // update cannot change them.
                contractType.IsApprovalSheetConfigured = objCTTE.IsApprovalSheetConfigured;
                contractType.RelatedApprovalSheetNames = objCTTE.RelatedApprovalSheetNames;
                contractType.DefaultApprovalSheetName = objCTTE.DefaultApprovalSheetName;
                objTableStorage.Merge("ContractTypes", contractType, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter sw = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(contractType.GetType());
                serializer.Serialize(sw, contractType);
                // The log keeps the raw metadata XML next to the serialized entity, so a failed
                // update can be inspected later.
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateContractTypeMetadata", accountID, LogPriority.FATAL.ToString(), ModuleType.BusinessLogic.ToString(), LogType.Error.ToString(), new string[] { contractTypeID, metadataXml, sw.ToString() });
            }
        }

        /// <summary>
        /// Saves a new document setting under the account and returns true. On failure it logs the
        /// error and returns false.
        /// </summary>
        public bool AddDocumentSetting(string accountID, DocumentLibrarySettingEntity documentLibrarySettingEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                documentLibrarySettingEntity.PartitionKey = accountID;
                // Each call gets a freshly generated RowKey, so adding the same setting twice
                // creates two records. Created and Modified are both set to the current UTC time.
                documentLibrarySettingEntity.RowKey = objTableStorage.GenerateRowKey();
                documentLibrarySettingEntity.Created = DateTime.UtcNow;
                documentLibrarySettingEntity.Modified = DateTime.UtcNow;
                objTableStorage.InsertItem("DocumentSettings", documentLibrarySettingEntity, true);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter sw = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(documentLibrarySettingEntity.GetType());
                serializer.Serialize(sw, documentLibrarySettingEntity);
                objErrorLog.LogError(ex, "LookupValuesManager : AddDocumentSetting", accountID, LogPriority.FATAL.ToString(), ModuleType.BusinessLogic.ToString(), LogType.Error.ToString(), new string[] { sw.ToString() });
                return false;
            }
        }

        /// <summary>
        /// Unlike AddDocumentSetting, this leaves PartitionKey and RowKey as the caller set them,
        /// so an import can keep existing keys. accountID is used only in the log entry.
        /// </summary>
        public bool ImportDocumentSetting(string accountID, DocumentLibrarySettingEntity documentLibrarySettingEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // The timestamps are reset to the time of import, not kept from the source record.
                documentLibrarySettingEntity.Created = DateTime.UtcNow;
                documentLibrarySettingEntity.Modified = DateTime.UtcNow;
                objTableStorage.InsertItem("DocumentSettings", documentLibrarySettingEntity, true);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter sw = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(documentLibrarySettingEntity.GetType());
                serializer.Serialize(sw, documentLibrarySettingEntity);
                objErrorLog.LogError(ex, "LookupValuesManager : ImportDocumentSetting", accountID, LogPriority.FATAL.ToString(), ModuleType.BusinessLogic.ToString(), LogType.Error.ToString(), new string[] { sw.ToString() });
                return false;
            }
        }

        /// <summary>
        /// The record to merge is chosen by the keys already on the entity.
        /// documentLibrarySettingID and accountID appear only in the error log, and Modified is not
        /// touched here.
        /// </summary>
        public void UpdateDocumentSetting(string accountID, string documentLibrarySettingID, DocumentLibrarySettingEntity documentLibrarySettingEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                objTableStorage.Merge("DocumentSettings", documentLibrarySettingEntity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter sw = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(documentLibrarySettingEntity.GetType());
                serializer.Serialize(sw, documentLibrarySettingEntity);
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateDocumentSetting", accountID, LogPriority.FATAL.ToString(), ModuleType.BusinessLogic.ToString(), LogType.Error.ToString(), new string[] { documentLibrarySettingID, sw.ToString() });
            }
        }

        /// <summary>
        /// Returns the first ContractFields record in the account's partition whose FieldName
        /// equals the trimmed name. Returns null when none matches or the query fails.
        /// </summary>
        public ContractFieldsEntity GetContractFieldbyFieldName(string accountID, string fieldName)
        {
            ContractFieldsEntity _info = (ContractFieldsEntity)null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable table = objTableStorage.GetTableReference("ContractFields");

                // Creating the table if it is missing means a new account gets an empty result
                // instead of an error.
                table.CreateIfNotExists();
                // Only the search term is trimmed, not the stored value, so a stored name with
                // surrounding spaces won't match. A null fieldName throws here; the error is
                // logged and null is returned.
                TableQuery<ContractFieldsEntity> userQuery = new TableQuery<ContractFieldsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("FieldName", QueryComparisons.Equal, fieldName.Trim())));

                // If several records share the name, only the first one the service returns is
                // used.
                _info = table.ExecuteQuery(userQuery).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFieldbyFieldName", accountID, LogPriority.ERROR.ToString(), ModuleType.BusinessLogic.ToString(), LogType.Error.ToString(), new string[] { fieldName });
            }

            return _info;
        }


        /// <summary>
        /// Returns every field in the account whose FieldDisplayName equals the trimmed text, since
        /// display names are not assumed unique. The result is null if the query could not be set
        /// up.
        /// </summary>
        public IEnumerable<ContractFieldsEntity> GetContractFieldsbyFieldDisplayName(string accountID, string fieldDisplayName)
        {
            IEnumerable<ContractFieldsEntity> listFieldInfo = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable table = objTableStorage.GetTableReference("ContractFields");

                table.CreateIfNotExists();
                TableQuery<ContractFieldsEntity> userQuery = new TableQuery<ContractFieldsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("FieldDisplayName", QueryComparisons.Equal, fieldDisplayName.Trim())));

                // The query result is returned directly as an enumerable, not copied into a list.
                listFieldInfo = table.ExecuteQuery(userQuery);
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFieldsbyFieldDisplayName", accountID, LogPriority.ERROR.ToString(), ModuleType.BusinessLogic.ToString(), LogType.Error.ToString(), new string[] { fieldDisplayName });
            }

            return listFieldInfo;
        }
    }
}
