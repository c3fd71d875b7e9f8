/*
 * Describes one alert definition as a Table storage row: its group, event, priority, recipients,
 * delivery flags, frequency and three reminder integers, each with their own title and text.
 * ContractAlertsEntity carries the same columns plus ContractID.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{
    public class AlertsEntity : TableEntity
    {
        /// <summary>
        /// Zero and false are also what a stored row lacking these columns reads back as, since the
        /// reader only overwrites properties it finds.
        /// </summary>
        public AlertsEntity()
        {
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
        /// <summary>
        /// Created and Modified are non-nullable and must be set before writing, since their
        /// default DateTime.MinValue is below the range Table storage accepts.
        /// </summary>
        public DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime Modified { get; set; }

    }
}
