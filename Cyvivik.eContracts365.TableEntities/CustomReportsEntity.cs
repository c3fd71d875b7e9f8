/*
 * Saves a user-defined report as one Table storage row, holding its name, description, base
 * report, primary and secondary data, columns and filters as strings. Unlike most entities here,
 * Created and Modified are nullable, so a report can be written with neither date set.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{   /// <summary>
    /// Cyvivik – eContracts365 – Custom Reports Entity 
    /// Entity is used to Store Custom Reports Details
    /// </summary>
    public class CustomReportsEntity : TableEntity
    {
        public CustomReportsEntity()
        {
            ReportName = "";
            ReportDescription = "";
            BaseReport = "";
            PrimaryData = "";
            SecondaryData = "";
            ReportColumns = "";
            ReportFilters = "";
            ReportEditFilters = "";
            CreatedBy = "";
            ModifiedBy = "";
        }
        public string ReportName { get; set; }
        public string ReportDescription { get; set; }
        public string BaseReport { get; set; }
        public string PrimaryData { get; set; }
        public string SecondaryData { get; set; }
        /// <summary>
        /// Table storage caps each string property at 64 KB, which bounds how long the column and
        /// filter strings can grow.
        /// </summary>
        public string ReportColumns { get; set; }
        public string ReportFilters { get; set; }
        public string ReportEditFilters { get; set; }
        public DateTime? Created { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string ModifiedBy { get; set; }
    }
}
