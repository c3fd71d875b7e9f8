/*
 * Reads and writes field-group rows and request-field rows in Azure Table storage for one account,
 * where the account ID is always used as the partition key. Lookups build a table query, take the
 * first match and return null when nothing matches or an error occurs. Deleting a group also
 * rebuilds the owning request type's XML metadata from the fields that are not in that group, and
 * saves it as UTF-8 bytes before the group row is removed. Every method lazily creates the shared
 * storage handler and error logger fields. Every method logs exceptions instead of rethrowing
 * them.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Serialization;

namespace Cyvivik.eContracts365.RequestManager
{
    public partial class RequestManager
    {
        /// <summary>
        /// Gets the group details.
        /// </summary>
        /// <param name="accountID">The account identifier.</param>
        /// <param name="entityID">The entity identifier.</param>
        /// <returns></returns>
        public RequestFieldGroupsEntity GetRequestFieldGroupDetails(string accountID, string entityID)
        {
            // Stays null when no row matches or when any step below throws, so callers must be
            // ready for a null result.
            RequestFieldGroupsEntity requestFieldGroupsEntity = null;
            try
            {
                // The storage handler is a field shared by every method in the class and is
                // created on first use, so any method can be called first.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable RequestFieldGroupsTable = objTableStorage.GetTableReference("RequestFieldGroups");
                // Creating the table when it is absent means a fresh account's first query returns
                // zero rows instead of failing on a missing table.
                RequestFieldGroupsTable.CreateIfNotExists();

                // Create the table query.
                TableQuery<RequestFieldGroupsEntity> rangeQuery = new TableQuery<RequestFieldGroupsEntity>().Where(
                   TableQuery.CombineFilters(
                   TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                   TableOperators.And,
                   TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, entityID)));


                // Partition key and row key together identify one entity, so at most one row can
                // match here.
                IEnumerable<RequestFieldGroupsEntity> RequestFieldGroupsEntitycoll = RequestFieldGroupsTable.ExecuteQuery(rangeQuery);

                if (RequestFieldGroupsEntitycoll.Count() > 0)
                    requestFieldGroupsEntity = RequestFieldGroupsEntitycoll.FirstOrDefault();

               
            }
            catch (Exception ex)
            {
                // The logger is also created lazily. The exception is logged and not rethrown, so
                // the caller only sees the null result.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The entity ID is passed as extra context so the failing lookup can be identified
                // in the log.
                objErrorLog.LogError(ex, "RequestManager : GetRequestFieldGroupDetails", accountID, LogPriority.Critical.ToString(), ModuleType.RequestManager.ToString(), LogType.NonUserError.ToString(), entityID);
            }
            return requestFieldGroupsEntity;
        }


        /// <summary>
        /// Order is stored and compared as a string, so "2" and "02" do not match. If several
        /// groups in the account share an order value, only the first row returned by the query is
        /// used.
        /// </summary>
        public RequestFieldGroupsEntity GetRequestFieldGroupDetailsByOrder(string accountID, string order)
        {
            RequestFieldGroupsEntity requestFieldGroupsEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable RequestFieldGroupsTable = objTableStorage.GetTableReference("RequestFieldGroups");
                RequestFieldGroupsTable.CreateIfNotExists();

                // Create the table query.
                TableQuery<RequestFieldGroupsEntity> rangeQuery = new TableQuery<RequestFieldGroupsEntity>().Where(
                   TableQuery.CombineFilters(
                   TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                   TableOperators.And,
                   TableQuery.GenerateFilterCondition("Order", QueryComparisons.Equal, order)));


                IEnumerable<RequestFieldGroupsEntity> RequestFieldGroupsEntitycoll = RequestFieldGroupsTable.ExecuteQuery(rangeQuery);

                if (RequestFieldGroupsEntitycoll.Count() > 0)
                    requestFieldGroupsEntity = RequestFieldGroupsEntitycoll.FirstOrDefault();


            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequestFieldGroupDetailsByOrder", accountID, LogPriority.Critical.ToString(), ModuleType.RequestManager.ToString(), LogType.NonUserError.ToString(), order);
            }
            return requestFieldGroupsEntity;
        }

        /// <summary>
        /// Matches the group name across every request type in the account. If two request types
        /// each have a group with this name, whichever row comes back first is returned. The
        /// three-argument overload narrows the match by request type.
        /// </summary>
        public RequestFieldGroupsEntity GetRequestFieldGroupDetailsByGroup(string accountID, string groupName)
        {
            RequestFieldGroupsEntity requestFieldGroupsEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable RequestFieldGroupsTable = objTableStorage.GetTableReference("RequestFieldGroups");
                RequestFieldGroupsTable.CreateIfNotExists();

                // Create the table query.
                TableQuery<RequestFieldGroupsEntity> rangeQuery = new TableQuery<RequestFieldGroupsEntity>().Where(
                   TableQuery.CombineFilters(
                   TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                     TableOperators.And,
                   TableQuery.GenerateFilterCondition("FieldGroup", QueryComparisons.Equal, groupName)
                    ));


                IEnumerable<RequestFieldGroupsEntity> RequestFieldGroupsEntitycoll = RequestFieldGroupsTable.ExecuteQuery(rangeQuery);

                if (RequestFieldGroupsEntitycoll.Count() > 0)
                    requestFieldGroupsEntity = RequestFieldGroupsEntitycoll.FirstOrDefault();


            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequestFieldGroupDetailsByGroup", accountID, LogPriority.Critical.ToString(), ModuleType.RequestManager.ToString(), LogType.NonUserError.ToString(), groupName);
            }
            return requestFieldGroupsEntity;
        }

        /// <summary>
        /// The inner CombineFilters makes the match partition AND (FieldGroup AND RequestTypeID),
        /// so the same group name under a different request type is ignored.
        /// </summary>
        public RequestFieldGroupsEntity GetRequestFieldGroupDetailsByGroup(string accountID, string groupName, string requesttypeId)
        {
            RequestFieldGroupsEntity requestFieldGroupsEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable RequestFieldGroupsTable = objTableStorage.GetTableReference("RequestFieldGroups");
                RequestFieldGroupsTable.CreateIfNotExists();

                // Create the table query.
                TableQuery<RequestFieldGroupsEntity> rangeQuery = new TableQuery<RequestFieldGroupsEntity>().Where(
                   TableQuery.CombineFilters(
                   TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                     TableOperators.And,
                    TableQuery.CombineFilters(
                   TableQuery.GenerateFilterCondition("FieldGroup", QueryComparisons.Equal, groupName),
                     TableOperators.And, TableQuery.GenerateFilterCondition("RequestTypeID", QueryComparisons.Equal, requesttypeId))
                    ));


                IEnumerable<RequestFieldGroupsEntity> RequestFieldGroupsEntitycoll = RequestFieldGroupsTable.ExecuteQuery(rangeQuery);

                if (RequestFieldGroupsEntitycoll.Count() > 0)
                    requestFieldGroupsEntity = RequestFieldGroupsEntitycoll.FirstOrDefault();


            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Only the group name is logged as context here; requesttypeId does not appear in
                // the log entry.
                objErrorLog.LogError(ex, "RequestManager : GetRequestFieldGroupDetailsByGroup", accountID, LogPriority.Critical.ToString(), ModuleType.RequestManager.ToString(), LogType.NonUserError.ToString(), groupName);
            }
            return requestFieldGroupsEntity;
        }

        /// <summary>
        /// Returns the unordered sequence of groups for one request type. On failure the result is
        /// null rather than an empty sequence, so check for null before enumerating.
        /// </summary>
        public IEnumerable<RequestFieldGroupsEntity> GetRequestFieldGroupsByRequestTypeID(string accountID, string RequestTypeID)
        {
            IEnumerable<RequestFieldGroupsEntity> requestFieldGroupsEntitycoll = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable RequestFieldGroupsTable = objTableStorage.GetTableReference("RequestFieldGroups");
                RequestFieldGroupsTable.CreateIfNotExists();

                // Create the table query.
                TableQuery<RequestFieldGroupsEntity> rangeQuery = new TableQuery<RequestFieldGroupsEntity>().Where(
                   TableQuery.CombineFilters(
                   TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                   TableOperators.And,
                   TableQuery.GenerateFilterCondition("RequestTypeID", QueryComparisons.Equal, RequestTypeID)));


                requestFieldGroupsEntitycoll = RequestFieldGroupsTable.ExecuteQuery(rangeQuery);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequestFieldGroupsByRequestTypeID", accountID, LogPriority.Critical.ToString(), ModuleType.RequestManager.ToString(), LogType.NonUserError.ToString(), RequestTypeID);
            }
            return requestFieldGroupsEntitycoll;
        }

        /// <summary>
        /// Gets the groups.
        /// </summary>
        /// <param name="accountID">The account identifier.</param>
        /// <returns></returns>
        public IEnumerable<RequestFieldGroupsEntity> GetRequestFieldGroups(string accountID)
        {
            // Only the partition filter is applied, so every group in the account is returned,
            // whatever its request type.
            IEnumerable<RequestFieldGroupsEntity> requestFieldGroupsEntitycoll = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable RequestFieldGroupsTable = objTableStorage.GetTableReference("RequestFieldGroups");
                RequestFieldGroupsTable.CreateIfNotExists();
                
                // Create the table query.
                TableQuery<RequestFieldGroupsEntity> rangeQuery = new TableQuery<RequestFieldGroupsEntity>().Where(
                   TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

               requestFieldGroupsEntitycoll = RequestFieldGroupsTable.ExecuteQuery(rangeQuery);             
                    
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequestFieldGroups", accountID, LogPriority.Critical.ToString(), ModuleType.RequestManager.ToString(), LogType.NonUserError.ToString());
            }
            return requestFieldGroupsEntitycoll;
        }

        /// <summary>
        /// Adds the group.
        /// </summary>
        /// <param name="accountID">The account identifier.</param>
        /// <param name="requestFieldGroupsEntity">The groups entity.</param>
        public void AddRequestFieldGroup(string accountID, RequestFieldGroupsEntity requestFieldGroupsEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // The partition key is always taken from the argument, overriding any value the
                // caller set. The row key is freshly generated, so each call inserts a new row
                // even when a group with the same name already exists.
                requestFieldGroupsEntity.PartitionKey = accountID;
                requestFieldGroupsEntity.RowKey = objTableStorage.GenerateRowKey();

                // The table name must match the "RequestFieldGroups" name used by the lookup
                // methods, or inserted groups will not be found.
                objTableStorage.InsertItem("RequestFieldGroups", requestFieldGroupsEntity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The entity is serialized to XML so the log records the exact data that could not
                // be inserted.
                StringWriter sw = new StringWriter();
                XmlSerializer xz = new XmlSerializer(requestFieldGroupsEntity.GetType());
                xz.Serialize(sw, requestFieldGroupsEntity);
                objErrorLog.LogError(ex, "RequestValuesManager : AddRequestFieldGroup", accountID, LogPriority.High.ToString(), ModuleType.RequestManager.ToString(), LogType.NonUserError.ToString(), sw.ToString());
            }
        }


        /// <summary>
        /// update the group .
        /// </summary>
        /// <param name="accountID">The account identifier.</param>
        /// <param name="entityID">The entity identifier.</param>
        /// <param name="requestFieldGroupsEntity">The groups entity.</param>
        public void UpdateRequestFieldGroup(string accountID, string entityID, RequestFieldGroupsEntity requestFieldGroupsEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // The keys come from the arguments and not from the entity, so the row updated is
                // always the one named by accountID and entityID.
                requestFieldGroupsEntity.PartitionKey = accountID;
                requestFieldGroupsEntity.RowKey = entityID;
                // An ETag of "*" makes the merge unconditional, so no concurrency check is made
                // and the last writer wins.
                requestFieldGroupsEntity.ETag = "*";

                // The stored row is read first so its name and order can be carried over when the
                // incoming entity leaves both empty.
                RequestFieldGroupsEntity existingFieldGroup = GetRequestFieldGroupDetails(accountID, entityID);
                // Both values are restored only when both are empty. For example, with Order ""
                // and FieldGroup "Legal", nothing is copied and the empty Order is sent in the
                // merge.
                if (string.IsNullOrEmpty(requestFieldGroupsEntity.Order)&&string.IsNullOrEmpty(requestFieldGroupsEntity.FieldGroup))
                {
                    requestFieldGroupsEntity.FieldGroup = existingFieldGroup.FieldGroup;
                    requestFieldGroupsEntity.Order = existingFieldGroup.Order;
                }
                // Merge writes the supplied properties onto the stored row, which is identified by
                // the keys set above.
                objTableStorage.Merge("RequestFieldGroups", requestFieldGroupsEntity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Both the entity ID and the serialized entity are logged, so the attempted update
                // can be reproduced.
                StringWriter sw = new StringWriter();
                XmlSerializer xz = new XmlSerializer(requestFieldGroupsEntity.GetType());
                xz.Serialize(sw, requestFieldGroupsEntity);
                objErrorLog.LogError(ex, "RequestManager : UpdateRequestFieldGroup", accountID, LogPriority.High.ToString(), ModuleType.RequestManager.ToString(), LogType.NonUserError.ToString(), entityID,sw.ToString());
            }
        }

        /// <summary>
        /// Deletes the group.
        /// </summary>
        /// <param name="accountID">The account identifier.</param>
        /// <param name="entityID">The entity identifier.</param>
        public void DeleteRequestFieldGroup(string accountID, string entityID)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // The group is loaded first because its RequestTypeID and FieldGroup decide which
                // request type to update and which fields to drop.
                RequestFieldGroupsEntity RequestFieldGroupsEntity = GetRequestFieldGroupDetails(accountID, entityID);

                //Get the requestfields based on requesttypeid
                IEnumerable<RequestFieldsEntity> requestfieldscoll = GetIEnumRequestTypeMetadata(accountID, RequestFieldGroupsEntity.RequestTypeID);

                // Matching uses exact, case-sensitive string equality on the group name, so
                // "Legal" and "legal" are treated as different groups.
                IEnumerable< RequestFieldsEntity> filteredrequestfields = requestfieldscoll.Where(u => u.FieldGroup == RequestFieldGroupsEntity.FieldGroup);

                //Get the rows where fields group are not equal
                IEnumerable<RequestFieldsEntity> unfilteredrequestfields = Enumerable.Except(requestfieldscoll.ToList(), filteredrequestfields.ToList());

                //Update the metadata with unfiltered requestfields
                string requestTypeMetadata = string.Empty;
                // The whole metadata document is rebuilt from the remaining fields rather than
                // edited in place. For example, a request type with fields A (group X) and B
                // (group Y), when group X is deleted, ends up with one Metadata element, for B.
                requestTypeMetadata = "<RequestTypeMetadata>";
                // Each remaining field becomes one Metadata element. Its values are escaped so
                // text such as "A&B" is stored as "A&amp;B" and the XML stays well formed.
                foreach (RequestFieldsEntity requestFieldsEntity in unfilteredrequestfields)
                {
                    // Each Metadata element carries 16 child elements in this fixed order. Every
                    // value goes through the escaper, so a null property becomes an empty element
                    // such as <Country></Country> and not the text "null".
                    requestTypeMetadata += "<Metadata><FieldName>" + EscapeMetadataValue(requestFieldsEntity.FieldName) + "</FieldName><FieldType>" + EscapeMetadataValue(requestFieldsEntity.FieldType) + "</FieldType><ChoiceValues>" + EscapeMetadataValue(requestFieldsEntity.ChoiceValues) + "</ChoiceValues><Description>" + EscapeMetadataValue(requestFieldsEntity.Description) + "</Description><FieldGroup>" + EscapeMetadataValue(requestFieldsEntity.FieldGroup) + "</FieldGroup><FieldHelp>" + EscapeMetadataValue(requestFieldsEntity.FieldHelp) + "</FieldHelp><HelpText>" + EscapeMetadataValue(requestFieldsEntity.HelpText) + "</HelpText><Required>" + EscapeMetadataValue(requestFieldsEntity.Required) + "</Required><Country>" + EscapeMetadataValue(requestFieldsEntity.Country) +   "</Country><CommentYes>" + EscapeMetadataValue(requestFieldsEntity.CommentYes) + "</CommentYes><CommentNo>" + EscapeMetadataValue(requestFieldsEntity.CommentNo) + "</CommentNo><CommentRequired>" + EscapeMetadataValue(requestFieldsEntity.CommentRequired) + "</CommentRequired><FieldDisplayName>" + EscapeMetadataValue(requestFieldsEntity.FieldDisplayName) + "</FieldDisplayName><ShowInCreateForm>" + EscapeMetadataValue(requestFieldsEntity.ShowInCreateForm) + "</ShowInCreateForm><ShowInEditForm>" + EscapeMetadataValue(requestFieldsEntity.ShowInEditForm) + "</ShowInEditForm><DefaultURL>" + EscapeMetadataValue(requestFieldsEntity.DefaultURL) + "</DefaultURL></Metadata>";
                }
                // With no remaining fields the document is just
                // "<RequestTypeMetadata></RequestTypeMetadata>".
                requestTypeMetadata += "</RequestTypeMetadata>";

                // The new instance is replaced on the next line by the looked-up request type, so
                // only the stored entity's other properties are carried into the merge.
                RequestTypesEntity requestTypesEntity = new RequestTypesEntity();
                requestTypesEntity = GetRequestTypeDetails(accountID, RequestFieldGroupsEntity.RequestTypeID);
                requestTypesEntity.ETag = "*";


                requestTypesEntity.Metadata = requestTypeMetadata;
                // The XML is stored as UTF-8 bytes, and then the text property is blanked so the
                // metadata lives only in the byte form. The empty-document case of 43 ASCII
                // characters becomes 43 bytes.
                requestTypesEntity.MetadataInBytes = System.Text.Encoding.UTF8.GetBytes(Convert.ToString(requestTypesEntity.Metadata != null ? requestTypesEntity.Metadata : ""));
                requestTypesEntity.Metadata = "";

                // The request type is updated before the group row is deleted. If this merge
                // throws, the delete below is skipped, the group row remains and the error is
                // logged.
                objTableStorage.Merge("RequestTypes", requestTypesEntity, true);


                // The delete uses the entity read at the start of the method, so it removes the
                // row identified by accountID and entityID.
                objTableStorage.Delete("RequestFieldGroups", RequestFieldGroupsEntity, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : DeleteRequestFieldGroup", accountID, LogPriority.High.ToString(), ModuleType.RequestManager.ToString(), LogType.NonUserError.ToString(), entityID);
            }
        }

        /// <summary>
        /// Turns any value into text that is safe inside an XML element, for the metadata document
        /// built in DeleteRequestFieldGroup.
        /// </summary>
        private static string EscapeMetadataValue(object value)
        {
            // Convert.ToString returns an empty string for null and calls ToString for non-string
            // values, so boolean or numeric properties can also be passed.
            string text = Convert.ToString(value);
            // SecurityElement.Escape replaces <, >, &, " and ' with entity references. For
            // example, x<y becomes x&lt;y.
            return string.IsNullOrEmpty(text) ? string.Empty : SecurityElement.Escape(text);
        }

        /// <summary>
        /// Gets the details of the request field.
        /// </summary>
        /// <param name="accountID">The account ID.</param>
        /// <param name="entityID">The entity ID.</param>
        /// <returns></returns>
        public RequestFieldsEntity GetRequestFieldDetails(string accountID, string entityID)
        {
            // Same lookup pattern as the group lookup above, applied to the "RequestFields" table:
            // the first row is returned, or null on no match or error.
            RequestFieldsEntity requestTypeMetadataEntity = null;
            try
            {
                 if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // The variable is named for request types, but the table queried is
                // "RequestFields".
                CloudTable RequestTypesTable = objTableStorage.GetTableReference("RequestFields");
                RequestTypesTable.CreateIfNotExists();

                // Create the table query.
                TableQuery<RequestFieldsEntity> rangeQuery = new TableQuery<RequestFieldsEntity>().Where(
                   TableQuery.CombineFilters(
                   TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                   TableOperators.And,
                   TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, entityID)));


                IEnumerable<RequestFieldsEntity> RequestTypeMetadataEntitycoll = RequestTypesTable.ExecuteQuery(rangeQuery);

                if (RequestTypeMetadataEntitycoll.Count() > 0)
                    requestTypeMetadataEntity = RequestTypeMetadataEntitycoll.FirstOrDefault();


            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequestFieldDetails", accountID, LogPriority.Critical.ToString(), ModuleType.RequestManager.ToString(), LogType.NonUserError.ToString(), entityID);
            }
            return requestTypeMetadataEntity;
        }
        /// <summary>
        /// Gets the request field detailsby name.
        /// </summary>
        /// <param name="accountID">The account ID.</param>
        /// <param name="fieldName">The field name.</param>
        /// <returns></returns>
        public RequestFieldsEntity GetRequestFieldDetailsByName(string accountID, string fieldName)
        {
            // The field name is trimmed before matching, so " Title " finds a stored "Title", but
            // stored names are compared exactly. A null fieldName throws inside the try, is logged
            // and gives a null result.
            RequestFieldsEntity requestTypeMetadataEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable RequestTypesTable = objTableStorage.GetTableReference("RequestFields");
                RequestTypesTable.CreateIfNotExists();

                // Create the table query.
                TableQuery<RequestFieldsEntity> rangeQuery = new TableQuery<RequestFieldsEntity>().Where(
                   TableQuery.CombineFilters(
                   TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                   TableOperators.And,
                   TableQuery.GenerateFilterCondition("FieldName", QueryComparisons.Equal, fieldName.Trim())));


                IEnumerable<RequestFieldsEntity> RequestTypeMetadataEntitycoll = RequestTypesTable.ExecuteQuery(rangeQuery);

                if (RequestTypeMetadataEntitycoll.Count() > 0)
                    requestTypeMetadataEntity = RequestTypeMetadataEntitycoll.FirstOrDefault();


            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequestFieldDetailsByName", accountID, LogPriority.Critical.ToString(), ModuleType.RequestManager.ToString(), LogType.NonUserError.ToString(), fieldName);
            }
            return requestTypeMetadataEntity;
        }
        /// <summary>
        /// Gets the request fields.
        /// </summary>
        /// <param name="accountID">The account ID.</param>
        /// <returns></returns>
        public IEnumerable<RequestFieldsEntity> GetRequestFields(string accountID)
        {
            // Stays null if the query setup throws, so callers should check for null before
            // enumerating.
            IEnumerable<RequestFieldsEntity> requestfieldscoll = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable RequestFieldsTable = objTableStorage.GetTableReference("RequestFields");
                RequestFieldsTable.CreateIfNotExists();
                // Create the table query.
                TableQuery<RequestFieldsEntity> rangeQuery = new TableQuery<RequestFieldsEntity>().Where(
               TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

               // OrderBy is deferred, so sorting happens when the caller enumerates the result. It
               // uses the default string comparer, which puts null display names first.
               requestfieldscoll = RequestFieldsTable.ExecuteQuery(rangeQuery).OrderBy(a => a.FieldDisplayName);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequestFields", accountID, LogPriority.Critical.ToString(), ModuleType.RequestManager.ToString(), LogType.NonUserError.ToString());
            }
            return requestfieldscoll;
        }
    }
}
