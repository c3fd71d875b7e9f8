/*
 * Models the term settings of one contract as an Azure Table storage row derived from TableEntity:
 * its dates, auto-renew and reminder settings, counterparty notices and term notes. Strings start
 * empty and dates start null, and the three reminder ints start at zero by default. AlertsEnabled
 * is the one exception, starting at "Yes".
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{
    public class ContractTermEntity : TableEntity
    {
        public ContractTermEntity()
        {
            ContractID = "";
            ContractTermType = "";
            ContractTermNotes = "";
            // AutoRenew starts empty here, while ContractsEntity starts it at "No", so a check for
            // "No" gives a different answer on a new term entity than on a new contract entity.
            AutoRenew = "";
            ScheduledRenewal = "";
            RenewableTerm = "";
            SendRenewReminderTo = "";
            ContractTerm = "";
            ContractTermChoices = "";
            // This is the only non-empty default, so alerts are on unless a caller or a stored row
            // sets another value; ContractsEntity also starts AlertsEnabled at "Yes".
            AlertsEnabled = "Yes";
            CounterpartyNotices = "";
            CounterpartyNoticesCancel = "";
            TermCommentsXML = "";
        }
        public string ContractID { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string ContractTerm { get; set; }
        public string ContractTermChoices { get; set; }
        public DateTime? RenewalDate { get; set; }
        public string ContractTermType { get; set; }
        public string ContractTermNotes { get; set; }
        public DateTime? NextEvaluationDate { get; set; }
        public DateTime? TermEndDate { get; set; }
        public string AutoRenew { get; set; }
        public DateTime? AutoExpireOn { get; set; }
        public string ScheduledRenewal { get; set; }
        public string RenewableTerm { get; set; }
        public string SendRenewReminderTo { get; set; }
        /// <summary>
        /// The reminder ints get no constructor value, so they start at 0, the same value
        /// ContractsEntity assigns explicitly.
        /// </summary>
        public int RenewReminder1 { get; set; }
        public int RenewReminder2 { get; set; }
        public int RenewReminder3 { get; set; }
        public string RenewReminder1Condition { get; set; }
        public string RenewReminder2Condition { get; set; }
        public string RenewReminder3Condition { get; set; }
        public string RenewalNotes { get; set; }
        public string RenewalChecklist { get; set; }
        public string RenewalChecklistAmendments { get; set; }
        public string RenewalNotificationInternal { get; set; }
        public string RenewalNotificationExternal { get; set; }
        public string CounterpartyNotices { get; set; }
        public string CounterpartyNoticesCancel { get; set; }
        public string AlertsEnabled { get; set; }
        public string TermCommentsXML { get; set; }
    }
}
