/*
 * Stores one counterparty type name as a table row, starting as an empty string.
 */
using Microsoft.WindowsAzure.Storage.Table;


namespace Cyvivik.eContracts365.TableEntities
{
   public class CounterpartyTypeEntity : TableEntity
   {
       public CounterpartyTypeEntity()
       {
           CounterpartyType = "";

       }
       public string CounterpartyType { get; set; }

   }
}
