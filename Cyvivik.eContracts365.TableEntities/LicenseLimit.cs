/*
 * Records an account's license allowances and current usage as one Table storage row, together
 * with company details, owner contacts, status, and activation, renewal and expiry dates. Most
 * counts come as a Limit and Used integer pair, such as ContractsLimit and ContractsUsed, and both
 * read back as 0 when a row lacks them. The constructor zeroes or empties every field except the
 * five dates.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// Cyvivik – eContracts365 – License Limit Entity 
    /// Entity is used to Store License Limit Details
    /// </summary>
    public class LicenseLimit : TableEntity
    {
        public LicenseLimit()
        {
            ContractAreaLimit = 0;
            ContractAreaUsed = 0;
            ContractsLimit = 0;
            ContractsUsed = 0;
            CoreUsersLimit = 0;
            CoreUsersUsed = 0;
            CoreUsersActive = 0;
            ContractTypesLimit = 0;
            ContractTypesUsed = 0;
            BusinessUserLimit = 0;
            BusinessUserUsed = 0;
            ContractAdministratorLimit = 0;
            ContractAdministratorUsed = 0;
            GlobalContractOwnerLimit = 0;
            GlobalContractOwnerUsed = 0;
            AccountOwnerLimit = 0;
            AccountOwnerUsed = 0;
            BusinessAreaOwnerLimit = 0;
            BusinessAreaOwnerUsed = 0;
            ContractsforContractAreaLimit = "";
            ContractsforContractAreaUsed = "";
            ActiveContractTypesLimit = 0;
            ActiveContractTypesUsed = 0;
            CounterpartiesLimit = 0;
            CounterpartiesUsed = 0;
            ActiveCounterpartiesLimit = 0;
            ActiveCounterpartiesUsed = 0;
            ActiveNegotiationPortalsLimit = 0;
            ActiveNegotiationPortalsUsed = 0;
            CompanyName = "";
            Industry = "";
            Country = "";
            Status = "";
            PrimaryOwnerName = "";
            PrimaryOwnerEmailAddress = "";
            SecondaryOwnerName = "";
            SecondaryOwnerEmailAddress = "";
            ContactEmailAdderss = "";
            ExpireLimit = 0;
            SuspendLimit = 0;
        }
        public int ContractAreaLimit { get; set; }
        public int ContractAreaUsed { get; set; }
        public int CoreUsersLimit { get; set; }
        public int CoreUsersUsed { get; set; }
        /// <summary>
        /// CoreUsersActive is a third core-user count with no Limit of its own; nothing in this
        /// class relates it to CoreUsersUsed.
        /// </summary>
        public int CoreUsersActive { get; set; }
        public int BusinessUserLimit { get; set; }
        public int BusinessUserUsed { get; set; }
        public int ContractAdministratorLimit { get; set; }
        public int ContractAdministratorUsed { get; set; }
        public int GlobalContractOwnerLimit { get; set; }
        public int GlobalContractOwnerUsed { get; set; }
        public int AccountOwnerLimit { get; set; }
        public int AccountOwnerUsed { get; set; }
        public int BusinessAreaOwnerLimit { get; set; }
        public int BusinessAreaOwnerUsed { get; set; }
        public int ContractsLimit { get; set; }
        public int ContractsUsed { get; set; }
        /// <summary>
        /// Unlike the other Limit and Used pairs, these two are strings, so a table query comparing
        /// them with gt or lt compares text, and "10" sorts before "9".
        /// </summary>
        public string ContractsforContractAreaLimit { get; set; }
        public string ContractsforContractAreaUsed { get; set; }
        public int ContractTypesLimit { get; set; }
        public int ContractTypesUsed { get; set; }
        public int ActiveContractTypesLimit { get; set; }
        public int ActiveContractTypesUsed { get; set; }
        public int CounterpartiesLimit { get; set; }
        public int CounterpartiesUsed { get; set; }
        public int ActiveCounterpartiesLimit { get; set; }
        public int ActiveCounterpartiesUsed { get; set; }
        public int ActiveNegotiationPortalsLimit { get; set; }
        public int ActiveNegotiationPortalsUsed { get; set; }
        /// <summary>
        /// Created and Modified default to DateTime.MinValue, below the range Table storage
        /// accepts, so both must be set before a write. The three nullable dates may stay null.
        /// </summary>
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public string CompanyName { get; set; }
        public DateTime? ActivationDate { get; set; }
        public DateTime? NextRenewalORExpirationDate { get; set; }
        public string Industry { get; set; }
        public string Status { get; set; }
        public string Country { get; set; }
        public string PrimaryOwnerName { get; set; }
        public string PrimaryOwnerEmailAddress { get; set; }
        public string SecondaryOwnerName { get; set; }
        public string SecondaryOwnerEmailAddress { get; set; }
        /// <summary>
        /// The property name is the stored column name, so renaming it would leave the values in
        /// existing rows unread and the property at its constructor value of "".
        /// </summary>
        public string ContactEmailAdderss { get; set; }
        public int ExpireLimit { get; set; }
        public int SuspendLimit { get; set; }
        public DateTime? ExpireDate { get; set; }
    }
}
