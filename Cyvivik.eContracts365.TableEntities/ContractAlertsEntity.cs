/*
 * Stores an alert definition tied to one contract. It uses the AlertsEntity column set with
 * ContractID added, so rows of the two types match field for field apart from that column. Every
 * string starts empty and every flag starts false, which is also what a stored row missing those
 * columns reads back as.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{
    public class ContractAlertsEntity : TableEntity
    {

        public ContractAlertsEntity()
        {
            // ContractID is an ordinary property, not PartitionKey or RowKey, so a lookup by it
            // alone is a filter over property values rather than a key lookup.
            ContractID = "";
            AlertGroup = "";
            EventName = "";
            Priority = "";
            AlertTitle = "";
            AlertText = "";
            SendTo = "";
            SendAsNotification = false;
            SendAsEmail = false;
            AlertFrequency = "";
            Reminder1 = 0;
            Reminder2 = 0;
            Reminder3 = 0;
            ReminderTitle = "";
            ReminderText = "";
            Active = false;
            CreatedBy = "";
            ModifiedBy = "";
        }
        public string ContractID { get; set; }
        public string AlertGroup { get; set; }
        public string EventName { get; set; }
        public string Priority { get; set; }
        public string AlertTitle { get; set; }
        public string AlertText { get; set; }
        public string SendTo { get; set; }
        public bool SendAsNotification { get; set; }
        public bool SendAsEmail { get; set; }
        public string AlertFrequency { get; set; }
        public int Reminder1 { get; set; }
        public int Reminder2 { get; set; }
        public int Reminder3 { get; set; }
        public string ReminderTitle { get; set; }
        public string ReminderText { get; set; }
        public bool Active { get; set; }
        public string CreatedBy { get; set; }
        public DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime Modified { get; set; }
    }
}
