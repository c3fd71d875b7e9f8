/*
 * Defines an activity-log row that records which user acted on which object, and a plain
 * ContractActivity object that describes workflow activity on a contract. Only UserActivityEntity
 * derives from TableEntity and is stored as a row.
 */
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    public class UserActivityEntity : TableEntity
    {
        public UserActivityEntity()
        {
            ActionType = "";
            Object = "";
            ObjectID = "";
            ParentObject = "";
            ParentObjectID = "";
            UserID = "";
            Activity = "";
            ContractTitle = "";
            CollaborationID = "";
            UserEmailID = "";
        }
        public string ActionType { get; set; }
        /// <summary>
        /// Object and ParentObject are free text naming the kind of item, and each is paired with
        /// an ID string.
        /// </summary>
        public string Object { get; set; }
        public string ObjectID { get; set; }
        public string ParentObject { get; set; }
        public string ParentObjectID { get; set; }
        public string UserID { get; set; }
        public string Activity { get; set; }
        public string ContractTitle { get; set; }
        public string CollaborationID { get; set; }
        public string UserEmailID { get; set; }
        /// <summary>
        /// Nullable and not set by the constructor, so a new row has no activity date until one is
        /// assigned.
        /// </summary>
        public System.DateTime? ActivityDate { get; set; }
    }

    /// <summary>
    /// Not a TableEntity: it declares its own RowKey string and has no constructor, so every string
    /// starts null rather than empty.
    /// </summary>
    public class ContractActivity
    {
        public string RowKey { get; set; }
        public string WorkflowTitle { get; set; }
        public string ActivityType { get; set; }
        public string Participants { get; set; }
        public string Status { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime? Created { get; set; }
        public System.DateTime? Modified { get; set; }
        public string ExpiresIn { get; set; }
        public string DocumentId { get; set; }
        public string AmendmentId { get; set; }
        public string AutoUpdateStatus { get; set; }
        public string ReadyToShare { get; set; }
    }
}
