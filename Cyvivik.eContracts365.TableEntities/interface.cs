/*
 * Defines the records the contracts program keeps in Azure Table storage, plus two plain holder
 * classes that are never stored as rows. Each TableEntity subclass inherits PartitionKey, RowKey,
 * Timestamp and ETag from the storage library. Its public get/set properties of supported types
 * become the row's columns. Every constructor fills its string properties with "" or a fixed
 * default, so a new object reads as empty text rather than null. Flag-like values such as active,
 * published or completed are held as strings, mostly "Yes"/"No", not as bools.
 */
using System;
using System.Collections.Generic;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// Not a TableEntity, so it has no keys and is not written as a row. All four strings start as
    /// "", so callers can concatenate or compare them without testing for null.
    /// </summary>
    public class EmailDigestUser
    {
        public EmailDigestUser()
        {
            UserID = "";
            UserName = "";
            EmailID = "";
            Content = "";
        }

        public string UserID { get; set; }
        public string UserName { get; set; }
        public string EmailID { get; set; }
        public string Content { get; set; }
    }

    /// <summary>
    /// One row per amendment. ContractID and RequestID refer to other records by value only, and
    /// nothing here checks that those records exist. Review, approval, signing, completion and
    /// finalisation each pair a string state with a nullable DateTime, so a row can exist before
    /// any of these steps has a time recorded.
    /// </summary>
    public class AmendmentsEntity : TableEntity
    {
        public AmendmentsEntity()
        {
            ContractTitle = "";
            ContractID = "";
            RequestID = "";
            RequestTitle = "";
            AmendmentTitle = "";
            AmendmentType = "";
            AmendmentDescription = "";
            OriginatingCompany = "";
            ReasonForAmendment = "";
            NegotiationRequired = "";
            IsDocumentAvailable = "";
            IsReviewed = "";
            Reviewers = "";
            ApprovedOrDeclined = "";
            Approvers = "";
            IsSigned = "";
            Signee = "";
            NotifyUsers = "";
            EffectiveFrom = "";
            AmendmentComments = "";
            AmendedTermsNotes = "";
            AmendedClauseNotes = "";
            ChangeOfScopeNotes = "";
            ChangeInContractValue = "";
            RateOfChangeInContractValue = "";
            DateAfterAmendment = "";
            AttachmentURLs = "";
            CreatedBy = "";
            ModifiedBy = "";
            RequestedBy = "";
            // This is the only field in the class with a non-empty default. A newly built
            // amendment reports AmendmentCompleted as "No" until a caller changes it.
            AmendmentCompleted = "No";
            Status = "";
            IsContractValidityEnabled = "";
            UpdateContractEndDate = "";
            ContractValidityNotes = "";
            IsContractValueEnabled = "";
            ContractValueAfterAmendment = "";
            UpdateContractValue = "";
            ContractValueNotes = "";
            IsSOWEnabled = "";
            SummaryOfSOWAfterAmendment = "";
            ApprovalWorkflow = "";
            CCUsers = "";
            ApprovedBy = "";
            AmendmentFinalized = "";
            AmendmentFinalizedBy = "";
            FunderOrAccountName = "";
            FunderOrAccountNumber = "";
        }

        public string ContractID { get; set; }
        public string ContractTitle { get; set; }
        public string RequestID { get; set; }
        public string RequestTitle { get; set; }
        public string AmendmentTitle { get; set; }
        public string AmendmentType { get; set; }
        public string AmendmentDescription { get; set; }
        public string OriginatingCompany { get; set; }
        public string ReasonForAmendment { get; set; }
        public string NegotiationRequired { get; set; }
        public string IsDocumentAvailable { get; set; }
        public string IsReviewed { get; set; }
        public DateTime? LastReviewedDate { get; set; }
        public string Reviewers { get; set; }
        public string ApprovedOrDeclined { get; set; }
        public DateTime? LastApprovedOrDeclinedDate { get; set; }
        public string Approvers { get; set; }
        public string IsSigned { get; set; }
        public DateTime? LastSignedDate { get; set; }
        public string Signee { get; set; }
        public string NotifyUsers { get; set; }
        public string EffectiveFrom { get; set; }
        public string AmendmentComments { get; set; }
        public string AmendedTermsNotes { get; set; }
        public string AmendedClauseNotes { get; set; }
        public string ChangeOfScopeNotes { get; set; }
        public string ChangeInContractValue { get; set; }
        public string RateOfChangeInContractValue { get; set; }
        public DateTime? AmendedDate { get; set; }
        public string DateAfterAmendment { get; set; }
        public string AttachmentURLs { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Unlike the other dates, Created and Modified are non-nullable. If left unset they hold
        /// DateTime.MinValue, which is earlier than the lowest date the table service accepts.
        /// Callers must therefore assign both before an insert or update.
        /// </summary>
        public DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime Modified { get; set; }
        public string RequestedBy { get; set; }
        public string AmendmentCompleted { get; set; }
        public DateTime? AmendmentCompletedDate { get; set; }
        public string AmendmentFinalized { get; set; }
        public DateTime? AmendmentFinalizedDate { get; set; }
        public string AmendmentFinalizedBy { get; set; }
        public string Status { get; set; }
        public DateTime? EffectiveDate { get; set; }
        public string IsContractValidityEnabled { get; set; }
        public DateTime? ContractEndDateAfterAmendment { get; set; }
        public string UpdateContractEndDate { get; set; }
        public string ContractValidityNotes { get; set; }
        public string IsContractValueEnabled { get; set; }
        public string ContractValueAfterAmendment { get; set; }
        public string UpdateContractValue { get; set; }
        public string ContractValueNotes { get; set; }
        public string IsSOWEnabled { get; set; }
        public string SummaryOfSOWAfterAmendment { get; set; }
        public string ApprovalWorkflow { get; set; }
        public string CCUsers { get; set; }
        public string ApprovedBy { get; set; }
        public string FunderOrAccountName { get; set; }
        public string FunderOrAccountNumber { get; set; }
    }

    /// <summary>
    /// A node in a business-area tree: ParentBusinessAreaID names the parent by its id string.
    /// ChildrenData is a List, a type the table serializer cannot store as a column, so it never
    /// comes back from a query. It is empty on a freshly read row, and any tree has to be assembled
    /// in memory after reading.
    /// </summary>
    public class BusinessAreasEntity : TableEntity
    {
        public BusinessAreasEntity()
        {
            ChildrenData = new List<BusinessAreasEntity>();
            ParentBusinessAreaID = "";
            BusinessAreaName = "";
            Owner = "";
            ContractType = "";
            Description = "";
            Currency = "";
            LegalEntity = "";
            ContractNumbering = "";
            DocumentTemplates = "";
            DocumentTypes = "";
            InheritFromParent = "";
            RequestType = "";
            DocLibName = "";
            Abbreviation = "";
            // The document-library settings start with fixed values: Major versioning, no
            // checkout, WordOnline default view, external upload allowed, Read security, and
            // creation at ContractArea level. Callers that do not set these columns get these
            // values.
            DocVersion = "Major";
            DocCheckout = "No";
            DocDefaultView = "WordOnline";
            DocUploadExternal = "Yes";
            DocSecurity = "Read";
            ConfigureContractType = "";
            DocLibCreation = "ContractArea";
            // This copies DocLibName's value at this moment, which is still "", so DocEntityName
            // starts empty. Later setting DocLibName does not update it, so a caller that needs
            // the two to match has to assign both.
            DocEntityName = DocLibName;
            CCUsers = "";
        }

        public string ParentBusinessAreaID { get; set; }
        public string BusinessAreaName { get; set; }
        public string Owner { get; set; }
        public List<BusinessAreasEntity> ChildrenData { get; set; }
        public string ContractType { get; set; }
        public string Description { get; set; }
        public string Currency { get; set; }
        public string LegalEntity { get; set; }
        public string ContractNumbering { get; set; }
        public string DocumentTemplates { get; set; }
        public string DocumentTypes { get; set; }
        public string InheritFromParent { get; set; }
        public string RequestType { get; set; }
        public string DocLibName { get; set; }
        public string Abbreviation { get; set; }
        public string DocVersion { get; set; }
        public string DocCheckout { get; set; }
        public string DocDefaultView { get; set; }
        public string DocUploadExternal { get; set; }
        public string DocSecurity { get; set; }
        public string ConfigureContractType { get; set; }
        public string DocLibCreation { get; set; }
        public string DocEntityName { get; set; }
        public string CCUsers { get; set; }
    }

    /// <summary>
    /// A plain tally that is not stored as a table row. Count starts at 0, so a caller can
    /// increment it directly for each item it groups under a name and location.
    /// </summary>
    public class BusinessAreaCount
    {
        public BusinessAreaCount()
        {
            BusinessAreaName = "";
            BusinessAreaLocation = "";
            Count = 0;
        }

        public string BusinessAreaName { get; set; }
        public string BusinessAreaLocation { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// A named group of clause text. ID is its own string column, separate from RowKey. Lookups by
    /// ID and by key are independent unless whoever writes the row keeps the two equal. Here
    /// Created and Modified are nullable, so unset values do not hit the table's date limit.
    /// </summary>
    public class ClauseGroupEntity : TableEntity
    {
        public ClauseGroupEntity()
        {
            GroupTitle = "";
            Instruction = "";
            ID = "";
            // IsActive and IsDuplicated start as "No", while IsPublished starts as "". Code that
            // compares against "No" will therefore treat an unset IsPublished differently from an
            // inactive group.
            IsActive = "No";
            IsDuplicated = "No";
            IsPublished = "";
            Categories = "";
            CreatedBy = "";
            ModifiedBy = "";
            GroupMetadata = "";
            LanguagesID = "";
            LanguagesMetadata = "";
        }

        public string GroupTitle { get; set; }
        public string Instruction { get; set; }
        public string ID { get; set; }
        public string IsActive { get; set; }
        public string IsDuplicated { get; set; }
        public string IsPublished { get; set; }
        public string Categories { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string GroupMetadata { get; set; }
        public string LanguagesID { get; set; }
        public string LanguagesMetadata { get; set; }
    }

    /// <summary>
    /// One clause wording row. GroupID and GroupsID are separate columns and nothing here keeps
    /// them in step. ParentLanguageID refers to another language row by id string only.
    /// </summary>
    public class ClauseLanguageEntity : TableEntity
    {
        public ClauseLanguageEntity()
        {
            GroupID = "";
            LanguageTitle = "";
            ID = "";
            TermCategory = "";
            // IsDefaultLanguage, IsAlternativeLanguage and IsRelatedClause default to "No".
            // IsActive, Status, Statuslevel and IsPublished start empty, so a check for "No" does
            // not match an unset value of those.
            IsDefaultLanguage = "No";
            IsAlternativeLanguage = "No";
            ParentLanguageID = "";
            Keywords = "";
            Instruction = "";
            LanguageText = "";
            Tips = "";
            Status = "";
            IsPublished = "";
            IsRelatedClause = "No";
            // Each of these is a single string column. Relating one language to several others
            // means packing all their ids into that one string, and the reader has to unpack them
            // the same way.
            MutuallyExclusiveWith = "";
            MutuallyInclusiveWith = "";
            CreatedBy = "";
            ModifiedBy = "";
            Description = "";
            LanguageMetadata = "";
            IsActive = "";
            Statuslevel = "";
            GroupsID = "";
            GroupMetadata = "";
        }

        public string GroupID { get; set; }
        public string LanguageTitle { get; set; }
        public string ID { get; set; }
        public string TermCategory { get; set; }
        public string IsDefaultLanguage { get; set; }
        public string IsAlternativeLanguage { get; set; }
        public string ParentLanguageID { get; set; }
        public string Keywords { get; set; }
        public string Instruction { get; set; }
        public string LanguageText { get; set; }
        public string Tips { get; set; }
        public string Status { get; set; }
        public string IsPublished { get; set; }
        public string IsRelatedClause { get; set; }
        public string MutuallyExclusiveWith { get; set; }
        public string MutuallyInclusiveWith { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string Description { get; set; }
        public string LanguageMetadata { get; set; }
        public string IsActive { get; set; }
        public string Statuslevel { get; set; }
        public string GroupsID { get; set; }
        public string GroupMetadata { get; set; }
    }

    /// <summary>
    /// A comment row. ObjectID and ContractID are single strings, so each comment is tied to at
    /// most one object and one contract. Two comments on the same object need two rows with
    /// different keys.
    /// </summary>
    public class ClauseCommentsEntity : TableEntity
    {
        public ClauseCommentsEntity()
        {
            ObjectID = "";
            ContractID = "";
            Comment = "";
            CommentType = "";
            CreatedBy = "";
            ModifiedBy = "";
        }

        public string ObjectID { get; set; }
        public string ContractID { get; set; }
        public string Comment { get; set; }
        public string CommentType { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
    }

    /// <summary>
    /// A tag row: ObjectType and ObjectValue together identify what is tagged. Tags is one string,
    /// so multiple tags share that single column. GroupID is the only other reference to a clause
    /// group.
    /// </summary>
    public class ClauseTagEntity : TableEntity
    {
        public ClauseTagEntity()
        {
            ObjectType = "";
            ObjectValue = "";
            AutoTag = "";
            Tags = "";
            CreatedBy = "";
            ModifiedBy = "";
            GroupID = "";
        }

        public string ObjectType { get; set; }
        public string ObjectValue { get; set; }
        public string AutoTag { get; set; }
        public string Tags { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string GroupID { get; set; }
    }

    /// <summary>
    /// A link row pairing one GroupID with one LanguageID. Because each row holds one pair, a
    /// language belonging to several groups needs one row per group. Removing a link means deleting
    /// that row by its keys.
    /// </summary>
    public class ClauseMappingEntity : TableEntity
    {
        public ClauseMappingEntity()
        {
            GroupID = "";
            LanguageID = "";
            CreatedBy = "";
            ModifiedBy = "";
        }

        public string GroupID { get; set; }
        public string LanguageID { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
    }

    /// <summary>
    /// Holds only a version URL and its comment beyond the inherited keys. The only time recorded
    /// for it is the inherited Timestamp, which the table service sets on each write.
    /// </summary>
    public class VersionComment : TableEntity
    {
        public VersionComment()
        {
            VersionUrl = "";
            Comment = "";
        }

        public string VersionUrl { get; set; }
        public string Comment { get; set; }
    }
}
