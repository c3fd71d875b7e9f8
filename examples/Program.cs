/*
 * Runs one pass of the contract libraries against storage for a new account and prints what it
 * reads back. Each step uses keys made by an earlier one. The account GUID goes to every call. The
 * counterparty's RowKey ties its contact to it. The assembled contract number finds the contract
 * again. The stored contract's RowKey anchors the workflow and the contact lookup. The settings
 * and the contract type are written before the number is generated, and nothing is deleted, so
 * each run leaves a new account behind.
 */
using System;
using System.Collections;
using System.Linq;
using Cyvivik.eContracts365.TableEntities;

namespace Cyvivik.eContracts365.Example
{
    /// <summary>
    /// The libraries as another program calls them: one new account, then a counterparty and its contact, a numbered
    /// contract, a request, a workflow with its tasks, a clause and a summary report, each read back from storage.
    /// </summary>
    internal static class Program
    {
        static void Main()
        {
            // A new GUID per run keeps runs apart; its first eight characters are hex digits,
            // never a dash, and they mark every name, e.g. "Acme 1b2c3d4e" and "Delivery
            // 1b2c3d4e".
            string account = Guid.NewGuid().ToString();
            string tag = account.Substring(0, 8);
            DateTime now = DateTime.UtcNow;

            var accounts = new AccountManager.AccountManager();
            // The account id is both PartitionKey and RowKey of the account row, and the same id
            // is passed as the account to every later call.
            accounts.AddAccount(new AccountsEntity { PartitionKey = account, RowKey = account, AccountName = "Example " + tag, HostURL = "https://example-" + tag + ".sharepoint.test/sites/contracts", CurrentVersionDate = now, Created = now, Modified = now });
            foreach (string name in new[] { "Bea", "Ann" })
                accounts.AddUser(account, new UsersEntity { UserName = name, EmailID = name.ToLower() + "@example.test", UserType = "Global Contract Owner", IsEnabled = "Yes", Created = now, Modified = now });
            Console.WriteLine("Account:      {0} '{1}', users {2}", account, accounts.GetAccountDetail(account).AccountName, string.Join(", ", accounts.GetUsers(account).Select(u => u.UserName)));

            var counterparties = new CounterpartyManager.CounterpartyManager();
            var acme = new CounterpartyEntity { CounterpartyName = "Acme " + tag, CounterpartyType = "Vendor", Status = "Active", City = "Nairobi" };
            // acme is built without a RowKey; its RowKey is read only after this call, for the
            // contact's CounterpartyID and for both lookups below.
            counterparties.CreateCounterparty(account, acme);
            counterparties.CreateCounterpartyContact(account, new CounterpartyContactEntity { CounterpartyID = acme.RowKey, CounterpartyName = acme.CounterpartyName, ContactName = "Zoe Otieno", EmailID = "zoe@acme.test" });
            CounterpartyEntity storedAcme = counterparties.GetCounterpartyDetail(account, acme.RowKey);
            Console.WriteLine("Counterparty: '{0}' ({1}, {2}, {3})", storedAcme.CounterpartyName, storedAcme.CounterpartyType, storedAcme.City, storedAcme.Status);
            foreach (CounterpartyContactEntity contact in counterparties.GetCounterpartyContacts(account, acme.RowKey, ""))
                Console.WriteLine("  contact:    {0} <{1}>", contact.ContactName, contact.EmailID);

            // The number follows the account's format; the contract type gives its abbreviation.
            var lookups = new General.LookupValuesManager();
            lookups.UpdateSettings(account, new SettingsEntity { PartitionKey = account, RowKey = account, ContractNumberAssignment = "Automatic", ContractNumberFormat = "{Contract Type}-{Auto Increment Number~0001}", Created = now, Modified = now });
            lookups.AddContractType(account, new ContractTypesEntity { ContractType = "Supply Agreement", Abbreviation = "SUP", Active = true, Created = now, Modified = now });
            var contracts = new ContractManager.ContractManager();
            // number is read as a non-generic dictionary. Its values, joined in enumeration order,
            // give ContractNumber. The single entry whose key contains "Auto Increment Number"
            // gives AutoIncrmentNumber, and Single throws if no key or more than one key matches.
            var number = contracts.GenerateContractNumber(account, "Bea", "Sales~EMEA", "Supply Agreement");
            var contract = new IContractsEntity();
            // Each "Name:value" is split at its first colon, so a value such as a title may hold
            // further colons.
            foreach (var column in new[] { "ContractTitle:Supply of parts " + tag, "ContractType:Supply Agreement", "BusinessArea:Sales", "ContractArea:EMEA", "BusinessAreaPath:Sales",
                "Counterparty:" + acme.CounterpartyName, "CreatedBy:Bea", "ModifiedBy:Bea", "ContractNumber:" + string.Concat(number.Values.Cast<string>()),
                "AutoIncrmentNumber:" + number.Cast<DictionaryEntry>().Where(e => ((string)e.Key).Contains("Auto Increment Number")).Select(e => e.Value).Single() })
                contract.Add(column.Substring(0, column.IndexOf(':')), column.Substring(column.IndexOf(':') + 1));
            contracts.CreateContract(account, contract);
            // The contract is read back by the number just assembled, so that string must equal
            // what CreateContract stored.
            ContractsEntity stored = contracts.GetContractByNumber(account, contract["ContractNumber"].StringValue);
            Console.WriteLine("Contract:     '{0}' number {1}, status {2}, counterparty {3}", stored.ContractTitle, stored.ContractNumber, stored.Status, stored.Counterparty);
            Console.WriteLine("  its contacts: {0}", string.Join(", ", counterparties.GetCounterpartyContactsByContract(account, stored.RowKey).Select(c => c.ContactName)));

            var requests = new RequestManager.RequestManager();
            var request = new IRequestEntity();
            // An empty value stays empty: in "BusinessAreaOwners:" the colon is at index 18, so
            // Substring(19) of the 19-character string gives "".
            foreach (var column in new[] { "RequestTitle:More parts " + tag, "RequestType:Supply Agreement", "Status:New", "IsDraft:No", "CreatedBy:Bea", "Requestor:Bea",
                "BusinessAreaOwners:", "ContractAreaAdministrators:", "BusinessAreaPath:Sales", "InRecycleBin:No", "RelatedContracts:" + stored.ContractTitle })
                request.Add(column.Substring(0, column.IndexOf(':')), column.Substring(column.IndexOf(':') + 1));
            requests.CreateRequest(account, request);
            // request is built without a RowKey; its RowKey is read only after CreateRequest, both
            // here and for the related contracts below.
            RequestEntity storedRequest = requests.GetRequestDetails(account, request.RowKey, "");
            Console.WriteLine("Request:      '{0}' ({1}) by {2}, status {3}, related contracts: {4}", storedRequest.RequestTitle, storedRequest.RequestType, storedRequest.Requestor, storedRequest.Status,
                string.Join(", ", requests.GetRelatedContractToRequest(account, request.RowKey).Select(c => c.ContractNumber)));

            var workflows = new WorkflowManager.WorkflowManager();
            // Two serial stages follow, Ann for Legal and then Bea for Owner. DurationPerTask and
            // AutoUpdateStatus are passed as strings.
            workflows.StartWorkflow(account, new Workflow { Object = "Contracts", ObjectID = stored.RowKey, ObjectTitle = stored.ContractTitle, WorkflowTitle = "Approve " + stored.ContractNumber,
                WorkflowType = "Contract Approval", Initiator = "Bea", CCs = "", Notes = "Please approve", DurationPerTask = "3", AutoUpdateStatus = "Yes",
                WorkflowStage = new[] { new WorkflowStage { StageID = 1, StageTitle = "Legal", Participants = "Ann", Order = "Serial" }, new WorkflowStage { StageID = 2, StageTitle = "Owner", Participants = "Bea", Order = "Serial" } } });
            // Single throws unless exactly one workflow is found for the contract; a new contract
            // that is started once gives one.
            WorkflowEntity workflow = workflows.GetWorkflowByObject(account, "Contracts", stored.RowKey).Single();
            // The contract is fetched again after StartWorkflow, so the status printed is the one
            // stored after the workflow began, not the earlier stored.Status.
            Console.WriteLine("Workflow:     '{0}' {1}, participants {2}; contract now {3}", workflow.WorkflowTitle, workflow.Status, workflow.Participants, contracts.GetContractDetails(account, "", stored.RowKey, "", "").Status);
            foreach (WorkflowTaskEntity task in workflows.GetWorkflowTasks(account, workflow.RowKey, "", ""))
                Console.WriteLine("  task:       '{0}' assigned to {1}, {2}, due {3:yyyy-MM-dd}", task.TaskTitle, task.AssignTo, task.Status, task.DueDate);

            var clauses = new ClauseManager.ClauseManager();
            clauses.CreateClauseItem(account, new ClauseLanguageEntity { LanguageTitle = "Delivery " + tag, LanguageText = "Parts are delivered within 14 days of the order.", Keywords = "delivery; lead time", CreatedBy = "Bea" });
            // The search key is upper case while the stored keywords are lower case.
            foreach (ClauseLanguageEntity clause in clauses.GetClauseItemDetailsBySearchKey(account, "LEAD TIME"))
                Console.WriteLine("Clause found: '{0}': {1}", clause.LanguageTitle, clause.LanguageText);

            var reports = new ReportManager.ReportManager();
            // ToList runs the query once, so the count and the loop below see the same rows.
            var summary = reports.GetContractSummary(account, "All", "", "", "Contracts").ToList();
            Console.WriteLine("Report:       contract summary of the account, {0} contract(s)", summary.Count);
            foreach (IContractsEntity row in summary)
                Console.WriteLine("  {0} | {1} | {2} | {3}", row["ContractNumber"].StringValue, row["ContractTitle"].StringValue, row["Counterparty"].StringValue, row["Status"].StringValue);
        }
    }
}
