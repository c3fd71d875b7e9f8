/*
 * Stores one user or group profile in Azure Table storage: names and login, business and contract
 * area access, contact details, O365 identifiers, role, permission set, delegation and manager
 * links. Yes/no flags are held as strings rather than bools, so readers must compare text. The
 * constructor gives every string a value, so a row missing any of those columns reads back that
 * default.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{   /// <summary>
    /// Cyvivik - eContracts365 – Users Entity
    /// Entity is used to store eContracts365 Users details in table storage.
    /// </summary>
    public class UsersEntity : TableEntity
    {
        public UsersEntity()
        {
            UserName = "";
            LoginName = "";
            Password = "";
            BusinessArea = "";
            BusinessAreaContribute = "";
            BusinessAreaRead = "";
            PermOnDocuments = "";
            PermOnCounterparty = "";
            Designation = "";
            ReportsTo = "";
            AddressLine1 = "";
            AddressLine2 = "";
            City = "";
            Country = "";
            EmailID = "";
            O365EmailID = "";
            O365UserID = "";
            PhoneNo1 = "";
            PhoneNo2 = "";
            ProfilePicture = "";
            Assignment = "";
            Role = "";
            RefreshToken = "";
            CreatedBy = "";
            ModifiedBy = "";
            UserType = "";
            PermissionSet = "";
            // IsEnabled and IsManager start as "" rather than "No", so on a fresh profile these
            // two match neither "Yes" nor "No".
            IsEnabled = "";
            OwnerOfBusinessAreas = "";
            // OutOfOffice, IsGroup, IsPermissionCustomised and IsManagerAvailable start as "No"
            // and IsProfileCreated starts as "Yes", and rows missing these columns read back the
            // same values.
            OutOfOffice = "No";
            DelegateTo = "";
            DefaultBusinessArea = "";
            UserRoleSetting = "";
            LandingPage = "";
            IsProfileCreated = "Yes";
            IsGroup = "No";
            IsPermissionCustomised = "No";
            GroupUsers = "";
            GroupNames = "";
            OwnerOfContractAreas = "";
            IsManager = "";
            ReportToManager = "";
            JobDescription = "";
            Department = "";
            MyManager = "";
            IsManagerAvailable = "No";
        }
        public string UserName { get; set; }
        public string UserType { get; set; }
        public string LoginName { get; set; }
        public string Password { get; set; }
        public string BusinessArea { get; set; }
        public string BusinessAreaContribute { get; set; }
        public string BusinessAreaRead { get; set; }
        public string PermOnDocuments { get; set; }
        public string PermOnCounterparty { get; set; }
        public string Designation { get; set; }
        public string ReportsTo { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string EmailID { get; set; }
        public string O365EmailID { get; set; }
        public string O365UserID { get; set; }
        public string PhoneNo1 { get; set; }
        public string PhoneNo2 { get; set; }
        public string PermissionSet { get; set; }
        public string ProfilePicture { get; set; }
        public string Assignment { get; set; }
        public string Role { get; set; }
        public string RefreshToken { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Created and Modified must be set before a write, since DateTime.MinValue is below the
        /// range Table storage accepts; LastLoginDate is nullable and may stay unset.
        /// </summary>
        public DateTime Created { get; set; }
        public DateTime? LastLoginDate { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime Modified { get; set; }
        public string IsEnabled { get; set; }
        public string OwnerOfBusinessAreas { get; set; }
        public string OutOfOffice { get; set; }
        public string DelegateTo { get; set; }
        public string DefaultBusinessArea { get; set; }
        public string UserRoleSetting { get; set; }
        public string LandingPage { get; set; }
        public string IsProfileCreated { get; set; }
        public string IsGroup { get; set; }
        /// <summary>
        /// Table storage caps GroupUsers as a string at 64 KB and caps GroupUsersInBytes as a
        /// binary column at the same size. GroupUsersInBytes has no constructor default and stays
        /// null unless it is set.
        /// </summary>
        public string GroupUsers { get; set; }
        public byte[] GroupUsersInBytes { get; set; }
        public string IsPermissionCustomised { get; set; }
        public string OwnerOfContractAreas { get; set; }
        public string GroupNames { get; set; }
        public string IsManager { get; set; }
        public string ReportToManager { get; set; }
        public string MyManager { get; set; }
        public string JobDescription { get; set; }
        public string Department { get; set; }
        public string IsManagerAvailable { get; set; }
    }
}
