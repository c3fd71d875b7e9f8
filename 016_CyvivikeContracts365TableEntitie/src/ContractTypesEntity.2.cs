using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// Property names are the stored column names, so renaming one leaves values already in rows
    /// unread. PartitionKey and RowKey are inherited and not set here.
    /// </summary>
    public class ContractStatusEntity : TableEntity
    {
        public ContractStatusEntity()
        {
            // Strings start empty rather than null, since Table storage keeps no null-valued
            // properties.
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
        public int CLMOrder { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Not nullable: unset, it is DateTime.MinValue, which Table storage rejects as earlier
        /// than 1601, so set Created and Modified before insert.
        /// </summary>
        public System.DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public System.DateTime Modified { get; set; }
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
