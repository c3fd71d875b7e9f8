/*
 * Tests the report, metrics, saved-report, scheduled-report and export code against table storage.
 * Each test seeds rows under a fresh partition key and checks which RowKeys each report returns.
 * Filter strings are written as column:value groups with values joined by "~" and groups joined by
 * ";". The tests expect an area of "" or "All" to match any business area, and a value of "All" or
 * a lone "0" not to narrow the result. The Contract and User helpers insert rows through
 * TableStorageHandler.InsertItem, so seeding always comes before the report calls. The export
 * tests turn one shared HTML table into Excel and PDF files and read those files back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Cyvivik.eContracts365.ReportManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using iTextSharp.text.pdf;
using Xunit;

namespace Cyvivik.eContracts365.Tests
{
    public class ReportManagerTests
    {
        /// <summary>
        /// A new GUID for each test instance, used as the partition key, so no test sees rows from
        /// another.
        /// </summary>
        readonly string account = Guid.NewGuid().ToString("N");
        readonly TableStorageHandler tsh = new TableStorageHandler();
        readonly ReportManager.ReportManager reports = new ReportManager.ReportManager();

        /// <summary>
        /// Inserts a contract in the "Sales" area whose title equals its RowKey. The optional
        /// action sets further columns before the insert, because later changes to the object would
        /// not reach storage.
        /// </summary>
        ContractsEntity Contract(string rowKey, string status, Action<ContractsEntity> set = null)
        {
            var c = new ContractsEntity { PartitionKey = account, RowKey = rowKey, ContractTitle = rowKey, Status = status, BusinessAreaPath = "Sales" };
            if (set != null) set(c);
            tsh.InsertItem("Contracts", c, false);
            return c;
        }

        /// <summary>
        /// Inserts a user with a generated RowKey and returns that key. The report methods take
        /// this key, not the user name, as their user argument.
        /// </summary>
        string User(string name, string userType = "Business User")
        {
            var u = new UsersEntity { PartitionKey = account, RowKey = tsh.GenerateRowKey(), UserName = name, UserType = userType };
            tsh.InsertItem("Users", u, false);
            return u.RowKey;
        }

        [Fact]
        public void ContractSummaryTakesTheStageFiltersAndTheUsersPermissions()
        {
            Contract("draft", "Drafting", c => c.ReadOnlyPermissions = "Bea");
            Contract("approved", "Approved", c => { c.FullControlPermissions = "Bea"; c.Labels = "Key; Renewal"; });
            Contract("hidden", "Approved");
            Contract("potential", "Potential");
            Contract("active", "Active");
            Contract("binned", "New", c => c.InRecycleBin = "Yes");

            // The "Contracts" stage keeps the Drafting and Approved rows. It leaves out Potential,
            // Active and the row marked InRecycleBin, even though that row is New.
            Assert.Equal(new[] { "approved", "draft", "hidden" }, reports.GetContractSummary(account, "Sales", "", "", "Contracts").Select(c => c.RowKey).OrderBy(k => k));
            // The "Pipelines" stage keeps only the Potential row. The area "All" matches every
            // area.
            Assert.Equal(new[] { "potential" }, reports.GetContractSummary(account, "All", "", "", "Pipelines").Select(c => c.RowKey));
            // The stage still applies on top of the status filter: Active is asked for, but the
            // Active contract is not a "Contracts" stage row, so only the two Approved ones
            // return.
            Assert.Equal(new[] { "approved", "hidden" }, reports.GetContractSummary(account, "", "", "Status:Approved~Active", "Contracts").Select(c => c.RowKey).OrderBy(k => k));
            // A value of "All" in a status filter leaves the stage's own set unchanged.
            Assert.Equal(new[] { "approved", "draft", "hidden" }, reports.GetContractSummary(account, "Sales", "", "Status:All", "Contracts").Select(c => c.RowKey).OrderBy(k => k));
            // Label matching ignores case and finds one entry in the "; "-separated list "Key;
            // Renewal". With an empty stage, only the labelled contract is returned.
            Assert.Equal(new[] { "approved" }, reports.GetContractSummary(account, "", "", "Labels:renewal", "").Select(c => c.RowKey));
            Assert.Empty(reports.GetContractSummary(account, "Legal", "", "", "Contracts"));

            string bea = User("Bea");
            // With a user key, only contracts naming that user in a permission column are
            // returned: here one read-only and one full-control contract. "hidden" names nobody.
            var mine = reports.GetContractSummary(account, "", bea, "", "Contracts").OrderBy(c => c.RowKey).ToList();
            Assert.Equal(new[] { "approved", "draft" }, mine.Select(c => c.RowKey));
            // A user of type "Global Contract Owner" sees all three contracts of the stage without
            // being named on any of them.
            Assert.Equal(3, reports.GetContractSummary(account, "", User("Cy", "Global Contract Owner"), "", "Contracts").Count());

            // Permission lists hold whole names: Bea is not Beatrice. A custom column that older contracts lack leaves them out.
            Contract("beatrice", "Approved", c => c.FullControlPermissions = "Beatrice");
            // IContractsEntity takes columns as dictionary entries, so this row carries a "Region"
            // column that the typed contracts lack.
            var north = new IContractsEntity { PartitionKey = account, RowKey = "north" };
            north.Add("Status", "Approved");
            north.Add("BusinessAreaPath", "Sales");
            north.Add("ReadOnlyPermissions", "Al; Bea");
            north.Add("Region", "North");
            tsh.InsertItem("Contracts", north, false);
            // The row inserted just before, which names the user second in a "; " list, is found
            // as well. The full-control list holding only a longer name that starts with the same
            // letters is not a match.
            Assert.Equal(new[] { "approved", "draft", "north" }, reports.GetContractSummary(account, "", bea, "", "Contracts").Select(c => c.RowKey).OrderBy(k => k));
            // A filter on the custom column keeps only the row that has it. Contracts without the
            // column are dropped rather than matched.
            Assert.Equal(new[] { "north" }, reports.GetContractSummary(account, "", bea, "Region:North", "Contracts").Select(c => c.RowKey));
            // "ContractValue:1000~" gives only a lower bound. The contract the user cannot see
            // still stays out.
            Assert.DoesNotContain("hidden", reports.GetContractSummary(account, "", bea, "ContractValue:1000~", "Contracts").Select(c => c.RowKey));
        }

        [Fact]
        public void ContractAreaAdministratorSeesTheAreasContracts()
        {
            Contract("area", "Approved", c => c.ContractAreaAdministrators = "Bea");
            Contract("other", "Approved");
            // Being named in ContractAreaAdministrators is enough for the user to see the
            // contract, with no read or full-control entry.
            Assert.Equal(new[] { "area" }, reports.GetContractSummary(account, "", User("Bea"), "", "Contracts").Select(c => c.RowKey));
        }

        [Fact]
        public void RenewalAndExpiryReportsTakeTheirDateBounds()
        {
            // All dates in this test are offsets from one "now", so the windows below are fixed
            // relative to the seeded rows.
            DateTime now = DateTime.UtcNow;
            Contract("soon", "Active", c => { c.IsFinalized = "Yes"; c.RenewalDate = now.AddDays(20); c.EndDate = now.AddDays(30); c.IsRenewed = "No"; c.ContractType = "NDA"; });
            Contract("renewed", "Active", c => { c.IsFinalized = "Yes"; c.RenewalDate = now.AddDays(200); c.LastRenewedDate = now.AddDays(-5); c.EndDate = now.AddDays(400); c.IsRenewed = "Yes"; });
            Contract("ended", "Expired", c => { c.IsFinalized = "Yes"; c.RenewalDate = now.AddDays(-40); c.EndDate = now.AddDays(-10); c.ContractType = "NDA"; });
            Contract("open", "Drafting", c => c.EndDate = now.AddDays(30));

            // The window runs from now to 60 days ahead. Only the renewal 20 days out falls inside
            // it: the others lie 200 days ahead or 40 days back, and "open" is not finalized.
            Assert.Equal(new[] { "soon" }, reports.GetContractUpcomingRenewalReports(account, "", null, null, now, now.AddDays(60), "").Select(c => c.RowKey));
            // With the renewed flag "Yes", the last-renewed window of the past week matches the
            // contract renewed 5 days ago, and the renewal-date bounds are null.
            Assert.Equal(new[] { "renewed" }, reports.GetContractUpcomingRenewalReports(account, "Yes", now.AddDays(-7), now, null, null, "Status:Active").Select(c => c.RowKey));

            // This summary keeps the three finalized contracts in the area, expired ones included,
            // and leaves out the Drafting one.
            Assert.Equal(new[] { "ended", "renewed", "soon" }, reports.GetRenewalandExpirationsContractSummary(account, "Sales", "", "").Select(c => c.RowKey).OrderBy(k => k));
            // Date filters take two MM/dd/yyyy dates joined by " to ". Formatting with the
            // invariant culture keeps the text the same on any machine.
            string window = now.AddDays(-1).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture) + " to " + now.AddDays(60).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            // The end-date window from yesterday to 60 days ahead holds only the end date 30 days
            // out. The others end 10 days back or 400 days ahead.
            Assert.Equal(new[] { "soon" }, reports.GetRenewalandExpirationsContractSummary(account, "", "", "EndDate:" + window).Select(c => c.RowKey));
            // A value the data lacks ("Lease") does not stop a match on the other value ("NDA").
            Assert.Equal(new[] { "soon" }, reports.GetRenewalandExpirationsContractSummary(account, "", "", "ContractType:NDA~Lease").Select(c => c.RowKey));
        }

        [Fact]
        public void FinancialReportTakesTransactionTypesAndTheValueRange()
        {
            Contract("buy", "Active", c => { c.TransactionType = "Buy"; c.ContractValue = 500; });
            Contract("sell", "Active", c => { c.TransactionType = "Sell"; c.ContractValue = 5000; });
            Contract("lease", "Active", c => { c.TransactionType = "Lease"; c.ContractValue = 12000; c.ContractCurrency = "EUR"; });

            // Transaction types are comma-separated here, not "~"-separated. Zero for both bounds
            // applies no value filter.
            Assert.Equal(new[] { "buy", "sell" }, reports.GetContractFinancialReport(account, "Buy,Sell", 0, 0, "").Select(c => c.RowKey).OrderBy(k => k));
            // Both bounds count as inside: 5000 and 12000 are kept, 500 is not.
            Assert.Equal(new[] { "lease", "sell" }, reports.GetContractFinancialReport(account, "", 5000, 12000, "").Select(c => c.RowKey).OrderBy(k => k));
            // A maximum of 0 acts as no upper bound, since 12000 passes a 1000 minimum. The
            // currency filter then keeps only the EUR row.
            Assert.Equal(new[] { "lease" }, reports.GetContractFinancialReport(account, "", 1000, 0, "ContractCurrency:EUR").Select(c => c.RowKey));
        }

        [Fact]
        public void MilestoneReportsKeepTheAreasContractsAndTheDelayedOnes()
        {
            Contract("a", "Active");
            Contract("b", "Active", c => c.BusinessAreaPath = "Legal");
            Contract("draft", "New", c => c.IsDraft = "Yes");
            // Each milestone is dated a number of days from now, is "Open", and takes a completed
            // flag and an owner.
            Action<string, string, int, string, string> milestone = (key, contract, days, completed, owner) =>
                tsh.InsertItem("Milestones", new MilestonesEntity { PartitionKey = account, RowKey = key, ContractID = contract, MilestoneDate = DateTime.UtcNow.AddDays(days), MilestoneCompleted = completed, MilestoneStatus = "Open", MilestoneOwner = owner }, false);
            milestone("late", "a", -3, "No", "Bea Smith");
            milestone("next", "a", 10, "No", "Al");
            milestone("done", "b", -3, "Yes", "Al");
            milestone("drafted", "draft", -3, "No", "Al");

            // Only milestones of contracts in the area are kept, so the one on the "Legal"
            // contract is dropped. The draft contract's milestone is also left out.
            Assert.Equal(new[] { "late", "next" }, reports.GetMilestoneSummaryReportWithBusinessArea(account, "Sales", "").Select(m => m.RowKey).OrderBy(k => k));
            // Delayed means past its date and not completed: "late" is 3 days past and open, while
            // "done" is 3 days past but completed.
            Assert.Equal(new[] { "late" }, reports.GetMilestoneSummaryReportWithBusinessArea(account, "", "Delayed:Yes").Select(m => m.RowKey));
            // The delayed "No" side keeps both the future open milestone and the past completed
            // one, across all areas.
            Assert.Equal(new[] { "done", "next" }, reports.GetMilestoneSummaryReportWithBusinessArea(account, "All", "Delayed:No").Select(m => m.RowKey).OrderBy(k => k));
            // Owner matching accepts a first name against a stored full name.
            Assert.Equal(new[] { "late" }, reports.GetMilestoneSummaryReportWithBusinessArea(account, "", "MilestoneOwner:Bea").Select(m => m.RowKey));
            // A column name with a space matches no column and yields an empty result.
            Assert.Empty(reports.GetMilestoneSummaryReportWithBusinessArea(account, "", "Milestone Date:Open"));

            // This summary does not drop the draft contract's milestone, so all four return.
            Assert.Equal(4, reports.GetMilestoneSummary(account, "MilestoneStatus:Open~All").Count());
            Assert.Equal(new[] { "done" }, reports.GetMilestoneSummary(account, "MilestoneCompleted:Yes").Select(m => m.RowKey));
        }

        [Fact]
        public void ObligationReportKeepsTheAreasContractsAndTheCatalogFilters()
        {
            Contract("a", "Active");
            Contract("b", "Active", c => c.BusinessAreaPath = "Legal");
            Action<string, string, string, int, string> obligation = (key, contract, text, days, status) =>
                tsh.InsertItem("Obligations", new ObligationsEntity { PartitionKey = account, RowKey = key, ContractID = contract, ObligationText = text, DueDate = DateTime.UtcNow.AddDays(days), ObligationStatus = status, ObligationOwner = "Bea" }, false);
            obligation("fee", "a", "Pay fee", -2, "Pending");
            obligation("report", "a", "Send report", 5, "Pending");
            obligation("audit", "b", "Audit", -2, "Complete");
            // The catalog row is linked to an obligation only by the same obligation text, with a
            // payable amount of 250.
            tsh.InsertItem("ObligationCatalog", new ObligationCatalogEntity { PartitionKey = account, RowKey = "c1", ObligationText = "Pay fee", ObligationAmount = 250, ObligationTransactionType = "Payable" }, false);

            Assert.Equal(new[] { "fee", "report" }, reports.GetObligationSummaryReportWithBusinessArea(account, "Sales", "").Select(o => o.RowKey).OrderBy(k => k));
            // "fee" is 2 days overdue and pending. "audit" is also past due but "Complete", so it
            // is not delayed.
            Assert.Equal(new[] { "fee" }, reports.GetObligationSummaryReportWithBusinessArea(account, "", "Delayed:Yes").Select(o => o.RowKey));
            // Financial availability comes from the catalog: only "Pay fee" has a catalog row with
            // an amount.
            Assert.Equal(new[] { "fee" }, reports.GetObligationSummaryReportWithBusinessArea(account, "", "FinancialAvailable:Yes").Select(o => o.RowKey));
            // "No" returns every obligation without a catalog amount, including the one on the
            // "Legal" contract, since no area is given.
            Assert.Equal(new[] { "audit", "report" }, reports.GetObligationSummaryReportWithBusinessArea(account, "", "FinancialAvailable:No").Select(o => o.RowKey).OrderBy(k => k));
            // The only catalog row is payable, so a receivable filter finds nothing.
            Assert.Empty(reports.GetObligationSummaryReportWithBusinessArea(account, "", "TransactionType:Receivable"));
        }

        [Fact]
        public void ProductAndYearlyReportsFollowTheObligationCatalog()
        {
            Contract("a", "Active");
            Contract("b", "Active", c => c.BusinessAreaPath = "Legal");
            Action<string, string, string, DateTime> obligation = (key, contract, text, due) =>
                tsh.InsertItem("Obligations", new ObligationsEntity { PartitionKey = account, RowKey = key, ContractID = contract, ObligationText = text, DueDate = due, ObligationOwner = "Bea" }, false);
            obligation("o1", "a", "Pay fee", new DateTime(2024, 3, 10, 0, 0, 0, DateTimeKind.Utc));
            obligation("o2", "a", "Deliver kits", new DateTime(2024, 8, 1, 0, 0, 0, DateTimeKind.Utc));
            // o3's due date is in the current year, so it is the one the yearly reports pick up
            // when no range is given.
            obligation("o3", "b", "Pay fee", new DateTime(DateTime.Now.Year, 6, 1, 0, 0, 0, DateTimeKind.Utc));
            Action<string, string, string, string, string, double, string> catalog = (key, contract, text, id, name, amount, quantity) =>
                tsh.InsertItem("ObligationCatalog", new ObligationCatalogEntity { PartitionKey = account, RowKey = key, ContractID = contract, ObligationText = text, ObligationID = id, ObligationCatalogName = name, ObligationAmount = amount, ObligationQuantity = quantity }, false);
            catalog("c1", "a", "Pay fee", "o1", "Fee", 250, "");
            catalog("c2", "a", "Deliver kits", "o2", "Kits", 0, "10");
            catalog("c3", "b", "Pay fee", "o3", "Fee", 90, "");

            Assert.Equal(new[] { "c1", "c2" }, reports.GetObligationProductsSummaryReportWithBusinessArea(account, "Sales", "").Select(c => c.RowKey).OrderBy(k => k));
            // Financial availability keeps the catalog row with a non-zero amount (250). The kits
            // row has amount 0.
            Assert.Equal(new[] { "c1" }, reports.GetObligationProductsSummaryReportWithBusinessArea(account, "Sales", "FinancialAvailable:Yes").Select(c => c.RowKey));
            // Product availability keeps the row with a quantity ("10"). The fee row's quantity is
            // empty.
            Assert.Equal(new[] { "c2" }, reports.GetObligationProductsSummaryReportWithBusinessArea(account, "Sales", "ProductAvailable:Yes").Select(c => c.RowKey));

            // The range covers o1's due date but not o2's, and the area excludes c3, so only c1
            // remains.
            Assert.Equal(new[] { "c1" }, reports.GetProductsYearlySummaryReport(account, "Sales", "DueDate:01/01/2024 to 06/30/2024").Select(c => c.RowKey));
            // Without a DueDate range the yearly reports take this year's obligations.
            Assert.Equal(new[] { "c3" }, reports.GetCounterpartyYearlySummaryReport(account, "", "ObligationCatalogName:Fee~Kits").Select(c => c.RowKey));
            // A range spanning the whole year of o1 and o2 returns both of the area's catalog
            // rows.
            Assert.Equal(new[] { "c1", "c2" }, reports.GetCounterpartyYearlySummaryReport(account, "Sales", "DueDate:01/01/2024 to 12/31/2024").Select(c => c.RowKey).OrderBy(k => k));
            Assert.Equal(3, reports.GetObligationCatalogs(account).Count());
        }

        [Fact]
        public void ProductReportTakesTheTransactionType()
        {
            Contract("a", "Active");
            // Two obligations on the same contract with matching catalog rows that differ only in
            // transaction type.
            foreach (var o in new[] { new[] { "c1", "Pay fee", "Payable" }, new[] { "c2", "Get fee", "Receivable" } })
            {
                tsh.InsertItem("Obligations", new ObligationsEntity { PartitionKey = account, RowKey = o[0], ContractID = "a", ObligationText = o[1] }, false);
                tsh.InsertItem("ObligationCatalog", new ObligationCatalogEntity { PartitionKey = account, RowKey = o[0], ContractID = "a", ObligationText = o[1], ObligationAmount = 100, ObligationTransactionType = o[2] }, false);
            }
            // The product report filters on the catalog's transaction type, so only the receivable
            // row is left.
            Assert.Equal(new[] { "c2" }, reports.GetObligationProductsSummaryReportWithBusinessArea(account, "Sales", "TransactionType:Receivable").Select(c => c.RowKey));
        }

        [Fact]
        public void CounterpartyReportsTakeTheFilterGroups()
        {
            Action<string, string, string, string> counterparty = (key, name, type, status) =>
                tsh.InsertItem("Counterparty", new CounterpartyEntity { PartitionKey = account, RowKey = key, CounterpartyName = name, CounterpartyType = type, Status = status }, false);
            counterparty("1", "Acme", "Supplier", "Active");
            counterparty("2", "Globex", "Customer", "Active");
            counterparty("3", "Initech", "Supplier", "Inactive");
            tsh.InsertItem("CounterpartyContacts", new CounterpartyContactEntity { PartitionKey = account, RowKey = "k1", CounterpartyID = "1" }, false);

            // One group with one value keeps every supplier, active or not.
            Assert.Equal(new[] { "1", "3" }, reports.GetCounterpartySummary(account, "CounterpartyType:Supplier").Select(c => c.RowKey).OrderBy(k => k));
            // The groups combine: the types allow both, the status keeps active rows (the "0" adds
            // nothing), and the name leaves one.
            Assert.Equal(new[] { "1" }, reports.GetCounterpartySummary(account, "CounterpartyType:Supplier~Customer;Status:Active~0;CounterpartyName:Acme").Select(c => c.RowKey));
            // "Status:All" returns every counterparty.
            Assert.Equal(3, reports.GetCounterpartySummary(account, "Status:All").Count());
            // Contacts are found through their CounterpartyID, and "~" lets one filter list
            // several ids.
            Assert.Equal(new[] { "k1" }, reports.GetCounterpartyContactsAll(account, "CounterpartyID:1~2").Select(c => c.RowKey));
        }

        [Fact]
        public void WorkflowAndTodoActivityReportsTakeTheirFilters()
        {
            Action<string, string, string, DateTime> workflow = (key, type, status, created) =>
                tsh.InsertItem("Workflows", new WorkflowEntity { PartitionKey = account, RowKey = key, WorkflowType = type, Status = status, BusinessAreaPath = "Sales", StartDate = created }, false);
            workflow("w1", "Contract Approval", "In Progress", new DateTime(2024, 5, 31, 18, 0, 0, DateTimeKind.Utc));
            workflow("w2", "Document Review", "Completed", new DateTime(2024, 6, 1, 9, 0, 0, DateTimeKind.Utc));
            workflow("w3", "Document Review", "In Progress", new DateTime(2024, 7, 1, 9, 0, 0, DateTimeKind.Utc));

            // The "0" next to a real status does not widen the match, so the completed workflow is
            // left out.
            Assert.Equal(new[] { "w1", "w3" }, reports.GetWorkflowActivitySummary(account, "Sales", "", "Status:In Progress~0").Select(w => w.RowKey));
            // w2 starts in the morning of the range's last day and is still included, so the end
            // date covers that whole day. w3, a month later, is not.
            Assert.Equal(new[] { "w1", "w2" }, reports.GetWorkflowActivitySummary(account, "", "", "StartDate:05/01/2024 to 06/01/2024").Select(w => w.RowKey));
            Assert.Equal(new[] { "w3" }, reports.GetWorkflowActivitySummary(account, "", "", "WorkflowType:Document Review;Status:In Progress").Select(w => w.RowKey));
            // With an unknown column name this report returns null, not an empty list.
            Assert.Null(reports.GetWorkflowActivitySummary(account, "", "", "Workflow Type:Document Review"));

            Action<string, string, string> todo = (key, type, status) =>
                tsh.InsertItem("Todos", new TodosEntity { PartitionKey = account, RowKey = key, TodoType = type, Status = status }, false);
            todo("t1", "Review", "Pending");
            todo("t2", "Sign", "Pending");
            todo("t3", "Review", "Done");
            // Types are comma-separated and a trailing comma is ignored. "t3" is dropped for its
            // status.
            Assert.Equal(new[] { "t1", "t2" }, reports.GetContractActivityReport(account, "Review,Sign,", "Pending").Select(t => t.RowKey));
            Assert.Equal(new[] { "t1", "t3" }, reports.GetContractActivityReport(account, "Review", "").Select(t => t.RowKey));
        }

        [Fact]
        public void DocumentTaskUserAndStaleContractReportsTakeTheirFilters()
        {
            tsh.InsertItem("ContractDocuments", new DocumentEntity { PartitionKey = account, RowKey = "d1", BusinessAreaPath = "Sales", DocumentStatus = "Final" }, false);
            tsh.InsertItem("ContractDocuments", new DocumentEntity { PartitionKey = account, RowKey = "d2", BusinessAreaPath = "Sales", DocumentStatus = "Draft" }, false);
            tsh.InsertItem("ContractDocuments", new DocumentEntity { PartitionKey = account, RowKey = "d3", BusinessAreaPath = "Legal", DocumentStatus = "Final" }, false);
            // Area and status both apply: d3 is Final but in "Legal", and d2 is in "Sales" but a
            // Draft.
            Assert.Equal(new[] { "d1" }, reports.GetDocumentRecentlyUpdatedSummary(account, "Sales", "", "DocumentStatus:Final").Select(d => d.RowKey));
            // The area "All" with no filter returns every document.
            Assert.Equal(3, reports.GetDocumentRecentlyUpdatedSummary(account, "All", "", "").Count());

            tsh.InsertItem("WorkflowTasks", new WorkflowTaskEntity { PartitionKey = account, RowKey = "t1", BusinessAreaPath = "Sales", Status = "Pending", AssignTo = "Bea" }, false);
            tsh.InsertItem("WorkflowTasks", new WorkflowTaskEntity { PartitionKey = account, RowKey = "t2", BusinessAreaPath = "Sales", Status = "Completed", AssignTo = "Al" }, false);
            // The "0" is ignored, and the status keeps only the pending task.
            Assert.Equal(new[] { "t1" }, reports.GetWorkflowTaskActivitySummary(account, "Sales", "", "Status:Pending~0").Select(t => t.RowKey));

            tsh.InsertItem("Users", new UsersEntity { PartitionKey = account, RowKey = "u1", UserName = "Bea", BusinessAreaContribute = "Legal;Sales" }, false);
            tsh.InsertItem("Users", new UsersEntity { PartitionKey = account, RowKey = "u2", UserName = "Al", BusinessArea = "Sales" }, false);
            tsh.InsertItem("Users", new UsersEntity { PartitionKey = account, RowKey = "g", UserName = "Team", BusinessAreaContribute = "Sales", IsGroup = "Yes" }, false);
            // Only users with Sales in the ";"-separated contribute list are returned for
            // "Contribute". The group row is left out even though it lists Sales.
            Assert.Equal(new[] { "Bea" }, reports.GetUsersByBusinessAreaPathandAcess(account, "Sales", "Contribute").Select(u => u.UserName));
            // Read access takes users with the area as their BusinessArea and also contributors.
            // An empty area matches any, and the group is still left out.
            Assert.Equal(new[] { "Al", "Bea" }, reports.GetUsersByBusinessAreaPathandAcess(account, "", "Read").Select(u => u.UserName));

            // Contracts that nobody touched since the date: activity on the contract or on one of its items counts.
            tsh.InsertItem("UserActivity", new UserActivityEntity { PartitionKey = account, RowKey = "x1", ObjectID = "a" }, false);
            // Activity on a child item counts for the contract named in ParentObjectID.
            tsh.InsertItem("UserActivity", new UserActivityEntity { PartitionKey = account, RowKey = "x2", ObjectID = "doc", ParentObjectID = "b" }, false);
            var contracts = new[] { "a", "b", "c" }.Select(k => new ContractsEntity { RowKey = k }).ToList();
            // Since yesterday, "a" has direct activity and "b" has activity through its document,
            // so only "c" is returned as untouched.
            Assert.Equal(new[] { "c" }, reports.GetActivities(account, contracts, DateTime.UtcNow.AddDays(-1)).Select(c => c.RowKey));
            // With a date in the future, the seeded activity is older than the date, so all three
            // contracts are returned as untouched.
            Assert.Equal(3, reports.GetActivities(account, contracts, DateTime.UtcNow.AddDays(1)).Count());
            // Without a contract list, the overload returns the account's activity rows.
            Assert.Equal(2, reports.GetActivities(account).Count());
        }

        [Fact]
        public void RequestSummaryLeavesOutDeletedRequestsAndTakesTheStage()
        {
            Action<string, string, string, string> request = (key, status, assignedTo, inBin) =>
                tsh.InsertItem("Requests", new RequestEntity { PartitionKey = account, RowKey = key, Status = status, AssignedTo = assignedTo, BusinessAreaPath = "Sales", RequestType = "NDA", InRecycleBin = inBin, CreatedBy = "Cy" }, false);
            request("r1", "New", "Bea Smith", "No");
            request("r2", "Completed", "Al", "No");
            request("r3", "New", "Al", "Yes");

            // The request in the recycle bin is left out, and the completed one is kept when no
            // stage is set.
            Assert.Equal(new[] { "r1", "r2" }, reports.GetRequestSummary(account, "Sales", "", "", "").Select(r => r.RowKey));
            // The "PendingRequests" stage keeps only requests not yet completed.
            Assert.Equal(new[] { "r1" }, reports.GetRequestSummary(account, "", "", "", "PendingRequests").Select(r => r.RowKey));
            // Both filter groups must match, so the "AssignedTo" value alone would also have
            // matched only r2, because r3 is in the bin.
            Assert.Equal(new[] { "r2" }, reports.GetRequestSummary(account, "", "", "AssignedTo:Al;RequestType:NDA", "").Select(r => r.RowKey));

            string al = User("Al");
            // With a user key, only requests assigned to that user by name are returned.
            Assert.Equal(new[] { "r2" }, reports.GetRequestSummary(account, "", al, "", "").Select(r => r.RowKey));
            request("r4", "New", "Alan", "No");
            // A request assigned to a longer name that starts with the user's name is not a match.
            Assert.Equal(new[] { "r2" }, reports.GetRequestSummary(account, "", al, "", "").Select(r => r.RowKey));
        }

        [Fact]
        public void RequestSummaryCarriesTheUsersPermission()
        {
            tsh.InsertItem("Requests", new RequestEntity { PartitionKey = account, RowKey = "r1", Status = "New", AssignedTo = "Al", BusinessAreaPath = "Sales" }, false);
            // Each returned row carries an added "Permission" column. The assignee gets "Manage".
            Assert.Equal("Manage", reports.GetRequestSummary(account, "", User("Al"), "", "").Single()["Permission"].StringValue);
        }

        [Fact]
        public void PipelineReportTakesThePendingActivityAndTheDuration()
        {
            DateTime start = DateTime.UtcNow.AddDays(-10);
            // This contract's end date is 100 days after its start, against 1000 days for
            // "reviewing". That difference is the only thing setting them apart for the duration
            // filter below.
            Contract("approving", "Awaiting Approval", c => { c.ApprovalWorkflow = "In Progress"; c.StartDate = start; c.EndDate = start.AddDays(100); });
            Contract("reviewing", "Awaiting Review", c => { c.StartDate = start; c.EndDate = start.AddDays(1000); });
            Contract("signing", "Approved", c => c.Labels = "Urgent");
            Contract("idle", "New");
            // The review is linked through ParObjectID. It counts as pending although its status
            // is "Stopped".
            tsh.InsertItem("Workflows", new WorkflowEntity { PartitionKey = account, RowKey = "w", WorkflowType = "Document Review", Status = "Stopped", ParObjectID = "reviewing" }, false);
            // The signature workflow is found through a separate DocumentInSignature row naming
            // the contract.
            tsh.InsertItem("DocumentInSignature", new DocumentInSignature { PartitionKey = account, RowKey = "s", Status = "In Progress", ContractID = "signing" }, false);

            Func<string, string[]> pipeline = filter => reports.GetPipelineContractSummary(account, "Sales", "", filter).Select(c => c.RowKey).OrderBy(k => k).ToArray();
            Assert.Equal(new[] { "approving", "idle", "reviewing", "signing" }, pipeline(""));
            // A lone "0" status does not narrow the result.
            Assert.Equal(new[] { "approving", "idle", "reviewing", "signing" }, pipeline("Status:0"));
            // "Any" keeps contracts with any pending approval, review or signature, leaving out
            // the idle one.
            Assert.Equal(new[] { "approving", "reviewing", "signing" }, pipeline("PendingActivity:Any"));
            Assert.Equal(new[] { "reviewing" }, pipeline("PendingActivity:ReviewWorkflow"));
            Assert.Equal(new[] { "signing" }, pipeline("PendingActivity:SignatureWorkflow"));
            // Only the contract with the 100-day span matches "Duration:1". The 1000-day one and
            // the contracts without dates do not.
            Assert.Equal(new[] { "approving" }, pipeline("Duration:1"));
            Assert.Equal(new[] { "signing" }, pipeline("Labels:urgent"));
            // The stage has no Cancelled contract, so the list still finds the New one.
            Assert.Equal(new[] { "idle" }, pipeline("Status:New~Cancelled"));
        }

        [Fact]
        public void CycleTimeReportsTakeActionsCategoriesAndContractFilters()
        {
            Action<string, string, string> activity = (key, action, category) =>
                tsh.InsertItem("ContractActivities", new ContractActivitiesEntity { PartitionKey = account, RowKey = key, Action = action, ItemCategory = category }, false);
            activity("1", "Created", "Contract");
            activity("2", "Approved", "Contract");
            activity("3", "Approved", "Request");
            // Actions are ";"-separated, and the category keeps only "Contract" rows.
            Assert.Equal(new[] { "1", "2" }, reports.GetCycleTimePipeline(account, "Created;Approved", "Contract").Select(a => a.RowKey));
            // An empty action list returns every action of the category.
            Assert.Equal(new[] { "3" }, reports.GetCycleTimePipeline(account, "", "Request").Select(a => a.RowKey));
            tsh.InsertItem("ContractActivities", new ContractActivitiesEntity { PartitionKey = account, RowKey = "4", Action = "Signed", ItemCategory = "Task", TimeTaken = TimeSpan.FromHours(5) }, false);
            // The stored TimeTaken comes back unchanged.
            Assert.Equal(TimeSpan.FromHours(5), reports.GetCycleTimePipeline(account, "Signed", "Task").Single().TimeTaken);

            Contract("small", "Active", c => c.ContractValue = 1000);
            Contract("large", "Active", c => c.ContractValue = 9000);
            Contract("binned", "Active", c => { c.ContractValue = 1000; c.InRecycleBin = "Yes"; });
            // The value range includes its upper bound 1000, and the contract in the recycle bin
            // is left out although it is worth 1000 too.
            Assert.Equal(new[] { "small" }, reports.getCycleTimeContracts(account, "Sales", "ContractValue:500~1000", "").Select(c => c.RowKey));
            // Contracts in the bin stay out without any filter on that column.
            Assert.Equal(new[] { "large", "small" }, reports.getCycleTimeContracts(account, "", "Status:Active", "").Select(c => c.RowKey).OrderBy(k => k));
        }

        [Fact]
        public void NoteAndAmendmentReportsFollowTheirContracts()
        {
            Contract("a", "Active", c => c.ContractType = "NDA");
            Contract("b", "Active", c => { c.BusinessAreaPath = "Legal"; c.ContractType = "Lease"; c.ContractManagers = "Bea Smith"; });
            tsh.InsertItem("Notes", new NotesEntity { PartitionKey = account, RowKey = "n1", ContractID = "a", Note = "call back" }, false);
            tsh.InsertItem("Notes", new NotesEntity { PartitionKey = account, RowKey = "n2", ContractID = "b", Note = "signed" }, false);
            // This note is in the recycle bin and never appears in the note report.
            tsh.InsertItem("Notes", new NotesEntity { PartitionKey = account, RowKey = "n3", ContractID = "a", Note = "old", InRecycleBin = "Yes" }, false);
            Assert.Equal(new[] { "n1", "n2" }, reports.GetContractNoteSummaryReportWithBusinessArea(account, "", "").Select(n => n.RowKey));
            // The area keeps only notes on Sales contracts. Contract "b" is a Lease but in
            // "Legal".
            Assert.Equal(new[] { "n1" }, reports.GetContractNoteSummaryReportWithBusinessArea(account, "Sales", "ContractType:NDA~Lease").Select(n => n.RowKey));

            tsh.InsertItem("Amendments", new AmendmentsEntity { PartitionKey = account, RowKey = "m1", ContractID = "a", AmendmentType = "Price" }, false);
            tsh.InsertItem("Amendments", new AmendmentsEntity { PartitionKey = account, RowKey = "m2", ContractID = "b", AmendmentType = "Term" }, false);
            // Amendments follow their contract's area, so only the Sales one returns.
            Assert.Equal(new[] { "m1" }, reports.GetContractAmmendmentSummaryReportWithBusinessArea(account, "Sales", "").Select(m => m.RowKey));
            // "All" next to a value does not widen the type match.
            Assert.Equal(new[] { "m2" }, reports.GetContractAmmendmentSummaryReportWithBusinessArea(account, "", "AmendmentType:Term~All").Select(m => m.RowKey));
            // The owners filter reads the contract's managers, ignoring case and matching part of
            // the name.
            Assert.Equal(new[] { "m2" }, reports.GetContractAmmendmentSummaryReportWithBusinessArea(account, "", "ContractOwners:bea").Select(m => m.RowKey));
        }

        [Fact]
        public void SharedContractAndDocumentReportsTakeTheParticipants()
        {
            Contract("a", "Active");
            Contract("b", "Active", c => c.BusinessAreaPath = "Legal");
            Contract("draft", "New", c => c.IsDraft = "Yes");
            tsh.InsertItem("ContractCollaboration", new ContractCollaboration { PartitionKey = account, RowKey = "c1", ContractID = "a", Status = "Open", Participants = "Bea;Al" }, false);
            tsh.InsertItem("ContractCollaboration", new ContractCollaboration { PartitionKey = account, RowKey = "c2", ContractID = "b", Status = "Closed", Participants = "Cy" }, false);
            tsh.InsertItem("ContractCollaboration", new ContractCollaboration { PartitionKey = account, RowKey = "c3", ContractID = "draft", Status = "Open", Participants = "Bea" }, false);
            // The collaboration on the draft contract is left out, even with no filters.
            Assert.Equal(new[] { "c1", "c2" }, reports.GetContractSharedSummaryReportWithBusinessArea(account, "", "").Select(c => c.RowKey));
            // A participant matches one entry of a ";"-separated list.
            Assert.Equal(new[] { "c1" }, reports.GetContractSharedSummaryReportWithBusinessArea(account, "", "Participants:Al").Select(c => c.RowKey));
            Assert.Equal(new[] { "c2" }, reports.GetContractSharedSummaryReportWithBusinessArea(account, "Legal", "Status:Closed~Open").Select(c => c.RowKey));

            tsh.InsertItem("DocumentCollaboration", new DocumentCollaboration { PartitionKey = account, RowKey = "d1", ContractID = "a", Status = "Open", Participants = "Bea" }, false);
            tsh.InsertItem("DocumentCollaboration", new DocumentCollaboration { PartitionKey = account, RowKey = "d2", ContractID = "b", Status = "Open", Participants = "Cy; Al" }, false);
            // Document collaborations also follow the area of their contract.
            Assert.Equal(new[] { "d1" }, reports.GetContractDocumentSharedSummaryReportWithBusinessArea(account, "Sales", "").Select(d => d.RowKey));
            // Entries separated by "; " with a space still match a single name.
            Assert.Equal(new[] { "d2" }, reports.GetContractDocumentSharedSummaryReportWithBusinessArea(account, "", "Participants:Al").Select(d => d.RowKey));
        }

        [Fact]
        public void UntendedReportsFindOpenContractsAndOverdueWorkflows()
        {
            Contract("new", "New", c => c.CompanyProfile = "Acme");
            Contract("approved", "Approved");
            Contract("active", "Active");
            // New and Approved contracts count as untended, and the Active one does not.
            Assert.Equal(new[] { "approved", "new" }, reports.GetUntendedContractSummary(account, "Sales", "", "").Select(c => c.RowKey).OrderBy(k => k));
            Assert.Equal(new[] { "new" }, reports.GetUntendedContractSummary(account, "", "", "CompanyProfile:Acme").Select(c => c.RowKey));
            // Without the reminder columns, the pipeline version finds nothing in this account.
            Assert.Empty(reports.GetUntendedPipelineContracts(account, "", "", ""));

            // The reminder columns are not declared on ContractsEntity: the rows carry them as further columns.
            string other = Guid.NewGuid().ToString("N");
            // Each row has a status, the Review, Approval and Signature workflow and reminder
            // columns (filled only for the named workflow), and a due date that many days past.
            Action<string, string, string, string, int> row = (key, status, workflow, option, daysAgo) =>
            {
                var c = new IContractsEntity { PartitionKey = other, RowKey = key };
                c.Add("Status", status);
                c.Add("BusinessAreaPath", "Sales");
                foreach (string w in new[] { "Review", "Approval", "Signature" })
                {
                    c.Add(w + "Workflow", w == workflow ? "In Progress" : "");
                    c.Add(w + "ReminderOption", w == workflow ? option : "");
                }
                // The due date is set from local time, while other tests use UTC.
                c.Add(workflow + "DueDate", DateTime.Now.AddDays(-daysAgo));
                tsh.InsertItem("Contracts", c, false);
            };
            // A due date 3 days past with reminder option "1" is expected in the result.
            row("late review", "Awaiting Review", "Review", "1", 3);
            // With option "3", a due date 3 days past is not expected. The same option with 7 days
            // past, on the next row, is.
            row("early approval", "Awaiting Approval", "Approval", "3", 3);
            row("late approval", "Awaiting Approval", "Approval", "3", 7);
            // The same overdue review on an Active contract is not expected, since it is not in an
            // awaiting stage.
            row("active", "Active", "Review", "1", 3);
            Assert.Equal(new[] { "late approval", "late review" }, reports.GetUntendedPipelineContracts(other, "Sales", "", "").Select(c => c.RowKey).OrderBy(k => k));
        }

        [Fact]
        public void AutomaticMetricsSnapshotHoldsTheSettingsComponents()
        {
            var metrics = new Metrics();
            // The settings' Components XML names two components by name in Left and Right.
            Assert.True(metrics.SaveMetricsSetting(account, new MetricsSettingEntity { MetricsType = "Status Metrics", SnapshotReportingperiod = "This Year",
                Components = "<Components><Component><Left>ByStatus</Left><Right>ByType</Right></Component></Components>" }));
            // A setting whose Components element is empty adds no metrics block to the snapshot
            // below.
            Assert.True(metrics.SaveMetricsSetting(account, new MetricsSettingEntity { MetricsType = "Financial Metrics", Components = "<Components />" }));
            Assert.True(metrics.SaveComponent(account, new MetricsComponents { ComponentName = "ByStatus", FilterOption = "ContractType:Pie", NoOfResults = "5" }));
            Assert.True(metrics.SaveComponent(account, new MetricsComponents { ComponentName = "ByType" }));
            // A second save for the same component name changes its result count. The snapshot
            // still shows the chart type from the first save's filter option.
            Assert.True(metrics.SaveComponent(account, new MetricsComponents { ComponentName = "ByStatus", NoOfResults = "3" }));
            // A summary row lists component names after "Counts:". It yields the "Summary Metrics"
            // block.
            Assert.True(metrics.SaveMetricsSummary(account, new MetricsSummary { Summary = "Counts:ByStatus," }));

            metrics.AutomaticSnapShot(account, "Bea Smith");
            MetricsSnapshots snapshot = metrics.GetMetricsSnapshots(account).Single();
            Assert.Equal("Automatic", snapshot.ManualAutomatic);
            // The file name holds the account and the user name with its space taken out.
            Assert.StartsWith("eContracts_AutomaticSnap_" + account + "_BeaSmith_", snapshot.FileName);
            var xml = System.Xml.Linq.XDocument.Parse(snapshot.SnapshotUrl);
            // The blocks appear in the expected order: the status settings first, then the
            // summary. The financial setting with no components is missing.
            Assert.Equal(new[] { "Status Metrics", "Summary Metrics" }, xml.Root.Elements("Metrics").Select(m => (string)m.Element("Name")));
            var byStatus = xml.Root.Elements("Metrics").First().Elements("Component").Single(c => (string)c.Element("CompName") == "ByStatus");
            // The chart type is the part after the colon in the first saved FilterOption,
            // "ContractType:Pie".
            Assert.Equal("Pie", (string)byStatus.Element("ChartType"));
            Assert.Equal("3", (string)byStatus.Element("NoOfResults"));
            // "This Year" sets the start date to the first of January of the current year,
            // compared as its default string form.
            Assert.Equal(new DateTime(DateTime.UtcNow.Year, 1, 1).ToString(), (string)byStatus.Element("StartDate"));
            // Taking the snapshot also writes LastSnapshotDate on the summary row.
            Assert.NotNull(metrics.GetMetricsSummary(account).Single().LastSnapshotDate);

            Assert.True(metrics.DeleteSnapshotsDetail(account, snapshot.RowKey));
            Assert.Null(metrics.GetSnapshotsDetail(account, snapshot.RowKey));

            // A tenant with settings but no summary row yet gets its snapshot too.
            string fresh = Guid.NewGuid().ToString("N");
            Assert.True(metrics.SaveMetricsSetting(fresh, new MetricsSettingEntity { MetricsType = "Status Metrics", SnapshotReportingperiod = "This Year", Components = "<Components />" }));
            metrics.AutomaticSnapShot(fresh, "Bea Smith");
            // With no summary row yet, AutomaticSnapShot still stores a snapshot for the new
            // account.
            Assert.Equal("Automatic", metrics.GetMetricsSnapshots(fresh).Single().ManualAutomatic);
        }

        [Fact]
        public void MetricsCountTheAreasTheUsersAndTheFinalizedItems()
        {
            var metrics = new Metrics();
            Contract("signed", "Active", c => { c.IsFinalized = "Yes"; c.ContractManagers = "Bea Smith; Al"; });
            Contract("drafting", "Drafting", c => { c.BusinessAreaPath = "Legal"; c.Approvers = "bea smith"; });
            Contract("draft", "New", c => { c.IsDraft = "Yes"; c.ContractManagers = "Bea Smith"; });
            tsh.InsertItem("Requests", new RequestEntity { PartitionKey = account, RowKey = "r", AssignedTo = "Bea Smith", BusinessAreaPath = "Sales" }, false);

            // True returns only finalized contracts.
            Assert.Equal(new[] { "signed" }, metrics.GetContractsMetrics(account, true, "", "", "").Select(c => c.RowKey));
            // False returns contracts not finalized, here limited to the "Legal" area. The draft
            // is not among them.
            Assert.Equal(new[] { "drafting" }, metrics.GetContractsMetrics(account, false, "", "Legal", "Al").Select(c => c.RowKey));
            // Null applies no finalized filter. The user's name is matched in both the managers
            // and the lower-case approvers column, and the draft stays out.
            Assert.Equal(new[] { "drafting", "signed" }, metrics.GetContractsMetrics(account, null, "", "", "Bea Smith").Select(c => c.RowKey).OrderBy(k => k));
            // The assignee is matched without regard to case.
            Assert.Equal(new[] { "r" }, metrics.GetRequestMetrics(account, "", "", "bea smith").Select(r => r.RowKey));
            // The only request is in "Sales", so the "Legal" area gives nothing.
            Assert.Empty(metrics.GetRequestMetrics(account, "", "Legal", ""));
        }

        [Fact]
        public void SavedReportsAreCreatedFoundUpdatedAndDeleted()
        {
            var saved = new UserSavedReportsEntity { ReportFor = "Contracts", ReportName = "Q1 Report", CreatedBy = "bea", ParentReportName = "Contract Summary", ReportQuery = "Status:New" };
            Assert.True(reports.CreateUserSavedReport(account, saved));
            // Name checks trim spaces and ignore case, and they are scoped to the ReportFor value.
            Assert.True(reports.IsSavedReportNamePresent(account, "Contracts", " q1 report "));
            Assert.False(reports.IsSavedReportNamePresent(account, "Requests", "Q1 Report"));
            // A fourth argument narrows the check further. "Legal" misses while "" still finds the
            // report.
            Assert.False(reports.IsSavedReportNamePresent(account, "Contracts", "Q1 Report", "Legal"));
            Assert.True(reports.IsSavedReportNamePresent(account, "Contracts", "Q1 Report", ""));

            // Saved reports are listed for their creator only, so another user gets an empty list.
            string id = reports.GetUserSavedReports(account, "Contracts", "bea", "").Single().RowKey;
            Assert.Empty(reports.GetUserSavedReports(account, "Contracts", "al", ""));
            Assert.Equal(id, reports.GetUserSavedReportsByParent(account, "Contract Summary").Single().RowKey);

            UserSavedReportsEntity stored = reports.GetUserSavedReportDetails(account, id);
            stored.ReportName = "Q2 Report";
            // The row read back is updated whole, so ReportQuery is kept while only the name
            // changes.
            Assert.True(reports.UpdateUserSavedReport(account, id, stored));
            stored = reports.GetUserSavedReportDetails(account, id);
            Assert.Equal("Q2 Report", stored.ReportName);
            Assert.Equal("Status:New", stored.ReportQuery);

            Assert.True(reports.DeleteUserSavedReport(account, id));
            Assert.Null(reports.GetUserSavedReportDetails(account, id));
            // Deleting a report that no longer exists returns false.
            Assert.False(reports.DeleteUserSavedReport(account, id));
        }

        [Fact]
        public void ScheduledReportsKeepTheirSelectedReports()
        {
            string xml = "<SelectedReports><SelectedReport><ReportName>Renewals</ReportName><ReportID>r2</ReportID></SelectedReport>"
                + "<SelectedReport><ReportName>Expenses & Costs</ReportName><ReportID>r1</ReportID></SelectedReport></SelectedReports>";
            // The selected reports are stored as XML bytes and read back as a list of name and id
            // pairs.
            var scheduled = new ScheduledReportDetailsEntity { ScheduledReportName = "Weekly", ScheduledReportInternalUsers = "bea", ScheduledSelectedReportDetailsInBytes = Encoding.UTF8.GetBytes(xml) };
            Assert.True(reports.CreateUserScheduledReport(account, scheduled));
            Assert.True(reports.IsScheduledReportNamePresent(account, "Weekly"));
            Assert.False(reports.IsScheduledReportNamePresent(account, "Monthly"));

            string id = reports.GetScheduledReports(account).Single().RowKey;
            ScheduledReportDetailsEntity stored = reports.GetScheduledReportDetails(account, id);
            // They come back in a different order from the one written, with the r1 entry first.
            Assert.Equal(new[] { "Expenses & Costs", "Renewals" }, stored.ScheduledSelectedReportDetails.Select(r => r.SelectedReportName));
            Assert.Equal("r1", stored.ScheduledSelectedReportDetails[0].SelectedReportID);

            stored.ScheduledReportName = "Weekly (all)";
            // The bytes are set again before the update, since the stored list is read from them.
            stored.ScheduledSelectedReportDetailsInBytes = Encoding.UTF8.GetBytes(xml);
            Assert.True(reports.UpdateScheduledReport(account, id, stored));
            Assert.Equal("Weekly (all)", reports.GetScheduledReportDetails(account, id).ScheduledReportName);

            Assert.True(reports.DeleteScheduledReport(account, id));
            Assert.Empty(reports.GetScheduledReports(account));
            // A second delete of the same id returns false, as with saved reports.
            Assert.False(reports.DeleteScheduledReport(account, id));
        }

        [Fact]
        public void BuiltReportsAndTheShareHistoryAreKept()
        {
            reports.CreateReportFromBuilder(account, new CustomReportsEntity { ReportName = "Open items", BaseReport = "Contracts" });
            CustomReportsEntity built = reports.getSavedReport(account).Single();
            built.ReportDescription = "All open";
            // UpdateReport takes the id and the full row read back.
            reports.UpdateReport(account, built.RowKey, built);
            Assert.Equal("All open", reports.getSavedReportById(account, built.RowKey).ReportDescription);
            // An unknown id gives null.
            Assert.Null(reports.getSavedReportById(account, "missing"));

            reports.CreateShareReportHistory(account, new ReportHistory { ReportName = "Open items", Activity = "Shared", SharedFrom = "Bea Smith", ShareTo = "al@x.test", Created = new DateTime(2024, 3, 5, 15, 0, 0, DateTimeKind.Utc) });
            reports.CreateShareReportHistory(account, new ReportHistory { ReportName = "Renewals", Activity = "Shared", SharedFrom = "Al", BusinessAreaLocation = "Sales", Created = new DateTime(2024, 4, 1, 0, 0, 0, DateTimeKind.Utc) });

            // Empty filters return the whole history.
            Assert.Equal(2, reports.GetShareReportHistory(account, "", "", "", "", "").Count());
            Assert.Equal(new[] { "Open items" }, reports.GetShareReportHistory(account, "SharedFrom:Bea Smith", "", "", "", "").Select(h => h.ReportName));
            // The day range includes its last day: a share made in the afternoon of the end date
            // is found.
            Assert.Equal(new[] { "Open items" }, reports.GetShareReportHistory(account, "Created:03/01/2024 to 03/05/2024", "", "", "", "").Select(h => h.ReportName));
            // The fifth and sixth arguments keep only history rows whose BusinessAreaLocation is
            // the given area.
            Assert.Equal(new[] { "Renewals" }, reports.GetShareReportHistory(account, "Activity:Shared~All", "", "", "Yes", "Sales").Select(h => h.ReportName));
        }

        [Fact]
        public void DashboardIsSavedAndReadBack()
        {
            // An account without a dashboard row gets null.
            Assert.Null(reports.GetDashboard(account));
            reports.AddUpdateDashboard(account, new DashboardEntity { PartitionKey = account, RowKey = "d", ContractValue = "100" });
            // A second add with the same keys replaces the first, so the later value is read back.
            reports.AddUpdateDashboard(account, new DashboardEntity { PartitionKey = account, RowKey = "d", ContractValue = "250" });
            Assert.Equal("250", reports.GetDashboard(account).ContractValue);
        }

        /// <summary>
        /// The header holds markup inside the th, a link wraps one cell and one cell is empty. The
        /// exports are expected to keep only the text.
        /// </summary>
        const string ReportTable = "<table><thead><tr><th><span class='s'>Contract</span><i></i></th><th>Value</th></tr></thead>"
            + "<tr><td><a onclick='redirectToBA(1)'>Acme &amp; Co</a></td><td>1200</td></tr><tr><td>Globex</td><td></td></tr></table>";

        [Fact]
        public void ReportIsExportedToExcel()
        {
            string path = Path.Combine(Path.GetTempPath(), account + ".xlsx");
            new GenerateFile().GenerateExcelFilefromHTML(ReportTable, path);
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
            {
                // Each row is read as the inner text of its cells in order.
                var rows = doc.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Row>()
                    .Select(r => r.Elements<Cell>().Select(c => c.InnerText).ToArray()).ToList();
                Assert.Equal(new[] { "Contract", "Value" }, rows[0]);
                // The link markup is dropped and "&amp;" becomes "&".
                Assert.Equal(new[] { "Acme & Co", "1200" }, rows[1]);
                // The empty cell is kept, so the columns stay aligned.
                Assert.Equal(new[] { "Globex", "" }, rows[2]);
            }
            // The temp file is deleted only after the document is closed by the using block.
            File.Delete(path);
        }

        [Fact]
        public void ReportIsSharedByMailWithTheExportedFile()
        {
            // The "External Share" alert supplies the mail template. Its placeholders are filled
            // from the arguments of SendReportShare.
            tsh.InsertItem("Alerts", new AlertsEntity { PartitionKey = account, RowKey = "a", EventName = "External Share",
                AlertTitle = "{Collaboration Of} {Item Title} from {Shared By} " + account, AlertText = "<p>Dear {User Name}, see the {Collaboration Of}: {Comment}</p>" }, false);
            string path = Path.Combine(Path.GetTempPath(), account + ".pdf");
            new GenerateFile().GeneratePdfFilefromHTML(ReportTable, path);

            // Recipients are written as a name with the address in parentheses, each ending with
            // ";".
            Assert.True(reports.SendReportShare(account, "Renewals", "Bea", "due soon", "Al Jones(al@x.test);", path));
            // Waits for a mail with the filled-in title: "{Collaboration Of}" becomes "Report",
            // and the sharer and item title are filled in.
            string mail = MailSink.WaitFor("Report Renewals from Bea " + account);
            Assert.Contains("al@x.test", mail);
            // The user name is the part before the parentheses, and the comment argument replaces
            // "{Comment}".
            Assert.Contains("Dear Al Jones, see the report: due soon", mail);
            // The mail names the attached PDF file.
            Assert.Contains(account + ".pdf", mail);
            File.Delete(path);
        }

        [Fact]
        public void ReportIsExportedToPdf()
        {
            string path = Path.Combine(Path.GetTempPath(), account + ".pdf");
            new GenerateFile().GeneratePdfFilefromHTML(ReportTable, path);
            var reader = new PdfReader(path);
            // The page content stream is read as ASCII, so plain text in it shows as literal
            // strings in parentheses.
            string page = Encoding.ASCII.GetString(reader.GetPageContent(1));
            reader.Close();
            Assert.Contains("(Contract)", page);
            // The PDF also holds the decoded "&" rather than the entity.
            Assert.Contains("(Acme & Co)", page);
            Assert.Contains("(Globex)", page);
            File.Delete(path);
        }
    }
}
