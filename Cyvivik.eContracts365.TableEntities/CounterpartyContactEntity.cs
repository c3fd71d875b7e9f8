/*
 * Stores one contact person of a counterparty, linked by CounterpartyID and also carrying the
 * counterparty's name, with postal address, phone, email, role and audit fields.
 */
using System;
using Microsoft.WindowsAzure.Storage.Table;


namespace Cyvivik.eContracts365.TableEntities
{
    public class CounterpartyContactEntity : TableEntity
    {
        public CounterpartyContactEntity()
        {
            CounterpartyName = "";
            CounterpartyID = "";
            ContactName = "";
            Country = "";
            AddressLine1 = "";
            AddressLine2 = "";
            City = "";
            State = "";
            Zip = "";
            ContactNo = "";
            EmailID = "";
            Role = "";
            CreatedBy = "";
            ModifiedBy = "";
            // This is the only non-empty default, so a new contact counts as "External" until a
            // caller sets another value.
            InternalOrExternal = "External";

        }
        public string CounterpartyID { get; set; }
        public string CounterpartyName { get; set; }
        public string ContactName { get; set; }
        public string Country { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string ContactNo { get; set; }
        public string EmailID { get; set; }
        public string Role { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// The audit dates are nullable and start null, so an unwritten Created or Modified reads
        /// as null.
        /// </summary>
        public DateTime? Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? Modified { get; set; }
        public string InternalOrExternal { get; set; }
    }
}
