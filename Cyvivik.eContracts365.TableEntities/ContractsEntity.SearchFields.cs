using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// Further fields of a contract that the contract keyword search (ISearchScope) and the list
    /// sorting (SearchKeys) read. No column of the contracts table holds them, so they are
    /// internal: the storage client reads and writes only public properties, and the approval
    /// sheet, which offers the public properties as fields, does not list them. The text fields
    /// start as "", like the stored ones, so the search reads them without a null check.
    /// </summary>
    public partial class ContractsEntity
    {
        internal string ContractIdGenerated { get; set; } = "";
        internal string Summary { get; set; } = "";
        internal string ContractingParty { get; set; } = "";
        internal string Source { get; set; } = "";
        internal string Department { get; set; } = "";
        internal string Owner { get; set; } = "";
        internal string ContractExecution { get; set; } = "";
        internal string Role { get; set; } = "";
        internal string Region { get; set; } = "";
        internal string Sowref { get; set; } = "";
        internal string OSow { get; set; } = "";
        internal string VendorCode { get; set; } = "";
        internal string Sector { get; set; } = "";
        internal string Parent { get; set; } = "";
        internal string VersionNo { get; set; } = "";
        internal string AmendmentIds { get; set; } = "";
        internal string Zone { get; set; } = "";
        internal string Renewal { get; set; } = "";
        internal string ValueUnits { get; set; } = "";
        internal DateTime? LastModifiedDate { get; set; }
        internal double? TotalContractValue { get; set; }

        /// <summary>
        /// Names of the columns this row holds a value in (the properties that would be stored).
        /// </summary>
        internal ICollection<string> Keys
        {
            get { return WriteEntity(null).Where(p => p.Value != null && p.Value.PropertyAsObject != null).Select(p => p.Key).ToList(); }
        }
    }
}
