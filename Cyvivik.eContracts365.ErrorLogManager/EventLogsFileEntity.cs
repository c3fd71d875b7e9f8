/*
 * Table entity for a stored event-log file, holding its name and URL.
 */
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.ErrorLogManager
{
    public class EventLogsFileEntity : TableEntity
    {
        public string FileName { get; set; }
        public string FileUrl { get; set; }
    }
}
