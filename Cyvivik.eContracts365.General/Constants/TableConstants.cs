namespace Cyvivik.eContracts365.General.Constants
{
    /// <summary>
    /// Names of the system columns of a table row, as the queries filter on them.
    /// </summary>
    public static class TableConstants
    {
        /// <summary>
        /// The column that holds the account of a row
        /// </summary>
        public const string PartitionKey = Microsoft.WindowsAzure.Storage.Table.Protocol.TableConstants.PartitionKey;
    }
}
