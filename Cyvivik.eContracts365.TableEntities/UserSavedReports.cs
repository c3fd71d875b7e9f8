/*
 * UserSavedReportsEntity stores a report a user saved as a table row: query, display columns, sort
 * and order, business-area selection and path, stage, page size and description. ReportsEntity
 * stores a report with its title, filters, columns, audience and contents as a byte array.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{
    public class UserSavedReportsEntity : TableEntity
    {
        public UserSavedReportsEntity()
        {
            ReportFor = "";
            ReportName = "";
            ReportQuery = "";
            ReportDisplayColumns = "";
            SortBy = "";
            DefaultReportName = "";
            CreatedBy = "";
            ModifiedBy = "";
            ReportPath = "";
            ParentReportName = "";
            Stage = "";
            Orderby = "";
            SelectedBusinessArea = "";
            BusinessAreaPath = "";
            SelectedBusinessAreaIds = "";
            // PageCount is a string that starts as "45", so a caller needing a number must parse
            // it. The other strings start empty.
            PageCount = "45";
            ReportDescription = "";
        }

        public string ReportFor { get; set; }
        public string ReportName { get; set; }
        public string ReportQuery { get; set; }
        public string ReportDisplayColumns { get; set; }
        public string SortBy { get; set; }
        public string Orderby { get; set; }
        public string DefaultReportName { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Created and Modified are nullable here, so an unset time reads as null rather than
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string ParentReportName { get; set; }
        public string ReportPath { get; set; }
        public string Stage { get; set; }

        /// <summary>
        /// SelectedBusinessArea, BusinessAreaPath and SelectedBusinessAreaIds are three separate
        /// strings, each starting empty.
        /// </summary>
        public string SelectedBusinessArea { get; set; }
        public string BusinessAreaPath { get; set; }
        public string SelectedBusinessAreaIds { get; set; }
        public string PageCount { get; set; }

        public string ReportDescription { get; set; }

    }

    public class ReportsEntity : TableEntity
    {
        public ReportsEntity()
        {
            ReportTitle = "";
            ReportFilters = "";
            ReportColumns = "";
            // ReportValue starts null rather than as an empty array, so readers must allow for
            // null. As a binary column it is limited to 64 KB.
            ReportValue = null;
            Audience = "";
            CreatedBy = "";
            ModifiedBy = "";            
        }
        public string ReportTitle { get; set; }
        public string ReportFilters { get; set; }
        public string ReportColumns { get; set; }
        public Byte[] ReportValue { get; set; }
        public string Audience { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
    }
}
