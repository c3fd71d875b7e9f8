namespace Cyvivik.eContracts365.WorkflowManager
{
    /// <summary>
    /// Order of a workflow stage's tasks, as stored in WorkflowStageEntity.Order.
    /// </summary>
    public enum WFOrder
    {
        Serial
    }
}
