/*
 * Describes a scheduled report as a table row: name, description, external names and e-mails,
 * internal users, start, end and next run dates, recurrence settings, file type and status. The
 * reports it covers are held three ways: an array of ScheduledSelectedReportDetails, XML text and
 * bytes. ScheduledSelectedReportDetails is a plain class naming one selected report by name, ID,
 * parent name, target and description.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{
    public class ScheduledReportDetailsEntity : TableEntity
    {
        public ScheduledReportDetailsEntity()
        {
            ScheduledReportName = "";
            ScheduledReportDescription = "";
            ScheduledReportExternalUserNames = "";
            ScheduledReportExternalEMails = "";
            ScheduledReportInternalUsers = "";
            ScheduledReportCustomString = "";
            ScheduledReportRecMonthlyString = "";
            ScheduledReportFileType = "";
        }

        public string ScheduledReportName { get; set; }
        public string ScheduledReportDescription { get; set; }
        public string ScheduledReportExternalUserNames { get; set; }
        public string ScheduledReportExternalEMails { get; set; }
        public string ScheduledReportInternalUsers { get; set; }
        /// <summary>
        /// The three dates are nullable, so an unset start, end or next run reads as null.
        /// </summary>
        public DateTime? ScheduledReportStartDate { get; set; }
        public DateTime? ScheduledReportEndDate { get; set; }
        public DateTime? NextScheduledReportDate { get; set; }
        public string ScheduledReportRecurrenceDates { get; set; }
        /// <summary>
        /// ScheduledReportOcurrences is an int that starts at 0. ScheduledReportRecurrenceDates and
        /// ScheduledReportRecurrences are not set by the constructor and stay null until assigned.
        /// </summary>
        public int ScheduledReportOcurrences { get; set; }
        public string ScheduledReportRecurrences { get; set; }

        /// <summary>
        /// The table serializer does not read or write an array of a custom class, so this array is
        /// not stored as a column. The string and byte properties below are types it can store.
        /// </summary>
        public ScheduledSelectedReportDetails[] ScheduledSelectedReportDetails { get; set; }

        public string ScheduledSelectedReportDetailsXml { get; set; }

        /// <summary>
        /// A byte array is stored as a binary column, and Table storage limits a single property to
        /// 64 KB.
        /// </summary>
        public byte[] ScheduledSelectedReportDetailsInBytes { get; set; }

        public string ScheduledReportCustomString { get; set; }
        public string ScheduledReportRecMonthlyString { get; set; }
        public string ScheduledReportFileType { get; set; }


        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string Status { get; set; }
    }

    public class ScheduledSelectedReportDetails
    {
        public ScheduledSelectedReportDetails()
        {
            SelectedReportName = "";
            SelectedReportID = "";
            SelectedReportParentName = "";
            SelectedReportfor = "";
            SelectedReportDescription = "";
        }

        public string SelectedReportName { get; set; }
        public string SelectedReportID { get; set; }
        public string SelectedReportParentName { get; set; }
        public string SelectedReportfor { get; set; }
        public string SelectedReportDescription { get; set; }
    }
}
