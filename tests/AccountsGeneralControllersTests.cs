/*
 * Calls AccountsController and GeneralController actions directly, each inside a ControllerContext
 * whose request session holds an account id, and checks the model, ViewBag value or JSON data that
 * comes back. Rows are written first through AccountManager or TableStorageHandler under a fresh
 * account id, so each test reads only its own data. Most JSON answers are read by reflection. One
 * is executed against a real GET request and read from the response text.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.SessionState;
using Cyvivik.eContracts365.SPWeb.Controllers;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.IdentityModel.S2S.Protocols.OAuth2;
using Xunit;

namespace Cyvivik.eContracts365.Tests
{
    /// <summary>The pages and JSON actions of AccountsController and GeneralController, called as MVC calls them.</summary>
    public class AccountsGeneralControllersTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random partition
        /// key and never sees rows that other tests wrote to the same tables.
        /// </summary>
        readonly string account = Guid.NewGuid().ToString("N");
        readonly AccountManager.AccountManager manager = new AccountManager.AccountManager();

        /// <summary>The controller in a request whose session holds the account (none when null).</summary>
        static T Mvc<T>(T controller, string accountID) where T : Controller
        {
            // The controllers read the account from this request's session. Leaving AccountID out
            // is how the tests reach the "Account ID Not Available" answers.
            var http = new TestRequest("http://localhost/");
            if (accountID != null) http.Session["AccountID"] = accountID;
            // Setting ControllerContext makes the controller's Session and Request point at this
            // request.
            controller.ControllerContext = new ControllerContext(http, new RouteData(), controller);
            return controller;
        }

        /// <summary>
        /// The actions answer with an anonymous object, whose type is internal to the controllers'
        /// assembly, so its message property is read by reflection rather than through a static or
        /// dynamic call.
        /// </summary>
        static object Message(ActionResult result)
        {
            object data = ((JsonResult)result).Data;
            return data.GetType().GetProperty("message").GetValue(data);
        }

        [Fact]
        public void SubscriptionShowsTheAccountsSettingsAndAPlanChangeNeedsAnAccount()
        {
            // Partition key and row key are both the account id: one settings row per account.
            manager.UpdateAccountSetting(account, new AccountSettingEntity { PartitionKey = account, RowKey = account, CompanyName = "Acme" });
            Assert.Equal("Acme", ((AccountSettingEntity)((ViewResult)Mvc(new AccountsController(), account).Subscription()).Model).CompanyName);
            // With no account in the session, both the plan change and the settings save refuse
            // with the same message. The posted form is empty, so the answer comes from the
            // missing account alone.
            Assert.Equal("Account ID Not Available", Message(Mvc(new AccountsController(), null).SubscriptionChangePlan(new FormCollection())));
            Assert.Equal("Account ID Not Available", Message(Mvc(new AccountsController(), null).SaveAccountSettings(new FormCollection())));
        }

        [Fact]
        public void AccountSettingAnswersTheSettingsOrSaysWhyNot()
        {
            var controller = Mvc(new AccountsController(), account);
            // A literal placeholder instead of an id is refused outright. The session's own
            // account, with nothing stored yet, gets a different text, so the two cases can be
            // told apart.
            Assert.Equal("Invalid account id", ((JsonResult)controller.GetAccountSetting("{accountid}")).Data);
            Assert.Equal("No Settings Found", ((JsonResult)controller.GetAccountSetting(account)).Data);
            manager.UpdateAccountSetting(account, new AccountSettingEntity { PartitionKey = account, RowKey = account, CompanyName = "Acme", City = "Utrecht" });
            // After the save, the same call answers with the stored entity itself, and the
            // AccountSettings page uses that entity as its model.
            Assert.Equal("Utrecht", ((AccountSettingEntity)((JsonResult)controller.GetAccountSetting(account)).Data).City);
            Assert.Equal("Utrecht", ((AccountSettingEntity)((ViewResult)controller.AccountSettings()).Model).City);
        }

        [Fact]
        public void AccountDetailsAreWrittenToAGetRequest()
        {
            // The host URL includes the account id so that it stays unique. ClientID and
            // ClientSecret are the add-in's registered values from the app settings.
            manager.AddAccount(new AccountsEntity { PartitionKey = account, RowKey = account, AccountName = "Acme", HostURL = "https://t" + account + ".sharepoint.com/sites/contracts", ClientID = TokenServiceStandIn.ClientId, ClientSecret = TokenServiceStandIn.ClientSecret, CurrentVersionDate = DateTime.UtcNow, Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
            var controller = Mvc(new AccountsController(), account);
            var body = new System.IO.StringWriter();
            // A real HttpContext is built for a GET request, with a response that writes into
            // body, because a JsonResult serializes straight to the response.
            var get = new HttpContextWrapper(new HttpContext(new HttpRequest("", "http://localhost/Accounts/GetAccountDetails", "accountid=" + account), new HttpResponse(body)));
            controller.GetAccountDetails(account).ExecuteResult(new ControllerContext(get, new RouteData(), controller)); // MVC throws for a DenyGet answer to a GET
            // The serialized answer is checked as text for the account's name property.
            Assert.Contains("\"AccountName\":\"Acme\"", body.ToString());
        }

        [Fact]
        public void AnotherAccountsDetailsAndSettingsAreRefused()
        {
            // A second account's rows are stored beside the first, but the session names only the
            // first.
            string other = Guid.NewGuid().ToString("N");
            new TableStorageHandler().InsertItem("Accounts", new AccountsEntity { PartitionKey = other, RowKey = other, AccountName = "Globex", CurrentVersionDate = DateTime.UtcNow, Created = DateTime.UtcNow, Modified = DateTime.UtcNow }, false);
            manager.UpdateAccountSetting(other, new AccountSettingEntity { PartitionKey = other, RowKey = other, CompanyName = "Globex" });
            var controller = Mvc(new AccountsController(), account);
            // Asking by id for another account's details or settings is refused with the same text
            // as a malformed id.
            Assert.Equal("Invalid account id", ((JsonResult)controller.GetAccountDetails(other)).Data);
            Assert.Equal("Invalid account id", ((JsonResult)controller.GetAccountSetting(other)).Data);
        }

        [Fact]
        public void AccountResourcesCountTheUsersAgainstTheLicence()
        {
            // Two business users of the account, one enabled and one disabled.
            manager.AddUser(account, new UsersEntity { UserName = "Bea", O365EmailID = "bea@" + account + ".test", UserType = "Business User", IsEnabled = "Yes", Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
            manager.AddUser(account, new UsersEntity { UserName = "Cy", O365EmailID = "cy@" + account + ".test", UserType = "Business User", IsEnabled = "No", Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
            var licence = (LicenseLimit)((ViewResult)Mvc(new AccountsController(), account).AccountResources(account)).Model;
            // Expected values: two users used, one of them active, one counted as a business user,
            // and a core user limit that reads 0 because no limit is stored for this fresh
            // account.
            Assert.Equal(new[] { 2, 1, 1, 0 }, new[] { licence.CoreUsersUsed, licence.CoreUsersActive, licence.BusinessUserUsed, licence.CoreUsersLimit });
        }

        [Fact]
        public void UserProfileHandsTheBusinessAreaTree()
        {
            var table = new TableStorageHandler();
            // The root area names itself as its own parent. The second area hangs under it through
            // that row key.
            table.InsertItem("BusinessAreas", new BusinessAreasEntity { PartitionKey = account, RowKey = "root", ParentBusinessAreaID = "root", BusinessAreaName = "Acme" }, false);
            table.InsertItem("BusinessAreas", new BusinessAreasEntity { PartitionKey = account, RowKey = "legal", ParentBusinessAreaID = "root", BusinessAreaName = "Legal" }, false);
            // UserProfile puts the area tree into ViewBag.Source as a JSON string. Each node has a
            // name and a childrenData array.
            var tree = Newtonsoft.Json.Linq.JObject.Parse((string)((ViewResult)Mvc(new GeneralController(), account).UserProfile(account)).ViewBag.Source);
            Assert.Equal("Acme", (string)tree["businessAreaName"]);
            Assert.Equal("Legal", (string)tree["childrenData"][0]["businessAreaName"]);
        }

        [Fact]
        public void LogOutClearsTheSession()
        {
            using (new WebRequestScope())
            {
                // The assertions read HttpContext.Current.Session, so an in-process session with a
                // 20-minute timeout is attached to the current context of the scope before LogOut
                // runs.
                var session = new HttpSessionStateContainer("s", new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false);
                SessionStateUtility.AddHttpSessionStateToContext(HttpContext.Current, session);
                HttpContext.Current.Session["AccountID"] = account;
                HttpContext.Current.Session["UserName"] = "Ann";
                // LogOut answers with a view and leaves neither key in that session.
                Assert.IsType<ViewResult>(Mvc(new GeneralController(), account).LogOut());
                Assert.Null(HttpContext.Current.Session["AccountID"]);
                Assert.Null(HttpContext.Current.Session["UserName"]);
            }
        }
    }
}
