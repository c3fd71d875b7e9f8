/*
 * Holds the table entities for metrics. MetricsSettingEntity holds a metrics type with its
 * components and reporting periods, and MetricsSummary holds summary and interval settings.
 * MetricsComponents describes one component with its threshold settings, and MetricsSnapshots
 * records a saved snapshot file with its URL and month. Periods, counts and intervals are all
 * stored as strings, and each date is nullable and stays null until set.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage.Blob;
namespace Cyvivik.eContracts365.TableEntities
{
    class MetricsEntity
    {
    }
    public class MetricsSettingEntity : TableEntity
    {
        public MetricsSettingEntity()
        {
            this.MetricsType = "";
            this.Components = "";
            this.ReportingPeriod = "";
            this.DefaultReportingPeriod = "";
            // The reporting periods are text, so any number or unit inside them has to be parsed
            // by the reader.
            this.SnapshotReportingperiod = "";
        }
        public string MetricsType { get; set; }
        public string Components { get; set; }
        public string ReportingPeriod { get; set; }
        public string DefaultReportingPeriod { get; set; }
        public string SnapshotReportingperiod { get; set; }
        public DateTime? LastSnapshotDate { get; set; }
    }
    public class MetricsSummary : TableEntity
    {
        public MetricsSummary()
        {
            this.Summary = "";
            this.ArchivedIn = "";
            this.RefreshInterval = "";
            this.SnapshotInterval = "";
        }
        public string Summary { get; set; }
        public string ArchivedIn { get; set; }
        public string RefreshInterval { get; set; }
        public string SnapshotInterval { get; set; }
        public DateTime? LastSnapshotDate { get; set; }
    }
    public class MetricsComponents : TableEntity
    {
        public MetricsComponents()
        {
            this.ComponentName = "";
            // NoOfResults is a string, so a count arrives as text and must be parsed before use.
            this.NoOfResults = "";
            this.FilterOption = "";
            this.HelpText = "";
            this.ThresholdSettings = "";
            this.ThresholdParameter = "";
            // Copies ComponentName once, right after it was set to "", so ComponentTitle starts as
            // empty text. Later changes to ComponentName do not flow into it.
            this.ComponentTitle = ComponentName;
        }
        public string ComponentName { get; set; }
        public string ComponentTitle { get; set; }
        public string NoOfResults { get; set; }
        public string FilterOption { get; set; }
        public string HelpText { get; set; }
        public string ThresholdSettings { get; set; }
        public string ThresholdParameter { get; set; }
    }
    public class MetricsSnapshots : TableEntity
    {
        public MetricsSnapshots()
        {
            this.SnapshotUrl = "";
            this.CreatedBy = "";
            this.FileName = "";
            this.Month = "";
            this.MetricsType = "";
            // ManualAutomatic starts empty, so a new snapshot names neither mode.
            this.ManualAutomatic = "";
        }
        public string SnapshotUrl { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string FileName { get; set; }
        public string Month { get; set; }
        public string MetricsType { get; set; }
        public string ManualAutomatic { get; set; }

        /// <summary>
        /// The values ManualAutomatic holds: a snapshot a user saved, or one the metrics job made.
        /// </summary>
        public enum ModeSnapshot
        {
            /// <summary>
            /// As enum values, Manual is 0 and Automatic is 1. The enum itself is not a row
            /// property, so only the ManualAutomatic string is stored.
            /// </summary>
            Manual,
            Automatic
        }
    }
}
