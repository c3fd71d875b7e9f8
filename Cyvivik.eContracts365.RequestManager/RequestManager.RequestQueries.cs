/*
 * Builds request notification text and runs read-only queries against Azure Table Storage for
 * requests, business areas, request documents and request field groups, and updates the per-status
 * time counters on a request. Each query method first creates the shared objTableStorage handler
 * if it is still null, gets the named table, and creates the table if it does not exist. Filters
 * on PartitionKey (the account ID) and other columns run on the server; some methods then filter
 * or sort further in LINQ. Every method catches all exceptions, logs them through the shared
 * objErrorLog (also created on first use), and returns null or the unchanged input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Xml.Serialization;
using System.IO;
using System.Net;
using Microsoft.Azure;

namespace Cyvivik.eContracts365.RequestManager
{
    public partial class RequestManager
    {
        /// <summary>
        /// Replaces the placeholders in alertText with HTML-encoded request values, so the
        /// request's content cannot add markup to the notification. blIsTitle chooses between plain
        /// title text and a link to the request details page. If any step throws, the error is
        /// logged and the text is returned with only the replacements made up to that point.
        /// </summary>
        public string GenerateNotificationDescriptionRequest(string TenantID, IRequestEntity requests, string alertText, bool blIsTitle)
        {
            try
            {
                // hostURL stays empty when no account row is found, so the SPHostUrl parameter of
                // the link is then empty.
                string hostURL = string.Empty;
                AccountsEntity objAccount = objUtilityManager.GetSingleEntityByAccountID<AccountsEntity>(TenantID, "Accounts");
                if (objAccount != null)
                    hostURL = objAccount.HostURL;

                alertText = alertText.Replace("{Request Title}", WebUtility.HtmlEncode(requests["RequestTitle"].StringValue));
                alertText = alertText.Replace("{Request Type}", WebUtility.HtmlEncode(requests["RequestType"].StringValue));
                // Requestor and AssignedTo are checked with ContainsKey because not every request
                // has them; their placeholders stay in the text when the key is absent.
                if (requests.ContainsKey("Requestor"))
                {
                    alertText = alertText.Replace("{Requestor}", WebUtility.HtmlEncode(requests["Requestor"].StringValue));
                }
                alertText = alertText.Replace("{Created By}", WebUtility.HtmlEncode(requests["CreatedBy"].StringValue));
                // Created On and Modified On both take today's UTC date, not dates stored on the
                // request.
                alertText = alertText.Replace("{Created On}", DateTime.UtcNow.ToShortDateString());
                alertText = alertText.Replace("{Modified By}", WebUtility.HtmlEncode(requests["ModifiedBy"].StringValue));
                alertText = alertText.Replace("{Modified On}", DateTime.UtcNow.ToShortDateString());
                if (requests.ContainsKey("AssignedTo"))
                {
                    alertText = alertText.Replace("{Assigned To}", WebUtility.HtmlEncode(requests["AssignedTo"].StringValue));
                }

                // In title mode, {Request URL} becomes the plain title and the first anchor
                // element is cut out. Example: in "Go <a href=x>t</a>!", hrefStart is 3, "</a" is
                // at 14, and the length 14 - 3 + 4 = 15 covers "<a href=x>t</a>" up to the closing
                // ">".
                if (blIsTitle)
                {
                    alertText = alertText.Replace("{Request URL}", WebUtility.HtmlEncode(requests["RequestTitle"].StringValue));
                    var hrefStart = alertText.IndexOf("<a");
                    // The removal runs only when "<a" is found after the first character. An index
                    // of 0 or -1 leaves the text unchanged.
                    if (hrefStart > 0)
                    {
                        var hrefEnd = alertText.IndexOf("</a") - hrefStart + 4;
                        alertText = alertText.Remove(hrefStart, hrefEnd);
                    }
                }
                else
                {
                    // hostUrl is always empty here, so the base address always comes from the
                    // SiteUrl configuration setting.
                    string hostUrl = "";
                    if (string.IsNullOrEmpty(hostUrl))
                    {
                        hostUrl = CloudConfigurationManager.GetSetting("SiteUrl");
                    }

                    // The whole link is HTML-encoded, so the "&" between the query parameters
                    // becomes "&amp;" in the output. The request's RowKey serves as RequestID.
                    alertText = alertText.Replace("{Request URL}", WebUtility.HtmlEncode(hostUrl + "/Pipeline/RequestDetails?RequestID=" + requests.RowKey + "&SPHostUrl=" + hostURL));
                }

                // Runs last, after all values are inserted, so newlines from the template and from
                // inserted values all become HTML line breaks.
                alertText = alertText.Replace("\n", "<br />");
            }
            catch (Exception exGeneral)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exGeneral, "RequestManager : GenerateNotificationDescriptionRequest", TenantID, LogPriority.Critical.ToString(),
                    ModuleType.Request.ToString(), LogType.Error.ToString(), new string[] {
                     alertText, blIsTitle.ToString() });

            }
            return alertText;
        }
        /// <summary>
        /// Returns the account's requests of one type, leaving out requests in the recycle bin or
        /// marked as drafts.
        /// </summary>
        public IEnumerable<RequestEntity> GetRequestsByRequestType(string accountID, string requestType)
        {
            IEnumerable<RequestEntity> result;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objCloudTable = objTableStorage.GetTableReference("Requests");
                objCloudTable.CreateIfNotExists();

                TableQuery<RequestEntity> pipelineQuery = new TableQuery<RequestEntity>()
              .Where(TableQuery.CombineFilters(

                  TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                 TableOperators.And,
                  TableQuery.GenerateFilterCondition("RequestType",
                      QueryComparisons.Equal,
                     requestType)));

                // The recycle-bin and draft filter runs in memory after the server query. Because
                // Where is deferred, the filter and the query run only when the caller enumerates
                // the result.
                result = objCloudTable.ExecuteQuery(pipelineQuery).Where(request => request.InRecycleBin != "Yes" && request.IsDraft != "Yes");

            }
            catch (Exception exGeneral)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exGeneral, "RequestManager : GetRequestsByRequestType", accountID, LogPriority.Critical.ToString(),
                    ModuleType.Request.ToString(), LogType.Error.ToString(), new string[] {
                     requestType });
                // null, not an empty sequence, means the query could not be built. Callers must
                // check for it.
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Matches requests on ContractArea within the account. Unlike GetRequestsByRequestType, it
        /// keeps recycled and draft requests.
        /// </summary>
        public IEnumerable<RequestEntity> GetRequestByContractArea(string accountID, string ContractArea)
        {

            IEnumerable<RequestEntity> c = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objCloudTable = objTableStorage.GetTableReference("Requests");
                objCloudTable.CreateIfNotExists();
                TableQuery<RequestEntity> q = new TableQuery<RequestEntity>()
                   .Where(TableQuery.CombineFilters(
                         TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                         TableOperators.And,
                         TableQuery.GenerateFilterCondition("ContractArea",
                             QueryComparisons.Equal,
                             ContractArea)));
                c = objCloudTable.ExecuteQuery(q);
            }
            catch (Exception exGeneral)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exGeneral, "RequestManager : GetRequestByContractArea", accountID, LogPriority.Critical.ToString(),
                    ModuleType.Request.ToString(), LogType.Error.ToString(), new string[0]);

            }
            return c;

        }
        /// <summary>
        /// Returns the account's BusinessAreas rows whose ParentBusinessAreaID is "0" and whose
        /// RowKey is not "0", sorted by BusinessAreaName.
        /// </summary>
        public IEnumerable<BusinessAreasEntity> GetContractArea(string accountID)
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
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The three conditions are ANDed one by one, so the final filter is ((RowKey ne
                // "0") and PartitionKey eq accountID) and ParentBusinessAreaID eq "0".
                var filterRowKey = TableQuery.GenerateFilterCondition("RowKey",
                                   QueryComparisons.NotEqual, "0");
                filterRowKey = TableQuery.CombineFilters(filterRowKey, TableOperators.And,
                    TableQuery.GenerateFilterCondition("PartitionKey",
                        QueryComparisons.Equal,
                        accountID));
                filterRowKey = TableQuery.CombineFilters(filterRowKey, TableOperators.And,
                   TableQuery.GenerateFilterCondition("ParentBusinessAreaID",
                       QueryComparisons.Equal,
                       "0"));

                TableQuery<BusinessAreasEntity> q = new TableQuery<BusinessAreasEntity>().Where(
                filterRowKey
                );
                // Sorting happens in memory because Table Storage queries return rows in key order
                // only.
                result = (from loc in objCloudTable.ExecuteQuery(q)
                          orderby loc.BusinessAreaName ascending
                          select loc);
            }
            catch (Exception exGeneral)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exGeneral, "RequestManager : GetContractAreaByRequestTypeName", accountID, LogPriority.Critical.ToString(),
                    ModuleType.Contract.ToString(), LogType.Error.ToString(), new string[0]);

            }
            return result;
        }
        /// <summary>
        /// Finds the documents of one request whose stored name matches DocumentName without its
        /// last extension, and whose URL ends with that extension. DocumentName is expected to
        /// contain a dot.
        /// </summary>
        public IEnumerable<RequestDocumentEntity> GetRequestDocumentByNameAndExtention(string accountID, string RequestID, string DocumentName)
        {
            IEnumerable<RequestDocumentEntity> resultReqDocs = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objCloudTable = objTableStorage.GetTableReference("RequestDocuments");
                objCloudTable.CreateIfNotExists();

                TableQuery<RequestDocumentEntity> pipelineQuery = new TableQuery<RequestDocumentEntity>()
                .Where(TableQuery.CombineFilters(

                      TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                      TableOperators.And,
                      TableQuery.GenerateFilterCondition("RequestID",
                          QueryComparisons.Equal,
                          RequestID)));
                // Example: "Lease.v2.pdf" becomes "Lease.v2" here, because only the text after the
                // last dot is dropped. The server query narrows rows only by account and
                // RequestID, so the name is compared here, case-sensitively.
                resultReqDocs = objCloudTable.ExecuteQuery(pipelineQuery).Where(request => request.DocumentName == DocumentName.Remove(DocumentName.LastIndexOf('.')));
                // The check is Contains on the last dot-separated part of the URL, not equality. A
                // URL ending in ".pdf?dl=1" still matches the extension "pdf".
                resultReqDocs = resultReqDocs.Where(u => u.DocumentUrl.Trim().Split('.').Last().Contains(DocumentName.Split('.').Last()));
            }
            catch (Exception exGeneral)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exGeneral, "RequestManager : GetRequestDocumentByURL", accountID, LogPriority.Critical.ToString(),
                    ModuleType.Request.ToString(), LogType.Error.ToString(), new string[] {
                     DocumentName});

            }

            return resultReqDocs;
        }
        /// <summary>
        /// Returns the first field group with the given Order and RequestTypeID in the account, or
        /// null when none exists or the query fails.
        /// </summary>
        public RequestFieldGroupsEntity GetRequestFieldGroupDetailsByOrder(string accountID, string order, string requestTypeID)
        {
            RequestFieldGroupsEntity result = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objCloudTable = objTableStorage.GetTableReference("RequestFieldGroups");
                objCloudTable.CreateIfNotExists();
                // The Order and RequestTypeID conditions are combined first, then ANDed with the
                // partition filter. All three must hold.
                TableQuery<RequestFieldGroupsEntity> imageQuery = new TableQuery<RequestFieldGroupsEntity>()
               .Where(TableQuery.CombineFilters(
                     TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                     TableOperators.And,
                     TableQuery.CombineFilters(
                     TableQuery.GenerateFilterCondition("Order", QueryComparisons.Equal, order),
                      TableOperators.And,
                         TableQuery.GenerateFilterCondition("RequestTypeID",
                             QueryComparisons.Equal,
                             requestTypeID))));

                var c = objCloudTable.ExecuteQuery(imageQuery);
                // Count() and First() each enumerate the query result.
                if (c.Count() > 0)
                    result = c.First();
            }
            catch (Exception exGeneral)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exGeneral, "RequestManager : GetRequestFieldGroupDetailsByOrder", accountID, LogPriority.Critical.ToString(),
                    ModuleType.RequestFieldGroup.ToString(), LogType.Error.ToString(), new string[] {
                     order,requestTypeID });
            }
            return result;
        }

        /// <summary>
        /// Filters in memory the requests returned by GetRequests, using an exact, case-sensitive
        /// type match. It keeps whatever GetRequests returns, unlike GetRequestsByRequestType,
        /// which filters on the server and drops drafts and recycled requests.
        /// </summary>
        public IEnumerable<RequestEntity> GetRequestsByRequestTypeName(string accountID, string RequestType)
        {
            IEnumerable<RequestEntity> result = null;
            try
            {
                result = GetRequests(accountID);
                // The query is deferred, so errors raised while enumerating GetRequests' result
                // occur in the caller, outside this try block.
                result = from a in result where a.RequestType == RequestType select a;

            }
            catch (Exception exGeneral)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exGeneral, "RequestManager : GetRequestsByRequestTypeName", accountID, LogPriority.Critical.ToString(),
                    ModuleType.Request.ToString(), LogType.Error.ToString(), new string[0]);
            }
            return result;
        }
        /// <summary>
        /// Matches titles without regard to case by lowering both sides. A request with a null
        /// RequestTitle throws during enumeration.
        /// </summary>
        public IEnumerable<RequestEntity> GetRequestsByTitle(string accountID, string RequestTitle)
        {
            IEnumerable<RequestEntity> result = null;
            try
            {
                result = GetRequests(accountID);
                result = from a in result where a.RequestTitle.ToLower() == RequestTitle.ToLower() select a;
            }
            catch (Exception exGeneral)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exGeneral, "RequestManager : GetRequestsByTitle", accountID, LogPriority.Critical.ToString(),
                    ModuleType.Request.ToString(), LogType.Error.ToString(), new string[0]);
            }
            return result;
        }
        /// <summary>
        /// When the status changes, adds the time spent in the previous status to that status's
        /// counter property and stamps StatusDateChangedOn. It changes the passed record and
        /// returns it without saving; the caller must persist it.
        /// </summary>
        public RequestEntity UpdateRequestStatus(string accountID, RequestEntity RequestRecord, string PreStatus)
        {
            string reqTitle = RequestRecord != null ? "'" + RequestRecord.RequestTitle + "'" : "";
            try
            {
                // A null RequestRecord throws here; the error is logged and null is returned.
                if (PreStatus != RequestRecord.Status)
                {
                    // An empty previous status means there is no earlier period to count, so
                    // nothing is added.
                    if (!string.IsNullOrEmpty(PreStatus))
                    {

                        // StatusList maps a status to the name of the RequestEntity property that
                        // counts its time. An unknown status yields a null name and skips the
                        // update.
                        string StatusCol = RequestEntity.StatusList.FirstOrDefault(x => x.Key == PreStatus).Value;
                        if (StatusCol != null)
                        {
                            var p = typeof(RequestEntity);
                            var properties = p.GetProperties();
                            var currentStatus = properties.FirstOrDefault(x => x.Name == StatusCol);
                            if (currentStatus != null)
                            {
                                // The start of the period is StatusDateChangedOn, then Modified,
                                // then Created, else 0. Times are cut to dates first, so the
                                // result is a whole number of days in hours. Example: changed at
                                // 23:00 on the 3rd and updated at 01:00 on the 5th gives 48, not
                                // 26.
                                double totalHours = RequestRecord.StatusDateChangedOn != null ?
                                (DateTime.UtcNow.Date - RequestRecord.StatusDateChangedOn.Value.Date).TotalHours :
                                RequestRecord.Modified != null ? (DateTime.UtcNow.Date - RequestRecord.Modified.Value.Date).TotalHours :
                                RequestRecord.Created != null ? (DateTime.UtcNow.Date - RequestRecord.Created.Value.Date).TotalHours : 0;

                                // Because totalHours is already a multiple of 24, Ceiling leaves
                                // it unchanged; Convert.ToInt32 makes it an int for the counter.
                                int hoursOld = Convert.ToInt32(Math.Ceiling(totalHours));
                                // A null counter starts from 0, so the first period in a status
                                // sets its value directly.
                                int existingValue = currentStatus.GetValue(RequestRecord) != null ? Convert.ToInt32(currentStatus.GetValue(RequestRecord)) : 0;
                                existingValue = existingValue + hoursOld;
                                currentStatus.SetValue(RequestRecord, existingValue);
                                // Restarting the period here means the next status change counts
                                // only the time after this one.
                                RequestRecord.StatusDateChangedOn = DateTime.UtcNow;
                            }
                        }

                    }

                }
            }
            catch (Exception exGeneral)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The record is serialized to XML so that its full state at the time of failure is
                // logged. When the record is null, an empty string is logged.
                StringWriter sw = new StringWriter();
                if (RequestRecord != null)
                {
                    XmlSerializer xmlizer = new XmlSerializer(RequestRecord.GetType());
                    xmlizer.Serialize(sw, RequestRecord);
                }

                objErrorLog.LogError(exGeneral, "RequestManager : UpdateContractStatus", accountID, LogPriority.High.ToString(),
                    ModuleType.Request.ToString(), LogType.Error.ToString(), new string[] {
                     sw.ToString()});
            }
            return RequestRecord;
        }
    }
}
