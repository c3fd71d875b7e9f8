using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// A lookup type of the master-data settings ("LookupTypes", one partition per account). AncestorId names the
    /// lookup type this one hangs under; LookupTypeJson holds the type's XML (the "Mapping" type keeps its mapped
    /// fields there).
    /// </summary>
    public class LookupTypeEntity : TableEntity
    {
        public LookupTypeEntity()
        {
            Name = "";
            AncestorId = "";
            LookupTypeJson = "";
            UpdatedBy = "";
        }
        [IgnoreProperty]
        public int Id { get { int id; return int.TryParse(RowKey, out id) ? id : 0; } set { RowKey = value.ToString(); } }
        public string Name { get; set; }
        public string AncestorId { get; set; }
        public string LookupTypeJson { get; set; }
        public string UpdatedBy { get; set; }
    }
}
