/*
 * Defines the stored rows and plain objects for configurable request types: a type row with its
 * metadata and term sheet, the field definitions and field groups that make up its forms, and a
 * flattened row for request search results. The four classes deriving from TableEntity are stored
 * in Azure Table storage, which maps each public read-write property to a column and adds
 * PartitionKey, RowKey, Timestamp and ETag. Every constructor sets its text properties to empty
 * strings, so new objects do not carry null text in those properties. Most flags and numbers, such
 * as Required, Visible or Order, are held as strings rather than bool or int.
 */
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// One request type row. Active is a real bool, but IsRelatedToContract and
    /// AllowContractCreation are string flags, so callers must compare them as text such as "No".
    /// </summary>
    public class RequestTypesEntity : TableEntity
    {
        public RequestTypesEntity()
        {
            RequestType = "";
            Description = "";
            Metadata = "";
            CreatedBy = "";
            ModifiedBy = "";
            TermSheet = "";
            // New request types start active, and Active is the only bool property in the class.
            Active = true;
            IsRelatedToContract = "No";
            AllowContractCreation = "No";
            DocumentTemplate = "";
            DocumentType = "";
        }
        public string RequestType { get; set; }
        public string Description { get; set; }
        public bool Active { get; set; }
        public string Metadata { get; set; }
        public string TermSheet { get; set; }
        public string IsRelatedToContract { get; set; }
        public string AllowContractCreation { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Nullable, so a row written without a creation time reads back as null rather than
        /// DateTime.MinValue.
        /// </summary>
        public System.DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public System.DateTime? Modified { get; set; }
        /// <summary>
        /// A binary column kept alongside the Metadata string. The constructor does not set it, so
        /// like Created and Modified it starts null.
        /// </summary>
        public byte[] MetadataInBytes { get; set; }
        public string DocumentTemplate { get; set; }
        public string DocumentType { get; set; }
    }

    /// <summary>
    /// A stored row holding only the text columns needed to list and filter requests. It has no
    /// Created or Modified properties, so the base Timestamp is its only write time.
    /// </summary>
    public class RequestSearchResult : TableEntity
    {
        public RequestSearchResult()
        {
            RequestTitle = "";
            RequestType = "";
            Status = "";
            ContractArea = "";
            BusinessArea = "";
            IsDraftByCurrent = "";
            IsDraft = "";
            BusinessAreaPath = "";
            Permission = "";
            CreatedBy = "";
        }
        public string RequestTitle { get; set; }
        public string RequestType { get; set; }
        public string Status { get; set; }
        public string ContractArea { get; set; }
        public string BusinessArea { get; set; }
        public string IsDraft { get; set; }
        public string IsDraftByCurrent { get; set; }
        public string Permission { get; set; }
        public string BusinessAreaPath { get; set; }
        public string CreatedBy { get; set; }

    }



    /// <summary>
    /// Has the same field-definition properties as RequestFieldsEntity but is not a TableEntity, so
    /// it has no keys or ETag and cannot be passed to table operations directly.
    /// </summary>
    public class RequestTypeMetadata
    {
        public RequestTypeMetadata()
        {
            DefaultField = "";
            Visible = "";
            FieldName = "";
            FieldType = "";
            ChoiceValues = "";
            FieldDisplayName = "";
            Order = "";
            FieldGroup = "";
            Required = "";
            Description = "";
            FieldHelp = "";
            HelpText = "";
            ShowInCreateForm = "";
            ShowInEditForm = "";
            CreatedBy = "";
            ModifiedBy = "";
            DefaultURL = "";
            Country = "";
            CommentYes = "";
            CommentNo = "";
            CommentRequired = "";


        }
        public string DefaultField { get; set; }
        public string Visible { get; set; }
        public string FieldName { get; set; }
        public string FieldType { get; set; }
        public string ChoiceValues { get; set; }
        public string FieldDisplayName { get; set; }
        /// <summary>
        /// Order is text, so an ordinal string sort puts "10" before "2".
        /// </summary>
        public string Order { get; set; }
        public string FieldGroup { get; set; }
        public string Required { get; set; }
        public string Description { get; set; }
        public string FieldHelp { get; set; }
        public string HelpText { get; set; }
        public string ShowInCreateForm { get; set; }
        public string ShowInEditForm { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Non-nullable, so an instance that never sets it holds DateTime.MinValue rather than
        /// null.
        /// </summary>
        public System.DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public System.DateTime Modified { get; set; }
        public string DefaultURL { get; set; }
        public string Country { get; set; }
        public string CommentYes { get; set; }
        public string CommentNo { get; set; }
        public string CommentRequired { get; set; }


    }

    /// <summary>
    /// One form field of a request type, stored as a row. Its properties match RequestTypeMetadata
    /// name for name, although the two declare them in a slightly different order.
    /// </summary>
    public class RequestFieldsEntity : TableEntity
    {
        public RequestFieldsEntity()
        {
            DefaultField = "";
            Visible = "";
            FieldName = "";
            FieldType = "";
            ChoiceValues = "";
            FieldDisplayName = "";
            Order = "";
            FieldGroup = "";
            Required = "";
            Description = "";
            FieldHelp = "";
            HelpText = "";
            ShowInCreateForm = "";
            ShowInEditForm = "";
            CreatedBy = "";
            ModifiedBy = "";
            DefaultURL = "";
            Country = "";
            CommentYes = "";
            CommentNo = "";
            CommentRequired = "";
        }
        public string DefaultField { get; set; }
        public string Visible { get; set; }
        public string FieldName { get; set; }
        public string FieldType { get; set; }
        public string ChoiceValues { get; set; }
        public string FieldDisplayName { get; set; }
        public string Order { get; set; }
        public string FieldGroup { get; set; }
        public string Required { get; set; }
        public string Description { get; set; }
        public string FieldHelp { get; set; }
        public string HelpText { get; set; }
        public string ShowInCreateForm { get; set; }
        public string ShowInEditForm { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Non-nullable, unlike RequestTypesEntity.Created, so an unset value is DateTime.MinValue.
        /// </summary>
        public System.DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public System.DateTime Modified { get; set; }
        public string Country { get; set; }
        public string CommentYes { get; set; }
        public string CommentNo { get; set; }
        public string CommentRequired { get; set; }
        public string DefaultURL { get; set; }
    }

    /// <summary>
    /// Groups fields for a request type. The type is linked only through the RequestTypeID string
    /// column, and Order and ShowInRequestForm are strings like the field flags.
    /// </summary>
    public class RequestFieldGroupsEntity : TableEntity
    {
        public RequestFieldGroupsEntity()
        {
            Order = "";
            FieldGroup = "";
            Description = "";
            RequestTypeID = "";
            ShowInRequestForm = "";
        }
        public string Order { get; set; }
        public string FieldGroup { get; set; }
        public string Description { get; set; }
        public string RequestTypeID { get; set; }
        public string ShowInRequestForm { get; set; }
    }
}
