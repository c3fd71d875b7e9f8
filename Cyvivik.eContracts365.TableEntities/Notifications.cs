/*
 * NotificationsEntity is the Azure Table row for a user notification, and Notifications is a plain
 * class with the same fields except UserViewed. Both constructors set every string to empty text.
 * NotificationDate is non-nullable in both, so it starts at DateTime.MinValue until set.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;
namespace Cyvivik.eContracts365.TableEntities
{
    public class NotificationsEntity : TableEntity
    {
        public NotificationsEntity()
        {
            this.UserID = "";
            this.Category = "";
            this.SeriesID = "";
            this.ContractID = "";
            this.RequestID = "";
            this.NotificationTitle = "";
            this.NotificationDescription = "";
            // UserDismissed and UserViewed are text flags that start empty rather than "No".
            this.UserDismissed = "";
            this.UserViewed = "";
            this.Priority = "";
        }
        public string UserID { get; set; }
        public string Category { get; set; }
        public string SeriesID { get; set; }
        public string ContractID { get; set; }
        public string RequestID { get; set; }
        public string NotificationTitle { get; set; }
        public string NotificationDescription { get; set; }
        /// <summary>
        /// Non-nullable, so a notification saved without a date still carries DateTime.MinValue.
        /// </summary>
        public DateTime NotificationDate { get; set; }
        public string UserDismissed { get; set; }
        public string UserViewed { get; set; }
        public string Priority { get; set; }
    }
    /// <summary>
    /// Not a TableEntity, so it has no PartitionKey or RowKey and is never written as a row by
    /// itself.
    /// </summary>
    public class Notifications
    {
        public Notifications()
        {
            this.UserID = "";
            this.Category = "";
            this.SeriesID = "";
            this.ContractID = "";
            this.RequestID = "";
            this.NotificationTitle = "";
            this.NotificationDescription = "";
            this.UserDismissed = "";
            this.Priority = "";
        }
        public string UserID { get; set; }
        public string Category { get; set; }
        public string SeriesID { get; set; }
        public string ContractID { get; set; }
        public string RequestID { get; set; }
        public string NotificationTitle { get; set; }
        public string NotificationDescription { get; set; }
        public DateTime NotificationDate { get; set; }
        public string UserDismissed { get; set; }
        public string Priority { get; set; }
    }
}
