namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// Plain record, not a table row: one review workflow (Workflows) or signature
    /// (DocumentInSignature) still pending on a contract, as ReportManager.ContractPendingActivity
    /// lists them for the pending-activity filter of the pipeline report.
    /// </summary>
    public class ContractPendingActivity
    {
        public string RowKey { get; set; }
        /// <summary>"Review" or "Sign".</summary>
        public string WorkflowTitle { get; set; }
        public string ActivityType { get; set; }
        public string Status { get; set; }
        public string ParentObj { get; set; }
        public string ParentObjID { get; set; }
        public string Object { get; set; }
        public string ObjectID { get; set; }
    }
}
