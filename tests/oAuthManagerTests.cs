/*
 * Checks oAuthManager's work on a SharePoint site. The constructor provisions a fresh account for
 * each test and keeps its site address, so tests do not share lists, users or tokens. Tests create
 * libraries, upload through a helper, then read results back through ClientContext with Load and
 * ExecuteQuery. They cover library setup, file metadata, Word change tracking, tagging,
 * permissions, moving and copying, per-account users and tokens, and calls that give "", null or
 * an empty list on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.IdentityModel.S2S.Protocols.OAuth2;
using Microsoft.SharePoint.Client;
using Xunit;
using OAuth = Cyvivik.eContracts365.oAuthManager.oAuthManager;
using ListItem = Microsoft.SharePoint.Client.ListItem;

namespace Cyvivik.eContracts365.Tests
{
    /// <summary>
    /// oAuthManager's jobs on the customer's SharePoint site (the in-memory stand-in): each test has an account of its
    /// own, whose Accounts row points at a site of its own.
    /// </summary>
    public class oAuthManagerTests
    {
        /// <summary>
        /// The library title that both the helper's upload path and the tests' lookups use.
        /// </summary>
        private const string Library = "Contract Documents";

        private readonly string account = Guid.NewGuid().ToString("N");
        /// <summary>
        /// The site address stored in the account's row; set once in the constructor.
        /// </summary>
        private readonly string host;

        public oAuthManagerTests()
        {
            host = TestSite.Provision(account);
        }

        /// <summary>
        /// Loads the list by title and runs the query, so its properties can be read once this
        /// returns.
        /// </summary>
        private List SiteList(ClientContext context, string title)
        {
            List list = context.Web.Lists.GetByTitle(title);
            context.Load(list);
            context.ExecuteQuery();
            return list;
        }

        /// <summary>
        /// An empty constructor token means the account's stored refresh token is used. The upload
        /// path is "/Contract Documents/&lt;folder&gt;/&lt;name&gt;", and the call returns the
        /// file's URL, or "" when the upload fails.
        /// </summary>
        private string Upload(string folder, string name, byte[] bytes, DocumentEntity doc)
        {
            using (var stream = new MemoryStream(bytes))
                return new OAuth("").UploadDocumentInO365(account, "", "/" + Library + "/", folder, name, stream, doc);
        }

        [Fact]
        public void CreateDocLibraryProvisionsTheLibraryOnce()
        {
            var oauth = new OAuth("");
            // "All" versions, checkout "Yes" and security "Edit" are the settings checked below as
            // minor versions, forced checkout and unique role assignments.
            var area = new BusinessAreasEntity { DocVersion = "All", DocCheckout = "Yes", DocSecurity = "Edit" };
            Assert.Equal(Library, oauth.CreateDocLibrary(account, Library, "Documents of contracts", area));

            using (var context = new ClientContext(host))
            {
                List library = SiteList(context, Library);
                Assert.True(library.EnableMinorVersions && library.ForceCheckout && library.HasUniqueRoleAssignments);
                Assert.Equal(DraftVisibilityType.Author, library.DraftVersionVisibility);
                var fields = context.LoadQuery(library.Fields);
                context.ExecuteQuery();
                Assert.Equal("Document Name", fields.Single(f => f.InternalName == "LinkFilename").Title);
                // The six custom fields must all be present; other fields may exist too.
                Assert.Subset(new HashSet<string>(fields.Select(f => f.InternalName)), new HashSet<string> { "ContractId", "DocumentId", "Link", "Finalized", "DocumentStatus", "CreationMode" });
                context.Load(library.EventReceivers);
                context.ExecuteQuery();
                // Six event receivers are attached to the library.
                Assert.Equal(6, library.EventReceivers.Count);
            }

            // A list of that title is there already: it is left as it is, and the answer is empty.
            Assert.Equal("", oauth.CreateDocLibrary(account, Library, "again", null));
        }

        [Fact]
        public void UploadedFileReadsBackWithItsMetadata()
        {
            var oauth = new OAuth("");
            oauth.CreateDocLibrary(account, Library, "", null);
            // IsFinalized "Yes" should appear as the Finalized column and as the Doc_final icon in
            // FinalizedLink.
            var doc = new DocumentEntity { PartitionKey = account, RowKey = Guid.NewGuid().ToString("N"), IsFinalized = "Yes", DocumentStatus = "Draft" };
            byte[] bytes = Encoding.UTF8.GetBytes("terms and conditions");

            string url = Upload("Acme/2024", "terms.txt", bytes, doc);
            // The nested folders "Acme/2024" are created as needed; the URL is the host, the
            // library and the path.
            Assert.Equal(host + "/" + Library + "/Acme/2024/terms.txt", url);
            Assert.Equal(bytes, oauth.GetDocumentInByte(account, url));

            // The item is found by its DocumentId field, which holds the entity's RowKey.
            ListItem item = oauth.GetListItemsByDocumentId(account, Library, doc.RowKey).Single();
            // FileRef is server-relative, so it starts with the site path rather than the host.
            Assert.Equal("/sites/contracts/" + Library + "/Acme/2024/terms.txt", item["FileRef"]);
            Assert.Equal("Yes", item["Finalized"]);
            Assert.Equal("Draft", item["DocumentStatus"]);
            Assert.EndsWith("/Content/Images/link_yellow.png", ((FieldUrlValue)item["Link"]).Url);
            Assert.EndsWith("/Content/Images/Doc_final.png", ((FieldUrlValue)item["FinalizedLink"]).Url);
        }

        [Fact]
        public void UploadedWordDocumentTracksChanges()
        {
            new OAuth("").CreateDocLibrary(account, Library, "", null);
            byte[] docx;
            using (var ms = new MemoryStream())
            {
                // A minimal Word package holding one paragraph.
                using (var word = WordprocessingDocument.Create(ms, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                {
                    word.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("clause")))));
                }
                // The inner using disposes the document first, which writes the package into the
                // stream before ToArray copies it.
                docx = ms.ToArray();
            }

            string url = Upload("", "contract.docx", docx, new DocumentEntity { RowKey = Guid.NewGuid().ToString("N") });
            using (var stored = new MemoryStream(new OAuth("").GetDocumentInByte(account, url)))
            using (var word = WordprocessingDocument.Open(stored, false))
            {
                // The file read back has a settings part with TrackRevisions, so change tracking
                // was switched on during the upload.
                Assert.NotNull(word.MainDocumentPart.DocumentSettingsPart.Settings.GetFirstChild<TrackRevisions>());
            }
        }

        [Fact]
        public void TaggedItemGivesItsContract()
        {
            var oauth = new OAuth("");
            oauth.CreateDocLibrary(account, Library, "", null);
            var doc = new DocumentEntity { RowKey = Guid.NewGuid().ToString("N") };
            Upload("Acme", "nda.pdf", new byte[] { 1, 2, 3 }, doc);
            ListItem item = oauth.GetListItemsByDocumentId(account, Library, doc.RowKey).Single();
            string listId;
            // The tagging and lookup calls take the list's GUID, not its title.
            using (var context = new ClientContext(host)) listId = SiteList(context, Library).Id.ToString();

            // Before tagging, the answer is "<account>~<ApiKey>~" with an empty contract part;
            // "key" is the ApiKey that Provision stored.
            Assert.Equal(account + "~key~", oauth.GetContractIDFromOffice365(host, listId, item.Id.ToString()));
            Assert.True(oauth.TagDocumentWithContract(account, "C-17", listId, item.Id.ToString()));
            Assert.Equal(account + "~key~C-17", oauth.GetContractIDFromOffice365(host, listId, item.Id.ToString()));
        }

        [Fact]
        public void UserPermissionOnLibraryIsGrantedThenChanged()
        {
            var oauth = new OAuth("");
            oauth.CreateDocLibrary(account, Library, "", null);
            oauth.CreateDocLibrary(account, "Templates", "", null);
            using (var context = new ClientContext(host))
            {
                // Adds Bob to the site's users, so the lookup by login name below finds him.
                context.Load(context.Web.EnsureUser("bob@contoso.com"));
                context.ExecuteQuery();
            }

            Func<string, string[]> rolesOfBob = title =>
            {
                using (var context = new ClientContext(host))
                {
                    User bob = context.Web.SiteUsers.GetByLoginName("i:0#.f|membership|bob@contoso.com");
                    var bindings = SiteList(context, title).RoleAssignments.GetByPrincipal(bob).RoleDefinitionBindings;
                    context.Load(bindings);
                    // If Bob has no role assignment on the list, the query throws ServerException
                    // and the lambda returns no roles.
                    try { context.ExecuteQuery(); }
                    catch (ServerException) { return new string[0]; }
                    return bindings.Select(b => b.Name).ToArray();
                }
            };

            // Only the named library gets the role; "Templates" keeps no assignment for Bob.
            oauth.AddUserPermissionToDocLibrary(account, new List<string> { Library }, "bob@contoso.com", PermissionType.Contribute);
            Assert.Equal(new[] { "Contribute" }, rolesOfBob(Library));
            Assert.Empty(rolesOfBob("Templates"));

            // A second grant replaces Bob's role on the library rather than adding to it.
            oauth.AddUserPermissionToDocLibrary(account, new List<string> { Library }, "bob@contoso.com", PermissionType.FullControl);
            Assert.Equal(new[] { "Full Control" }, rolesOfBob(Library));
        }

        [Fact]
        public void DocumentRolesAreGivenOnAnInheritingFileAndPastAnUnknownLogin()
        {
            var oauth = new OAuth("");
            oauth.CreateDocLibrary(account, Library, "", null);
            string first = Upload("Acme", "a.txt", new byte[] { 1 }, new DocumentEntity { RowKey = "d1" });
            string second = Upload("Acme", "b.txt", new byte[] { 2 }, new DocumentEntity { RowKey = "d2" });

            // The file still inherits its roles from the library.
            oauth.UpdateUntaggedDocumentPermission(account, new[] { first }, new[] { "bob@contoso.com" });
            // Bob gets Full Control on the file itself, even though the file had no roles of its
            // own.
            Assert.Equal(new[] { "Full Control" }, TestSite.RolesOn(host, first, "bob@contoso.com"));

            // The site knows no "contoso\ghost": the users after it still get their roles.
            oauth.UpdateDocumentPermissionAndMetadata(account, "", second, "contoso\\ghost;bob@contoso.com", "", "carol@contoso.com");
            // The full-control list is semicolon-separated. Carol, in the read argument, gets
            // "Read".
            Assert.Equal(new[] { "Full Control" }, TestSite.RolesOn(host, second, "bob@contoso.com"));
            Assert.Equal(new[] { "Read" }, TestSite.RolesOn(host, second, "carol@contoso.com"));
        }

        [Fact]
        public void DocumentMovesIntoNestedFolders()
        {
            var oauth = new OAuth("");
            oauth.CreateDocLibrary(account, Library, "", null);
            string url = Upload("Acme", "a.txt", new byte[] { 1 }, new DocumentEntity { RowKey = "d1" });
            // The target is three folders deep, none of which exist yet. The target URL travels in
            // FullControllPermission.
            string target = host + "/" + Library + "/Acme/East/2024/a.txt";
            oauth.MoveDocumentOnContractAreaChange(account, new List<DocPermissionUpdate> { new DocPermissionUpdate { DocumentURL = url, FullControllPermission = target } });
            Assert.Equal(new byte[] { 1 }, oauth.GetDocumentInByte(account, target));
        }

        [Fact]
        public void DocumentIsCopiedWithMetadataIntoAFolderNotYetThere()
        {
            var oauth = new OAuth("");
            oauth.CreateDocLibrary(account, Library, "", null);
            string url = Upload("Acme", "a.txt", new byte[] { 1 }, new DocumentEntity { RowKey = "d1" });
            string target = host + "/" + Library + "/Beta/a.txt";
            // The "Beta" folder does not exist before the copy.
            Assert.True(oauth.CopyDocumentAndMetadataInO365(account, url, target));
            Assert.Equal(new byte[] { 1 }, oauth.GetDocumentInByte(account, target));
        }

        [Fact]
        public void SiteUsersOfASecondAccountComeFromItsOwnSite()
        {
            string other = Guid.NewGuid().ToString("N");
            // A second account with its own site; Bob is added only to that site.
            string otherHost = TestSite.Provision(other);
            using (var context = new ClientContext(otherHost))
            {
                context.Load(context.Web.EnsureUser("bob@contoso.com"));
                context.ExecuteQuery();
            }

            var oauth = new OAuth("");
            // The call returns a task; Result waits for it. Each account's users come from its own
            // site.
            Assert.DoesNotContain("bob@contoso.com", oauth.GetAllSiteUsersFromO365(account).Result.Select(u => u.EmailID));
            Assert.Contains("bob@contoso.com", oauth.GetAllSiteUsersFromO365(other).Result.Select(u => u.EmailID));
        }

        [Fact]
        public void AnotherAccountsCallGetsItsOwnTokenNotTheFirstOnes()
        {
            string other = Guid.NewGuid().ToString("N");
            TestSite.Provision(other);
            new OAuth("").CreateDocLibrary(account, Library, "", null);
            new OAuth("").CreateDocLibrary(other, Library, "", null);

            // One manager, used for one account and then for another.
            var oauth = new OAuth("");
            // Both calls succeed only if the second one used the other account's token for the
            // other site.
            Assert.True(oauth.CreateFolderInO365JqTree(account, Library, "Acme"));
            Assert.True(oauth.CreateFolderInO365JqTree(other, Library, "Acme"));
        }

        [Fact]
        public void CredentialsAndResourceSetByAnotherRequestDoNotReachThisOne()
        {
            // Set on the test thread before the other thread runs.
            TokenHelper.ClientId = TokenServiceStandIn.ClientId;
            TokenHelper.ClientSecret = TokenServiceStandIn.ClientSecret;
            AuthenticationHelper.ResourceUrl = "https://graph.windows.net";
            // Another account's request, on a thread of its own, sets its registration (and another Graph) in the meantime.
            var request = new Thread(() =>
            {
                TokenHelper.ClientId = Guid.NewGuid().ToString();
                TokenHelper.ClientSecret = Convert.ToBase64String(new byte[32]);
                AuthenticationHelper.ResourceUrl = "https://graph.microsoft.com";
            });
            // SuppressFlow starts the thread without this thread's execution context, so it runs
            // like an unrelated request.
            using (ExecutionContext.SuppressFlow()) request.Start();
            request.Join();

            Uri site = new Uri(host);
            string refresh = TokenServiceStandIn.IssueRefreshToken(host, "i:0#.f|membership|ann@contoso.com");
            // A fresh refresh token for Ann on this site. The access token is granted only if the
            // credentials seen here are still the ones set on this thread.
            Assert.NotEmpty(TokenHelper.GetAccessToken(refresh, TokenHelper.SharePointPrincipal, site.Authority, TokenHelper.GetRealmFromTargetUrl(site)).AccessToken);
            // The resource URL set on the other thread does not replace the one set here.
            Assert.Equal("https://graph.windows.net", AuthenticationHelper.ResourceUrl);
        }

        [Fact]
        public void SiteUsersNotYetRegisteredAreOffered()
        {
            // Ann is already registered in the Users table for this account.
            new TableStorageHandler().InsertItem("Users", new UsersEntity { PartitionKey = account, RowKey = "1", UserName = "Ann", O365EmailID = "Ann@Contoso.com" }, false);
            using (var context = new ClientContext(host))
            {
                context.Load(context.Web.EnsureUser("bob@contoso.com"));
                context.ExecuteQuery();
            }

            // Only Bob, added to the site but absent from the Users table, is offered.
            var offered = new OAuth("").GetUsersFromO365(account).Result;
            Assert.Equal(new[] { "bob@contoso.com" }, offered.Select(u => u.EmailID));
        }

        [Fact]
        public void MissingListFileOrRefusedTokenGivesNoResult()
        {
            var oauth = new OAuth("");
            // A library that does not exist gives an empty list.
            Assert.Empty(oauth.GetListItemsByDocumentId(account, "No Such Library", "d1"));
            // No library has been created yet, so the upload fails and gives "".
            Assert.Equal("", Upload("Acme", "a.txt", new byte[] { 1 }, new DocumentEntity()));

            // A token given to the constructor is used before the account's: the token service refuses this one.
            Assert.Equal("", new OAuth("not-a-refresh-token").CreateDocLibrary(account, Library, "", null));

            // Without the refused constructor token, the account's own token creates the library
            // and its title is returned.
            Assert.Equal(Library, oauth.CreateDocLibrary(account, Library, "", null));
            // A file that does not exist gives null.
            Assert.Null(oauth.GetDocumentInByte(account, host + "/" + Library + "/missing.txt"));
        }
    }
}
