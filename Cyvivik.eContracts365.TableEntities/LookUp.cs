/*
 * Holds two Azure Table entities for lookups. LookUpEntity names a lookup and keeps its field
 * names in one string. CustomLookUpEntity adds audit fields and keeps its fields both as
 * LookupFields and as XMLLookupFields text. Every string starts empty, so only Created and
 * Modified start null.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;
namespace Cyvivik.eContracts365.TableEntities
{
    public class LookUpEntity :TableEntity
    {
        public LookUpEntity()
        {
            this.LookUpName="";
            this.FieldNames = "";
        }
        public string LookUpName { get; set; }
        /// <summary>
        /// All field names share one string, so any separator between them is set by whoever writes
        /// it.
        /// </summary>
        public string FieldNames { get; set; }
    }
    public class CustomLookUpEntity : TableEntity
    {
        public CustomLookUpEntity()
        {
            this.LookupName="";
            LookupFields = "";
            CreatedBy = "";
            ModifiedBy = "";
            XMLLookupFields = "";
        }
        public string LookupName { get; set; }
        public string LookupFields { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string XMLLookupFields { get; set; }
    }
}
