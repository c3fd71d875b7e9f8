/*
 * A plain result shape for a related-contract listing. It does not derive from TableEntity, so
 * RowKey here is its own property rather than a storage key. All six strings start empty.
 */
using Microsoft.WindowsAzure.Storage.Table;


namespace Cyvivik.eContracts365.TableEntities
{
   public class RelatedContractsResultEntity
   {
       public RelatedContractsResultEntity()
       {
           RowKey = "";
           ContractTitle = "";
           Status = "";
           ContractNumber = "";
           Counterparty = "";
           ContractType = "";

       }
            public string RowKey { get; set; }
            public string ContractTitle { get; set; }
            public string Status { get; set; }
            public string ContractNumber { get; set; }
            public string Counterparty { get; set; }
            public string ContractType { get; set; }
    }
}
