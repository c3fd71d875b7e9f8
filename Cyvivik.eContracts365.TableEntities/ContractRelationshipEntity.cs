/*
 * Stores one relationship as a table row: RelationshipType names the kind, and Relationship1 and
 * Relationship2 hold its two sides. All three start as empty strings.
 */
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    public class ContractRelationshipEntity : TableEntity
    {
        public ContractRelationshipEntity()
        {
            RelationshipType = "";
            Relationship1 = "";
            Relationship2 = "";
        }
        public string RelationshipType { get; set; }
        public string Relationship1 { get; set; }
        public string Relationship2 { get; set; }
    }
}
