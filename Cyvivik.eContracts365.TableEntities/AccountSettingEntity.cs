/*
 * Stores an account's company profile, regional formats, two contact people, email branding and
 * subscription period as one Azure Table storage row, inheriting PartitionKey, RowKey, Timestamp
 * and ETag from TableEntity. The storage client calls the parameterless constructor when it reads
 * rows back and then overwrites only the columns a row actually holds. Because of that, the empty
 * strings set here are also what older rows lacking a column read back as.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// Cyvivik - eContracts365 – Account Settings Entity
    /// Entity is used to store Account Configuration/Profile details in table storage.
    /// </summary>
    public class AccountSettingEntity : TableEntity
    {
        /// <summary>
        /// No key is set here, so the caller must assign PartitionKey and RowKey before the entity
        /// is inserted or replaced.
        /// </summary>
        public AccountSettingEntity()
        {
            CompanyName = "";
            Industry = "";
            Country = "";
            Address = "";
            Address2 = "";
            City = "";
            StateProvince = "";
            ZipPostalCode = "";
            Website = "";
            Timezone = "";
            TimeZoneDisplayName = "";
            DateFormat = "";
            TimeFormat = "";
            WorkWeek = "";
            PrimaryName = "";
            PrimaryDesignation = "";
            PrimaryPhone = "";
            PrimaryEmail = "";
            PrimaryEmailVerifiedStatus = "";
            SecondaryName = "";
            SecondaryDesignation = "";
            SecondaryPhone = "";
            SecondaryEmail = "";
            SecondaryEmailVerifiedStatus = "";
            CompanyLogo = "";
            CreatedBy = "";
            ModifiedBy = "";
            NotificationEmail = "";
            EmailHeader = "";
            EmailFooter = "";
            EmailFooterUrl = "";
            // The explicit false matches the bool default and is the value a row without this
            // column reads back as.
            CompanyBrandingFeature = false;
        }
        public string CompanyName { get; set; }
        public string Industry { get; set; }
        public string Country { get; set; }
        public string Address { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string StateProvince { get; set; }
        public string ZipPostalCode { get; set; }
        public string Website { get; set; }
        public string Timezone { get; set; }
        public String TimeZoneDisplayName { get; set; }
        public string DateFormat { get; set; }
        public string TimeFormat { get; set; }
        public string WorkWeek { get; set; }
        public string PrimaryName { get; set; }
        public string PrimaryDesignation { get; set; }
        public string PrimaryPhone { get; set; }
        public string PrimaryEmail { get; set; }
        public string PrimaryEmailVerifiedStatus { get; set; }
        public string SecondaryName { get; set; }
        public string SecondaryDesignation { get; set; }
        public string SecondaryPhone { get; set; }
        public string SecondaryEmail { get; set; }
        public string SecondaryEmailVerifiedStatus { get; set; }
        public string CompanyLogo { get; set; }
        /// <summary>
        /// This property is not initialized, so it stays null unless it is set or read from a row
        /// that holds it.
        /// </summary>
        public string SubscriptionPlan { get; set; }
        /// <summary>
        /// Non-nullable DateTime properties default to DateTime.MinValue, which is below the
        /// earliest date Table storage accepts, so ActiveDate, ValidTillDate, Created and Modified
        /// must each be set before a write.
        /// </summary>
        public DateTime ActiveDate { get; set; }
        public DateTime ValidTillDate { get; set; }
        public string CreatedBy { get; set; }
        public DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime Modified { get; set; }
        public String NotificationEmail { get; set; }
        public string EmailHeader { get; set; }
        public string EmailFooter { get; set; }
        public string EmailFooterUrl { get; set; }
        public Boolean CompanyBrandingFeature { get; set; }
    }
}
