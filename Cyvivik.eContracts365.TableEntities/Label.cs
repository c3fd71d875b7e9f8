/*
 * Holds the label model. LabelEntity, LabelCategoryEntity and LabelRulesEntity are table rows; the
 * last keeps its condition as XML text in ConditionInXML. LabelRulesConfiguration and LabelRules
 * form a plain object graph with arrays of WorkflowCondition, which a table row cannot store as
 * columns. LabelEntity names its category by text in LabelCategory.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;
namespace Cyvivik.eContracts365.TableEntities
{
    public class LabelEntity : TableEntity
    {
        public LabelEntity()
        {
            this.LabelTitle = "";
            this.LabelColor = "";
            this.LabelCategory = "";
            this.CreatedBy = "";
            this.ModifiedBy = "";
            // Restrict is a text flag starting at "No", the same form as in LabelCategoryEntity.
            this.Restrict = "No";
        }
        public string LabelTitle { get; set; }
        public string LabelColor { get; set; }
        public string LabelCategory { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string Restrict { get; set; }
    }
    public class LabelCategoryEntity : TableEntity
    {
        public LabelCategoryEntity()
        {
            this.LabelCategory = "";
            this.CreatedBy = "";
            this.ModifiedBy = "";
            this.Restrict = "No";
        }
        public string LabelCategory { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string Restrict { get; set; }
    }

    public class LabelRulesEntity : TableEntity
    {
        public LabelRulesEntity()
        {
            this.ConditionInXML = "";
            this.ModifiedBy = "";
            this.LabelName = "";
            // RuleID is an int column of its own, separate from RowKey, and it starts at 0.
            this.RuleID = 0;
            this.LabelID = "";
            this.Operator = "";
            this.ModifiedBy = "";
        }
        public int RuleID { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string LabelID { get; set; }
        public string LabelName { get; set; }
        /// <summary>
        /// The whole condition is kept as XML in one string property.
        /// </summary>
        public string ConditionInXML { get; set; }
        public string Operator { get; set; }
    }
    public class LabelRulesConfiguration
    {
        /// <summary>
        /// LabelID and Modified are not set here, so they start null.
        /// </summary>
        public LabelRulesConfiguration()
        {
            this.ModifiedBy = "";
            this.LabelName = "";
        }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string LabelID { get; set; }
        public string LabelName { get; set; }
        /// <summary>
        /// This nested array is left null by the constructor. Each element pairs an Operator with
        /// its conditions.
        /// </summary>
        public LabelRules[] LabelRules { get; set; }

    }
    /// <summary>
    /// Has no constructor, so Operator and LabelRuleCondition start null.
    /// </summary>
    public class LabelRules
    {
        public string Operator { get; set; }
        public WorkflowCondition[] LabelRuleCondition { get; set; }
    }
}
