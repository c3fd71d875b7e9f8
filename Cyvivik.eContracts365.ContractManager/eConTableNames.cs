namespace Cyvivik.eContracts365.ContractManager
{
    /// <summary>
    /// Names of the account tables the contract code reads by enum (eConTableNames.AccountSetting.ToString() is "AccountSetting").
    /// </summary>
    public enum eConTableNames
    {
        AccountSetting
    }
}
