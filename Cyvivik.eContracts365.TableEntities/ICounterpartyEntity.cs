namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// A row of the "Counterparty" table with all of its columns, the custom counterparty fields
    /// included, where CounterpartyEntity holds only the declared ones.
    /// </summary>
    public class ICounterpartyEntity : DictionaryTableEntity
    {
        public ICounterpartyEntity()
        {
        }
    }
}
