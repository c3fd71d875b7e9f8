/*
 * Checks the add-in's start-up paths. The SharePoint context filter accepts or refuses launches,
 * and the feature filter gates pages on the account's Features rows. The site's Web.config must
 * route 404s to the not-found page, and the install step must seed an account's business area and
 * settings. Run applies one filter to Counterparty/Index and returns whatever result it set, where
 * null means the request passes. Launch goes further: it registers an account and user, builds a
 * real HttpContext carrying the launch query, runs the context filter, and executes the action
 * only when the filter set no result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.SessionState;
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.SPWeb;
using Cyvivik.eContracts365.SPWeb.Controllers;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.IdentityModel.S2S.Protocols.OAuth2;
using Xunit;

namespace Cyvivik.eContracts365.Tests
{
    /// <summary>The add-in's start: the launch check of the pages SharePoint opens, and the feature gate of the pages.</summary>
    public class StartTests
    {
        /// <summary>
        /// A new host per instance keeps accounts and launch tokens from different tests from
        /// matching each other.
        /// </summary>
        private readonly string host = "https://t" + Guid.NewGuid().ToString("N") + ".sharepoint.com/sites/contracts";

        /// <summary>Runs the filter on the request as MVC does before an action (Counterparty/Index).</summary>
        private static ActionResult Run(ActionFilterAttribute filter, TestRequest request)
        {
            // The action descriptor is found only so the filter gets a complete
            // ActionExecutingContext; the action itself never runs.
            var controllerContext = new ControllerContext(request, new RouteData(), new CounterpartyController());
            var action = new ReflectedControllerDescriptor(typeof(CounterpartyController)).FindAction(controllerContext, "Index");
            var context = new ActionExecutingContext(controllerContext, action, new Dictionary<string, object>());
            filter.OnActionExecuting(context);
            return context.Result;
        }

        [Fact]
        public void LaunchNeedsTheSiteAndAValidLaunchTokenOrALaunchedSession()
        {
            using (new WebRequestScope())
            {
                // The add-in's registration, as the controllers set it from the account (AccountsEntity.ClientID/ClientSecret).
                TokenHelper.ClientId = TokenServiceStandIn.ClientId;
                // Both values are static on TokenHelper, so they stay set for later tests in the
                // same process.
                TokenHelper.ClientSecret = TokenServiceStandIn.ClientSecret;
                var filter = new SharePointContextFilterAttribute();
                string site = "?SPHostUrl=" + Uri.EscapeDataString(host);
                // The token is issued for the address "localhost", the address the test requests
                // use.
                string token = TokenServiceStandIn.IssueContextToken(host, "localhost", "i:0#.f|membership|ann@contoso.com", "ann@contoso.com", "Ann");

                // A launch token without SPHostUrl gets the Error view.
                Assert.Equal("Error", ((ViewResult)Run(filter, new TestRequest("http://localhost/?SPAppToken=" + token))).ViewName);
                // SPHostUrl without a token sends a GET to the site's AppRedirect page, carrying
                // the client id, to obtain a launch.
                Assert.StartsWith(host + "/_layouts/15/AppRedirect.aspx?client_id=", ((RedirectResult)Run(filter, new TestRequest("http://localhost/" + site))).Url);
                string otherAddress = TokenServiceStandIn.IssueContextToken(host, "localhost:8080", "i:0#.f|membership|ann@contoso.com", "ann@contoso.com", "Ann");
                // A token issued for "localhost:8080" is refused on a request to "localhost", so
                // the filter answers with a view rather than passing.
                Assert.IsType<ViewResult>(Run(filter, new TestRequest("http://localhost/" + site + "&SPAppToken=" + otherAddress, "POST")));

                // The third argument carries the token as a POST launch; the filter passes it and
                // the context gains a user access token for the host.
                var launch = new TestRequest("http://localhost/" + site, "POST", token);
                Assert.Null(Run(filter, launch));
                Assert.False(string.IsNullOrEmpty(SharePointContextProvider.Current.GetSharePointContext(launch).UserAccessTokenForSPHost));
                // The session's next page names the site only, as the add-in's links do.
                Assert.Null(Run(filter, new TestRequest("http://localhost/Contracts/Index" + site, session: launch.Session)));
            }
        }

        [Fact]
        public void FeatureGatedPagesAreServedOnlyWhileTheirFeatureIsOn()
        {
            string account = Guid.NewGuid().ToString("N");
            var request = new TestRequest("http://localhost/Counterparty");
            request.Session["AccountID"] = account;
            var filter = new FeatureActionFiltersAttribute();
            // With no Features rows for the account, the page is served.
            Assert.Null(Run(filter, request));

            var feature = new FeaturesEntity { PartitionKey = account, RowKey = "7", FeatureName = "Counterparty", Status = "OFF" };
            new TableStorageHandler().InsertItem("Features", feature, false);
            // The second row is for another feature, so only the Counterparty row decides this
            // page.
            new TableStorageHandler().InsertItem("Features", new FeaturesEntity { PartitionKey = account, RowKey = "18", FeatureName = "Auto Label", Status = "OFF" }, false);
            var result = (RedirectToRouteResult)Run(filter, request);
            Assert.Equal("Error/SettingFeatureNotEnabled", result.RouteValues["controller"] + "/" + result.RouteValues["action"]);

            feature.Status = "ON";
            // The Azure table client needs an ETag to replace an entity, and "*" matches whatever
            // version is stored.
            feature.ETag = "*";
            new TableStorageHandler().Replace("Features", feature, false);
            // Once the row says "ON", the filter lets the request through again.
            Assert.Null(Run(filter, request));
        }

        [Fact]
        public void UnknownAddressesAreAnsweredByThePageNotFoundPage()
        {
            // Reads the site's Web.config from disk, from the folder
            // PipelineCounterpartyControllerTests.Site() returns.
            var map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(PipelineCounterpartyControllerTests.Site(), "Web.config") };
            var web = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            var errors = (CustomErrorsSection)web.GetSection("system.web/customErrors");
            Assert.Equal(CustomErrorsMode.On, errors.Mode);
            Assert.Equal(CustomErrorsRedirectMode.ResponseRewrite, errors.RedirectMode);
            // Custom errors are on in rewrite mode, and 404 goes to "~/Error/PageNotFound".
            Assert.Equal("~/Error/PageNotFound", errors.Errors["404"].Redirect);
            // Mono rewrites to the page through the handler its path maps to: MVC's, which routes it to ErrorController.PageNotFound.
            var handlers = ((HttpHandlersSection)web.GetSection("system.web/httpHandlers")).Handlers.Cast<HttpHandlerAction>();
            // The handler must be registered for exactly that path, or Single throws.
            Assert.Equal(typeof(MvcHttpHandler).FullName, handlers.Single(h => h.Path == "/Error/PageNotFound").Type);
        }

        [Fact]
        public void TheInstallStepGivesTheAccountItsRootBusinessArea()
        {
            Environment.SetEnvironmentVariable("APP_URL", "http://localhost/");
            Microsoft.SharePoint.Client.HostInstallStandIn.Run();
            var settings = new SettingsController();
            var request = new TestRequest("http://localhost/Settings/PermissionSet");
            // The account is found by the host URL the install run registers.
            request.Session["AccountID"] = new AccountManager.AccountManager().GetAccountByHostURL("https://contoso.sharepoint.com/sites/contracts").PartitionKey;
            settings.ControllerContext = new ControllerContext(request, new RouteData(), settings);
            // The view passes the root business area as a JSON string in ViewBag.Source; the
            // root's row key and parent id are both "0".
            var root = Newtonsoft.Json.Linq.JObject.Parse((string)((ViewResult)settings.PermissionSet()).ViewBag.Source);
            Assert.Equal(new[] { "0", "0", "Contoso" }, new[] { (string)root["rowKey"], (string)root["parentBusinessAreaID"], (string)root["businessAreaName"] });
        }

        [Fact]
        public void TheInstallStepGivesTheAccountItsSettingsRowThatKeepsTheLookups()
        {
            Environment.SetEnvironmentVariable("APP_URL", "http://localhost/");
            Microsoft.SharePoint.Client.HostInstallStandIn.Run();
            string account = new AccountManager.AccountManager().GetAccountByHostURL("https://contoso.sharepoint.com/sites/contracts").PartitionKey;
            // Each run saves a fresh name, so an account left by an earlier install run never
            // already holds it.
            string docType = "Doc " + Guid.NewGuid().ToString("N");
            var form = SettingsControllerTests.Form("NewDocType", docType, "OldDocType", "", "ContractArea", "A");
            Assert.Equal("Saved", SettingsControllerTests.Field(SettingsControllerTests.Mvc(account).SaveDocumentType(form), "message"));
            // Saving the same name again is refused with an "already exists" message.
            Assert.Equal("'" + docType + "' Document Type already exists", SettingsControllerTests.Field(SettingsControllerTests.Mvc(account).SaveDocumentType(form), "message"));
            Assert.Contains(docType, ((IEnumerable<LookupType>)((ViewResult)SettingsControllerTests.Mvc(account).DocumentTypes()).ViewBag.DocumentTypes).Select(t => t.TypeName));
        }

        /// <summary>
        /// Opens the add-in as SharePoint does (SPHostUrl and the launch token on the query) for an account and its user
        /// added through AccountManager: the launch check runs, then the action as MVC calls it, in a request with a session.
        /// </summary>
        private static ActionResult Launch(Controller controller, string action, string isEnabled, out HttpSessionStateBase session)
        {
            // Each launch gets its own host and account, so a test launching twice never reuses
            // the first account.
            string host = "https://t" + Guid.NewGuid().ToString("N") + ".sharepoint.com/sites/contracts";
            string accountID = Guid.NewGuid().ToString();
            var accounts = new AccountManager.AccountManager();
            accounts.AddAccount(new AccountsEntity { PartitionKey = accountID, RowKey = accountID, AccountName = "Acme", HostURL = host, ClientID = TokenServiceStandIn.ClientId, ClientSecret = TokenServiceStandIn.ClientSecret, CurrentVersionDate = DateTime.UtcNow, Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
            // IsEnabled takes the caller's value; "No" sends the launch to Error/UserDisabled.
            accounts.AddUser(accountID, new UsersEntity { UserName = "Ann Lee", EmailID = "ann@contoso.com", O365EmailID = "ann@contoso.com", UserType = "Account Owner", IsEnabled = isEnabled, Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
            string token = TokenServiceStandIn.IssueContextToken(host, "localhost", "i:0#.f|membership|ann@contoso.com", "ann@contoso.com", "Ann Lee");

            // The query carries SPHostUrl and the launch token just as the filter tests' launch
            // does, but on a real HttpContext.
            var http = new HttpContext(new HttpRequest("", "http://localhost/" + action, "SPHostUrl=" + Uri.EscapeDataString(host) + "&SPAppToken=" + token), new HttpResponse(TextWriter.Null));
            SessionStateUtility.AddHttpSessionStateToContext(http, new HttpSessionStateContainer("s", new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            // Set as the ambient context because code reading HttpContext.Current must see the
            // same request and session.
            HttpContext.Current = http;
            var wrapper = new HttpContextWrapper(http);
            session = wrapper.Session;
            controller.ControllerContext = new ControllerContext(wrapper, new RouteData(), controller);
            var descriptor = new ReflectedControllerDescriptor(controller.GetType()).FindAction(controller.ControllerContext, action);
            var executing = new ActionExecutingContext(controller.ControllerContext, descriptor, new Dictionary<string, object>());
            new SharePointContextFilterAttribute().OnActionExecuting(executing);
            // A result set by the filter is returned as is; otherwise the action runs with no
            // parameters.
            return executing.Result ?? (ActionResult)descriptor.Execute(controller.ControllerContext, new Dictionary<string, object>());
        }

        [Fact]
        public void HomeIndexPutsTheSitesAccountAndItsCurrentUserInTheSession()
        {
            using (new WebRequestScope())
            {
                HttpSessionStateBase session;
                Assert.IsType<ViewResult>(Launch(new HomeController(), "Index", "Yes", out session));
                Assert.Equal("Ann Lee", session["UserName"]);
                Assert.Equal("Account Owner", session["UserType"]);
                var user = new AccountManager.AccountManager().GetUserDetails((string)session["AccountID"], "", "ann@contoso.com", "");
                // The launch also stores a refresh token on the user row.
                Assert.False(string.IsNullOrEmpty(user.RefreshToken));

                var disabled = (RedirectToRouteResult)Launch(new HomeController(), "Index", "No", out session);
                // With the user disabled, the same launch redirects to Error/UserDisabled instead
                // of opening the page.
                Assert.Equal("Error/UserDisabled", disabled.RouteValues["controller"] + "/" + disabled.RouteValues["action"]);
            }
        }

        [Fact]
        public void PendingActivityPutsTheSitesAccountAndItsCurrentUserInTheSession()
        {
            using (new WebRequestScope())
            {
                HttpSessionStateBase session;
                Assert.IsType<ViewResult>(Launch(new ActivityController(), "MyPendingActivity", "Yes", out session));
                Assert.Equal("Account Owner", session["UserType"]);
                // The session's account id is the one registered for the SPHostUrl the launch kept
                // in the session.
                Assert.Equal(new AccountManager.AccountManager().GetAccountByHostURL((string)session["SPHostUrl"]).PartitionKey, session["AccountID"]);
                Assert.Equal("i:0#.f|membership|ann@contoso.com", session["CurrentUserLoginName"]);
            }
        }
    }
}
