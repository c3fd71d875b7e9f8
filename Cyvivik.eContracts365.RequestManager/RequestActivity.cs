namespace Cyvivik.eContracts365.RequestManager
{
    /// <summary>
    /// One workflow activity of a request, as GetRequestActivity builds it from a Workflows row
    /// whose Object or ParObject is "Requests". Not a TableEntity: it is never stored. DueDate is
    /// the start date plus the duration per task in days.
    /// </summary>
    public class RequestActivity
    {
        public string RowKey { get; set; }
        public string WorkflowTitle { get; set; }
        public string ActivityType { get; set; }
        public string Participants { get; set; }
        public string Status { get; set; }
        public System.DateTime? Created { get; set; }
        public System.DateTime? Modified { get; set; }
        public System.DateTime? DueDate { get; set; }
        public string AutoUpdateStatus { get; set; }
    }
}
