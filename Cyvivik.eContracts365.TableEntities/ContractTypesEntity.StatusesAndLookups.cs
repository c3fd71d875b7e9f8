/*
 * Table row shapes for contract statuses and simple lookup lists. ContractStatusEntity stores a
 * status with its stage, transition rules, order and audit columns. It also exposes Id, Status,
 * UpdatedBy and DisplayOrder as IgnoreProperty aliases over RowKey, ContractStatus, ModifiedBy and
 * CLMOrder, so settings pages can use those names without adding columns. ContractKeywordsEntity
 * and AlertKeywordsEntity share one keyword, description and ReferTo shape, and IndustryEntity and
 * CountryEntity each hold one name.
 */
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    public class ContractStatusEntity : TableEntity
    {
        /// <summary>
        /// CLMOrder starts at 0 and Active at false. ToSign, Color and SubStatus are not set here,
        /// so they read as false, null and null until assigned. Created and Modified stay
        /// DateTime.MinValue until given a value.
        /// </summary>
        public ContractStatusEntity()
        {
            ContractStatus = "";
            Description = "";
            ContractStage = "";
            Transition = "";
            TransitionCondition="";
            TransitionNotAllowedFrom="";
            Active = false;
            CreatedBy = "";
            ModifiedBy = "";
            CLMOrder = 0;
        }
        public string ContractStatus { get; set; }
        public string Description { get; set; }
        public string ContractStage { get; set; }
        public string Transition { get; set; } 
        public string TransitionCondition { get; set; } 
        public string TransitionNotAllowedFrom { get; set; }
        public bool Active { get; set; }
        /// <summary>
        /// CLMOrder is an int, unlike the text Order of the field entities, so statuses sort
        /// numerically.
        /// </summary>
        public int CLMOrder { get; set; }
        public string CreatedBy { get; set; }
        public System.DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public System.DateTime Modified { get; set; }
        /// <summary>
        /// The number the master-data settings pages use for a row: its RowKey (0 for a row keyed otherwise).
        /// </summary>
        [IgnoreProperty]
        public int Id { get { int id; return int.TryParse(RowKey, out id) ? id : 0; } set { RowKey = value.ToString(); } }
        /// <summary>The settings pages' names for ContractStatus, ModifiedBy and CLMOrder.</summary>
        [IgnoreProperty]
        public string Status { get { return ContractStatus; } set { ContractStatus = value; } }
        /// <summary>
        /// Writing these aliases changes the saved columns behind them. For example, DisplayOrder =
        /// 3 stores CLMOrder 3, and UpdatedBy = "x" stores ModifiedBy "x".
        /// </summary>
        [IgnoreProperty]
        public string UpdatedBy { get { return ModifiedBy; } set { ModifiedBy = value; } }
        [IgnoreProperty]
        public int DisplayOrder { get { return CLMOrder; } set { CLMOrder = value; } }
        public bool ToSign { get; set; }
        public string Color { get; set; }
        public string SubStatus { get; set; }
    }

    public class ContractKeywordsEntity : TableEntity
    {
        public ContractKeywordsEntity()
        {
            Keyword = "";
            Description = "";
            ReferTo = "";
        }
        public string Keyword { get; set; }
        public string Description { get; set; }
        public string ReferTo { get; set; }
    }

    public class AlertKeywordsEntity : TableEntity
    {
        public AlertKeywordsEntity()
        {
            Keyword = "";
            Description = "";
            ReferTo = "";
        }
        public string Keyword { get; set; }
        public string Description { get; set; }
        public string ReferTo { get; set; }
    }

    public class IndustryEntity : TableEntity
    {
        public IndustryEntity()
        {
            Industry = "";
        }
        public string Industry { get; set; }
    }

    public class CountryEntity : TableEntity
    {
        public CountryEntity()
        {
            Country = "";
        }
        public string Country { get; set; }
    }
}
