using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    /// <summary>
    /// A form linked to a contract status ("StatusForms", one partition per account): the form FormId shown at
    /// status StatusId, its instance InstanceGuid, the condition on which it submits, and the contracts
    /// (ContractID) that use the instance.
    /// </summary>
    public class StatusFormEntity : TableEntity
    {
        public int StatusId { get; set; }
        public int FormId { get; set; }
        public string InstanceGuid { get; set; }
        public string SubmitCondition { get; set; }
        public string ContractID { get; set; }
    }
}
