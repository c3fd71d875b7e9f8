/*
 * Gathers a contract's renewal settings: term type and notes, auto-renew choices, confirmation
 * participants, counterparty notice dates, up to three reminders and the list of renewal terms. It
 * does not derive from TableEntity, so it has no PartitionKey, RowKey or ETag and cannot be passed
 * to table operations directly. Its RenewalTerms array holds RenewalHistoryEntity rows, which are
 * table entities. The constructor empties every string, sets AlertsEnabled to "Yes", and leaves
 * the dates and the array null.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;


namespace Cyvivik.eContracts365.TableEntities
{
  public  class ContractRenewalTermEntity
    {
      public ContractRenewalTermEntity()
        {
            ContractID = "";
            ContractTermType = "";
            ContractTermNotes = "";
            AutoRenew = "";

            ContractAutoTerm = "";
            ContractAutoTermChoices = "";
            AutoContractRenewTermCount = "";
            RequiresAuth = "";
            RenewalConfirmParticipants = "";
            ContractConfirmSendTerm = "";

            RenewalConfirmParticipantsCC = "";                                
            CounterpartyNotices = "";
            CounterpartyNoticesRenewal = "";
            CounterpartyNoticesCancel = "";

            SendRenewReminderTo = "";
            RenewReminder1Condition = "";
            RenewReminder2Condition = "";
            RenewReminder3Condition = "";
            RenewalConfirmParticipantsXML = "";
            RenewalConfirmOverall = "";
            // This is the only string given a non-empty default. A new instance therefore has
            // alerts set to "Yes" while every other setting is blank.
            AlertsEnabled = "Yes";
            

        }
        public string ContractID { get; set; }
        public string ContractTermType { get; set; }
        public string ContractTermNotes { get; set; }
        public string AutoRenew { get; set; }
        public DateTime? RenewalDate { get; set; }

        public string ContractAutoTerm { get; set; }
        public string ContractAutoTermChoices { get; set; }
        public string AutoContractRenewTermCount { get; set; }
        public string RequiresAuth { get; set; }
        public string RenewalConfirmParticipants { get; set; }
        public string ContractConfirmSendTerm { get; set; }
        public DateTime? ContractConfirmSendDate { get; set; }
        
        public string RenewalConfirmParticipantsCC { get; set; }
        public string RenewalConfirmParticipantsXML { get; set; }
        public string RenewalConfirmOverall { get; set; }

        public string CounterpartyNotices { get; set; }
        public string CounterpartyNoticesRenewal { get; set; }
        public DateTime? CounterpartyNoticesRenewalDate { get; set; }

        public string CounterpartyNoticesCancel { get; set; }
        public DateTime? CounterpartyNoticesCancelDate { get; set; }

        public string SendRenewReminderTo { get; set; }
        /// <summary>
        /// These are plain ints, so each reminder is 0 until set, and an unset reminder cannot be
        /// told apart from an explicit 0.
        /// </summary>
        public int RenewReminder1 { get; set; }
        public int RenewReminder2 { get; set; }
        public int RenewReminder3  { get; set; }

        public string RenewReminder1Condition { get; set; }
        public string RenewReminder2Condition { get; set; }
        public string RenewReminder3Condition { get; set; }
        /// <summary>
        /// The constructor leaves this null, so callers must create the array before indexing into
        /// it or reading its length.
        /// </summary>
        public RenewalHistoryEntity[] RenewalTerms  { get; set; }

        public string AlertsEnabled { get; set; }

    }
}
