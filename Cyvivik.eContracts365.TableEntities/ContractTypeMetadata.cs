/*
 * Describes one custom metadata field of a contract type: its name, type, choice values, display
 * order, whether it is required or shown on each form, comment rules and help text. It is a plain
 * class, not a table entity. Nearly every flag and number is held as text, so code reading it must
 * compare or parse strings. The constructor sets each string to empty, so no member starts null;
 * only Created and Modified keep their default dates.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    public class ContractTypeMetadata
    {
      /// <summary>
      /// A public field, not a property, set to empty here and again in the constructor; code that
      /// lists properties through reflection will not see it.
      /// </summary>
      public string CustomFieldsGroupName = "";
        public ContractTypeMetadata()
        {
            DefaultField = ""; Visible = ""; FieldName = ""; FieldType = ""; ChoiceValues = ""; FieldDisplayName = "";
            Order = ""; FieldGroup = ""; Required = ""; Description = ""; FieldHelp = ""; HelpText = "";
            ShowInCreateForm = ""; ShowInEditForm = "";
            CreatedBy = "";ModifiedBy = "";
            Newform = "";  Finalizingfrom = "";  Closeoutform = ""; CustomFieldsGroupName = "";
            DefaultURL = ""; FeaturedMetadata = ""; Country = "";  CommentYes = ""; CommentNo = "";
            CommentRequired = ""; FinancialField = "";
        }
        public string DefaultField { get; set; }
        public string Visible { get; set; }
        public string FieldName { get; set; }
        public string FieldType { get; set; }
        public string ChoiceValues { get; set; }
        public string FieldDisplayName { get; set; }
        /// <summary>
        /// Order and Required are strings, so a numeric sort or a yes/no test has to parse them
        /// first; compared as text, "10" sorts before "2".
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
        public DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime Modified { get; set; }
        public string Newform { get; set; }
        public string Finalizingfrom { get; set; }
        public string Closeoutform { get; set; }
        public string DefaultURL { get; set; }
        public string FeaturedMetadata { get; set; }
        public string Country { get; set; }
        public string CommentYes { get; set; }
        public string CommentNo { get; set; }
        public string CommentRequired { get; set; }
        public string FinancialField { get; set; }
    }
}
