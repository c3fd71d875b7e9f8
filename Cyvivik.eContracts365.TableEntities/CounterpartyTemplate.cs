/*
 * Stores one named counterparty template as a Title and Value pair, and both start as empty
 * strings.
 */
using Microsoft.WindowsAzure.Storage.Table;


namespace Cyvivik.eContracts365.TableEntities
{
    public class CounterpartyTemplate : TableEntity
    {
        public CounterpartyTemplate()
        {
            Title = "";
            Value = "";
        }
        public string Title { get; set; }
        public string Value { get; set; }
    }
}
