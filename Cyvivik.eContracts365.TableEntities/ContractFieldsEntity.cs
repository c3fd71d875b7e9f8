/*
 * Three Azure Table storage row shapes describe contract form fields: MasterContractFieldsEntity
 * holds a basic field definition, ContractFieldGroupsEntity a named, ordered group linked to a
 * contract type through ContractTypeID, and ContractFieldsEntity a full field with choice values,
 * group, form placement and audit columns. Each derives from TableEntity, whose reflection
 * serializer writes each public read-write property of a supported type as a column, except those
 * marked IgnoreProperty. Flags and orders such as Visible, Required and Order are strings, so
 * sorting Order as text puts "10" before "9" unless it is parsed first.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{
    public class MasterContractFieldsEntity : TableEntity
    {
        /// <summary>
        /// Every string starts empty rather than null. The table SDK builds entities through this
        /// parameterless constructor when it reads, so a column missing from a stored row leaves
        /// its property as "" instead of null.
        /// </summary>
        public MasterContractFieldsEntity()
        {
            DefaultField = "";
            Visible = "";
            FieldName = "";
            FieldType = "";            
            FieldDisplayName = "";
            Order = "";
            Required = "";
            Description = "";
            FieldHelp = "";
            HelpText = "";
        }
        public string DefaultField { get; set; }
        public string Visible { get; set; }
        public string FieldName { get; set; }
        public string FieldType { get; set; }        
        public string FieldDisplayName { get; set; }
        public string Order { get; set; }
        public string Required { get; set; }
        public string Description { get; set; }
        public string FieldHelp { get; set; }
        public string HelpText { get; set; }
    }

    /// <summary>
    /// FieldGroup names the group, and ContractTypeID ties it to a contract type by text. Order and
    /// ShowInContractForm are strings like the field flags.
    /// </summary>
    public class ContractFieldGroupsEntity : TableEntity
    {
        public ContractFieldGroupsEntity()
        {
            Order = "";
            FieldGroup = "";
            ShowInContractForm = "";
            Description = "";
            ContractTypeID = "";
        }

        public string Order { get; set; }
        public string FieldGroup { get; set; }
        public string ShowInContractForm { get; set; }
        public string Description { get; set; }
        public string ContractTypeID { get; set; }
    }

    public class ContractFieldsEntity : TableEntity
    {
        /// <summary>
        /// Created and Modified are not set here, so a new entity holds DateTime.MinValue in both
        /// until they are assigned. Table storage accepts DateTime values only from the year 1601
        /// onward, so both need real values before the row is saved.
        /// </summary>
        public ContractFieldsEntity()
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
            Newform = "";
            Finalizingfrom = "";
            Closeoutform = "";
            CustomFieldsGroupName = "";
            DefaultURL = "";
            Country = "";
            CommentYes = "";
            CommentNo = "";
            CommentRequired = "";
            FeaturedMetadata = "";
            FinancialField = "";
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
        public System.DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public System.DateTime Modified { get; set; }
        public string Newform { get; set; }
        public string Finalizingfrom { get; set; }
        public string Closeoutform { get; set; }
        public string CustomFieldsGroupName { get; set; }
        public string DefaultURL { get; set; }
       
        public string FeaturedMetadata { get; set; }
        public string Country { get; set; }
        public string CommentYes { get; set; }
        public string CommentNo { get; set; }
        public string CommentRequired { get; set; }
        public string FinancialField { get; set; }
        /// <summary>
        /// The number the master-data settings pages use for a row: its RowKey (0 for a row keyed otherwise).
        /// </summary>
        [IgnoreProperty]
        public int Id { get { int id; return int.TryParse(RowKey, out id) ? id : 0; } set { RowKey = value.ToString(); } }
        /// <summary>The settings pages' names for FieldDisplayName, FieldName and ModifiedBy.</summary>
        [IgnoreProperty]
        public string Title { get { return FieldDisplayName; } set { FieldDisplayName = value; } }
        /// <summary>
        /// IgnoreProperty keeps these aliases out of the stored row, so a value is saved once under
        /// its real column. For example, setting CustomTitle to "Region" saves FieldName "Region"
        /// and no CustomTitle column.
        /// </summary>
        [IgnoreProperty]
        public string CustomTitle { get { return FieldName; } set { FieldName = value; } }
        [IgnoreProperty]
        public string UpdatedBy { get { return ModifiedBy; } set { ModifiedBy = value; } }
        /// <summary>Name of the lookup type whose values the field offers.</summary>
        public string CustomLookups { get; set; }
        /// <summary>
        /// IntTitle and CustomLookups are stored columns, but the constructor does not set them.
        /// They stay null unless assigned or read from a row that has them.
        /// </summary>
        public string IntTitle { get; set; }
    }
}
