/*
 * Reads and deletes request document rows in the RequestDocuments table of Azure Table storage,
 * and reads request status, request type and request rows, each query filtered to the caller's
 * account partition. Every method creates the shared objTableStorage field on first use. On an
 * exception it creates objErrorLog if needed and logs instead of rethrowing, so callers get null,
 * false or a default value instead of an error. Single-document deletes find a row, delete its
 * blob by the last URL segment, delete the row, then call NotifyUpdatedRequestData. The bulk
 * delete sends no notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Text;

namespace Cyvivik.eContracts365.RequestManager
{
    public partial class RequestManager
    {
        /// <summary>
        /// To Get Recycle Bin Item Details By Request ID
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="requestID"></param>
        /// <returns>RequestDocumentEntity</returns>
        public IEnumerable<RequestDocumentEntity> GetRequestDocumentDetailsInRecycleBinByRequestID(string accountID, string requestID)
        {
            // Stays null when the query throws, so callers must handle a null result as well as an
            // empty list.
            IEnumerable<RequestDocumentEntity> lstRequestDocuments = null;
            try
            {
                // objTableStorage is a field shared by the methods of this class; it is created on
                // the first call that finds it null and reused after that.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable requestDocumentTable = objTableStorage.GetTableReference("RequestDocuments");
                // Creating the table when it is missing lets the query return no rows on a fresh
                // account store instead of failing on an absent table.
                requestDocumentTable.CreateIfNotExists();
                string qryFltr = string.Empty;
                //get entity by request id
                qryFltr = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.NotEqual, null);
                // The conditions are ANDed in order: the account partition, rows flagged
                // InRecycleBin equal to "Yes", then the given request ID.
                qryFltr = TableQuery.CombineFilters(qryFltr, TableOperators.And, TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                qryFltr = TableQuery.CombineFilters(qryFltr, TableOperators.And, TableQuery.GenerateFilterCondition("InRecycleBin", QueryComparisons.Equal, "Yes"));
                qryFltr = TableQuery.CombineFilters(qryFltr, TableOperators.And, TableQuery.GenerateFilterCondition("RequestID", QueryComparisons.Equal, requestID));

                TableQuery<RequestDocumentEntity> query = new TableQuery<RequestDocumentEntity>().Where(qryFltr);
                // ToList runs the query here, inside the try, so storage errors are caught and
                // logged rather than surfacing later when the caller enumerates.
                lstRequestDocuments = requestDocumentTable.ExecuteQuery(query).ToList();
            }
            catch (Exception ex)
            {
                // The error logger is also a shared field created on demand; the request ID is
                // passed to the log as extra context.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequestDocumentDetailsByRequestID", accountID,
                    LogPriority.Error.ToString(), ModuleType.Request.ToString(),
                    LogType.Exception.ToString(), new string[] { requestID });
            }
            return lstRequestDocuments;
        }

        /// <summary>
        /// To Get Request Document Details by Request ID
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="requestID"></param>
        /// <returns>RequestDocumentEntity</returns>
        public RequestDocumentEntity GetRequestDocumentDetails(string accountID, string requestID, string documentID, string documentName)
        {
            // Null is returned both when nothing matches and when the query fails, so the caller
            // cannot tell the two apart.
            RequestDocumentEntity objRequest = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable requestDocumentTable = objTableStorage.GetTableReference("RequestDocuments");
                requestDocumentTable.CreateIfNotExists();
                string qryFltr = string.Empty;
                qryFltr = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.NotEqual, null);
                qryFltr = TableQuery.CombineFilters(qryFltr, TableOperators.And, TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                // Unlike the recycle bin lookup above, this one keeps only rows whose InRecycleBin
                // is not "Yes".
                qryFltr = TableQuery.CombineFilters(qryFltr, TableOperators.And, TableQuery.GenerateFilterCondition("InRecycleBin", QueryComparisons.NotEqual, "Yes"));
                qryFltr = TableQuery.CombineFilters(qryFltr, TableOperators.And, TableQuery.GenerateFilterCondition("RequestID", QueryComparisons.Equal, requestID));

                // documentID takes precedence: with both given, only RowKey is matched. With
                // neither, the first non-recycled document of the request is returned. For
                // example, documentID "" and documentName "Lease.docx" add a DocumentName equal to
                // 'Lease.docx' condition.
                if (!String.IsNullOrEmpty(documentID))
                {
                    qryFltr = TableQuery.CombineFilters(qryFltr, TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, documentID));
                }
                else if (!String.IsNullOrEmpty(documentName))
                {
                    qryFltr = TableQuery.CombineFilters(qryFltr, TableOperators.And, TableQuery.GenerateFilterCondition("DocumentName", QueryComparisons.Equal, documentName));
                }
                TableQuery<RequestDocumentEntity> query = new TableQuery<RequestDocumentEntity>().Where(qryFltr);
                var objRet = requestDocumentTable.ExecuteQuery(query);
                // The result is the first row returned, and objRequest stays null when Count is
                // zero.
                if (objRet.Count() > 0) objRequest = objRet.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // documentID and documentName are logged with the request ID, and either may be
                // empty.
                objErrorLog.LogError(ex, "RequestManager : GetRequestDocumentDetails", accountID,
                    LogPriority.Error.ToString(), ModuleType.Request.ToString(),
                    LogType.Exception.ToString(), new string[] { requestID, documentID, documentName });
            }
            return objRequest;
        }

        /// <summary>
        /// To Get Request Document Details By Name And Type
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="requestID"></param>
        /// <param name="documentName"></param>
        /// <returns>RequestDocumentEntity</returns>
        public RequestDocumentEntity GetRequestDocumentDetailsByNameAndType(string accountID, string RequestID, string documentName)
        {
            IEnumerable<RequestDocumentEntity> objRetrieveResult = null;
            // Starts as a new empty entity, not null. If evaluating the filters throws, this empty
            // entity is returned. If nothing matches, FirstOrDefault sets it to null.
            RequestDocumentEntity objRequest = new RequestDocumentEntity();
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable requestDocumentTable = objTableStorage.GetTableReference("RequestDocuments");
                requestDocumentTable.CreateIfNotExists();

                string qryFltr = string.Empty;
                // Only account and request are filtered by the service; the name and extension
                // checks run in memory over the rows it returns.
                qryFltr = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                qryFltr = TableQuery.CombineFilters(qryFltr, TableOperators.And, TableQuery.GenerateFilterCondition("RequestID", QueryComparisons.Equal, RequestID));
                TableQuery<RequestDocumentEntity> query = new TableQuery<RequestDocumentEntity>().Where(qryFltr);
                // Stored DocumentName is compared without an extension, so the text from the last
                // dot onward is cut from documentName: "Lease.v2.docx" is matched against
                // "Lease.v2". A name with no dot makes Remove(-1) throw once rows are enumerated,
                // and that lands in the catch below.
                objRetrieveResult = requestDocumentTable.ExecuteQuery(query).Where(request=>request.DocumentName == documentName.Remove(documentName.LastIndexOf('.')));
                // Extension check: the text after the last dot of the trimmed DocumentUrl must
                // contain the text after the last dot of documentName. For example, URL
                // ".../abc.docx" and "Lease.docx" compare "docx" with "docx". Contains is used,
                // not equality, so a name ending ".doc" also matches a ".docx" URL.
                objRetrieveResult = objRetrieveResult.Where(u => u.DocumentUrl.Trim().Split('.').Last().Contains(documentName.Split('.').Last()));

                // Both Where filters are lazy; FirstOrDefault runs the query and the in-memory
                // filters here, inside the try.
                objRequest = objRetrieveResult.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequestDocumentDetailsByNameAndType", accountID,
                                    LogPriority.Error.ToString(), ModuleType.Request.ToString(),
                                    LogType.Exception.ToString(), new string[] { RequestID, documentName });
            }
            return objRequest;
        }

        /// <summary>
        /// To Delete Request Document Details By DocID
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="documentID"></param>
        /// <returns></returns>
        public bool DeleteDocumentByDocID(string accountID, string documentID)
        {
            // Set to true once the blob and row deletes have returned and before the notification,
            // so a failing notification still leaves the result true.
            bool blnRet = false;
            RequestDocumentEntity objRecord = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable requestDocumentTable = objTableStorage.GetTableReference("RequestDocuments");
                requestDocumentTable.CreateIfNotExists();
                string qryFltr = string.Empty;
                // Account plus document ID address at most one row, because PartitionKey and
                // RowKey together identify a single table entity.
                qryFltr = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, documentID));
                TableQuery<RequestDocumentEntity> query = new TableQuery<RequestDocumentEntity>().Where(qryFltr);
                objRecord = requestDocumentTable.ExecuteQuery(query).FirstOrDefault();

                // When no row matches, false is returned without touching storage or sending a
                // notification.
                if (objRecord != null)
                {
                    // The blob name is the last '/' segment of DocumentUrl; for example,
                    // ".../container/abc.pdf" gives "abc.pdf".
                    string strBlobFileName = objRecord.DocumentUrl.Split('/').Last();
                    // Blob first, then row: if DeleteRequestDocument throws, the row is kept and
                    // the method returns false.
                    DeleteRequestDocument(strBlobFileName);
                    objTableStorage.Delete("RequestDocuments", objRecord, true);
                    blnRet = true;
                    //Notify Notification for deletion.
                    NotifyUpdatedRequestData(objRecord.PartitionKey, objRecord.RequestID, objRecord.ModifiedBy,
                              "Document '" + objRecord.DocumentName + "'", "deleted", "Documents");
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : DeleteDocumentByDocID", accountID,
                    LogPriority.Error.ToString(), ModuleType.Request.ToString(),
                    LogType.Exception.ToString(), new string[] { documentID });
            }
            return blnRet;
        }

        /// <summary>
        /// To  Delete Request Document Details By Name And Type
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="requestID"></param>
        /// <param name="requestDocumentName"></param>
        /// <returns></returns>
        public bool DeleteRequestDocumentDetailsByNameAndType(string accountID, string requestID, string requestDocumentName)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // When the lookup finds nothing it returns null. Reading DocumentUrl on the next
                // line then throws and the catch returns false, so false covers both not found and
                // storage failure.
                RequestDocumentEntity objRecord = GetRequestDocumentDetailsByNameAndType(accountID, requestID, requestDocumentName);
                String strBlobFileName = objRecord.DocumentUrl.Split('/').Last();
                // Same order as DeleteDocumentByDocID: blob delete, then row delete, then
                // notification.
                DeleteRequestDocument(strBlobFileName);
             objTableStorage.Delete("RequestDocuments", objRecord, true);

                //Notify Notification for deletion.
                NotifyUpdatedRequestData(objRecord.PartitionKey, objRecord.RequestID, objRecord.ModifiedBy,
                          "Document '" + objRecord.DocumentName + "'", "deleted", "Documents");

                // True is returned only after the notification. A failing notification yields
                // false even though the blob and row are already gone.
                return true;

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Delete failures are logged at Warning priority, while the lookups in this class
                // log at Error.
                objErrorLog.LogError(ex, "RequestManager : DeleteRequestDocumentDetails", accountID,
                    LogPriority.Warning.ToString(), ModuleType.Request.ToString(),
                    LogType.Exception.ToString(), new string[] { requestID, requestDocumentName });
                return false;
            }
        }

        /// <summary>
        /// To Delete All Request Document Details By Request ID
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="requestID"></param>
        public void DeleteRequestDocumentDetailsAll(string accountID, string requestID)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The list comes from GetRequestDocumentDetailsByRequestID; a null list makes the
                // foreach throw, and that is only logged.
                IEnumerable<RequestDocumentEntity> lstRequestDocuments = GetRequestDocumentDetailsByRequestID(accountID, requestID);
                // Each document is deleted blob first, then row. An exception stops the loop,
                // leaving earlier documents deleted and later ones in place. The method returns
                // void, so the caller is not told. No notification is sent here.
                foreach (RequestDocumentEntity obj in lstRequestDocuments)
                {
                    String strBlobFileName = obj.DocumentUrl.Split('/').Last();
                    DeleteRequestDocument(strBlobFileName);
                    objTableStorage.Delete("RequestDocuments", obj, true);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : DeleteRequestDocumentDetailsAll", accountID,
                    LogPriority.Warning.ToString(), ModuleType.Request.ToString(),
                    LogType.Exception.ToString(), new string[] { requestID });
            }
        }

        /// <summary>
        /// To Delete Request Document Details
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="requestID"></param>
        /// <param name="requestDocumentName"></param>
        /// <returns></returns>
        public bool DeleteRequestDocumentDetails(string accountID, string requestID, string requestDocumentName)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // The lookup is by name only: documentID is passed as "", so
                // GetRequestDocumentDetails filters on DocumentName and skips recycled rows. An
                // empty requestDocumentName drops the name condition, and the first document of
                // the request is deleted.
                RequestDocumentEntity objRecord = GetRequestDocumentDetails(accountID, requestID, "", requestDocumentName);
                String strBlobFileName = objRecord.DocumentUrl.Split('/').Last();
                DeleteRequestDocument(strBlobFileName);
                objTableStorage.Delete("RequestDocuments", objRecord, true);

                //Notify Notification for deletion.
                NotifyUpdatedRequestData(objRecord.PartitionKey, objRecord.RequestID, objRecord.ModifiedBy,
                          "Document '" + objRecord.DocumentName + "'", "deleted", "Documents");

                // As in the name-and-type delete, true comes after the notification, so a
                // notification failure returns false after the row is removed.
                return true;

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : DeleteRequestDocumentDetails", accountID,
                    LogPriority.Warning.ToString(), ModuleType.Request.ToString(),
                    LogType.Exception.ToString(), new string[] { requestID, requestDocumentName });
                return false;
            }
        }

        /// <summary>
        /// To Get Request Status
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns>RequestStatusEntity</returns>
        public IEnumerable<RequestStatusEntity> GetRequestStatus(string accountID)
        {
            // Null on failure; otherwise every status row of the account, loaded by ToList inside
            // the try.
            IEnumerable<RequestStatusEntity> lstRequestStatus = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable requestStatusTable = objTableStorage.GetTableReference("RequestStatus");
                requestStatusTable.CreateIfNotExists();
                string qryFltr = string.Empty;
                qryFltr = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.NotEqual, null);
                // RequestStatus rows are scoped by account only; there is no recycle bin or
                // request condition here.
                qryFltr = TableQuery.CombineFilters(qryFltr, TableOperators.And, TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                TableQuery<RequestStatusEntity> query = new TableQuery<RequestStatusEntity>().Where(qryFltr);
                lstRequestStatus = requestStatusTable.ExecuteQuery(query).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequestStatus", accountID,
                    LogPriority.Error.ToString(), ModuleType.Request.ToString(),
                    LogType.Exception.ToString(), new string[] { });
            }
            return lstRequestStatus;
        }

        /// <summary>
        /// To get Requests By Counterparty
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="counterparty"></param>
        /// <param name="userID"></param>
        /// <returns>Request Entity</returns>
        public IEnumerable<RequestEntity> GetRequestsByCounterparty(string accountID, string counterparty, string userID)
        {
            IEnumerable<RequestEntity> lstReqEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable requestTable = objTableStorage.GetTableReference("Requests");
                requestTable.CreateIfNotExists();

                // Only the account partition is filtered by the service; the recycle bin, draft
                // and counterparty checks run in memory over every request row of the account.
                string qryFltrStatus = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                TableQuery<RequestEntity> queryStatus = new TableQuery<RequestEntity>().Where(qryFltrStatus);
                lstReqEntity = requestTable.ExecuteQuery(queryStatus);
                // These filters run lazily, when the caller enumerates the result. A row with a
                // null Counterparty, or a null counterparty argument, matches nothing.
                // Counterparty is matched as a substring and is case sensitive.
                lstReqEntity = lstReqEntity.Where(req => req.InRecycleBin != "Yes" && req.IsDraft != "Yes"
                    && req.Counterparty != null && counterparty != null && req.Counterparty.Contains(counterparty));

                //Get Requests that are accessible to the user and create a list
                if (!String.IsNullOrEmpty(userID))
                {
                    // Runs only when a userID is given; with a null or empty userID the permission
                    // step is skipped and every matching request is returned.
                    var lstRequestWithPermission = GetRequestsByPermission(accountID, userID, lstReqEntity);
                    //Assigning permitted data to the original Request data.
                    lstReqEntity = lstRequestWithPermission;
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Errors raised only later, when the caller enumerates the lazy filters, are not
                // caught here.
                objErrorLog.LogError(ex, "RequestManager : GetRequestsByCounterparty", accountID,
                    LogPriority.Error.ToString(), ModuleType.Request.ToString(),
                    LogType.Exception.ToString(), new string[] { counterparty, userID }); ;
            }
            return lstReqEntity;
        }

        /// <summary>
        /// To Get Request Types
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns>RequestTypesEntity</returns>
        public IEnumerable<RequestTypesEntity> GetRequestTypes(string accountID)
        {
            IEnumerable<RequestTypesEntity> lstReqTypes = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable requestTypesTable = objTableStorage.GetTableReference("RequestTypes");
                requestTypesTable.CreateIfNotExists();

                string qryFltr = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                TableQuery<RequestTypesEntity> query = new TableQuery<RequestTypesEntity>().Where(qryFltr);

                // ToList runs the query inside the try; the OrderBy and Select that follow are
                // lazy and run again on each enumeration by the caller.
                lstReqTypes = requestTypesTable.ExecuteQuery(query).ToList();
                // Sorted by RequestType with the default string comparer, so rows with equal types
                // keep their query order.
                lstReqTypes = lstReqTypes.OrderBy(a => a.RequestType);
                lstReqTypes = lstReqTypes.Select(c =>
                {
                    // Metadata is decoded from the UTF-8 bytes in MetadataInBytes, or set to ""
                    // when they are null. The assignment changes the listed entity objects
                    // themselves, so each enumeration decodes again onto the same instances.
                    c.Metadata = c.MetadataInBytes !=null ? System.Text.Encoding.UTF8.GetString(c.MetadataInBytes):"";
                    return c;
                });
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logged under the Settings module, not Request, with no extra context values.
                objErrorLog.LogError(ex, "RequestManager : GetRequestTypes", accountID,
                    LogPriority.Error.ToString(), ModuleType.Settings.ToString(),
                    LogType.Exception.ToString(), new string[] { });
            }
            return lstReqTypes;
        }

        /// <summary>
        /// To Get All Request Types
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns>RequestTypesEntity</returns>
        public IEnumerable<RequestTypesEntity> GetRequestTypesAll(string accountID)
        {
            // Runs the same query, sort and Metadata decoding as GetRequestTypes; only the method
            // name written to the error log differs.
            IEnumerable<RequestTypesEntity> lstReqTypes = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable requestTypesTable = objTableStorage.GetTableReference("RequestTypes");
                requestTypesTable.CreateIfNotExists();

                string qryFltr = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                TableQuery<RequestTypesEntity> query = new TableQuery<RequestTypesEntity>().Where(qryFltr);

                lstReqTypes = requestTypesTable.ExecuteQuery(query).ToList();
                lstReqTypes = lstReqTypes.OrderBy(a => a.RequestType);
                lstReqTypes = lstReqTypes.Select(c =>
                {
                    // Decoding happens lazily when enumerated, so a decode error would reach the
                    // caller rather than this catch.
                    c.Metadata = c.MetadataInBytes != null ? System.Text.Encoding.UTF8.GetString(c.MetadataInBytes) : "";
                    return c;
                });
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "RequestManager : GetRequestTypesAll", accountID,
                    LogPriority.Error.ToString(), ModuleType.Settings.ToString(),
                    LogType.Exception.ToString(), new string[] { });
            }
            return lstReqTypes;
        }
    }
}
