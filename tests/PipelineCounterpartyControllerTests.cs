/*
 * Runs PipelineController and CounterpartyController actions without a web server by building MVC
 * controller contexts by hand. Mvc gives a controller a TestRequest for pages whose actions are
 * called directly. Call resolves an action by name and HTTP verb through
 * ReflectedControllerDescriptor and executes it, so GET and POST overloads are chosen as MVC would
 * choose them. RequestDetails reads HttpContext.Current, so Open builds a real HttpContext with an
 * in-process session around it. Site finds the web project's folder so that the tests can check
 * the view files exist.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.SessionState;
using Microsoft.IdentityModel.S2S.Protocols.OAuth2;
using Cyvivik.eContracts365.SPWeb.Controllers;
using Cyvivik.eContracts365.TableEntities;
using Xunit;

namespace Cyvivik.eContracts365.Tests
{
    /// <summary>The pages of PipelineController (requests and pipelines) and CounterpartyController, called as MVC calls them.</summary>
    public class PipelineCounterpartyControllerTests
    {
        /// <summary>
        /// The controller gets a TestRequest for url and empty route data, and is returned so the
        /// call can be chained.
        /// </summary>
        static T Mvc<T>(T controller, string url = "http://localhost/") where T : Controller
        {
            controller.ControllerContext = new ControllerContext(new TestRequest(url), new RouteData(), controller);
            return controller;
        }

        /// <summary>The action that MVC picks for the request (GET unless named otherwise), run with its arguments.</summary>
        static ActionResult Call<T>(T controller, string action, string method = "GET", object id = null) where T : Controller
        {
            // A non-null id is placed in route data under "id", as a URL such as Edit/5 would
            // place it.
            var routeData = new RouteData();
            if (id != null) routeData.Values["id"] = id;
            // The verb is carried by the request, which lets FindAction pick the GET or the POST
            // action of that name.
            controller.ControllerContext = new ControllerContext(new TestRequest("http://localhost/", method), routeData, controller);
            // FindAction throws when more than one action of that name fits the verb, so every
            // page in the tests must resolve to a single action.
            var descriptor = new ReflectedControllerDescriptor(typeof(T)).FindAction(controller.ControllerContext, action);
            // Every parameter receives an empty FormCollection if it is of that type, else the id
            // (null when none is given).
            var arguments = descriptor.GetParameters().ToDictionary(p => p.ParameterName, p => p.ParameterType == typeof(FormCollection) ? new FormCollection() : id);
            // Execute invokes the action with those arguments and returns its result.
            return (ActionResult)descriptor.Execute(controller.ControllerContext, arguments);
        }

        /// <summary>The site folder (the web project's), found above the test's output folder.</summary>
        internal static string Site()
        {
            // The search starts at the test output folder and climbs one parent at a time until a
            // folder contains the web project folder.
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "Cyvivik.eContracts365.SPWeb")))
                folder = folder.Parent;
            return Path.Combine(folder.FullName, "Cyvivik.eContracts365.SPWeb");
        }

        [Fact]
        public void RequestDetailsPutsTheSitesAccountAndItsCurrentUserInTheSession()
        {
            // The host is unique to this run, so looking the account up by HostURL can only find
            // this test's account.
            string host = "https://t" + Guid.NewGuid().ToString("N") + ".sharepoint.com/sites/contracts";
            string account = Guid.NewGuid().ToString("N");
            var accounts = new AccountManager.AccountManager();
            // ClientID and ClientSecret come from TokenServiceStandIn, which also issues the
            // context token below.
            accounts.AddAccount(new AccountsEntity { PartitionKey = account, RowKey = account, AccountName = "Acme", HostURL = host, ApiKey = "key-" + account, ClientID = TokenServiceStandIn.ClientId, ClientSecret = TokenServiceStandIn.ClientSecret, CurrentVersionDate = DateTime.UtcNow, Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
            accounts.AddUser(account, new UsersEntity { UserName = "Ann Lee", EmailID = "ann@contoso.com", O365EmailID = "ann@contoso.com", UserType = "Account Owner", IsEnabled = "Yes", Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
            // The token carries the host, the user's login and email and the display name "Ann
            // Lee".
            string token = TokenServiceStandIn.IssueContextToken(host, "localhost", "i:0#.f|membership|ann@contoso.com", "ann@contoso.com", "Ann Lee");

            // The action must run inside a web request scope.
            using (new WebRequestScope())
            {
                // The action reads the request and session of HttpContext.Current: a request as SharePoint opens the page.
                var session = Open("SPHostUrl=" + Uri.EscapeDataString(host) + "&SPAppToken=" + token, out ActionResult result);
                Assert.Equal("Request Details Form.", ((ViewResult)result).ViewBag.Message);
                // The session holds the account found by host, the host, the account's API key and
                // "Ann", the first part of the display name.
                Assert.Equal(new object[] { account, host, "key-" + account, "Ann" }, new[] { session["AccountID"], session["SPHostUrl"], session["APIKey"], session["UserTitle"] });
                // The user's name as the page shows it (the session keeps it escaped twice, which the view undoes).
                Assert.Equal("Ann Lee", HttpUtility.UrlDecode(Uri.UnescapeDataString((string)session["UserName"])));
                // UserID is the row key of the stored user whose O365 email matches the one in the
                // token.
                Assert.Equal(accounts.GetUserDetails(account, "", "ann@contoso.com", "").RowKey, session["UserID"]);

                // A site that no account has: the page opens with nothing in the session.
                session = Open("SPHostUrl=" + Uri.EscapeDataString("https://nobody.sharepoint.com"), out result);
                Assert.IsType<ViewResult>(result);
                Assert.Null(session["AccountID"]);
            }
        }

        /// <summary>Pipeline/RequestDetails in a request of its own with the query given; answers the request's session.</summary>
        static HttpSessionStateBase Open(string query, out ActionResult result)
        {
            // A real HttpContext is needed because the action reads HttpContext.Current; a wrapper
            // alone would not set it.
            var http = new HttpContext(new HttpRequest("", "http://localhost/Pipeline/RequestDetails", query), new HttpResponse(TextWriter.Null));
            // Attaches a new, writable in-process session with cookie mode and a 20-minute
            // timeout, so that Session works during the action.
            SessionStateUtility.AddHttpSessionStateToContext(http, new HttpSessionStateContainer("s", new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current = http;
            var controller = new PipelineController();
            controller.ControllerContext = new ControllerContext(new HttpContextWrapper(http), new RouteData(), controller);
            result = controller.RequestDetails();
            // controller.Session comes from the wrapped context, so it is the same session the
            // action wrote to.
            return controller.Session;
        }

        [Fact]
        public void RequestPagesHandTheirMessage()
        {
            var controller = Mvc(new PipelineController());
            // Each request page puts its own message in ViewBag.
            Assert.Equal("Request Form.", ((ViewResult)controller.CreateRequest()).ViewBag.Message);
            Assert.Equal("Edit Request Form.", ((ViewResult)controller.EditRequest()).ViewBag.Message);
            Assert.Equal("Requests.", ((ViewResult)controller.Pipelines()).ViewBag.Message);
        }

        [Fact]
        public void PipelineFormsOpenByGetAndTheirPostsGoBackToTheList()
        {
            // GET Create and GET Edit/5 each find one action (Create's page, Edit's page), and their views are there.
            foreach (var page in new[] { Tuple.Create("Create", (object)null), Tuple.Create("Edit", (object)5), Tuple.Create("Delete", (object)5) })
            {
                Assert.IsType<ViewResult>(Call(new PipelineController(), page.Item1, id: page.Item2));
                Assert.True(File.Exists(Path.Combine(Site(), "Views", "Pipeline", page.Item1 + ".cshtml")), page.Item1);
                // The POST action of the same name, called with the same id, redirects to Index.
                var posted = (RedirectToRouteResult)Call(new PipelineController(), page.Item1, "POST", page.Item2);
                Assert.Equal("Index", posted.RouteValues["action"]);
            }
        }

        [Fact]
        public void CounterpartyPagesAnswerTheirViews()
        {
            foreach (string page in new[] { "Index", "Contacts", "BulkCounterpartyCreate", "CounterpartyDetail", "CreateCounterparty" })
            {
                // An empty ViewName makes MVC pick the view by action name, which is why the file
                // with that name must exist.
                Assert.Equal("", ((ViewResult)Call(new CounterpartyController(), page)).ViewName);
                Assert.True(File.Exists(Path.Combine(Site(), "Views", "Counterparty", page + ".cshtml")), page);
            }
        }
    }
}
