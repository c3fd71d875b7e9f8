using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// A row of the Organisations table: the account's company profile (name, address, regional
    /// settings and the people in its key roles). ShowInitialSetup is "No" once the first set-up
    /// has been done. Text columns start as "" so the row always has them.
    /// </summary>
    public class OrganisationsEntity : TableEntity
    {
        public OrganisationsEntity()
        {
            OrganisationName = "";
            AddressLine1 = "";
            AddressLine2 = "";
            City = "";
            State = "";
            Zip = "";
            Country = "";
            KeyPeople = "";
            TimeZone = "";
            DateFormat = "";
            TimeFormat = "";
            WorkWeek = "";
            FirstDayofWeek = "";
            DefaultCurrency = "";
            AccountOwners = "";
            ContractAdministrators = "";
            ContractManagers = "";
            BusinessManagers = "";
            ShowInitialSetup = "";
            CreatedBy = "";
            ModifiedBy = "";
        }
        public string OrganisationName { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
        public string KeyPeople { get; set; }
        public string TimeZone { get; set; }
        public string DateFormat { get; set; }
        public string TimeFormat { get; set; }
        public string WorkWeek { get; set; }
        public string FirstDayofWeek { get; set; }
        public string DefaultCurrency { get; set; }
        public string AccountOwners { get; set; }
        public string ContractAdministrators { get; set; }
        public string ContractManagers { get; set; }
        public string BusinessManagers { get; set; }
        public string ShowInitialSetup { get; set; }
        public DateTime? Created { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string ModifiedBy { get; set; }
    }
}
