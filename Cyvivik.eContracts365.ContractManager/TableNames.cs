namespace Cyvivik.eContracts365.ContractManager
{
    /// <summary>
    /// Names of the tables the contract code reads by enum (TableNames.Users.ToString() is "Users").
    /// </summary>
    public enum TableNames
    {
        Users,
        Settings,
        LegalEntities,
        ContractNumbers
    }
}
