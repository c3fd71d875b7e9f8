/*
 * Defines two Azure Table entity shapes with identical error-log columns. TableEntity supplies
 * PartitionKey, RowKey and Timestamp, and each public read-write property is stored as a column of
 * the same name.
 */
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.ErrorLogManager
{
    /// <summary>
    /// Row type that eContracts365ErrorLog reads from and writes to the ErrorLogs table, where
    /// PartitionKey carries the tenant ID.
    /// </summary>
    public class ErrorLogsEntity : TableEntity
    {
        public string TableName { get; set; }
        public string ErrorType { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }

        public string ErrorStackTrace { get; set; }
        public string Location { get; set; }
        public bool Status { get; set; }
        public string Description { get; set; }
        public string ErrorPriority { get; set; }
        public string LogType { get; set; }
    }
    public class ErrorLogsEntity123 : TableEntity
    {
        /// <summary>
        /// Presets cache-related text and empty strings, so a new instance has every column filled
        /// except its keys and ErrorStackTrace, which stays null.
        /// </summary>
        public ErrorLogsEntity123()
        {
            TableName= "Cache";
            ErrorType= "CacheError";
            ErrorCode  = "CacheCode";
            ErrorMessage = "";
            Location = "CachLocation";
            Status = false;
            Description = "";
            ErrorPriority = "";
            LogType = "";

        }
        public string TableName { get; set; }
        public string ErrorType { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }

        public string ErrorStackTrace { get; set; }
        public string Location { get; set; }
        public bool Status { get; set; }
        public string Description { get; set; }
        public string ErrorPriority { get; set; }
        public string LogType { get; set; }
    }
}
