namespace Cyvivik.eContracts365.WorkflowManager
{
    /// <summary>
    /// Names of the items a workflow can run on, as stored in WorkflowEntity.Object, and of the
    /// account settings row (AccountSetting) read through UtilityManager.
    /// </summary>
    public enum EntityType
    {
        AccountSetting,
        Contracts,
        Documents,
        Requests,
        Amendments
    }
}
