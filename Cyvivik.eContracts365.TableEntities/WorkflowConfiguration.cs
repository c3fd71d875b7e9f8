/*
 * Plain data shapes for a contract workflow setup: a workflow configuration holds an array of
 * rules, and each rule holds arrays of conditions and stage participants. A separate record names,
 * per contract and business area, a default workflow for five workflow kinds, and an enum lists
 * permission levels. Every property is a string with public get and set and no logic.
 */
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    public class WorkflowConfiguration
    {
        public string WorkflowID { get; set; }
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
        /// Null until assigned; holds the rules in whatever order they were filled.
        /// </summary>
        public WorkflowRule[] WorkflowRule { get; set; }


      
    }
    public class WorkflowRule
    {
       public string RuleName { get; set; }
        public string Operator { get; set; }
      public string IsDefault { get; set; }
        public string TaskAssignment { get; set; }

        public  WorkflowCondition[] WorkflowCondition { get; set; }
        public WorkflowPaticipant[] WorkflowPaticipant { get; set; }
        

    }
    public class WorkflowCondition

    {
        public string FieldName { get; set; }
        public string FieldInternalName { get; set; }
        public string FieldType { get; set; }
        public string Operator { get; set; }
        public string FieldValue { get; set; }
        public string MapFieldType { get; set; }
        public string FieldBelongsTo { get; set; } 
         
    }
    public class WorkflowPaticipant

    {
        public string StageTitle { get; set; }
        public string Participants { get; set; }
        /// <summary>
        /// Order is stored as text, so a plain string sort would put "10" before "2".
        /// </summary>
        public string Order { get; set; }

    }

    public class BusinessAreaDefaultWorkflow
    {
        public string ContractArea { get; set; }
        public string BusinessArea { get; set; }
        /// <summary>
        /// Each of these five properties names the default workflow for one kind of action in this
        /// area.
        /// </summary>
        public string ContractApproval { get; set; }
        public string DocumentReview { get; set; }
        public string ContractRenewal { get; set; }
        public string AmendmentApproval { get; set; }
        public string RequestApproval { get; set; }
    }
    /// <summary>
    /// Members take ordinals 0 to 7 in declaration order, so FullControl is 0 and Administrator is
    /// 4.
    /// </summary>
    public enum PermissionType
    {
        FullControl,
        Contribute,
        Readonly,
        NoAccess,
        // The names oAuthManager's permission methods compare against (new values after the first four).
        Administrator,
        Contributor,
        Reader,
        ReadWrite
    }

}
