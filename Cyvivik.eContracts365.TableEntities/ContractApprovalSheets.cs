/*
 * Defines the records behind contract approval sheets. ContractApprovalSheetsEntity and
 * ApprovalFieldGroupsEntity derive from TableEntity, so the table client writes their public
 * properties as columns. ContractApprovalSheetMetadata and ApprovalSheetField are plain classes
 * that are never written as rows by themselves. A sheet carries its extra data as the Metadata
 * string and the MetadataInBytes array rather than as nested objects, because a table row only
 * stores scalar values. Most constructors set every string to empty text, so a new object starts
 * with few nulls.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;
namespace Cyvivik.eContracts365.TableEntities
{
   public class ContractApprovalSheetsEntity : TableEntity
   {
        public ContractApprovalSheetsEntity()
        {
            this.ContractType = "";
            this.ContractApprovalSheet = "";
            this.Description = "";
            this.Active = true;
            this.ContractApprovalSheetTemplate = "";
            this.ContractApprovalSheetTemplateName = "";
            this.Metadata = "";
            // New sheets start as the "Approval Sheet" kind. Any other kind is whatever text a
            // caller assigns.
            this.ApprovalSheetType = "Approval Sheet";
            this.CreatedBy = "";
            this.ModifiedBy = "";
            // The default-sheet flag is kept as text starting at "No", while Active above is a
            // real bool that starts as true.
            this.IsDefaultApprovalSheet = "No";
        }
        public string ContractType { get; set; }
        public string ContractApprovalSheet { get; set; }
        public string Description { get; set; }
        public bool Active { get; set; }
        public string ContractApprovalSheetTemplate { get; set; }
        public string ContractApprovalSheetTemplateName { get; set; }
        public string Metadata { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Created and Modified are non-nullable, so they hold DateTime.MinValue until a caller
        /// sets them.
        /// </summary>
        public DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime Modified { get; set; }
        /// <summary>
        /// The constructor does not set this, so it stays null until assigned, while Metadata
        /// starts as empty text.
        /// </summary>
        public byte[] MetadataInBytes { get; set; }
        public string ApprovalSheetType { get; set; }
        public string IsDefaultApprovalSheet { get; set; }
   }
   /// <summary>
   /// This is a plain class, not a TableEntity. Its CreatedBy and ModifiedBy are not set in the
   /// constructor and start null, unlike its other strings.
   /// </summary>
   public class ContractApprovalSheetMetadata
   {
       public ContractApprovalSheetMetadata()
       {
           this.FieldName = "";
           this.FieldType = "";
           this.FieldDisplayName = "";
           this.ChoiceValues = "";
           this.FieldRelatedTo = "";
           this.Order = "";
           this.FieldGroup = "";
           this.Description = "";
           this.FieldHelp = "";
           this.HelpText = "";
       }
       public string FieldName{ get; set; }
       public string FieldType { get; set; }
       public string FieldRelatedTo { get; set; }
       public string FieldDisplayName { get; set; }
       public string ChoiceValues { get; set; }
       /// <summary>
       /// Order is a string, not a number, so when compared as text "10" comes before "9".
       /// </summary>
       public string Order { get; set; }
       public string FieldGroup { get; set; }
       public string Description { get; set; }
       public string FieldHelp { get; set; }
       public string HelpText { get; set; }
       public string CreatedBy { get; set; }
       public DateTime Created { get; set; }
       public string ModifiedBy { get; set; }
       public DateTime Modified { get; set; }
   }
   /// <summary>
   /// Holds the same field description as ContractApprovalSheetMetadata, minus Order and the four
   /// audit properties.
   /// </summary>
   public class ApprovalSheetField
   {
       public ApprovalSheetField()
       {
           this.FieldName = "";
           this.FieldType = "";
           this.FieldDisplayName = "";
           this.FieldRelatedTo = "";
           this.ChoiceValues = "";
           this.FieldGroup = "";
           this.Description = "";
           this.FieldHelp = "";          
           this.HelpText = "";
       }
       public string FieldName { get; set; }
       public string FieldType { get; set; }
       public string FieldDisplayName { get; set; }
       public string ChoiceValues { get; set; }
       public string FieldGroup { get; set; }
       public string Description { get; set; }
       public string FieldHelp { get; set; }
       public string HelpText { get; set; }
       public string FieldRelatedTo { get; set; }
   }
   /// <summary>
   /// This is a table row for a field group. Order and ApprovalSheetID are both strings, and every
   /// string starts empty.
   /// </summary>
   public class ApprovalFieldGroupsEntity : TableEntity
   {
       public ApprovalFieldGroupsEntity()
       {
           this.Order = "";
           this.FieldGroup = "";
           this.Description = "";
           this.FieldGroupName = "";
           this.FieldRelatedTo = "";
           this.ApprovalSheetID = "";}
       public string Order { get; set; }
       public string FieldGroup { get; set; }
       public string Description { get; set; }
       public string FieldRelatedTo { get; set; }
       public string ApprovalSheetID { get; set; }
       public string FieldGroupName { get; set; }
   }
}
