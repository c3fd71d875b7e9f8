/*
 * Stores a contract type's configuration as an Azure table row: its class, its extension, renewal
 * and amendment rules with their approvers, templates, milestones, folder structure and
 * approval-sheet links, mostly as strings. The constructor gives each string a value. A row read
 * from the table is built through this constructor and then overwritten only with the columns it
 * stores, so any missing column keeps that default rather than null. ContractTypeCount is a
 * separate in-memory pair of a type name and a count.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    public class ContractTypesEntity : TableEntity
    {
        public ContractTypesEntity()
        {
            ContractType = "";
            TransactionType = "";
            ContractClass = "";
            Description = "";
            // Active is a real bool, unlike the other yes/no settings here, which are strings.
            Active = false;
            Extendable = ""; ExtensionApproval = "";
            ExtensionApprovers = ""; Renewable = ""; RenewalApproval = ""; RenewalApprovers = "";
            Amendable = ""; AmendmentApproval = ""; AmendmentApprovers = ""; SampleContractTemplate = "";
            SampleContractTemplateName = ""; Metadata = ""; Summary = ""; Organisations = "";
            CreatedBy = ""; ModifiedBy = ""; Milestones = ""; ContractArea = ""; ContractTermType = "";
            Abbreviation = ""; DocumentType = ""; DocumentTemplate = ""; MilestoneType = "";
            // FUCustomMetadata starts as "ON" and IsApprovalSheetConfigured as "No", so rows
            // lacking those columns read back with those values; the other strings start empty.
            DocumentCreation = ""; FolderStucture = ""; FUCustomMetadata = "ON";
            DefaultApprovalSheetName = ""; RelatedApprovalSheetNames = "";
            IsApprovalSheetConfigured = "No";             AuthorizedSignatory = "";
        }
        public string ContractType { get; set; }
        public string TransactionType { get; set; }
        public string ContractClass { get; set; }
        public string Description { get; set; }
        public bool Active { get; set; }
        public string Extendable { get; set; }
        public string ExtensionApproval { get; set; }
        public string ExtensionApprovers { get; set; }
        public string Renewable { get; set; }
        public string RenewalApproval { get; set; }
        public string RenewalApprovers { get; set; }
        public string Amendable { get; set; }
        public string AmendmentApproval { get; set; }
        public string AmendmentApprovers { get; set; }
        public string SampleContractTemplate { get; set; }
        public string SampleContractTemplateName { get; set; }
        public string Metadata { get; set; }
        public string Summary { get; set; }
        public string Organisations { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Created and Modified are plain DateTime, and the default value lies before the 1601
        /// lower bound of Azure table dates, so they must be set before the row is saved.
        /// </summary>
        public DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime Modified { get; set; }
        public string Milestones { get; set; }
        public string ContractArea { get; set; }
        public string ContractTermType { get; set; }
        public string Abbreviation { get; set; }
        public string DocumentType { get; set; }
        public string DocumentTemplate { get; set; }
        public string MilestoneType { get; set; }
        /// <summary>
        /// MetadataInBytes and FolderStuctureInByte are not set by the constructor and stay null
        /// until assigned; a single table property holds at most 64 KB.
        /// </summary>
        public Byte[] MetadataInBytes { get; set; }
        public string DocumentCreation { get; set; }
        public string FolderStucture { get; set; }
        public Byte[] FolderStuctureInByte { get; set; }
        public string FUCustomMetadata { get; set; }
        public string DefaultApprovalSheetName { get; set; }
        public string RelatedApprovalSheetNames { get; set; }
        public string IsApprovalSheetConfigured { get; set; }
        public string AuthorizedSignatory { get; set; }
    }

    public class ContractTypeCount
    {
        /// <summary>
        /// Count starts at 0; ContractTypeCount does not derive from TableEntity, so it is not read
        /// or written as a table row itself.
        /// </summary>
        public ContractTypeCount()
        {
            ContractType = "";
            Count = 0;
        }
        public string ContractType { get; set; }
        public Int32 Count { get; set; }
    }
}
