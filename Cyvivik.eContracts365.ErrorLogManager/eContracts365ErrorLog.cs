/*
 * Writes and reads tenant-scoped log rows in Azure Table storage through a TableStorageHandler,
 * with the tenant ID as PartitionKey and a handler-generated RowKey. Most write methods fill the
 * single ErrorLogsEntity field and execute it against the ErrorLogs table, creating the table
 * first if needed, so any field a method does not set keeps the value an earlier call left.
 * Failures cascade: the other methods hand their exception to the long LogError overload. A
 * failure there goes to LogErrorWithoutStackTrace, whose failure goes to LogError123, which
 * swallows its own. Read methods page through results with continuation tokens and return whatever
 * they gathered, even when a call fails.
 */
using Cyvivik.eContracts365.StorageHandler;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Cyvivik.eContracts365.ErrorLogManager
{
    public class eContracts365ErrorLog
    {
        /// <summary>
        /// Created in the constructor; the read, save and delete methods still recreate it if it is
        /// null.
        /// </summary>
        TableStorageHandler tbl;
        /// <summary>
        /// One entity object reused by each error and success write on this instance; every write
        /// overwrites its keys and only some columns, so calls on one instance share and overwrite
        /// the same object.
        /// </summary>
        ErrorLogsEntity errorLogsEntity;

        public eContracts365ErrorLog()
        {
            tbl = new TableStorageHandler();
            errorLogsEntity = new ErrorLogsEntity();
        }

        /// <summary>
        /// Records a failure with a numeric-text code. For a StorageException (exact type, not
        /// subclasses) it uses the service's extended error code and message when present, else
        /// 1001 with the exception message; any other exception gets 1002. Status, Description,
        /// ErrorPriority, LogType and ErrorStackTrace are left as earlier calls set them.
        /// </summary>
        public void LogError(Exception exception, string location, string tenantID, string tableName)
        {
            try
            {
                string errorCode = "";
                string eMessage = "";
                Type ex = exception.GetType();
                string errorType = ex.Name;

                if (ex == typeof(Microsoft.WindowsAzure.Storage.StorageException))
                {
                    errorType = "StorageException";
                    StorageException storageException = (StorageException)exception;
                    RequestResult result = storageException.RequestInformation;
                    StorageExtendedErrorInformation extendedInfo = result.ExtendedErrorInformation;

                    // The service sent no extended error details, so the exception's own message
                    // is used.
                    if (extendedInfo == null)
                    {
                        errorCode = "1001";
                        eMessage = storageException.Message;
                    }
                    else
                    {
                        errorCode = extendedInfo.ErrorCode;
                        eMessage = extendedInfo.ErrorMessage;
                    }
                }
                else
                {
                    errorType = "Exception";
                    errorCode = "1002";
                    eMessage = exception.Message;
                }

                errorLogsEntity.PartitionKey = tenantID;
                errorLogsEntity.RowKey = tbl.GenerateRowKey();
                errorLogsEntity.TableName = tableName;
                errorLogsEntity.ErrorType = errorType;
                errorLogsEntity.ErrorCode = errorCode;
                errorLogsEntity.ErrorMessage = eMessage;
                errorLogsEntity.Location = location;

                CloudTable errorLogTable = tbl.GetTableReference("ErrorLogs");
                // CreateIfNotExists runs on every write, so the first log written to a new account
                // creates the ErrorLogs table.
                errorLogTable.CreateIfNotExists();

                // InsertOrReplace overwrites any row with the same keys instead of failing.
                TableOperation insertOperation = TableOperation.InsertOrReplace(errorLogsEntity);
                errorLogTable.Execute(insertOperation);
            }
            catch (Exception ex)
            {
                // A failure here is logged through the long overload, with the original location
                // and tableName joined into Description; e.g. location "Save" and tableName
                // "Contracts" give "Save;Contracts".
                LogError(ex, "eContracts365ErrorLog : LogError", tenantID, LogPriority.Error.ToString(), ModuleType.Contracts.ToString(), LogType.Application.ToString(), location, tableName);
            }
        }


        /// <summary>
        /// Records a message string rather than an exception: the text is stored as ErrorMessage
        /// with ErrorCode "CacheContract", and the row is keyed and written as in LogError.
        /// </summary>
        public void LogError1(string exception, string location, string tenantID, string tableName)
        {
            try
            {
                string errorCode = "";
                string eMessage = "";
                Type ex = exception.GetType();
                string errorType = ex.Name;

                if (ex == typeof(Microsoft.WindowsAzure.Storage.StorageException))
                {
                    errorType = "StorageException";
                    errorCode = "CacheContract";
                    eMessage  = exception;
                   
                }
                else
                {
                    errorType = "Exception";
                    errorCode = "CacheContract";
                    eMessage = exception;
                    
                }

                errorLogsEntity.PartitionKey = tenantID;
                errorLogsEntity.RowKey = tbl.GenerateRowKey();
                errorLogsEntity.TableName = tableName;
                errorLogsEntity.ErrorType = errorType;
                errorLogsEntity.ErrorCode = errorCode;
                errorLogsEntity.ErrorMessage = eMessage;
                errorLogsEntity.Location = location;

                CloudTable errorLogTable = tbl.GetTableReference("ErrorLogs");
                errorLogTable.CreateIfNotExists();

                TableOperation insertOperation = TableOperation.InsertOrReplace(errorLogsEntity);
                errorLogTable.Execute(insertOperation);
            }
            catch (Exception ex)
            {
                LogError(ex, "eContracts365ErrorLog : LogError1", tenantID, LogPriority.Error.ToString(), ModuleType.Contracts.ToString(), LogType.Application.ToString(), location, tableName);

                
            }
        }
        /// <summary>
        /// Records a success row: ErrorType "Success", ErrorCode "1" and Status true, with the
        /// message stored as both ErrorMessage and TableName.
        /// </summary>
        public void LogFinally(string location, string tenantID, string message)
        {
            try
            {
               
                errorLogsEntity.PartitionKey = tenantID;
                errorLogsEntity.RowKey = tbl.GenerateRowKey();
                errorLogsEntity.TableName = message;
                errorLogsEntity.ErrorType = "Success";
                errorLogsEntity.ErrorCode = "1";
                errorLogsEntity.ErrorMessage = message;
                errorLogsEntity.Location = location;
                errorLogsEntity.Status = true;

                CloudTable errorLogTable = tbl.GetTableReference("ErrorLogs");
                errorLogTable.CreateIfNotExists();

                // Insert, unlike InsertOrReplace, fails if a row with the same PartitionKey and
                // RowKey already exists, which sends the call into the catch below.
                TableOperation insertOperation = TableOperation.Insert(errorLogsEntity);
                errorLogTable.Execute(insertOperation);
            }
            catch (Exception ex)
            {
                LogError(ex, "eContracts365ErrorLog : LogFinally", tenantID, LogPriority.Error.ToString(), ModuleType.Contracts.ToString(), LogType.Application.ToString(), location, message);
            }
        }

        /// <summary>
        /// Main failure logger. errorPriority, errorCode and logType are member names of
        /// LogPriority, ModuleType and LogType, stored as the member's integer value in text, or as
        /// empty text when they do not parse. paramDescription is joined with ';' into Description,
        /// ErrorType is always "Fail" and Status is false. If anything throws, including building
        /// the stack trace, the same arguments go to LogErrorWithoutStackTrace.
        /// </summary>
        public void LogError(Exception exception, string location, string tenantID, string errorPriority, string errorCode, string logType, params string[] paramDescription)
        {
            try
            {
                string eMessage = "";
                Type ex = exception.GetType();
                LogPriority logPriority = new LogPriority();
                LogType type = new LogType();
                ModuleType moduleType = new ModuleType();
                // Value for the LogType column; e.g. "Application" becomes that member's number as
                // text, and a StorageException then appends ":StorageException".
                string errorType = (Enum.TryParse(logType, out type)) ? ((int)type).ToString() : "";

                if (ex == typeof(Microsoft.WindowsAzure.Storage.StorageException))
                {
                    errorType += ":StorageException";
                    StorageException storageException = (StorageException)exception;
                    RequestResult result = storageException.RequestInformation;
                    StorageExtendedErrorInformation extendedInfo = result.ExtendedErrorInformation;

                    if (extendedInfo == null)
                    {
                        eMessage = storageException.Message;                        
                        // The trace combines the exception's frames with caller frames from the
                        // current call stack; see GetErrorStackTrace.
                        errorLogsEntity.ErrorStackTrace = GetErrorStackTrace(exception, Environment.StackTrace);
                    }
                    else
                    {
                        eMessage = extendedInfo.ErrorMessage;
                        // With extended details present, the trace is left empty.
                        errorLogsEntity.ErrorStackTrace = "";
                    }
                }
                else
                {
                    eMessage = exception.Message;
                    errorLogsEntity.ErrorStackTrace = GetErrorStackTrace(exception, Environment.StackTrace);
                }
                




                errorLogsEntity.PartitionKey = tenantID;
                errorLogsEntity.RowKey = tbl.GenerateRowKey();
                errorLogsEntity.ErrorType = "Fail";
                errorLogsEntity.LogType = errorType;
                // Enum.TryParse also accepts numeric text, so a string of digits parses even when
                // no member has that value.
                bool isPriority = Enum.TryParse(errorPriority, out logPriority);
                errorLogsEntity.ErrorPriority = isPriority ? ((int)logPriority).ToString() : "";
                bool isModuleType = Enum.TryParse(errorCode, out moduleType);
                errorLogsEntity.ErrorCode = isModuleType ? ((int)moduleType).ToString() : "";
                errorLogsEntity.ErrorMessage = eMessage;
                errorLogsEntity.Location = location;
                errorLogsEntity.Status = false;
                // With no extra arguments, string.Join gives an empty Description.
                errorLogsEntity.Description = string.Join(";",paramDescription);

                CloudTable errorLogTable = tbl.GetTableReference("ErrorLogs");
                errorLogTable.CreateIfNotExists();

                TableOperation insertOperation = TableOperation.Insert(errorLogsEntity);
                errorLogTable.Execute(insertOperation);
            }
            catch (Exception)
            {
                // Retries the same record with an empty stack trace, so a failure while building
                // the trace still leaves a row.
                LogErrorWithoutStackTrace(exception, location, tenantID, errorPriority, errorCode, logType, paramDescription);
            }
        }

        /// <summary>
        /// Fallback copy of the long LogError that writes an empty ErrorStackTrace. Its own failure
        /// is reduced to LogError123, with only the exception message and the location prefixed by
        /// "LogErrorWithoutStackTrace:".
        /// </summary>
        public void LogErrorWithoutStackTrace(Exception exception, string location, string tenantID, string errorPriority, string errorCode, string logType, params string[] paramDescription)
        {
            try
            {
                string eMessage = "";
                Type ex = exception.GetType();
                LogPriority logPriority = new LogPriority();
                LogType type = new LogType();
                ModuleType moduleType = new ModuleType();
                string errorType = (Enum.TryParse(logType, out type)) ? ((int)type).ToString() : "";

                if (ex == typeof(Microsoft.WindowsAzure.Storage.StorageException))
                {
                    errorType += ":StorageException";
                    StorageException storageException = (StorageException)exception;
                    RequestResult result = storageException.RequestInformation;
                    StorageExtendedErrorInformation extendedInfo = result.ExtendedErrorInformation;

                    if (extendedInfo == null)
                    {
                        eMessage = storageException.Message;
                        errorLogsEntity.ErrorStackTrace = "";
                    }
                    else
                    {
                        eMessage = extendedInfo.ErrorMessage;
                        errorLogsEntity.ErrorStackTrace = "";
                    }
                }
                else
                {
                    eMessage = exception.Message;
                    errorLogsEntity.ErrorStackTrace = "";
                }
                




                errorLogsEntity.PartitionKey = tenantID;
                errorLogsEntity.RowKey = tbl.GenerateRowKey();
                errorLogsEntity.ErrorType = "Fail";
                errorLogsEntity.LogType = errorType;
                bool isPriority = Enum.TryParse(errorPriority, out logPriority);
                errorLogsEntity.ErrorPriority = isPriority ? ((int)logPriority).ToString() : "";
                bool isModuleType = Enum.TryParse(errorCode, out moduleType);
                errorLogsEntity.ErrorCode = isModuleType ? ((int)moduleType).ToString() : "";
                errorLogsEntity.ErrorMessage = eMessage;
                errorLogsEntity.Location = location;
                errorLogsEntity.Status = false;
                errorLogsEntity.Description = string.Join(";", paramDescription);

                CloudTable errorLogTable = tbl.GetTableReference("ErrorLogs");
                errorLogTable.CreateIfNotExists();

                TableOperation insertOperation = TableOperation.Insert(errorLogsEntity);
                errorLogTable.Execute(insertOperation);
            }
            catch (Exception ex)
            {
                LogError123("LogErrorWithoutStackTrace:"+location, tenantID, ex.Message);
            }
        }
        /// <summary>
        /// Separate entity for LogError123, so the last fallback does not depend on the shared
        /// errorLogsEntity; only its keys and ErrorMessage are ever set.
        /// </summary>
        ErrorLogsEntity errorLogsEntity123 = new ErrorLogsEntity();
        /// <summary>
        /// Minimal record holding only the key and message: the last step of the chain, so its own
        /// failure is dropped (re-entering the long LogError came back here without end, e.g. for a
        /// null tenant, and the request never answered).
        /// </summary>
        public void LogError123( string location, string tenantID, string Erormsg)
        {
            try
            {
                
                errorLogsEntity123.PartitionKey = tenantID;
                errorLogsEntity123.RowKey = tbl.GenerateRowKey();
                errorLogsEntity123.ErrorMessage = Erormsg;
                

                CloudTable errorLogTable = tbl.GetTableReference("ErrorLogs");
                errorLogTable.CreateIfNotExists();

                // InsertOrReplace, so a RowKey clash overwrites the row rather than failing.
                TableOperation insertOperation = TableOperation.InsertOrReplace(errorLogsEntity123);
                errorLogTable.Execute(insertOperation);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Success row using the same enum parsing as the long LogError; it clears ErrorStackTrace
        /// but keeps Description from earlier calls. On failure the original location is passed on
        /// as the first Description part, followed by an empty one, giving "location;".
        /// </summary>
        public void LogFinally(string location, string tenantID, string message, string errorPriority, string errorCode, string logType)
        {
            try
            {
                LogPriority logPriority = new LogPriority();
                LogType type = new LogType();
                ModuleType moduleType = new ModuleType();

                errorLogsEntity.PartitionKey = tenantID;
                errorLogsEntity.RowKey = tbl.GenerateRowKey();
                errorLogsEntity.ErrorType = "Success";
                errorLogsEntity.ErrorStackTrace = "";
                bool isPriority = Enum.TryParse(errorPriority, out logPriority);
                errorLogsEntity.ErrorPriority = isPriority ? ((int)logPriority).ToString() : "";
                bool isType = Enum.TryParse(logType, out type);
                errorLogsEntity.LogType = isType ? ((int)type).ToString() : "";
                bool isModuleType = Enum.TryParse(errorCode, out moduleType);
                errorLogsEntity.ErrorCode = isModuleType ? ((int)moduleType).ToString() : "";
                errorLogsEntity.ErrorMessage = message;
                errorLogsEntity.Location = location;
                errorLogsEntity.Status = true;

                CloudTable errorLogTable = tbl.GetTableReference("ErrorLogs");
                errorLogTable.CreateIfNotExists();

                TableOperation insertOperation = TableOperation.Insert(errorLogsEntity);
                errorLogTable.Execute(insertOperation);
            }
            catch (Exception ex)
            {
                LogError(ex, "eContracts365ErrorLog : LogError", tenantID, LogPriority.Error.ToString(), ModuleType.Contracts.ToString(), LogType.Application.ToString(), location, "");
            }
        }

        /// <summary>
        /// Returns every ErrorLogs row for the tenant, fetched page by page until no continuation
        /// token remains.
        /// </summary>
        public IEnumerable<ErrorLogsEntity> GetErrorLogs(string tenantID)
        {
            List<ErrorLogsEntity> list = new List<ErrorLogsEntity>();
            try
            { 
                TableContinuationToken token = null;
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                CloudTable errorLogTable = tbl.GetTableReference("ErrorLogs");
                errorLogTable.CreateIfNotExists();               

                // Create the table query.
                TableQuerySegment<ErrorLogsEntity> resultSet=null;
                do
                {
                    TableQuery<ErrorLogsEntity> query =
                    new TableQuery<ErrorLogsEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID));

                    resultSet = errorLogTable.ExecuteQuerySegmented(query, token);
                    
                    // Each page is sorted before it is appended, so rows are in Timestamp order
                    // within a page but pages stay in the order the service returned them.
                    list.AddRange(resultSet.Results.ToList().OrderBy(a => a.Timestamp));

                    // A null token means the last page has been read.
                    token = resultSet.ContinuationToken;

                } while (token != null);
            }
            catch (Exception ex)
            {
                // On failure the rows read so far are still returned.
                LogError(ex, "eContracts365ErrorLog : GetErrorLogs", tenantID, LogPriority.Error.ToString(), ModuleType.Contracts.ToString(), LogType.Application.ToString());
            }

            return list;
        }


        /// <summary>
        /// The same paged read, with optional equality filters on LogType and ErrorPriority; an
        /// empty value or "0" skips a filter. Filter values must match the stored text exactly, so
        /// type "1" finds rows whose LogType is "1" but not "1:StorageException".
        /// </summary>
        public IEnumerable<ErrorLogsEntity> GetFilterErrorLogs(string tenantID, string type, string priority)
        {
            List<ErrorLogsEntity> list = new List<ErrorLogsEntity>();
            try
            {
                TableContinuationToken toke = null;
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                CloudTable errorLogTable = tbl.GetTableReference("ErrorLogs");
                errorLogTable.CreateIfNotExists();

                    // Create the table query.
                    var partitionKey = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);
                    if (!string.IsNullOrEmpty(type) && type != "0")
                    {
                        partitionKey = TableQuery.CombineFilters(partitionKey, TableOperators.And, TableQuery.GenerateFilterCondition("LogType", QueryComparisons.Equal, type));
                    }
                    if (!string.IsNullOrEmpty(priority) && priority != "0")
                    {
                        partitionKey = TableQuery.CombineFilters(partitionKey, TableOperators.And, TableQuery.GenerateFilterCondition("ErrorPriority", QueryComparisons.Equal, priority));
                    }
                    do
                    {
                        // The combined filter string is reused for every page, together with the
                        // latest token.
                        TableQuerySegment<ErrorLogsEntity> resultSet = errorLogTable.ExecuteQuerySegmented(new TableQuery<ErrorLogsEntity>().Where(partitionKey), toke);

                        // Results are appended unsorted.
                        list.AddRange(resultSet.Results.ToList());

                        toke = resultSet.ContinuationToken;
                    } while (toke != null);
            }
            catch (Exception ex)
            {
                // The type and priority arguments go into Description of the failure row.
                LogError(ex, "eContracts365ErrorLog : GetFilterErrorLogs", tenantID, LogPriority.Error.ToString(), ModuleType.Contracts.ToString(), LogType.Application.ToString(), type, priority);

            }
            return list;
        }

        /// <summary>
        /// Paged read of the tenant's event-log file rows from the EventLogsFileEntity table, each
        /// page sorted by Timestamp as in GetErrorLogs.
        /// </summary>
        public IEnumerable<EventLogsFileEntity> GetEventLogsFile(string tenantID)
        {
            List<EventLogsFileEntity> list = new List<EventLogsFileEntity>();
            try
            {
                TableContinuationToken token = null;
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                CloudTable eventLogsTable = tbl.GetTableReference("EventLogsFileEntity");
                eventLogsTable.CreateIfNotExists();

                TableQuerySegment<EventLogsFileEntity> resultSet = null;
                do
                {
                    TableQuery<EventLogsFileEntity> query =
                    new TableQuery<EventLogsFileEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID));

                    resultSet = eventLogsTable.ExecuteQuerySegmented(query, token);

                    list.AddRange(resultSet.Results.ToList().OrderBy(a => a.Timestamp));

                    token = resultSet.ContinuationToken;

                } while (token != null);

                return list;
            }
            catch (Exception ex)
            {
                // The failure is logged and the rows gathered so far are returned.
                LogError(ex, "eContracts365ErrorLog : GetEventLogsFile", tenantID, LogPriority.Error.ToString(), ModuleType.Contracts.ToString(), LogType.Application.ToString());
            }
            return list;
        }

        /// <summary>
        /// Saves a file name and URL as a new row for the tenant. Returns true once the handler's
        /// Insert returns, or false after logging the failure at Critical priority with the name
        /// and URL as Description.
        /// </summary>
        public bool SaveeventLogFile(string tenantID,string fileName, string fileURL)
        {
            try
            {
                EventLogsFileEntity logsFileEntity = new EventLogsFileEntity();
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                logsFileEntity.PartitionKey = tenantID;
                logsFileEntity.RowKey = tbl.GenerateRowKey();
                logsFileEntity.FileName = fileName;
                logsFileEntity.FileUrl = fileURL;
                tbl.Insert("EventLogsFileEntity", logsFileEntity, true);
                return true;
            }
            catch (Exception ex)
            {
                LogError(ex, "eContracts365ErrorLog : SaveeventLogFile", tenantID, LogPriority.Critical.ToString(), ModuleType.Contracts.ToString(), LogType.Application.ToString(), fileName, fileURL);
                return false;
            }
        }

        /// <summary>
        /// Passes the given entities to the handler's bulk delete on ErrorLogs; a failure is logged
        /// under an empty tenant partition key and yields false.
        /// </summary>
        public bool Delete500Errorlogs(IEnumerable<ErrorLogsEntity> eventErrorlogs)
        {
            try
            {
                if (tbl == null)
                {
                    tbl = new TableStorageHandler();
                }
                tbl.DeleteBulk("ErrorLogs", eventErrorlogs, true);
                return true;
            }
            catch (Exception ex)
            {
                LogError(ex, "eContracts365ErrorLog : Delete500Errorlogs", "", LogPriority.Critical.ToString(), ModuleType.Contracts.ToString(), LogType.Application.ToString());
                return false;
            }
        }

/// <summary>
/// Builds the result from the exception message, a newline, the exception's own frames and then the
/// filtered caller frames from environmentStackTrace, one per line.
/// </summary>
public string GetErrorStackTrace(Exception exception, string environmentStackTrace)
{
var userStackTrace = GetUserStackTraceLines(environmentStackTrace);
// Drops the first matching frame, the one nearest where the caller took the trace. If no line
// matched, RemoveAt throws ArgumentOutOfRangeException, which the long LogError catches before
// falling back.
userStackTrace.RemoveAt(0);

// exception.StackTrace is null for an exception that was never thrown, and splitting it then
// throws, with the same fallback.
var exceptionStackTrace = GetStackTraceLines(exception.StackTrace);
exceptionStackTrace.AddRange(userStackTrace);

var combinedStackTraceLines = String.Join(Environment.NewLine, exceptionStackTrace);
// Example: message "Timeout" with exception frames A and B and caller frame C gives "Timeout", A,
// B and C on separate lines.
var errorMessageWithStackTrace = exception.Message + Environment.NewLine + combinedStackTraceLines;
return errorMessageWithStackTrace;
}
 
    public List<string> GetStackTraceLines(string stackTrace)
{
// Splits on Environment.NewLine and keeps empty entries, so a trailing newline yields a final
// empty line.
var linesOfStackTrace = stackTrace.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
return linesOfStackTrace.ToList();
}
 
    public List<string> GetUserStackTraceLines(string fullStackTrace)
{
// These are just some examples, it won't match everything.
List<string> userTraceLines = new List<string>();
// Keeps only frames of the form "method(args) in path:line N", meaning frames that carry
// source-file information; frames without it are skipped.
Regex regEx = new Regex(@"([^\)]*\)) in (.*):line (\d)*$");
 
        var listOfStackTraceLines = GetStackTraceLines(fullStackTrace);
foreach (var stackTraceLine in listOfStackTraceLines)
{
if (!regEx.IsMatch(stackTraceLine))
continue;
 
            userTraceLines.Add(stackTraceLine);
}
return userTraceLines;
}
 
    }
}
