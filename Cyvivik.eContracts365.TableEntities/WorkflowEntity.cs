/*
 * Defines the stored rows and plain objects for workflows: a workflow run tied to an object and
 * its parent, its stages, the tasks within stages, a history log, workflow settings, saved
 * workflow configurations and routing rules. Rows refer to each other only through string and int
 * columns such as WorkflowID and StageID; nothing here enforces those links. Workflow and
 * WorkflowStage are plain objects that carry a workflow definition with its stages as an array,
 * and RunningWorkflowStage adds a Status to a stage. Yes/No switches are strings, and several of
 * them start as "No".
 */
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// One workflow run. The Object fields describe the item the workflow runs on, and the Par
    /// fields describe that item's parent; the titles and statuses are text held in this row.
    /// </summary>
    public class WorkflowEntity : TableEntity
    {
        public WorkflowEntity()
        {
            ParObject = "";
            ParObjectID = "";
            ParObjectStatus = "";
            Object = "";
            ObjectID = "";
            ObjectTitle = "";
            ObjectStatus = "";
            WorkflowTitle = "";
            WorkflowType = "";
            CCs = "";
            Notes = "";
            DurationPerTask = "";
            Status = "";
            Initiator = "";
            StopIfRejectedByAnyParticipant = "";
            StopIfItemModified = "";
            ContractArea = "";
            BusinessArea = "";
            BusinessAreaPath = "";
            AutoUpdateStatus = "";
            Participants = "";
            SendSummary = "";
            TaskRouting = "";
            // These three flags start as "No" rather than empty, so a check for "Yes" treats a new
            // workflow as not configured, and a check for "No" also matches it.
            IsApprovalSheetConfigured = "No";
            ContractApprovalSheetName = "";
            IsSummaryDisplayedInWorkflow = "No";
            IsSummaryTempInWorkflow = "No";
            SummaryTempDetails = "";
            SummaryAdditionalDocs = "";
        }

        public string Object { get; set; }
        public string ObjectID { get; set; }
        public string ObjectTitle { get; set; }
        public string ObjectStatus { get; set; }

        public string ParObject { get; set; }
        public string ParObjectID { get; set; }
        public string ParObjectStatus { get; set; }

        public string WorkflowTitle { get; set; }
        public string WorkflowType { get; set; }
        public string CCs { get; set; }
        public string Notes { get; set; }
        public string DurationPerTask { get; set; }
        /// <summary>
        /// Nullable, so a run that has not started or finished holds null rather than a placeholder
        /// date.
        /// </summary>
        public System.DateTime? StartDate { get; set; }
        public System.DateTime? CompletedDate { get; set; }
        public string Status { get; set; }
        public string Initiator { get; set; }
        public string StopIfRejectedByAnyParticipant { get; set; }
        public string StopIfItemModified { get; set; }
        public string ContractArea { get; set; }
        public string BusinessArea { get; set; }
        public string BusinessAreaPath { get; set; }
        public string AutoUpdateStatus { get; set; }
        public string Participants { get; set; }
        public string SendSummary { get; set; }
        public string TaskRouting { get; set; }

        public string IsSummaryDisplayedInWorkflow { get; set; }

        public string ContractApprovalSheetName { get; set; }

        public string IsSummaryTempInWorkflow { get; set; }

        /// <summary>
        /// Each summary has both a byte array and a string column. The constructor sets only the
        /// string, so the byte array starts null.
        /// </summary>
        public byte[] SummaryTempDetailsInBytes { get; set; }
        public string SummaryTempDetails { get; set; }

        public byte[] SummaryAdditionalDocsInBytes { get; set; }
        public string SummaryAdditionalDocs { get; set; }

        public string IsApprovalSheetConfigured { get; set; }
    }

    /// <summary>
    /// One stage of a workflow, linked by the WorkflowID string. StageID is an int that starts at
    /// 0, while Order is a separate string value.
    /// </summary>
    public class WorkflowStageEntity : TableEntity
    {
        public WorkflowStageEntity()
        {
            WorkflowID = "";
            StageID = 0;
            StageTitle = "";
            Participants = "";
            Order = "";
            Status = "";
            Initiator = "";
            StopIfRejectedByAnyParticipant = "";
            StopIfItemModified = "";
        }

        public string WorkflowID { get; set; }
        public int StageID { get; set; }
        public string StageTitle { get; set; }
        public string Participants { get; set; }
        public string Order { get; set; }
        public string Status { get; set; }
        public System.DateTime? StartDate { get; set; }
        public System.DateTime? CompletedDate { get; set; }
        public string Initiator { get; set; }
        public string StopIfRejectedByAnyParticipant { get; set; }
        public string StopIfItemModified { get; set; }
    }

    /// <summary>
    /// A task within a stage, tied to its workflow by WorkflowID and to its stage by StageID. The
    /// ChangeReq, Reassign and Escalated pairs each hold a task ID and a "By" string.
    /// </summary>
    public class WorkflowTaskEntity : TableEntity
    {
        public WorkflowTaskEntity()
        {
            WorkflowID = "";
            StageID = 0;
            TaskTitle = "";
            AssignTo = "";
            Notes = "";
            TaskType = "";
            Status = "";
            Comment = "";
            Initiator = "";
            ChangeReqTaskID = "";
            ChangeReqBy = "";
            ReassignTaskID = "";
            ReassignTaskBy = "";
            ContractArea = "";
            BusinessArea = "";
            BusinessAreaPath = "";
            // UserViewed starts as "No", while GetAlertAfterReassign starts empty.
            UserViewed = "No";
            GetAlertAfterReassign = "";
            EscalatedTaskID = "";
            EscalatedTaskBy = "";
        }

        public string WorkflowID { get; set; }
        public int StageID { get; set; }
        public string TaskTitle { get; set; }
        public string AssignTo { get; set; }
        public string Notes { get; set; }
        public string TaskType { get; set; }
        public string Status { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// All four dates are nullable and start null.
        /// </summary>
        public System.DateTime? StartDate { get; set; }
        public System.DateTime? DueDate { get; set; }
        public System.DateTime? DelayAlertSentDate { get; set; }
        public System.DateTime? CompletedDate { get; set; }
        public string Initiator { get; set; }
        public string ChangeReqTaskID { get; set; }
        public string ChangeReqBy { get; set; }
        public string ReassignTaskID { get; set; }
        public string ReassignTaskBy { get; set; }
        /// <summary>
        /// Not set by the constructor, so it starts null while the other ID strings start empty.
        /// </summary>
        public string DelegatedTaskID { get; set; }
        public string ContractArea { get; set; }
        public string BusinessArea { get; set; }
        public string BusinessAreaPath { get; set; }
        public string UserViewed { get; set; }
        public string GetAlertAfterReassign { get; set; }

        public string EscalatedTaskBy { get; set; }
        public string EscalatedTaskID { get; set; }
    }

    /// <summary>
    /// One log entry for a workflow. CreatedDate and ModifiedDate are nullable and start null, and
    /// User, Type and SendTo are free text.
    /// </summary>
    public class WorkflowHistoryEntity : TableEntity
    {
        public WorkflowHistoryEntity()
        {
            WorkflowID = "";
            Title = "";
            Description = "";
            User = "";
            Type = "";
            SendTo = "";
        }

        public string WorkflowID { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public System.DateTime? CreatedDate { get; set; }
        public System.DateTime? ModifiedDate { get; set; }
        public string User { get; set; }
        public string Type { get; set; }
        public string SendTo { get; set; }

    }

    /// <summary>
    /// The definition of a workflow to start, not a TableEntity. It has no constructor, so its
    /// strings and its stage array start null. It repeats most WorkflowEntity columns but has no
    /// Status, Participants, dates, Object status or Par fields, and it adds the stage array.
    /// </summary>
    public class Workflow
    {
        public string ContractArea { get; set; }
        public string BusinessArea { get; set; }
        public string BusinessAreaPath { get; set; }
        public string Object { get; set; }
        public string ObjectID { get; set; }
        public string ObjectTitle { get; set; }
        public string WorkflowTitle { get; set; }
        public string WorkflowType { get; set; }
        public string CCs { get; set; }
        public string Notes { get; set; }
        public string DurationPerTask { get; set; }
        public string Initiator { get; set; }
        public string StopIfRejectedByAnyParticipant { get; set; }
        public string StopIfItemModified { get; set; }
        public string AutoUpdateStatus { get; set; }
        /// <summary>
        /// The array elements carry the same StageID, StageTitle, Participants and Order values as
        /// WorkflowStageEntity columns.
        /// </summary>
        public WorkflowStage[] WorkflowStage { get; set; }
        public string SendSummary { get; set; }
        public string TaskRouting { get; set; }

        public string IsSummaryDisplayedInWorkflow { get; set; }

        public string ContractApprovalSheetName { get; set; }

        public string IsSummaryTempInWorkflow { get; set; }
        public byte[] SummaryTempDetailsInBytes { get; set; }
        public string SummaryTempDetails { get; set; }

        public byte[] SummaryAdditionalDocsInBytes { get; set; }
        public string SummaryAdditionalDocs { get; set; }

        public string IsApprovalSheetConfigured { get; set; }

    }

    /// <summary>
    /// Plain stage data with no constructor, so its strings start null and StageID starts at 0.
    /// </summary>
    public class WorkflowStage
    {
        public int StageID { get; set; }
        public string StageTitle { get; set; }
        public string Participants { get; set; }
        public string Order { get; set; }
    }

    /// <summary>
    /// Stage data plus a Status. Unlike WorkflowStage, its constructor sets every string to empty
    /// and StageID to 0.
    /// </summary>
    public class RunningWorkflowStage
    {
        public RunningWorkflowStage()
        {
            StageID = 0;
            StageTitle = "";
            Participants = "";
            Order = "";
            Status = "";
        }
        public int StageID { get; set; }
        public string StageTitle { get; set; }
        public string Participants { get; set; }
        public string Order { get; set; }
        public string Status { get; set; }

    }

    /// <summary>
    /// Workflow options stored as one row in which every setting is text, including those named for
    /// durations, delays and days, so readers must parse them.
    /// </summary>
    public class WorkflowSettingsEntity : TableEntity
    {
        public WorkflowSettingsEntity()
        {
            TaskDuration = "";
            TaskDelays = "";
            TaskDelaysAlertDay = "";
            TaskOutOfOffice = "";
            WorkflowRestart = "";
            WorkflowConflict = "";
            WorkflowRoutingOptions = "";
            WorkflowEnd = "";
            AlertTaskAssignment = "";
            AlertWorkflowCompletion = "";
            AlertChangeRequest = "";
            AlertNewDocumentVersion = "";
            AlertWorkflowComment = "";
            AlertRejection = "";
            // The only setting with a non-empty default: three action names separated by a
            // semicolon and a space. A reader that splits on ';' must trim each entry to get
            // "Change Request" rather than " Change Request".
            TaskCommentRequired = "Reject; Change Request; Reassign";
            AllAlertWorkflowCompletion = "";
            WorkflowAdHoc = "";
        }
        public string TaskDuration { get; set; }
        public string TaskDelays { get; set; }
        public string TaskDelaysAlertDay { get; set; }
        public string TaskOutOfOffice { get; set; }
        public string WorkflowRestart { get; set; }
        public string WorkflowConflict { get; set; }
        public string WorkflowRoutingOptions { get; set; }
        public string WorkflowEnd { get; set; }
        public string AlertTaskAssignment { get; set; }
        public string AlertWorkflowCompletion { get; set; }
        public string AlertChangeRequest { get; set; }
        public string AlertNewDocumentVersion { get; set; }
        public string AlertWorkflowComment { get; set; }
        public string AlertRejection { get; set; }
        public string TaskCommentRequired { get; set; }
        public string AllAlertWorkflowCompletion { get; set; }
        public string WorkflowAdHoc { get; set; }
    }

    /// <summary>
    /// A saved workflow setup for a contract area and business area, with three initiation columns
    /// and an IsDefault text flag.
    /// </summary>
    public class WorkflowConfigurationsEntity : TableEntity
    {
        public WorkflowConfigurationsEntity()
        {
            ContractArea = "";
            BusinessArea = "";
            WorkflowTitle = "";
            WorkflowType = "";
            Description = "";
            InitiationType = "";
            InitiationEvent = "";
            InitiationMilestone = "";
            IsDefault = "";
            CreatedBy = "";
            ModifiedBy = "";
        }
        public string ContractArea { get; set; }
        public string BusinessArea { get; set; }
        public string WorkflowTitle { get; set; }
        public string WorkflowType { get; set; }
        public string Description { get; set; }
        public string InitiationType { get; set; }
        public string InitiationEvent { get; set; }
        public string InitiationMilestone { get; set; }
        public string IsDefault { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Nullable here, unlike the non-nullable dates in WorkflowEntity's sibling setting rows,
        /// so unset values read back as null.
        /// </summary>
        public System.DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public System.DateTime? Modified { get; set; }
    }

    /// <summary>
    /// One routing rule for a workflow, linked by WorkflowID and also carrying the WorkflowTitle
    /// text. RuleID is an int that starts at 0, and the condition is kept twice, once as XML text
    /// and once as query text.
    /// </summary>
    public class WorkflowRulesEntity : TableEntity
    {
        public WorkflowRulesEntity()
        {
            WorkflowID = "";
            RuleID = 0;
            RuleName = "";
            Operator = "";
            ConditionInXML = "";
            ConditionInQuery = "";
            TaskAssignment = "";
            ParticipantsInXML = "";
            IsDefault = "";
            WorkflowTitle = "";
        }
        public string WorkflowID { get; set; }
        public int RuleID { get; set; }
        public string RuleName { get; set; }
        public string Operator { get; set; }
        public string ConditionInXML { get; set; }
        public string ConditionInQuery { get; set; }
        public string TaskAssignment { get; set; }
        /// <summary>
        /// The participants for a matching rule are held as XML in a string, next to the
        /// TaskAssignment text.
        /// </summary>
        public string ParticipantsInXML { get; set; }
        public string IsDefault { get; set; }
        public string WorkflowTitle { get; set; }
    }
}
