/*
 * NotesEntity is one Azure Table row for a note on a contract, with its recipients in SendTo.
 * Every string starts as empty text, including InRecycleBin, so a new note is marked neither "Yes"
 * nor "No" there, and Created starts null.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;
namespace Cyvivik.eContracts365.TableEntities
{
    public class NotesEntity : TableEntity
    {
        public NotesEntity()
        {
            this.ContractID = "";
            this.Note = "";
            this.SendTo = "";
            this.CreatedBy = "";
            this.InRecycleBin = "";
        }
        public string ContractID { get; set; }
        public string Note { get; set; }
        public string SendTo { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string InRecycleBin { get; set; }
    }
   
}
