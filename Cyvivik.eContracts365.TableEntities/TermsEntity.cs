/*
 * Defines storage rows for contract terms: a library of term texts with their categories, terms
 * bound to a single contract, term sheets, and the fields that make up a term sheet. Every class
 * derives from TableEntity, so each public read-write property becomes a table column, and the
 * constructors set text properties to empty strings. TermSheetDetailsEntity extends
 * TermFieldsEntity, so it is a term field row with one extra TermSheetID column. Dates are
 * non-nullable in the library, sheet and field rows and nullable in ContractTermsEntity.
 */
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    public class TermsEntity : TableEntity
    {
        public TermsEntity()
        {
            TermTitle = "";
            TermCategory = "";
            TermText = "";
            CreatedBy = "";
            ModifiedBy = "";
        }
        public string TermTitle { get; set; }
        public string TermCategory { get; set; }
        public string TermText { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Non-nullable, so an unset value is DateTime.MinValue; ContractTermsEntity uses nullable
        /// dates instead.
        /// </summary>
        public System.DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public System.DateTime Modified { get; set; }

    }

    /// <summary>
    /// A category row holding only its name. The TermCategory text in term rows is a separate copy
    /// of that name, not a key.
    /// </summary>
    public class TermCategoryEntity : TableEntity
    {
        public TermCategoryEntity()
        {
            TermCategory = "";
        }
        public string TermCategory { get; set; }
    }

    /// <summary>
    /// A term row tied to one contract through the ContractID column. It holds its own title,
    /// category and text, plus TermNotes and TermType.
    /// </summary>
    public class ContractTermsEntity : TableEntity
    {
        public ContractTermsEntity()
        {
            ContractID = "";
            TermType = "";
            TermTitle = "";
            TermCategory = "";
            TermText = "";
            TermNotes = "";
            CreatedBy = "";
            ModifiedBy = "";
        }
        public string ContractID { get; set; }
        public string TermType { get; set; }
        public string TermTitle { get; set; }
        public string TermCategory { get; set; }
        public string TermText { get; set; }
        public string TermNotes { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public System.DateTime? Modified { get; set; }

    }

    public class TermSheetDetailsEntity : TermFieldsEntity
    {
        /// <summary>
        /// The base TermFieldsEntity constructor runs first, so a new instance has all nine
        /// inherited strings empty as well as TermSheetID.
        /// </summary>
        public TermSheetDetailsEntity()
        {
            TermSheetID = "";
        }
        public string TermSheetID { get; set; }
    }

    public class TermSheetEntity : TableEntity
    {
        public TermSheetEntity()
        {
            TermSheet = "";
            Description = "";
            CreatedBy = "";
            ModifiedBy = "";
        }

        public string TermSheet { get; set; }
        public string Description { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public System.DateTime Modified { get; set; }
    }


    /// <summary>
    /// A field definition for a term sheet. Choices, Labels and Defaultselection are single
    /// strings, so any list inside them is encoded as text.
    /// </summary>
    public class TermFieldsEntity : TableEntity
    {
        public TermFieldsEntity()
        {
            TermTitle = "";
            FieldType = "";
            Choices = "";
            Required = "";
            Order = "";
            Labels = "";
            Defaultselection = "";
            CreatedBy = "";
            ModifiedBy = "";

        }

        public string TermTitle { get; set; }
        public string FieldType { get; set; }
        public string Choices { get; set; }
        public string Required { get; set; }
        public string Order { get; set; }
        public string Labels { get; set; }
        public string Defaultselection { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Non-nullable, so an unset value is DateTime.MinValue.
        /// </summary>
        public System.DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public System.DateTime Modified { get; set; }
    }
}
