/*
 * Reads workflow records, their stages and their tasks from Azure Table Storage for one tenant or
 * account, and returns them as entity objects. Each query method follows the same steps: recreate
 * the table handler if it is null, get the table (creating it if needed), build an OData filter
 * string, and run it. Any ordering, in-memory filtering and paging happen after that. When an
 * exception is caught, the method logs it with its arguments through the shared error log and
 * returns whatever it had built so far, which is usually null. The SendGrid and site settings at
 * the top are read from web.config first and from the cloud service configuration second.
 */
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.CounterpartyManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.RequestManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Cyvivik.eContracts365.WorkflowManager
{

    public partial class WorkflowManager
    {
        #region Config Settings

        /// <summary>
        /// Gets the Send Grid Key
        /// </summary>
        private static string SendGridKey
        {
            get
            {
                // Web.config app settings take precedence. The cloud service configuration is read
                // only when the web.config value is null or empty.
                if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SendGridKey"))))
                {
                    return Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SendGridKey"));
                }
                else if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SendGridKey")))
                {
                    return CloudConfigurationManager.GetSetting("SendGridKey");
                }

                // With neither source set, callers get null, so they must handle a missing key
                // themselves.
                return null;
            }
        }

        /// <summary>
        /// Gets the Send Grid Password
        /// </summary>
        private static string SendGridPwd
        {
            get
            {
                if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SendGridPwd"))))
                {
                    return Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SendGridPwd"));
                }
                else if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SendGridPwd")))
                {
                    return CloudConfigurationManager.GetSetting("SendGridPwd");
                }

                // Same lookup order as SendGridKey. Returns null when neither source defines the
                // value.
                return null;
            }
        }

        /// <summary>
        /// Gets the Send Grid Server
        /// </summary>
        private static string SendGridServer
        {
            get
            {
                if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SendGridServer"))))
                {
                    return Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SendGridServer"));
                }
                else if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SendGridServer")))
                {
                    return CloudConfigurationManager.GetSetting("SendGridServer");
                }

                // Unlike the key and password, the server falls back to a fixed default host
                // instead of null.
                return "smtp.sendgrid.net";
            }
        }

        /// <summary>
        /// Gets the Send Grid Port
        /// </summary>
        public static string SendGridPort
        {
            get
            {
                if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SendGridPort"))))
                {
                    return Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SendGridPort"));
                }
                else if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SendGridPort")))
                {
                    return CloudConfigurationManager.GetSetting("SendGridPort");
                }

                // Returned as a string, so any caller has to parse it into a port number. Null
                // means neither source sets it.
                return null;
            }
        }

        /// <summary>
        /// Gets the Site URL
        /// </summary>
        private static string SiteUrl
        {
            get
            {
                if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                {
                    return Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));
                }
                else if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                {
                    return CloudConfigurationManager.GetSetting("SiteUrl");
                }

                // Falls back to an empty string rather than null, so string concatenation on it
                // never throws.
                return "";
            }
        }

        #endregion

        #region Member Variables
        /// <summary>
        /// These instances are shared by every method of this partial class. Each query method
        /// below recreates objTableStorage and objErrorLog if they are null before using them.
        /// </summary>
        private TableStorageHandler objTableStorage = new TableStorageHandler();
        private eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
        private RequestManager.RequestManager objReqMng = new RequestManager.RequestManager();
        private UtilityManager.UtilityManager objUtilityManager = new UtilityManager.UtilityManager();
        /// <summary>
        /// The queue handler is bound to the queue named "contracts" when this object is
        /// constructed.
        /// </summary>
        private QueueStorageHandler objQueueStorage = new QueueStorageHandler("contracts");
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public WorkflowManager()
        {
            // Replaces the table, error-log and utility instances that the field initializers
            // already created. The request manager and queue handler keep their initializer
            // values.
            objTableStorage = new TableStorageHandler();
            objErrorLog = new eContracts365ErrorLog();
            objUtilityManager = new UtilityManager.UtilityManager();
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            WorkflowManager objWorkflowManager = new WorkflowManager();
            // Only the table storage handler is released here. The field keeps its reference
            // afterwards, so the null checks in the query methods will not replace a disposed
            // handler.
            objTableStorage.Dispose();
        }
        #endregion 

        #region Queries

        /// <summary>
        /// Gets the workflow details based on the given search criteria
        /// </summary>
        /// <param name="tenantID">Tenant ID</param>
        /// <param name="businessAreaLocation">Business Area Path</param>
        /// <param name="initiator">Initiator</param>
        /// <param name="status">Status</param>
        /// <param name="pageSize">Page Size</param>
        /// <param name="startIndex">Start Index</param>
        /// <returns></returns>
        public IEnumerable<WorkflowEntity> GetWorkflowsByInitiator(string tenantID, string businessAreaLocation, string initiator, string status, int? pageSize, int? startIndex)
        {
            // Stays null if the query setup throws, so callers must check for null before
            // enumerating.
            IEnumerable<WorkflowEntity> listOfWorkflowEntity = null;

            try
            {
                // Lazily restores the handler, because a cleared field would otherwise make
                // GetTableReference throw.
                if (objTableStorage == null)
                {
                    // Create Instance of the Storage envitytable
                    objTableStorage = new TableStorageHandler();
                }

                // Get the reference to the query
                CloudTable objWokflowQuery = objTableStorage.GetTableReference("Workflows");

                // Create the table if it doesn't exist.
                objWokflowQuery.CreateIfNotExists();

                // Define filter string
                string filterString = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);

                // Define filters for initiator
                if (!string.IsNullOrEmpty(initiator))
                {
                    // Initiator and status are exact, case-sensitive equality matches evaluated by
                    // the table service, and each one is added only when it is supplied.
                    filterString = TableQuery.CombineFilters(filterString, TableOperators.And, TableQuery.GenerateFilterCondition("Initiator", QueryComparisons.Equal, initiator));
                }

                // Define filters for status
                if (!string.IsNullOrEmpty(status))
                {
                    filterString = TableQuery.CombineFilters(filterString, TableOperators.And, TableQuery.GenerateFilterCondition("Status", QueryComparisons.Equal, status));
                }

                // Create Query object based on search criteria
                TableQuery<WorkflowEntity> objGetWorkflowsQuery = new TableQuery<WorkflowEntity>().Where(filterString);

                // Execute the query 
                listOfWorkflowEntity = objWokflowQuery.ExecuteQuery(objGetWorkflowsQuery).OrderByDescending(a => a.StartDate);

                // Filtering results by business area as this field stores full path
                if (!string.IsNullOrEmpty(businessAreaLocation) && businessAreaLocation != "All")
                {
                    // Business area is not filterable on the server, because BusinessAreaPath
                    // holds a full path. It is matched as a prefix in memory instead: a location
                    // "Legal" keeps paths "Legal" and "Legal/EU". The value "All" or an empty
                    // value skips this filter. Like the ordering, this is a deferred LINQ step
                    // that runs when the caller enumerates the result.
                    listOfWorkflowEntity = listOfWorkflowEntity.Where(d => d.BusinessAreaPath.StartsWith(businessAreaLocation));
                }

                // Paging applies only when both values are present and non-zero. Otherwise every
                // matching workflow is returned. startIndex is a 1-based page number, not a row
                // offset.
                if (pageSize != null && startIndex != null && pageSize != 0 && startIndex != 0)
                {
                    // Example: pageSize 10 and startIndex 3 give toSkip = (3 - 1) * 10 = 20, so
                    // rows 21 to 30 of the date-sorted list are returned.
                    int toSkip = (Convert.ToInt32(startIndex) - 1) * Convert.ToInt32(pageSize);
                    // The page is cut from the list already sorted newest-first. Sorting it again
                    // by StartDate keeps that same order within the page.
                    listOfWorkflowEntity = listOfWorkflowEntity.Skip(toSkip).Take(Convert.ToInt32(pageSize)).OrderByDescending(a => a.StartDate);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The method name, tenant and every search argument are logged as context, so a
                // failed query can be replayed from the log.
                objErrorLog.LogError(ex, "WorkflowManager : GetWorkflowsByInitiator", tenantID, LogPriority.High.ToString(), ModuleType.WorkflowManager.ToString(),
                                              LogType.Error.ToString(), businessAreaLocation, initiator, status, Convert.ToString(pageSize), Convert.ToString(startIndex));
            }

            // Returns the deferred sequence on success. After a caught exception it returns null,
            // or whatever had been assigned before the failure.
            return listOfWorkflowEntity;
        }

        /// <summary>
        /// Gets the workflow details based on the given search criteria
        /// </summary>
        /// <param name="accountID">Account ID</param>
        /// <param name="initiator">Initiator</param>
        /// <param name="searchKeyword">Keyword to search</param>
        /// <param name="customQuery">Advanced Filters</param>
        /// <param name="pageSize">Page Size</param>
        /// <param name="startIndex">Start Index</param>
        /// <returns></returns>
        public IEnumerable<WorkflowEntity> GetFilteredWorkflows(string accountID, string initiator, string searchKeyword, string customQuery, string sortBy, string orderBy, int? pageSize, int? startIndex)
        {
            // Filters are applied in three layers: server-side account, initiator and custom-query
            // conditions; then an in-memory keyword search; then sorting and paging.
            IEnumerable<WorkflowEntity> listOfWorkflowEntity = null;

            try
            {
                if (objTableStorage == null)
                {
                    // Create Instance of the Storage envitytable
                    objTableStorage = new TableStorageHandler();
                }

                // Get the reference to the query
                CloudTable objWokflowQuery = objTableStorage.GetTableReference("Workflows");

                // Create the table if it doesn't exist.
                objWokflowQuery.CreateIfNotExists();

                // Accumulates the OR-group for the custom-query key being processed. It is reset
                // to empty after each key so that groups do not leak into each other.
                string filterString = string.Empty;

                // Define filters based on account
                string accountFilterString = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                // Filter by initiator
                if (!string.IsNullOrEmpty(initiator))
                {
                    accountFilterString = TableQuery.CombineFilters(accountFilterString, TableOperators.And, TableQuery.GenerateFilterCondition("Initiator", QueryComparisons.Equal, initiator));
                }
                // Not read by any of the code below.
                List<string> listOfKeyValuesUsed = new List<string>();

                // Custom Query: BusinessArea:All;WorkflowType:All,NDA,MSA;Country:All
                if (!string.IsNullOrEmpty(customQuery))
                {
                    // customQuery is a ';'-separated list of "Key:v1,v2" clauses. Each clause
                    // becomes its own group of conditions.
                    string[] listOfQueries = customQuery.Split(';');

                    foreach (var query in listOfQueries)
                    {
                        // The key is the text before the first ':'. A clause without a colon uses
                        // the same text as both key and value.
                        string key = query.Split(':').First();

                        // Skip keys that are not plain property names
                        if (string.IsNullOrWhiteSpace(key) || !key.Trim().All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
                        {
                            // Any clause whose key contains characters other than letters, digits
                            // or '_' is dropped entirely, so only plain property names reach
                            // GenerateFilterCondition as column names.
                            continue;
                        }

                        // The values are the text after the last ':', split on commas. Empty
                        // values and the literal "All" contribute no condition.
                        string[] values = query.Split(':').Last().Split(',');
                        foreach (string val in values)
                        {
                            if (!string.IsNullOrEmpty(val) && val != "All")
                            {
                                // The first value of a key starts the group. Later values of the
                                // same key are ORed into it.
                                if (string.IsNullOrEmpty(filterString))
                                {
                                    filterString = TableQuery.GenerateFilterCondition(key, QueryComparisons.Equal, val);
                                }
                                else
                                {
                                    // Example: "WorkflowType:All,NDA,MSA" yields (WorkflowType eq
                                    // 'NDA') or (WorkflowType eq 'MSA'). "All" is skipped.
                                    filterString = TableQuery.CombineFilters(filterString, TableOperators.Or, TableQuery.GenerateFilterCondition(key, QueryComparisons.Equal, val));
                                }
                            }
                        }
                        // A key whose values were all "All" or empty leaves filterString empty and
                        // adds no condition. For instance, "Country:All" puts no restriction on
                        // Country.
                        if (!string.IsNullOrEmpty(filterString))
                        {
                            // Each key's OR-group is ANDed onto the account filter. Different keys
                            // therefore narrow the results, while values within one key widen
                            // them.
                            accountFilterString = TableQuery.CombineFilters(accountFilterString, TableOperators.And, filterString);
                            // Reset so that the next key starts a fresh OR-group, instead of
                            // extending this one.
                            filterString = string.Empty;
                        }
                    }
                }

                // Create Query object based on search criteria
                TableQuery<WorkflowEntity> objGetContractsQuery = new TableQuery<WorkflowEntity>().Where(accountFilterString);

                // Execute the query 
                listOfWorkflowEntity = objWokflowQuery.ExecuteQuery(objGetContractsQuery);

                if (!string.IsNullOrEmpty(searchKeyword))
                {
                    // The keyword search runs in memory and ignores case. A workflow matches when
                    // the keyword appears as a substring in any of the seven listed text fields.
                    listOfWorkflowEntity = listOfWorkflowEntity.Where(u => u.CCs.ToLower().Contains(searchKeyword.ToLower())
                                                                   || u.Initiator.ToLower().Contains(searchKeyword.ToLower())
                                                                  || u.Notes.ToLower().Contains(searchKeyword.ToLower())
                                                                   || u.Object.ToLower().Contains(searchKeyword.ToLower())
                                                                   || u.WorkflowTitle.ToLower().Contains(searchKeyword.ToLower())
                                                                   || u.WorkflowType.ToLower().Contains(searchKeyword.ToLower())
                                                                   || u.Status.ToLower().Contains(searchKeyword.ToLower()));
                }

                // Sorting happens only when a sortBy column is given. Otherwise results keep the
                // order in which the table service returns them.
                if(!string.IsNullOrEmpty(sortBy)){
                    if(string.IsNullOrEmpty(orderBy))
                    {
                        // A missing direction defaults to ascending.
                        orderBy = "ASC";
                    }
                    // The list is materialised before sorting. The helper receives a clause such
                    // as "StartDate DESC", built from the column name and the upper-cased
                    // direction.
                    listOfWorkflowEntity = OrderByHelper.OrderBy<WorkflowEntity>(listOfWorkflowEntity.ToList(), sortBy + " " + orderBy.ToUpper());
                }

                // Paging applies only when both values are set and non-zero, as in
                // GetWorkflowsByInitiator: startIndex is a 1-based page number.
                if (pageSize != null && startIndex != null && pageSize != 0 && startIndex != 0)
                {
                    // This page is not re-sorted, so it keeps whatever order the sort step
                    // produced, or the service order when there is no sort.
                    listOfWorkflowEntity = listOfWorkflowEntity.Skip((Convert.ToInt32(startIndex) - 1) * Convert.ToInt32(pageSize)).Take(Convert.ToInt32(pageSize));
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // Logs the account, all filter, sort and paging arguments alongside the exception.
                objErrorLog.LogError(ex, "WorkflowManager : GetFilteredWorkflows", accountID, LogPriority.High.ToString(), ModuleType.WorkflowManager.ToString(),
                                              LogType.Error.ToString(), initiator, searchKeyword, customQuery, sortBy, orderBy, Convert.ToString(pageSize), Convert.ToString(startIndex));
            }

            // Null after a caught exception, unless the failure came after the query was assigned.
            return listOfWorkflowEntity;
        }

        /// <summary>
        /// Gets the workflow detail based on the given workflow id
        /// </summary>
        /// <param name="tenantID">Tenant ID</param>
        /// <param name="workflowID">Workflow ID</param>
        /// <returns></returns>
        public WorkflowEntity GetWorkflowDetail(string tenantID, string workflowID)
        {
            // The lookup is by PartitionKey (tenant) and RowKey (workflow id), so at most one
            // entity matches.
            WorkflowEntity objWorkflowMetadata = null;

            try
            {
                if (objTableStorage == null)
                {
                    // Create Instance of the Storage envitytable
                    objTableStorage = new TableStorageHandler();
                }

                // Get the reference to the query
                CloudTable objWokflowQuery = objTableStorage.GetTableReference("Workflows");

                // Create the table if it doesn't exist.
                objWokflowQuery.CreateIfNotExists();

                // Define filters for tenant
                string filterString = TableQuery.CombineFilters(
                  TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID),
                TableOperators.And,
              TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, workflowID));

                // Create Query object based on search criteria
                TableQuery<WorkflowEntity> objWorkflowQuery = new TableQuery<WorkflowEntity>().Where(filterString);

                // Execute the query 
                var queryResult = objWokflowQuery.ExecuteQuery(objWorkflowQuery);

                // Check if there are any records
                if (queryResult.Count() > 0)
                {
                    // Once this is assigned, a later exception (for example, from XML parsing)
                    // still returns this entity. In that case SummaryAdditionalDocs is left unset.
                    objWorkflowMetadata = queryResult.FirstOrDefault();
                    if (objWorkflowMetadata != null)
                    {
                        // Read Summary Temp Details Blob and Assign to a POCO Property
                        if (objWorkflowMetadata.SummaryTempDetailsInBytes != null)
                        {
                            // The summary is stored as UTF-8 bytes and decoded into the string
                            // property that callers read.
                            objWorkflowMetadata.SummaryTempDetails = Encoding.UTF8.GetString(objWorkflowMetadata.SummaryTempDetailsInBytes);
                        }
                        else
                        {
                            // A missing blob becomes an empty string rather than null, which also
                            // skips the URL refresh below.
                            objWorkflowMetadata.SummaryTempDetails = "";
                        }

                        #region Get Dynamic Document Export URLs
                        // The summary is expected to be XML, with a root element holding Metadata
                        // elements that carry DocumentID, DocumentName and DocumentURL children.
                        if (!string.IsNullOrEmpty(objWorkflowMetadata.SummaryTempDetails))
                        {
                            string summaryString = Convert.ToString(objWorkflowMetadata.SummaryTempDetails);
                            // Ampersands are escaped only in this local copy so that
                            // XDocument.Parse accepts raw '&' characters. The entity's own
                            // SummaryTempDetails is not changed by this step.
                            summaryString = summaryString.Replace("&", "&amp;");
                            // Malformed XML throws here and goes to the catch block.
                            XDocument summaryXDoc = XDocument.Parse(summaryString);
                            if (summaryXDoc.Root != null)
                            {
                                // Missing child elements cast to null strings instead of throwing.
                                var listMetadata = from r in summaryXDoc.Root.Elements("Metadata")
                                                   select new
                                                   {
                                                       DocumentID = (string)r.Element("DocumentID"),
                                                       DocumentName = (string)r.Element("DocumentName"),
                                                       DocumentURL = (string)r.Element("DocumentURL")
                                                   };

                                // Only the first Metadata element is used. Any later ones are
                                // ignored by the refresh below.
                                if (listMetadata.FirstOrDefault() != null)
                                {
                                    // The stored URL decides whether the summary is rebuilt: it is
                                    // rebuilt when the URL is empty or contains "blob.", and left
                                    // as stored otherwise.
                                    string exportUrl = listMetadata.FirstOrDefault().DocumentURL;
                                    // An empty URL means the summary has no link yet, so the
                                    // current document record is looked up by the stored
                                    // DocumentID.
                                    if (string.IsNullOrEmpty(exportUrl))
                                    {
                                        // A new document manager is created for each lookup.
                                        DocumentManager.DocumentManager objDocMng = new DocumentManager.DocumentManager();
                                        DocumentEntity _objDocEntity = objDocMng.GetDocumentDetails(tenantID, listMetadata.FirstOrDefault().DocumentID);
                                        if (_objDocEntity != null)
                                        {
                                            exportUrl = _objDocEntity.DocumentUrl;
                                            // The summary is replaced with a single Metadata
                                            // element built from the document record. Any other
                                            // Metadata elements in the stored summary are not
                                            // kept.
                                            objWorkflowMetadata.SummaryTempDetails = "<SummaryTempDetails><Metadata><DocumentID>" + _objDocEntity.RowKey + "</DocumentID><DocumentName>" + _objDocEntity.DocumentName + "</DocumentName><DocumentURL>" + _objDocEntity.DocumentUrl + "</DocumentURL></Metadata></SummaryTempDetails>";
                                        }
                                        else
                                        {
                                            // If no document record is found, the stored id and
                                            // name are kept and the URL is written as empty.
                                            objWorkflowMetadata.SummaryTempDetails = "<SummaryTempDetails><Metadata><DocumentID>" + listMetadata.FirstOrDefault().DocumentID + "</DocumentID><DocumentName>" + listMetadata.FirstOrDefault().DocumentName + "</DocumentName><DocumentURL></DocumentURL></Metadata></SummaryTempDetails>";
                                        }
                                    }
                                    else if (exportUrl.IndexOf("blob.") != -1)
                                    {
                                        // A URL containing "blob." is likewise replaced with the
                                        // document record's current DocumentUrl, using the same
                                        // lookup as above.
                                        DocumentManager.DocumentManager objDocMng = new DocumentManager.DocumentManager();
                                        DocumentEntity _objDocEntity = objDocMng.GetDocumentDetails(tenantID, listMetadata.FirstOrDefault().DocumentID);
                                        if (_objDocEntity != null)
                                        {
                                            exportUrl = _objDocEntity.DocumentUrl;
                                            // Same single-element rebuild as in the empty-URL
                                            // branch.
                                            objWorkflowMetadata.SummaryTempDetails = "<SummaryTempDetails><Metadata><DocumentID>" + _objDocEntity.RowKey + "</DocumentID><DocumentName>" + _objDocEntity.DocumentName + "</DocumentName><DocumentURL>" + _objDocEntity.DocumentUrl + "</DocumentURL></Metadata></SummaryTempDetails>";
                                        }
                                        else
                                        {
                                            // Same fallback as in the empty-URL branch: stored id
                                            // and name, with an empty URL.
                                            objWorkflowMetadata.SummaryTempDetails = "<SummaryTempDetails><Metadata><DocumentID>" + listMetadata.FirstOrDefault().DocumentID + "</DocumentID><DocumentName>" + listMetadata.FirstOrDefault().DocumentName + "</DocumentName><DocumentURL></DocumentURL></Metadata></SummaryTempDetails>";
                                        }
                                    }
                                }
                            }

                        }
                        #endregion

                        // Read Summary Additional Docs Blob and Assign to a POCO Property
                        if (objWorkflowMetadata.SummaryAdditionalDocsInBytes != null)
                        {
                            // Decoded the same way as the summary, but with no XML processing.
                            objWorkflowMetadata.SummaryAdditionalDocs = Encoding.UTF8.GetString(objWorkflowMetadata.SummaryAdditionalDocsInBytes);
                        }
                        else
                        {
                            // Set to empty when no bytes are stored, so callers never see null
                            // here.
                            objWorkflowMetadata.SummaryAdditionalDocs = "";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // Logs the tenant and the workflow id. Callers receive the entity if it had
                // already been read, or null otherwise.
                objErrorLog.LogError(ex, "WorkflowManager : GetWorkflowDetail", tenantID, LogPriority.High.ToString(), ModuleType.WorkflowManager.ToString(),
                                              LogType.Error.ToString(), workflowID);
            }
            // Null when no row matches the tenant and workflow id, or when the query itself fails.
            return objWorkflowMetadata;
        }


        /// <summary>
        /// Gets the Workflow Stages based on the given search filters
        /// </summary>
        /// <param name="tenantID">Tenant ID</param>
        /// <param name="workflowID">Workflow ID</param>
        /// <param name="status">Status</param>
        /// <returns></returns>
        public IEnumerable<WorkflowStageEntity> GetWorkflowStages(string tenantID, string workflowID, string status)
        {
            // Returns every stage of the tenant when workflowID and status are both empty.
            IEnumerable<WorkflowStageEntity> listOfWorkflowStageEntity = null;

            try
            {
                if (objTableStorage == null)
                {
                    // Create Instance of the Storage envitytable
                    objTableStorage = new TableStorageHandler();
                }

                // Get the reference to the query
                CloudTable objWokflowStagesQuery = objTableStorage.GetTableReference("WorkflowStages");

                // Create the table if it doesn't exist.
                objWokflowStagesQuery.CreateIfNotExists();

                // Define filter string
                string filterString = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);

                // Define filters for workflow
                if (!string.IsNullOrEmpty(workflowID))
                {
                    // WorkflowID is a stored property compared as a string, not part of the row
                    // key.
                    filterString = TableQuery.CombineFilters(filterString, TableOperators.And, TableQuery.GenerateFilterCondition("WorkflowID", QueryComparisons.Equal, workflowID));
                }

                // Define filters for status
                if (!string.IsNullOrEmpty(status))
                {
                    // Status is an exact, case-sensitive match when it is supplied.
                    filterString = TableQuery.CombineFilters(filterString, TableOperators.And, TableQuery.GenerateFilterCondition("Status", QueryComparisons.Equal, status));
                }

                // Create Query object based on search criteria
                TableQuery<WorkflowStageEntity> objWorkflowStagesQuery = new TableQuery<WorkflowStageEntity>().Where(filterString);

                // Execute the query 
                listOfWorkflowStageEntity = objWokflowStagesQuery.ExecuteQuery(objWorkflowStagesQuery).OrderBy(a => a.StageID);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "WorkflowManager : GetWorkflowStages", tenantID, LogPriority.High.ToString(), ModuleType.WorkflowManager.ToString(),
                                              LogType.Error.ToString(), workflowID, status);
            }

            // The stages come back ordered by StageID ascending. This ordering is deferred, so it
            // runs when the caller enumerates.
            return listOfWorkflowStageEntity;
        }

        /// <summary>
        /// Gets the WorkflowStageDetail based on the given unique keys
        /// </summary>
        /// <param name="tenantID">Tenant ID</param>
        /// <param name="workflowID">Workflow ID</param>
        /// <param name="stageID">Stage ID</param>
        /// <returns></returns>
        public WorkflowStageEntity GetWorkflowStageDetail(string tenantID, string workflowID, string stageID)
        {
            // Null when nothing matches or when stageID cannot be converted.
            WorkflowStageEntity objWorkflowStageEntity = null;

            try
            {
                if (objTableStorage == null)
                {
                    // Create Instance of the Storage envitytable
                    objTableStorage = new TableStorageHandler();
                }

                // Get the reference to the query
                CloudTable objWokflowStagesQuery = objTableStorage.GetTableReference("WorkflowStages");

                // Create the table if it doesn't exist.
                objWokflowStagesQuery.CreateIfNotExists();

                // Define filters for tenant, workflow and stage
                string filterString = TableQuery.CombineFilters(
                  TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID),
                TableOperators.And,
                TableQuery.CombineFilters(
                  TableQuery.GenerateFilterCondition("WorkflowID", QueryComparisons.Equal, workflowID),
                TableOperators.And,
                  TableQuery.GenerateFilterConditionForInt("StageID", QueryComparisons.Equal, Convert.ToInt32(stageID))
                ));

                // Create Query object based on search criteria
                TableQuery<WorkflowStageEntity> objWorkflowStagesQuery = new TableQuery<WorkflowStageEntity>().Where(filterString);

                // Execute the query 
                var queryResult = objWokflowStagesQuery.ExecuteQuery(objWorkflowStagesQuery);

                // Check if there are any records
                if (queryResult.Count() > 0)
                    objWorkflowStageEntity = queryResult.FirstOrDefault();
            }
            catch (Exception ex)
            {
                // stageID is converted with Convert.ToInt32, so a null stageID becomes 0, while
                // non-numeric text throws FormatException and ends up here.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // Logs the workflow and stage ids as given, which helps when the conversion was
                // what failed.
                objErrorLog.LogError(ex, "WorkflowManager : GetWorkflowStageDetail", tenantID, LogPriority.High.ToString(), ModuleType.WorkflowManager.ToString(),
                                              LogType.Error.ToString(), workflowID, stageID);
            }

            // Only the first match is returned if several stages share these values.
            return objWorkflowStageEntity;
        }

        /// <summary>
        /// Gets the Workflow tasks based on the given filters
        /// </summary>
        /// <param name="tenantID">Tenant ID</param>
        /// <param name="workflowID">Workflow ID</param>
        /// <param name="stageID">stage ID</param>
        /// <param name="status">Status</param>
        /// <returns></returns>
        public IEnumerable<WorkflowTaskEntity> GetWorkflowTasks(string tenantID, string workflowID, string stageID, string status)
        {
            // Each filter beyond the tenant is optional, and empty arguments simply widen the
            // result.
            IEnumerable<WorkflowTaskEntity> listOfWorkflowTasks = null;

            try
            {
                if (objTableStorage == null)
                {
                    // Create Instance of the Storage envitytable
                    objTableStorage = new TableStorageHandler();
                }

                // Get the reference to the query
                CloudTable objWokflowTasksQuery = objTableStorage.GetTableReference("WorkflowTasks");

                // Create the table if it doesn't exist.
                objWokflowTasksQuery.CreateIfNotExists();

                // Define filter string
                string filterString = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);

                // Define filters for workflow
                if (!string.IsNullOrEmpty(workflowID))
                {
                    filterString = TableQuery.CombineFilters(filterString, TableOperators.And, TableQuery.GenerateFilterCondition("WorkflowID", QueryComparisons.Equal, workflowID));
                }

                // Define filters for stage
                if (!string.IsNullOrEmpty(stageID))
                {
                    // StageID is stored as an integer, so the filter uses the Int variant. Text
                    // such as "2" matches stage 2, and non-numeric text throws into the catch
                    // block.
                    filterString = TableQuery.CombineFilters(filterString, TableOperators.And, TableQuery.GenerateFilterConditionForInt("StageID", QueryComparisons.Equal, Convert.ToInt32(stageID)));
                }

                // Define filters for status
                if (!string.IsNullOrEmpty(status))
                {
                    // Status must match exactly, with case, when it is supplied.
                    filterString = TableQuery.CombineFilters(filterString, TableOperators.And, TableQuery.GenerateFilterCondition("Status", QueryComparisons.Equal, status));
                }

                // Create Query object based on search criteria
                TableQuery<WorkflowTaskEntity> objWorkflowTasksQuery = new TableQuery<WorkflowTaskEntity>().Where(filterString);

                // Execute the query 
                listOfWorkflowTasks = objWokflowTasksQuery.ExecuteQuery(objWorkflowTasksQuery).OrderByDescending(t => t.Timestamp);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "WorkflowManager : GetWorkflowTasks", tenantID, LogPriority.High.ToString(), ModuleType.WorkflowManager.ToString(),
                                              LogType.Error.ToString(), workflowID, stageID, status);
            }

            // Tasks are ordered newest first by the entity Timestamp that the table service sets
            // on each write. The result is null after a caught exception.
            return listOfWorkflowTasks;
        }
        #endregion        
    }
}
