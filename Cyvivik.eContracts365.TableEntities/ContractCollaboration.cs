/*
 * Holds one contract collaboration request as a table row: its message, expiry text, status,
 * creator and participant list. The constructor blanks every string and sets Disclose to false,
 * and AllowComment keeps the bool default of false.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;


namespace Cyvivik.eContracts365.TableEntities
{
    public class ContractCollaboration : TableEntity
    {
        public ContractCollaboration()
            {
             Title = "";
             Message = "";
             ExpIn = "";
             ContractID = "";
             Status = "";
             AutoUpdateStatus = "";
             CreatedBy = "";
             Participants = "";
             Disclose = false;
            }

        public string ContractID { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string ExpIn { get; set; }
        public string Status { get; set; }
        public Boolean AllowComment  { get; set; }
        public string AutoUpdateStatus { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// This is non-nullable, so it holds DateTime.MinValue until set, which is earlier than the
        /// table service accepts.
        /// </summary>
        public DateTime Created { get; set; }
        public DateTime? Modified { get; set; }
        public string Participants { get; set; }
        public Boolean Disclose { get; set; }  
    
    }
}
