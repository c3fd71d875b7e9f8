using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// Which contract field fills each standard column of the field mapping ("MappingInformation", one row
    /// "Mapping" per account).
    /// </summary>
    public class MappingInformationEntity : TableEntity
    {
        public string ActualEndDate { get; set; }
        public string ActualStartDate { get; set; }
        public string EffectiveDate { get; set; }
        public string EffectiveEndDate { get; set; }
        public string EffectiveStartDate { get; set; }
        public string ExpirationDate { get; set; }
        public string Market { get; set; }
        public string Region { get; set; }
        public string RequestType { get; set; }
        public string SubMarket { get; set; }
        public string SubRegion { get; set; }
    }
}
