/*
 * Records one link between two contracts: the id and title of each side, a relationship type as
 * seen from each side, the related row's key, its status, a permission string and audit fields.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;


namespace Cyvivik.eContracts365.TableEntities
{
    public class RelatedContractsEntity : TableEntity
    {
        public RelatedContractsEntity()
        {
            ContractID = "";
            ContractTitle = "";
            RelatedContractID = "";
            RelatedContractTitle = "";
            RelatedRelationshipType = "";
            RelationshipType = "";
            // This is only a string reference, and nothing here checks that a row with that key
            // exists.
            RelatedRowKey = "";
            CreatedBy = "";
            ModifiedBy = "";
            Permission = "";            
            RelatedStatus="";
        }
        public string ContractID { get; set; }
        public string ContractTitle { get; set; }
        public string RelatedContractID { get; set; }
        public string RelatedContractTitle { get; set; }
        public string RelatedRelationshipType { get; set; }
        public string RelationshipType { get; set; }
        public string RelatedRowKey { get; set; }
        public string Permission { get; set; }        
        public string RelatedStatus { get; set; }
        /// <summary>
        /// The audit dates are nullable and start null, while every string starts empty.
        /// </summary>
        public DateTime? Created { get; set; }
        public string CreatedBy { get; set; }

        public DateTime? Modified { get; set; }
        public string ModifiedBy { get; set; }
    }
}
