/*
 * Stores one contract number as a table row with its Status, Username and Created time. The
 * constructor blanks the strings, but Created stays DateTime.MinValue until set.
 */
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    public class ContractNumberEntity : TableEntity
    {
        public ContractNumberEntity()
        {
            ContractNumber = "";
            Status = "";
            Username = "";
        }
        public string ContractNumber { get; set; }
        public string Status { get; set; }
        public System.DateTime Created { get; set; }
        public string Username { get; set; }
    }
}
