/*
 * Describes one contract renewal record as an Azure Table storage row. It derives from
 * TableEntity, so PartitionKey, RowKey and Timestamp come from the base class, and the public
 * properties are written and read as columns. The constructor gives every string an empty value
 * and sets RenewalRemaining to zero, while the nullable dates start null. Reading a row only fills
 * the properties the row holds, so a column absent from an older row keeps the constructor's
 * value.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    public class ContractRenewalEntity : TableEntity
    {
        public ContractRenewalEntity()
        {
            ContractID = "";
            ContractTitle = "";
            RenewalType = "";
            StandardRenewalTerm = "";
            Evergreen = "";
            RenewableTerm = "";
            WorkflowApproval = "";
            RuleID = "";
            Approvers = "";
            NotesForApprovers = "";
            CreateApprovalTask = "";
            ApprovalTaskDays = "";
            RenewalRemaining = 0;
            CreatedBy = "";
            ModifiedBy = "";
            RenewalNotes = "";
            RenewalChecklist = "";
            RenewalChecklistAmendments = "";
            RenewalNotificationInternal = "";
            RenewalNotificationExternal = "";
            WorkflowTitle = "";
            Duration = "";
            CC = "";
        }

        public string ContractID { get; set; }
        public string ContractTitle { get; set; }
        public DateTime? NextRenewalDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? LastRenewedDate { get; set; }
        public string RenewalType { get; set; }
        public string StandardRenewalTerm { get; set; }
        public string Evergreen { get; set; }
        public string RenewableTerm { get; set; }
        public string WorkflowApproval { get; set; }
        public string Approvers { get; set; }
        public string NotesForApprovers { get; set; }
        public string CreateApprovalTask { get; set; }
        public string ApprovalTaskDays { get; set; }
        /// <summary>
        /// This is an int here, whereas ContractsEntity declares RenewalRemaining as a double.
        /// Copying a value from ContractsEntity needs an explicit cast, which truncates: 2.7
        /// becomes 2.
        /// </summary>
        public int RenewalRemaining { get; set; }
        /// <summary>
        /// Created and Modified are ordinary properties that the caller sets; they are separate
        /// from the Timestamp that the table service maintains on the base class.
        /// </summary>
        public DateTime? Created { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string ModifiedBy { get; set; }

        public string RenewalNotes { get; set; }
        public string RenewalChecklist{ get; set; }
        public string RenewalChecklistAmendments { get; set; }
        public string RenewalNotificationInternal { get; set; }
        public string RenewalNotificationExternal { get; set; }
        
        public string RuleID { get; set; }
        public string WorkflowTitle { get; set; }
        public string Duration { get; set; }
        public string CC { get; set; }

    }
}
