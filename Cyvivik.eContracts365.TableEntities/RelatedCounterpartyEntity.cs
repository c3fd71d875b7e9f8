/*
 * Records one link between two counterparties: the id and title of each side, relationship types
 * from both sides plus a root relationship type, the related row's key and audit fields. Every
 * string starts empty.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;


namespace Cyvivik.eContracts365.TableEntities
{
    public class RelatedCounterpartyEntity : TableEntity
    {
        public RelatedCounterpartyEntity()
        {
            CounterpartyID = "";
            CounterpartyTitle = "";
            RelatedCounterpartyID = "";
            RelatedCounterpartyTitle = "";
            RelatedRelationshipType = "";
            RelationshipType = "";
            RelatedRowKey = "";
            CreatedBy = "";
            ModifiedBy = "";
            RootRelationshipType = "";

        }
        public string CounterpartyID { get; set; }
        public string CounterpartyTitle { get; set; }
        public string RelatedCounterpartyID { get; set; }
        public string RelatedCounterpartyTitle { get; set; }
        public string RelatedRelationshipType { get; set; }
        public string RelationshipType { get; set; }
        public string RelatedRowKey { get; set; }
        /// <summary>
        /// Created and Modified are nullable, so unset audit dates stay null instead of
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? Created { get; set; }
        public string CreatedBy { get; set; }

        public DateTime? Modified { get; set; }
        public string ModifiedBy { get; set; }
        public string RootRelationshipType { get; set; }
    }
}
