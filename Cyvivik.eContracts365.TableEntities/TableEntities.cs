/*
 * Defines the row shapes that code built on the Azure Table storage SDK reads and writes for
 * obligations, catalog lines, financials, products, commitments, transactions, projects, tasks and
 * requests. Each class deriving from TableEntity is mapped by the SDK through reflection: its
 * public read-write properties become columns, and the inherited PartitionKey and RowKey identify
 * the row. Constructors seed most string columns with empty strings and a few flags with "Yes",
 * "No" or "false", so a new entity holds defined text before it is filled in and saved. Yes/no
 * states are stored as strings, not booleans. ProjectEntity.Id and RequestEntity.IsDeleted derive
 * their values from other fields, and two plain classes, ObligationsOccurrence and
 * RequestMetadata, carry data without any table mapping.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;

namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// One stored obligation row. ContractID and ContractTitle are copied values held in this row,
    /// so changing a contract elsewhere does not update them here.
    /// </summary>
    public class ObligationsEntity : TableEntity
    {
        /// <summary>
        /// Seeds most string columns with "" so they are not null right after construction.
        /// Counterparty, CompanyProfile, Recurrences, Priority, ShowInCalendar, AutoComplete and
        /// the other strings it skips stay null. Every DateTime? starts without a value and every
        /// int starts at 0. InRecycleBin starts as "", not "No".
        /// </summary>
        public ObligationsEntity()
        {
            this.ContractID = string.Empty;
            this.ContractTitle = string.Empty;
            this.ObligationTitle = string.Empty;
            this.ObligationType = string.Empty;
            this.Description = string.Empty;
            this.ObligationOwner = string.Empty;
            // Because the met state is a string, it is not limited to two values. A new obligation
            // starts as "No", while AlertsEnabled further down starts as "Yes".
            this.ObligationMet = "No";
            this.ObligationMetBy = string.Empty;
            this.ObligationStatus = string.Empty;
            this.TimelineStatus = string.Empty;
            this.RemindLater = string.Empty;
            this.CreatedBy = string.Empty;
            this.ModifiedBy = string.Empty;
            this.InRecycleBin = string.Empty;
            this.SendReminderTo = string.Empty;
            this.AlertsEnabled = "Yes";
        }
        public string ContractID { get; set; }
        public string ContractTitle { get; set; }
        public string ObligationTitle { get; set; }
        public string ObligationType { get; set; }
        public string Description { get; set; }
        public string ObligationOwner { get; set; }
        /// <summary>
        /// Nullable, so an obligation can be saved before a due date is known. The same holds for
        /// the met, start, end and contract end dates below.
        /// </summary>
        public DateTime? DueDate { get; set; }
        public string ObligationMet { get; set; }
        public DateTime? ObligationMetDate { get; set; }
        public string ObligationMetBy { get; set; }
        public string TimelineStatus { get; set; }
        public string RemindLater { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string InRecycleBin { get; set; }
        public DateTime? ObligationStartDate { get; set; }
        public DateTime? ObligationEndDate { get; set; }
        public DateTime? ContractEndDate { get; set; }
        public string Counterparty { get; set; }
        public string CompanyProfile { get; set; }
        /// <summary>
        /// The constructor does not set this, so it is 0 until assigned. It is stored as a 32-bit
        /// integer column.
        /// </summary>
        public int Ocurrences { get; set; }
        public string Recurrences { get; set; }
        public string ObligationEndTerm { get; set; }
        public string CustomString { get; set; }
        public string RecMonthlyString { get; set; }
        public string ObligationText { get; set; }
        public string ObligationStatus { get; set; }
        public string PerformedBy { get; set; }
        public string ContractCurrency { get; set; }
        public string SendReminderTo { get; set; }
        /// <summary>
        /// Three reminder slots, each an int paired with the condition string of the same number
        /// below. The ints start at 0 and the condition strings at null, because the constructor
        /// sets neither.
        /// </summary>
        public int Reminder1 { get; set; }
        public int Reminder2 { get; set; }
        public int Reminder3 { get; set; }
        public string Reminder1Condition { get; set; }
        public string Reminder2Condition { get; set; }
        public string Reminder3Condition { get; set; }
        public string AlertsEnabled { get; set; }
        public string ShowInCalendar { get; set; }
        public string Priority { get; set; }
        public string AutoComplete { get; set; }
    }

    /// <summary>
    /// Not a TableEntity, so the storage SDK does not map it to a table. Its DateTime fields are
    /// non-nullable and start at DateTime.MinValue, and Values is null until an array is assigned.
    /// </summary>
    public class ObligationsOccurrence
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public DateTime LastDate { get; set; }
        public DateTime[] Values { get; set; }
    }


    /// <summary>
    /// One catalog line stored against a contract. It also carries CommitmentID and CommitmentMet
    /// as plain strings, and nothing here checks them against a CommitmentsEntity row.
    /// </summary>
    public class CatalogEntity : TableEntity
    {
        /// <summary>
        /// Prices are set to 0 explicitly, which matches the default for double. ValidUpto stays
        /// null.
        /// </summary>
        public CatalogEntity()
        {
            this.ContractID = string.Empty;
            this.ProductID = string.Empty;
            this.CatalogName = string.Empty;
            this.Units = string.Empty;
            this.UnitPriceValue = 0;
            this.TotalPriceValue = 0;
            this.UnitPriceCurrency = string.Empty;
            this.CreatedBy = string.Empty;
            this.ModifiedBy = string.Empty;
            this.CommitmentID = string.Empty;
            this.CommitmentMet = string.Empty;
        }

        public string ContractID { get; set; }
        public string ProductID { get; set; }
        public string CatalogName { get; set; }
        public string CommitmentID { get; set; }
        public string CommitmentMet { get; set; }
        public string Units { get; set; }
        /// <summary>
        /// TotalPriceValue is stored on its own, and nothing in this class derives it from
        /// UnitPriceValue. Units is text, so any total computed from it needs parsing first.
        /// </summary>
        public double UnitPriceValue { get; set; }
        public double TotalPriceValue { get; set; }
        public DateTime? ValidUpto { get; set; }
        public string UnitPriceCurrency { get; set; }        
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
    }
    
    /// <summary>
    /// Catalog line tied to an obligation through the ObligationID string. Quantities
    /// (ObligationQuantity, QuantityActual) are text, while amounts are doubles.
    /// </summary>
    public class ObligationCatalogEntity : TableEntity
    {
        /// <summary>
        /// ObligationID, ObligationQtyType, ObligationCurrency, ObligationAmountType and
        /// ObligationTransactionType are not seeded here, so they start null. The other strings
        /// start as "".
        /// </summary>
        public ObligationCatalogEntity()
        {
            this.ContractID = string.Empty;
            this.ProductID = string.Empty;
            this.ObligationCatalogName = string.Empty;
            this.ObligationUnits = string.Empty;
            this.ObligationCatalogStatus = string.Empty;
            this.Description = string.Empty;
            this.ObligationText = string.Empty;
            this.ObligationQuantity = string.Empty;
            this.CreatedBy = string.Empty;
            this.ModifiedBy = string.Empty;
            this.QuantityActual = string.Empty;
            this.AmountActual = 0;
            this.ObligationAmount = 0;
        }

        public string ContractID { get; set; }
        public string ProductID { get; set; }
        public string ObligationCatalogName { get; set; }
        public string ObligationUnits { get; set; }
        public string ObligationCatalogStatus { get; set; }
        public string Description { get; set; }
        public string ObligationQuantity { get; set; }
        public string QuantityActual { get; set; }
        public string ObligationText { get; set; }
        public string ObligationQtyType { get; set; }
        public double AmountActual { get; set; }
        public string ObligationCurrency { get; set; }
        public string ObligationAmountType { get; set; }
        public string ObligationTransactionType { get; set; }
        public double ObligationAmount { get; set; }
        public string ObligationID { get; set; }
        public DateTime? CompletedDate { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
    }

    /// <summary>
    /// Money-only counterpart of ObligationCatalogEntity, with no quantity columns. Its constructor
    /// leaves only ObligationAmountType null among the strings.
    /// </summary>
    public class ObligationFinancialsEntity : TableEntity
    {
        public ObligationFinancialsEntity()
        {
            this.ContractID = string.Empty;
            this.ProductID = string.Empty;
            this.ObligationFinancialsName = string.Empty;
            this.ObligationAmount = 0;
            this.ObligationFinancialsStatus = string.Empty;
            this.Description = string.Empty;
            this.ObligationText = string.Empty;
            this.ObligationCurrency = string.Empty;
            this.CreatedBy = string.Empty;
            this.ModifiedBy = string.Empty;
            this.ObligationTransactionType = string.Empty;
        }

        public string ContractID { get; set; }
        public string ProductID { get; set; }
        public string ObligationFinancialsName { get; set; }
        public double ObligationAmount { get; set; }
        public string ObligationFinancialsStatus { get; set; }
        public string Description { get; set; }
        public string ObligationCurrency { get; set; }
        public string ObligationText { get; set; }
        public string ObligationAmountType { get; set; }
        public string ObligationTransactionType { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
    }
    
    /// <summary>
    /// A product row. Units is not seeded, so it starts null here, whereas CatalogEntity starts its
    /// Units as "".
    /// </summary>
    public class ProductsEntity : TableEntity
    {
        public ProductsEntity()
        {            
            this.ProductName = string.Empty;
            this.CreatedBy = string.Empty;
            this.ModifiedBy = string.Empty;            
            this.UnitPriceValue = 0;
            this.UnitPriceCurrency = string.Empty;
        }
        
        public string ProductName { get; set; }
        public string CreatedBy { get; set; }
        public string Units { get; set; }
        public double UnitPriceValue { get; set; }
        public string UnitPriceCurrency { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
    }

    /// <summary>
    /// A commitment row with quantity and price bounds. ContractTitle is not seeded and starts
    /// null.
    /// </summary>
    public class CommitmentsEntity : TableEntity
    {
        public CommitmentsEntity()
        {
            this.ContractID = string.Empty;
            this.QuantityCommitment = string.Empty;
            this.CommitmentMet = string.Empty;
            this.QuantityMin = 0;
            this.QuantityMax = 0;
            this.QuantityPeriod = string.Empty;
            this.PriceCommitment = string.Empty;
            this.PriceMin = 0;
            this.PriceMax = 0;
            this.CreatedBy = string.Empty;
            this.ModifiedBy = string.Empty;
            this.PricePeriod = string.Empty;
        }
        
        public string ContractID { get; set; }
        public string ContractTitle { get; set; }
        public string QuantityCommitment { get; set; }
        /// <summary>
        /// Min and max both start at 0. This class does not check that a min is at most its max, or
        /// that either is non-negative.
        /// </summary>
        public double QuantityMin { get; set; }
        public double QuantityMax { get; set; }
        public string QuantityPeriod { get; set; }
        public double PriceMin { get; set; }
        public double PriceMax { get; set; }
        public string PriceCommitment { get; set; }
        public string PricePeriod { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string CommitmentMet { get; set; }
    }

    /// <summary>
    /// One transaction against a contract. ProdID and CatalogName are copied text, not references
    /// checked against a product or catalog row.
    /// </summary>
    public class TransactionsEntity : TableEntity
    {
        public TransactionsEntity()
        {
            this.ContractID = string.Empty;
            this.ItemsCount = 0;
            this.AmountValue = 0;
            this.TransactionID = 0;
            this.AmountCurrency = string.Empty;
            this.Status = string.Empty;
            this.Compliance = string.Empty;
            this.CreatedBy = string.Empty;
            this.ModifiedBy = string.Empty;
            this.ProdID = string.Empty;
            this.CatalogName = string.Empty;            
        }

        public string ContractID { get; set; }
        public DateTime? TransactionDate { get; set; }
        public int ItemsCount { get; set; }
        public double AmountValue { get; set; }
        /// <summary>
        /// The ID is a double. Whole numbers up to 2^53 (9,007,199,254,740,992) round-trip exactly,
        /// and a whole value such as 1050.0 formats with ToString as "1050".
        /// </summary>
        public double TransactionID { get; set; }
        public string AmountCurrency { get; set; }
        public string Status { get; set; }
        public string ProdID { get; set; }
        public string CatalogName { get; set; }
        public string Compliance { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
    }
    

    /// <summary>
    /// A project row. ProjectID is an ordinary string column kept apart from RowKey, while Id is
    /// read from and written to RowKey. For example, RowKey "15" reads as Id 15, while "P-15", null
    /// or an out-of-range value like "99999999999" all read as 0. Setting Id to 3 rewrites RowKey
    /// to "3", which changes which row the entity addresses when saved. IgnoreProperty keeps Id
    /// from being stored as a second copy of the key.
    /// </summary>
    public class ProjectEntity : TableEntity
    {
        public ProjectEntity()
        {
            // Every string column starts as "". StartDate and EndDate start without a value.
            this.ProjectID = string.Empty;
            this.ProjectName = string.Empty;
            this.Description = string.Empty;
            this.Status = string.Empty;
            this.SubAccount = string.Empty;
            this.ProjectManager = string.Empty;
            this.BusinessManager = string.Empty;
            this.ContractManager = string.Empty;
            this.RelatedContractNumber = string.Empty;
            this.USAIDContractNumber = string.Empty;
            this.CustomerID = string.Empty;
            this.Country = string.Empty;            
            this.Division = string.Empty;            
            this.PracticeArea = string.Empty;            
            this.CreatedBy = string.Empty;
            this.ModifiedBy = string.Empty;
        }

        public string ProjectID { get; set; }
        public string ProjectName { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string SubAccount { get; set; }
        public string ProjectManager { get; set; }
        public string BusinessManager { get; set; }
        public string ContractManager { get; set; }
        public string USAIDContractNumber { get; set; }
        public string RelatedContractNumber { get; set; }
        public string CustomerID { get; set; }
        public string Country { get; set; }
        public string Division { get; set; }
        public string PracticeArea { get; set; }
        
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
        /// <summary>
        /// The number the project setup page uses for a row: its RowKey (0 for a row keyed otherwise).
        /// </summary>
        [IgnoreProperty]
        public int Id { get { int id; return int.TryParse(RowKey, out id) ? id : 0; } set { RowKey = value.ToString(); } }
        /// <summary>Due date of the project's current milestone (MilestoneId), for the case CaseId.</summary>
        public DateTime? OverDue { get; set; }
        /// <summary>
        /// Progress starts at 0, and no range is enforced here.
        /// </summary>
        public int Progress { get; set; }
        /// <summary>
        /// MilestoneId and CaseId are plain ints that start at 0, and nothing here checks them
        /// against other rows.
        /// </summary>
        public int MilestoneId { get; set; }
        public int CaseId { get; set; }
        /// <summary>
        /// Kept apart from StartDate and EndDate, and no pair is checked for order.
        /// </summary>
        public DateTime? ActualStartDate { get; set; }
        public DateTime? ActualEndDate { get; set; }
    }


    /// <summary>
    /// One task row under a project. ProjectRowKey is a plain string column, and nothing here
    /// confirms that it matches an existing project's RowKey.
    /// </summary>
    public class ProjectTaskEntity : TableEntity
    {
        public ProjectTaskEntity()
        {
            this.ProjectRowKey = string.Empty;
            this.TaskID = string.Empty;
            this.TaskDescription = string.Empty;
            this.Manager = string.Empty;
            this.CreatedBy = string.Empty;
            this.ModifiedBy = string.Empty;
        }
        
        public string ProjectRowKey { get; set; }
        public string TaskID { get; set; }
        public string TaskDescription { get; set; }
        public string Manager { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
    }
    

    /// <summary>
    /// A request row carrying workflow, people, money and status data. People fields such as
    /// Approvers, Reviewers and RequestCollaborators are single strings, so any list they hold is
    /// packed into text.
    /// </summary>
    public class RequestEntity : TableEntity
    {
        /// <summary>
        /// Strings start as "", money values at 0, and RequiredByDate, SubmittedOn and
        /// StatusDateChangedOn without a value. The five status ints are not set, so they start at
        /// 0.
        /// </summary>
        public RequestEntity()
        {
            this.RequestTitle= string.Empty;
            this.RequestType = string.Empty;
            this.Description = string.Empty;
            this.Requestor = string.Empty;
            this.BusinessArea = string.Empty;
            this.ContractArea = string.Empty;
            this.BusinessAreaPath = string.Empty;
            this.AssignedTo = string.Empty;
            this.Submittedby = string.Empty;
            this.Requiredby = string.Empty;
            this.Priority = string.Empty;
            this.Status = string.Empty;
            // IsDraft and IsStandard start as "No", and InRecycleBin also starts as "No", so
            // IsDeleted is false on a new request.
            this.IsDraft = "No";
            this.IsStandard = "No";
            this.Approvers = string.Empty;
            this.Reviewers = string.Empty;
            this.InRecycleBin = "No";
            this.CreatedBy = string.Empty;
            this.ModifiedBy = string.Empty;
            this.ApprovalWorkflow = string.Empty;
            this.ReviewWorkflow = string.Empty;
            this.BusinessAreaOwners = string.Empty;
            this.ContractAreaAdministrators = string.Empty;
            this.CancellationNotes = string.Empty;
            this.CancelledBy = string.Empty;
            this.Project = string.Empty;
            this.ProjectTask = string.Empty;
            this.ProjectManager = string.Empty;
            this.ReviewedBy = string.Empty;
            this.ApprovedBy = string.Empty;
            this.Counterparty = string.Empty;
            this.CompanyProfile = string.Empty;
            this.ContractValue = 0;
            this.ContractCurrency = string.Empty;
            this.BaseContractValue = 0;
            this.BaseContractValueCurrency = string.Empty;
            this.RelatedContracts = string.Empty;

            this.RequestCollaborators = string.Empty;
            this.Permission = string.Empty;
            this.IsDraftByCurrent = string.Empty;
            this.PreviousStatus = string.Empty;
            // This flag uses lowercase "false" rather than the "No" the other flags use, so text
            // comparisons against it must match this spelling.
            this.ContractCreated = "false";
        }

        public string RequestTitle { get; set; }
        public string RequestType { get; set; }
        public string Description { get; set; }
        public string Requestor { get; set; }
        public string ContractArea { get; set; }
        public string BusinessArea { get; set; }
        public string BusinessAreaPath { get; set; }
        public string BusinessAreaOwners { get; set; }
        public string ContractAreaAdministrators { get; set; }
        public string ApprovalWorkflow { get; set; }
        public string ReviewWorkflow { get; set; }
        public string AssignedTo { get; set; }

        public string Status { get; set; }
        public DateTime? SubmittedOn { get; set; }
        public string IsStandard { get; set; }
        public string IsDraft { get; set; }
        public string Submittedby { get; set; }
        /// <summary>
        /// Requiredby is text and RequiredByDate is a separate nullable date. Neither is kept in
        /// step with the other by this class.
        /// </summary>
        public string Requiredby { get; set; }
        public string Priority { get; set; }
        public string Reviewers { get; set; }
        public string Approvers { get; set; }
        public string InRecycleBin { get; set; }
        /// <summary>
        /// True when the request is in the recycle bin (InRecycleBin "Yes"). Read-only, so it is
        /// not a stored column.
        /// </summary>
        public bool? IsDeleted
        {
            // Uses an ordinal, case-sensitive comparison: "Yes" gives true, while "yes", "No", ""
            // or null give false. The nullable result therefore never holds null.
            get { return InRecycleBin == "Yes"; }
        }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string CancellationNotes { get; set; }
        public string CancelledBy { get; set; }
        public string Project { get; set; }
        public string ProjectTask { get; set; }
        public string ProjectManager { get; set; }
        
        public string Counterparty { get; set; }
        public string CompanyProfile { get; set; }
        public double ContractValue { get; set; }
        public string ContractCurrency { get; set; }
        public double BaseContractValue { get; set; }
        public string BaseContractValueCurrency { get; set; }
        public string RelatedContracts { get; set; }

        public string RequestCollaborators { get; set; }
        public string IsDraftByCurrent { get; set; }
        public string ApprovedBy { get; set; }
        public string ReviewedBy { get; set; }
        public string Permission { get; set; }
        public DateTime? RequiredByDate { get; set; }
        public DateTime? StatusDateChangedOn { get; set; }

        /// <summary>
        /// Five int counters whose names match the values in StatusList below. Each starts at 0.
        /// </summary>
        public int StatusNew { get; set; }
        public int StatusAwaitingApp { get; set; }
        public int StatusApproved { get; set; }
        public int StatusCompleted { get; set; }
        public int StatusOnHold { get; set; }
        /// <summary>
        /// PreviousStatus is a free string that starts as "", and nothing here checks it against
        /// the StatusList keys.
        /// </summary>
        public string PreviousStatus { get; set; }
        public string ContractCreated { get; set; }

        /// <summary>
        /// A static field shared by all instances, and not a property, so the SDK never writes it
        /// as a column. It maps a status text to the name of the matching counter property. For
        /// example, "Awaiting Approval" gives "StatusAwaitingApp". Keys are case-sensitive, and
        /// indexing with an unlisted status such as "Cancelled" throws KeyNotFoundException. The
        /// dictionary is public and mutable, so a change to it is visible to all code.
        /// </summary>
        public static Dictionary<string, string> StatusList = new Dictionary<string, string>()
        {
            {"New", "StatusNew" },
            {"Awaiting Approval", "StatusAwaitingApp" },
            {"Approved", "StatusApproved" },
            {"Completed", "StatusCompleted" },
            {"On Hold", "StatusOnHold" },
        };
    }

    /// <summary>
    /// A plain name and value pair with no table mapping. Both strings start as "".
    /// </summary>
    public class RequestMetadata
    {
        public RequestMetadata()
        {
            this.MetadataName = string.Empty;
            this.MetadataValue = string.Empty;
        }

        public string MetadataName { get; set; }
        public string MetadataValue { get; set; }
    }

    /// <summary>
    /// A document attached to a request through the RequestID string. InRecycleBin starts as ""
    /// here, unlike RequestEntity's "No", and this class has no IsDeleted helper.
    /// </summary>
    public class RequestDocumentEntity : TableEntity
    {
        public RequestDocumentEntity()
        {
            this.RequestID = string.Empty;
            this.DocumentName = string.Empty;
            this.DocumentUrl = string.Empty;
            this.InRecycleBin = string.Empty;
            this.CreatedBy = string.Empty;
            this.ModifiedBy = string.Empty;
            this.DocumentType= string.Empty;
            this.Description = string.Empty;
            this.CreationMode= string.Empty;
            this.TemplateName= string.Empty;
            
        }
        
        public string RequestID { get; set; }
        public string DocumentName { get; set; }
        public string DocumentType { get; set; }
        public string Description { get; set; }
        public string DocumentUrl { get; set; }
        public string InRecycleBin { get; set; }
        public string CreationMode { get; set; }
        public string TemplateName { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
    }

    /// <summary>
    /// A note on a request. It has only CreatedBy and Created for audit, with no modified columns.
    /// SendTo is a single string.
    /// </summary>
    public class RequestNotesEntity : TableEntity
    {
        public RequestNotesEntity()
        {
            this.RequestID = string.Empty;
            this.Note = string.Empty;
            this.SendTo = string.Empty;
            this.CreatedBy = string.Empty;
        }
        
        public string RequestID { get; set; }
        public string Note { get; set; }
        public string SendTo { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
    }

    /// <summary>
    /// A stored status value with audit columns. It is not tied in code to the StatusList keys, so
    /// any text can be saved.
    /// </summary>
    public class RequestStatusEntity : TableEntity
    {
        public RequestStatusEntity()
        {
            this.RequestStatus= string.Empty;
            this.CreatedBy = string.Empty;
            this.ModifiedBy = string.Empty;
        }
        
        public string RequestStatus { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
    }
}
