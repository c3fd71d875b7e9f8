/*
 * Stores one user's alert subscriptions as a Table storage row: a choice string per document,
 * ownership, status, request, new-item, task and reminder event, most with a matching Frequency
 * string. The constructor gives the task and reminder settings non-empty defaults and empties the
 * rest. Since the reader only overwrites columns a row actually has, those defaults also apply to
 * rows written before a column existed.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System.Threading.Tasks;

namespace Cyvivik.eContracts365.TableEntities
{
    public class UserAlertsEntity : TableEntity
    {
        public UserAlertsEntity()
        {
            // Assignments here follow a different order from the declarations; only names matter,
            // because the storage client maps columns by property name.
            OwnershipUpdate = "";
            OwnershipAssigned = "";
            OwnershipChanged = "";
            DocumentNotification = "";
            DocumentAdded = "";
            DocumentPublished = "";
            DocStatusUpdated = "";
            StatusUpdate = "";
            RequestUpdate = "";
            StatusSigned = "";
            StatusActive = "";
            RequestCompleted = "";
            StatusRenewed = "";
            StatusExpires = "";
            StatusCancelled = "";
            StatusArchived = "";
            NewItems = "";
            NewContract = "";
            NewCounterparty = "";
            // Task and Reminders default to "Both", and TaskToMe and the three reminder kinds
            // default to "Yes". These six start with a value, while every other choice starts as
            // "".
            Task = "Both";
            TaskToMe = "Yes";
            Reminders = "Both";
            RemindersRenewal = "Yes";
            RemindersExpiration = "Yes";
            RemindersMilestone = "Yes";
            NewRequest = "";
            RequestOwnershipAssigned = "";
            RequestOwnershipChanged = "";
            Unsubscribe = "";
            OwnershipAssignedFrequency = "";
            OwnershipChangedFrequency = "";
            RequestOwnershipAssignedFrequency = "";
            RequestOwnershipChangedFrequency = "";
            StatusSignedFrequency = "";
            StatusActiveFrequency = "";
            StatusRenewedFrequency = "";
            StatusExpiresFrequency = "";
            StatusCancelledFrequency = "";
            // StatusUpRenewalFrequency and StatusAboutExpireFrequency are set here, but their
            // choice properties StatusUpRenewal and StatusAboutExpire are not, so those two start
            // null rather than "".
            StatusUpRenewalFrequency = "";
            StatusAboutExpireFrequency = "";
            StatusArchivedFrequency = "";
            NewContractFrequency = "";
            NewCounterpartyFrequency = "";
            NewRequestFrequency = "";
            TaskFrequency = "";
            RemindersFrequency = "";
            DocumentAddedFrequency = "";
            DocumentPublishedFrequency = "";
            DocStatusUpdatedFrequency = "";
        }
        /// <summary>
        /// DocumentNotification, OwnershipUpdate, StatusUpdate, RequestUpdate, RequestCompleted,
        /// NewItems, TaskToMe, Unsubscribe and the three reminder kinds have no Frequency
        /// counterpart. Each of the other twenty choices pairs with the property named by adding
        /// Frequency.
        /// </summary>
        public string DocumentNotification { get; set; }
        public string DocumentAdded { get; set; }
        public string DocumentPublished { get; set; }
        public string DocStatusUpdated { get; set; }
        public string OwnershipUpdate { get; set; }

        public string OwnershipAssigned { get; set; }
        public string OwnershipChanged { get; set; }
        public string StatusUpdate { get; set; }
        public string RequestUpdate { get; set; }
        public string StatusSigned { get; set; }
        public string StatusActive { get; set; }
        public string RequestCompleted { get; set; }
        public string StatusRenewed { get; set; }
        public string StatusExpires { get; set; }
        public string StatusCancelled { get; set; }
        public string StatusUpRenewal { get; set; }
        public string StatusAboutExpire { get; set; }
        public string StatusArchived { get; set; }
        public string NewItems { get; set; }
        public string NewContract { get; set; }
        public string NewCounterparty { get; set; }
        public string Task { get; set; }
        public string TaskToMe { get; set; }
        public string Reminders { get; set; }
        public string RemindersRenewal { get; set; }
        public string RemindersExpiration { get; set; }
        public string RemindersMilestone { get; set; }
        public string NewRequest { get; set; }
        public string RequestOwnershipAssigned { get; set; }
        public string RequestOwnershipChanged { get; set; }
        public string Unsubscribe { get; set; }
        /// <summary>
        /// Together, the 31 choices and 20 frequencies make 51 custom properties, within the 252
        /// that Table storage allows per entity.
        /// </summary>
        public string OwnershipAssignedFrequency { get; set; }
        public string OwnershipChangedFrequency { get; set; }
        public string RequestOwnershipAssignedFrequency { get; set; }
        public string RequestOwnershipChangedFrequency { get; set; }
        public string StatusSignedFrequency { get; set; }
        public string StatusActiveFrequency { get; set; }
        public string StatusRenewedFrequency { get; set; }
        public string StatusExpiresFrequency { get; set; }
        public string StatusCancelledFrequency { get; set; }
        public string StatusUpRenewalFrequency { get; set; }
        public string StatusAboutExpireFrequency { get; set; }
        public string StatusArchivedFrequency { get; set; }
        public string NewContractFrequency { get; set; }
        public string NewCounterpartyFrequency { get; set; }
        public string NewRequestFrequency { get; set; }
        public string TaskFrequency { get; set; }
        public string RemindersFrequency { get; set; }
        public string DocumentAddedFrequency { get; set; }
        public string DocumentPublishedFrequency { get; set; }
        public string DocStatusUpdatedFrequency { get; set; }
    }
}
