/*
 * DashboardEntity stores a dashboard as a table row of string summaries, one per section: current,
 * inactive and pipeline contracts, contract types, contract value, type by status and the contract
 * list.
 */
using Microsoft.WindowsAzure.Storage.Table;

namespace Cyvivik.eContracts365.TableEntities
{
    public class DashboardEntity : TableEntity
    {
        public DashboardEntity()
        {
            CurrentContractSummary = "";
            InactiveContractSummary = "";
            PipelineContractSummary = "";
            CurrentContractType = "";
            PipelineContractType = "";
            ContractValue = "";
            ContractTypeByStatus = "";
            DashboardContracts = "";
        }

        public string CurrentContractSummary { get; set; }
        public string InactiveContractSummary { get; set; }
        public string PipelineContractSummary { get; set; }
        public string CurrentContractType { get; set; }
        public string PipelineContractType { get; set; }
        public string ContractValue { get; set; }
        public string ContractTypeByStatus { get; set; }
        public string DashboardContracts { get; set; }
    }

    /// <summary>
    /// Not derived from TableEntity, so it has no PartitionKey or RowKey. It only carries the
    /// Pipeline, Active, Upcoming, ContractTypeByStatus and ContractValue strings, each starting
    /// empty.
    /// </summary>
    public class MyDashboardEntity
    {
        public MyDashboardEntity()
        {
            Pipeline = "";
            Active = "";
            Upcoming = "";
            ContractTypeByStatus = "";
            ContractValue = "";
            ContractTypeByStatus = "";
        }

        public string Pipeline { get; set; }
        public string Active { get; set; }
        public string Upcoming { get; set; }
        public string ContractTypeByStatus { get; set; }
        public string ContractValue { get; set; }

    }
}
