/*
 * DocumentEntity is the Azure table row for a contract document or folder. It holds location,
 * metadata, review, approval, signing, version, reminder, permission and status fields, almost all
 * as strings with "Yes"/"No" style values. The constructor gives most strings an empty or "No"
 * default, so a row missing a column reads back with that value; the folder links and mail-ID
 * fields start null. ChildrenData lets documents form an in-memory tree, and ShallowCopy clones a
 * row that shares its list and arrays with the original. FileUploadBlob is a separate in-memory
 * record tracking one file's block-blob upload.
 */
using System;
using System.Collections.Generic;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage.Queue;

namespace Cyvivik.eContracts365.TableEntities
{
    public class DocumentEntity : TableEntity
    {
        /// <summary>
        /// These defaults are what a row read from the table keeps for any column it lacks, because
        /// reading creates the object through this constructor and then overwrites only the
        /// properties that were stored.
        /// </summary>
        public DocumentEntity()
        {
            ContractID = "";
            ContractTitle = "";
            RequestID = "";
            RequestTitle = "";
            Counterparty = "";
            DocumentName = "";
            DocumentUrl = "";
            BlobDocumentURL = "";
            CollaborationURL = "";
            DocumentType = "";
            CreationMode = "";
            TemplateName = "";
            DocumentLibraryName = "";
            DocumentLocation = "";
            DuplicatedFrom = "";
            DocumentLanguage = "";
            DocumentAuthor = "";
            OriginatingCompany = "";
            PipelineStage = "";
            AccessLevel = "";
            HardCopyAvailable = "";
            HardCopyPhysicalLocation = "";
            Keywords = "";
            Notes = "";
            FileSize = "";
            DocumentFormat = "";
            RelatedDocuments = "";
            IsReviewed = "";
            Reviewers = "";
            ApprovedOrDeclined = "";
            Approvers = "";
            IsSigned = "";
            Signee = "";
            Audience = "";
            IsCheckedOut = "";
            CheckedOutTo = "";
            CheckedInComments = "";
            VersionNo = "";
            FinalizedBy = "";
            CreatedBy = "";
            ModifiedBy = "";
            IsFolder = "";
            // NoOfChildDocs is a string and starts as "0", not empty, so parsing it as a number
            // gives 0 for a new row instead of failing.
            NoOfChildDocs = "0";
            Description = "";
            SentForSign = "";
            PreviousStatus = "";
            // Each of Reminder1 to Reminder3 starts at 0, and each matching ReminderNCondition
            // starts as "before".
            BusinessArea = ""; Permission = ""; SendReminderTo = ""; Reminder1 = 0; Reminder2 = 0; Reminder3 = 0;
            Reminder1Condition = "before"; Reminder2Condition = "before"; Reminder3Condition = "before";
            ContractArea = "";
            ContractAreaAdministrators = "";
            ReviewWorkflow = ""; ShareWorkflow = "";
            BusinessAreaPath = "";
            BusinessAreaOwners = "";
            Permissions = "";
            // IsFinalized, IsStandard, InRecycleBin, EditedOnline, IsPrimary, IsDraftContract,
            // IsUnPublished and IsMetadataMismatch start as "No", while IsReviewed, IsSigned,
            // IsCheckedOut, IsFolder, IsPined, IsActive and IsOCRDoc start empty, so on a new row
            // a test for "No" and a test for "" give different results.
            IsFinalized = "No";
            IsStandard = "No";
            DocumentStatus = "";
            AmendmentID = "";
            AmendmentTitle = "";
            InRecycleBin = "No";
            SharedWith = "";
            ContractStatus = "";
            ReviewedBy = "";
            RelatedClause = "";
            EditedOnline = "No";
            // ChildrenData is a List, a type TableEntity's reflection writer does not store, so
            // children live only in memory and a row read from the table starts with this empty
            // list.
            ChildrenData = new List<DocumentEntity>();
            MetadataUpdated = ""; 
            NotoDisplay = "";
            IsPrimary = "No";
            RelatedClauseBinary = null;
            // AlertsEnabled is the one flag here that starts as "Yes".
            ActualDocID = "" ; AlertsEnabled = "Yes";
            IsPined = "";
            IsDraftContract = "No";
            CCUsers = "";
            IsUnPublished = "No";
            IsMetadataMismatch = "No";
            IsActive = "";
            HighlightedSummary = "";
            IsOCRDoc = "";
}

        public string ContractID { get; set; }
        public string ContractTitle { get; set; }
        public string RequestID { get; set; }
        public string RequestTitle { get; set; }
        public string Counterparty { get; set; }
        public string DocumentName { get; set; }
        public string DocumentUrl { get; set; }
        public string BlobDocumentURL { get; set; }
        public string CollaborationURL { get; set; }
        public string DocumentType { get; set; }
        public string CreationMode { get; set; }
        public string TemplateName { get; set; }
        public string DocumentLibraryName { get; set; }
        public string DocumentLocation { get; set; }
        public string DuplicatedFrom { get; set; }
        // Properties - DOCUMENT DETAILS - META DATA
        public string DocumentLanguage { get; set; }
        public string DocumentAuthor { get; set; }
        public string OriginatingCompany { get; set; }
        /// <summary>
        /// ValidFrom, ValidTill and the other dates in this type are nullable, so a document can be
        /// saved without them; a null value does not hit the 1601 lower date bound that a
        /// non-nullable default DateTime would.
        /// </summary>
        public Nullable<DateTime> ValidFrom { get; set; }
        public Nullable<DateTime> ValidTill { get; set; }
        public string SentForSign { get; set; }
        public string PipelineStage { get; set; }
        public string AccessLevel { get; set; }
        public string HardCopyAvailable { get; set; }
        public string HardCopyPhysicalLocation { get; set; }
        public string Keywords { get; set; }
        public string Notes { get; set; }
        public string FileSize { get; set; }
        public string DocumentFormat { get; set; }
        public string RelatedDocuments { get; set; }
        // Properties - DOCUMENT DETAILS - REVIEW
        public string IsReviewed { get; set; }
        public Nullable<DateTime> LastReviewedDate { get; set; }
        public string Reviewers { get; set; }
        // Properties - DOCUMENT DETAILS - APPROVALS
        public string ApprovedOrDeclined { get; set; }
        public Nullable<DateTime> LastApprovedOrDeclinedDate { get; set; }
        public string Approvers { get; set; }
        // Properties - DOCUMENT DETAILS - SIGNING
        public string IsSigned { get; set; }
        public Nullable<DateTime> LastSignedDate { get; set; }
        public string Signee { get; set; }

        // Properties - DOCUMENT DETAILS - SHARING 
        public string Audience { get; set; }
        // Properties - VERSIONS
        public string IsCheckedOut { get; set; }
        public string CheckedOutTo { get; set; }
        public string CheckedInComments { get; set; }
        public string VersionNo { get; set; }
        // Properties - FINALIZATION
        public string FinalizedBy { get; set; }
        // Properties - AUTO INCLUDED INFORMATION
        public string CreatedBy { get; set; }
        public Nullable<DateTime> Created { get; set; }
        public string ModifiedBy { get; set; }
        public Nullable<DateTime> Modified { get; set; }
        // HIERARCHY INFORMATION
        public string ParentFolderID { get; set; }
        public string FolderUrl { get; set; }
        public string IsFolder { get; set; }
        public string NoOfChildDocs { get; set; }
        public string Description { get; set; }

        public string BusinessArea { get; set; }
        public string BusinessAreaPath { get; set; }
        public string BusinessAreaOwners { get; set; }

        public string Permission { get; set; }
        public string SendReminderTo { get; set; }
        public Int32 Reminder1 { get; set; }
        public Int32 Reminder2 { get; set; }
        public Int32 Reminder3 { get; set; }
        public string Reminder1Condition { get; set; }
        public string Reminder2Condition { get; set; }
        public string Reminder3Condition { get; set; }

        public string ContractArea { get; set; }
        public string ContractAreaAdministrators { get; set; }
      
        public string ReviewWorkflow { get; set; }
        public string InRecycleBin { get; set; }
        public string ShareWorkflow { get; set; }
        public string Permissions { get; set; }
        public string IsFinalized { get; set; }
        public Nullable<DateTime> FinalizedDate { get; set; }
        public string IsStandard { get; set; }
        public string DocumentStatus { get; set; }
        public string AmendmentID { get; set; }
        public string AmendmentTitle { get; set; }
        public string SharedWith { get; set; }
        public string ContractStatus { get; set; }
        public string ReviewedBy { get; set; }
        public string RelatedClause { get; set; }
        public string EditedOnline { get; set; }
        public List<DocumentEntity> ChildrenData { get; set; }
        public string MetadataUpdated { get; set; } 
        public string NotoDisplay { get; set; }
        public string IsPrimary { get; set; }
        /// <summary>
        /// RelatedClauseBinary and ContractAndDocumentMetadata are byte arrays, each capped at 64
        /// KB as a table property; the constructor nulls the first and leaves the second at null.
        /// </summary>
        public byte[] RelatedClauseBinary { get; set; }
        public string ActualDocID { get; set; }
        public string AlertsEnabled { get; set; }
        public string IsPined { get; set; }
        public string IsDraftContract { get; set; }
        public byte[] ContractAndDocumentMetadata { get; set; }
        public string IsMetadataMismatch { get; set; }
        public string CCUsers { get; set; }
        public string IsUnPublished { get; set; }
        public string IsActive { get; set; }
        public string HighlightedSummary { get; set; }
        public string IsOCRDoc { get; set; }
        public string PreviousStatus { get; set; }
        /// <summary>
        /// The folder and the ;-separated mail IDs of the users who share, read and edit the
        /// document, as DocumentManager.UpdateGlobalOwnerforContractFolder sets them; there
        /// "Yes" in UserCustomPermission keeps a copy's own users.
        /// </summary>
        public string FolderID { get; set; }
        /// <summary>
        /// These, like FolderID, are not set by the constructor and start null.
        /// </summary>
        public string ShareMailIDs { get; set; }
        public string ReadMailIDs { get; set; }
        public string EditMailIDs { get; set; }
        public string UserCustomPermission { get; set; }
        /// <summary>
        /// MemberwiseClone copies each field as it is. Strings are immutable, so changing one on
        /// the copy leaves the original alone. ChildrenData and both byte arrays are shared, so
        /// adding a child or changing an array byte through the copy also changes the original;
        /// assigning a new list or array to the copy does not.
        /// </summary>
        public DocumentEntity ShallowCopy()
        {
            return (DocumentEntity)this.MemberwiseClone();
        }
    }

    /// <summary>
    /// Not a table entity: it tracks one file's upload to a block blob, along with the
    /// CloudBlockBlob handle, its timing and its status.
    /// </summary>
    public class FileUploadBlob 
    {
        /// <summary>
        /// All nineteen strings start empty. BlockBlob starts null, Size, BlockCount and FileIndex
        /// start at 0, StartTime keeps its default, and IsUploadCompleted starts false.
        /// </summary>
        public FileUploadBlob()
        {
             ContractArea = "";
             BusinessArea = "";
             ContractTitle = "";
             ParentFolderPath = "";
             DocumentName = "";
             IsDocumentExist = "";
             FileName = "";
             AccountID = "";
             ContractID  = "";
             ParentFolderID = "";
             CreatedBy = "";
             ModifiedBy = "";
             DocumentStatus = "";
             DocumentType = "";
             UploadStatusMessage  = "";
             FileKey = "";
             URL = "";
             RefreshToken ="";
             IsOCRDOC = "";
            
        }

        public string ContractArea { get; set; }
        public string BusinessArea { get; set; }
        public string ContractTitle { get; set; }
        public string ParentFolderPath { get; set; }
        public string DocumentName { get; set; }
        public string IsDocumentExist { get; set; }
        public string FileName { get; set; }
        public string AccountID { get; set; }
        public string ContractID { get; set; }
        public string ParentFolderID { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
        public string DocumentStatus { get; set; }
        public string DocumentType { get; set; }
        /// <summary>
        /// Size and BlockCount are 64-bit and set independently; this class does not compute the
        /// block count from the size.
        /// </summary>
        public long Size { get; set; }
        public long BlockCount { get; set; }
        public CloudBlockBlob BlockBlob  { get; set; }
        public DateTime StartTime { get; set; }
        public string UploadStatusMessage { get; set; }
        public bool IsUploadCompleted { get; set; }
        public string FileKey { get; set; }
        public int FileIndex { get; set; }
        public string URL { get; set; }
        public string RefreshToken { get; set; }
        /// <summary>
        /// IsOCRDOC differs in letter case from DocumentEntity.IsOCRDoc, so copying values by exact
        /// property name between the two types does not match them.
        /// </summary>
        public string IsOCRDOC { get; set; }
    }
}
