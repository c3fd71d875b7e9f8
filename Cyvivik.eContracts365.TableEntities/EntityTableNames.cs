namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// The names of the storage tables the entities are kept in: a value's name is its table's name
    /// (EntityTableNames.Users.ToString() is "Users").
    /// </summary>
    public enum EntityTableNames
    {
        AccountSetting,
        Alerts,
        Contracts,
        DocumentCollaboration,
        Notifications,
        UserActivity,
        Users,
        ContractStatus
    }
}
