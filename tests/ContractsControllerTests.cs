/*
 * Tests ContractsController's pages and JSON actions against the storage the controller reads.
 * Each test writes its rows directly through the managers and TableStorageHandler, calls an action
 * as MVC would, and checks the resulting view, JSON data, session values or captured mail. Mvc
 * builds a controller around a request URL. Share seeds a sharing user, a contract, one
 * collaboration and one collaboration user per reviewer. Mail reads what MailSink captured for an
 * address.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using System.Web.Routing;
using Microsoft.IdentityModel.S2S.Protocols.OAuth2;
using Cyvivik.eContracts365.SPWeb.Controllers;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Newtonsoft.Json;
using Xunit;

namespace Cyvivik.eContracts365.Tests
{
    /// <summary>The pages of ContractsController and its JSON actions of a contract shared for external review, called as MVC calls them.</summary>
    public class ContractsControllerTests
    {
        /// <summary>
        /// xUnit creates a new instance for each Fact, so every test gets its own GUID account; the
        /// "N" format gives 32 hex digits without hyphens, used as the partition key and inside
        /// titles and mail addresses so tests never see each other's rows.
        /// </summary>
        readonly string account = Guid.NewGuid().ToString("N");
        readonly ContractManager.ContractManager contracts = new ContractManager.ContractManager();
        readonly TableStorageHandler storage = new TableStorageHandler();

        /// <summary>
        /// Each call builds a separate controller with its own TestRequest; the page actions read
        /// SPHostUrl and SPAppToken from this URL's query string.
        /// </summary>
        static ContractsController Mvc(string url = "http://localhost/")
        {
            var controller = new ContractsController();
            controller.ControllerContext = new ControllerContext(new TestRequest(url), new RouteData(), controller);
            return controller;
        }

        /// <summary>The mail sent to the address, its soft line breaks undone.</summary>
        static string Mail(string to)
        {
            // Quoted-printable mail breaks long lines with a trailing "="; removing "=\r\n" and
            // "=\n" rejoins them so Contains can match text that spans a break. A null from
            // WaitFor becomes "", so a missing mail fails the assertion instead of throwing.
            return (MailSink.WaitFor(to) ?? "").Replace("=\r\n", "").Replace("=\n", "");
        }

        static object Data(ActionResult result)
        {
            // The cast throws if the action returned anything but a JsonResult, which fails the
            // test at that point.
            return ((JsonResult)result).Data;
        }

        /// <summary>A contract shared by Bea (a user of the account) with the reviewers named, each with the code that is the row key of their share.</summary>
        string Share(string autoUpdateStatus, out string contractID, params string[] reviewers)
        {
            // The sharer's address embeds the account, so it is unique to this test and the finish
            // and comment mails can be waited for on it.
            new AccountManager.AccountManager().AddUser(account, new UsersEntity { UserName = "Bea", EmailID = "bea@" + account + ".test", O365EmailID = "bea@" + account + ".test", UserType = "Account Owner", IsEnabled = "Yes", Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
            var record = new IContractsEntity();
            record.Add("ContractTitle", "Lease " + account);
            record.Add("ContractType", "NDA");
            record.Add("BusinessArea", "Sales");
            record.Add("ContractArea", "EMEA");
            record.Add("Status", "In Negotiation");
            record.Add("CreatedBy", "Bea");
            record.Add("ModifiedBy", "Bea");
            record.Add("Created", DateTime.UtcNow);
            contracts.CreateContract(account, record);
            // The contract ID is read from the record's RowKey only after CreateContract has
            // stored the record.
            contractID = record.RowKey;
            string collaborationID = "collab-" + account;
            // autoUpdateStatus is passed straight through; only the finishing test passes "Yes"
            // and expects the contract's own status to change.
            storage.InsertItem("ContractCollaboration", new ContractCollaboration { PartitionKey = account, RowKey = collaborationID, ContractID = contractID, Title = "External Review", Status = "In Progress", AutoUpdateStatus = autoUpdateStatus, CreatedBy = "Bea", Created = DateTime.UtcNow }, false);
            // A reviewer named "Hal" gets row key "code-Hal" and a lowercased address starting
            // "hal@"; the actions match reviewers by that code and address.
            foreach (string reviewer in reviewers)
                storage.InsertItem("ContractCollaborationUser", new ContractCollaborationUser { PartitionKey = account, RowKey = "code-" + reviewer, ContractCollaborationID = collaborationID, SendTo = reviewer, EmailID = reviewer.ToLower() + "@globex.test", Status = "In Progress" }, false);
            return collaborationID;
        }

        [Fact]
        public void AContractPagePutsTheSitesAccountAndItsCurrentUserInTheSession()
        {
            // A random host per run means the account lookup by HostURL can match only the account
            // added below.
            string host = "https://t" + Guid.NewGuid().ToString("N") + ".sharepoint.com/sites/contracts";
            var accounts = new AccountManager.AccountManager();
            accounts.AddAccount(new AccountsEntity { PartitionKey = account, RowKey = account, AccountName = "Acme", HostURL = host, ApiKey = "key-" + account, ClientID = TokenServiceStandIn.ClientId, ClientSecret = TokenServiceStandIn.ClientSecret, CurrentVersionDate = DateTime.UtcNow, Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
            accounts.AddUser(account, new UsersEntity { UserName = "Ann Lee", EmailID = "ann@contoso.com", O365EmailID = "ann@contoso.com", UserType = "Account Owner", IsEnabled = "Yes", Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
            // The context token carries the host, login name, mail and display name that the page
            // uses to resolve the current user.
            string token = TokenServiceStandIn.IssueContextToken(host, "localhost", "i:0#.f|membership|ann@contoso.com", "ann@contoso.com", "Ann Lee");

            var controller = Mvc("http://localhost/Contracts/ContractDetails?SPHostUrl=" + Uri.EscapeDataString(host) + "&SPAppToken=" + token);
            using (new WebRequestScope()) // under Mono, HttpUtility's encoding needs the request's configuration
                Assert.IsType<ViewResult>(controller.ContractDetails("c1"));
            var session = controller.Session;
            // UserName is the display name escaped twice: the space becomes %20, then its %
            // becomes %25, giving "Ann%2520Lee"; UserTitle holds only the first word of the name.
            Assert.Equal(new object[] { account, host, "key-" + account, "Ann%2520Lee", "Ann" }, new[] { session["AccountID"], session["SPHostUrl"], session["APIKey"], session["UserName"], session["UserTitle"] });
            // UserID is the row key of the stored user record, found again here by mail address.
            Assert.Equal(accounts.GetUserDetails(account, "", "ann@contoso.com", "").RowKey, session["UserID"]);

            // A site that no account has: the page opens with nothing in the session.
            var stranger = Mvc("http://localhost/Contracts/Shared?SPHostUrl=" + Uri.EscapeDataString("https://nobody.sharepoint.com"));
            // An unknown host still renders the view rather than failing.
            Assert.IsType<ViewResult>(stranger.Shared("c1"));
            Assert.Null(stranger.Session["AccountID"]);
        }

        [Fact]
        public void LinkPageHandsTheAccountOfTheEncryptedLinkAndItsApiKey()
        {
            var accounts = new AccountManager.AccountManager();
            accounts.AddAccount(new AccountsEntity { PartitionKey = account, RowKey = account, AccountName = "Acme", HostURL = "https://t" + account + ".sharepoint.com/sites/contracts", ClientID = TokenServiceStandIn.ClientId, ClientSecret = TokenServiceStandIn.ClientSecret, ApiKey = "key-" + account, CurrentVersionDate = DateTime.UtcNow, Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
            // The plaintext joins a contract id and the account with "~"; Link must echo the link
            // id unchanged and return the account and that account's API key.
            string id = accounts.Encrypt("contract-1~" + account);
            var view = (ViewResult)Mvc().Link(id);
            Assert.Equal(new object[] { id, account, "key-" + account }, new[] { view.ViewBag.LinkID, view.ViewBag.AccountID, view.ViewBag.APIKey });
        }

        [Fact]
        public void CollaborationIsAnsweredOrSaysWhyNot()
        {
            string contractID;
            string collaborationID = Share("", out contractID, "Gil");
            // The action answers a JSON string, so the test deserializes it to reach ContractID.
            var found = (JsonResult)Mvc().GetContractCollaboration(account, collaborationID);
            Assert.Equal(contractID, JsonConvert.DeserializeObject<ContractCollaboration>((string)found.Data).ContractID);
            Assert.Equal(JsonRequestBehavior.AllowGet, found.JsonRequestBehavior); // MVC refuses a DenyGet answer to a GET
            // The literal "{accountid}" placeholder is rejected as an invalid account, while a
            // valid account with an unknown collaboration gives "No contract found".
            Assert.Equal("Invalid account id", Data(Mvc().GetContractCollaboration("{accountid}", collaborationID)));
            Assert.Equal("No contract found", Data(Mvc().GetContractCollaboration(account, "none")));
        }

        [Fact]
        public void CollaborationUserIsFoundByEmailAndCodeTogether()
        {
            string contractID;
            Share("", out contractID, "Gil");
            // Both the address and the code must match one row; the right code with another
            // address finds nothing.
            Assert.Equal("Gil", ((ContractCollaborationUser)Data(Mvc().GetContractCollaborationUser(account, "gil@globex.test", "code-Gil"))).SendTo);
            Assert.Equal("No contract found", Data(Mvc().GetContractCollaborationUser(account, "eve@globex.test", "code-Gil")));
        }

        [Fact]
        public void CollaborationLinkIsTheSharedPageOfTheNamedReviewer()
        {
            string contractID;
            string collaborationID = Share("", out contractID, "Gil", "Hal");
            // The link is built from the reviewer's address and code; a name with no share row
            // returns "", and an unknown collaboration returns "No contract found".
            Assert.Equal("http://127.0.0.1:8080/Contracts/Shared?AccountID=" + account + "&ContractID=" + contractID + "&UserName=hal@globex.test&Code=code-Hal",
                Data(Mvc().GetContractCollaborationLink(account, collaborationID, "Hal", contractID)));
            Assert.Equal("", Data(Mvc().GetContractCollaborationLink(account, collaborationID, "Eve", contractID)));
            Assert.Equal("No contract found", Data(Mvc().GetContractCollaborationLink(account, "none", "Hal", contractID)));
        }

        [Fact]
        public void CommentsComeWithTheOpeningOneFirstThenNewestFirst()
        {
            DateTime start = DateTime.UtcNow.AddHours(-1);
            // Rows are inserted at minutes 10, 0, 20 so the order cannot come from insertion.
            // Minute 0 is the earliest and comes first; the rest follow newest first, giving 0,
            // 20, 10.
            foreach (int minute in new[] { 10, 0, 20 })
                storage.InsertItem("ContractCollaborationComment", new ContractCollaborationComment { PartitionKey = account, RowKey = "c" + minute, ContractCollaborationID = "collab", Comment = "at " + minute, PostDate = start.AddMinutes(minute) }, false);
            var comments = JsonConvert.DeserializeObject<ContractCollaborationComment[]>((string)Data(Mvc().GetContractCollaborationComment(account, "collab")));
            Assert.Equal(new[] { "at 0", "at 20", "at 10" }, comments.Select(c => c.Comment));
            // A collaboration that nobody has commented on yet answers an empty list.
            Assert.Equal("[]", Data(Mvc().GetContractCollaborationComment(account, "quiet")));
        }

        [Fact]
        public void ExternalCommentIsStoredAndMailedToTheSharer()
        {
            // The alert row for this event supplies the mail title and body, with {User}, {Item
            // Title} and {Comment} filled in.
            storage.InsertItem("Alerts", new AlertsEntity { PartitionKey = account, RowKey = "a", EventName = "New Comment to Task by External User", AlertTitle = "{User} commented {Item Title}", AlertText = "<p>{User} says {Comment}</p>" }, false);
            string contractID;
            string collaborationID = Share("", out contractID, "Gil");
            using (new WebRequestScope()) // the comment is HTML-encoded into the mail: under Mono, HttpUtility's encoding needs the request's configuration
                Assert.Equal("Send for Sharing", Data(Mvc().PostShareComment(account, new ContractCollaborationComment { ContractCollaborationID = collaborationID, Comment = "Clause <b>4</b> " + account, PostBy = "Gil" })));
            Assert.Equal("Clause <b>4</b> " + account, contracts.GetContractCollaborationComment(account, collaborationID).Single().Comment);
            // The comment is stored exactly as posted but appears HTML-encoded in the mail body.
            Assert.Contains("Gil says Clause &lt;b&gt;4&lt;/b&gt; " + account, Mail("bea@" + account + ".test"));
        }

        [Fact]
        public void LastReviewerToFinishCompletesTheShareAndMovesTheContractOn()
        {
            storage.InsertItem("Alerts", new AlertsEntity { PartitionKey = account, RowKey = "a", EventName = "External Share Finish", AlertTitle = "{Item Title} reviewed", AlertText = "<p>Reviewed by {Participants}</p>" }, false);
            string contractID;
            string collaborationID = Share("Yes", out contractID, "Gil", "Hal");
            // These delegates re-read storage on every call, so each check sees the state left by
            // the action just before it.
            Func<string> share = () => contracts.GetContractCollaborationDetail(account, collaborationID).Status;
            Func<string> contract = () => contracts.GetContractDetails(account, "", contractID, "", "").Status;

            Assert.Equal("Send for Sharing", Data(Mvc().ShareContractCompleteByUser(account, "gil@globex.test", "code-Gil")));
            // With one reviewer still open, both the share and the contract keep their starting
            // statuses.
            Assert.Equal(new[] { "In Progress", "In Negotiation" }, new[] { share(), contract() });
            // A code belonging to another reviewer does not match this address, so the action
            // reports failure.
            Assert.Equal("Sending Contract for Sharing Failed", Data(Mvc().ShareContractCompleteByUser(account, "gil@globex.test", "code-Hal")));

            Assert.Equal("Send for Sharing", Data(Mvc().ShareContractCompleteByUser(account, "hal@globex.test", "code-Hal")));
            // Once the last reviewer finishes, the share becomes "Complete". Because
            // AutoUpdateStatus is "Yes", the contract also moves to "Negotiation Complete".
            Assert.Equal(new[] { "Complete", "Negotiation Complete" }, new[] { share(), contract() });
            // {Participants} expands to the reviewers' names joined by "; ".
            Assert.Contains("Reviewed by Gil; Hal", Mail("bea@" + account + ".test"));
        }
    }
}
