/*
 * Stores one comment posted on a contract collaboration, linked by ContractCollaborationID, with
 * the poster and the posting time.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;


namespace Cyvivik.eContracts365.TableEntities
{
    public class ContractCollaborationComment : TableEntity
    {

        public ContractCollaborationComment()
            {
              ContractCollaborationID = "";
              Comment = "";
              PostBy = "";
            }

        public string ContractCollaborationID { get; set; }
        public string Comment { get; set; }
        public string PostBy { get; set; }
        /// <summary>
        /// Holds DateTime.MinValue until assigned, so set it before the row is written.
        /// </summary>
        public DateTime PostDate { get; set; }              

    }
}
