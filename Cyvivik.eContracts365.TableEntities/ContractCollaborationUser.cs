/*
 * Records one recipient of a contract collaboration, tied to it by ContractCollaborationID, with
 * the recipient's address, expiry text, status and internal-user value. Every string starts empty.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;


namespace Cyvivik.eContracts365.TableEntities
{
    public class ContractCollaborationUser : TableEntity
    {
        public ContractCollaborationUser()
            {
              ContractCollaborationID = "";
              SendTo = "";
              ExpIn = "";
              Status = "";
              EmailID = "";
              InternalUser = "";
    }

        public string ContractCollaborationID { get; set; }
        public string SendTo { get; set; }
        public string EmailID { get; set; }
        public string ExpIn { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Nullable, so it stays null until a caller assigns it.
        /// </summary>
        public DateTime? Modified { get; set; }
        public string InternalUser { get; set; }


    }
}
