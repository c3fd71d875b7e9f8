/*
 * Holds the table entities for contract schedules: MilestonesEntity is one milestone row,
 * PriceBreakDownsEntity is one priced line item with due and completed dates, and
 * DefaultMilestoneEntity is a template milestone tied to a contract type by text. Most yes/no
 * settings are strings rather than bools. The constructors seed defaults such as Priority "Low",
 * ShowInCalendar "Yes" and each reminder condition "before". Each milestone and price item has
 * three integer reminder slots that start at 0. DefaultMilestoneEntity also exposes Id and Name
 * through [IgnoreProperty] wrappers over RowKey and MilestoneTitle, so they are never written as
 * columns of their own.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;
namespace Cyvivik.eContracts365.TableEntities
{
    public class MilestonesEntity : TableEntity
    {
        public MilestonesEntity()
        {
            this.ContractID = "";
            this.ContractTitle = "";
            this.MilestoneTitle = "";
            this.MilestoneDescription = "";
            this.MilestoneType = "";
            this.MilestoneAcheived = "No";
            this.MilestoneStatus = "";
            this.MilestoneOwner = "";
            // The completed and achieved flags start at "No", while TimelineStatus and
            // MilestoneStatus start empty.
            this.MilestoneCompleted = "No";
            this.MilestoneCompletedBy = "";
            this.TimelineStatus = "";
            this.Priority = "Low";
            this.Delayed = "";
            this.Reminder = "";
            this.ShowInCalendar = "Yes";
            this.IsHoliday = "No";
            this.CreationMode = "";
            this.Recurring = "";
            this.SeriesID = "";
            this.CreatedBy = "";
            this.ModifiedBy = "";
            this.SendReminderTo = "";
            // Reminder1 to Reminder3 start at 0, and each is paired by number with a
            // ReminderNCondition that starts as "before".
            this.Reminder1 = 0;
            this.Reminder2 = 0;
            this.Reminder3 = 0;
            this.Reminder1Condition = "before";
            this.Reminder2Condition = "before";
            this.Reminder3Condition = "before";
            this.RemindLater = "";
            // UpdateAfterChange, AutoComplete and AlertsEnabled are text flags seeded as "No",
            // "No" and "Yes".
            this.UpdateAfterChange = "No";
            // InRecycleBin starts empty, not "No", so a new milestone carries neither "Yes" nor
            // "No" there.
            this.InRecycleBin = "";
            this.AutoComplete = "No";
            this.AlertsEnabled = "Yes";
            this.CustomDateFieldName = "";
        }
        public string ContractID { get; set; }
        public string ContractTitle { get; set; }
        public string MilestoneTitle { get; set; }
        public string MilestoneDescription { get; set; }
        public string MilestoneType { get; set; }
        /// <summary>
        /// MilestoneDate is nullable here, unlike in DefaultMilestoneEntity, where it is a string.
        /// </summary>
        public DateTime? MilestoneDate { get; set; }
        public string MilestoneAcheived { get; set; }
        public string MilestoneStatus { get; set; }
        public string MilestoneOwner { get; set; }
        public string MilestoneCompleted { get; set; }
        public DateTime? MilestoneCompletedDate { get; set; }
        public string MilestoneCompletedBy { get; set; }
        public string TimelineStatus { get; set; }
        public string Priority { get; set; }
        public string Delayed { get; set; }
        public string Reminder { get; set; }
        public string ShowInCalendar { get; set; }
        public string IsHoliday { get; set; }
        public string CreationMode { get; set; }
        public string Recurring { get; set; }
        public string SeriesID { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string SendReminderTo { get; set; }
        public int Reminder1 { get; set; }
        public int Reminder2 { get; set; }
        public int Reminder3 { get; set; }
        public string Reminder1Condition { get; set; }
        public string Reminder2Condition { get; set; }
        public string Reminder3Condition { get; set; }
        public string RemindLater { get; set; }
        public string UpdateAfterChange { get; set; }
        public string InRecycleBin { get; set; }
        public string AutoComplete { get; set; }
        /// <summary>
        /// The constructor does not set the start and end dates, Ocurrences or the recurrence
        /// strings. The dates and strings start null, and Ocurrences starts at 0.
        /// </summary>
        public DateTime? MilestoneStartDate { get; set; }
        public DateTime? MilestoneEndDate { get; set; }
        public int Ocurrences { get; set; }
        public string Recurrences { get; set; }
        public string MilestoneEndTerm { get; set; }
        public string CustomString { get; set; }
        public string RecMonthlyString { get; set; }
        public string MilestoneText { get; set; }
        public string AlertsEnabled { get; set; }
        public string CustomDateFieldName { get; set; }
    }
    public class PriceBreakDownsEntity : TableEntity
    {
        public PriceBreakDownsEntity()
        {
            
            this.ContractID = "";
            this.ContractTitle = "";
            this.ItemName = "";
            this.ItemDescription = "";
            this.Units = "";
            // NumbersOfUnit is an int, while UnitPrice and TotalCost are doubles, and all three
            // start at 0.
            this.NumbersOfUnit = 0;
            this.UnitPrice = 0;
            this.Currency = "";
            // TotalCost is stored as its own value and nothing here derives it. For example, 3
            // units at 2.5 give 7.5 only if the caller sets it.
            this.TotalCost = 0;
            this.TransactionComplete = "No";
            this.CreatedBy = "";
            this.ModifiedBy = "";
            // These reminder slots match MilestonesEntity but have no ...Condition fields.
            this.SendReminderTo = "";
            this.Reminder1 = 0;
            this.Reminder2 = 0;
            this.Reminder3 = 0;
            this.RemindLater = "";
        }
        public string ContractID { get; set; }
        public string ContractTitle { get; set; }
        public string ItemName { get; set; }
        public string ItemDescription { get; set; }
        public string Units { get; set; }
        public int NumbersOfUnit { get; set; }
        public double UnitPrice { get; set; }
        public string Currency { get; set; }
        public double TotalCost { get; set; }
        /// <summary>
        /// The due and completed dates are nullable and start null, while TransactionComplete is a
        /// text flag starting at "No".
        /// </summary>
        public DateTime? TransactionDueDate { get; set; }
        public DateTime? TransactionCompletedDate { get; set; }
        public string TransactionComplete { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string SendReminderTo { get; set; }
        public int Reminder1 { get; set; }
        public int Reminder2 { get; set; }
        public int Reminder3 { get; set; }
        
        public string RemindLater { get; set; }
    }
    public class DefaultMilestoneEntity : TableEntity
    {
        public DefaultMilestoneEntity()
        {
            this.MilestoneTitle = "";
            this.MilestoneType = "";
            // MilestoneDate is a string in this template and starts empty, so it is not limited to
            // date values.
            this.MilestoneDate = "";
            this.UpdateAfterChange = "No";
            this.MilestoneOwner = "";
            this.Priority = "Low";
            this.ShowInCalendar = "Yes";
            this.SendReminderTo = "";
            this.Reminder1 = 0;
            this.Reminder2 = 0;
            this.Reminder3 = 0;
            // The three reminder conditions start as "before", as in MilestonesEntity.
            this.Reminder1Condition = "before";
            this.Reminder2Condition = "before";
            this.Reminder3Condition = "before";
            this.CreatedBy = "";
            this.ModifiedBy = "";
            this.ContractType = "";
        }
            public string MilestoneTitle { get; set; }
            public string MilestoneType { get; set; }
            public string MilestoneDate { get; set; }
            public string UpdateAfterChange { get; set; }
            public string MilestoneOwner { get; set; }
            public string Priority { get; set; }
            public string ShowInCalendar { get; set; }
            public string SendReminderTo { get; set; }
            public int Reminder1 { get; set; }
            public int Reminder2 { get; set; }
            public int Reminder3 { get; set; }
            public string Reminder1Condition { get; set; }
            public string Reminder2Condition { get; set; }
            public string Reminder3Condition { get; set; }
            public string CreatedBy { get; set; }
            public DateTime? Created { get; set; }
            public string ModifiedBy { get; set; }
            public DateTime? Modified { get; set; }
            /// <summary>
            /// ContractType is plain text, so it links the template to a contract type only by
            /// matching strings.
            /// </summary>
            public string ContractType { get; set; }
            /// <summary>
            /// The number the master-data settings pages use for a row: its RowKey (0 for a row keyed otherwise).
            /// </summary>
            [IgnoreProperty]
            public int Id { get { int id; return int.TryParse(RowKey, out id) ? id : 0; } set { RowKey = value.ToString(); } }
            /// <summary>The settings pages' name for MilestoneTitle.</summary>
            [IgnoreProperty]
            public string Name { get { return MilestoneTitle; } set { MilestoneTitle = value; } }
            /// <summary>
            /// Unlike the Id and Name wrappers above, Code, Description, DisplayOrder and IsActive
            /// are real columns of the row. For Id, a RowKey of "12" reads as 12, "abc" reads as 0,
            /// and setting Id to 7 writes RowKey "7". The constructor leaves these four at null,
            /// null, 0 and false.
            /// </summary>
            public string Code { get; set; }
            public string Description { get; set; }
            /// <summary>
            /// DisplayOrder is an int, so it sorts numerically, unlike the string Order fields in
            /// other entities.
            /// </summary>
            public int DisplayOrder { get; set; }
            public bool IsActive { get; set; }
    }
}
