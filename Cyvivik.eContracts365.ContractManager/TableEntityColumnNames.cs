namespace Cyvivik.eContracts365.ContractManager
{
    /// <summary>
    /// Names of the columns the contract code filters on by enum (TableEntityColumnNames.UserName.ToString() is "UserName").
    /// </summary>
    public enum TableEntityColumnNames
    {
        PartitionKey,
        UserName,
        LegalEntityName
    }
}
