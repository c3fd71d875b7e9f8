/*
 * IssuesEntity is one Azure Table row for an issue on a contract, with priority, assignee,
 * reporter and resolution fields. Every string starts as empty text, including Resolved, which is
 * text rather than a bool.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;
namespace Cyvivik.eContracts365.TableEntities
{
    public class IssuesEntity : TableEntity
    {
        public IssuesEntity()
        {
            this.ContractID = "";
            this.IssueName = "";
            this.Priority = "";
            this.AssignTo = "";
            this.ReportedBy = "";
            this.Resolved = "";
            this.ResolvedBy = "";
        }
        public string ContractID { get; set; }
        public string IssueName { get; set; }
        public string Priority { get; set; }
        public string AssignTo { get; set; }
        public string ReportedBy { get; set; }
        public string Resolved { get; set; }
        /// <summary>
        /// Non-nullable, so an issue with no resolution still holds DateTime.MinValue here rather
        /// than null.
        /// </summary>
        public DateTime ResolvedDate { get; set; }
        public string ResolvedBy { get; set; }
    }
}
