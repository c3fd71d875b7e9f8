/*
 * Adds, updates and removes contract-type field definitions, which live as XML metadata on each
 * contract type entity, and deletes contract types or their sample templates. For a new or changed
 * field, one path parses the metadata into a DataTable, adds any missing columns, picks the field
 * group, then updates the matching row or inserts a new one inside its group. The edit path uses
 * LINQ to XML to rewrite every element whose FieldName matches. Both paths store the result as
 * UTF-8 bytes in MetadataInBytes, blank Metadata, and save all changed types in one bulk
 * InsertOrMerge call on "ContractTypes". The delete paths remove rows or clear template fields,
 * and failures go to the shared, lazily created objErrorLog.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using System.Text;

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        /// <summary>
        /// Update new fields in contract type metadata
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="TypeList"></param>
        /// <param name="FieldsEntity"></param>
        /// <param name="FieldID"></param>
        /// <returns></returns>
        public bool UpdateContractTypeForNewFields(string accountID, string TypeList, ContractFieldsEntity FieldsEntity, string FieldID)
        {
            // Each ';'-separated name must equal a ContractType exactly. For example, "NDA;Lease"
            // gives two lookups, and names with no match are skipped without error.
            string[] types = TypeList.Split(';');

            // Only types whose metadata was actually rewritten are collected here, and all of them
            // are sent together in the single bulk call at the end.
            List<ContractTypesEntity> ContractTypes = new List<ContractTypesEntity>();

            IEnumerable<ContractTypesEntity> contractTypesEntities = null;

            List<ContractTypesEntity> contractTypeList = new List<ContractTypesEntity>();

            try
            {
                //Getting all contract types
                contractTypeList = GetContractTypesAll(accountID).ToList();

                foreach (string typename in types)
                {
                    // Filter selected contract type entity
                    var ct = contractTypeList.FirstOrDefault(x => x.ContractType == typename);

                    if (ct != null)
                    {
                        string metadata = string.Empty;

                        string oldMetadata = ct.Metadata;

                        // Types with empty metadata, or whose metadata yields no table, are left
                        // out of the update and are not saved.
                        if (!string.IsNullOrEmpty(oldMetadata))
                        {
                            // Stored metadata keeps '&' unescaped, which is not valid XML.
                            // Escaping it first lets ReadXml parse the text, so a stored "A & B"
                            // reads back as the value "A & B". The loop after WriteXml turns the
                            // written "&amp;" back into the raw form.
                            StringReader str = new StringReader(ct.Metadata.Replace("&", "&amp;"));
                            // ReadXml infers the schema from the XML itself. Table 0 is used as
                            // the field list, with one row per field element and one column per
                            // child element.
                            DataSet dt = new System.Data.DataSet();
                            dt.ReadXml(str);

                            if (dt.Tables.Count > 0)
                            {
                                DataTable ds = dt.Tables[0];

                                // Add new field 
                                if (!ds.Columns.Contains("Newform"))
                                {
                                    ds.Columns.Add("Newform", typeof(string));
                                }

                                // Add new field 
                                if (!ds.Columns.Contains("Finalizingfrom"))
                                {
                                    ds.Columns.Add("Finalizingfrom", typeof(string));
                                }

                                // Add new field 
                                if (!ds.Columns.Contains("Closeoutform"))
                                {
                                    ds.Columns.Add("Closeoutform", typeof(string));
                                }

                                // Add new field
                                if (!ds.Columns.Contains("CustomFieldsGroupName"))
                                {
                                    ds.Columns.Add("CustomFieldsGroupName", typeof(string));
                                }

                                // Add new field 
                                if (!ds.Columns.Contains("DefaultURL"))
                                {
                                    ds.Columns.Add("DefaultURL", typeof(string));
                                }

                                // Add new field 
                                if (!ds.Columns.Contains("FeaturedMetadata"))
                                {
                                    ds.Columns.Add("FeaturedMetadata", typeof(string));
                                }

                                // Add new field 
                                if (!ds.Columns.Contains("FinancialField"))
                                {
                                    ds.Columns.Add("FinancialField", typeof(string));
                                }

                                // Add new field                                  
                                if (!ds.Columns.Contains("Country"))
                                {
                                    ds.Columns.Add("Country", typeof(string));
                                }

                                // Added new columns to support Comment options with Comment required FieldType.
                                if (!ds.Columns.Contains("CommentYes"))
                                {
                                    ds.Columns.Add("CommentYes", typeof(string));
                                }

                                if (!ds.Columns.Contains("CommentNo"))
                                {
                                    ds.Columns.Add("CommentNo", typeof(string));
                                }

                                if (!ds.Columns.Contains("CommentRequired"))
                                {
                                    ds.Columns.Add("CommentRequired", typeof(string));
                                }

                                string fldgroup = "";

                                // Filter contract field groups to check whether selected field group exist or not.
                                var contractFieldGroups = GetContractFieldGroupsByContractTypeID(accountID, ct.RowKey).OrderByDescending(x => x.Order).ToList();

                                // When the type defines no groups, fldgroup stays empty and
                                // becomes "Primary Fields" just below.
                                if (contractFieldGroups.Count() != 0 && contractFieldGroups != null)
                                {
                                    // A requested group that the type defines is kept as is. A
                                    // requested "Primary Fields" is kept even if it is not
                                    // defined. Any other unknown group falls back to the
                                    // highest-Order group. For example, with groups General (Order
                                    // 1) and Legal (Order 3), a request for "Finance" resolves to
                                    // "Legal".
                                    var fieldgroup = (from x in contractFieldGroups
                                                      where x.FieldGroup == FieldsEntity.FieldGroup
                                                      select x).ToList<ContractFieldGroupsEntity>();

                                    if (fieldgroup.Count() != 0)
                                        fldgroup = string.IsNullOrEmpty(FieldsEntity.FieldGroup) ? "" : FieldsEntity.FieldGroup;
                                    else
                                    {
                                        if (FieldsEntity.FieldGroup == "Primary Fields")
                                        {
                                            fldgroup = "Primary Fields";
                                        }
                                        else
                                        {
                                            string fg = (from x in contractFieldGroups select x.FieldGroup).FirstOrDefault<string>();

                                            if (!string.IsNullOrEmpty(fg))
                                                fldgroup = fg;
                                        }
                                    }
                                }

                                string fieldGroup = fldgroup != "" ? fldgroup : "Primary Fields";

                                // Check already existing field name, if existing then update values
                                DataRow[] dr = ds.Select("FieldName = '" + FieldsEntity.FieldName.Replace("'", "''") + "'");
                                // An existing field is updated in place, and only the first
                                // matching row changes. Its position stays the same even if its
                                // FieldGroup changes below.
                                if (dr.Count() > 0)
                                {
                                    DataRow foundRow = dr[0];
                                    int rowIndex = ds.Rows.IndexOf(foundRow);

                                    foundRow["FieldType"] = FieldsEntity.FieldType;
                                    foundRow["ChoiceValues"] = FieldsEntity.ChoiceValues;
                                    foundRow["Description"] = FieldsEntity.Description;
                                    foundRow["FieldHelp"] = FieldsEntity.FieldHelp;
                                    foundRow["HelpText"] = FieldsEntity.HelpText;
                                    foundRow["FieldDisplayName"] = FieldsEntity.FieldDisplayName;
                                    // A null or empty visibility value for the new, finalizing or
                                    // closeout form defaults to "Show". The other values are
                                    // copied exactly as given, including null.
                                    foundRow["Newform"] = (FieldsEntity.Newform != null && FieldsEntity.Newform != "") ? FieldsEntity.Newform : "Show";
                                    foundRow["Finalizingfrom"] = (FieldsEntity.Finalizingfrom != null && FieldsEntity.Finalizingfrom != "") ? FieldsEntity.Finalizingfrom : "Show";
                                    foundRow["Closeoutform"] = (FieldsEntity.Closeoutform != null && FieldsEntity.Closeoutform != "") ? FieldsEntity.Closeoutform : "Show";
                                    foundRow["CustomFieldsGroupName"] = FieldsEntity.CustomFieldsGroupName;
                                    foundRow["DefaultURL"] = FieldsEntity.DefaultURL;
                                    foundRow["FieldGroup"] = fieldGroup;
                                    foundRow["FeaturedMetadata"] = FieldsEntity.FeaturedMetadata;
                                    foundRow["FinancialField"] = FieldsEntity.FinancialField;
                                    foundRow["Country"] = FieldsEntity.Country;
                                    foundRow["CommentYes"] = FieldsEntity.CommentYes;
                                    foundRow["CommentNo"] = FieldsEntity.CommentNo;
                                    foundRow["CommentRequired"] = FieldsEntity.CommentRequired;

                                    // The second argument asks WriteXml to include related child
                                    // tables along with the rows of this table.
                                    StringWriter sw = new StringWriter();
                                    // write datatable to xml
                                    ds.WriteXml(sw, true);
                                    // read data to string
                                    metadata = sw.ToString();

                                    // This loop repeats until no "&amp;" remains. WriteXml escapes
                                    // the '&' characters again, and nested sequences also
                                    // collapse. For example, "&amp;amp;" becomes "&amp;" and then
                                    // "&".
                                    do
                                    {
                                        metadata = metadata.Replace("&amp;", "&");
                                    } while (metadata.Contains("&amp;"));

                                    // The rebuilt XML goes into MetadataInBytes as UTF-8. Metadata
                                    // is then blanked, so the saved entity holds the content only
                                    // in the byte array.
                                    ct.Metadata = metadata;
                                    ct.MetadataInBytes = System.Text.Encoding.UTF8.GetBytes(Convert.ToString(ct.Metadata != null ? ct.Metadata : ""));
                                    ct.Metadata = "";

                                    ContractTypes.Add(ct);
                                }
                                else
                                {
                                    // The new row goes right after the last row already in its
                                    // group, which keeps each group's fields together. For
                                    // example, with rows 0–1 in Primary Fields and rows 2–3 in
                                    // Legal, a new Legal field gets position IndexOf(row 3) + 1 =
                                    // 4. If the group has no rows yet, the field is appended at
                                    // the end.
                                    DataRow[] drSelected = ds.Select(string.Format("FieldGroup ='{0}'", fieldGroup.Replace("'", "''")));

                                    int position = ds.Rows.Count;
                                    if (drSelected.Count() > 0)
                                    {
                                        position = ds.Rows.IndexOf(drSelected.Last()) + 1;
                                    }

                                    // NewRow only creates a detached row with the table's columns.
                                    // It becomes part of the table, and therefore of the written
                                    // XML, only through InsertAt.
                                    DataRow row = ds.NewRow();

                                    row["FieldName"] = FieldsEntity.FieldName;
                                    row["FieldType"] = FieldsEntity.FieldType;
                                    row["ChoiceValues"] = FieldsEntity.ChoiceValues;
                                    row["Description"] = FieldsEntity.Description;
                                    row["FieldGroup"] = fieldGroup;
                                    row["FieldHelp"] = FieldsEntity.FieldHelp;
                                    row["HelpText"] = FieldsEntity.HelpText;
                                    row["FieldDisplayName"] = FieldsEntity.FieldDisplayName;
                                    row["Newform"] = (FieldsEntity.Newform != null && FieldsEntity.Newform != "") ? FieldsEntity.Newform : "Show";
                                    row["Finalizingfrom"] = (FieldsEntity.Finalizingfrom != null && FieldsEntity.Finalizingfrom != "") ? FieldsEntity.Finalizingfrom : "Show";
                                    row["Closeoutform"] = (FieldsEntity.Closeoutform != null && FieldsEntity.Closeoutform != "") ? FieldsEntity.Closeoutform : "Show";
                                    row["CustomFieldsGroupName"] = FieldsEntity.CustomFieldsGroupName;
                                    row["DefaultURL"] = FieldsEntity.DefaultURL;
                                    row["FeaturedMetadata"] = FieldsEntity.FeaturedMetadata;
                                    row["FinancialField"] = FieldsEntity.FinancialField;
                                    row["Country"] = FieldsEntity.Country;
                                    row["CommentYes"] = FieldsEntity.CommentYes;
                                    row["CommentNo"] = FieldsEntity.CommentNo;
                                    row["CommentRequired"] = FieldsEntity.CommentRequired;
                                    ds.Rows.InsertAt(row, position);

                                    StringWriter sw = new StringWriter();

                                    // write datatable to xml
                                    ds.WriteXml(sw, true);

                                    // read data to string
                                    metadata = sw.ToString();

                                    // This is the same unescaping as in the update branch, and the
                                    // inserted row's values need it just as much.
                                    do
                                    {
                                        metadata = metadata.Replace("&amp;", "&");
                                    } while (metadata.Contains("&amp;"));

                                    ct.Metadata = metadata;
                                    ct.MetadataInBytes = System.Text.Encoding.UTF8.GetBytes(Convert.ToString(ct.Metadata != null ? ct.Metadata : ""));
                                    ct.Metadata = "";

                                    ContractTypes.Add(ct);
                                }
                            }
                        }
                    }
                }

                //Updating the contract type
                contractTypesEntities = ContractTypes.AsEnumerable();
                // Every changed type is written in one call, and that call's result is the
                // method's result. When no selected type changed, an empty set is passed.
                bool blnUpdate = objTableStorage.InsertOrMergeBulk("ContractTypes", contractTypesEntities, true);

                return blnUpdate;
            }
            catch (Exception ex)
            {
                // objErrorLog is a class field created on first use, so every method here shares
                // one logger instance.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter writer = new StringWriter();
                // The incoming field entity is serialized to XML so the log records exactly what
                // was being applied.
                XmlSerializer ser = new XmlSerializer(FieldsEntity.GetType());

                // convert the property to string and error log
                ser.Serialize(writer, FieldsEntity);

                // The raw TypeList and FieldID go into the log with the error. FieldID is used
                // nowhere else in this method.
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateTypeForNewFields", accountID, LogPriority.High.ToString(), ModuleType.General.ToString(), LogType.Console.ToString(), TypeList, writer.ToString(), FieldID);

                return false;
            }
        }

        /// <summary>
        /// Update contract type field values
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="contractFieldsEntity"></param>
        /// <param name="contractTypeList"></param>
        /// <returns></returns>
        public bool UpdateContractTypeForEditFields(string accountID, ContractFieldsEntity contractFieldsEntity, IEnumerable<ContractTypesEntity> contractTypeList)
        {
            // Only types that actually contain the edited field are collected here for saving.
            List<ContractTypesEntity> ContractTypes = new List<ContractTypesEntity>();
            IEnumerable<ContractTypesEntity> contractTypesEntities = null;

            try
            {
                foreach (ContractTypesEntity ctypeEntity in contractTypeList)
                {
                    // Types with empty metadata are skipped and left unchanged.
                    if (ctypeEntity.Metadata != "")
                    {
                        // Retrieve Metadata attribute element on comparing fieldname
                        XDocument xdoc = new XDocument();

                        // '&' and '\'' are escaped so that XDocument.Parse accepts the stored raw
                        // text. Both escapes are reversed after the XML is serialized again.
                        string xmlstring = ctypeEntity.Metadata.Replace("&", "&amp;").Replace("'", "&apos;");

                        xdoc = XDocument.Parse(xmlstring);

                        // Each field is a Metadata element whose FieldName child names it, so
                        // every such element must have a FieldName child. The query is deferred
                        // and runs again at Count() below. Because FieldName itself is never
                        // changed, the second run finds the same elements.
                        IEnumerable<XElement> xmlAttributes = from x in xdoc.Descendants("Metadata")
                                                              where x.Element("FieldName").Value == contractFieldsEntity.FieldName
                                                              select x;

                        // Set retrieved result values with parameter values
                        foreach (XElement attri in xmlAttributes)
                        {
                            // FieldType and FieldDisplayName are set without a null fallback, and
                            // XElement.SetValue throws on null. Like the other four original
                            // elements, they must already exist, because Element() returns null
                            // when a child is missing.
                            attri.Element("FieldType").SetValue(contractFieldsEntity.FieldType);
                            attri.Element("ChoiceValues").SetValue(contractFieldsEntity.ChoiceValues ?? string.Empty);
                            attri.Element("Description").SetValue(contractFieldsEntity.Description ?? string.Empty);
                            attri.Element("FieldHelp").SetValue(contractFieldsEntity.FieldHelp ?? string.Empty);
                            attri.Element("HelpText").SetValue(contractFieldsEntity.HelpText ?? string.Empty);
                            attri.Element("FieldDisplayName").SetValue(contractFieldsEntity.FieldDisplayName);

                            // Newer elements are added when missing and overwritten when present.
                            // An existing element needs a non-null value because SetValue rejects
                            // null, while a missing one is appended and a null value gives an
                            // empty element. Unlike the add path, nothing here defaults the form
                            // visibility to "Show".
                            bool isExist = attri.Descendants("Newform").Any();
                            if (isExist) attri.Element("Newform").SetValue(contractFieldsEntity.Newform); else attri.Add(new XElement("Newform", contractFieldsEntity.Newform));

                            isExist = attri.Descendants("Finalizingfrom").Any();
                            if (isExist) attri.Element("Finalizingfrom").SetValue(contractFieldsEntity.Finalizingfrom); else attri.Add(new XElement("Finalizingfrom", contractFieldsEntity.Finalizingfrom));

                            isExist = attri.Descendants("Closeoutform").Any();
                            if (isExist) attri.Element("Closeoutform").SetValue(contractFieldsEntity.Closeoutform); else attri.Add(new XElement("Closeoutform", contractFieldsEntity.Closeoutform));

                            isExist = attri.Descendants("CustomFieldsGroupName").Any();
                            if (isExist) attri.Element("CustomFieldsGroupName").SetValue(contractFieldsEntity.CustomFieldsGroupName); else attri.Add(new XElement("CustomFieldsGroupName", contractFieldsEntity.CustomFieldsGroupName));

                            isExist = attri.Descendants("DefaultURL").Any();
                            if (isExist) attri.Element("DefaultURL").SetValue(contractFieldsEntity.DefaultURL); else attri.Add(new XElement("DefaultURL", contractFieldsEntity.DefaultURL));

                            isExist = attri.Descendants("FeaturedMetadata").Any();
                            if (isExist) attri.Element("FeaturedMetadata").SetValue(contractFieldsEntity.FeaturedMetadata); else attri.Add(new XElement("FeaturedMetadata", contractFieldsEntity.FeaturedMetadata));

                            isExist = attri.Descendants("FinancialField").Any();
                            if (isExist) attri.Element("FinancialField").SetValue(contractFieldsEntity.FinancialField); else attri.Add(new XElement("FinancialField", contractFieldsEntity.FinancialField));

                            isExist = attri.Descendants("Country").Any();
                            if (isExist) attri.Element("Country").SetValue(contractFieldsEntity.Country); else attri.Add(new XElement("Country", contractFieldsEntity.Country));

                            isExist = attri.Descendants("CommentYes").Any();
                            if (isExist) attri.Element("CommentYes").SetValue(contractFieldsEntity.CommentYes); else attri.Add(new XElement("CommentYes", contractFieldsEntity.CommentYes));

                            isExist = attri.Descendants("CommentNo").Any();
                            if (isExist) attri.Element("CommentNo").SetValue(contractFieldsEntity.CommentNo); else attri.Add(new XElement("CommentNo", contractFieldsEntity.CommentNo));

                            isExist = attri.Descendants("CommentRequired").Any();
                            if (isExist) attri.Element("CommentRequired").SetValue(contractFieldsEntity.CommentRequired); else attri.Add(new XElement("CommentRequired", contractFieldsEntity.CommentRequired));
                        }

                        // Types without the field are left out, so the bulk write touches only
                        // types that were really changed.
                        if (xmlAttributes.Count() > 0)
                        {
                            // Assign xml data to metadata property and update contract type
                            ctypeEntity.Metadata = Convert.ToString(xdoc);
                            // The parse-time escaping is undone here, so stored "A & B's" becomes
                            // "A &amp; B&apos;s", then parses to "A & B's", then serializes as "A
                            // &amp; B's", and is finally saved again as "A & B's".
                            ctypeEntity.Metadata = ctypeEntity.Metadata.Replace("&apos;", "'").Replace("&amp;", "&");
                            ctypeEntity.MetadataInBytes = System.Text.Encoding.UTF8.GetBytes(Convert.ToString(ctypeEntity.Metadata != null ? ctypeEntity.Metadata : ""));
                            ctypeEntity.Metadata = "";

                            ContractTypes.Add(ctypeEntity);
                        }
                    }
                }

                contractTypesEntities = ContractTypes.AsEnumerable();
                // As in the add path, all changed types are saved in one bulk call, and an empty
                // set is passed when the field was found nowhere.
                bool blnUpdate = objTableStorage.InsertOrMergeBulk("ContractTypes", contractTypesEntities, true);
                return blnUpdate;

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter writer = new StringWriter();
                XmlSerializer ser = new XmlSerializer(contractFieldsEntity.GetType());
                ser.Serialize(writer, contractFieldsEntity);

                // The log gets the edited field entity plus the XML of every contract type that
                // was passed in, joined into one string.
                string contractTypeWriterString = "";
                foreach (ContractTypesEntity ctypeEntity in contractTypeList)
                {
                    StringWriter writerNew = new StringWriter();
                    XmlSerializer serNew = new XmlSerializer(ctypeEntity.GetType());

                    // convert the property to string and error log
                    serNew.Serialize(writerNew, ctypeEntity);

                    contractTypeWriterString += writerNew.ToString();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : UpdateContractTypeForEditFields", accountID, LogPriority.High.ToString(), ModuleType.General.ToString(), LogType.Console.ToString(), writer.ToString(), contractTypeWriterString);

                return false;
            }
        }

        /// <summary>
        /// Delete contract type
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="contractTypeID"></param>
        public void DeleteContractType(string accountID, string contractTypeID)
        {
            // conType is declared outside the try block, but nothing reads it after the catch.
            string conType = string.Empty;
            try
            {
                // The storage handler is a class field created on first use, and it is shared with
                // the other methods.
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();
                // The entity is loaded first because the delete call needs it. Its name and
                // RelatedApprovalSheetNames are read before deletion so the messages below can
                // still use them.
                ContractTypesEntity objContractType = GetContractTypeDetails(accountID, contractTypeID);
                conType = objContractType.ContractType;
                string relatedAppSheetNames = objContractType.RelatedApprovalSheetNames;
                // The steps run in order: delete the type, delete its summary template, then queue
                // the two messages. If any step throws, the catch only logs it, so the earlier
                // deletions stay and the later steps do not run.
                TableResult rdel = objTableStorage.Delete("ContractTypes", objContractType, true);

                // Deleting the template assigned to the Custom summary
                SummeryTemplateEntity objTemplateSummery = GetSummeryTemplateByConType(accountID, conType);
                if (objTemplateSummery != null)
                {
                    objTableStorage.Delete("TemplateSummery", objTemplateSummery, true);
                }

                // This message announces the type's deletion with RelationalData "ContractType".
                // SecurityElement.Escape protects XML special characters in the type name, while
                // accountID is inserted as is.
                string strMessage = string.Empty;
                strMessage = string.Concat(strMessage, "<Message>");
                strMessage = string.Concat(strMessage, "<TenantID>", accountID, "</TenantID>");
                strMessage = string.Concat(strMessage, "<ContractType>", System.Security.SecurityElement.Escape(objContractType.ContractType), "</ContractType>");
                strMessage = string.Concat(strMessage, "<RelationalData>ContractType</RelationalData>");
                strMessage = string.Concat(strMessage, "<Operation>Delete</Operation>");
                strMessage = string.Concat(strMessage, "</Message>");
                // objGeneral is also created lazily, and both messages are handed to its
                // AddMessage.
                if (objGeneral == null) objGeneral = new General();
                objGeneral.AddMessage(strMessage);


                // The second message repeats the tenant and type and adds the approval sheet names
                // captured before the delete, marked with RelationalData
                // "SummarySheetContractType".
                strMessage = "";
                strMessage = string.Concat(strMessage, "<Message>");
                strMessage = string.Concat(strMessage, "<TenantID>", accountID, "</TenantID>");
                strMessage = string.Concat(strMessage, "<ContractType>", System.Security.SecurityElement.Escape(objContractType.ContractType), "</ContractType>");
                strMessage = string.Concat(strMessage, "<RelatedApprovalSheetNames>", System.Security.SecurityElement.Escape(relatedAppSheetNames), "</RelatedApprovalSheetNames>");
                strMessage = string.Concat(strMessage, "<RelationalData>SummarySheetContractType</RelationalData>");
                strMessage = string.Concat(strMessage, "<Operation>Delete</Operation>");
                strMessage = string.Concat(strMessage, "</Message>");
                objGeneral.AddMessage(strMessage);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The method returns nothing, so callers cannot see a failure, which is only
                // logged here with the contract type ID.
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteContractType", accountID, LogPriority.High.ToString(), ModuleType.General.ToString(), LogType.Console.ToString(), contractTypeID);
            }
        }

        /// <summary>
        /// Delete contract type template
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="contractTypeID"></param>
        /// <param name="modifiedBy"></param>
        public void DeleteContractTypeTemplate(string accountID, string contractTypeID, string modifiedBy)
        {
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();
                // Only the template fields, modified time and modifier change. Everything else is
                // written back as loaded.
                ContractTypesEntity objContractType = GetContractTypeDetails(accountID, contractTypeID);
                objContractType.SampleContractTemplate = "";
                objContractType.SampleContractTemplateName = "";
                // The modified time is stamped in UTC.
                objContractType.Modified = DateTime.UtcNow;
                objContractType.ModifiedBy = modifiedBy;
                // The metadata is moved into MetadataInBytes and Metadata is blanked, the same
                // stored form the field-update methods write, before the merge saves the entity.
                objContractType.MetadataInBytes = System.Text.Encoding.UTF8.GetBytes(Convert.ToString(objContractType.Metadata != null ? objContractType.Metadata : ""));
                objContractType.Metadata = "";

                objTableStorage.Merge("ContractTypes", objContractType, true);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // As with deletion, failures are logged with the contract type ID and modifier and
                // are not reported to the caller.
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteContractTypeTemplate", accountID, LogPriority.High.ToString(), ModuleType.General.ToString(), LogType.Console.ToString(), contractTypeID, modifiedBy);
            }
        }

    }
}
