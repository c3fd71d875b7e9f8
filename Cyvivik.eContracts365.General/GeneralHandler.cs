using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Cyvivik.eContracts365.StorageHandler;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.General
{
    /// <summary>
    /// Reads values the web application keeps in the user's session.
    /// </summary>
    public static class GeneralHandler
    {
        /// <summary>
        /// To get a value from the current session
        /// </summary>
        /// <param name="key">key is the session key</param>
        /// <returns>return the value, or null outside a web request or when the session holds none</returns>
        public static object SessionGet(string key)
        {
            if (HttpContext.Current == null || HttpContext.Current.Session == null)
            {
                return null;
            }
            return HttpContext.Current.Session[key];
        }

        /// <summary>
        /// The rows of the table whose PartitionKey is the account of the session (the table is made if missing).
        /// </summary>
        public static List<T> SessionAccountRows<T>(TableStorageHandler storage, string tableName) where T : ITableEntity, new()
        {
            CloudTable table = storage.GetTableReference(tableName);
            table.CreateIfNotExists();
            TableQuery<T> query = new TableQuery<T>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, Convert.ToString(SessionGet("AccountID"))));
            return table.ExecuteQuery(query).ToList();
        }
    }
}
