/*
 * Stores one renewal term of a contract as a table row: how and for how long it was renewed, who
 * renewed and approved it, the term's dates and status, notification and checklist texts,
 * confirmation participants and comments. The same type fills
 * ContractRenewalTermEntity.RenewalTerms, and several names repeat there, such as RequiresAuth,
 * RenewalConfirmOverall and the confirmation participant fields. Nothing in either class copies
 * values between them. Every string starts empty.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;


namespace Cyvivik.eContracts365.TableEntities
{
    public  class RenewalHistoryEntity : TableEntity
    {
        public RenewalHistoryEntity()
        {
            ContractID = "";
            RenewalType = "";
            RenewedFor = "";
            RenewedBy = "";
            ApprovedBy = "";
            Status = "";
            TermStatus = "";
            Notified = "";
            CreatedBy = "";
            ModifiedBy = "";
            RenewalNotes = "";
            RenewalChecklist = "";
            RenewalChecklistAmendments = "";
            RenewalNotificationInternal = "";
            RenewalNotificationExternal = "";
            RenewalConfirmParticipantsXML = "";
            RenewalConfirmParticipants = "";
            RenewalConfirmParticipantsCC = "";
            RenewableTermName = "";
            ContractConfirmSendTerm = "";
            RequiresAuth = "";
            RenewalConfirmOverall = "";
            ContractTermEach = "";
            ContractTermChoicesEach = "";
            RenewalCommentsXML = "";
          }

               
        public string ContractID { get; set; }
        public string RenewalType { get; set; }
        public string RenewedFor { get; set; }
        public string RenewedBy { get; set; }
        /// <summary>
        /// RenewedOn, RenewedDate, NextRenewalDate and TermEndDate are separate nullable dates.
        /// None is derived from another here, so each must be set on its own.
        /// </summary>
        public DateTime? RenewedOn { get; set; }
        public string ApprovedBy { get; set; }
        public DateTime? RenewedDate { get; set; }
        public DateTime? NextRenewalDate { get; set; }
        public DateTime? TermEndDate { get; set; }
        public string Status { get; set; }
        public string Notified { get; set; }
        public DateTime? Created { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string ModifiedBy { get; set; }
        public string RenewalNotes { get; set; }
        public string RenewalChecklist { get; set; }
        public string RenewalChecklistAmendments { get; set; }
        public string RenewalNotificationInternal { get; set; }
        public string RenewalNotificationExternal { get; set; }
        public string RequiresAuth { get; set; }
        public string RenewableTermName { get; set; }
        public string RenewalConfirmOverall { get; set; }
        /// <summary>
        /// The XML-named fields are plain string properties that this class does not parse. Each is
        /// bound by the table service's 64 KiB per-property limit.
        /// </summary>
        public string RenewalConfirmParticipantsXML { get; set; }
        public string RenewalConfirmParticipants { get; set; }
        public string RenewalConfirmParticipantsCC { get; set; }
        public DateTime? RenewalConfirmSendDate { get; set; }
        public string ContractConfirmSendTerm { get; set; }
        public string ContractTermEach { get; set; }
        public string ContractTermChoicesEach { get; set; }
        /// <summary>
        /// TermStatus is kept apart from Status, and both start empty.
        /// </summary>
        public string TermStatus { get; set; }
        public string RenewalCommentsXML { get; set; }
        

        

    }
}
