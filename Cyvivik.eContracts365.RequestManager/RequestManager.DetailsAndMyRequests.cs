/*
 * Reads rows of the Azure "Requests" table for one account, queues request-update messages, and
 * edits the field metadata XML stored on request types. The table methods create the shared
 * objTableStorage and objErrorLog fields on first use and share them with the rest of the class.
 * Failures are logged and swallowed, so callers get null or false instead of an exception. The
 * list methods pass their results through GetRequestsByPermission when a user ID is given.
 * UpdateRequestTypeForNewFields loads every request type once, rewrites the metadata of each named
 * type in memory, then writes all changed types back in one bulk call.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;
using LinqKit;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.TableEntities;

namespace Cyvivik.eContracts365.RequestManager
{
    /// <summary>
    /// This class provide methods to get/add/update/delete Request matadata
    /// like RequestType, RequestTypeFieldGroups, RequestTypeFields, RequestGroupActions
    /// and RequestGroupFieldValues.
    /// </summary>
    public partial class RequestManager
    {
        /// <summary>
        /// This method gets information about specific request from Requests table.
        /// </summary>
        /// <param name="accountID">This parameter holds account name.</param>
        /// <param name="requestID">This parameter holds request id.</param>
        /// <param name="requestTitle">This parameter holds request title.</param>
        /// <returns>Details of RequestEntity.</returns>
        public RequestEntity GetRequestDetails(string accountID, string requestID, string requestTitle)
        {
            // Stays null both when no row matches and when the query throws, so callers cannot
            // tell "not found" from "failed".
            RequestEntity entity = null;
            try
            {
                // The handler is created on first use and kept in the shared field, so later calls
                // on this instance reuse it.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("Requests");
                // Runs on every call, so the table is created if it is missing before it is
                // queried.
                table.CreateIfNotExists();
                TableQuery<RequestEntity> query = new TableQuery<RequestEntity>();

                // The account ID is the partition key, so every query here is limited to one
                // account's rows.
                string filterCondition = TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID);

                // requestID wins when both are given, and requestTitle is used only when requestID
                // is empty. If both are empty, only the partition filter applies and the first row
                // of the account is returned.
                if (!string.IsNullOrEmpty(requestID))
                {
                    filterCondition = TableQuery.CombineFilters(filterCondition, "and", TableQuery.GenerateFilterCondition("RowKey", "eq", requestID));
                }
                else if (!string.IsNullOrEmpty(requestTitle))
                {
                    filterCondition = TableQuery.CombineFilters(filterCondition, "and", TableQuery.GenerateFilterCondition("RequestTitle", "eq", requestTitle));
                }
                query = query.Where(filterCondition);


                var result = table.ExecuteQuery(query);
                // A title filter can match several rows, and only the first one the service
                // returns is kept.
                if (result.Count() > 0)
                {
                    entity = result.First();
                }
            }
            catch (Exception ex)
            {
                // The exception is logged at P2 and not rethrown, and the method falls through to
                // return the null entity.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequestDetails", accountID,
                    LogPriority.P2.ToString(), ModuleType.Requests.ToString(), LogType.Exception.ToString(), requestID, requestTitle);
            }

            return entity;
        }

        /// <summary>
        /// This method adds a request update message to the queue.
        /// </summary>
        /// <param name="accountID">This parameter holds account name.</param>
        /// <param name="requestID">This parameter holds request id.</param>
        /// <param name="updateType">This parameter holds update type.</param>
        /// <param name="userName">This parameter holds user name.</param>
        public void AddRequestMessage(string accountID, string requestID, string updateType, string userName)
        {
            try
            {
                // The XML is built by plain concatenation in the fixed order TenantID, RequestID,
                // UserName, Request. For example, account "A1", request "R7", user "u" and type
                // "Edit" give
                // "<Message><TenantID>A1</TenantID><RequestID>R7</RequestID><UserName>u</UserName><Request>Edit</Request></Message>".
                string message = string.Empty;
                message += "<Message>";
                message += "<TenantID>" + accountID + "</TenantID>";
                message += "<RequestID>" + requestID + "</RequestID>";
                message += "<UserName>" + userName + "</UserName>";
                message += "<Request>" + updateType + "</Request>";
                message += "</Message>";
                // objQueueStorage is used as it is already set, and is not created here as the
                // table handler is. Any failure is logged at P1, a higher priority than the P2
                // used for reads.
                objQueueStorage.InsertMessage(message);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : AddRequestMessage", accountID,
                    LogPriority.P1.ToString(), ModuleType.Requests.ToString(), LogType.Exception.ToString(), requestID, updateType, userName);
            }
        }

        /// <summary>
        /// Puts a message the caller has already built on the queue without changing it. The log
        /// gets an empty account ID because none is known here, and the whole message text is
        /// logged instead.
        /// </summary>
        public void AddRequestMessage(string strMessageInXML)
        {
            try
            {
                objQueueStorage.InsertMessage(strMessageInXML);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : AddRequestMessage", "",
                    LogPriority.P1.ToString(), ModuleType.Requests.ToString(), LogType.Exception.ToString(), strMessageInXML);
            }
        }

        /// <summary>
        /// This method gets information about specific request from Requests table.
        /// </summary>
        /// <param name="accountID">This parameter holds account name.</param>
        /// <param name="requestID">This parameter holds request id.</param>
        /// <returns>Details of RequestEntity.</returns>
        public IRequestEntity GetRequestDetailsAll(string accountID, string requestID)
        {
            // Queried as the IRequestEntity interface type rather than RequestEntity, and null is
            // returned when nothing matches or the query fails.
            IRequestEntity entity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("Requests");
                table.CreateIfNotExists();
                // Both keys are required, so this is a lookup of at most one row. An empty
                // requestID filters on an empty RowKey instead of being skipped as in
                // GetRequestDetails.
                TableQuery<IRequestEntity> query = new TableQuery<IRequestEntity>()
                    .Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID),
                        "and", TableQuery.GenerateFilterCondition("RowKey", "eq", requestID)));
                var result = table.ExecuteQuery(query);
                if (result.Count() > 0)
                    entity = result.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequestDetailsAll", accountID,
                    LogPriority.P2.ToString(), ModuleType.Requests.ToString(), LogType.Exception.ToString(), requestID);
            }
            return entity;
        }

        /// <summary>
        /// This method gets the requests of a user from Requests table.
        /// </summary>
        /// <param name="accountID">This parameter holds account name.</param>
        /// <param name="businessAreaPath">This parameter holds BusinessAreaPath.</param>
        /// <param name="noOfItem">This parameter holds no of items</param>
        /// <returns>Details of RequestEntity.</returns>
        public IEnumerable<RequestEntity> GetMyRequests(string accountID, string businessAreaPath, string userID, string userName, int noOfItem)
        {
            // Set back to null in the catch block, so a failure returns null while "no matching
            // requests" returns an empty sequence.
            IEnumerable<RequestEntity> requestEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("Requests");
                table.CreateIfNotExists();

                string filterCondition = TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID);
                // An empty value or the literal "All" skips the BusinessAreaPath filter, and the
                // whole account partition is read.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                {
                    filterCondition = TableQuery.CombineFilters(filterCondition, "and",
                        TableQuery.GenerateFilterCondition("BusinessAreaPath", "eq",
                        businessAreaPath));
                }
                TableQuery<RequestEntity> query = new TableQuery<RequestEntity>().Where(filterCondition);
                // ToList pulls every row of the partition into memory. The rows are then sorted
                // newest Timestamp first, and recycled or draft rows are dropped. Both flags are
                // compared with the exact text "Yes", so null, "No" or "yes" all stay in.
                requestEntity = table.ExecuteQuery(query).ToList().OrderByDescending(a => a.Timestamp).Where(request => request.InRecycleBin != "Yes" && request.IsDraft != "Yes");
                // Matching is a case-insensitive substring test on the user name, so a short name
                // also matches longer names that contain it. A null AssignedTo, CreatedBy,
                // Approvers or Reviewers is treated as empty.
                requestEntity = requestEntity.Where(u => (u.AssignedTo ?? "").ToLower().Contains(userName.ToLower()) || (u.CreatedBy ?? "").ToLower().Contains(userName.ToLower()) ||
                    (u.Approvers ?? "").ToLower().Contains(userName.ToLower()) || (u.Reviewers ?? "").ToLower().Contains(userName.ToLower()));
                // Zero means no limit. Take runs after the filters and the sort, so noOfItem 5
                // keeps the five newest matching rows. The permission filter below runs after
                // Take, so it can leave fewer than five.
                if (noOfItem != 0)
                    requestEntity = requestEntity.Take(noOfItem);

                // When userID is empty no permission filtering is done, and every request that
                // matches the user name is returned.
                if (!string.IsNullOrEmpty(userID))
                {
                    requestEntity = GetRequestsByPermission(accountID, userID, requestEntity);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetMyRequests", accountID,
                    LogPriority.P2.ToString(), ModuleType.Requests.ToString(), LogType.Exception.ToString(), businessAreaPath, userID, userName, Convert.ToString(noOfItem));
                requestEntity = null;
            }

            return requestEntity;
        }

        /// <summary>
        /// This method gets information about specific request based on business area from Requests table.
        /// </summary>
        /// <param name="accountID">This parameter holds account name.</param>
        /// <param name="businessArea">This parameter holds BusinessArea.</param>
        /// <returns>List of RequestEntity.</returns>
        public IEnumerable<RequestEntity> GetMyRequestsByBusinessArea(string accountID, string businessArea, string userID)
        {
            IEnumerable<RequestEntity> entity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("Requests");
                table.CreateIfNotExists();

                string filterCondition = TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID);
                // Unlike GetMyRequests, the recycle-bin test runs on the server and drafts are not
                // excluded here.
                filterCondition = TableQuery.CombineFilters(filterCondition, "and",
                    TableQuery.GenerateFilterCondition("InRecycleBin", "ne", "Yes"));
                // This filter is on BusinessArea, while GetMyRequests filters on BusinessAreaPath.
                // "All" or empty again means no filter.
                if (!string.IsNullOrEmpty(businessArea) && businessArea != "All")
                {
                    filterCondition = TableQuery.CombineFilters(filterCondition, "and",
                        TableQuery.GenerateFilterCondition("BusinessArea",
                        "eq", businessArea));
                }
                TableQuery<RequestEntity> query = new TableQuery<RequestEntity>().Where(filterCondition);
                // Loaded into a list with no ordering and no item limit.
                entity = table.ExecuteQuery(query).ToList();
                if (!string.IsNullOrEmpty(userID))
                {
                    var requestsByPermission = GetRequestsByPermission(accountID, userID, entity);
                    entity = requestsByPermission;
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetMyRequestsByBusinessArea", accountID,
                    LogPriority.P2.ToString(), ModuleType.Requests.ToString(), LogType.Exception.ToString(), businessArea);
                entity = null;
            }

            return entity;
        }

        /// <summary>
        /// Adds the field described by FieldsEntity to the metadata of each request type named in
        /// TypeList, or updates it where a field of that name already exists, then bulk-saves the
        /// changed types. Returns the bulk write result, or false on any exception.
        /// </summary>
        public bool UpdateRequestTypeForNewFields(string accountID, string TypeList, RequestFieldsEntity FieldsEntity, string FieldID)
        {
            var result = false;
            // Semicolon-separated type names. "NDA;Lease" gives two lookups, and a trailing ";"
            // adds an empty name that matches no type.
            var typelist = TypeList.Split(';');
            var arrRequestTypes = new List<RequestTypesEntity>();
            IEnumerable<RequestTypesEntity> requestTypeEntityNew = null;
            var allTypes = new List<RequestTypesEntity>();

            try
            {
                // All types are fetched once and then matched in memory, so the loop makes no
                // extra storage reads for the types themselves.
                allTypes = GetRequestTypesAll(accountID).ToList();

                foreach (string typename in typelist)
                {
                    // Names are compared exactly, case included. Names with no matching type are
                    // skipped silently.
                    var requestType = allTypes.FirstOrDefault(x => x.RequestType == typename);
                    if (requestType != null)
                    {
                        var strMultipleFields = string.Empty;
                        // A type with empty Metadata is not changed and is not added to the bulk
                        // update.
                        if (!string.IsNullOrEmpty(requestType.Metadata))
                        {
                            // Ampersands are escaped before parsing because the stored metadata
                            // keeps them raw after the unescape loop below, and ReadXml would
                            // reject a bare "&".
                            var stringReder = new StringReader(requestType.Metadata.Replace("&", "&amp;"));
                            var dsField = new DataSet();
                            dsField.ReadXml(stringReder);
                            // The first table holds one row per field, with columns such as
                            // FieldName, FieldType and FieldGroup.
                            var dtField = dsField.Tables[0];

                            // Metadata saved before these columns existed lacks them. Adding them
                            // first keeps the row assignments below from throwing, because the
                            // DataRow indexer throws for an unknown column name.
                            if (!dtField.Columns.Contains("DefaultURL"))
                            {
                                dtField.Columns.Add("DefaultURL", typeof(string));
                            }
                            if (!dtField.Columns.Contains("Country"))
                            {
                                dtField.Columns.Add("Country", typeof(string));
                            }
                            if (!dtField.Columns.Contains("CommentYes"))
                            {
                                dtField.Columns.Add("CommentYes", typeof(string));
                            }
                            if (!dtField.Columns.Contains("CommentNo"))
                            {
                                dtField.Columns.Add("CommentNo", typeof(string));
                            }

                            if (!dtField.Columns.Contains("CommentRequired"))
                            {
                                dtField.Columns.Add("CommentRequired", typeof(string));
                            }

                            var strFieldGruop = "";
                            // Sorted by Order descending, so FirstOrDefault below takes the group
                            // with the highest Order.
                            var fieldGroups = GetRequestFieldGroupsByRequestTypeID(accountID, requestType.RowKey).OrderByDescending(x => x.Order).ToList();
                            // Any group other than "Primary Fields" is placed in the
                            // highest-ordered group, whatever FieldsEntity.FieldGroup says. For
                            // example, groups "Primary Fields" (Order 1) and "Terms" (Order 3)
                            // with an entity group of "Legal" give "Terms". With no groups, or an
                            // empty group name, the field falls back to "Primary Fields".
                            if (fieldGroups.Count() != 0 && fieldGroups != null)
                            {
                                if (FieldsEntity.FieldGroup == "Primary Fields")
                                {
                                    strFieldGruop = "Primary Fields";
                                }
                                else
                                {
                                    var fieldGroup = fieldGroups.FirstOrDefault().FieldGroup;
                                    if (!string.IsNullOrEmpty(fieldGroup))
                                        strFieldGruop = fieldGroup;
                                }

                            }

                            var FieldGroup = (strFieldGruop != "" ? strFieldGruop : "Primary Fields");

                            // Single quotes are doubled because DataTable.Select takes an
                            // expression string, so a name like O'Neil becomes 'O''Neil'.
                            var rows = dtField.Select("FieldName = '" + FieldsEntity.FieldName.Replace("'", "''") + "'");
                            // An existing field is updated in place, and only the first matching
                            // row changes. Otherwise a new row is inserted.
                            if (rows.Count() > 0)
                            {
                                DataRow rowdata = rows[0];
                                rowdata["FieldType"] = FieldsEntity.FieldType;
                                rowdata["ChoiceValues"] = FieldsEntity.ChoiceValues;
                                rowdata["Description"] = FieldsEntity.Description;
                                rowdata["FieldHelp"] = FieldsEntity.FieldHelp;
                                rowdata["HelpText"] = FieldsEntity.HelpText;
                                rowdata["Required"] = FieldsEntity.Required;
                                rowdata["FieldDisplayName"] = FieldsEntity.FieldDisplayName;
                                rowdata["ShowInCreateForm"] = FieldsEntity.ShowInCreateForm;
                                rowdata["ShowInEditForm"] = FieldsEntity.ShowInEditForm;
                                rowdata["DefaultURL"] = FieldsEntity.DefaultURL;
                                // The group is overwritten with the one worked out above, so an
                                // update can move an existing field into a different group.
                                rowdata["FieldGroup"] = FieldGroup;
                                rowdata["Country"] = FieldsEntity.Country;
                                rowdata["CommentYes"] = FieldsEntity.CommentYes;
                                rowdata["CommentNo"] = FieldsEntity.CommentNo;
                                rowdata["CommentRequired"] = FieldsEntity.CommentRequired;

                                StringWriter stringWriter = new StringWriter();
                                // Passing true writes the schema inline, so the saved metadata
                                // also defines any columns added above.
                                dtField.WriteXml(stringWriter, true);

                                strMultipleFields = stringWriter.ToString();
                                // WriteXml re-escapes every ampersand, including the ones the read
                                // step escaped, so the text is unescaped again until no "&amp;"
                                // remains; a stored "&amp;amp;" collapses all the way to "&", not
                                // to "&amp;".
                                do
                                {
                                    strMultipleFields = strMultipleFields.Replace("&amp;", "&");
                                }
                                while (strMultipleFields.Contains("&amp;"));

                                // MetadataInBytes gets the UTF-8 bytes and Metadata is then
                                // cleared, so the merge stores the metadata only in its byte form.
                                requestType.Metadata = strMultipleFields;
                                requestType.MetadataInBytes = Encoding.UTF8.GetBytes(Convert.ToString(requestType.Metadata != null ? requestType.Metadata : ""));
                                requestType.Metadata = "";
                                arrRequestTypes.Add(requestType);
                            }
                            else
                            {
                                // Finds the rows already in the target group so the new field can
                                // go right after the last of them.
                                var rowsField = dtField.Select(string.Format("FieldGroup ='{0}'", FieldGroup.Replace("'", "''")));

                                var lastrow = dtField.Rows.Count;
                                // With no row in the group, the new row goes at the end. If the
                                // group's rows sit at indexes 1 and 2 of five rows, lastrow is 3:
                                // the new row takes index 3 and the old row 3 moves to 4.
                                if (rowsField.Count() > 0) lastrow = dtField.Rows.IndexOf(rowsField.Last()) + 1;
                                DataRow newRow = dtField.NewRow();
                                newRow["FieldName"] = FieldsEntity.FieldName;
                                newRow["FieldType"] = FieldsEntity.FieldType;
                                newRow["ChoiceValues"] = FieldsEntity.ChoiceValues;
                                newRow["Description"] = FieldsEntity.Description;
                                newRow["FieldGroup"] = FieldGroup;
                                newRow["FieldHelp"] = FieldsEntity.FieldHelp;
                                newRow["HelpText"] = FieldsEntity.HelpText;
                                newRow["Required"] = FieldsEntity.Required;
                                newRow["FieldDisplayName"] = FieldsEntity.FieldDisplayName;
                                newRow["ShowInCreateForm"] = FieldsEntity.ShowInCreateForm;
                                newRow["ShowInEditForm"] = FieldsEntity.ShowInEditForm;
                                newRow["DefaultURL"] = FieldsEntity.DefaultURL;
                                newRow["Country"] = FieldsEntity.Country;
                                newRow["CommentYes"] = FieldsEntity.CommentYes;
                                newRow["CommentNo"] = FieldsEntity.CommentNo;
                                newRow["CommentRequired"] = FieldsEntity.CommentRequired;
                                // NewRow only creates a row with this table's schema. InsertAt is
                                // what adds it to the table at the chosen position.
                                dtField.Rows.InsertAt(newRow, lastrow);

                                var stringWriter = new StringWriter();
                                dtField.WriteXml(stringWriter, true);
                                strMultipleFields = stringWriter.ToString();
                                // Same unescape loop as the update branch, so both branches store
                                // raw ampersands.
                                do
                                {
                                    strMultipleFields = strMultipleFields.Replace("&amp;", "&");
                                }
                                while (strMultipleFields.Contains("&amp;"));

                                requestType.Metadata = strMultipleFields;
                                requestType.MetadataInBytes = Encoding.UTF8.GetBytes(Convert.ToString(requestType.Metadata != null ? requestType.Metadata : ""));
                                requestType.Metadata = "";
                                arrRequestTypes.Add(requestType);
                            }
                        }
                    }
                }

                // Holds only the types that were really rewritten. If none matched, an empty
                // sequence still goes to the bulk call.
                requestTypeEntityNew = arrRequestTypes.AsEnumerable();

                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // A single merge writes every changed type. The result returned is whatever
                // InsertOrMergeBulk reports.
                result = objTableStorage.InsertOrMergeBulk("RequestTypes", requestTypeEntityNew, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The whole field entity is serialized to XML for the log, together with TypeList
                // and FieldID. FieldID is used nowhere else in the method.
                StringWriter sw = new StringWriter();
                XmlSerializer xsSubmit = new XmlSerializer(FieldsEntity.GetType());
                xsSubmit.Serialize(sw, FieldsEntity);

                objErrorLog.LogError(ex, "RequestManager : UpdateTypeForNewFields", accountID,
                   LogPriority.P1.ToString(), ModuleType.RequestTypes.ToString(), LogType.Exception.ToString(), TypeList, sw.ToString(), FieldID);
            }
            // False unless the bulk write ran without an exception and reported success.
            return result;
        }
    }
}
