/*
 * Stores a contract role as a table row with its name, display name, description, permission label
 * and the contract types it covers. ContractTypes is one string. isAllTypes and isDeleted are
 * boolean columns that start false, and setting isDeleted changes only that flag while the row
 * stays in the table.
 */
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Cyvivik.eContracts365.TableEntities
{
    public class ContractRoleEntity : TableEntity
    {
        public ContractRoleEntity()
        {
            ContractRoleName = "";
            ContractRoleDisplayName = "";
            ContractRoleDescription = "";
            PermissionLabel = "";
            ContractTypes = "";
            isAllTypes = false;
            isDeleted = false;
        }
        public string ContractRoleName { get; set; }
        public string ContractRoleDisplayName { get; set; }
        public string ContractRoleDescription { get; set; }
        public string PermissionLabel { get; set; }
        public string ContractTypes { get; set; }
        public Boolean isAllTypes { get; set; }        
        public Boolean isDeleted { get; set; }    
    }
}
