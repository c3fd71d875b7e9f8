/*
 * Serves the reporting pages of a web app that runs against a SharePoint host site, plus endpoints
 * that export report tables and save metric chart snapshots. Most page actions fill the session
 * with account and user data through GetCurrentUser when Session["UserName"] is empty, and seven
 * of them then load stored filter and column settings into ViewData through GetReportsSettings
 * with a numeric report id. The export actions turn posted HTML into .xlsx or .pdf files under
 * ~/ExportedFiles, named from a cleaned title and a timestamp. The snapshot actions decode a
 * posted base64 PNG and either store it in blob storage with a metrics table record or write it
 * into ExportedFiles. Session["AccountID"], set by GetCurrentUser, is shared state read by the
 * settings lookup, the error logging and the snapshot-saving actions, so those depend on an
 * earlier page request having resolved the account.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.ProjectManager;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.CounterpartyManager;
using Cyvivik.eContracts365.SecurityManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.Azure;
using Microsoft.IdentityModel.S2S.Configuration;
using Microsoft.SharePoint.Client;
using System.Web.Script.Serialization;
using System.Linq.Expressions;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Text.RegularExpressions;
using Cyvivik.eContracts365.ReportManager;
using System.Globalization;
namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    /// <summary>
    /// The controller declares no fields. Identity and account data live only in the ASP.NET
    /// session, so each action reads or fills that session rather than any state of its own.
    /// </summary>
    public class ReportsController : Controller
    {
        //to call the view 
        public ActionResult Index()
        {
            // Unlike most pages here, this action skips the session check, so a visit to it never
            // fills AccountID or UserName.
            return View();
        }

        /// <summary>
        /// Session["UserName"] is only written near the end of a successful GetCurrentUser run. A
        /// null value therefore means the user has not been resolved yet, and the lookup is retried
        /// on each page request until it succeeds. The view renders either way, even if the lookup
        /// found nothing.
        /// </summary>
        public ActionResult ContractSummary()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        public ActionResult Metrics()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        public ActionResult TestMetrics()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        /// <summary>
        /// This page also skips the session check and renders without resolving the user.
        /// </summary>
        public ActionResult ContractStage()
        {
            return View();
        }

        public ActionResult UpcomingRenewal()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            
            // Settings are read after the user lookup because GetReportsSettings keys its query on
            // Session["AccountID"], which GetCurrentUser sets on a first visit. Reversing the two
            // calls would query with an empty account id on that first visit.
            GetReportsSettings("2");
            return View();
        }

        public ActionResult ContractFinancial()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            
            // Report ids 2 through 8 are each used by one page in this controller. A page whose
            // settings row is missing or empty renders with no filter or column ViewData.
            GetReportsSettings("3");
            return View();
        }

        public ActionResult ContractActivity()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
           
            GetReportsSettings("4");
            return View();
        }

       
        public ActionResult ContractOwnership()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            
            GetReportsSettings("5");
            return View();
        }

        public ActionResult ExpirationsTerminations()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
           
            GetReportsSettings("6");
            return View();
        }

        public ActionResult ContractMilestone()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
          
            GetReportsSettings("7");
            return View();
        }

        /// <summary>
        /// Counterparty is the only action here with this filter attribute. It runs around the
        /// action, before the session and settings steps.
        /// </summary>
        [FeatureActionFilters]
        public ActionResult Counterparty()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            
            GetReportsSettings("8");
            return View();
        }

        public ActionResult WorkflowActivity()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        public ActionResult PipelineReport()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        public ActionResult UntendedContractsSummary()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        public ActionResult UntendedPipelineReport()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        public ActionResult RenewalandExpirations()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        public ActionResult ContractAccess()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        public ActionResult UserAccessandActivity()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        public ActionResult WorkflowTaskActivity()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        public ActionResult ContractMilestoneSummary()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        public ActionResult ContractSharedSummary()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        public ActionResult ObligationSummary()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        public ActionResult ObligationProductsSummary()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        public ActionResult ProductsYearlySummary()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        public ActionResult CounterpartyYearlySummary()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        public ActionResult ContractAmendmentSummary()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        public ActionResult ContractDocumentsSharedSummary()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        public ActionResult DocumentsRecentlyUpdatedSummary()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }


        public ActionResult RequestSummary()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }
        
        /// <summary>
        /// GlobalReports and GlobalReportsLanding are the two actions here marked with
        /// SharePointContextFilter. That filter runs before the action body and its session check.
        /// </summary>
        [SharePointContextFilter]
        public ActionResult GlobalReports()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                 GetCurrentUser();
            }
            return View();
        }

        [SharePointContextFilter]
        public ActionResult GlobalReportsLanding()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        public ActionResult ContractsNotesSummary()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        public ActionResult RenewalandExpirationsNew()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }


        /// <summary>
        /// Sends the text passed as id back as a download. No conversion happens here: the response
        /// body is exactly the URL-decoded text, and only the headers mark it as an Excel file
        /// named report.xlsx.
        /// </summary>
        [HttpGet]
        public ActionResult ConvertReport(string id)
        {
            var html = id;
            html = System.Web.HttpUtility.UrlDecode(html);
            // Clearing first drops anything already buffered, so the attachment carries only the
            // decoded text.
            Response.Clear();
            Response.AddHeader("content-disposition", "attachment;filename=report.xlsx");
            Response.Charset = "";
            Response.ContentType = "application/excel";
            Response.Write(html);
            Response.Flush();
            // Response.End stops request processing after the flush, so the Json("Saved") result
            // built below does not reach the client.
            Response.End();
            return Json("Saved");
            
        }


        #region Private Methods

        /// <summary>
        /// Get Current User and set Session variables
        /// </summary>
        public void GetCurrentUser()
        {
            // If the query string has no SPHostUrl, the account lookup below runs with an empty
            // string.
            string sSPHostURL = "";

            if (System.Web.HttpContext.Current.Request.QueryString["SPHostUrl"] != null)
            {
                sSPHostURL = Convert.ToString(System.Web.HttpContext.Current.Request.QueryString["SPHostUrl"]);
            }

            AccountManager.AccountManager obj = new AccountManager.AccountManager();
            AccountsEntity account = new AccountsEntity();
            // Resolves the tenant account from the host URL. When no account matches, nothing is
            // written to the session and the method returns quietly, so the calling page still
            // renders without user data.
            account = obj.GetAccountByHostURL(sSPHostURL);
            if (account != null)
            {
                // AccountID is the account's PartitionKey. It is later used to scope report
                // settings, error logs and snapshot records.
                System.Web.HttpContext.Current.Session["AccountID"] = account.PartitionKey;
                System.Web.HttpContext.Current.Session["SPHostUrl"] = account.HostURL;
                System.Web.HttpContext.Current.Session["APIKey"] = account.ApiKey;
                var accountId = account.PartitionKey;
                string HighTrustAppId = account.ClientID;
                string HighTrustSecret = account.ClientSecret;
                // ClientId and ClientSecret are assigned through the type name, so they are static
                // and shared by every request in the process. They must be set before any
                // TokenHelper call below, and each request overwrites them with its own account's
                // credentials.
                TokenHelper.ClientId = HighTrustAppId;
                TokenHelper.ClientSecret = HighTrustSecret;
                Uri sharePointUrl = new Uri(sSPHostURL);
                string accessToken = "";
                try
                {
                    // With no context token in the request, the whole block is skipped and
                    // UserName stays null, so the next page request tries again.
                    string contextTokenString = TokenHelper.GetContextTokenFromRequest(Request);
                    if (contextTokenString != null)
                    {
                        Uri callbackUri = Request.Url;
                        SharePointContextToken contextToken = null;

                        // Validation uses the authority of the current request URL, the host and
                        // port this app was called on.
                        contextToken = TokenHelper.ReadAndValidateContextToken(contextTokenString, callbackUri.Authority);

                        try
                        {
                            // Any failure here is swallowed, so the access-token step still runs,
                            // and the returned value is not kept.
                            TokenHelper.GetRefreshToken(sSPHostURL, contextTokenString,
                                callbackUri.Authority);
                        }
                        catch (Exception) { }

                        // Get the access token for the URL.  
                        //   Requires that the update be processed by using TokenHelper.GetContextTokenFromRequest(Request).
                        accessToken = TokenHelper.GetAccessToken(contextToken, sharePointUrl.Authority).AccessToken;
                        // The client context targets the host site URL from the query string,
                        // authorised with the access token issued for that site's authority.
                        ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(sharePointUrl.ToString(), accessToken);
                        Web oWebsite = clientContext.Web;
                        clientContext.Load(oWebsite);
                        // Two round trips are made: the first loads the web, the second loads its
                        // CurrentUser. The Principal properties read below are only available
                        // after the second ExecuteQuery.
                        clientContext.ExecuteQuery();
                        clientContext.Load(oWebsite.CurrentUser);
                        clientContext.ExecuteQuery();

                        System.Web.HttpContext.Current.Session["CurrentUserId"] = ((Principal)(clientContext.Web.CurrentUser)).Id;
                        System.Web.HttpContext.Current.Session["CurrentUserLoginName"] = ((Principal)(clientContext.Web.CurrentUser)).LoginName;
                        if (((Principal)(clientContext.Web.CurrentUser)).LoginName.Split('|').Last().Contains("\\"))
                        {
                            var email =
                            Regex.Replace(((Principal)(clientContext.Web.CurrentUser)).LoginName.Split('|').Last() ?? "", @"\\", @"\");
                            
                            System.Web.HttpContext.Current.Session["OEmail"] = HttpUtility.UrlEncode(Uri.EscapeUriString(email));
                        }
                        else
                        {
                            System.Web.HttpContext.Current.Session["OEmail"] = HttpUtility.UrlEncode(Uri.EscapeUriString(((Principal)(clientContext.Web.CurrentUser)).LoginName.Split('|').Last()));
                        }
                        // The display title goes through the same two escapes. For "First Last",
                        // EscapeUriString gives "First%20Last" and UrlEncode turns that into
                        // "First%2520Last", so readers of this key must decode it twice.
                        System.Web.HttpContext.Current.Session["UserName"] = HttpUtility.UrlEncode(Uri.EscapeUriString(((Principal)(clientContext.Web.CurrentUser)).Title));
                        // UserTitle holds the title's first space-separated word, for example
                        // "First" from "First Last", and is stored without encoding.
                        System.Web.HttpContext.Current.Session["UserTitle"] = ((Principal)(clientContext.Web.CurrentUser)).Title.Split(' ').First();

                        // The stored value is the fixed string "100000", not a value read from the
                        // section. The section lookup only decides whether the key is set at all.
                        if (ConfigurationManager.GetSection("system.web/httpRuntime") is System.Web.Configuration.HttpRuntimeSection)
                        {
                            System.Web.HttpContext.Current.Session["MaxRequestLength"] = "100000";
                        }
                        // Looks up the app's own user record by account and by the same last login
                        // segment used for OEmail. UserID stays unset when no record matches.
                        var userinfo = obj.GetUserDetails(account.PartitionKey, "", ((Principal)(clientContext.Web.CurrentUser)).LoginName.Split('|').Last(), "");
                        if (userinfo != null)
                        {
                            System.Web.HttpContext.Current.Session["UserID"] = userinfo.RowKey;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures in token handling or the SharePoint queries are logged against
                    // whatever AccountID was stored above. The session may then hold the account
                    // keys but not UserName.
                    eContracts365ErrorLog oCyvivikErrorLog = new eContracts365ErrorLog();
                    oCyvivikErrorLog.LogError(ex, "ReportsController : GetCurrentUser", Convert.ToString(Session["AccountID"]), LogPriority.High.ToString(), ModuleType.Reports.ToString(), LogType.Automated.ToString());
                }
            }
        }

        #endregion

        /// <summary>
        /// Loads the saved filter and column layout for one report of the current account into
        /// ViewData. The stored XML is parsed, and the FieldDisplayName text of every Metadata
        /// element at any depth is collected in document order. Filters are processed before
        /// columns, so if the column XML fails to parse, the filter ViewData is already set when
        /// the exception is logged.
        /// </summary>
        private void GetReportsSettings(string reportid)
        {
            try
            {
                LookupValuesManager obj = new LookupValuesManager();
                // The account comes from the session. When it is null, Convert.ToString yields an
                // empty string and the lookup runs with that.
                ReportsEntity reportdetails = obj.GetReportDetails(Convert.ToString(Session["AccountID"]), reportid);
                if (reportdetails != null)
                {

                    // An empty or null ReportFilters leaves both filter ViewData keys unset. The
                    // view has to handle their absence, not an empty list.
                    if (!string.IsNullOrEmpty(reportdetails.ReportFilters))
                    {
                        List<String> values = new List<string>();
                        // Each '&' is escaped before parsing so that bare ampersands in stored
                        // values do not make XDocument.Parse throw.
                        var elements = XDocument.Parse(reportdetails.ReportFilters.Replace("&", "&amp;")).XPathSelectElements("//Metadata");
                        foreach (var ex in elements)
                        {
                            // A Metadata element without a FieldDisplayName child makes Element
                            // return null, so .Value throws. The exception is caught below and the
                            // rest of the settings are skipped.
                            string val = ex.Element("FieldDisplayName").Value;
                            values.Add(val);
                        }

                        // ReportFilters holds the display names as a list, while Filters keeps the
                        // original unescaped XML string for the view to use.
                        ViewData["ReportFilters"] = values;
                        ViewData["Filters"] = reportdetails.ReportFilters;
                    }
                    // Columns follow the same rules as filters: skipped when empty, parsed with
                    // '&' escaped, names collected from every Metadata element.
                    if (!string.IsNullOrEmpty(reportdetails.ReportColumns))
                    {
                        List<String> values = new List<string>();
                        var elements = XDocument.Parse(reportdetails.ReportColumns.Replace("&", "&amp;")).XPathSelectElements("//Metadata");
                        foreach (var ex in elements)
                        {
                            string val = ex.Element("FieldDisplayName").Value;
                            values.Add(val);
                        }

                        // ReportColumns gets the column display names and Columns the raw column
                        // XML, mirroring the two filter keys.
                        ViewData["ReportColumns"] = values;
                        ViewData["Columns"] = reportdetails.ReportColumns;
                    }
                }

            }
            catch (Exception ex)
            {
                // The report id is passed as extra log context, so a failing settings row can be
                // traced to its report.
                eContracts365ErrorLog oCyvivikErrorLog = new eContracts365ErrorLog();
                oCyvivikErrorLog.LogError(ex, "ReportsController : GetReportsSettings", Convert.ToString(Session["AccountID"]), LogPriority.High.ToString(), ModuleType.ReportsController.ToString(), LogType.Automated.ToString(), reportid);
            }
        }

        /// <summary>
        /// Export to excel post json method
        /// </summary>
        /// <param name="Table"></param>
        /// <param name="ReportTitle"></param>
        /// <returns></returns>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult ExportToExcel(string Table, string ReportTitle)
        {
            try
            {
                // Files are written into the app's ExportedFiles folder on the web server. The
                // returned path is relative, so the client can download the file directly.
                string filePath = HttpContext.Server.MapPath("~/ExportedFiles");
                DateTime oDate = DateTime.Now;

                // The title is cleaned before it becomes part of a file name. A null title makes
                // the regex calls throw, which is caught below and returned as the exception
                // message.
                ReportTitle = CreateRoortFolderName(ReportTitle);
                // "hh" is a 12-hour clock with no AM/PM marker, so two exports twelve hours apart
                // on the same day get the same time part. Two exports of one title within the same
                // second produce the same name.
                string fileName = "eContracts_" + ReportTitle + "_" + oDate.ToString("MMddyyyy_hhmmss") + ".xlsx";
                string fullFilePath = System.IO.Path.Combine(filePath, fileName);

                GenerateFile oCreateFiles = new GenerateFile();
                oCreateFiles.GenerateExcelFilefromHTML(Table, fullFilePath);

                // The returned value is a URL relative to the calling page, not the physical path
                // written above.
                return Json("../ExportedFiles/" + fileName, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                eContracts365ErrorLog oCyvivikErrorLog = new eContracts365ErrorLog();
                oCyvivikErrorLog.LogError(ex, "ReportsController : ExportToExcel", Convert.ToString(Session["AccountID"]), LogPriority.High.ToString(), ModuleType.ReportsController.ToString(), LogType.Automated.ToString(), ReportTitle);
                // On failure the client receives the exception's message text rather than a file
                // path.
                return Json(ex.Message, JsonRequestBehavior.DenyGet);
            }
        }

        /// <summary>
        /// Export to Pdf post json
        /// </summary>
        /// <param name="Table"></param>
        /// <param name="ReportTitle"></param>
        /// <returns></returns>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult ExportToPdf(string Table, string ReportTitle)
        {
            // Works like ExportToExcel but renders a PDF, using the same folder, naming scheme and
            // error handling.
            try
            {
                string filePath = HttpContext.Server.MapPath("~/ExportedFiles");
                ReportTitle = CreateRoortFolderName(ReportTitle);

                DateTime oDate = DateTime.Now;
                string fileName = "eContracts_" + ReportTitle + "_" + oDate.ToString("MMddyyyy_hhmmss") + ".pdf";
                string fullFilePath = System.IO.Path.Combine(filePath, fileName);

                GenerateFile oCreateFiles = new GenerateFile();
                oCreateFiles.GeneratePdfFilefromHTML(Table, fullFilePath);

                return Json("../ExportedFiles/" + fileName, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                eContracts365ErrorLog oCyvivikErrorLog = new eContracts365ErrorLog();
                oCyvivikErrorLog.LogError(ex, "ReportsController : ExportToPdf", Convert.ToString(Session["AccountID"]), LogPriority.High.ToString(), ModuleType.ReportsController.ToString(), LogType.Automated.ToString(), ReportTitle);
                return Json(ex.Message, JsonRequestBehavior.DenyGet);
            }
        }

        /// <summary>
        /// Export to excel post json method
        /// </summary>
        /// <param name="Table"></param>
        /// <param name="ReportTitle"></param>
        /// <returns></returns>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult ExportToExcelShare(string Table, string ReportTitle)
        {
            try
            {
                // Differs from ExportToExcel only in what it returns and in trimming the
                // already-trimmed title again.
                string filePath = HttpContext.Server.MapPath("~/ExportedFiles");
                DateTime oDate = DateTime.Now;

                ReportTitle = CreateRoortFolderName(ReportTitle);
                string fileName = "eContracts_" + ReportTitle.Trim() + "_" + oDate.ToString("MMddyyyy_hhmmss") + ".xlsx";
                string fullFilePath = System.IO.Path.Combine(filePath, fileName);

                GenerateFile oCreateFiles = new GenerateFile();
                oCreateFiles.GenerateExcelFilefromHTML(Table, fullFilePath);

                // Returns the full physical path on the server rather than a relative URL, for a
                // caller that reads the file from disk.
                return Json(fullFilePath, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                eContracts365ErrorLog oCyvivikErrorLog = new eContracts365ErrorLog();
                oCyvivikErrorLog.LogError(ex, "ReportsController : ExportToExcelShare", Convert.ToString(Session["AccountID"]), LogPriority.High.ToString(), ModuleType.ReportsController.ToString(), LogType.Automated.ToString(), ReportTitle);
                return Json(ex.Message, JsonRequestBehavior.DenyGet);
            }
        }

        /// <summary>
        /// Export to Pdf post json
        /// </summary>
        /// <param name="Table"></param>
        /// <param name="ReportTitle"></param>
        /// <returns></returns>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult ExportToPdfShare(string Table, string ReportTitle)
        {
            try
            {
                // PDF counterpart of ExportToExcelShare. It also returns the physical server path.
                string filePath = HttpContext.Server.MapPath("~/ExportedFiles");
                DateTime oDate = DateTime.Now;

                ReportTitle = CreateRoortFolderName(ReportTitle);
                string fileName = "eContracts_" + ReportTitle + "_" + oDate.ToString("MMddyyyy_hhmmss") + ".pdf";
                string fullFilePath = System.IO.Path.Combine(filePath, fileName);

                GenerateFile oCreateFiles = new GenerateFile();
                oCreateFiles.GeneratePdfFilefromHTML(Table, fullFilePath);

                // The full server path goes back to the caller, matching ExportToExcelShare.
                return Json(fullFilePath, JsonRequestBehavior.AllowGet);
            }

            catch (Exception ex)
            {
                eContracts365ErrorLog oCyvivikErrorLog = new eContracts365ErrorLog();
                oCyvivikErrorLog.LogError(ex, "ReportsController : ExportToPdfShare", Convert.ToString(Session["AccountID"]), LogPriority.High.ToString(), ModuleType.ReportsController.ToString(), LogType.Automated.ToString(), ReportTitle);
                return Json(ex.Message, JsonRequestBehavior.DenyGet);
            }
        }

        /// <summary>
        /// Stores a chart image posted by the client as a manual metrics snapshot. The image goes
        /// to blob storage and a record goes to the metrics snapshot table.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveReport(string AccountId, string Username, string ImageName, string MetricsName)
        {
            // The posted AccountId is overwritten by the session value, so snapshots are always
            // filed under the account resolved for this session. With no resolved account, the
            // request is refused before any decoding.
            AccountId = Convert.ToString(Session["AccountID"]);
            if (string.IsNullOrEmpty(AccountId))
            {
                return Json("Unauthorized.");
            }
            string snapshotUrl = "";
            try
            {
                string base64String = ImageName;
                // The base64 text arrives URL-escaped. It is unescaped first, then the PNG
                // data-URL prefix is stripped so only the base64 payload is decoded. Invalid
                // base64 throws and ends up in the catch.
                base64String = Uri.UnescapeDataString(base64String);

                System.IO.Stream stream = new MemoryStream(Convert.FromBase64String(base64String.Replace("data:image/png;base64,", "")));
                string username = Username;
                string accountId = AccountId;
                BlobStorageHandler oBlobStorageHandler = new BlobStorageHandler();

                DateTime cDate = DateTime.Now;
                // The name joins MetricsName, account id, the user name with spaces removed, and
                // the local time as day without a leading zero, abbreviated month name, year, a
                // dash and 24-hour hhmmss. A null Username throws here.
                string sFileName = "eContracts_" + MetricsName + "_" + accountId + "_" + username.Replace(" ", "") + "_" + cDate.ToString("dMMMyyyy-HHmmss") + ".png";

                // SaveFile receives the path under the metricsnapshot prefix and returns the URL
                // that is both stored in the record and returned to the client.
                snapshotUrl = oBlobStorageHandler.SaveFile(stream, "metricsnapshot/" + sFileName);

                // Save In Azure Table
                MetricsSnapshots objMetricsSnapshots = new MetricsSnapshots();
                // "MMM" uses the server's current culture and is upper-cased, so under English
                // settings this gives a label like "JAN-" followed by the four-digit year.
                string month = DateTime.Now.ToString("MMM").ToUpper() + "-" + DateTime.Now.Year;
                objMetricsSnapshots.CreatedBy = Username;
                // Created is UTC while the file name and Month use local time, so near midnight
                // they can name different days.
                objMetricsSnapshots.Created = DateTime.UtcNow;
                objMetricsSnapshots.SnapshotUrl = snapshotUrl;
                objMetricsSnapshots.FileName = sFileName;
                objMetricsSnapshots.MetricsType = MetricsName;
                objMetricsSnapshots.Month = month;
                objMetricsSnapshots.ManualAutomatic = "Manual";

                Metrics objMetrics = new Metrics();
                // The table write comes after the blob upload. If it throws, the image is already
                // stored but the client still receives the error response.
                objMetrics.SaveMetricsSnapshots(AccountId, objMetricsSnapshots);
            }
            catch (Exception ex)
            {
                eContracts365ErrorLog oCyvivikErrorLog = new eContracts365ErrorLog();
                oCyvivikErrorLog.LogError(ex, "ReportsController : SaveReport", AccountId, LogPriority.High.ToString(), ModuleType.Metrics.ToString(), LogType.Automated.ToString(), Username, ImageName, MetricsName);
                // The client gets a fixed error text, while the full input, including the image
                // data, goes to the log.
                return Json("Internal server error.");
            }
            return Json(snapshotUrl, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Writes the posted PNG to the local ExportedFiles folder for download instead of storing
        /// it. No session check is made, and the AccountId from the request is used as it is in the
        /// file name.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult DownloadReport(string AccountId, string Username, string ImageName, string MetricsName)
        {
            string snapshotUrl = "";
            try
            {
                string base64String = ImageName;
                base64String = Uri.UnescapeDataString(base64String);

                // The MemoryStream built next from these bytes is not used; the file is written
                // from the byte array itself.
                byte[] bytes = Convert.FromBase64String(base64String.Replace("data:image/png;base64,", ""));
                System.IO.Stream stream = new MemoryStream(bytes);
                string username = Username;
                string accountId = AccountId;

                string filePath = HttpContext.Server.MapPath("~/ExportedFiles");
                DateTime cDate = DateTime.Now;
                // The file name follows the same pattern as SaveReport's blob name, built from
                // request values and the server's local time.
                snapshotUrl = "eContracts_" + MetricsName + "_" + accountId + "_" + username.Replace(" ", "") + "_" + cDate.ToString("dMMMyyyy-HHmmss") + ".png";
                // ResolvePathInFolder throws if MetricsName, AccountId or Username move the
                // combined path outside ExportedFiles. That exception is caught below and reported
                // as a server error.
                System.IO.File.WriteAllBytes(ResolvePathInFolder(filePath, snapshotUrl), bytes);
            }
            catch (Exception ex)
            {
                eContracts365ErrorLog oCyvivikErrorLog = new eContracts365ErrorLog();
                oCyvivikErrorLog.LogError(ex, "ReportsController : DownloadReport", AccountId, LogPriority.High.ToString(), ModuleType.Metrics.ToString(), LogType.Automated.ToString(), Username, ImageName, MetricsName);
                return Json("Internal server error.");
            }
            // Returns a URL relative to the page, pointing at the file just written.
            return Json("../ExportedFiles/" + snapshotUrl, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Same behaviour as DownloadReport; only the label used in error logging differs.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult DownloadReportSnapShot(string AccountId, string Username, string ImageName, string MetricsName)
        {
            string snapshotUrl = "";
            try
            {
                string base64String = ImageName;
                base64String = Uri.UnescapeDataString(base64String);

                byte[] bytes = Convert.FromBase64String(base64String.Replace("data:image/png;base64,", ""));
                System.IO.Stream stream = new MemoryStream(bytes);
                string username = Username;
                string accountId = AccountId;

                string filePath = HttpContext.Server.MapPath("~/ExportedFiles");
                DateTime cDate = DateTime.Now;
                snapshotUrl = "eContracts_" + MetricsName + "_" + accountId + "_" + username.Replace(" ", "") + "_" + cDate.ToString("dMMMyyyy-HHmmss") + ".png";
                System.IO.File.WriteAllBytes(ResolvePathInFolder(filePath, snapshotUrl), bytes);
            }
            catch (Exception ex)
            {
                eContracts365ErrorLog oCyvivikErrorLog = new eContracts365ErrorLog();
                oCyvivikErrorLog.LogError(ex, "ReportsController : DownloadReportSnapShot", AccountId, LogPriority.High.ToString(), ModuleType.Metrics.ToString(), LogType.Automated.ToString(), Username, ImageName, MetricsName);
                return Json("Internal server error.");
            }
            return Json("../ExportedFiles/" + snapshotUrl, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Saves a snapshot stamped with a caller-supplied time and marked Automatic. Like
        /// SaveReport, it files the snapshot under the session's account, not the posted AccountId.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SaveReportWithDate(string AccountId, string ImageName, string MetricsName, string Username, string DateReq)
        {
            AccountId = Convert.ToString(Session["AccountID"]);
            if (string.IsNullOrEmpty(AccountId))
            {
                return Json("Unauthorized.", JsonRequestBehavior.DenyGet);
            }
            string snapshotUrl = "";
            try
            {
                string base64String = ImageName;
                base64String = Uri.UnescapeDataString(base64String);

                System.IO.Stream stream = new MemoryStream(Convert.FromBase64String(base64String.Replace("data:image/png;base64,", "")));
                string username = Username;
                string accountId = AccountId;
                BlobStorageHandler oBlobStorageHandler = new BlobStorageHandler();

                DateTime cDate;
                // DateReq must match exactly: two-digit day and month, four-digit year, a dash,
                // then 24-hour time with seconds. A value without seconds fails the parse; then no
                // blob or record is written, and an empty string is returned through the success
                // path.
                if (DateTime.TryParseExact(DateReq, "dd/MM/yyyy-HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out cDate))
                {
                    // The parsed time replaces the server clock in the file name, so two requests
                    // with the same DateReq, metric and user produce the same blob name.
                    string sFileName = "eContracts_" + MetricsName + "_" + accountId + "_" + username.Replace(" ", "") + "_" + cDate.ToString("dMMMyyyy-HHmmss") + ".png";

                    snapshotUrl = oBlobStorageHandler.SaveFile(stream, "metricsnapshot/" + sFileName);

                    // Save In Azure Table
                    MetricsSnapshots objMetricsSnapshots = new MetricsSnapshots();
                    // The Month label comes from the supplied time, so a snapshot can be filed
                    // under a month other than the current one.
                    string month = cDate.ToString("MMM").ToUpper() + "-" + cDate.Year;
                    objMetricsSnapshots.CreatedBy = "Auto";
                    // Created holds the parsed time as given, not converted to UTC, and CreatedBy
                    // is fixed to "Auto" instead of the posted user name.
                    objMetricsSnapshots.Created = cDate;
                    objMetricsSnapshots.SnapshotUrl = snapshotUrl;
                    objMetricsSnapshots.FileName = sFileName;
                    objMetricsSnapshots.MetricsType = MetricsName;
                    objMetricsSnapshots.Month = month;
                    objMetricsSnapshots.ManualAutomatic = "Automatic";

                    Metrics objMetrics = new Metrics();
                    objMetrics.SaveMetricsSnapshots(accountId, objMetricsSnapshots);
                }
            }
            catch (Exception ex)
            {
                eContracts365ErrorLog oCyvivikErrorLog = new eContracts365ErrorLog();
                oCyvivikErrorLog.LogError(ex, "ReportsController : SaveReportWithDate", AccountId, LogPriority.High.ToString(), ModuleType.Metrics.ToString(), LogType.Automated.ToString(), ImageName, MetricsName, Username, DateReq);
                return Json("Internal server error.", JsonRequestBehavior.DenyGet);
            }
            // On success this is the blob URL; when the date did not parse it is the empty string
            // set above.
            return Json(snapshotUrl, JsonRequestBehavior.AllowGet);
        }

         #region Private Methods

        /// <summary>
        /// Remove the special characters from the File name
        /// </summary>
        /// <param name="ContractTitle"></param>
        /// <returns></returns>
        private string CreateRoortFolderName(string ContractTitle)
        {
            // The character class removes ; , @ $ ^ ` _ = ? + and -. The hyphen is literal because
            // it is the last character before the closing bracket.
            Regex specialChars = new Regex("[;,@$^`_=?+-]");
            // The first pattern removes * , : < > [ ] { } ' ( ) & # % . and !, and the chained
            // Replace calls then remove double quotes and forward slashes. For example,
            // "Q1-Sales_Report (Draft)" loses its brackets here and becomes "Q1-Sales_Report
            // Draft".
            string Title = Regex.Replace(Regex.Replace(Regex.Replace(ContractTitle, @"\*|\,|\:|\<|\>|\[|\]|\{|\}|\'|\(|\)|\&|\#|\%|\.|\!|", ""), @"/[\*\||\,\""\:\<\>\[\}\{\}\'\(\)\&\#\%\.\-\!]/g", "").Replace(@"""", "").Replace("/", ""), @"/\//g", "");
            Title = Title.Replace(@"\", "");
            Title = Title.Replace("|", "");
            // Continuing the example, the hyphen and underscore are removed, giving "Q1SalesReport
            // Draft". Because underscores never survive, every underscore in an export file name
            // comes from the fixed naming pattern around the title.
            Title = specialChars.Replace(Title, "");

            // The last step trims the ends and collapses each run of whitespace, tabs included,
            // into one space, so "A   B " becomes "A B". A title made only of removed characters
            // ends up as an empty string.
            return Regex.Replace(Regex.Replace(Title, @"/\s\s+/g", " ").Trim(), @"\s+", " ");
        }

        /// <summary>
        /// Combine the folder and file name, making sure the result stays inside the folder
        /// </summary>
        private static string ResolvePathInFolder(string folder, string fileName)
        {
            // A trailing separator is added to the folder's full path so the prefix test cannot be
            // passed by a sibling folder that merely starts with the same name, such as
            // ExportedFilesOld.
            string baseFull = System.IO.Path.GetFullPath(folder).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            // GetFullPath resolves "." and ".." segments. For example, "..\x.png" under
            // C:\site\ExportedFiles resolves to C:\site\x.png.
            string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, fileName));
            // Paths are compared without regard to case, matching Windows file-name rules. A
            // resolved path outside the folder, like the example above, makes the method throw
            // instead of returning.
            if (!fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Invalid file name.");
            }
            return fullPath;
        }

        #endregion

        /// <summary>
        /// Like the other report pages, this resolves the user on first visit and renders without
        /// loading stored report settings.
        /// </summary>
        public ActionResult CounterpartyContacts()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }
        /// <summary>
        /// The cycle-time pages follow the same pattern, with no settings lookup.
        /// </summary>
        public ActionResult CycleTimePipeline()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }
        public ActionResult CycleTimeWorkflow()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

		/// <summary>
		/// Restricted to GET requests. Otherwise it follows the same session-then-view pattern as
		/// the other pages.
		/// </summary>
		[HttpGet]
        public ActionResult ReportBuilder()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }

        /// <summary>
        /// The last report page follows the same pattern: it resolves the session user if needed
        /// and returns the view.
        /// </summary>
        public ActionResult ShareReportHistory()
        {
            if (System.Web.HttpContext.Current.Session["UserName"] == null)
            {
                GetCurrentUser();
            }
            return View();
        }
    }
}
