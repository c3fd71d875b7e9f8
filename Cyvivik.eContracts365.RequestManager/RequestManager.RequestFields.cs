/*
 * Manages the request field definitions kept in the RequestFields table, partitioned by account
 * ID, and keeps the copies of those fields stored inside other XML in step with them. Adding or
 * updating a field writes the table entity. Updating and deleting also rewrite the matching Field
 * element in the account's GlobalFieldConfiguration workflow and report lists. Deleting also
 * strips the field from saved reports before the row itself is removed. A request type's own field
 * list is a separate XML document: AddFieldToRequestType upserts into it through a DataSet,
 * RemoveFieldFromRequestType rebuilds it by string concatenation, and both save it as UTF-8 bytes.
 * Each method creates the shared objTableStorage on first use and logs exceptions through
 * objErrorLog instead of rethrowing them.
 */
using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using LinqKit;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.WindowsAzure.Configuration;
using System.Text;

namespace Cyvivik.eContracts365.RequestManager
{
    public partial class RequestManager
    {
        #region [RequestField]
        /// <summary>
        /// Method to get request fields without group
        /// </summary>
        /// <returns>Request fields</returns>
        public IEnumerable<RequestFieldsEntity> GetRequestFieldsWithoutGroup(string accountID)
        {
            // Stays null when the query setup fails, so callers receive null rather than an empty
            // sequence on error.
            IEnumerable<RequestFieldsEntity> requestfields = null;
            try
            {

                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();
                CloudTable cloudTable = objTableStorage.GetTableReference("RequestFields");
                // The table is created on first use, so a new store returns an empty result rather
                // than failing.
                cloudTable.CreateIfNotExists();
                // An empty FieldGroup marks a field that belongs to no group.
                // RemoveRequestFieldFromGroup produces this state by clearing the group.
                String filter1 = String.Empty;
                // Both conditions must hold: the row is in the account's partition, and its
                // FieldGroup is exactly the empty string.
                TableQuery<RequestFieldsEntity> result = new TableQuery<RequestFieldsEntity>()
                  .Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                      TableOperators.And, TableQuery.GenerateFilterCondition("FieldGroup", QueryComparisons.Equal, filter1)));

                // ExecuteQuery and OrderBy are both lazy, so the storage requests and the sort by
                // display name run when the caller enumerates the result, after this method and
                // its try block have returned.
                requestfields = cloudTable.ExecuteQuery(result).OrderBy(a => a.FieldDisplayName);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "RequestManager : GetRequestFieldsWithoutGroup", accountID,
                    LogPriority.Normal.ToString(), ModuleType.Request.ToString(),
                    LogType.Table.ToString());
            }
            return requestfields;
        }
        /// <summary>
        /// Method to add request field
        /// </summary>
        /// <param name="requestFieldsEntity">Request field metadata</param>
        /// <returns>success/failure</returns>
        public bool AddRequestField(string accountID, RequestFieldsEntity requestFieldsEntity)
        {
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();
                // The account ID becomes the partition, the same key GetRequestFieldsWithoutGroup
                // filters on. Any keys the caller set are overwritten.
                requestFieldsEntity.PartitionKey = accountID;
                // A new row key is generated on each call, so adding the same field twice stores
                // two rows.
                requestFieldsEntity.RowKey = objTableStorage.GenerateRowKey();
                // Created and Modified come from two separate UtcNow reads, so they can differ by
                // a few ticks.
                requestFieldsEntity.Created = DateTime.UtcNow;
                requestFieldsEntity.Modified = DateTime.UtcNow;
                objTableStorage.InsertItem("RequestFields", requestFieldsEntity, true);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                // On failure the whole entity is serialized to XML and passed to the log, so the
                // rejected values can be inspected.
                System.IO.StringWriter stringWriter = new System.IO.StringWriter(new System.Text.StringBuilder());
                XmlSerializer xmlserializer = new XmlSerializer(requestFieldsEntity.GetType());
                xmlserializer.Serialize(stringWriter, requestFieldsEntity);
                objErrorLog.LogError(ex, "RequestManager : AddRequestField", accountID,
                    LogPriority.High.ToString(), ModuleType.Request.ToString(),
                    LogType.Table.ToString(), stringWriter.ToString());
                // Failure is reported only through this false result; the exception is not
                // rethrown.
                return false;
            }
        }
        /// <summary>
        /// Method to update request field
        /// </summary>
        /// <param name="entityID">Row key</param>
        /// <param name="requestFieldsEntity">Request fields metadata</param>
        public void UpdateRequestField(string accountID, string entityID, RequestFieldsEntity requestFieldsEntity)
        {
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();
                // The keys come from the arguments, so the entity body need not carry them. The
                // wildcard ETag makes the later merge unconditional, overwriting whatever version
                // is stored.
                requestFieldsEntity.PartitionKey = accountID;
                requestFieldsEntity.RowKey = entityID;
                requestFieldsEntity.ETag = "*";
                // The stored row supplies the values an update must not change: the creation
                // stamp, the creator and FieldName. A FieldName sent by the caller is therefore
                // discarded, and the lookups below use the stored name.
                RequestFieldsEntity requestField = GetRequestFieldDetails(accountID, entityID);
                requestFieldsEntity.Created = requestField.Created;
                requestFieldsEntity.CreatedBy = requestField.CreatedBy;
                requestFieldsEntity.FieldName = requestField.FieldName;
                requestFieldsEntity.Modified = DateTime.UtcNow;
                // ModifiedBy is cleared on every update.
                requestFieldsEntity.ModifiedBy = "";

                // The account's global configuration holds two XML lists of Field elements, each
                // with FieldName, FieldDisplayName and FieldType children, that may repeat this
                // field.
                GlobalFieldConfiguration GlobalFields = GetGlobalFields(accountID);
                bool IsUpdated = false;
                if (GlobalFields != null)
                {
                    #region Check WorkFlow Request FIelds
                    if (GlobalFields.WorkFlowRequestFields != "" && GlobalFields.WorkFlowRequestFields != null)
                    {
                        string FieldType = "";
                        string FieldDisplayName = "";
                        string WorkFlowReq = Convert.ToString(GlobalFields.WorkFlowRequestFields);
                        XDocument WorkFlowReqDoc = new XDocument();
                        // HtmlEncode escapes every markup character, and the next line turns only
                        // &lt; and &gt; back into angle brackets. Tags therefore stay intact,
                        // while ampersands and quotes inside values stay as entities, so
                        // XDocument.Parse accepts text holding a bare &.
                        WorkFlowReq = HttpUtility.HtmlEncode(WorkFlowReq);
                        WorkFlowReq = WorkFlowReq.Replace("&lt;", "<").Replace("&gt;", ">");
                        WorkFlowReqDoc = XDocument.Parse(WorkFlowReq);
                        // Both sides are trimmed and lowercased, so " Amount" in the XML matches a
                        // stored "amount". Each Field element needs a FieldName child, or this
                        // lookup throws.
                        IEnumerable<XElement> WorkFlowFieldElement = WorkFlowReqDoc.Descendants("Field").Where(x =>
                            x.Element("FieldName").Value.Trim().ToLower() == requestField.FieldName.Trim().ToLower());
                        // If several elements match, the display name and type of the last one
                        // win.
                        foreach (XElement item in WorkFlowFieldElement)
                        {
                            FieldDisplayName = item.Element("FieldDisplayName").Value;
                            FieldType = item.Element("FieldType").Value;
                        }
                        if (WorkFlowFieldElement != null && WorkFlowFieldElement.Count() > 0)
                        {

                            // Rewrites the field as plain text inside the encoded working string.
                            // Each value is HtmlEncoded so it has the same form as in that string:
                            // a display name "R&D" sits there as "R&amp;D", and HtmlEncode of the
                            // parsed value also gives "R&amp;D". Only an exact element with no
                            // whitespace between its tags is replaced.
                            WorkFlowReq = WorkFlowReq.Replace("<Field><FieldName>" + HttpUtility.HtmlEncode(requestField.FieldName) + "</FieldName><FieldDisplayName>" + HttpUtility.HtmlEncode(FieldDisplayName) + "</FieldDisplayName><FieldType>" + HttpUtility.HtmlEncode(FieldType) + "</FieldType></Field>",
                                   "<Field><FieldName>" + HttpUtility.HtmlEncode(requestFieldsEntity.FieldName) + "</FieldName><FieldDisplayName>" + HttpUtility.HtmlEncode(requestFieldsEntity.FieldDisplayName) + "</FieldDisplayName><FieldType>" + HttpUtility.HtmlEncode(requestFieldsEntity.FieldType) + "</FieldType></Field>");
                            // Undoes the earlier encoding across the whole string. Untouched text
                            // returns to its stored form, and the new values are stored decoded,
                            // for example "R&D".
                            WorkFlowReq = HttpUtility.HtmlDecode(WorkFlowReq);
                            GlobalFields.WorkFlowRequestFields = WorkFlowReq;
                            // Set on any match, so the configuration is written back whenever the
                            // field is listed.
                            IsUpdated = true;
                        }
                    }
                    #endregion Check WorkFlow Request FIelds
                    #region [Check ReportFields]
                    // The report list goes through the same encode, match, replace and decode
                    // steps as the workflow list.
                    if (GlobalFields.ReportRequestFields != "" && GlobalFields.ReportRequestFields != null)
                    {
                        string FieldType = "";
                        string FieldDisplayName = "";
                        string ReportReq = Convert.ToString(GlobalFields.ReportRequestFields);
                        XDocument ReportReqDoc = new XDocument();
                        ReportReq = HttpUtility.HtmlEncode(ReportReq);
                        ReportReq = ReportReq.Replace("&lt;", "<").Replace("&gt;", ">");
                        ReportReqDoc = XDocument.Parse(ReportReq);
                        IEnumerable<XElement> ReportFieldElement = ReportReqDoc.Descendants("Field").Where(x =>
                            x.Element("FieldName").Value.Trim().ToLower() == requestField.FieldName.Trim().ToLower());
                        foreach (XElement item in ReportFieldElement)
                        {
                            FieldDisplayName = item.Element("FieldDisplayName").Value;
                            FieldType = item.Element("FieldType").Value;

                        }
                        if (ReportFieldElement != null && ReportFieldElement.Count() > 0)
                        {

                            ReportReq = ReportReq.Replace("<Field><FieldName>" + HttpUtility.HtmlEncode(requestField.FieldName) + "</FieldName><FieldDisplayName>" + HttpUtility.HtmlEncode(FieldDisplayName) + "</FieldDisplayName><FieldType>" + HttpUtility.HtmlEncode(FieldType) + "</FieldType></Field>",
                                    "<Field><FieldName>" + HttpUtility.HtmlEncode(requestFieldsEntity.FieldName) + "</FieldName><FieldDisplayName>" + HttpUtility.HtmlEncode(requestFieldsEntity.FieldDisplayName) + "</FieldDisplayName><FieldType>" + HttpUtility.HtmlEncode(requestFieldsEntity.FieldType) + "</FieldType></Field>");
                            ReportReq = HttpUtility.HtmlDecode(ReportReq);
                            GlobalFields.ReportRequestFields = ReportReq;
                            IsUpdated = true;
                        }
                    }
                    #endregion [Check ReportFields]
                }
                // The configuration is merged before the field row, so if the second merge fails,
                // the lists already show the new values.
                if (IsUpdated)
                    objTableStorage.Merge("GlobalFieldConfiguration", GlobalFields, true);

                objTableStorage.Merge("RequestFields", requestFieldsEntity, true);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                System.IO.StringWriter stringWriter = new System.IO.StringWriter(new System.Text.StringBuilder());
                XmlSerializer xmlserializer = new XmlSerializer(requestFieldsEntity.GetType());
                xmlserializer.Serialize(stringWriter, requestFieldsEntity);
                objErrorLog.LogError(ex, "RequestManager : UpdateRequestField", accountID,
                    LogPriority.High.ToString(), ModuleType.Request.ToString(),
                    LogType.Table.ToString(), entityID, stringWriter.ToString());
            }
        }
        /// <summary>
        /// Method to delete request field
        /// </summary>
        /// <param name="accountID">Account ID</param>
        /// <param name="entityID">Entity ID</param>
        public void DeleteRequestField(string accountID, string entityID)
        {
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();
                // The stored row is read first because its FieldName is what the workflow, report
                // and saved-report XML are searched for.
                RequestFieldsEntity requestFieldsEntity = GetRequestFieldDetails(accountID, entityID);
                GlobalFieldConfiguration GlobalFields = GetGlobalFields(accountID);
                bool IsUpdated = false;
                if (GlobalFields != null)
                {
                    #region Check WorkFlow Request FIelds
                    if (GlobalFields.WorkFlowRequestFields != "" && GlobalFields.WorkFlowRequestFields != null)
                    {
                        string FieldType = "";
                        string FieldDisplayName = "";
                        string WorkFlowReq = Convert.ToString(GlobalFields.WorkFlowRequestFields);
                        XDocument WorkFlowReqDoc = new XDocument();
                        WorkFlowReq = HttpUtility.HtmlEncode(WorkFlowReq);
                        WorkFlowReq = WorkFlowReq.Replace("&lt;", "<").Replace("&gt;", ">");
                        WorkFlowReqDoc = XDocument.Parse(WorkFlowReq);
                        IEnumerable<XElement> WorkFlowFieldElement = WorkFlowReqDoc.Descendants("Field").Where(x =>
                            x.Element("FieldName").Value.Trim().ToLower() == requestFieldsEntity.FieldName.Trim().ToLower());
                        // Starts as the stored name but takes the spelling found in the XML. The
                        // exact-text Replace below then matches even when the XML differs from the
                        // stored name in case or surrounding spaces.
                        string StoredFieldName = requestFieldsEntity.FieldName;
                        foreach (XElement item in WorkFlowFieldElement)
                        {
                            StoredFieldName = item.Element("FieldName").Value;
                            FieldDisplayName = item.Element("FieldDisplayName").Value;
                            FieldType = item.Element("FieldType").Value;
                        }
                        if (WorkFlowFieldElement != null && WorkFlowFieldElement.Count() > 0)
                        {

                            // Replacing the exact element text with nothing removes the field from
                            // the list. The values are HtmlEncoded for the same matching reason as
                            // in UpdateRequestField.
                            WorkFlowReq = WorkFlowReq.Replace("<Field><FieldName>" + HttpUtility.HtmlEncode(StoredFieldName) + "</FieldName><FieldDisplayName>" + HttpUtility.HtmlEncode(FieldDisplayName) + "</FieldDisplayName><FieldType>" + HttpUtility.HtmlEncode(FieldType) + "</FieldType></Field>",
                                   "");
                            WorkFlowReq = HttpUtility.HtmlDecode(WorkFlowReq);
                            GlobalFields.WorkFlowRequestFields = WorkFlowReq;
                            IsUpdated = true;
                        }
                    }
                    #endregion Check WorkFlow Request FIelds
                    #region [Check ReportFields]
                    // The same removal is applied to the report list.
                    if (GlobalFields.ReportRequestFields != "" && GlobalFields.ReportRequestFields != null)
                    {
                        string FieldType = "";
                        string FieldDisplayName = "";
                        string ReportReq = Convert.ToString(GlobalFields.ReportRequestFields);
                        XDocument ReportReqDoc = new XDocument();
                        ReportReq = HttpUtility.HtmlEncode(ReportReq);
                        ReportReq = ReportReq.Replace("&lt;", "<").Replace("&gt;", ">");
                        ReportReqDoc = XDocument.Parse(ReportReq);
                        IEnumerable<XElement> ReportFieldElement = ReportReqDoc.Descendants("Field").Where(x =>
                            x.Element("FieldName").Value.Trim().ToLower() == requestFieldsEntity.FieldName.Trim().ToLower());
                        string StoredFieldName = requestFieldsEntity.FieldName;
                        foreach (XElement item in ReportFieldElement)
                        {
                            StoredFieldName = item.Element("FieldName").Value;
                            FieldDisplayName = item.Element("FieldDisplayName").Value;
                            FieldType = item.Element("FieldType").Value;

                        }
                        if (ReportFieldElement != null && ReportFieldElement.Count() > 0)
                        {
                            ReportReq = ReportReq.Replace("<Field><FieldName>" + HttpUtility.HtmlEncode(StoredFieldName) + "</FieldName><FieldDisplayName>" + HttpUtility.HtmlEncode(FieldDisplayName) + "</FieldDisplayName><FieldType>" + HttpUtility.HtmlEncode(FieldType) + "</FieldType></Field>",
                                    "");
                            ReportReq = HttpUtility.HtmlDecode(ReportReq);
                            GlobalFields.ReportRequestFields = ReportReq;
                            IsUpdated = true;
                        }
                    }
                    #endregion [Check ReportFields]
                }
                // Only a non-blank name triggers the saved-report cleanup. A null FieldName throws
                // here, which ends the method before anything has been written.
                if (!string.IsNullOrEmpty(requestFieldsEntity.FieldName.Trim().ToLower()))
                {
                    // Saved reports list their columns as Field elements holding only a FieldName,
                    // and this exact text is what gets removed from each report.
                    string FieldName = "<Field><FieldName>" + requestFieldsEntity.FieldName.Trim() + "</FieldName></Field>";
                    IEnumerable<UserSavedReportsEntity> UserReports = objUtilityManager.GetEntities<UserSavedReportsEntity>(accountID, "UserSavedReports", "ParentReportName", "Request");
                    if (UserReports != null && UserReports.Count() > 0)
                    {
                        // Keeps only the reports whose column list contains the field's element,
                        // with both sides compared in lowercase.
                        UserReports = UserReports.Where(c => c.ReportDisplayColumns.ToLower().Contains(FieldName.ToLower()));
                        if (UserReports != null && UserReports.Count() > 0)
                        {
                            foreach (UserSavedReportsEntity report in UserReports)
                            {
                                report.ReportDisplayColumns = report.ReportDisplayColumns.Replace(FieldName, "");
                                if (string.IsNullOrEmpty(report.BusinessAreaPath)) report.BusinessAreaPath = "";
                                if (string.IsNullOrEmpty(report.SelectedBusinessArea)) report.SelectedBusinessArea = "";
                                if (string.IsNullOrEmpty(report.SelectedBusinessAreaIds)) report.SelectedBusinessAreaIds = "";
                                // Each affected report is merged back separately, one storage call
                                // per report.
                                objTableStorage.Merge("UserSavedReports", report, true);
                            }
                        }
                    }
                }

                if (IsUpdated)
                    objTableStorage.Merge("GlobalFieldConfiguration", GlobalFields, true);
                // The row is deleted last, after the report and configuration writes. An exception
                // in any of those writes skips the delete.
                objTableStorage.Delete("RequestFields", requestFieldsEntity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "RequestManager : DeleteRequestField", accountID,
                    LogPriority.High.ToString(), ModuleType.Request.ToString(),
                    LogType.Table.ToString(), entityID);
            }
        }
        /// <summary>
        /// Method to remove request field from group
        /// </summary>
        /// <param name="entityID">Row key</param>
        public void RemoveRequestFieldFromGroup(string accountID, string entityID)
        {
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();
                RequestFieldsEntity requestFields = GetRequestFieldDetails(accountID, entityID);
                // A grouped field is only detached: clearing FieldGroup to the empty string makes
                // it appear in GetRequestFieldsWithoutGroup. A field with a null or empty group is
                // deleted outright.
                if (requestFields.FieldGroup != null && requestFields.FieldGroup != "")
                {
                    requestFields.FieldGroup = "";
                    objTableStorage.Merge("RequestFields", requestFields, true);
                }
                else
                {
                    objTableStorage.Delete("RequestFields", requestFields, true);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "RequestManager : RemoveRequestFieldFromGroup", accountID,
                    LogPriority.High.ToString(), ModuleType.Request.ToString(),
                    LogType.Table.ToString(), entityID);
            }
        }

        public void RemoveFieldFromRequestType(string accountID, string requesttypeid, string fieldname)
        {
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                IEnumerable<RequestFieldsEntity> metadata = GetIEnumRequestTypeMetadata(accountID, requesttypeid);
                // The name comparison is exact and case-sensitive.
                IEnumerable<RequestFieldsEntity> metadataFiltered = metadata.Where(u => u.FieldName == fieldname);

                // Except keeps the remaining entries in their original order, but it also drops
                // duplicates among them, judged by the entity type's equality.
                IEnumerable<RequestFieldsEntity> metadataFinal = metadata.ToList().Except(metadataFiltered.ToList());

                string metadataString = string.Empty;

                // The document is rebuilt from scratch, with a RequestTypeMetadata root and one
                // Metadata element per kept field. Values are concatenated as they are, so an
                // ampersand stays bare, as in the text AddFieldToRequestType stores.
                metadataString = "<RequestTypeMetadata>";
                foreach (RequestFieldsEntity entity in metadataFinal)
                {
                    // Null properties concatenate as empty strings, which gives empty elements.
                    metadataString = metadataString + "<Metadata><FieldName>" + entity.FieldName + "</FieldName><FieldType>" + entity.FieldType
                         + "</FieldType><ChoiceValues>" + entity.ChoiceValues + "</ChoiceValues><Description>" + entity.Description
                         + "</Description><FieldGroup>" + entity.FieldGroup + "</FieldGroup><FieldHelp>" + entity.FieldHelp
                         + "</FieldHelp><HelpText>" + entity.HelpText + "</HelpText><Required>" + entity.Required
                         + "</Required><Country>" + entity.Country
                         + "</Country><CommentYes>" + entity.CommentYes + "</CommentYes><CommentNo>" + entity.CommentNo
                         + "</CommentNo><CommentRequired>" + entity.CommentRequired + "</CommentRequired><FieldDisplayName>" + entity.FieldDisplayName
                         + "</FieldDisplayName><ShowInCreateForm>" + entity.ShowInCreateForm + "</ShowInCreateForm><ShowInEditForm>" + entity.ShowInEditForm
                         + "</ShowInEditForm><DefaultURL>" + entity.DefaultURL + "</DefaultURL></Metadata>";
                }

                metadataString = metadataString + "</RequestTypeMetadata>";

                RequestTypesEntity requestTypeDetails = new RequestTypesEntity();
                requestTypeDetails = GetRequestTypeDetails(accountID, requesttypeid);
                // The wildcard ETag makes the merge overwrite the row whatever version is stored.
                requestTypeDetails.ETag = "*";
                requestTypeDetails.Metadata = metadataString;
                // The XML is saved as UTF-8 bytes in MetadataInBytes, and the text property is
                // emptied before the merge, so only the byte copy is persisted.
                requestTypeDetails.MetadataInBytes = Encoding.UTF8.GetBytes(Convert.ToString(requestTypeDetails.Metadata != null ? requestTypeDetails.Metadata : ""));
                requestTypeDetails.Metadata = "";
                objTableStorage.Merge("RequestTypes", requestTypeDetails, true);



            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "RequestManager : RemoveFieldFromRequestType", accountID,
                    LogPriority.High.ToString(), ModuleType.Retention.ToString(),
                    LogType.Table.ToString(), requesttypeid, fieldname);
            }
        }

        public void AddFieldToRequestType(string accountID, string requesttypeid, RequestFieldsEntity modifiedEntity)
        {
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();
                string metadataString = string.Empty;


                // Nothing is written if the request type is not found.
                RequestTypesEntity requestTypeDetails = GetRequestTypeDetails(accountID, requesttypeid);
                if (requestTypeDetails != null)
                {
                    // Collapses any depth of ampersand escaping to a bare &; for example
                    // "&amp;amp;" becomes "&". The loop body always runs once, so a null Metadata
                    // throws here.
                    do
                    {
                        requestTypeDetails.Metadata = requestTypeDetails.Metadata.Replace("&amp;", "&");
                    } while (requestTypeDetails.Metadata.Contains("&amp;"));

                    // Every & is then escaped exactly once, so DataSet.ReadXml parses values such
                    // as "R&D" as "R&amp;D".
                    requestTypeDetails.Metadata = requestTypeDetails.Metadata.Replace("&", "&amp;");

                    // DataSet.ReadXml infers the tables from the document, and the Metadata
                    // elements become rows of the first table.
                    System.IO.StringReader sr = new StringReader(requestTypeDetails.Metadata);
                    DataSet dsRequestTypeMetadata = new DataSet();
                    dsRequestTypeMetadata.ReadXml(sr);
                    // No table is inferred when the document holds no Metadata rows, for example
                    // an empty RequestTypeMetadata root, so an empty table with the base columns
                    // is built instead. Setting DataSetName gives the written root element the
                    // name RequestTypeMetadata.
                    if (dsRequestTypeMetadata.Tables.Count == 0)
                    {
                        dsRequestTypeMetadata.DataSetName = "RequestTypeMetadata";
                        DataTable dtEmptyMetadata = dsRequestTypeMetadata.Tables.Add("Metadata");
                        foreach (string columnName in new string[] { "FieldName", "FieldType", "ChoiceValues", "Description", "FieldGroup", "FieldHelp", "HelpText", "Required", "FieldDisplayName" })
                            dtEmptyMetadata.Columns.Add(columnName, typeof(string));
                    }
                    DataTable dtRetentionMeatdata = dsRequestTypeMetadata.Tables[0];

                    // Older metadata can lack columns added later. Each missing one is added here
                    // so that the assignments below do not fail on an absent column.
                    if (!dtRetentionMeatdata.Columns.Contains("DefaultURL"))
                    {
                        dtRetentionMeatdata.Columns.Add("DefaultURL", typeof(string));
                    }

                    if (!dtRetentionMeatdata.Columns.Contains("Country"))
                    {
                        dtRetentionMeatdata.Columns.Add("Country", typeof(string));
                    }

                    if (!dtRetentionMeatdata.Columns.Contains("CommentYes"))
                    {
                        dtRetentionMeatdata.Columns.Add("CommentYes", typeof(string));
                    }

                    if (!dtRetentionMeatdata.Columns.Contains("CommentNo"))
                    {
                        dtRetentionMeatdata.Columns.Add("CommentNo", typeof(string));
                    }

                    if (!dtRetentionMeatdata.Columns.Contains("CommentRequired"))
                    {
                        dtRetentionMeatdata.Columns.Add("CommentRequired", typeof(string));
                    }


                    bool edited = false;


                    // Quotes are doubled for the DataTable filter syntax, so the name O'Brien
                    // becomes FieldName = 'O''Brien', and a null name becomes ''. The comparison
                    // follows DataTable.CaseSensitive, which is false unless set.
                    DataRow[] rows = dtRetentionMeatdata.Select("FieldName = '" + Convert.ToString(modifiedEntity.FieldName).Replace("'", "''") + "'");

                    if (!dtRetentionMeatdata.Columns.Contains("ShowInCreateForm"))
                    {
                        dtRetentionMeatdata.Columns.Add("ShowInCreateForm", typeof(string));
                    }
                    if (!dtRetentionMeatdata.Columns.Contains("ShowInEditForm"))
                    {
                        dtRetentionMeatdata.Columns.Add("ShowInEditForm", typeof(string));
                    }
                    else if (!dtRetentionMeatdata.Columns.Contains("DefaultURL"))
                    {
                        dtRetentionMeatdata.Columns.Add("DefaultURL", typeof(string));
                    }



                    if (rows.Count() > 0)
                    {
                        // Only the first matching row is considered.
                        DataRow row = rows[0];
                        int index = dtRetentionMeatdata.Rows.IndexOf(row);
                        // If the field stays in its group, its row is updated in place and keeps
                        // its position. If the group changed, the row is deleted and added again
                        // below, at the end of the new group. The deleted row drops out of later
                        // Select results and of the written XML.
                        if (row["FieldGroup"].ToString() == modifiedEntity.FieldGroup)
                        {
                            row["FieldType"] = modifiedEntity.FieldType;
                            row["ChoiceValues"] = modifiedEntity.ChoiceValues;
                            row["Description"] = modifiedEntity.Description;
                            row["FieldHelp"] = modifiedEntity.FieldHelp;
                            row["HelpText"] = modifiedEntity.HelpText;
                            row["Required"] = modifiedEntity.Required;
                            row["FieldDisplayName"] = modifiedEntity.FieldDisplayName;
                            row["ShowInCreateForm"] = modifiedEntity.ShowInCreateForm;
                            row["ShowInEditForm"] = modifiedEntity.ShowInEditForm;
                            row["DefaultURL"] = modifiedEntity.DefaultURL;
                            row["Country"] = modifiedEntity.Country;
                            row["CommentYes"] = modifiedEntity.CommentYes;
                            row["CommentNo"] = modifiedEntity.CommentNo;
                            row["CommentRequired"] = modifiedEntity.CommentRequired;
                            edited = true;
                        }
                        else
                        {
                            dtRetentionMeatdata.Rows[index].Delete();
                        }
                    }

                    // Reached for a new field or for a group change.
                    if (!edited)
                    {
                        // Finds the rows of the target group, and the new row goes right after the
                        // last of them. For example, group rows at indexes 2 and 3 put the new row
                        // at 4. When the group has no rows, the new row is appended. A null
                        // FieldGroup throws here.
                        rows = dtRetentionMeatdata.Select(String.Format("FieldGroup ='{0}'", modifiedEntity.FieldGroup.Replace("'", "''")));
                        int newIndex = dtRetentionMeatdata.Rows.Count;
                        if (rows.Count() > 0)
                        {
                            newIndex = dtRetentionMeatdata.Rows.IndexOf(rows.Last()) + 1;
                        }
                        DataRow newRow = dtRetentionMeatdata.NewRow();
                        newRow["FieldName"] = modifiedEntity.FieldName;
                        newRow["FieldType"] = modifiedEntity.FieldType;
                        newRow["ChoiceValues"] = modifiedEntity.ChoiceValues;
                        newRow["Description"] = modifiedEntity.Description;
                        newRow["FieldGroup"] = modifiedEntity.FieldGroup;
                        newRow["FieldHelp"] = modifiedEntity.FieldHelp;
                        newRow["HelpText"] = modifiedEntity.HelpText;
                        newRow["Required"] = modifiedEntity.Required;
                        newRow["FieldDisplayName"] = modifiedEntity.FieldDisplayName;
                        newRow["ShowInCreateForm"] = modifiedEntity.ShowInCreateForm;
                        newRow["ShowInEditForm"] = modifiedEntity.ShowInEditForm;
                        newRow["DefaultURL"] = modifiedEntity.DefaultURL;
                        newRow["Country"] = modifiedEntity.Country;
                        newRow["CommentYes"] = modifiedEntity.CommentYes;
                        newRow["CommentNo"] = modifiedEntity.CommentNo;
                        newRow["CommentRequired"] = modifiedEntity.CommentRequired;
                        dtRetentionMeatdata.Rows.InsertAt(newRow, newIndex);
                    }

                    StringWriter sw = new StringWriter(new System.Text.StringBuilder());
                    // WriteXml writes the rows under the DataSet name as root and escapes each &
                    // in a value as &amp;.
                    dtRetentionMeatdata.WriteXml(sw, true);
                    metadataString = sw.ToString();

                    // Collapses every ampersand entity to a bare &, so "R&D", written as
                    // "R&amp;D", is stored as "R&D". The loop at the start of the method escapes
                    // it again on the next read.
                    do
                    {
                        metadataString = metadataString.Replace("&amp;", "&");
                    } while (metadataString.Contains("&amp;"));

                    requestTypeDetails.Metadata = metadataString;
                    // As in RemoveFieldFromRequestType, only the byte copy of the XML is
                    // persisted.
                    requestTypeDetails.MetadataInBytes = Encoding.UTF8.GetBytes(Convert.ToString(requestTypeDetails.Metadata != null ? requestTypeDetails.Metadata : ""));
                    requestTypeDetails.Metadata = "";
                    objTableStorage.Merge("RequestTypes", requestTypeDetails, true);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                // The log receives the request type ID together with the entity serialized as XML.
                System.IO.StringWriter stringWriter = new System.IO.StringWriter(new System.Text.StringBuilder());
                XmlSerializer xmlserializer = new XmlSerializer(modifiedEntity.GetType());
                xmlserializer.Serialize(stringWriter, modifiedEntity);
                objErrorLog.LogError(ex, "RequestManager : AddFieldToRequestType", accountID,
                    LogPriority.High.ToString(), ModuleType.Retention.ToString(),
                    LogType.Table.ToString(), requesttypeid, stringWriter.ToString());
            }
        }
        #endregion [RequestField]
    }
}
