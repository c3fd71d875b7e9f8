/*
 * Holds one timestamped message row in Azure Table storage; both dates are nullable and Message
 * starts empty.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{
    public class AccountHistory : TableEntity
    {
        public AccountHistory()
        {
            Message = "";

        }
        public DateTime? ActivityDate { get; set; }
        public DateTime? Modified { get; set; }
        public string Message { get; set; }
    }
}
