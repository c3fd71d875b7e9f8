namespace Cyvivik.eContracts365.WorkflowManager
{
    /// <summary>
    /// Names of the workflow tables in Azure Table storage.
    /// </summary>
    public enum WorkflowTables
    {
        WorkflowRules,
        WorkflowConfigurations
    }
}
