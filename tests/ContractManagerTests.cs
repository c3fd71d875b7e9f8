/*
 * Runs ContractManager against the account's tables and the shared "contracts" queue. Each test
 * works under a fresh random account id, so its rows and messages can be told apart from those of
 * other tests. Contracts are built by Contract as IContractsEntity column bags, stored through
 * Create, which reads back the row key that CreateContract assigns, and read back with Read.
 * Reference rows such as settings, contract types, legal entities, users and workflows are written
 * directly through TableStorageHandler. Messages drains this account's queue messages so a test
 * can check what a step posted. Mail checks wait on MailSink for a subject made unique by the
 * account id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Queue;
using Xunit;

namespace Cyvivik.eContracts365.Tests
{
    public class ContractManagerTests
    {
        /// <summary>
        /// A new random id for each test instance: every row and queue message of the test is filed
        /// under it.
        /// </summary>
        readonly string account = Guid.NewGuid().ToString("N");
        readonly ContractManager.ContractManager manager = new ContractManager.ContractManager();
        /// <summary>
        /// Writes reference rows directly and gives access to the storage account for the queue.
        /// </summary>
        readonly TableStorageHandler storage = new TableStorageHandler();

        // A contract with the columns the contract form posts and CreateContract reads.
        IContractsEntity Contract(string title)
        {
            // Columns are added by name. A test may Remove or overwrite one before Create, as the
            // Created and ContractType cases do.
            var record = new IContractsEntity();
            record.Add("ContractTitle", title);
            record.Add("ContractType", "NDA");
            record.Add("BusinessArea", "Sales");
            record.Add("ContractArea", "EMEA");
            record.Add("Counterparty", "Globex");
            record.Add("CreatedBy", "Bea");
            record.Add("ModifiedBy", "Bea");
            record.Add("Created", DateTime.UtcNow);
            return record;
        }

        string Create(IContractsEntity record)
        {
            Assert.False(manager.CreateContract(account, record)); // false: no error
            // CreateContract writes the new row key into the record it was given, so the new
            // contract's id is read back from that record.
            return record.RowKey;
        }

        ContractsEntity Read(string id)
        {
            // Looks up by row key only, with the other criteria left empty. After a delete the
            // answer is null.
            return manager.GetContractDetails(account, "", id, "", "");
        }

        // The messages of this account on the "contracts" queue, taken off it. Nothing but the
        // tests reads that queue and other tests post to it too, so it is gone through once (a
        // message read stays hidden for the pass, which ends when the queue is empty or shows a
        // message again), and messages left there over ten minutes ago are taken off as well.
        List<string> Messages()
        {
            // The "contracts" queue of the same storage account that holds the tables.
            CloudQueue queue = storage.GetCloudStorageAccount().CreateCloudQueueClient().GetQueueReference("contracts");
            List<string> mine = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            bool again = false;
            while (!again)
            {
                // 32 is the most messages a single GetMessages call may return. Each fetched
                // message is hidden for 30 seconds, so a pass that runs longer sees earlier
                // messages come round again, and that ends it.
                List<CloudQueueMessage> batch = queue.GetMessages(32, TimeSpan.FromSeconds(30)).ToList();
                // An empty batch ends the pass.
                again = batch.Count == 0;
                foreach (CloudQueueMessage message in batch)
                {
                    // HashSet.Add returns false for an id already seen, which means the queue has
                    // come round to messages already read in this pass.
                    again |= !seen.Add(message.Id);
                    // This account's messages are recognised by the TenantID element in their XML
                    // body.
                    bool isMine = message.AsString.Contains("<TenantID>" + account + "</TenantID>");
                    if (isMine)
                        mine.Add(message.AsString);
                    // Other accounts' messages stay for their own tests, unless they have been on
                    // the queue for more than ten minutes.
                    if (isMine || message.InsertionTime < DateTimeOffset.UtcNow.AddMinutes(-10))
                        queue.DeleteMessage(message);
                }
            }
            return mine;
        }

        [Fact]
        public void ContractIsCreatedReadEditedAndDeleted()
        {
            string id = Create(Contract("Office lease"));
            List<string> messages = Messages();
            // The creation message is checked in full, including the exact order of its elements.
            Assert.Contains("<Message><TenantID>" + account + "</TenantID><ContractID>" + id + "</ContractID><Contract>Created</Contract></Message>", messages);
            // Creation also posts an action message, in which a new contract is in the Pipeline
            // category.
            Assert.Contains(messages, m => m.Contains("<Action>ContractCreation</Action>") && m.Contains("<ItemCategory>Pipeline</ItemCategory>"));

            ContractsEntity stored = Read(id);
            Assert.Equal("Office lease", stored.ContractTitle);
            // A new contract with no dates and no status is stored as New and not finalized.
            Assert.Equal("New", stored.Status);
            Assert.Equal("No", stored.IsFinalized);
            // Looked up by title alone, with an empty id, the same contract is found.
            Assert.Equal(id, manager.GetContractDetails(account, "", "", "Office lease", "").RowKey);

            stored.ContractTitle = "Office lease 2";
            manager.UpdateContract(account, id, stored);
            // The two-argument overload answers with the row's properties, keyed by column name.
            Assert.Equal("Office lease 2", manager.GetContractDetails(account, id)["ContractTitle"].StringValue);

            manager.DeleteContract(account, id);
            Assert.Null(Read(id));
        }

        [Fact]
        public void ARecordWithoutCreatedIsStoredWithTheCurrentTime()
        {
            var record = Contract("Office lease");
            // Created is removed, and a contract number is added so the row can be looked up
            // without its id.
            record.Remove("Created");
            record.Add("ContractNumber", "NDA-0007");
            Create(record);
            ContractsEntity stored = manager.GetContractByNumber(account, "NDA-0007");
            // Created defaults to a time close to the moment of creation. The check allows five
            // minutes before and one minute after the test's own reading of now.
            Assert.InRange(stored.Created.Value, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(1));
        }

        [Fact]
        public void CreateTakesTheStatusFromTheDatesAndTheTermTypeFromTheContractType()
        {
            // This contract type row supplies the term type that a stored NDA contract takes.
            storage.InsertItem("ContractTypes", new ContractTypesEntity { PartitionKey = account, RowKey = "t", ContractType = "NDA", ContractTermType = "Fixed Term" }, false);
            // This contract ended two days ago. The running one below started two days ago and
            // ends in sixty days. The third has no end date but an explicit status.
            var ended = Contract("Old NDA");
            ended.Add("StartDate", DateTime.UtcNow.AddDays(-60));
            ended.Add("EndDate", DateTime.UtcNow.AddDays(-2));
            var running = Contract("Running NDA");
            running.Add("StartDate", DateTime.UtcNow.AddDays(-2));
            running.Add("EndDate", DateTime.UtcNow.AddDays(60));
            var given = Contract("Reviewed NDA");
            given.Add("StartDate", DateTime.UtcNow.AddDays(-2));
            given.Add("Status", "Awaiting Review");

            ContractsEntity expired = Read(Create(ended));
            // An expired contract is stored as finalized, with its CreatedBy user as finalizer,
            // the type's term type, and amendable.
            Assert.Equal(new[] { "Expired", "Yes", "Bea", "Fixed Term", "Yes" }, new[] { expired.Status, expired.IsFinalized, expired.FinalizedBy, expired.ContractTermType, expired.Amendable });
            // Its action message files it as an expired item in the Contract category, not in the
            // Pipeline category of a new contract.
            Assert.Contains(Messages(), m => m.Contains("<ItemStatus>Expired</ItemStatus>") && m.Contains("<ItemCategory>Contract</ItemCategory>"));
            Assert.Equal("Active", Read(Create(running)).Status);
            ContractsEntity pipeline = Read(Create(given));
            // A posted status is kept as it is. Such a contract is not finalized and names no
            // finalizer.
            Assert.Equal(new[] { "Awaiting Review", "No", "" }, new[] { pipeline.Status, pipeline.IsFinalized, pipeline.FinalizedBy });
        }

        [Fact]
        public void EditsQueueTheDraftSubmissionTheStatusChangeAndNamedUpdates()
        {
            var draft = Contract("Draft lease");
            draft.Add("IsDraft", "Yes");
            string id = Create(draft);
            // Drains the creation messages so that the list checked below holds only what the
            // edits post.
            Messages();

            ContractsEntity contract = Read(id);
            manager.UpdateContract(account, id, contract); // resaving a draft posts nothing
            contract.IsDraft = "No";
            contract.Status = "Active";
            // Clearing IsDraft and moving from New to Active in a single save posts two messages.
            manager.UpdateContract(account, id, contract);
            manager.AddContractMessage(account, id, "PermissionUpdated", "Bea");

            string head = "<Message><TenantID>" + account + "</TenantID><ContractID>" + id + "</ContractID>";
            // Order matters here. The status change message, with current and previous status,
            // comes first, then the draft submission, then the message from AddContractMessage,
            // which carries the user name.
            Assert.Equal(new[] {
                head + "<CurStatus>Active</CurStatus><PreStatus>New</PreStatus><Contract>StatusUpdatedForRelatedContract</Contract></Message>",
                head + "<Contract>DraftSubmitted</Contract></Message>",
                head + "<UserName>Bea</UserName><Contract>PermissionUpdated</Contract></Message>" }, Messages());
        }

        [Fact]
        public void SearchFindsLiveContractsByKeywordAnyWordOrPhrase()
        {
            // Five contracts: a title match, a description match in upper case, a draft, one in
            // the recycle bin, and one unrelated.
            Create(Contract("Office lease"));
            var described = Contract("Supply deal");
            described.Add("Description", "Warehouse LEASE");
            Create(described);
            var draft = Contract("Lease draft");
            draft.Add("IsDraft", "Yes");
            Create(draft);
            var recycled = Contract("Old lease");
            recycled.Add("InRecycleBin", "Yes");
            Create(recycled);
            Create(Contract("Catering"));

            // The spaces around the keyword do not stop a match at the end of a title. Matching
            // ignores case and covers both title and description. The draft and the recycled
            // contract are left out.
            Assert.Equal(new[] { "Office lease", "Supply deal" }, manager.GetSearchedContracts(account, "", " lease ").Select(c => c.ContractTitle).OrderBy(t => t));

            IEnumerable<ContractsEntity> all = manager.GetContracts(account);
            // Words are ORed, so either word finds its contract. The double space between them
            // adds no empty word that would match every contract.
            Assert.Equal(new[] { "Catering", "Office lease" }, manager.SearchByAnyKey(all, "catering  office", "", "", "", "", "").Select(c => c.ContractTitle).OrderBy(t => t));
            // A quoted phrase must appear as a whole, ignoring case. The same words in the other
            // order find nothing.
            Assert.Equal(new[] { "Office lease" }, manager.SearchByAnyKey(all, "\"Office Lease\"", "", "", "", "", "").Select(c => c.ContractTitle));
            Assert.Empty(manager.SearchByAnyKey(all, "\"lease office\"", "", "", "", "", ""));
        }

        [Fact]
        public void FilteredListMatchesFieldGroupsAndKeywordAndIsSorted()
        {
            // The contracts differ in title, status and type, so each part of the filter removes a
            // different one.
            Action<string, string, string> add = (title, status, type) =>
            {
                var record = Contract(title);
                record["ContractType"].StringValue = type;
                record.Add("Status", status);
                Create(record);
            };
            add("Office lease", "Active", "NDA");
            add("Harbour lease", "Expired", "NDA");
            add("New lease", "New", "NDA");
            add("Parking lease", "Active", "Lease");
            add("Catering", "Active", "NDA");

            // values of one field are ORed, fields ANDed, field names ignore case, empty values add nothing
            IEnumerable<ContractsEntity> list = manager.GetFilteredContracts(account, "All", "", "", "LEASE", "status:Active,Expired,;ContractType:NDA", "ContractTitle", "desc");
            // Trace: the keyword drops Catering, the status group drops the New contract, and the
            // type group drops the Lease-type one. That leaves two titles, sorted in descending
            // order.
            Assert.Equal(new[] { "Office lease", "Harbour lease" }, list.Select(c => c.ContractTitle));
        }

        [Fact]
        public void AmendmentSearchFindsTheContractsOfMatchingAmendments()
        {
            string lease = Create(Contract("Office lease"));
            string supply = Create(Contract("Supply deal"));
            // Amendments point at their contract through ContractID.
            storage.InsertItem("Amendments", new AmendmentsEntity { PartitionKey = account, RowKey = "1", ContractID = lease, AmendmentTitle = "Early termination right" }, false);
            storage.InsertItem("Amendments", new AmendmentsEntity { PartitionKey = account, RowKey = "2", ContractID = supply, AmendmentTitle = "Price change" }, false);

            // The Amendments: prefix searches amendment titles, ignoring case, and answers with
            // the contracts those amendments belong to.
            IEnumerable<ContractsEntity> found = manager.GlobalContractSearch(account, "All", "", "", "", "Amendments:Termination", "Any Keyword");
            Assert.Equal(new[] { "Office lease" }, found.Select(c => c.ContractTitle));
        }

        [Fact]
        public void ContractNumbersContinueFromTheLatestContractAndATakenNumberIsReplaced()
        {
            // A number is the type's abbreviation, a dash, and a counter padded to the width of
            // the 0001 pattern.
            storage.InsertItem("Settings", new SettingsEntity { PartitionKey = account, RowKey = account, ContractNumberFormat = "{Contract Type}-{Auto Increment Number~0001}" }, false);
            storage.InsertItem("ContractTypes", new ContractTypesEntity { PartitionKey = account, RowKey = "t", ContractType = "NDA", Abbreviation = "NDA" }, false);
            var first = Contract("Office lease");
            first.Add("ContractNumber", "NDA-0041");
            // The counter value is posted alongside the number, under the column name the manager
            // reads.
            first.Add("AutoIncrmentNumber", "41");
            Create(first);

            OrderedDictionary next = manager.GenerateContractNumber(account, "Bea", "Sales~EMEA", "NDA");
            // The parts come in format order. The counter goes on from the stored 41 to 42, padded
            // to four digits.
            Assert.Equal(new[] { "NDA", "-", "0042" }, next.Values.Cast<string>());

            var second = Contract("Supply deal");
            second.Add("ContractNumber", "NDA-0041");
            second.Add("AutoIncrmentNumber", "41");
            ContractsEntity stored = Read(Create(second));
            // A second contract that posts the taken number is stored under the next free one
            // instead.
            Assert.Equal("NDA-0042", stored.ContractNumber);
        }

        // Numbers by legal entity (Acme UK "AUK", Acme BV "ABV"), the EMEA area holding emeaLegalEntity, and
        // AUK-0041 taken by a first contract.
        void LegalEntityNumbersWithAUK0041Taken(string emeaLegalEntity)
        {
            // This format uses the legal entity's abbreviation in place of the contract type.
            storage.InsertItem("Settings", new SettingsEntity { PartitionKey = account, RowKey = account, ContractNumberFormat = "{Legal Entity Name}-{Auto Increment Number~0001}" }, false);
            storage.InsertItem("LegalEntities", new LegalEntity { PartitionKey = account, RowKey = "uk", LegalEntityName = "Acme UK", Abbreviation = "AUK" }, false);
            storage.InsertItem("LegalEntities", new LegalEntity { PartitionKey = account, RowKey = "bv", LegalEntityName = "Acme BV", Abbreviation = "ABV" }, false);
            // An area's LegalEntity holds one entity name, or several separated by "; ".
            storage.InsertItem("BusinessAreas", new BusinessAreasEntity { PartitionKey = account, RowKey = "emea", ParentBusinessAreaID = "0", BusinessAreaName = "EMEA", LegalEntity = emeaLegalEntity }, false);
            // The first contract takes counter 41 with the UK abbreviation.
            Create(TakenNumber("Office lease", null));
        }

        // A contract posted with the taken number AUK-0041 and, unless null, a company profile.
        IContractsEntity TakenNumber(string title, string companyProfile)
        {
            var record = Contract(title);
            record.Add("ContractNumber", "AUK-0041");
            record.Add("AutoIncrmentNumber", "41");
            // CompanyProfile names the legal entity chosen for the contract.
            if (companyProfile != null)
                record.Add("CompanyProfile", companyProfile);
            return record;
        }

        [Fact]
        public void ATakenNumberIsRenumberedWithTheChosenCompanyProfilesAbbreviation()
        {
            LegalEntityNumbersWithAUK0041Taken("Acme UK");
            // The area holds only the UK entity, yet the chosen profile's abbreviation is used.
            // The counter goes on to 42, even though the taken number had the other abbreviation.
            Assert.Equal("ABV-0042", Read(Create(TakenNumber("Supply deal", "Acme BV"))).ContractNumber);
        }

        [Fact]
        public void ATakenNumberIsRenumberedWhenNoLegalEntityHasTheAreasOrTheProfilesName()
        {
            LegalEntityNumbersWithAUK0041Taken("Acme UK; Acme BV");
            storage.InsertItem("BusinessAreas", new BusinessAreasEntity { PartitionKey = account, RowKey = "apac", ParentBusinessAreaID = "0", BusinessAreaName = "APAC", LegalEntity = "Acme UK" }, false);
            // With both entities in the area, the profile picks the BV one.
            Assert.Equal("ABV-0042", Read(Create(TakenNumber("Supply deal", "Acme BV"))).ContractNumber);

            var third = TakenNumber("Service deal", "Acme NL");
            // The APAC area holds only the UK entity, and the profile names no stored entity, so
            // the number gets an empty abbreviation: just the dash and the next counter, 43.
            third["ContractArea"].StringValue = "APAC";
            Assert.Equal("-0043", Read(Create(third)).ContractNumber);
        }

        [Fact]
        public void InsertStoresANumberedContractWhoseNumberIsNotTaken()
        {
            var record = Contract("Office lease");
            record.Remove("Created");
            record.Add("ContractNumber", "NDA-0041");
            record.Add("AutoIncrmentNumber", "41");
            // InsertContract is given both keys here, in the way CreateContract sets them. The
            // number is kept because no contract holds it.
            record.PartitionKey = account;
            record.RowKey = storage.GenerateRowKey();
            manager.InsertContract(record, null);
            Assert.Equal("NDA-0041", Read(record.RowKey).ContractNumber);
        }

        [Fact]
        public void WaitingOnMeShowsOnlyContractsWithTheUsersOpenTasks()
        {
            foreach (string title in new[] { "Office lease", "Supply deal" })
            {
                string id = Create(Contract(title));
                string workflow = storage.GenerateRowKey();
                // A workflow row points at its contract through Object and ObjectID, and its task
                // points at the workflow through WorkflowID. Only the first contract's task is
                // assigned to the user asked about.
                storage.InsertItem("Workflows", new WorkflowEntity { PartitionKey = account, RowKey = workflow, Object = "Contracts", ObjectID = id, Status = "In Progress" }, false);
                storage.InsertItem("WorkflowTasks", new WorkflowTaskEntity { PartitionKey = account, RowKey = storage.GenerateRowKey(), WorkflowID = workflow, Status = "In Progress", AssignTo = title == "Office lease" ? "Bea" : "Ann" }, false);
            }
            // WaitingOnMe with that user name keeps only the contracts that have an in-progress
            // task assigned to that user.
            Assert.Equal(new[] { "Office lease" }, manager.GetFilteredRecords(account, "", "", "", "Bea", "", "", "", "", "WaitingOnMe").Select(c => c.ContractTitle));
        }

        [Fact]
        public void RenewalSettingsAndHistoryAreSavedUpdatedAndDeleted()
        {
            string id = Create(Contract("Office lease"));
            var settings = new ContractRenewalEntity { ContractID = id, RenewalType = "Manual" };
            // Saving settings twice for the same contract updates the row instead of adding a new
            // one.
            manager.UpdateorInsertRenewalSettings(account, settings);
            settings.RenewalType = "Auto";
            manager.UpdateorInsertRenewalSettings(account, settings);
            Assert.Equal("Auto", manager.GetRenewalSettingDetails(account, id).RenewalType);
            // Only one settings row exists for the account after both saves.
            Assert.Single(manager.GetRenewalSettings(account));

            var term = new RenewalHistoryEntity { ContractID = id, RenewableTermName = "Renewal 1", TermStatus = "Not Started" };
            // The save fills in the term's RowKey, which the next call uses to update the same
            // row.
            manager.UpdateorInsertRenewalHistory(account, term);
            DateTime? created = manager.GetRenewalHistoryDetails(account, term.RowKey).Created;
            manager.UpdateorInsertRenewalHistory(account, new RenewalHistoryEntity { RowKey = term.RowKey, ContractID = id, RenewableTermName = "Renewal 1", TermStatus = "Current" });
            RenewalHistoryEntity stored = manager.GetContractRenewalTermDetails(account, id, "Renewal 1").Single();
            Assert.Equal("Current", stored.TermStatus);
            // Updating by row key keeps the original Created value.
            Assert.Equal(created, stored.Created);

            // Deletes all history rows of the contract in one call.
            manager.DeleteContractRenewalHistorybulk(account, id, manager.GetContractRenewalHistory(account, id).ToList());
            Assert.Empty(manager.GetContractRenewalHistory(account, id));
        }

        [Fact]
        public void RenewalTermsSetTheContractDatesAndATermLeftOutIsRemoved()
        {
            string id = Create(Contract("Office lease"));
            ContractsEntity contract = Read(id);
            DateTime start = new DateTime(2025, 1, 1), end = new DateTime(2025, 12, 31);
            // A function, so that each call works on newly built terms. The renewal starts the day
            // after the initial term ends.
            Func<List<RenewalHistoryEntity>> terms = () => new List<RenewalHistoryEntity> {
                new RenewalHistoryEntity { ContractID = id, RenewableTermName = "Initial Term", TermStatus = "Current", RenewedDate = start, TermEndDate = end, NextRenewalDate = end.AddDays(1) },
                new RenewalHistoryEntity { ContractID = id, RenewableTermName = "Renewal 1", TermStatus = "Not Started", RenewedDate = end.AddDays(1), TermEndDate = end.AddYears(1), RenewedBy = "Bea", RenewalType = "Manual" } };

            manager.UpdateOrAddRenewalHistory(account, id, terms(), ref contract, new List<string>(), false);
            // The contract's dates come from the terms: effective date and term end from the
            // initial term, next term start and end from the renewal.
            Assert.Equal(new DateTime?[] { start, end, end.AddDays(1), end.AddYears(1) }, new[] { contract.EffectiveDate, contract.TermEndDate, contract.NextTermStartDate, contract.NextTermEndDate });
            Assert.Equal("Yes", contract.Renewable);
            Assert.Equal(2, manager.GetContractRenewalHistory(account, id).Count());

            // Sending only the initial term removes the renewal and reports the removal in the
            // returned activity list.
            List<string> activity = manager.UpdateOrAddRenewalHistory(account, id, terms().Take(1).ToList(), ref contract, new List<string>(), false);
            Assert.Equal(new[] { "Contract term setting Renewal term:Renewal 1 has been removed." }, activity);
            Assert.Equal(new[] { "Initial Term" }, manager.GetContractRenewalHistory(account, id).Select(t => t.RenewableTermName));

            // Count and unit are separated by ";". From the last day of a 31-day month, two months
            // lands on the last day of the next 31-day month, and one month clamps to the last day
            // of a shorter month. A unit with no count leaves the date unchanged.
            Assert.Equal(new DateTime(2025, 3, 31), manager.GetNewRenewalDate(new DateTime(2025, 1, 31), "2;Months"));
            Assert.Equal(new DateTime(2025, 2, 28), manager.GetNewRenewalDate(new DateTime(2025, 1, 31), "1;Months"));
            Assert.Equal(new DateTime(2025, 1, 31), manager.GetNewRenewalDate(new DateTime(2025, 1, 31), "Months"));
        }

        [Fact]
        public void ATermMarkedExpiredIsKeptAsExpired()
        {
            string id = Create(Contract("Office lease"));
            ContractsEntity contract = Read(id);
            Func<string, List<RenewalHistoryEntity>> term = status => new List<RenewalHistoryEntity> {
                new RenewalHistoryEntity { ContractID = id, RenewableTermName = "Initial Term", TermStatus = status, RenewedDate = new DateTime(2024, 1, 1), TermEndDate = new DateTime(2024, 12, 31) } };
            // First stored as the current term.
            manager.UpdateOrAddRenewalHistory(account, id, term("Current"), ref contract, new List<string>(), false);

            // Changing the status to Expired reports no activity, but the stored term takes the
            // new status.
            Assert.Empty(manager.UpdateOrAddRenewalHistory(account, id, term("Expired"), ref contract, new List<string>(), false));
            Assert.Equal("Expired", manager.GetContractRenewalHistory(account, id).Single().TermStatus);
        }

        [Fact]
        public void RelatedContractsAreLinkedBothWaysAndUnlinkedTogether()
        {
            string master = Create(Contract("Master agreement"));
            string work = Create(Contract("Statement of work"));
            // The relation is given from the master's side. The last argument is the type stored
            // for the reverse link.
            Assert.True(manager.CreateRelatedContracts(account, new RelatedContractsEntity { ContractID = master, ContractTitle = "Master agreement", RelatedContractID = work, RelatedContractTitle = "Statement of work", RelationshipType = "Master Contract" }, "Sub-Contract"));

            RelatedContractsEntity fromMaster = manager.GetRelatedContracts(account, master, "").Single();
            RelatedContractsEntity fromWork = manager.GetRelatedContracts(account, work, "").Single();
            Assert.Equal(new[] { work, "Statement of work", "Master Contract" }, new[] { fromMaster.RelatedContractID, fromMaster.RelatedContractTitle, fromMaster.RelationshipType });
            // Each contract sees the other, with the relationship type from its own side.
            Assert.Equal(new[] { master, "Master agreement", "Sub-Contract" }, new[] { fromWork.RelatedContractID, fromWork.RelatedContractTitle, fromWork.RelationshipType });

            // Deleting the link through the row seen from one side removes both rows.
            Assert.True(manager.DeleteRelatedContract(account, fromWork.RowKey));
            Assert.Empty(manager.GetRelatedContracts(account, master, ""));
            Assert.Empty(manager.GetRelatedContracts(account, work, ""));
        }

        [Fact]
        public void AccessComesFromAreaMembersNamedUsersAndContractRoles()
        {
            // Adds a user and answers with its row key, which GetContractsByPermission takes as
            // the user id. Owners get Sales as their business area, and readArea sets an area the
            // user may read.
            Func<string, string, string, string> user = (name, type, readArea) =>
            {
                var entity = new UsersEntity { PartitionKey = account, RowKey = storage.GenerateRowKey(), UserName = name, UserType = type, BusinessArea = type == "Owner" ? "Sales" : "", BusinessAreaRead = readArea };
                storage.InsertItem("Users", entity, false);
                return entity.RowKey;
            };
            string olga = user("Olga", "Owner", ""), rita = user("Rita", "Business User", "Sales"), alan = user("Alan", "Business User", "");
            string cy = user("Cy", "Business User", ""), al = user("Al", "Business User", ""), gus = user("Gus", "Global Contract Owner", "");
            // A contract role with full control over NDA contracts. A contract names the role's
            // members in a column named after the role.
            storage.InsertItem("ContractRole", new ContractRoleEntity { PartitionKey = account, RowKey = "r", ContractRoleName = "LegalCounsel", PermissionLabel = "Full Control", ContractTypes = "NDA" }, false);
            var record = Contract("Office lease");
            // BusinessAreaPath ties the contract to the Sales area. The Approvers column and the
            // role column each name a user.
            record.Add("BusinessAreaPath", "Sales");
            record.Add("Approvers", "Alan");
            record.Add("LegalCounsel", "Cy");
            string id = Create(record);

            manager.UpdateContractPermission(account, Read(id));
            ContractsEntity contract = Read(id);
            // Full control goes to the area owner and the role user, read-write to the approver,
            // and read-only to the area reader. ContractRoleUsers lists the role's users.
            Assert.Equal(new[] { "Olga; Cy", "Alan", "Rita", "Cy" }, new[] { contract.FullControlPermissions, contract.ReadWritePermissions, contract.ReadOnlyPermissions, contract.ContractRoleUsers });

            Func<string, string> access = userID => manager.GetContractsByPermission(account, userID, new[] { Read(id) }).Select(c => c.Permission).SingleOrDefault();
            // Full control and the global contract owner give Manage, read-write gives Contribute,
            // and read-only gives View. A user named nowhere has the contract filtered out, so the
            // answer is null.
            Assert.Equal(new[] { "Manage", "Manage", "Contribute", "View", "Manage", null }, new[] { olga, cy, alan, rita, gus, al }.Select(access));
        }

        [Fact]
        public void ContractAreaAdministratorGetsViewAccessInTheListsToo()
        {
            var bea = new UsersEntity { PartitionKey = account, RowKey = storage.GenerateRowKey(), UserName = "Bea", UserType = "Business User" };
            storage.InsertItem("Users", bea, false);
            var record = Contract("Office lease");
            record.Add("ContractAreaAdministrators", "Bea");
            string id = Create(record);

            // The area administrator column gives View in the single-contract overload, the list
            // overload and GetMyContracts alike.
            Assert.Equal("View", manager.GetContractsByPermission(account, bea.RowKey, Read(id)).Permission);
            Assert.Equal("View", manager.GetContractsByPermission(account, bea.RowKey, new[] { Read(id) }).Select(c => c.Permission).SingleOrDefault());
            Assert.Equal("View", manager.GetMyContracts(account, "", bea.RowKey, "Bea", 0).Select(c => c.Permission).SingleOrDefault());
        }

        [Fact]
        public void ReadWriteUsersAndTheProjectManagerGetContributeAccess()
        {
            // Each user needs an email, because GetUserEmail answers with emails in place of
            // names.
            foreach (string name in new[] { "Alan", "Pam" })
                storage.InsertItem("Users", new UsersEntity { PartitionKey = account, RowKey = storage.GenerateRowKey(), UserName = name, O365EmailID = name.ToLower() + "@contoso.test", UserType = "Business User" }, false);
            var record = Contract("Office lease");
            record.Add("BusinessAreaPath", "Sales");
            record.Add("ReadWritePermissions", "Alan");
            record.Add("ProjectManager", "Pam");
            string id = Create(record);

            // Contribute lists both users' emails, separated by ";" in no fixed order, so they are
            // sorted before comparing.
            Assert.Equal(new[] { "alan@contoso.test", "pam@contoso.test" }, manager.GetUserEmail(account, id).Contribute.Split(';').OrderBy(e => e));
        }

        [Fact]
        public void ContractIsSharedForReviewCommentedAndCompleted()
        {
            // Alert template for the External Share event. Its placeholders are filled in when the
            // mail is sent, and the title placeholder makes the subject findable.
            storage.InsertItem("Alerts", new AlertsEntity { PartitionKey = account, RowKey = "a", EventName = "External Share", AlertTitle = "{Item Title} shared", AlertText = "<p>{User Name}: {Task URL}</p>" }, false);
            // The account id in the title makes the mail subject unique to this test.
            string title = "Lease " + account;
            string id = Create(Contract(title));
            Messages();
            using (new WebRequestScope()) // shared from the contract page; under Mono its HtmlEncode needs the request's configuration
                Assert.True(manager.SendContractForCollaboration(account, id, title, "Bea", "Please review", new Hashtable { { "gil@globex.test", "Gil" } }, new Hashtable(), "5", true, "", true));

            // The mail body is quoted-printable. Soft line breaks ("=" at a line end) are joined
            // and "=3D" is turned back into "=", so the link reads as a whole.
            string mail = MailSink.WaitFor(title + " shared").Replace("=\r\n", "").Replace("=\n", "").Replace("=3D", "=");
            // The share code is the 36-character GUID that follows Code= in the link.
            string code = Regex.Match(mail, "Code=([0-9a-f-]{36})").Groups[1].Value;
            // The code works only together with the address it was sent to.
            Assert.Null(manager.GetContractCollaborationUser(account, "eve@globex.test", code));
            ContractCollaborationUser reviewer = manager.GetContractCollaborationUser(account, "gil@globex.test", code);
            string collaborationId = reviewer.ContractCollaborationID;
            Assert.Equal("External Review of " + title, manager.GetContractCollaborationDetail(account, collaborationId).Title);
            // The share posts a ContractShare action that names the code as its item and the
            // collaboration as its parent.
            Assert.Contains(Messages(), m => m.Contains("<Action>ContractShare</Action>") && m.Contains("<ItemID>" + code + "</ItemID>") && m.Contains("<ParentItemID>" + collaborationId + "</ParentItemID>"));

            Assert.True(manager.CreateContractCollaborationComment(account, new ContractCollaborationComment { ContractCollaborationID = collaborationId, Comment = "Clause 4 is fine", PostBy = "Gil" }));
            // Two comments: one from the sharer and the one the reviewer has just posted.
            Assert.Equal(new[] { "Bea", "Gil" }, manager.GetContractCollaborationComment(account, collaborationId).Select(c => c.PostBy).OrderBy(p => p));

            reviewer.Status = "Completed";
            Assert.True(manager.CompleteContractCollaborationUser(account, reviewer));
            // Once the reviewer is completed, no reviewer of the collaboration is still in
            // progress.
            Assert.Empty(manager.GetContractCollaborationUserStatus(account, collaborationId, "In Progress"));
            ContractCollaboration collaboration = manager.GetContractCollaborationDetail(account, collaborationId);
            collaboration.Status = "Completed";
            Assert.True(manager.CompleteContractCollaboration(account, collaboration));
            Assert.Equal("Completed", manager.GetContractCollaborationDetail(account, collaborationId).Status);
        }

        [Fact]
        public void CopyLinkOpensTheContractAndACopyIsMailed()
        {
            string title = "Lease " + account;
            string id = Create(Contract(title));
            string link = Guid.NewGuid().ToString("N");
            // The link id is random because GetContractsByCopyLinkId takes no account, so only
            // this contract can match. With the arguments given here, validity reads "no expire".
            manager.UpdateContractCopyLink(account, id, link, "", null, DateTime.UtcNow);
            ContractsEntity shared = manager.GetContractsByCopyLinkId(link);
            Assert.Equal(new[] { id, "no expire" }, new[] { shared.RowKey, shared.CopyLinkValidity });

            // Sent to one recipient with no documents. The mail is found by its subject and must
            // name the recipient.
            Assert.True(manager.SendContractCopy(account, title, "Bea", "For your files", new Hashtable { { "gil@globex.test", "Gil" } }, new List<DocumentEntity>()));
            Assert.Contains("gil@globex.test", MailSink.WaitFor("Copy of Contract: " + title));
        }

        [Fact]
        public void ContractsAreCreatedAndReplacedInBulk()
        {
            // Rows with fixed row keys under this account, which UpdateContractBulk stores as new.
            var rows = Enumerable.Range(1, 3).Select(i => new ContractsEntity { PartitionKey = account, RowKey = "c" + i, ContractTitle = "Lease " + i }).ToList();
            Assert.True(manager.UpdateContractBulk(account, rows));
            Assert.Equal(new[] { "Lease 1", "Lease 2", "Lease 3" }, manager.GetContracts(account).Select(c => c.ContractTitle).OrderBy(t => t));

            // GetContractsAll answers with whole rows as column bags. Each row is given a Status
            // column, and the batch then replaces the stored rows.
            List<IContractsEntity> whole = manager.GetContractsAll(account).ToList();
            whole.ForEach(c => c["Status"] = new Microsoft.WindowsAzure.Storage.Table.EntityProperty("Active"));
            Assert.True(manager.UpdateContractBulk(account, whole));
            Assert.All(manager.GetContracts(account), c => Assert.Equal("Active", c.Status));
        }
    }
}
