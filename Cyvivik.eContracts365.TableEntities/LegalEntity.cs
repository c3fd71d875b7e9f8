using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// A row of the LegalEntities table: one legal entity (company profile) of the account.
    /// PrimaryLegalEntitiy is "Yes" for the account's own company profile; AuthorizedSignatory
    /// holds user names separated by ";". Text columns start as "" so the row always has them.
    /// </summary>
    public class LegalEntity : TableEntity
    {
        public LegalEntity()
        {
            LegalEntityName = "";
            Abbreviation = "";
            AddressLine1 = "";
            AddressLine2 = "";
            City = "";
            State = "";
            Zip = "";
            Country = "";
            DefaultCurrency = "";
            DefaultGoverningLaw = "";
            PrimaryLegalEntitiy = "";
            AuthorizedSignatory = "";
            CompanyNumber = "";
            CompanyFax = "";
            CreatedBy = "";
            ModifiedBy = "";
        }
        public string LegalEntityName { get; set; }
        public string Abbreviation { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
        public string DefaultCurrency { get; set; }
        public string DefaultGoverningLaw { get; set; }
        public string PrimaryLegalEntitiy { get; set; }
        public string AuthorizedSignatory { get; set; }
        public string CompanyNumber { get; set; }
        public string CompanyFax { get; set; }
        public DateTime? Created { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string ModifiedBy { get; set; }
    }
}
