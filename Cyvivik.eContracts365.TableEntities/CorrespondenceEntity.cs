/*
 * CorrespondenceEntity is one Azure Table row for a message on a contract, holding its subject,
 * body, comment, attachments and audit fields. The constructor sets every string to empty text and
 * FromSite to "No", so only Created and Modified start null.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;
namespace Cyvivik.eContracts365.TableEntities
{
    public class CorrespondenceEntity : TableEntity
    {
        public CorrespondenceEntity()
        {
            this.ItemID = "";
            this.ContractID = "";
            this.ContractTitle = "";
            this.Subject = "";
            this.Body = "";
            this.Comment = "";
            this.CreatedBy = "";
            this.BodyUrl = "";
            this.ModifiedBy = "";
            this.FromSite = "No";
            this.BodyUrlOrigin = "";
            this.Attachments = "";
        }
        public string ItemID { get; set; }
        public string ContractID { get; set; }
        public string ContractTitle { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// BodyUrl and BodyUrlOrigin are separate strings, and both start empty.
        /// </summary>
        public string BodyUrl { get; set; }      
        public string Comment { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// These dates are nullable, so a row can be saved before they are set.
        /// </summary>
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string FromSite { get; set; }
        /// <summary>
        /// Attachments is a single string, so any list of attachments must be encoded into it by
        /// whoever writes it.
        /// </summary>
        public string Attachments { get; set; }
        public string BodyUrlOrigin { get; set; }
    }
}
