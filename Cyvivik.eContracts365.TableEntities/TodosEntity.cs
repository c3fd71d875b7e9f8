using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    public class TodosEntity : TableEntity
    {
        public TodosEntity()
        {
            ContractID = "";
            ContractTitle = "";
            RequestID = "";
            RequestTitle = "";
            DocumentID = "";
            DocumentName = "";
            TodoTitle = "";
            TodoType = "";
            Note = "";
            Status = "";
            AssignTo = "";
            NotifyMe = "";
            RemindMe1 = "";
            RemindMe2 = "";
            RemindMe3 = "";
            TodoFor = "";
            TodoForDetail = "";
            RemindLater = "";
            CreatedBy = "";
            ModifiedBy = "";
        }

        /// <summary>
        /// IDs and titles are stored side by side, so a renamed contract, request or document
        /// leaves the old title in this row until it is rewritten.
        /// </summary>
        public string ContractID { get; set; }
        public string ContractTitle { get; set; }
        public string RequestID { get; set; }
        public string RequestTitle { get; set; }
        public string DocumentID { get; set; }
        public string DocumentName { get; set; }
        public string TodoTitle { get; set; }
        public string TodoType { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// The only nullable date here: a to-do without a date reads back as null, while Created
        /// and Modified default to DateTime.MinValue.
        /// </summary>
        public System.DateTime? TodoDate { get; set; }
        public string Status { get; set; }
        public string AssignTo { get; set; }
        public string NotifyMe { get; set; }
        /// <summary>
        /// Three fixed reminder slots held as strings.
        /// </summary>
        public string RemindMe1 { get; set; }
        public string RemindMe2 { get; set; }
        public string RemindMe3 { get; set; }
        public string TodoFor { get; set; }
        public string TodoForDetail { get; set; }
        public string RemindLater { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public System.DateTime Modified { get; set; }
    }
    /// <summary>
    /// Has no dates of its own, so the base Timestamp is the only time recorded for a post.
    /// </summary>
    public class TodoComments : TableEntity
    {
        public TodoComments()
        {
            TodoID = "";
            PostType = "";
            PostAction = "";
            PostContent = "";
            PostBy = "";
        }
        public string TodoID { get; set; }
        public string PostType { get; set; }
        public string PostAction { get; set; }
        public string PostContent { get; set; }
        public string PostBy { get; set; }
    }
}
