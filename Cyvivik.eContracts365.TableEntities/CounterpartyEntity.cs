/*
 * Holds one counterparty organisation as a table row: name, type, status, address, contact
 * details, audit fields and the business areas it belongs to.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;


namespace Cyvivik.eContracts365.TableEntities
{
    public class CounterpartyEntity : TableEntity
    {
        public CounterpartyEntity()
        {
            CounterpartyName = "";
            CounterpartyType = "";
            Country = "";
            // A single Address field sits beside the split AddressLine1, AddressLine2, City, State
            // and Zip fields, and all of them start empty. This class does not fill one form from
            // the other.
            Address = "";
            AddressLine1 = "";
            AddressLine2 = "";
            City = "";
            State = "";
            Zip = "";
            ContactNo = "";
            EmailID = "";
            Status = "";
            CreatedBy = "";
            ModifiedBy = "";
            // A new counterparty starts with IsGlobal set to "Yes", while BusinessAreas and
            // BusinessAreasPath start empty.
            IsGlobal = "Yes";
            BusinessAreas = "";
            BusinessAreasPath = "";

        }
        public string CounterpartyName { get; set; }
        public string CounterpartyType { get; set; }
        public string Country { get; set; }
        public string Address { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string ContactNo { get; set; }
        public string EmailID { get; set; }
        public string Status { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string IsGlobal { get; set; }
        public string BusinessAreas { get; set; }
        public string BusinessAreasPath { get; set; }
        }
}
