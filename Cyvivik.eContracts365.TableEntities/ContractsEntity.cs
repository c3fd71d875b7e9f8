/*
 * Holds a full contract record as one wide Azure Table storage row: a TableEntity whose public
 * properties are each stored as a column. These cover titles, parties, money values, workflow
 * settings, permissions, term and renewal data, notice details and one int per status. Most yes/no
 * flags are strings such as "Yes" and "No" rather than bools, money values are doubles, and dates
 * are nullable. The static StatusList ties each status display name to the name of the int
 * property kept for that status. Azure Table storage limits an entity to 255 properties, including
 * PartitionKey, RowKey and Timestamp, and to 1 MiB in total, so any added column must stay within
 * both limits.
 */
using System;
using System.Collections.Generic;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    public partial class ContractsEntity : TableEntity
    {
        /// <summary>
        /// The constructor gives nearly every string an empty value and every number zero, so both
        /// a new instance and a stored row missing a column read as empty rather than null.
        /// ReviewWorkflow, SignatureWorkflow, ContractAutoTerm, AutoContractRenewTermCount,
        /// ShareMailIDs, LegalNoticetoUser and CustomDateFieldsInByte are left unset and so start
        /// null. The three bools start false and every date starts null.
        /// </summary>
        public ContractsEntity()
        {
            // RowKey is copied once, at construction. Because ID is a separate property, setting
            // RowKey later does not change ID. When a row is read, ID holds the row's stored ID
            // column, or this copied value if the row has none.
            ID = RowKey;
            ContractTitle = "";
            ContractNumber = "";
            Counterparty = "";
            ContractArea = "";
            BusinessArea = "";
            ContractType = "";
            Status = "";
            ContractValue = 0;
            ContractCurrency = "";
            Stage = "";
            Tags = "";
            TransactionType = "";
            ContractClass = "";
            CompanyProfile = "";
            OriginatingParty = "";
            OriginatingPartyType = "";
            Description = "";
            RelatedContractID = "";
            RelatedContract = "";
            RelationshipType = "";
            ContractTemplateName = "";
            BaseContractValue = 0;
            BaseContractValueCurrency = "";
            Renewable = "";
            RenewedBy = "";
            IsRenewed = "";
            NeedApprovalForRenewal = "";
            Extendable = "";
            IsExtended = "";
            NeedApprovalForExtension = "";
            Amendable = "";
            IsAmended = "";
            NeedApprovalForAmendment = "";
            ReviewedBy = "";
            ApprovedBy = "";
            ContractPricingType = "";
            BillingAmount = "";
            BillingFrequency = "";
            ContractPrivacy = "";
            PermissionAssignment = "";
            BusinessOwners = "";
            ContractManagers = "";
            Reviewers = "";
            Approvers = "";
            Signees = "";
            ExternalSignees = "";
            SignedBy = "";
            ExternalSignedBy = "";
            SharedWith = "";
            BusinessUsers = "";
            CreatedBy = "";
            ModifiedBy = "";
            Permission = "";
            PaymentType = "";
            CancelledBy = "";
            CancellationNotes = "";
            ExpiredBy = "";
            RenewalRemaining = 0;
            StatusChangedAlert = "";
            FinalizedDocumentsUrl = "";
            DraftDocumentsUrl = "";
            // Ten flags start as "No": InRecycleBin, CustomPermission, IsPublic, IsDraft,
            // IsStandard, IsFinalized, AutoRenew, IsCompanyTemplate, TaxExempt and ActiveDispute.
            // Other flag-like strings such as Renewable, IsRenewed or IsActive start empty, so a
            // check for "No" is false for them until something sets a value.
            InRecycleBin = "No";
            CustomPermission = "No";
            ReadOnlyPermissions = "";
            ReadWritePermissions = "";
            FullControlPermissions = "";
            IsPublic = "No";
            RenewalNotes = "";
            RenewalChecklist = "";
            RenewalChecklistAmendments = "";
            BusinessAreaOwners = "";
            ContractAreaAdministrators = "";
            ApprovalWorkflow = "";
            RenewWorkflow = "";
            ShareWorkflow = "";
            BusinessAreaPath = "";
            IsDraft = "No";
            IsStandard = "No";
            ContractDocumentsUrl = "";
            AmendmentDocumentsUrl = "";
            Project = "";
            ProjectTask = "";
            ProjectManager = "";
            Labels = "";
            RelatedRequestID = "";
            IsFinalized = "No";
            FinalizedBy = "";
            ContractTermType = "";
            // ContractTermEntity starts AutoRenew empty, so the two types begin with different
            // values for the same setting.
            AutoRenew = "No";
            ScheduledRenewal = "";
            RenewableTerm = "";
            SendRenewReminderTo = "";
            RenewReminder1 = 0;
            RenewReminder2 = 0;
            RenewReminder3 = 0;
            RenewReminder1Condition = "";
            RenewReminder2Condition = "";
            RenewReminder3Condition = "";
            Requestor = "";
            AutoIncrmentNumber = "";
            LicenceType = "";
            LastActivityBy = "";
            LastActivity = "";
            ContractTerm = "";
            ContractTermChoices = "";
            RelatedClause = "";
            StatusNew = 0;
            StatusAwaitingApp = 0;
            StatusApproved = 0;
            StatusAwaitingReview = 0;
            StatusReview = 0;
            StatusInNegotiation = 0;
            StatusNegotiationComp = 0;
            StatusAwaitingSign = 0;
            StatusSigned = 0;
            ContractTermNotes = "";
            CounterpartyNotices = "";
            ResendRequiresAuth = "";
            ContractConfirmSendTerm = "";
            CounterpartyNoticesRenewal = "";
            CounterpartyNoticesCancel = "";
            RequiresAuth = "";
            RenewalConfirmParticipantsCC = "";
            RenewalConfirmParticipants = "";
            RenewalConfirmParticipantsXML = "";
            RenewalConfirmOverall = "";
            ContractAutoTermChoices = "";
            RelatedContracts = "";
            IsCompanyTemplate = "No";
            AreasofModification = "";
            TemplateModificationNotes = "";
            DocumentPhysicalLocation = "";
            PrimaryAuthors = "";
            SharedwithInternal = "";
            RequestSubmittedby = "";
            SignatureStatus = "";
            CounterpartySignatureInformation = "";
            CompanySignatureInformation = "";
            WitnessSignatureInformation = "";
            SendNoticesfor = "";
            AddressforNoticeCounterparty = "";
            AddressforNoticeCompany = "";
            LegalNoticeUserCounterparty = "";
            LegalNoticeUserCompany = "";
            LegalNoticeEmailIDCounterparty = "";
            LegalNoticeFacsimilieCounterparty = "";
            LegalNoticeEmailIDCompany = "";
            LegalNoticeFacsimilieCompany = "";
            PaymentMethod = "";
            ProductorServiceDescription = "";
            EstimatedTotalRevenue = 0;
            EstimatedYearlyRevenue = 0;
            RevenueMinimumCommitment = 0;
            RevenueBestCase = 0;
            OutstandingRevenue = 0;
            RevenueTillDate = 0;
            TaxExempt = "No";
            PurposeofProcurement = "";
            ProcurementCategory = "";
            ActiveDispute = "No";
            DisputeorRemedyNotes = "";
            ArbirtrationNotes = "";
            SourceofFunds = "";
            EstimatedTotalSpend = 0;
            EstimatedYearlySpend = 0;
            MinimumSpendCommitment = 0;
            OutstandingSpend = 0;
            SpendTillDate = 0;
            DurationforRemedy = "";
            RemediesorDamages = "";
            PreviousStatus = "";
            CloseOut = "";
            // Alerts default to on here, as they do in ContractTermEntity.
            AlertsEnabled = "Yes";
            AutoLabels = "";
            RequestTitle = "";
            CustomDateFields = "";
            SummeryBlobURL = "";
            CCUsers = "";
            ContractRoleUsers = "";
            PrimaryNegotiators = "";
            IsActive = "";
            CopyLinkId = "";
            CopyLinkValidity = "";
            UserAddedOutsideBA = "";
        }


        public string ID { get; set; }
        public string ContractTitle { get; set; }
        public string ContractNumber { get; set; }
        public string Counterparty { get; set; }
        public string ContractArea { get; set; }
        public string BusinessArea { get; set; }
        public string ContractType { get; set; }
        /// <summary>
        /// Status is a free string with no check here; StatusList holds the exact texts it maps,
        /// such as "Awaiting Signatures" to StatusAwaitingSign.
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// Money values are doubles, which are binary floating point: 0.1 plus 0.2 gives
        /// 0.30000000000000004, so exact totals or equality tests on these need rounding.
        /// </summary>
        public double ContractValue { get; set; }
        public string ContractCurrency { get; set; }
        public string Stage { get; set; }

        public string Tags { get; set; }

        public string TransactionType { get; set; }
        public string ContractClass { get; set; }
        public string CompanyProfile { get; set; }
        public string OriginatingParty { get; set; }
        public string OriginatingPartyType { get; set; }
        public string Description { get; set; }
        public string RelatedContractID { get; set; }
        public string RelatedContract { get; set; }
        public string RelationshipType { get; set; }
        public string ContractTemplateName { get; set; }
        /// <summary>
        /// Dates are nullable and start null, so an unset date is not DateTime.MinValue, a value
        /// Azure Table storage refuses to store.
        /// </summary>
        public DateTime? EffectiveDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public double BaseContractValue { get; set; }
        public string BaseContractValueCurrency { get; set; }
        public string Renewable { get; set; }
        public DateTime? LastRenewedDate { get; set; }        
        public string RenewedBy { get; set; }
        public string IsRenewed { get; set; }
        public string NeedApprovalForRenewal { get; set; }
        public string Extendable { get; set; }
        public string IsExtended { get; set; }
        public string NeedApprovalForExtension { get; set; }
        public string Amendable { get; set; }
        public string IsAmended { get; set; }
        public string NeedApprovalForAmendment { get; set; }
        public DateTime? LastSignatureDate { get; set; }
        public DateTime? LastReviewedDate { get; set; }
        public string ReviewedBy { get; set; }
        public DateTime? LastApprovedDate { get; set; }
        public string ApprovedBy { get; set; }    
        public string ContractPricingType { get; set; }
        /// <summary>
        /// BillingAmount is a string, unlike the double money fields, so it must be parsed before
        /// any numeric comparison or sum.
        /// </summary>
        public string BillingAmount { get; set; }
        public string BillingFrequency { get; set; }
        public string ContractPrivacy { get; set; }
        public string PermissionAssignment { get; set; }
        public string BusinessOwners { get; set; }
        public string ContractManagers { get; set; }
        public string Reviewers { get; set; }
        public string Approvers { get; set; }
        public string Signees { get; set; }
        public string ExternalSignees { get; set; }
        public string SignedBy { get; set; }
        public string ExternalSignedBy { get; set; }
        public string SharedWith { get; set; }
        public string BusinessUsers { get; set; }

        public DateTime? RenewalDate { get; set; }
        public DateTime? StartDate { get; set; }
        public string ContractTerm { get; set; }
        public string ContractTermChoices { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? Created { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string ModifiedBy { get; set; }
        public string Permission { get; set; }
        public string PaymentType { get; set; }
        public string CancelledBy { get; set; }
        public string CancellationNotes { get; set; }
        public DateTime? CancelledDate { get; set; }
        public string ExpiredBy { get; set; }
        public DateTime? ExpiredDate { get; set; }
        /// <summary>
        /// RenewalRemaining is a double here but an int in ContractRenewalEntity. Moving a value
        /// into that type needs an explicit cast, which truncates, so 2.7 becomes 2.
        /// </summary>
        public double RenewalRemaining{get;set;}
        public DateTime? TermEndDate { get; set; }
        public string StatusChangedAlert { get; set; }        
        public string FinalizedDocumentsUrl { get; set; }
        public string DraftDocumentsUrl { get; set; }
        public string InRecycleBin { get; set; }
        public string CustomPermission { get; set; }
        public string ReadOnlyPermissions { get; set; }
        public string ReadWritePermissions { get; set; }
        public string FullControlPermissions { get; set; }
        public string IsPublic { get; set; }
        public string RenewalNotes { get; set; }
        public string RenewalChecklist { get; set; }
        public string RenewalChecklistAmendments { get; set; }
        public string BusinessAreaPath { get; set; }
        public string BusinessAreaOwners { get; set; }
        public string ContractAreaAdministrators { get; set; }
        /// <summary>
        /// Set when a user's roles are handed to another user (SettingsController's replace of a user):
        /// the contract's owner, contract area administrator or business area owner changed, so its permissions are updated.
        /// </summary>
        public bool IsContractOwner { get; set; }
        /// <summary>
        /// These are plain bools, unlike the string flags, so they start false and are stored as
        /// boolean columns.
        /// </summary>
        public bool IsContractAreaAdmin { get; set; }
        public bool IsBusinessAreaOwner { get; set; }
        public string ApprovalWorkflow { get; set; }
        public string ReviewWorkflow { get; set; }
        public string RenewWorkflow { get; set; }
        public string SignatureWorkflow { get; set; }
        public string IsDraft { get; set; }
        public string IsStandard { get; set; }
        public string ContractDocumentsUrl { get; set; }
        public string AmendmentDocumentsUrl { get; set; }
        public string Project { get; set; }
        public string ProjectTask { get; set; }
        public string ProjectManager { get; set; }
        public string Labels { get; set; }
        public string RelatedRequestID { get; set; }
        public string IsFinalized { get; set; }
        public DateTime? FinalizedDate { get; set; }
        public string FinalizedBy { get; set; }
        public string ContractTermType { get; set; }
        public DateTime? NextEvaluationDate { get; set; }
        public string AutoRenew { get; set; }
        public DateTime? AutoExpireOn { get; set; }
        public string ScheduledRenewal { get; set; }
        public string RenewableTerm { get; set; }
        public string SendRenewReminderTo { get; set; }
        /// <summary>
        /// The reminder values are ints set to 0, the same as an unset int, so a stored zero cannot
        /// be told apart from a reminder that was never set.
        /// </summary>
        public int RenewReminder1 { get; set; }
        public int RenewReminder2 { get; set; }
        public int RenewReminder3 { get; set; }
        public string RenewReminder1Condition { get; set; }
        public string RenewReminder2Condition { get; set; }
        public string RenewReminder3Condition { get; set; }
        public string Requestor { get; set; }
        public string AutoIncrmentNumber { get; set; }
        public string LicenceType { get; set; }
        public string RelatedContracts { get; set; }
        public DateTime? LastActivityOn { get; set; }
        public string LastActivityBy { get; set; }
        public string LastActivity { get; set; }


        public string RelatedClause { get; set; }


        public DateTime? StatusDateChangedOn { get; set; }
        /// <summary>
        /// There is one int per StatusList entry, all starting at 0. Each property name must stay
        /// equal to its matching StatusList value, because the dictionary refers to these
        /// properties by name as strings and renaming a property would not update it.
        /// </summary>
        public int StatusNew { get; set; }
        public int StatusAwaitingApp { get; set; }
        public int StatusApproved { get; set; }
        public int StatusAwaitingReview { get; set; }
        public int StatusReview { get; set; }
        public int StatusInNegotiation { get; set; }
        public int StatusNegotiationComp { get; set; }
        public int StatusAwaitingSign { get; set; }
        public int StatusSigned { get; set; }
        public string ContractTermNotes { get; set; }


        public string RenewalConfirmOverall { get; set; }


        public DateTime? InitialTermEndDate { get; set; }
        public DateTime? NextTermStartDate { get; set; }
        public DateTime? NextTermEndDate { get; set; }
        /// <summary>
        /// ContractAutoTerm starts null, unlike ContractAutoTermChoices below, which starts empty.
        /// </summary>
        public string ContractAutoTerm { get; set; }
        public string ContractAutoTermChoices { get; set; }
        /// <summary>
        /// AutoContractRenewTermCount starts null; as a string, any numeric use needs parsing that
        /// handles both null and empty values.
        /// </summary>
        public string AutoContractRenewTermCount { get; set; }
        public string RequiresAuth { get; set; }
        public string ResendRequiresAuth { get; set; }
        public string RenewalConfirmParticipants { get; set; }
        public string RenewalConfirmParticipantsXML { get; set; }
        public string ContractConfirmSendTerm { get; set; }
        public DateTime? ContractConfirmSendDate { get; set; }
        public DateTime? ContractConfirmSendDateNextCC { get; set; }
        public string RenewalConfirmParticipantsCC { get; set; }
        public string CounterpartyNotices { get; set; }
        public string CounterpartyNoticesRenewal { get; set; }
        public DateTime? CounterpartyNoticesRenewalDate { get; set; }
        public string CounterpartyNoticesCancel { get; set; }
        public DateTime? CounterpartyNoticesCancelDate { get; set; }


        /// <summary>
        /// PreviousStatus starts empty and, like Status, is a free string not checked against the
        /// StatusList keys.
        /// </summary>
        public string PreviousStatus { get; set; }
        /// <summary>
        /// The ;-separated mail IDs of the contract's owners, as DocumentManager.UpdateGlobalOwnerforContractFolder sets them.
        /// </summary>
        public string ShareMailIDs { get; set; }
        public string ShareWorkflow { get; set; }
        public string CloseOut { get; set; }


        public string IsCompanyTemplate { get; set; }
        public string AreasofModification { get; set; }
        public string TemplateModificationNotes { get; set; }
        public string DocumentPhysicalLocation { get; set; }
        public string PrimaryAuthors { get; set; }
        public string PrimaryNegotiators { get; set; }
        public string SharedwithInternal { get; set; }
        public string RequestSubmittedby { get; set; }
        public string SignatureStatus { get; set; }
        public string CounterpartySignatureInformation { get; set; }
        public string CompanySignatureInformation { get; set; }
        public string WitnessSignatureInformation { get; set; }
        public string SendNoticesfor { get; set; }
        public string AddressforNoticeCounterparty { get; set; }
        public string AddressforNoticeCompany { get; set; }
        public string LegalNoticeUserCounterparty { get; set; }
        public string LegalNoticeUserCompany { get; set; }
        public string LegalNoticeEmailIDCompany { get; set; }
        public string LegalNoticeFacsimilieCompany { get; set; }
        public string LegalNoticeEmailIDCounterparty { get; set; }
        public string LegalNoticeFacsimilieCounterparty { get; set; }
        /// <summary>
        /// LegalNoticetoUser starts null, while the other legal notice strings start empty.
        /// </summary>
        public string LegalNoticetoUser { get; set; }
        public string PaymentMethod { get; set; }
        public string ProductorServiceDescription { get; set; }
        /// <summary>
        /// Revenue and spend figures are doubles that start at 0, so a zero can mean either no
        /// amount or an amount never entered.
        /// </summary>
        public double EstimatedTotalRevenue { get; set; }
        public double EstimatedYearlyRevenue { get; set; }
        public double RevenueMinimumCommitment { get; set; }
        public double RevenueBestCase { get; set; }
        public double OutstandingRevenue { get; set; }
        public double RevenueTillDate { get; set; }
        public string TaxExempt { get; set; }
        public string PurposeofProcurement { get; set; }
        public string ProcurementCategory { get; set; }
        public string ActiveDispute { get; set; }
        public string DisputeorRemedyNotes { get; set; }
        public string ArbirtrationNotes { get; set; }
        public string SourceofFunds { get; set; }
        public double EstimatedTotalSpend { get; set; }
        public double EstimatedYearlySpend { get; set; }
        public double MinimumSpendCommitment { get; set; }
        public double OutstandingSpend { get; set; }
        public double SpendTillDate { get; set; }
        public string DurationforRemedy { get; set; }
        public string RemediesorDamages { get; set; }


        public string AlertsEnabled { get; set; }
        public string AutoLabels { get; set; }
        public string RequestTitle { get; set; }
        /// <summary>
        /// Table storage caps each string or binary property at 64 KiB, so a string column holds at
        /// most about 32,000 UTF-16 characters, and longer text must be kept elsewhere.
        /// </summary>
        public string CustomDateFields { get; set; }
        /// <summary>
        /// CustomDateFieldsInByte is the only binary column. It starts null, and no code here fills
        /// it from CustomDateFields.
        /// </summary>
        public byte[] CustomDateFieldsInByte { get; set; }
        public string SummeryBlobURL { get; set; }

        public string CCUsers { get; set; }
        public string ContractRoleUsers { get; set; }
        
        public string IsActive { get; set; }
        public string CopyLinkId { get; set; }
        public string CopyLinkValidity { get; set; }
        /// <summary>
        /// The copy-link dates start null, while CopyLinkId and CopyLinkValidity start empty.
        /// </summary>
        public DateTime? CopyLinkValidTill { get; set; }
        public DateTime? CopyLinkCreated { get; set; }

        public string UserAddedOutsideBA { get; set; }

        /// <summary>
        /// StatusList maps each status display name to the name of its property, with nine entries
        /// for the nine Status ints. Keys use the default case-sensitive comparer: "Reviewed"
        /// yields "StatusReview", "reviewed" finds nothing, and the indexer throws
        /// KeyNotFoundException for an unknown key. As a static field it is shared by all instances
        /// and is not part of any stored row, so an Add or Remove through it changes it for every
        /// caller.
        /// </summary>
        public static Dictionary<string, string> StatusList = new Dictionary<string, string>
        {
            { "New", "StatusNew" },
            { "Awaiting Approval", "StatusAwaitingApp" },
            { "Approved", "StatusApproved" },
            { "Awaiting Signatures", "StatusAwaitingSign" },
            { "Awaiting Review", "StatusAwaitingReview" },
            { "Reviewed", "StatusReview" },
            { "In Negotiation", "StatusInNegotiation" },
            { "Negotiation Complete", "StatusNegotiationComp" },
            { "Signed", "StatusSigned" }
        };

    }
}
