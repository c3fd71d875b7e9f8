/*
 * Azure table row naming a document, its template and its contract, with a status, sender,
 * remind-later value and cover-sheet ID, all strings that the constructor sets to empty so none
 * starts null.
 */
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    public class DocumentInAutomation : TableEntity 
    {
        public DocumentInAutomation()
        {
            TemplateName = "";
            DocumentName = "";
            ContractID = "";
            Status = ""; SendBy = ""; RemindLater = "";
            ContractCoverSheetID = "";
        }
        public string ContractID { get; set; }
      
        public string DocumentName { get; set; }

        public string TemplateName { get; set; }
        public string Status { get; set; }
        public string SendBy { get; set; }
        public string RemindLater { get; set; }
        public string ContractCoverSheetID { get; set; }
    }
}
