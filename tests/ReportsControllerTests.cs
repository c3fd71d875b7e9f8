/*
 * Calls ReportsController's page, export and snapshot actions the way MVC would, and checks what
 * they return and what they write. Mvc gives each controller a ControllerContext over a test
 * request whose session holds the test's account. The SharePoint test builds its own HttpContext
 * instead, because that action reads the query string and HttpContext.Current. Export actions
 * answer with a link under ../ExportedFiles, and Exported turns it into a path under the base
 * directory so the Excel, PDF or image file can be opened. Snapshot tests read back the metrics
 * rows and the blob that the save stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.SessionState;
using Microsoft.IdentityModel.S2S.Protocols.OAuth2;
using Cyvivik.eContracts365.ReportManager;
using Cyvivik.eContracts365.SPWeb.Controllers;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using iTextSharp.text.pdf;
using Xunit;

namespace Cyvivik.eContracts365.Tests
{
    /// <summary>The pages, exports and metrics snapshots of ReportsController, called as MVC calls them.</summary>
    public class ReportsControllerTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own 32-digit hex
        /// account, which keeps its rows and files apart from other tests'.
        /// </summary>
        readonly string account = Guid.NewGuid().ToString("N");

        /// <summary>
        /// A header row in thead and two body rows, with the first body cell wrapped in a link. The
        /// export tests expect three rows of plain cell text, so the link markup must not reach the
        /// file.
        /// </summary>
        const string Table = "<table><thead><tr><th>Contract</th><th>Value</th></tr></thead>"
            + "<tr><td><a href='#'>Acme</a></td><td>1200</td></tr><tr><td>Globex</td><td>300</td></tr></table>";

        /// <summary>A PNG as the metrics page sends it: a data URL, escaped.</summary>
        static readonly byte[] Png = { 137, 80, 78, 71, 13, 10, 26, 10, 1, 2, 3 };
        /// <summary>
        /// Base64 of Png behind a data-URL prefix, then percent-escaped. An action must unescape it
        /// and drop the prefix before decoding, and the tests compare what it stores with Png byte
        /// for byte.
        /// </summary>
        static readonly string Image = Uri.EscapeDataString("data:image/png;base64," + Convert.ToBase64String(Png));

        /// <summary>
        /// The session holds only the account; a test that needs a user name sets it elsewhere.
        /// </summary>
        ReportsController Mvc()
        {
            var controller = new ReportsController();
            var http = new TestRequest("http://localhost/Reports");
            http.Session["AccountID"] = account;
            controller.ControllerContext = new ControllerContext(http, new RouteData(), controller);
            return controller;
        }

        /// <summary>
        /// The JSON data is a link such as ../ExportedFiles/name: the first three characters are
        /// cut and the rest is joined to the base directory. Any other string, such as an error
        /// text, is returned unchanged and fails when it is opened as a file.
        /// </summary>
        static string Exported(ActionResult result)
        {
            string path = (string)((JsonResult)result).Data;
            return path.StartsWith("../") ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.Substring(3)) : path;
        }

        [Fact]
        public void ReportPageOpenedFromSharePointPutsTheSitesAccountAndUserInTheSession()
        {
            // Built from the account, so the site address is unique to this test and maps to the
            // account added below.
            string host = "https://t" + account + ".sharepoint.com/sites/contracts";
            var accounts = new AccountManager.AccountManager();
            accounts.AddAccount(new AccountsEntity { PartitionKey = account, RowKey = account, AccountName = "Acme", HostURL = host, ClientID = TokenServiceStandIn.ClientId, ClientSecret = TokenServiceStandIn.ClientSecret, Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
            accounts.AddUser(account, new UsersEntity { UserName = "Ann Lee", EmailID = "ann@contoso.com", O365EmailID = "ann@contoso.com", UserType = "Business User", IsEnabled = "Yes", Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
            string token = TokenServiceStandIn.IssueContextToken(host, "localhost", "i:0#.f|membership|ann@contoso.com", "ann@contoso.com", "Ann Lee");
            // The unknown site runs first, then the registered one; each pass runs in its own
            // request scope with a new session.
            foreach (string site in new[] { "https://unknown.sharepoint.com/sites/x", host })
            {
                using (new WebRequestScope())
                {
                    // SPHostUrl and SPAppToken go in the query string. The same HttpContext
                    // becomes HttpContext.Current and backs the controller's context, so both
                    // views of the request share one session.
                    var http = new HttpContext(new HttpRequest("", "http://localhost/Reports/Metrics", "SPHostUrl=" + Uri.EscapeDataString(site) + "&SPAppToken=" + token), new HttpResponse(TextWriter.Null));
                    // An in-process session with a 20-minute timeout, empty at the start of each
                    // pass.
                    SessionStateUtility.AddHttpSessionStateToContext(http, new HttpSessionStateContainer("s", new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
                    HttpContext.Current = http;
                    var controller = new ReportsController();
                    controller.ControllerContext = new ControllerContext(new HttpContextWrapper(http), new RouteData(), controller);
                    // The page is served for both sites; only the session differs.
                    Assert.IsType<ViewResult>(controller.Metrics());
                    if (site != host)
                    {
                        // A site without an account leaves the session empty
                        Assert.Null(http.Session["AccountID"]);
                        continue;
                    }
                    Assert.Equal(account, http.Session["AccountID"]);
                    // The name is stored escaped, so it is unescaped and URL-decoded before
                    // comparing.
                    Assert.Equal("Ann Lee", HttpUtility.UrlDecode(Uri.UnescapeDataString((string)http.Session["UserName"])));
                    // UserID is the RowKey of the user found by the O365 e-mail.
                    Assert.Equal(accounts.GetUserDetails(account, "", "ann@contoso.com", "").RowKey, http.Session["UserID"]);
                }
            }
        }

        [Fact]
        public void ReportPageShowsTheAccountsFiltersAndColumns()
        {
            // The row with RowKey "2" carries the filters and columns. The second column name
            // holds a bare ampersand and still reaches the view as written.
            new General.LookupValuesManager().AddReport(account, new ReportsEntity
            {
                RowKey = "2",
                ReportFilters = "<Filters><Metadata><FieldDisplayName>Status</FieldDisplayName></Metadata></Filters>",
                ReportColumns = "<Columns><Metadata><FieldDisplayName>Title</FieldDisplayName></Metadata><Metadata><FieldDisplayName>R&D Owner</FieldDisplayName></Metadata></Columns>"
            });
            using (new WebRequestScope())
            {
                var session = new HttpSessionStateContainer("s", new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false);
                // UserName goes into the session of HttpContext.Current, which is separate from
                // the session Mvc gives the controller, which holds the account.
                SessionStateUtility.AddHttpSessionStateToContext(HttpContext.Current, session);
                HttpContext.Current.Session["UserName"] = "Ann";
                var view = (ViewResult)Mvc().UpcomingRenewal();
                // Each list holds the FieldDisplayName values in the order of the XML.
                Assert.Equal(new[] { "Status" }, (List<string>)view.ViewData["ReportFilters"]);
                Assert.Equal(new[] { "Title", "R&D Owner" }, (List<string>)view.ViewData["ReportColumns"]);
            }
        }

        [Fact]
        public void ExcelExportHoldsTheReportsRowsUnderACleanedTitle()
        {
            // The actions write into this folder; CreateDirectory does nothing when it already
            // exists.
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExportedFiles"));
            var controller = Mvc();
            // The title's colon, brackets and exclamation mark are dropped and its spaces kept:
            // "Q1: Renewals (id)!" becomes "Q1 Renewals id", followed by an underscore and a
            // suffix.
            string link = (string)((JsonResult)controller.ExportToExcel(Table, "Q1: Renewals (" + account + ")!")).Data;
            Assert.StartsWith("../ExportedFiles/eContracts_Q1 Renewals " + account + "_", link);
            // Both the plain and the share export must write the same rows; the method name in the
            // title keeps their files apart.
            foreach (Func<string, string, ActionResult> export in new Func<string, string, ActionResult>[] { controller.ExportToExcel, controller.ExportToExcelShare })
            {
                string path = Exported(export(Table, export.Method.Name + " " + account));
                using (SpreadsheetDocument doc = SpreadsheetDocument.Open(path, false))
                {
                    // One worksheet; each row becomes its cells' text joined by "|", so the header
                    // and both body rows compare as three strings.
                    var rows = doc.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Row>()
                        .Select(r => string.Join("|", r.Elements<Cell>().Select(c => c.InnerText))).ToList();
                    Assert.Equal(new[] { "Contract|Value", "Acme|1200", "Globex|300" }, rows);
                }
            }
            // A report without a title is answered with the error
            Assert.IsType<string>(((JsonResult)controller.ExportToExcel(Table, null)).Data);
        }

        [Fact]
        public void PdfExportHoldsTheReportsRows()
        {
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExportedFiles"));
            var controller = Mvc();
            // Both PDF exports are checked, and the title is expected in each file name.
            foreach (Func<string, string, ActionResult> export in new Func<string, string, ActionResult>[] { controller.ExportToPdf, controller.ExportToPdfShare })
            {
                string path = Exported(export(Table, export.Method.Name + " " + account));
                Assert.Contains("eContracts_" + export.Method.Name + " " + account + "_", path);
                var reader = new PdfReader(path);
                // Page 1's content stream is read as ASCII. PDF text is written as literal strings
                // in parentheses, so each cell is looked for as "(text)".
                string page = Encoding.ASCII.GetString(reader.GetPageContent(1));
                // Closing the reader releases the file.
                reader.Close();
                Assert.Contains("(Contract)", page);
                Assert.Contains("(Acme)", page);
                Assert.Contains("(300)", page);
            }
        }

        [Fact]
        public void PdfExportOfAReportWithoutATableIsAnsweredWithTheError()
        {
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExportedFiles"));
            // HTML with no table gives a PDF with no pages, and the error's message comes back as
            // the JSON data instead of a link.
            Assert.Equal("The document has no pages.", ((JsonResult)Mvc().ExportToPdf("<p>No contracts match</p>", "Empty " + account)).Data);
        }

        [Fact]
        public void ReportPagesExportFormPostsTheTableAsJsonWithTheTokenInTheHeader()
        {
            // As the export actions read it (AntiForgeryTokenAttribute's header); a plain form post of a table is refused by request validation.
            string view = File.ReadAllText(Path.Combine(PipelineCounterpartyControllerTests.Site(), "Views", "Reports", "_Export.cshtml"));
            // The export script must post JSON and send the hidden form field's token as a request
            // header.
            Assert.Contains("\"Content-Type\": \"application/json\"", view);
            Assert.Contains("\"RequestVerificationToken\": form.elements[\"__RequestVerificationToken\"].value", view);
        }

        [Fact]
        public void SavedSnapshotIsStoredAndListedAsManual()
        {
            // The returned data is the snapshot's URL, which is later matched against the stored
            // row.
            string url = (string)((JsonResult)Mvc().SaveReport(account, "Ann Lee", Image, "ContractSummary")).Data;
            MetricsSnapshots snapshot = new Metrics().GetMetricsSnapshots(account).Single();
            // Month is the current month's three-letter name in upper case, a hyphen and the year.
            // A save without a date is Manual and credited to the posted user.
            Assert.Equal(new[] { "ContractSummary", "Manual", "Ann Lee", DateTime.Now.ToString("MMM").ToUpper() + "-" + DateTime.Now.Year, url },
                new[] { snapshot.MetricsType, snapshot.ManualAutomatic, snapshot.CreatedBy, snapshot.Month, snapshot.SnapshotUrl });
            // The space in the user name is removed in the file name.
            Assert.StartsWith("eContracts_ContractSummary_" + account + "_AnnLee_", snapshot.FileName);
            using (var stored = new MemoryStream())
            {
                // The image is stored as a blob under metricsnapshot/ with the row's file name.
                new BlobStorageHandler().GetFileFromPath("metricsnapshot/" + snapshot.FileName).CopyTo(stored);
                Assert.Equal(Png, stored.ToArray());
            }
            // An image that is not base64 saves nothing
            Assert.Equal("Internal server error.", ((JsonResult)Mvc().SaveReport(account, "Ann Lee", "not an image", "ContractSummary")).Data);
            // The failed save added no row, so there is still exactly one.
            Assert.Single(new Metrics().GetMetricsSnapshots(account));
        }

        [Fact]
        public void SnapshotWithADateIsAutomaticOfThatMonthAndAWrongDateSavesNothing()
        {
            // A date with no time part is refused with empty data and stores nothing.
            Assert.Equal("", ((JsonResult)Mvc().SaveReportWithDate(account, Image, "Pipeline", "Ann", "2024-03-05")).Data);
            Assert.Empty(new Metrics().GetMetricsSnapshots(account));
            // The accepted form is day/month/year-hours:minutes:seconds.
            Mvc().SaveReportWithDate(account, Image, "Pipeline", "Ann", "05/03/2024-10:20:30");
            MetricsSnapshots snapshot = new Metrics().GetMetricsSnapshots(account).Single();
            // The day loses its leading zero, the month becomes its short name and the time loses
            // its colons: day 05, month 03 and time 10:20:30 give "5Mar", "MAR" and "102030".
            // CreatedBy is "Auto", while the posted user name stays in the file name.
            Assert.Equal(new[] { "Automatic", "Auto", "MAR-2024", "eContracts_Pipeline_" + account + "_Ann_5Mar2024-102030.png" },
                new[] { snapshot.ManualAutomatic, snapshot.CreatedBy, snapshot.Month, snapshot.FileName });
        }

        [Fact]
        public void DownloadedSnapshotIsTheImageInTheExportFolderAndStaysInIt()
        {
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExportedFiles"));
            var controller = Mvc();
            // Both download actions write the decoded image and return its link.
            foreach (ActionResult result in new[] { controller.DownloadReport(account, "Ann Lee", Image, "Metrics"), controller.DownloadReportSnapShot(account, "Ann Lee", Image, "Metrics") })
            {
                string path = Exported(result);
                // The file name is the prefix, the type, the account, the user name without spaces
                // and a suffix.
                Assert.StartsWith("eContracts_Metrics_" + account + "_AnnLee_", Path.GetFileName(path));
                Assert.Equal(Png, File.ReadAllBytes(path));
            }
            // A report type holding ../ segments is answered with the error rather than a link.
            Assert.Equal("Internal server error.", ((JsonResult)controller.DownloadReport(account, "Ann", Image, "/../../../x")).Data);
        }
    }
}
