/*
 * Stores one Title and Value pair as a Table storage row, with both strings starting empty.
 */
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    public class LegalEntityTemplate : TableEntity
    {
        public LegalEntityTemplate()
        {
            Title = "";
            Value = "";
        }

        public string Title { get; set; }
        public string Value { get; set;}
    }
}
