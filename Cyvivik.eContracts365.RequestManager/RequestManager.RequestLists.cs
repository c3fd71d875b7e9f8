/*
 * Reads and updates Azure Table Storage entities for requests, request types, users and request
 * notes, through a table handler and an error logger that each method creates in shared fields
 * when they are still null. The four list methods query the "Requests" table on the server by
 * account partition and optional business area. They then sort newest first, drop recycle-bin
 * entries, split drafts from non-drafts and match the user name in memory, passing the list to
 * GetRequestsByPermission when a user ID is given. UpdateRequestTypeForEditFields copies one
 * edited field definition into the XML metadata of every request type that holds that field, then
 * saves the changed types in one bulk call. Every method catches its own exceptions, logs them
 * with its inputs, and returns false or whatever value it had reached, which is null if the query
 * failed.
 */
using Cyvivik.eContracts365.TableEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using System.Xml.Linq;
using Cyvivik.eContracts365.UtilityManager;

namespace Cyvivik.eContracts365.RequestManager
{
    public partial class RequestManager
    {
        /// <summary>
        /// Updates Request Type for edited Fields
        /// </summary>
        /// <param name="accountID">Account ID</param>
        /// <param name="FieldsEntity">RequestFieldsEntity values</param>
        /// <param name="RequestTypeList">Request Type list</param>
        /// <returns></returns>
        public bool UpdateRequestTypeForEditFields(string accountID, RequestFieldsEntity FieldsEntity, IEnumerable<RequestTypesEntity> RequestTypeList)
        {
            // Stays false unless the bulk save at the end runs and reports success; any exception
            // before or during it leaves it false.
            bool retValue = false;
            // Collects only the request types whose metadata actually held the edited field, so
            // types without it are not written back.
            List<RequestTypesEntity> RequestTypesList = new List<RequestTypesEntity>();
            IEnumerable<RequestTypesEntity> RequestTypes = null;

            try
            {
                // Each entity in RequestTypeList is changed in place: a matched one ends with its
                // XML in MetadataInBytes and an empty Metadata, so the caller's objects no longer
                // carry the text form after this call.
                foreach (RequestTypesEntity request in RequestTypeList)
                {
                    // Only an exactly empty Metadata string is skipped here.
                    if (request.Metadata != "")
                    {
                        XDocument xMetaData = new XDocument();
                        // Bare &, " and ' in the stored text are escaped first so XDocument.Parse
                        // accepts them; the escaping is undone after the update.
                        xMetaData = XDocument.Parse(request.Metadata.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("'", "&apos;"));
                        // Selects every Metadata element at any depth whose FieldName child equals
                        // the edited field's name, compared case-sensitively; a Metadata element
                        // with no FieldName child makes the Value access throw.
                        var Q = from x in xMetaData.Descendants(XName.Get("Metadata"))
                                where x.Element("FieldName").Value == FieldsEntity.FieldName
                                select x;
                        // Several matching elements are possible, and each one receives the same
                        // values.
                        foreach (XElement xField in Q)
                        {
                            // These seven children must already exist, because Element returns
                            // null for a missing one and SetValue then throws, sending control to
                            // the catch block with nothing saved. SetValue also throws on a null
                            // value, so each of these seven properties must be non-null.
                            xField.Element("FieldType").SetValue(FieldsEntity.FieldType);
                            xField.Element("ChoiceValues").SetValue(FieldsEntity.ChoiceValues);
                            xField.Element("Description").SetValue(FieldsEntity.Description);
                            xField.Element("FieldHelp").SetValue(FieldsEntity.FieldHelp);
                            xField.Element("HelpText").SetValue(FieldsEntity.HelpText);
                            xField.Element("Required").SetValue(FieldsEntity.Required);
                            xField.Element("FieldDisplayName").SetValue(FieldsEntity.FieldDisplayName);

                            // The optional children from here on are overwritten when present and
                            // appended when absent, so older metadata gains them on its first
                            // edit; for example, a field with no Country element gets a new last
                            // child Country holding FieldsEntity.Country. In the append branch a
                            // null value just yields an empty element.
                            var hasShowCreateForm = xField.Descendants(XName.Get("ShowInCreateForm")).Any();
                            if (hasShowCreateForm)
                                xField.Element("ShowInCreateForm").SetValue(FieldsEntity.ShowInCreateForm);
                            else
                                xField.Add(new XElement("ShowInCreateForm", FieldsEntity.ShowInCreateForm));

                            var hasShowEditForm = xField.Descendants(XName.Get("ShowInEditForm")).Any();
                            if (hasShowEditForm)
                                xField.Element("ShowInEditForm").SetValue(FieldsEntity.ShowInEditForm);
                            else
                                xField.Add(new XElement("ShowInEditForm", FieldsEntity.ShowInEditForm));

                            var hasDefaultURL = xField.Descendants(XName.Get("DefaultURL")).Any();
                            if (hasDefaultURL)
                                xField.Element("DefaultURL").SetValue(FieldsEntity.DefaultURL);
                            else
                                xField.Add(new XElement("DefaultURL", FieldsEntity.DefaultURL));

                            var hasCountry = xField.Descendants(XName.Get("Country")).Any();
                            if (hasCountry)
                                xField.Element("Country").SetValue(FieldsEntity.Country);
                            else
                                xField.Add(new XElement("Country", FieldsEntity.Country));

                            var hasCommentYes = xField.Descendants(XName.Get("CommentYes")).Any();
                            if (hasCommentYes)
                                xField.Element("CommentYes").SetValue(FieldsEntity.CommentYes);
                            else
                                xField.Add(new XElement("CommentYes", FieldsEntity.CommentYes));

                            var hasCommentNo = xField.Descendants(XName.Get("CommentNo")).Any();
                            if (hasCommentNo)
                                xField.Element("CommentNo").SetValue(FieldsEntity.CommentNo);
                            else
                                xField.Add(new XElement("CommentNo", FieldsEntity.CommentNo));

                            var hasCommentRequired = xField.Descendants(XName.Get("CommentRequired")).Any();
                            if (hasCommentRequired)
                                xField.Element("CommentRequired").SetValue(FieldsEntity.CommentRequired);
                            else
                                xField.Add(new XElement("CommentRequired", FieldsEntity.CommentRequired));
                            
                        }

                        // Q is a deferred query, so Count runs the search again over the updated
                        // document; FieldName is not changed above, so it finds the same elements
                        // the loop updated.
                        if (Q.Count() > 0)
                        {
                            // Converting the XDocument to a string gives its indented XML text
                            // without an XML declaration.
                            request.Metadata = Convert.ToString(xMetaData);
                            // This reverses the escaping done before parsing, so the stored text
                            // again holds bare &, " and '. Any &amp; that was already in the
                            // original text is turned back into & as well, so a literal "&amp;"
                            // cannot survive a round trip.
                            request.Metadata = request.Metadata.Replace("&amp;", "&").Replace("&quot;", "\"").Replace("&apos;", "'");
                            // The stored form is UTF-8, so a non-ASCII character takes more than
                            // one byte; for example, "é" becomes two bytes.
                            request.MetadataInBytes = System.Text.Encoding.UTF8.GetBytes((Convert.ToString(request.Metadata != null ? request.Metadata : "")));
                            // Metadata is emptied so that only the byte array carries the XML when
                            // the entity is merged into the table.
                            request.Metadata = "";


                            RequestTypesList.Add(request);
                        }
                    }
                }

                RequestTypes = RequestTypesList.AsEnumerable<RequestTypesEntity>();
                // Created on first use and kept in the shared field, so later calls from any
                // method of this class reuse it.
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                // Runs even when no type matched, with an empty sequence; its result becomes this
                // method's return value.
                retValue = objTableStorage.InsertOrMergeBulk("RequestTypes", RequestTypes, true);
            }
            catch(Exception e)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }

                // The edited field entity is serialized to XML text so the log records the exact
                // input.
                StringWriter iWriter = new StringWriter();
                XmlSerializer iSerial = new XmlSerializer(FieldsEntity.GetType());
                iSerial.Serialize(iWriter, FieldsEntity);

                string reqValue = "";
                // The request types are serialized as they stand after any in-place changes made
                // before the failure, so some may already show an empty Metadata and a filled
                // MetadataInBytes. Their XML texts are joined with no separator.
                foreach (RequestTypesEntity request in RequestTypeList)
                {
                    StringWriter rqWriter = new StringWriter();
                    XmlSerializer rqSerial = new XmlSerializer(request.GetType());
                    rqSerial.Serialize(rqWriter, request);
                    reqValue = reqValue + rqWriter.ToString();
                }
                // Logged at high priority, while the list and lookup methods below log at medium
                // priority.
                objErrorLog.LogError(e, "RequestManager : UpdateRequestTypeForEditFields", accountID, LogPriority.High.ToString(), ModuleType.RequestManager.ToString(), LogType.Error.ToString(), iWriter.ToString(), reqValue);
            }

            return retValue;
        }

        /// <summary>
        /// Gets all requests status is not completd
        /// </summary>
        /// <param name="accountID">Account ID its same for all managers</param>
        /// <param name="businessAreaPath">Buiness area or group path</param>
        /// <param name="userID">User ID or ObjectID this is required for permissions</param>
        /// <param name="userName">Username required for permissions</param>
        /// <returns>Request Entity IEnumerable</returns>
        public IEnumerable<RequestEntity> GetPendingRequests(string accountID, string businessAreaPath, string userID, string userName)
        {
            // Stays null if getting the table or running the query throws, and that null is what
            // the caller receives.
            IEnumerable<RequestEntity> RequestList = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                // The table is created on demand, so an account with no requests yet gets an empty
                // result rather than a missing-table error.
                CloudTable MyTable = objTableStorage.GetTableReference("Requests");
                MyTable.CreateIfNotExists();
                // Requests are read only from the partition whose key is the account ID.
                string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                // Both status exclusions run on the server as exact string comparisons: a request
                // is kept when its Status is neither "Completed" nor "Cancelled", so "completed"
                // in lower case is still returned.
                string filterStatus = TableQuery.GenerateFilterCondition("Status", QueryComparisons.NotEqual, "Completed");
                filterStatus = TableQuery.CombineFilters(filterStatus, TableOperators.And, TableQuery.GenerateFilterCondition("Status", QueryComparisons.NotEqual, "Cancelled"));
                filter = TableQuery.CombineFilters(filter, TableOperators.And, filterStatus);

                // A null, empty or "All" business area adds no area condition; for example,
                // "Legal" adds BusinessAreaPath eq 'Legal', while "All" returns every area of the
                // account.
                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("BusinessAreaPath", QueryComparisons.Equal, businessAreaPath));
                }


                var retRequests = new TableQuery<RequestEntity>().Where(filter);

                // ToList fetches every matching row before sorting, so the whole result sits in
                // memory; the Where calls after it are deferred and run when the result is
                // enumerated. Timestamp is the server's last-modified time, so recently changed
                // requests come first, and InRecycleBin and IsDraft are compared exactly with
                // "Yes", so "yes" or null keeps a request.
                RequestList = MyTable.ExecuteQuery(retRequests).ToList().OrderByDescending(a => a.Timestamp).Where(request => request.InRecycleBin != "Yes"
                                      && request.IsDraft != "Yes");
                // The user check is a case-insensitive substring match, so a short name also
                // matches longer names that contain it; for example, "ann" matches "joanne". A
                // null AssignedTo, CreatedBy, Approvers or Reviewers counts as no match, and a
                // null userName matches nothing.
                RequestList = RequestList.Where(u => userName != null && ((u.AssignedTo ?? "").ToLower().Contains(userName.ToLower())
                                                        || (u.CreatedBy ?? "").ToLower().Contains(userName.ToLower())
                                                        || (u.Approvers ?? "").ToLower().Contains(userName.ToLower())
                                                        || (u.Reviewers ?? "").ToLower().Contains(userName.ToLower())));

                // With no user ID the name-matched list is returned as is; otherwise
                // GetRequestsByPermission receives it and its result replaces it.
                if (!string.IsNullOrEmpty(userID))
                {
                    var allRequests = GetRequestsByPermission(accountID, userID, RequestList);
                    RequestList = allRequests;
                }
                
            }
            catch (Exception e)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                // The filter inputs go into the log so the failing query can be repeated.
                objErrorLog.LogError(e, "RequestManager : GetPendingRequests", accountID, LogPriority.Medium.ToString(), ModuleType.Requests.ToString(), LogType.Error.ToString(), businessAreaPath, userID, userName);
            }
            return RequestList;
        }

        /// <summary>
        /// Gets requests with status saved as draft
        /// </summary>
        /// <param name="accountID">Account ID its same for all managers</param>
        /// <param name="businessAreaPath">Buiness area or group path</param>
        /// <param name="userID">User ID or ObjectID this is required for permissions</param>
        /// <param name="userName">Username required for permissions</param>
        /// <returns>Request Entity IEnumerable</returns>
        public IEnumerable<RequestEntity> GetRequestsSavedAsDraft(string accountID, string businessAreaPath, string userID, string userName)
        {
            // Null is returned if the query fails before this is assigned.
            IEnumerable<RequestEntity> RequestList = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable MyTable = objTableStorage.GetTableReference("Requests");
                MyTable.CreateIfNotExists();
                // No status condition is applied, so drafts of any status are returned.
                string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("BusinessAreaPath", QueryComparisons.Equal, businessAreaPath));
                }
                

                var retRequests = new TableQuery<RequestEntity>().Where(filter);

                // Keeps only drafts outside the recycle bin, with the most recently changed first.
                RequestList = MyTable.ExecuteQuery(retRequests).ToList().OrderByDescending(a => a.Timestamp).Where(request => request.InRecycleBin != "Yes"
                                      && request.IsDraft == "Yes");

                // Only the creator is matched, case-insensitively and as a substring; CreatedBy
                // and userName are expected to be non-null here, as there is no fallback to an
                // empty string like the one in GetPendingRequests.
                RequestList = RequestList.Where(u => u.CreatedBy.ToLower().Contains(userName.ToLower()));
                // The same permission step as in GetPendingRequests applies when a user ID is
                // given.
                if (!string.IsNullOrEmpty(userID))
                {
                    var allRequests = GetRequestsByPermission(accountID, userID, RequestList);
                    RequestList = allRequests;
                }
                else
                    RequestList.ToList();
            }
            catch (Exception e)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(e, "RequestManager : GetRequestsSavedAsDraft", accountID, LogPriority.Medium.ToString(), ModuleType.Requests.ToString(), LogType.Error.ToString(), businessAreaPath, userID, userName);
            }
            return RequestList;
        }

        /// <summary>
        /// Gets requests which are submitted
        /// </summary>
        /// <param name="accountID">Account ID its same for all managers</param>
        /// <param name="businessAreaPath">Buiness area or group path</param>
        /// <param name="userID">User ID or ObjectID this is required for permissions</param>
        /// <param name="userName">Username required for permissions</param>
        /// <returns>Request Entity IEnumerable</returns>
        public IEnumerable<RequestEntity> GetRequestsSubmitted(string accountID, string businessAreaPath, string userID, string userName)
        {
            // Null is returned if the query fails before this is assigned.
            IEnumerable<RequestEntity> RequestList = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable MyTable = objTableStorage.GetTableReference("Requests");
                MyTable.CreateIfNotExists();
                // The same account and area conditions as the draft list; the two lists split the
                // account's non-recycled requests on IsDraft.
                string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("BusinessAreaPath", QueryComparisons.Equal, businessAreaPath));
                }                

                var retRequests = new TableQuery<RequestEntity>().Where(filter);
                // Status is not filtered, so completed and cancelled requests made by the user
                // appear here too.
                RequestList = MyTable.ExecuteQuery(retRequests).ToList().OrderByDescending(a => a.Timestamp).Where(request => request.InRecycleBin != "Yes"
                                      && request.IsDraft != "Yes");

                // Matches the creator's name as a substring regardless of case, with CreatedBy and
                // userName expected to be non-null.
                RequestList = RequestList.Where(u => u.CreatedBy.ToLower().Contains(userName.ToLower()));
                if (!string.IsNullOrEmpty(userID))
                {
                    var allRequests = GetRequestsByPermission(accountID, userID, RequestList);
                    RequestList = allRequests;
                }
                else
                    RequestList.ToList();
                
            }
            catch (Exception e)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(e, "RequestManager : GetRequestsSubmitted", accountID, LogPriority.Medium.ToString(), ModuleType.Requests.ToString(), LogType.Error.ToString(), businessAreaPath, userID, userName);
            }
            return RequestList;
        }

        /// <summary>
        /// Gets Requests Assigned to user
        /// </summary>
        /// <param name="accountID">Account ID its same for all managers</param>
        /// <param name="businessAreaPath">Buiness area or group path</param>
        /// <param name="userID">User ID or ObjectID this is required for permissions</param>
        /// <param name="userName">Username required for permissions</param>
        /// <returns>Request Entity IEnumerable</returns>
        public IEnumerable<RequestEntity> GetRequestsAssigned(string accountID, string businessAreaPath, string userID, string userName)
        {
            // Null is returned if the query fails before this is assigned.
            IEnumerable<RequestEntity> RequestList = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable MyTable = objTableStorage.GetTableReference("Requests");
                MyTable.CreateIfNotExists();
                string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                if (!string.IsNullOrEmpty(businessAreaPath) && businessAreaPath != "All")
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("BusinessAreaPath", QueryComparisons.Equal, businessAreaPath));
                }


                var retRequests = new TableQuery<RequestEntity>().Where(filter);

                // Completed and cancelled requests stay in this list, since only recycle-bin and
                // draft entries are removed.
                RequestList = MyTable.ExecuteQuery(retRequests).ToList().OrderByDescending(a => a.Timestamp).Where(request => request.InRecycleBin != "Yes"
                                      && request.IsDraft != "Yes");

                // Only AssignedTo is matched; for example, userName "Sam" matches AssignedTo
                // "sam.lee" and also "Samantha". AssignedTo and userName are expected to be
                // non-null.
                RequestList = RequestList.Where(u => u.AssignedTo.ToLower().Contains(userName.ToLower()));

                if (!string.IsNullOrEmpty(userID))
                {
                    var allRequests = GetRequestsByPermission(accountID, userID, RequestList);
                    RequestList = allRequests;
                }
                else
                    RequestList.ToList();
            }
            catch (Exception e)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(e, "RequestManager : GetRequestsAssigned", accountID, LogPriority.Medium.ToString(), ModuleType.Requests.ToString(), LogType.Error.ToString(), businessAreaPath, userID, userName);
            }
            return RequestList;
        }

        /// <summary>
        /// Gets User Details
        /// </summary>
        /// <param name="accountID">Account ID its same for all managers</param>
        /// <param name="userID">User's ObjectID</param>
        /// <returns>UsersEntity entity</returns>
        public eContracts365.TableEntities.UsersEntity GetUserDetails(string accountID, string userID)
        {
            // Stays null when no row matches or when the lookup fails.
            UsersEntity userDetails = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable MyTable = objTableStorage.GetTableReference("Users");
                MyTable.CreateIfNotExists();

                string filterUser = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // PartitionKey and RowKey together identify at most one entity, so this is a point
                // lookup of one user in the account.
                filterUser = TableQuery.CombineFilters(filterUser, TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, userID));

                var retUser = new TableQuery<UsersEntity>().Where(filterUser);
                var userDetailsList = MyTable.ExecuteQuery(retUser);
                // Count and First each enumerate the query result; only the first entity is kept.
                if (userDetailsList.Count() > 0) userDetails = userDetailsList.First();
            }
            catch (Exception e)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                // The user ID is logged with the account so the failed lookup can be traced.
                objErrorLog.LogError(e, "RequestManager : GetUserDetails", accountID, LogPriority.Medium.ToString(), ModuleType.Requests.ToString(), LogType.Error.ToString(), userID);
            }
            return userDetails;
        }


        /// <summary>
        /// Gets the notes for a request
        /// </summary>
        /// <param name="accountID">Account ID its same for all managers</param>
        /// <param name="requestID">Request ID for which record is required</param>
        /// <returns>Request Notes Entity IEnumerable</returns>
        public IEnumerable<RequestNotesEntity> GetRequestNotes(string accountID, string requestID)
        {
            // Null on failure; an empty list when the request has no notes.
            IEnumerable<RequestNotesEntity> requestNotes = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable MyTable = objTableStorage.GetTableReference("RequestNotes");
                MyTable.CreateIfNotExists();

                string filterUser = string.Empty;
                filterUser = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.NotEqual, null);
                filterUser = TableQuery.CombineFilters(filterUser, TableOperators.And, TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                // RequestID is an ordinary property rather than a key, so this condition is
                // checked against the notes in the account's partition on the server.
                filterUser = TableQuery.CombineFilters(filterUser, TableOperators.And, TableQuery.GenerateFilterCondition("RequestID", QueryComparisons.Equal, requestID));

                var retUser = new TableQuery<RequestNotesEntity>().Where(filterUser);
                requestNotes = MyTable.ExecuteQuery(retUser).ToList();
                // Most recently changed notes come first; the ordering is deferred and runs over
                // the already fetched list when the caller enumerates it.
                requestNotes = requestNotes.OrderByDescending(n => n.Timestamp);
            }
            catch (Exception e)
            {
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                // The request ID is logged so the failing note lookup can be traced.
                objErrorLog.LogError(e, "RequestManager : GetRequestNotes", accountID, LogPriority.Medium.ToString(), ModuleType.Requests.ToString(), LogType.Error.ToString(), requestID);
            }
            return requestNotes;
        }
    }
    
}
