/*
 * Reads and writes approval field group records in the "ApprovalFieldGroups" table, keyed by
 * account ID, and edits the XML field list kept on contract approval sheet records. Every method
 * creates the shared objTableStorage and objErrorLog fields on first use, catches exceptions from
 * its body and logs them rather than throwing, so callers get null or no effect on failure.
 * AddApprovalFieldToApprovalSheet loads a sheet, normalizes ampersand escaping, reads the XML into
 * a DataSet, then updates, moves or adds one field row and saves the text as UTF-8 bytes with a
 * merge. The three lookup-by-name methods filter field lists obtained from other members by exact
 * FieldName.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        /// <summary>
        /// This method would be used to get field group details based on the order and apprroval sheet id.
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="order"></param>
        /// <param name="approvalSheetID"></param>
        /// <returns></returns>
        public ApprovalFieldGroupsEntity GetApprovalFieldGroupDetailsByOrder(string accountID, string order, string approvalSheetID)
        {
            // Stays null when no row matches or when the query throws and the error is logged.
            ApprovalFieldGroupsEntity entity = null;
            try
            {
                // objTableStorage is shared by the class's methods, so it is created once and
                // reused on later calls.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("ApprovalFieldGroups");
                // Creating the table when it is missing lets the query below return no rows
                // instead of failing.
                table.CreateIfNotExists();
                // Rows are limited to the caller's account. A null or empty approvalSheetID adds
                // no sheet filter, so the search spans every sheet of that account.
                string partitionCondition = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                if (!string.IsNullOrEmpty(approvalSheetID))
                {
                    partitionCondition = TableQuery.CombineFilters(partitionCondition, TableOperators.And, TableQuery.GenerateFilterCondition("ApprovalSheetID", QueryComparisons.Equal, approvalSheetID));
                }
                // Order is matched as a string, so "2" does not match a stored "02".
                TableQuery<ApprovalFieldGroupsEntity> query = new TableQuery<ApprovalFieldGroupsEntity>().Where(TableQuery.CombineFilters(partitionCondition, TableOperators.And, TableQuery.GenerateFilterCondition("Order", QueryComparisons.Equal, order)));
                // If several rows match, the first one the query yields is returned.
                IEnumerable<ApprovalFieldGroupsEntity> querySegmentResult = table.ExecuteQuery(query);
                if (querySegmentResult.Count() > 0)
                    entity = querySegmentResult.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The requested order is logged as extra detail so the failing lookup can be
                // identified.
                objErrorLog.LogError(ex, "LookupValuesManager : GetApprovalFieldGroupDetailsByOrder", accountID, LogPriority.High.ToString(), ModuleType.BackEnd.ToString(), LogType.Exception.ToString(), order, "");

            }


            return entity;
        }

        /// <summary>
        /// This method would be used save Approval Field Group details
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="contractFieldGroupsEntity"></param>
        public void AddApprovalFieldGroup(string accountID, ApprovalFieldGroupsEntity contractFieldGroupsEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // Any PartitionKey the caller set is replaced by the account ID, which the lookups
                // above filter on.
                contractFieldGroupsEntity.PartitionKey = accountID;
                // Any RowKey the caller set is replaced with the value from GenerateRowKey, so
                // each call inserts a row rather than updating one.
                contractFieldGroupsEntity.RowKey = objTableStorage.GenerateRowKey();
                objTableStorage.InsertItem("ApprovalFieldGroups", contractFieldGroupsEntity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The entity is serialized to XML so the log records the exact values that failed
                // to save.
                StringWriter writer = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(contractFieldGroupsEntity.GetType());
                serializer.Serialize(writer, contractFieldGroupsEntity);
                objErrorLog.LogError(ex, "LookupValuesManager : AddApprovalFieldGroup", accountID, LogPriority.Critical.ToString(), ModuleType.BackEnd.ToString(), LogType.Exception.ToString(), writer.ToString());
            }
        }

        /// <summary>
        /// This method would be used to add field from approval sheet field
        /// </summary>
        /// <param name="approvalsheetid"></param>
        /// <param name="modifiedEntity"></param>
        public void AddApprovalFieldToApprovalSheet(string accountID, string approvalsheetid, ApprovalSheetField modifiedEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // Collects the XML text that will be written back to the sheet.
                string metadata = string.Empty;
                // When no sheet is found, nothing below runs and the method returns without
                // saving.
                ContractApprovalSheetsEntity approvalSheetsEntity = GetContractApprovalSheetDetails(accountID, approvalsheetid);
                if (approvalSheetsEntity != null)
                {

                    // The stored metadata can hold ampersands escaped once, several times, or not
                    // at all. Collapsing every "&amp;" to "&" until none remain, then escaping
                    // each "&" once, gives DataSet.ReadXml text it can parse. For example, "A
                    // &amp;amp; B" becomes "A & B" and then "A &amp; B".
                    do
                    {
                        // A null Metadata is treated as empty, so the loop and the checks below
                        // never see null.
                        approvalSheetsEntity.Metadata = (approvalSheetsEntity.Metadata ?? "").Replace("&amp;", "&");
                    } while (approvalSheetsEntity.Metadata.Contains("&amp;"));
                    approvalSheetsEntity.Metadata = approvalSheetsEntity.Metadata.Replace("&", "&amp;");

                    // The reader is only consumed when the metadata is non-empty; empty metadata
                    // goes to the branch that builds a new document.
                    StringReader strings = new StringReader(approvalSheetsEntity.Metadata);
                    if (!string.IsNullOrEmpty(approvalSheetsEntity.Metadata))
                    {
                        DataSet userMetadataSet = new DataSet();
                        // ReadXml infers the schema from the text. With the layout built below,
                        // Tables[0] holds one row per <Metadata> element.
                        userMetadataSet.ReadXml(strings);

                        // Metadata that parses to no tables is not merged into; the else branch
                        // replaces it with a document holding only this field.
                        if (userMetadataSet.Tables.Count > 0)
                        {
                            DataTable myTable = userMetadataSet.Tables[0];
                            bool isModified = false;
                            DataRow[] foundRows;
                            // A field is identified by FieldName plus FieldRelatedTo, not by
                            // group. Single quotes are doubled to keep the Select literal valid,
                            // so O'Brien becomes 'O''Brien'.
                            foundRows = myTable.Select("FieldName = '" + (modifiedEntity.FieldName ?? "").Replace("'", "''") + "' and FieldRelatedTo = '" + (modifiedEntity.FieldRelatedTo ?? "").Replace("'", "''") + "'");
                            if (foundRows.Count() > 0)
                            {
                                DataRow dr = foundRows[0];
                                int index = myTable.Rows.IndexOf(dr);
                                // Same group: the row is updated in place. Different group: the
                                // old row is deleted and the field is added again below under its
                                // new group, which moves it.
                                if (dr["FieldGroup"].ToString() == modifiedEntity.FieldGroup)
                                {
                                    dr["FieldType"] = modifiedEntity.FieldType;
                                    dr["Description"] = modifiedEntity.Description;
                                    dr["FieldHelp"] = modifiedEntity.FieldHelp;
                                    dr["FieldRelatedTo"] = modifiedEntity.FieldRelatedTo;
                                    dr["ChoiceValues"] = modifiedEntity.ChoiceValues;
                                    dr["HelpText"] = modifiedEntity.HelpText;
                                    dr["FieldDisplayName"] = modifiedEntity.FieldDisplayName;
                                    isModified = true;
                                }
                                else
                                {
                                    myTable.Rows[index].Delete();
                                }
                            }
                            // Runs both for a field not found and for a field moved to another
                            // group.
                            if (isModified == false)
                            {
                                // The new row goes after the last row of its group, else at the
                                // end. For rows [A(g1), B(g1), C(g2)], a new g1 field gets index 1
                                // + 1 = 2, before C. With no g1 rows it gets 3, the end.
                                foundRows = myTable.Select(string.Format("FieldGroup ='{0}'", modifiedEntity.FieldGroup.Replace("'", "''")));
                                int orderindex = myTable.Rows.Count;
                                if (foundRows.Count() > 0)
                                {
                                    orderindex = myTable.Rows.IndexOf(foundRows.Last()) + 1;
                                }
                                DataRow dr = myTable.NewRow();
                                dr["FieldName"] = modifiedEntity.FieldName;
                                dr["FieldType"] = modifiedEntity.FieldType;
                                dr["Description"] = modifiedEntity.Description;
                                dr["FieldGroup"] = modifiedEntity.FieldGroup;
                                dr["FieldHelp"] = modifiedEntity.FieldHelp;
                                dr["FieldRelatedTo"] = modifiedEntity.FieldRelatedTo;
                                dr["ChoiceValues"] = modifiedEntity.ChoiceValues;
                                dr["HelpText"] = modifiedEntity.HelpText;
                                dr["FieldDisplayName"] = modifiedEntity.FieldDisplayName;
                                // Row order in the table is the order written back to the XML, so
                                // the insert position sets the field's place in the sheet.
                                myTable.Rows.InsertAt(dr, orderindex);

                            }
                            using (var xmlStringWriter = new StringWriter())
                            {
                                // The second argument also writes rows of any nested child tables,
                                // not only this table's rows.
                                myTable.WriteXml(xmlStringWriter, true);
                                metadata = xmlStringWriter.ToString();
                                // WriteXml escapes "&" as "&amp;". The loop turns them back into
                                // bare "&", so the saved metadata keeps the same unescaped form
                                // this method started from.
                                do
                                {
                                    metadata = metadata.Replace("&amp;", "&");
                                } while (metadata.Contains("&amp;"));



                                approvalSheetsEntity.Metadata = metadata;
                            }
                            // The text is saved through MetadataInBytes as UTF-8, and Metadata is
                            // written as empty in the merge.
                            approvalSheetsEntity.MetadataInBytes = Encoding.UTF8.GetBytes(Convert.ToString(approvalSheetsEntity.Metadata != null ? approvalSheetsEntity.Metadata : ""));
                            approvalSheetsEntity.Metadata = "";
                            objTableStorage.Merge("ContractApprovalSheets", approvalSheetsEntity, true);
                        }
                        else
                        {

                            // Builds a one-field document in the same layout that ReadXml reads
                            // above, replacing whatever text parsed to no tables.
                            metadata = "<ContractApprovalSheetMetadata>";
                            // Only "<" and ">" in the values are escaped here. A bare "&" is kept
                            // and the loop below collapses any "&amp;", matching the form the read
                            // path expects.
                            metadata = metadata + "<Metadata>" +
                                "<FieldName>" + EscapeApprovalMetadataText(modifiedEntity.FieldName) + "</FieldName>" +
                                "<FieldType>" + EscapeApprovalMetadataText(modifiedEntity.FieldType) + "</FieldType>" +
                                "<Description>" + EscapeApprovalMetadataText(modifiedEntity.Description) + "</Description>" +
                                "<FieldGroup>" + EscapeApprovalMetadataText(modifiedEntity.FieldGroup) + "</FieldGroup>" +
                                "<FieldHelp>" + EscapeApprovalMetadataText(modifiedEntity.FieldHelp) + "</FieldHelp>" +
                                "<FieldRelatedTo>" + EscapeApprovalMetadataText(modifiedEntity.FieldRelatedTo) + "</FieldRelatedTo>" +
                                "<ChoiceValues>" + EscapeApprovalMetadataText(modifiedEntity.ChoiceValues) + "</ChoiceValues>" +
                                "<HelpText>" + EscapeApprovalMetadataText(modifiedEntity.HelpText) + "</HelpText>" +
                                "<FieldDisplayName>" + EscapeApprovalMetadataText(modifiedEntity.FieldDisplayName) + "</FieldDisplayName>";
                            metadata = metadata + "</Metadata>";

                            metadata = metadata + "</ContractApprovalSheetMetadata>";

                            // This collapses any "&amp;" that came from the caller's values, so
                            // the stored text uses bare "&" as on the other paths.
                            do
                            {
                                metadata = metadata.Replace("&amp;", "&");
                            } while (metadata.Contains("&amp;"));

                           
                            approvalSheetsEntity.Metadata = metadata;
                            approvalSheetsEntity.MetadataInBytes = Encoding.UTF8.GetBytes(Convert.ToString(approvalSheetsEntity.Metadata != null ? approvalSheetsEntity.Metadata : ""));
                            approvalSheetsEntity.Metadata = "";
                            objTableStorage.Merge("ContractApprovalSheets", approvalSheetsEntity, true);
                        }
                    }
                    else
                    {
                        // A sheet with empty metadata gets a new document holding only this field,
                        // in the same layout as the branch above.
                        metadata = "<ContractApprovalSheetMetadata>";
                        metadata = metadata + "<Metadata>" +
                            "<FieldName>" + EscapeApprovalMetadataText(modifiedEntity.FieldName) + "</FieldName>" +
                            "<FieldType>" + EscapeApprovalMetadataText(modifiedEntity.FieldType) + "</FieldType>" +
                            "<Description>" + EscapeApprovalMetadataText(modifiedEntity.Description) + "</Description>" +
                            "<FieldGroup>" + EscapeApprovalMetadataText(modifiedEntity.FieldGroup) + "</FieldGroup>" +
                            "<FieldHelp>" + EscapeApprovalMetadataText(modifiedEntity.FieldHelp) + "</FieldHelp>" +
                            "<FieldRelatedTo>" + EscapeApprovalMetadataText(modifiedEntity.FieldRelatedTo) + "</FieldRelatedTo>" +
                            "<ChoiceValues>" + EscapeApprovalMetadataText(modifiedEntity.ChoiceValues) + "</ChoiceValues>" +
                            "<HelpText>" + EscapeApprovalMetadataText(modifiedEntity.HelpText) + "</HelpText>" +
                            "<FieldDisplayName>" + EscapeApprovalMetadataText(modifiedEntity.FieldDisplayName) + "</FieldDisplayName>";
                        metadata = metadata + "</Metadata>";

                        metadata = metadata + "</ContractApprovalSheetMetadata>";

                        // Applies the same "&amp;" collapsing as the branch above, so all three
                        // paths store the same form.
                        do
                        {
                            metadata = metadata.Replace("&amp;", "&");
                        } while (metadata.Contains("&amp;"));
                        approvalSheetsEntity.Metadata = metadata;
                        approvalSheetsEntity.MetadataInBytes = Encoding.UTF8.GetBytes(Convert.ToString(approvalSheetsEntity.Metadata != null ? approvalSheetsEntity.Metadata : ""));
                        approvalSheetsEntity.Metadata = "";
                        objTableStorage.Merge("ContractApprovalSheets", approvalSheetsEntity, true);
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The field being added is serialized along with the sheet ID so the log shows
                // what failed to apply.
                StringWriter writer = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(modifiedEntity.GetType());
                serializer.Serialize(writer, modifiedEntity);
                objErrorLog.LogError(ex, "LookupValuesManager : AddApprovalFieldToApprovalSheet", accountID, LogPriority.Critical.ToString(), ModuleType.BackEnd.ToString(), LogType.Exception.ToString(), approvalsheetid, writer.ToString());

            }
        }

        /// <summary>
        /// Escapes "&lt;" as "&amp;lt;" and "&gt;" as "&amp;gt;" so a value cannot open or close
        /// elements; "a&lt;b" becomes "a&amp;lt;b". Null or empty values are returned unchanged and
        /// add nothing when concatenated.
        /// </summary>
        private static string EscapeApprovalMetadataText(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            return value.Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// This method would be used to get field details by name
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public ApprovalSheetField GetApprovalFieldDetailsByNameforContracts(string accountID, string fieldName)
        {
            // Null is returned when the list is empty, no field has that exact name, or an error
            // is logged.
            ApprovalSheetField entity = null;
            try
            {


                // The contract field list is searched in memory; FieldName must match exactly,
                // including case.
                IEnumerable<ApprovalSheetField> appraovalMetadata = GetContractFieldsforApprovalSheet(accountID);
                if (appraovalMetadata.Count() > 0)
                    entity = appraovalMetadata.Where(a => a.FieldName == fieldName).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : GetApprovalFieldDetailsByNameforContracts", accountID, LogPriority.High.ToString(), ModuleType.BackEnd.ToString(), LogType.Exception.ToString(), fieldName);

            }


            return entity;
        }

        /// <summary>
        /// This method would be used to get field details by name
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public ApprovalSheetField GetApprovalFieldDetailsByNameforConterparty(string accountID, string fieldName)
        {
            ApprovalSheetField entity = null;
            try
            {


                // Same search as the contract lookup, over the counterparty field list.
                IEnumerable<ApprovalSheetField> appraovalMetadata = GetCounterpartyFieldsforApprovalSheet(accountID);
                if (appraovalMetadata.Count() > 0)
                    entity = appraovalMetadata.Where(a => a.FieldName == fieldName).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : GetApprovalFieldDetailsByNameforConterparty", accountID, LogPriority.High.ToString(), ModuleType.BackEnd.ToString(), LogType.Exception.ToString(), fieldName);

            }


            return entity;
        }
        /// <summary>
        /// This method would be used to get field details by name
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public ApprovalSheetField GetApprovalFieldDetailsByNameforAmendment(string accountID, string fieldName)
        {
            ApprovalSheetField entity = null;
            try
            {


                // Same search as the contract lookup, over the amendment field list.
                IEnumerable<ApprovalSheetField> appraovalMetadata = GetAmendmentFieldsforApprovalSheet(accountID);
                if (appraovalMetadata.Count() > 0)
                    entity = appraovalMetadata.Where(a => a.FieldName == fieldName).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : GetApprovalFieldDetailsByNameforAmendment", accountID, LogPriority.High.ToString(), ModuleType.BackEnd.ToString(), LogType.Exception.ToString(), fieldName);

            }


            return entity;
        }

        /// <summary>
        /// This method would be used update Approval Field Group details
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="contractFieldGroupsEntity"></param>
        public void UpdateApprovalFieldGroup(string accountID, string entityID, ApprovalFieldGroupsEntity contractFieldGroupsEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The keys come from the arguments, so the caller's entity only needs the values
                // to change.
                contractFieldGroupsEntity.PartitionKey = accountID;
                contractFieldGroupsEntity.RowKey = entityID;
                // An ETag of "*" makes the merge unconditional: it overwrites the stored row
                // whatever version it holds.
                contractFieldGroupsEntity.ETag = "*";

                // The stored record is read on every call, although its values are only used when
                // both Order and FieldGroup are empty.
                ApprovalFieldGroupsEntity fieldGrupDetailsEntity = GetApprovalFieldGroupDetails(accountID, entityID);
                // The stored values are copied back only when both fields are empty. If just one
                // is empty, that empty value is sent as given.
                if (string.IsNullOrEmpty(contractFieldGroupsEntity.Order) && string.IsNullOrEmpty(contractFieldGroupsEntity.FieldGroup))
                {
                    contractFieldGroupsEntity.FieldGroup = fieldGrupDetailsEntity.FieldGroup;
                    contractFieldGroupsEntity.Order = fieldGrupDetailsEntity.Order;
                }
                // Values set on the entity replace the stored ones for the row with this account
                // ID and entity ID.
                objTableStorage.Merge("ApprovalFieldGroups", contractFieldGroupsEntity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The entity and its ID are logged so the failed update can be identified.
                StringWriter writer = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(contractFieldGroupsEntity.GetType());
                serializer.Serialize(writer, contractFieldGroupsEntity);
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateApprovalFieldGroup", accountID, LogPriority.Critical.ToString(), ModuleType.BackEnd.ToString(), LogType.Exception.ToString(), entityID, writer.ToString());
            }
        }
    }
}
