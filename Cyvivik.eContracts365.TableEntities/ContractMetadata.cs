/*
 * Holds one metadata name/value pair as plain strings, both starting empty rather than null.
 */
namespace Cyvivik.eContracts365.TableEntities
{
    public class ContractMetadata
    {
        public ContractMetadata()
        {
            MetadataName = "";
            MetadataValue = "";
        }
        public string MetadataName { get; set; }
        public string MetadataValue { get; set; }

    }
}
