/*
 * ReportHistory is one Azure Table row recording an activity on a report, with share source,
 * target and comment, and with markers tying it to a dashboard through IsEXCDashboard,
 * ExecdashboardRowkey, isBusinessAreaDashboard and BusinessAreaLocation. Every string starts as
 * empty text.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;
namespace Cyvivik.eContracts365.TableEntities
{
    public class ReportHistory : TableEntity
    {
        public ReportHistory()
        {
            this.ReportName = "";
            this.Activity = "";
            this.SharedFrom = "";
            this.ShareTo = "";
            this.ShareComment = "";
            this.CreatedBy = "";
            this.ModifiedBy = "";
            this.IsEXCDashboard = "";
            this.ExecdashboardRowkey = "";
            this.isBusinessAreaDashboard = "";
            this.BusinessAreaLocation = "";
        }
        public string ReportName { get; set; }
        public string Activity { get; set; }
        public string SharedFrom { get; set; }
        public string ShareTo { get; set; }
        public string ShareComment { get; set; }
        public string IsEXCDashboard { get; set; }
        public string ExecdashboardRowkey {get;set;}
        /// <summary>
        /// The table client names columns after properties, so the stored column keeps this
        /// lower-case first letter.
        /// </summary>
        public string isBusinessAreaDashboard { get; set; }
        public string BusinessAreaLocation { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Non-nullable, unlike the Created and Modified in CorrespondenceEntity, so both start at
        /// DateTime.MinValue until set.
        /// </summary>
        public DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime Modified { get; set; }
    }
}
