/*
 * Keeps one account's installation record in Azure Table storage: the account name and country,
 * API credentials and host, and the current and previous installed versions with their dates and
 * installers. The constructor empties most strings so rows missing a column read them back as "",
 * but CurrentVersionInstallBy starts null.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// Cyvivik - eContracts365 – Accounts Entity
    /// Entity is used to store eContracts365 Account details in table storage.
    /// </summary>
    public class AccountsEntity : TableEntity
    {
        public AccountsEntity()
        {
            AccountName = "";
            Country = "";
            ClientID = "";
            ClientSecret = "";
            RefreshToken = "";
            ApiKey = "";
            ProductID = "";
            HostURL = "";
            PreviousVersion = "";
            PreviousVersionInstallBy = "";
            CurrentVersion = "";
            CreatedBy = "";
            ModifiedBy = "";
        }
        public string AccountName { get; set; }
        public string Country { get; set; }
        public string ClientID { get; set; }
        public String ClientSecret { get; set; }
        public string RefreshToken { get; set; }
        public string ApiKey { get; set; }
        public string ProductID { get; set; }
        public string HostURL { get; set; }
        public string PreviousVersion { get; set; }
        /// <summary>
        /// This date is nullable, so a row can leave it unset. CurrentVersionDate, Created and
        /// Modified default to DateTime.MinValue and must be assigned before a write.
        /// </summary>
        public DateTime? PreviousVersionDate { get; set; }
        public string PreviousVersionInstallBy { get; set; }
        public string CurrentVersion { get; set; }
        public DateTime CurrentVersionDate { get; set; }
        public string CurrentVersionInstallBy { get; set; }
        public string CreatedBy { get; set; }
        public DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime Modified { get; set; }
    }
}
