/*
 * Defines table rows for named permission sets and for role assignments. It also defines two plain
 * classes that are not table entities: one groups permission strings for a user role, and one
 * holds full control, contribute and read-only values. Every permission value is a string, so any
 * meaning lies in the text that callers store.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// Cyvivik - eContracts365 – Permission Set Entity
    /// Entity is used to store PermissionSetEntity details in table storage.
    /// </summary>
    public class PermissionSet : TableEntity
    {
        /// <summary>
        /// Nine strings are emptied here. PermInReports and the six properties after it start null
        /// and stay null on rows that lack those columns.
        /// </summary>
        public PermissionSet()
        {
            PermissionSetTitle = "";
            BusinessAreas = "";
            PermInDocuments = "";
            PermInContracts = "";
            PermInCounterparty = "";
            IncludeSubBusinessArea = "";
            CreatedBy = "";
            ModifiedBy = "";
            PermissionSetDescription = "";
        }
        public string PermissionSetTitle { get; set; }
        public string BusinessAreas { get; set; }
        public string PermInDocuments { get; set; }
        public string PermInContracts { get; set; }
        public string PermInCounterparty { get; set; }
        public string IncludeSubBusinessArea { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Created and Modified must be set before a write, because their default DateTime.MinValue
        /// is below the range Table storage accepts.
        /// </summary>
        public DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime Modified { get; set; }
        public string PermissionSetDescription { get; set; }
        public string PermInReports { get; set; }

        public string PermInContractActivities { get; set; }
        public string PermInAdministratorPermissions { get; set; }

        public string PermInCompanySetup { get; set; }
        public string PermInContractTypesMetadataTemplates { get; set; }
        public string PermInUserPermissionManagement { get; set; }
        public string PermInFeatureTurnOffConfiguration { get; set; }
    }
    /// <summary>
    /// Cyvivik - eContracts365 – Roles and Permissions Entity
    /// Entity is used to store RolesAndPermissionEntity details in table storage.
    /// </summary>
    public class RolesAndPermission : TableEntity
    {
        /// <summary>
        /// The constructor empties all eight strings and leaves Created and Modified at
        /// DateTime.MinValue for the caller to set.
        /// </summary>
        public RolesAndPermission()
        {
            Administartors = "";
            Managers = "";
            BusinessOwners = "";
            Approvers = "";
            BusinessUsers = "";
            Guest = "";
            CreatedBy = "";
            ModifiedBy = "";
        }
        /// <summary>
        /// Property names are the stored column names, so this one must keep its current spelling
        /// to go on reading existing rows.
        /// </summary>
        public string Administartors { get; set; }
        public string Managers { get; set; }
        public string BusinessOwners { get; set; }
        public string Approvers { get; set; }
        public string BusinessUsers { get; set; }
        public string Guest { get; set; }
        public string CreatedBy { get; set; }
        public DateTime Created { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime Modified { get; set; }
    }
    /// <summary>
    /// This class is not a TableEntity, so it cannot be passed to table operations directly. It
    /// carries one role name with a permission string per area, all starting empty.
    /// </summary>
    public class UserRoleAndPermission
    {
        public UserRoleAndPermission()
        {
            UserRole = "";
            ContractPermission = "";
            DocumentPermission = "";
            ActivityPermission = "";
            CounterpartyPermission = "";
            UserPermission = "";
            ReportPermission = "";
        }
        public string UserRole { get; set; }
        public string ContractPermission { get; set; }
        public string DocumentPermission { get; set; }
        public string ActivityPermission { get; set; }
        public string CounterpartyPermission { get; set; }
        public string UserPermission { get; set; }
        public string ReportPermission { get; set; }
    }
    /// <summary>
    /// This is also a plain class, holding three permission-level strings that start empty.
    /// </summary>
    public class UserPermission
    {
        public UserPermission()
        {
            FullControl = "";
            Contribute = "";
            Readonly = "";
        }
        public string FullControl { get; set; }
        public string Contribute { get; set; }
        public string Readonly { get; set; }
    }

}
