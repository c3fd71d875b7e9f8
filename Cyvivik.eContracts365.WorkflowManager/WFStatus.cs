namespace Cyvivik.eContracts365.WorkflowManager
{
    /// <summary>
    /// Workflow statuses as stored in WorkflowEntity.Status.
    /// </summary>
    public enum WFStatus
    {
        Stopped,
        Approved,
        Cancelled,
        Completed
    }
}
