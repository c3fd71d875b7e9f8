namespace Cyvivik.eContracts365.General
{
    /// <summary>
    /// Names of the storage tables, as the code passes them to the table reads by name
    /// (eContracts365StorageList.Contracts.ToString() is "Contracts").
    /// </summary>
    public enum eContracts365StorageList
    {
        Contracts
    }
}
