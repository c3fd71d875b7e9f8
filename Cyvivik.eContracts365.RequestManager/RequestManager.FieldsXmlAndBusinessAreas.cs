/*
 * Reads and writes Azure table rows for request fields, request types, business areas, workflows
 * and request documents. The storage methods create the shared objTableStorage on first use and,
 * on failure, log through the shared objErrorLog, then return null, false, an empty value or
 * nothing. GetRequestFieldsAsXML builds its XML from the rows that GetRequestFieldsPrimaryGroup
 * returns. UpdateBusinessArea adds a request type, document types and templates to each named area
 * found by GetBusinessAreaByName. It then calls RemoveRequestTypeFromContractArea to strip that
 * request type from the other areas whose ParentBusinessAreaID is "0". Several query methods
 * return deferred sequences, so some of their errors appear only when the caller enumerates them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.General;
using Microsoft.WindowsAzure.Storage.Table;
namespace Cyvivik.eContracts365.RequestManager
{
    public partial class RequestManager
    {
        /// <summary>
        /// Builds the XML by string concatenation, so the child element order is fixed here and
        /// every value passes through LookupValuesManager.XmlText. When
        /// GetRequestFieldsPrimaryGroup returns null, OrderBy throws before the root element is
        /// written, and an empty string is returned. An error raised inside the loop returns the
        /// text built up to that point.
        /// </summary>
        public string GetRequestFieldsAsXML(string accountID)
        {
            string strXML = string.Empty;
            try
            {
                // Sorts numerically on Order, so "10" follows "9" rather than "1". A non-numeric
                // Order makes the sort throw once the loop starts enumerating, and that exception
                // is logged in this method's catch.
                var requestFields = GetRequestFieldsPrimaryGroup(accountID).OrderBy(u => Convert.ToInt32(u.Order));

                strXML = "<RequestTypeMetadata>";

                foreach (var field in requestFields)
                {
                    // '<' and '>' in field values are escaped; '&' stays bare, as in the stored
                    // request type metadata, whose readers escape it before parsing.
                    strXML = strXML + "<Metadata><FieldName>" + LookupValuesManager.XmlText(field.FieldName) + "</FieldName><FieldType>" + LookupValuesManager.XmlText(field.FieldType) + "</FieldType><ChoiceValues>" + LookupValuesManager.XmlText(field.ChoiceValues) + "</ChoiceValues><Description>" + LookupValuesManager.XmlText(field.Description) + "</Description><FieldGroup>" + LookupValuesManager.XmlText(field.FieldGroup) + "</FieldGroup><FieldHelp>" + LookupValuesManager.XmlText(field.FieldHelp) + "</FieldHelp><HelpText>" + LookupValuesManager.XmlText(field.HelpText) + "</HelpText><Required>" + LookupValuesManager.XmlText(field.Required) + "</Required><Country>" + LookupValuesManager.XmlText(field.Country) + "</Country><CommentYes>" + LookupValuesManager.XmlText(field.CommentYes) + "</CommentYes><CommentNo>" + LookupValuesManager.XmlText(field.CommentNo) + "</CommentNo><CommentRequired>" + LookupValuesManager.XmlText(field.CommentRequired) + "</CommentRequired><FieldDisplayName>" + LookupValuesManager.XmlText(field.FieldDisplayName) + "</FieldDisplayName>";
                    // A null or empty ShowInCreateForm becomes the literal false, and
                    // ShowInEditForm below gets the same treatment, so every Metadata element
                    // carries both flags.
                    if (string.IsNullOrEmpty(field.ShowInCreateForm))
                        strXML += "<ShowInCreateForm>false</ShowInCreateForm>";
                    else
                        strXML = strXML + "<ShowInCreateForm>" + LookupValuesManager.XmlText(field.ShowInCreateForm) + "</ShowInCreateForm>";
                    if (string.IsNullOrEmpty(field.ShowInEditForm))
                        strXML += "<ShowInEditForm>false</ShowInEditForm>";
                    else
                        strXML = strXML + "<ShowInEditForm>" + LookupValuesManager.XmlText(field.ShowInEditForm) + "</ShowInEditForm>";
                    strXML = strXML + "<DefaultURL>" + LookupValuesManager.XmlText(field.DefaultURL) + "</DefaultURL>";
                   
                    strXML += "</Metadata>";
                }

                strXML += "</RequestTypeMetadata>";
                
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "RequestManager : GetRequestFieldsAsXML", accountID, LogPriority.High.ToString(), ModuleType.Requests.ToString(), LogType.WEB.ToString(), new string[] { });
            }
            return strXML;
        }

        /// <summary>
        /// Writes the caller's requestType over the stored row, keeping only Created and CreatedBy
        /// from the stored record. Every other property comes from the caller's object, which is
        /// changed in place before the merge.
        /// </summary>
        public void UpdateRequestTypeMetadata(string accountID, string requestTypeID, string metadataXml, RequestTypesEntity requestType)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                RequestTypesEntity requestTypeRecord = new RequestTypesEntity();

                // If this yields null, the Created copy below throws, nothing is written and the
                // catch logs the entity.
                requestTypeRecord = GetRequestTypeDetails(accountID, requestTypeID);

                requestType.PartitionKey = accountID;
                requestType.RowKey = requestTypeID;
                // The wildcard ETag makes the merge unconditional. A row changed elsewhere since
                // it was read is overwritten instead of being rejected with a precondition
                // failure.
                requestType.ETag = "*";
                requestType.Created = requestTypeRecord.Created;
                requestType.CreatedBy = requestTypeRecord.CreatedBy;
                requestType.Metadata = metadataXml;
                // The XML is stored as UTF-8 bytes, and a null metadataXml becomes an empty byte
                // array. ASCIIEncoding.UTF8 is the inherited Encoding.UTF8, not an ASCII encoder.
                requestType.MetadataInBytes = ASCIIEncoding.UTF8.GetBytes(Convert.ToString(requestType.Metadata != null ? requestType.Metadata : ""));
                // Metadata is blanked after its bytes are taken, so the merged row carries the XML
                // only in MetadataInBytes and its text property is written as empty.
                requestType.Metadata = "";
                objTableStorage.Merge("RequestTypes", requestType, true);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The failing entity is serialized so that the log holds its full state next to
                // the metadata XML.
                StringWriter strWriter = new StringWriter();
                XmlSerializer strSerializer = new XmlSerializer(requestType.GetType());
                strSerializer.Serialize(strWriter, requestType);

                objErrorLog.LogError(ex, "RequestManager : UpdateRequestTypeMetadata", accountID, LogPriority.Medium.ToString(), ModuleType.Contracts.ToString(), LogType.WEB.ToString(), new string[] { metadataXml, strWriter.ToString() });
            }
        }

        /// <summary>
        /// Looks up a field by exact FieldName within the account's partition. The argument is
        /// trimmed, but the stored value is compared as it is. Returns the first match, or null
        /// both when nothing matches and when the query fails.
        /// </summary>
        public RequestFieldsEntity GetRequestFieldbyFieldName(string accountID, string fieldName)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objCloudTable = objTableStorage.GetTableReference("RequestFields");
                // A missing table is created, so a fresh account's query returns no rows instead
                // of failing.
                objCloudTable.CreateIfNotExists();

                string filterExpr = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And,
                                                    TableQuery.GenerateFilterCondition("FieldName", QueryComparisons.Equal, fieldName.Trim()));
                TableQuery<RequestFieldsEntity> query = new TableQuery<RequestFieldsEntity>().Where(filterExpr);

                var result = objCloudTable.ExecuteQuery(query);

                if (result.Count() > 0)
                    return result.FirstOrDefault();
                else
                    return null;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "RequestManager : GetRequestFieldbyFieldName", accountID, LogPriority.High.ToString(), ModuleType.Requests.ToString(), LogType.WEB.ToString(), new string[] { fieldName });
                return null;
            }
        }

        /// <summary>
        /// BusinessAreaName may hold several area names separated by ';'. For each name that
        /// matches a stored area, the request type, document types and templates are appended to
        /// that area's semicolon lists without duplicates and merged. Afterwards the request type
        /// is removed from the areas left out of the list. The caller's entity ends with empty
        /// DocumentTypes and DocumentTemplates.
        /// </summary>
        public void UpdateBusinessArea(string accountID, BusinessAreasEntity businessArea)
        {
            try
            {
                var orgName = businessArea.BusinessAreaName;
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objCloudTable = objTableStorage.GetTableReference("BusinessAreas");
                objCloudTable.CreateIfNotExists();
                // The lists are copied before being blanked on the caller's entity, and only these
                // copies feed the per-area merges below.
                var documentTypes = !string.IsNullOrEmpty(businessArea.DocumentTypes) ? businessArea.DocumentTypes : "";
                var templates = !string.IsNullOrEmpty(businessArea.DocumentTemplates) ? businessArea.DocumentTemplates : "";
                businessArea.DocumentTypes = "";
                businessArea.DocumentTemplates = "";
                // A name with no semicolon gives one iteration. A trailing semicolon gives an
                // empty name, which matches no area and so is skipped like any unknown name below.
                foreach (var businessAreaName in orgName.Split(';'))
                {
                    // The caller's entity doubles as the query argument, so its name is
                    // overwritten on each pass and restored after the loop.
                    businessArea.BusinessAreaName = businessAreaName;
                    BusinessAreasEntity storedArea = GetBusinessAreaByName(accountID, businessArea).FirstOrDefault();
                    // FirstOrDefault yields null when no area has this name; that name is skipped
                    // and the other areas of the list are still updated.
                    if (storedArea == null)
                        continue;
                    if (string.IsNullOrEmpty(storedArea.RequestType))
                    {
                        storedArea.RequestType = businessArea.RequestType;
                        objTableStorage.Merge("BusinessAreas", storedArea, true);
                    }
                    else
                    {
                        // Appending and then taking Distinct keeps first occurrences in their
                        // order. Stored "NDA;Lease" plus "Lease" gives "NDA;Lease;Lease", which
                        // becomes "NDA;Lease". Distinct compares with case, so "lease" would stay
                        // as a separate entry.
                        storedArea.RequestType = storedArea.RequestType + ";" + businessArea.RequestType;
                        var rt = storedArea.RequestType.Split(';').ToList();
                        storedArea.RequestType = string.Join(";", rt.Distinct().ToArray());
                    }

                    // Document types and templates follow the same append-and-dedupe rule, but
                    // only when the caller supplied a non-empty list. An empty list leaves the
                    // stored value untouched.
                    if (!string.IsNullOrEmpty(documentTypes))
                    {
                        if (string.IsNullOrEmpty(storedArea.DocumentTypes))
                        {
                            storedArea.DocumentTypes = documentTypes;
                        }
                        else
                        {
                            storedArea.DocumentTypes = storedArea.DocumentTypes + ";" + documentTypes;
                            var rt = storedArea.DocumentTypes.Split(';').ToList();
                            storedArea.DocumentTypes = string.Join(";", rt.Distinct().ToArray());
                        }
                    }

                    if (!string.IsNullOrEmpty(templates))
                    {
                        if (string.IsNullOrEmpty(storedArea.DocumentTemplates))
                        {
                            storedArea.DocumentTemplates = templates;
                        }
                        else
                        {
                            storedArea.DocumentTemplates = storedArea.DocumentTemplates + ";" + templates;
                            var rt = storedArea.DocumentTemplates.Split(';').ToList();
                            storedArea.DocumentTemplates = string.Join(";", rt.Distinct().ToArray());
                        }
                    }
                    // Writes the area's request type, document types and templates together in one
                    // merge per listed area.
                    objTableStorage.Merge("BusinessAreas", storedArea, true);
                }
                // The full list must be restored before the removal call, which builds one
                // not-equal filter per name. Without it only the last name would be excluded, and
                // the areas just updated would lose the request type again.
                businessArea.BusinessAreaName = orgName;
                RemoveRequestTypeFromContractArea(accountID, businessArea);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter strWriter = new StringWriter();
                XmlSerializer strSerializer = new XmlSerializer(businessArea.GetType());
                strSerializer.Serialize(strWriter, businessArea);

                objErrorLog.LogError(ex, "RequestManager : UpdateBusinessArea", accountID, LogPriority.Medium.ToString(), ModuleType.Requests.ToString(), LogType.WEB.ToString(), new string[] { strWriter.ToString() });
            }
        }

        /// <summary>
        /// Returns the areas in the account partition with ParentBusinessAreaID "0" and exactly
        /// this name, ordered by name, or null on failure. Sets businessArea.PartitionKey as a side
        /// effect. The result is deferred: the query runs when the caller enumerates it, so errors
        /// at that point reach the caller rather than this catch.
        /// </summary>
        public IEnumerable<BusinessAreasEntity> GetBusinessAreaByName(string accountID, BusinessAreasEntity businessArea)
        {
            IEnumerable<BusinessAreasEntity> result = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objCloudTable = objTableStorage.GetTableReference("BusinessAreas");
                objCloudTable.CreateIfNotExists();
                businessArea.PartitionKey = accountID;
                // The same three opening conditions (RowKey, PartitionKey and
                // ParentBusinessAreaID) start each business-area query here.
                string filterExpr = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.NotEqual, "0");
                filterExpr = TableQuery.CombineFilters(filterExpr, TableOperators.And,
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                filterExpr = TableQuery.CombineFilters(filterExpr, TableOperators.And,
                    TableQuery.GenerateFilterCondition("ParentBusinessAreaID", QueryComparisons.Equal, "0"));
                filterExpr = TableQuery.CombineFilters(filterExpr, TableOperators.And,
                                                    TableQuery.GenerateFilterCondition("BusinessAreaName", QueryComparisons.Equal, businessArea.BusinessAreaName));
                TableQuery<BusinessAreasEntity> query = new TableQuery<BusinessAreasEntity>().Where(filterExpr);

                result = objCloudTable.ExecuteQuery(query).OrderBy(loc => loc.BusinessAreaName);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter strWriter = new StringWriter();
                XmlSerializer strSerializer = new XmlSerializer(businessArea.GetType());
                strSerializer.Serialize(strWriter, businessArea);

                objErrorLog.LogError(ex, "RequestManager : GetBusinessAreaByName", accountID, LogPriority.High.ToString(), ModuleType.Requests.ToString(), LogType.WEB.ToString(), new string[] { strWriter.ToString() });
            }

            return result;
        }

        /// <summary>
        /// Fetches every area in the account with ParentBusinessAreaID "0" and matches request
        /// types in memory. RequestType is lowercased and split on ';', empty entries are dropped
        /// and each entry is trimmed, then compared with the lowercased name. For example, "NDA;
        /// Lease" yields "nda" and "lease", so the name "Lease" matches.
        /// </summary>
        public IEnumerable<BusinessAreasEntity> GetContractAreaByRequestTypeName(string accountID, string requestTypeName)
        {
            IEnumerable<BusinessAreasEntity> result = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }                              
                var objCloudTable = objTableStorage.GetTableReference("BusinessAreas");
                objCloudTable.CreateIfNotExists();
                string filterExpr = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.NotEqual, "0");
                filterExpr = TableQuery.CombineFilters(filterExpr, TableOperators.And,
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                filterExpr = TableQuery.CombineFilters(filterExpr, TableOperators.And,
                    TableQuery.GenerateFilterCondition("ParentBusinessAreaID", QueryComparisons.Equal, "0"));
                             
                TableQuery<BusinessAreasEntity> query = new TableQuery<BusinessAreasEntity>().Where(filterExpr);
                result = objCloudTable.ExecuteQuery(query).OrderBy(loc => loc.BusinessAreaName);
              
                // Where is deferred, so this lambda runs only when the caller enumerates, and any
                // exception it throws is not caught by this method.
                result = result.Where(u => u.RequestType.ToLower().Split(';').Where(x => !string.IsNullOrEmpty(x)).Select(x => x.Trim()).Contains(requestTypeName.ToLower()));
                
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "RequestManager : GetContractAreaByRequestTypeName", accountID, LogPriority.High.ToString(), ModuleType.Contracts.ToString(), LogType.WEB.ToString(), new string[] { requestTypeName });
            }

            return result;
        }

        /// <summary>
        /// Strips businessArea.RequestType from each area in the account with ParentBusinessAreaID
        /// "0" whose name is not in the semicolon list held in BusinessAreaName.
        /// </summary>
        private void RemoveRequestTypeFromContractArea(string accountID, BusinessAreasEntity businessArea)
        {
            IEnumerable<BusinessAreasEntity> result = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objCloudTable = objTableStorage.GetTableReference("BusinessAreas");
                objCloudTable.CreateIfNotExists();
                businessArea.PartitionKey = accountID;
                string filterExpr = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.NotEqual, "0");
                filterExpr = TableQuery.CombineFilters(filterExpr, TableOperators.And, TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                filterExpr = TableQuery.CombineFilters(filterExpr, TableOperators.And,
                    TableQuery.GenerateFilterCondition("ParentBusinessAreaID", QueryComparisons.Equal, "0"));
                // Each listed name adds an And-ed not-equal condition, so "Legal;HR" excludes both
                // areas. An empty name from a trailing ';' excludes only areas whose name is
                // empty.
                foreach (var businessAreaName in businessArea.BusinessAreaName.Split(';'))
                {
                    filterExpr = TableQuery.CombineFilters(filterExpr, TableOperators.And,
                        TableQuery.GenerateFilterCondition("BusinessAreaName", QueryComparisons.NotEqual, businessAreaName));

                }

                TableQuery<BusinessAreasEntity> query = new TableQuery<BusinessAreasEntity>().Where(filterExpr);

                result = objCloudTable.ExecuteQuery(query).OrderBy(loc => loc.BusinessAreaName);


                // The query runs as this loop enumerates, inside the try, so storage errors here
                // are logged.
                foreach (BusinessAreasEntity item in result)
                {
                    // The test is a case-insensitive substring check, while Remove drops only the
                    // first entry that equals the request type with the same case. For example,
                    // "NDA;Lease" minus "NDA" becomes "Lease". When no entry is exactly equal, the
                    // list is rejoined unchanged and still merged.
                    if (item.RequestType.ToLower().Contains(businessArea.RequestType.ToLower()))
                    {
                        var rt = item.RequestType.Split(';').ToList();
                        rt.Remove(businessArea.RequestType);
                        item.RequestType = String.Join(";", rt.ToArray());
                        objTableStorage.Merge("BusinessAreas", item, true);
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter strWriter = new StringWriter();
                XmlSerializer strSerializer = new XmlSerializer(businessArea.GetType());
                strSerializer.Serialize(strWriter, businessArea);

                objErrorLog.LogError(ex, "RequestManager : RemoveRequestTypeFromContractArea", accountID, LogPriority.Medium.ToString(), ModuleType.Contracts.ToString(), LogType.WEB.ToString(), new string[] { strWriter.ToString() });

            }
        }
        /// <summary>
        /// Reads every workflow in the account partition and keeps, in memory, those whose object
        /// or parent object is "Requests" with an ID that contains requestID as a substring.
        /// Returns an empty list on failure, because the list is replaced only once ToList
        /// completes.
        /// </summary>
        public List<RequestActivity> GetRequestActivity(string accountID, string requestID)
        {
            List<RequestActivity> lstRequestActivity = new List<RequestActivity>();

            // The handler is created before the try, so a failure while constructing it is not
            // logged here and reaches the caller.
            if (objTableStorage == null)
            {
                objTableStorage = new TableStorageHandler();
            }
            try
            {
                CloudTable objCloudTable;
                objCloudTable = objTableStorage.GetTableReference("Workflows");
                objCloudTable.CreateIfNotExists();
                string filterExpr = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                TableQuery<WorkflowEntity> query = new TableQuery<WorkflowEntity>().Where(filterExpr);
                var workflows = objCloudTable.ExecuteQuery(query);
                // ToList forces the query and the mapping inside the try. DueDate adds
                // DurationPerTask days to StartDate, with a null or empty duration counted as 0,
                // so a duration of "5" gives a date five days after the start. A null StartDate or
                // a non-numeric duration throws, and the whole list is discarded.
                lstRequestActivity =
                    workflows.Where(
                       a => (a.Object.Trim() == "Requests" && a.ObjectID.Trim().Contains(requestID)) || (a.ParObject.Trim() == "Requests" && a.ParObjectID.Trim().Contains(requestID)))
                        .Select(u => new RequestActivity()
                        {
                            RowKey = u.RowKey,
                            WorkflowTitle = u.WorkflowTitle,
                            ActivityType = u.WorkflowType,
                            Participants = u.Participants,
                            Status = u.Status,
                            Created = u.StartDate,
                            Modified = u.Timestamp.DateTime,
                            DueDate = (Convert.ToDateTime(u.StartDate.Value).AddDays(Convert.ToInt32((u.DurationPerTask != null && u.DurationPerTask!="") ? u.DurationPerTask : "0"))),
                            AutoUpdateStatus = u.AutoUpdateStatus
                        }).ToList();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "RequestManager : GetRequestActivity", accountID, LogPriority.High.ToString(), ModuleType.Requests.ToString(), LogType.WEB.ToString(), new string[] { requestID });

            }
            return lstRequestActivity;
        }
        /// <summary>
        /// Returns the account's fields whose FieldGroup is exactly "Primary Fields", sorted by
        /// Order parsed as an integer, or null on failure. The query and int.Parse both run when
        /// the caller enumerates, so a missing or non-numeric Order throws there and not in this
        /// catch.
        /// </summary>
        public IEnumerable<RequestFieldsEntity> GetRequestFieldsPrimaryGroup(string accountID)
        {
            IEnumerable<RequestFieldsEntity> result = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objCloudTable = objTableStorage.GetTableReference("RequestFields");
                objCloudTable.CreateIfNotExists();

                string filterExpr = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And,
                                                        TableQuery.GenerateFilterCondition("FieldGroup", QueryComparisons.Equal, "Primary Fields"));

                TableQuery<RequestFieldsEntity> query = new TableQuery<RequestFieldsEntity>().Where(filterExpr);
                result = objCloudTable.ExecuteQuery(query).OrderBy(a => int.Parse(a.Order));
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "RequestManager : GetRequestFieldsPrimaryGroup", accountID, LogPriority.High.ToString(), ModuleType.Requests.ToString(), LogType.WEB.ToString(), new string[] { });
            }

            return result;
        }


        /// <summary>
        /// Merges the caller's entity into RequestDocuments under accountID and documentID, setting
        /// those keys on the object itself. The wildcard ETag makes the write unconditional.
        /// Returns true once the merge call returns, and false after logging a failure.
        /// </summary>
        public bool UpdateDocument(string accountID, string documentID, RequestDocumentEntity documentRecord)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                documentRecord.PartitionKey = accountID;
                documentRecord.RowKey = documentID;
                documentRecord.ETag = "*";

                objTableStorage.Merge("RequestDocuments", documentRecord, true);
                return true;

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter strWriter = new StringWriter();
                XmlSerializer strSerializer = new XmlSerializer(documentRecord.GetType());
                strSerializer.Serialize(strWriter, documentRecord);

                objErrorLog.LogError(ex, "RequestManager : UpdateDocument", accountID, LogPriority.Medium.ToString(), ModuleType.Requests.ToString(), LogType.WEB.ToString(), new string[] { documentID, strWriter.ToString() });

                return false;
            }
        }
    }
}
