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
        readonly string account = Guid.NewGuid().ToString("N");
        readonly TableStorageHandler tsh = new TableStorageHandler();
        readonly ReportManager.ReportManager reports = new ReportManager.ReportManager();

        ContractsEntity Contract(string rowKey, string status, Action<ContractsEntity> set = null)
        {
            var c = new ContractsEntity { PartitionKey = account, RowKey = rowKey, ContractTitle = rowKey, Status = status, BusinessAreaPath = "Sales" };
            if (set != null) set(c);
            tsh.InsertItem("Contracts", c, false);
            return c;
        }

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

            Assert.Equal(new[] { "approved", "draft", "hidden" }, reports.GetContractSummary(account, "Sales", "", "", "Contracts").Select(c => c.RowKey).OrderBy(k => k));
            Assert.Equal(new[] { "potential" }, reports.GetContractSummary(account, "All", "", "", "Pipelines").Select(c => c.RowKey));
            Assert.Equal(new[] { "approved", "hidden" }, reports.GetContractSummary(account, "", "", "Status:Approved~Active", "Contracts").Select(c => c.RowKey).OrderBy(k => k));
            Assert.Equal(new[] { "approved" }, reports.GetContractSummary(account, "", "", "Labels:renewal", "").Select(c => c.RowKey));
            Assert.Empty(reports.GetContractSummary(account, "Legal", "", "", "Contracts"));

            string bea = User("Bea");
            var mine = reports.GetContractSummary(account, "", bea, "", "Contracts").OrderBy(c => c.RowKey).ToList();
            Assert.Equal(new[] { "approved", "draft" }, mine.Select(c => c.RowKey));
        }

        [Fact]
        public void SavedReportsAreCreatedFoundUpdatedAndDeleted()
        {
            var saved = new UserSavedReportsEntity { ReportFor = "Contracts", ReportName = "Q1 Report", CreatedBy = "bea", ParentReportName = "Contract Summary", ReportQuery = "Status:New" };
            Assert.True(reports.CreateUserSavedReport(account, saved));
            Assert.True(reports.IsSavedReportNamePresent(account, "Contracts", " q1 report "));
            Assert.False(reports.IsSavedReportNamePresent(account, "Requests", "Q1 Report"));
            Assert.False(reports.IsSavedReportNamePresent(account, "Contracts", "Q1 Report", "Legal"));
            Assert.True(reports.IsSavedReportNamePresent(account, "Contracts", "Q1 Report", ""));

            string id = reports.GetUserSavedReports(account, "Contracts", "bea", "").Single().RowKey;
            Assert.Empty(reports.GetUserSavedReports(account, "Contracts", "al", ""));
            Assert.Equal(id, reports.GetUserSavedReportsByParent(account, "Contract Summary").Single().RowKey);

            UserSavedReportsEntity stored = reports.GetUserSavedReportDetails(account, id);
            stored.ReportName = "Q2 Report";
            Assert.True(reports.UpdateUserSavedReport(account, id, stored));
            stored = reports.GetUserSavedReportDetails(account, id);
            Assert.Equal("Q2 Report", stored.ReportName);
            Assert.Equal("Status:New", stored.ReportQuery);

            Assert.True(reports.DeleteUserSavedReport(account, id));
            Assert.Null(reports.GetUserSavedReportDetails(account, id));
            Assert.False(reports.DeleteUserSavedReport(account, id));
        }

        [Fact]
        public void ScheduledReportsKeepTheirSelectedReports()
        {
            string xml = "<SelectedReports><SelectedReport><ReportName>Renewals</ReportName><ReportID>r2</ReportID></SelectedReport>"
                + "<SelectedReport><ReportName>Expenses & Costs</ReportName><ReportID>r1</ReportID></SelectedReport></SelectedReports>";
            var scheduled = new ScheduledReportDetailsEntity { ScheduledReportName = "Weekly", ScheduledReportInternalUsers = "bea", ScheduledSelectedReportDetailsInBytes = Encoding.UTF8.GetBytes(xml) };
            Assert.True(reports.CreateUserScheduledReport(account, scheduled));
            Assert.True(reports.IsScheduledReportNamePresent(account, "Weekly"));
            Assert.False(reports.IsScheduledReportNamePresent(account, "Monthly"));

            string id = reports.GetScheduledReports(account).Single().RowKey;
            ScheduledReportDetailsEntity stored = reports.GetScheduledReportDetails(account, id);
            Assert.Equal(new[] { "Expenses & Costs", "Renewals" }, stored.ScheduledSelectedReportDetails.Select(r => r.SelectedReportName));
            Assert.Equal("r1", stored.ScheduledSelectedReportDetails[0].SelectedReportID);

            stored.ScheduledReportName = "Weekly (all)";
            stored.ScheduledSelectedReportDetailsInBytes = Encoding.UTF8.GetBytes(xml);
            Assert.True(reports.UpdateScheduledReport(account, id, stored));
            Assert.Equal("Weekly (all)", reports.GetScheduledReportDetails(account, id).ScheduledReportName);

            Assert.True(reports.DeleteScheduledReport(account, id));
            Assert.Empty(reports.GetScheduledReports(account));
            Assert.False(reports.DeleteScheduledReport(account, id));
        }

        [Fact]
        public void BuiltReportsAndTheShareHistoryAreKept()
        {
            reports.CreateReportFromBuilder(account, new CustomReportsEntity { ReportName = "Open items", BaseReport = "Contracts" });
            CustomReportsEntity built = reports.getSavedReport(account).Single();
            built.ReportDescription = "All open";
            reports.UpdateReport(account, built.RowKey, built);
            Assert.Equal("All open", reports.getSavedReportById(account, built.RowKey).ReportDescription);
            Assert.Null(reports.getSavedReportById(account, "missing"));

            reports.CreateShareReportHistory(account, new ReportHistory { ReportName = "Open items", Activity = "Shared", SharedFrom = "Bea Smith", ShareTo = "al@x.test", Created = new DateTime(2024, 3, 5, 15, 0, 0, DateTimeKind.Utc) });
            reports.CreateShareReportHistory(account, new ReportHistory { ReportName = "Renewals", Activity = "Shared", SharedFrom = "Al", BusinessAreaLocation = "Sales", Created = new DateTime(2024, 4, 1, 0, 0, 0, DateTimeKind.Utc) });

            Assert.Equal(2, reports.GetShareReportHistory(account, "", "", "", "", "").Count());
            Assert.Equal(new[] { "Open items" }, reports.GetShareReportHistory(account, "SharedFrom:Bea Smith", "", "", "", "").Select(h => h.ReportName));
            Assert.Equal(new[] { "Open items" }, reports.GetShareReportHistory(account, "Created:03/01/2024 to 03/05/2024", "", "", "", "").Select(h => h.ReportName));
            Assert.Equal(new[] { "Renewals" }, reports.GetShareReportHistory(account, "Activity:Shared~All", "", "", "Yes", "Sales").Select(h => h.ReportName));
        }

        [Fact]
        public void DashboardIsSavedAndReadBack()
        {
            Assert.Null(reports.GetDashboard(account));
            reports.AddUpdateDashboard(account, new DashboardEntity { PartitionKey = account, RowKey = "d", ContractValue = "100" });
            reports.AddUpdateDashboard(account, new DashboardEntity { PartitionKey = account, RowKey = "d", ContractValue = "250" });
            Assert.Equal("250", reports.GetDashboard(account).ContractValue);
        }

        const string ReportTable = "<table><thead><tr><th><span class='s'>Contract</span><i></i></th><th>Value</th></tr></thead>"
            + "<tr><td><a onclick='redirectToBA(1)'>Acme &amp; Co</a></td><td>1200</td></tr><tr><td>Globex</td><td></td></tr></table>";

        [Fact]
        public void ReportIsExportedToExcel()
        {
            string path = Path.Combine(Path.GetTempPath(), account + ".xlsx");
            new GenerateFile().GenerateExcelFilefromHTML(ReportTable, path);
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
            {
                var rows = doc.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Row>()
                    .Select(r => r.Elements<Cell>().Select(c => c.InnerText).ToArray()).ToList();
                Assert.Equal(new[] { "Contract", "Value" }, rows[0]);
                Assert.Equal(new[] { "Acme & Co", "1200" }, rows[1]);
                Assert.Equal(new[] { "Globex", "" }, rows[2]);
            }
            File.Delete(path);
        }

        [Fact]
        public void ReportIsExportedToPdf()
        {
            string path = Path.Combine(Path.GetTempPath(), account + ".pdf");
            new GenerateFile().GeneratePdfFilefromHTML(ReportTable, path);
            var reader = new PdfReader(path);
            string page = Encoding.ASCII.GetString(reader.GetPageContent(1));
            reader.Close();
            Assert.Contains("(Contract)", page);
            Assert.Contains("(Acme & Co)", page);
            Assert.Contains("(Globex)", page);
            File.Delete(path);
        }
    }
}
