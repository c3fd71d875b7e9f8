namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// A row of the "Contracts" table with all of its columns, the contract type's custom fields
    /// included, where ContractsEntity holds only the declared ones. Columns are read by name
    /// (contract["ContractTitle"].StringValue) after a ContainsKey test.
    /// </summary>
    public class IContractsEntity : DictionaryTableEntity
    {
        public IContractsEntity()
        {
        }

        /// <summary>
        /// The Status column, or null when the row has none.
        /// </summary>
        public string Status
        {
            get { return ContainsKey("Status") ? this["Status"].StringValue : null; }
        }
    }
}
