/*
 * Runs DocumentsController actions as MVC would and checks what each leaves behind: table rows,
 * blobs, SharePoint library items, queue messages and mails caught by a local SMTP drop folder.
 * Each test instance gets its own account id, provisions a site for it and adds a contract owner,
 * so rows, messages and mails can be told apart by that id. Arrange steps call DocumentManager,
 * ContractManager and oAuthManager directly, and the controller is then run in a TestRequest whose
 * form, files, body, query and session the action reads. Messages drains queues and Mail polls the
 * drop folder, so both must run after the action under test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using System.Web.Routing;
using System.Xml.Linq;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.DocumentManager.com.echosign.secure;
using Cyvivik.eContracts365.SPWeb.Controllers;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.IdentityModel.S2S.Protocols.OAuth2;
using Microsoft.SharePoint.Client;
using Microsoft.WindowsAzure.Storage.Queue;
using Xunit;
using DocManager = Cyvivik.eContracts365.DocumentManager.DocumentManager;
using OAuth = Cyvivik.eContracts365.oAuthManager.oAuthManager;

namespace Cyvivik.eContracts365.Tests
{
    /// <summary>
    /// DocumentsController's jobs, called as MVC calls them: each test has an account of its own whose Accounts row
    /// points at a SharePoint site (the in-memory stand-in) of its own; Ann is its user.
    /// </summary>
    public class DocumentsControllerTests
    {
        /// <summary>
        /// Library title used both to create the SharePoint library and to build upload paths of
        /// the form "/Contract Documents/".
        /// </summary>
        private const string Library = "Contract Documents";

        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets a fresh 32-hex-digit
        /// id; Messages and Mail pick out this test's traffic by looking for it inside message
        /// bodies and mail addresses.
        /// </summary>
        private readonly string account = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Site URL returned for the account; tests use it to open a ClientContext and to cut the
        /// site prefix off document URLs.
        /// </summary>
        private readonly string host;
        /// <summary>
        /// The collaborator's address contains the account id, so a mail found for it can only come
        /// from this test.
        /// </summary>
        private readonly string bob;
        private readonly DocManager manager = new DocManager();
        /// <summary>
        /// Used for direct inserts into Alerts, Features and similar tables, and as the source of
        /// the storage account that Messages reads queues from.
        /// </summary>
        private readonly TableStorageHandler table = new TableStorageHandler();

        /// <summary>The mails are HTML-encoded with HttpUtility, which needs System.Web's configuration started (see WebRequestScope).</summary>
        static DocumentsControllerTests()
        {
            // Only the side effect is needed, so the scope is disposed at once; a static
            // constructor runs this one time, before the first test.
            new WebRequestScope().Dispose();
        }

        public DocumentsControllerTests()
        {
            // Provisioning runs before any arrange step, because each later step that reaches the
            // library works through this account's site.
            host = TestSite.Provision(account);
            bob = "bob." + account + "@partner.test";
            // The EmailID containing the account id is the address initiator mails are later
            // matched on, and O365EmailID is the address the DocuSign test lists as a signer.
            new AccountManager.AccountManager().AddUser(account, new UsersEntity { UserName = "Ann", EmailID = "ann." + account + "@contoso.test", O365EmailID = "ann@contoso.com", UserType = "Global Contract Owner", IsEnabled = "Yes", Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
        }

        /// <summary>The controller in the given request (a GET of its own with a new session when none).</summary>
        private static DocumentsController Mvc(TestRequest request = null)
        {
            var controller = new DocumentsController();
            // Actions read Form, Files, Session, query string and InputStream through this
            // context; the RouteData is empty because no action here depends on route values.
            controller.ControllerContext = new ControllerContext(request ?? new TestRequest("http://localhost/"), new RouteData(), controller);
            return controller;
        }

        private static object Data(ActionResult result)
        {
            // The cast throws when an action returns anything but JSON, so a wrong result type
            // fails the test here.
            return ((JsonResult)result).Data;
        }

        private static object Field(ActionResult result, string name)
        {
            object data = Data(result);
            // JSON payloads are anonymous objects, so the property is read by reflection; an
            // unknown name yields a null PropertyInfo and the call throws.
            return data.GetType().GetProperty(name).GetValue(data);
        }

        /// <summary>
        /// This account's messages on the queue (documentupload, documentautomation, signeddocument: no other test reads
        /// these), taken off it. The queue is gone through once (a message read stays hidden for the pass, which ends when
        /// the queue is empty or shows a message again); as in ContractManagerTests, messages left there over ten minutes
        /// ago are taken off too, since nothing but the tests reads these queues here.
        /// </summary>
        private List<string> Messages(string queueName)
        {
            // The queue name is the only input; a missing queue is not created here.
            CloudQueue queue = table.GetCloudStorageAccount().CreateCloudQueueClient().GetQueueReference(queueName);
            var mine = new List<string>();
            var seen = new HashSet<string>();
            // again means "stop": the pass ends on an empty batch or when a message id comes round
            // a second time. Example: the first batch returns 3 new messages, so again stays
            // false; the next call sees none, because all 3 are hidden for 30 seconds, and the
            // loop ends.
            for (bool again = false; !again;)
            {
                // 32 is the largest batch the queue service returns, and the 30-second hide keeps
                // a message read in this pass from showing up again before the pass ends.
                List<CloudQueueMessage> batch = queue.GetMessages(32, TimeSpan.FromSeconds(30)).ToList();
                again = batch.Count == 0;
                foreach (CloudQueueMessage message in batch)
                {
                    // HashSet.Add returns false for an id already seen, meaning the hide time ran
                    // out and the queue has been gone through once.
                    again |= !seen.Add(message.Id);
                    // Matching is a plain substring test on the body, so any message naming this
                    // account anywhere counts as this test's.
                    bool isMine = message.AsString.Contains(account);
                    if (isMine)
                        mine.Add(message.AsString);
                    // Messages of other tests that are under ten minutes old are not deleted; they
                    // reappear for their own test once the 30-second hide ends.
                    if (isMine || message.InsertionTime < DateTimeOffset.UtcNow.AddMinutes(-10))
                        queue.DeleteMessage(message);
                }
            }
            // Order follows the queue's delivery, and tests that expect one message compare the
            // list with a one-element array.
            return mine;
        }

        /// <summary>The first mail that the local SMTP sink received holding all the texts, read as text (quoted-printable undone).</summary>
        private static string Mail(params string[] texts)
        {
            // Polls up to 50 times with 100 ms pauses, so a mail must land within about five
            // seconds; otherwise null is returned and Assert.NotNull fails.
            for (int i = 0; i < 50; i++)
            {
                foreach (string file in Directory.GetFiles("/var/lib/econtracts365/mail"))
                {
                    // The inner replace unfolds header lines (a newline plus indentation becomes
                    // one space) and drops quoted-printable soft breaks ("=" at line end); the
                    // outer one turns each =XX hex pair into one char, so "=3D" becomes "=". Each
                    // pair becomes a separate char, so this matches ASCII text only.
                    string mail = Regex.Replace(Regex.Replace(System.IO.File.ReadAllText(file), "\r?\n[ \t]+|=\r?\n", m => m.Value.StartsWith("=") ? "" : " "),
                                                "=([0-9A-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
                    // Every text must occur in the same file, so a mail to the right address with
                    // other content is skipped.
                    if (texts.All(mail.Contains))
                        return mail;
                }
                System.Threading.Thread.Sleep(100);
            }
            return null;
        }

        private void AddAlert(string eventName, string title, string text)
        {
            // The row is keyed by the account, so only this test's controller calls find it;
            // EventName selects which mail the template serves, and the braced fields are
            // placeholders filled when the mail is sent.
            table.InsertItem("Alerts", new AlertsEntity { PartitionKey = account, RowKey = Guid.NewGuid().ToString("N"), EventName = eventName, AlertTitle = title, AlertText = text, Active = true }, false);
        }

        /// <summary>The file goes to the site's library, its record to the account's documents.</summary>
        private DocumentEntity StoreDocument(string name, string text, string contractID = "c1")
        {
            // Built with an empty string; every call below passes the account, which selects the
            // site.
            var oauth = new OAuth("");
            // Runs on every call, so a test can store several documents; the library exists before
            // the upload into it.
            oauth.CreateDocLibrary(account, Library, "", null);
            var doc = new DocumentEntity { ContractID = contractID, DocumentName = name, CreatedBy = "Ann", DocumentStatus = "Draft" };
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(text)))
                doc.DocumentUrl = oauth.UploadDocumentInO365(account, contractID, "/" + Library + "/", "", name, stream, new DocumentEntity { RowKey = Guid.NewGuid().ToString("N") });
            // contractID defaults to "c1", the contract that the ContractCollaboration row and the
            // folder-replacement test refer to.
            manager.UploadContractDocument(account, doc);
            return doc;
        }

        /// <summary>The contract "Office lease" (its id).</summary>
        private string CreateContract()
        {
            // The entity is filled like a dictionary of column names; the title "Office lease" is
            // what the decline mail is later checked for.
            var contract = new IContractsEntity();
            contract.Add("ContractTitle", "Office lease");
            contract.Add("ContractType", "Lease");
            contract.Add("BusinessArea", "Sales");
            contract.Add("ContractArea", "EMEA");
            contract.Add("CreatedBy", "Ann");
            contract.Add("ModifiedBy", "Ann");
            contract.Add("Created", DateTime.UtcNow);
            new ContractManager.ContractManager().CreateContract(account, contract);
            // The key is read after CreateContract, which gives the entity its RowKey.
            return contract.RowKey;
        }

        private ContractsEntity Contract(string id)
        {
            // Only the account and the contract id are given; the other arguments are left empty.
            return new ContractManager.ContractManager().GetContractDetails(account, "", id, "", "");
        }

        /// <summary>A request whose body is the text (a service's call-back).</summary>
        private static TestRequest Body(string text)
        {
            // The body is replaced with the text, so call-back actions that read the raw request
            // stream see exactly this text.
            var request = new TestRequest("http://localhost/", "POST");
            ((RequestData)request.Request).Body = new MemoryStream(Encoding.UTF8.GetBytes(text));
            return request;
        }

        /// <summary>The document shared with Bob by Ann: the share and Bob's entry in it.</summary>
        private Tuple<DocumentCollaboration, DocumentCollaborationUser> Share(DocumentEntity doc)
        {
            // The External Share alert is added before sending, so the share mail has a template
            // to fill.
            AddAlert("External Share", "{Item Title} shared by {Shared By}", "<p>{Task URL}</p>");
            // The Hashtable maps the collaborator's address to a display name; Assert.True
            // requires the send to report success.
            Assert.True(manager.SendDocumentForCollaboration(account, doc.RowKey, "Ann", "please review", new Hashtable { { bob, "Bob" } }, new Hashtable(), "7", true, true, true, "No", true));
            // Single() also checks that sharing created exactly one share and one collaborator
            // entry for the document.
            DocumentCollaboration share = manager.GetAllDocumentCollaborationByDocumentID(account, doc.RowKey).Single();
            return Tuple.Create(share, manager.GetDocumentCollaborationUsers(account, share.RowKey).Single());
        }

        /// <summary>A request posting the form fields (name, value, name, value ...).</summary>
        private static TestRequest Post(string method, params string[] fields)
        {
            var request = new TestRequest("http://localhost/", method);
            // Fields go in pairs, so an odd count throws on the last name's missing value.
            for (int i = 0; i < fields.Length; i += 2)
                request.Request.Form[fields[i]] = fields[i + 1];
            return request;
        }

        private static string Text(Stream stream)
        {
            return new StreamReader(stream).ReadToEnd();
        }

        [Fact]
        public void DocumentUploadedInChunksIsStoredWholeAndQueuedForTheLibrary()
        {
            // IsDocumentExist "No" marks a new document, and the literal "undefined" refresh token
            // is what the queued message later shows as empty.
            var metadata = Post("POST", "AccountID", account, "ContractID", "c1", "ParentFoldertoPass", "f1", "CreatedBy", "Ann", "ModifiedBy", "Ann",
                                "DocumentType", "Lease", "DocumentStatus", "Draft", "RefreshToken", "undefined", "IsDocumentExist", "No");
            // The arguments give the chunk count, the name and the byte size, which matches the
            // chunks posted below: "hello " is 6 bytes and "world" 5, giving 11.
            Assert.Equal(true, Field(Mvc(metadata).SetMetadata(2, "lease.docx", 11, 0), "success"));
            Func<int, string, ActionResult> chunk = (id, text) =>
            {
                // Each chunk shares the metadata request's session, which is where SetMetadata
                // left the upload state that UploadChunk continues.
                var request = new TestRequest("http://localhost/", "POST", session: metadata.Session);
                ((PostedFiles)request.Request.Files).Add("Slice", "blob", Encoding.UTF8.GetBytes(text));
                return Mvc(request).UploadChunk(id, 0);
            };

            // Chunk 1 of 2 only appends, so the upload is not reported complete.
            Assert.Equal(false, Field(chunk(1, "hello "), "chunkUploadCompleted"));
            ActionResult done = chunk(2, "world");
            Assert.Equal(true, Field(done, "chunkUploadCompleted"));
            Assert.StartsWith("File uploaded successfully.", (string)Field(done, "statusMessage"));
            Assert.Equal(true, Field(done, "uploaded"));

            // The record is read back from storage by the key in the response, so the values below
            // are those actually saved.
            DocumentEntity stored = manager.GetDocumentDetails(account, ((DocumentEntity)Field(done, "document")).RowKey);
            Assert.Equal(new[] { "lease.docx", "c1", "f1", "Draft", "No" }, new[] { stored.DocumentName, stored.ContractID, stored.ParentFolderID, stored.DocumentStatus, stored.IsActive });
            // The blob name takes "_NV" and a 14-digit stamp before the extension, so two uploads
            // of "lease.docx" don't overwrite one another.
            Assert.Matches("/uploadcontractdocumenttoblob/lease_NV[0-9]{14}\\.docx$", stored.DocumentUrl);
            Assert.Equal("hello world", Text(new BlobStorageHandler().GetDocumentFromPath(stored.DocumentUrl)));
            // The folder path, refresh token and Office URL elements are empty for a new document
            // with an "undefined" token; IsOCRDoc is "No".
            Assert.Equal(new[] { "<Message><TenantID>" + account + "</TenantID><DocumentID>" + stored.RowKey + "</DocumentID><FolderDocumentPath></FolderDocumentPath><RefreshToken></RefreshToken><OfficeDocURl></OfficeDocURl><IsOCRDoc>No</IsOCRDoc><Document>CreateDocumentfromBlob</Document></Message>" },
                         Messages("documentupload"));

            // The upload is over: a further chunk finds no file started in the session.
            Assert.StartsWith("Failed to Upload file.", (string)Field(chunk(3, "!"), "message"));
        }

        [Fact]
        public void DocumentUploadedInChunksIsReadWithTheKeyButNotByItsPlainUrl()
        {
            var metadata = Post("POST", "AccountID", account, "ContractID", "c1", "ParentFoldertoPass", "f1", "CreatedBy", "Ann", "ModifiedBy", "Ann",
                                "DocumentType", "Lease", "DocumentStatus", "Draft", "RefreshToken", "undefined", "IsDocumentExist", "No");
            Mvc(metadata).SetMetadata(1, "lease.docx", 5, 0);
            var request = new TestRequest("http://localhost/", "POST", session: metadata.Session);
            ((PostedFiles)request.Request.Files).Add("Slice", "blob", Encoding.UTF8.GetBytes("hello"));
            // One 5-byte chunk matches SetMetadata(1, "lease.docx", 5, 0), so this single call
            // completes the upload.
            string url = ((DocumentEntity)Field(Mvc(request).UploadChunk(1, 0), "document")).DocumentUrl;
            // Drains this test's upload message, so it is not left on the queue.
            Messages("documentupload");

            Assert.Equal("hello", Text(new BlobStorageHandler().GetDocumentFromPath(url)));
            // The handler reads the blob, but reading the same URL with no credentials throws, so
            // the content is reached only through the storage key.
            Assert.Throws<Microsoft.WindowsAzure.Storage.StorageException>(() => new Microsoft.WindowsAzure.Storage.Blob.CloudBlockBlob(new Uri(url)).DownloadText());
        }

        [Fact]
        public void UploadForANewContractGoesToItsFolderAndAnUploadOfAnExistingDocumentReplacesIt()
        {
            // A new contract has no ContractID yet, so the title, business area and contract area
            // travel with the upload, and the parent folder is given as a path.
            var metadata = Post("POST", "AccountID", account, "ContractTitle", "Office lease", "ParentFoldertoPass", "Contract Documents/Office lease", "CreatedBy", "Ann", "ModifiedBy", "Ann",
                                "DocumentType", "Lease", "BusinessAreaName", "Sales", "ContractAreaName", "EMEA", "RefreshToken", "r", "IsDocumentExist", "No");
            // The trailing 1 matches the second argument of UploadChunk below; the 4 is the size
            // of "%PDF".
            Mvc(metadata).SetContractMetadata(1, "lease.pdf", 4, 1);
            var request = new TestRequest("http://localhost/", "POST", session: metadata.Session);
            ((PostedFiles)request.Request.Files).Add("Slice", "blob", Encoding.UTF8.GetBytes("%PDF"));
            DocumentEntity created = manager.GetDocumentDetails(account, ((DocumentEntity)Field(Mvc(request).UploadChunk(1, 1), "document")).RowKey);
            // The record carries the contract's names with an empty ContractID and the status
            // "New".
            Assert.Equal(new[] { "Office lease", "Sales", "EMEA", "", "New" }, new[] { created.ContractTitle, created.BusinessArea, created.ContractArea, created.ContractID, created.DocumentStatus });
            // The path posted as ParentFoldertoPass is queued with a leading and a trailing slash.
            Assert.Contains("<FolderDocumentPath>/Contract Documents/Office lease/</FolderDocumentPath>", Messages("documentupload").Single());

            DocumentEntity existing = StoreDocument("nda.docx", "v1");
            // Cuts the site prefix and the file name off the URL, leaving the folder: host +
            // "/A/B/nda.docx" gives "/A/B/".
            string folder = existing.DocumentUrl.Substring(host.Length, existing.DocumentUrl.Length - host.Length - "nda.docx".Length);
            // A folder record pointing at that folder; its returned id is what the replacing
            // upload names as its parent.
            string folderID = manager.UploadContractDocument(account, new DocumentEntity { ContractID = "c1", DocumentName = Library, IsFolder = "True", FolderUrl = folder });
            // IsDocumentExist "Yes" with a file of the same name in that folder turns the upload
            // into a replacement, made by a different user with a new status.
            metadata = Post("POST", "AccountID", account, "ContractID", "c1", "ParentFoldertoPass", folderID, "CreatedBy", "Bea", "ModifiedBy", "Bea",
                            "DocumentType", "NDA", "DocumentStatus", "Reviewed", "RefreshToken", "r", "IsDocumentExist", "Yes");
            Mvc(metadata).SetMetadata(1, "nda.docx", 2, 0);
            request = new TestRequest("http://localhost/", "POST", session: metadata.Session);
            ((PostedFiles)request.Request.Files).Add("Slice", "blob", Encoding.UTF8.GetBytes("v2"));
            Mvc(request).UploadChunk(1, 0);

            // Read under the existing key: the replacement updates the old record instead of
            // adding one.
            DocumentEntity replaced = manager.GetDocumentDetails(account, existing.RowKey);
            Assert.Equal(new[] { "Reviewed", "Bea", "No" }, new[] { replaced.DocumentStatus, replaced.ModifiedBy, replaced.IsActive });
            Assert.Equal("v2", Text(new BlobStorageHandler().GetDocumentFromPath(replaced.DocumentUrl)));
            // The old library URL goes out as OfficeDocURl, so the queue reader knows which
            // library file to overwrite.
            Assert.Contains("<OfficeDocURl>" + existing.DocumentUrl + "</OfficeDocURl>", Messages("documentupload").Single());
        }

        [Fact]
        public void TaggedLibraryItemGivesItsContract()
        {
            var oauth = new OAuth("");
            oauth.CreateDocLibrary(account, Library, "", null);
            // The RowKey given at upload is the id the list item is later found by.
            var doc = new DocumentEntity { RowKey = Guid.NewGuid().ToString("N") };
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes("%PDF")))
                oauth.UploadDocumentInO365(account, "", "/" + Library + "/", "", "nda.pdf", stream, doc);
            ListItem item = oauth.GetListItemsByDocumentId(account, Library, doc.RowKey).Single();
            string listId;
            // The list GUID is read over CSOM, because TagDocumentWithContract and
            // GetDocumentDetail take the list id, not its title.
            using (var context = new ClientContext(host))
            {
                List list = context.Web.Lists.GetByTitle(Library);
                context.Load(list);
                context.ExecuteQuery();
                listId = list.Id.ToString();
            }
            oauth.TagDocumentWithContract(account, "C-17", listId, item.Id.ToString());

            // The answer joins the account and the tagged contract id as account + "~key~" +
            // contract, here ending in "~key~C-17".
            Assert.Equal(account + "~key~C-17", Data(Mvc().GetDocumentDetail(host, listId, item.Id.ToString())));
            // A list id that names no list does not yield the tagged contract.
            Assert.NotEqual(account + "~key~C-17", Data(Mvc().GetDocumentDetail(host, "not a list id", item.Id.ToString())));
        }

        [Fact]
        public void SharedDocumentPageReadsTheShareItsUsersCommentsAndLink()
        {
            var shared = Share(StoreDocument("nda.txt", "nda"));
            DocumentCollaboration share = shared.Item1;
            DocumentCollaborationUser user = shared.Item2;
            var controller = Mvc();

            // The literal, unreplaced route placeholder is rejected before any lookup.
            Assert.Equal("Invalid account id", Data(controller.GetDocumentCollaboration("{accountid}", share.RowKey)));
            Assert.Equal("No document found", Data(controller.GetDocumentCollaboration(account, "none")));
            // The share comes back as a JSON string, so it is parsed to compare its DocumentID.
            Assert.Equal(share.DocumentID, Newtonsoft.Json.Linq.JObject.Parse((string)Data(controller.GetDocumentCollaboration(account, share.RowKey)))["DocumentID"]);
            // The collaborator entry is found by address and code; a wrong code gives the
            // not-found text below.
            Assert.Equal(user.RowKey, ((DocumentCollaborationUser)Data(controller.GetDocumentCollaborationUser(account, bob, user.Code))).RowKey);
            Assert.Equal("No document found", Data(controller.GetDocumentCollaborationUser(account, bob, "wrong code")));
            Assert.Equal(new[] { bob }, ((IEnumerable<DocumentCollaborationUser>)Data(controller.GetDocumentCollaborationUsers(account, share.RowKey))).Select(u => u.EmailID));
            // The link puts the collaborator's RowKey under Code and the share's DocumentID under
            // UserCode.
            Assert.Equal("http://127.0.0.1:8080/Documents/SharedDocument?AccountID=" + account + "&UserName=" + bob + "&Code=" + user.RowKey + "&UserCode=" + share.DocumentID,
                         Data(controller.GetDocumentCollaborationLink(account, share.RowKey, "Bob")));

            manager.CreateDocumentCollaborationComment(account, new DocumentCollaborationComment { DocumentCollaborationID = share.RowKey, Comment = "first look", PostBy = "Bob" });
            // Comments come back as a JSON string; the one just posted is first and the share's
            // own message, holding "please review", second.
            var comments = Newtonsoft.Json.JsonConvert.DeserializeObject<List<DocumentCollaborationComment>>((string)Data(controller.GetDocumentCollaborationComment(account, share.RowKey)));
            Assert.Equal("first look", comments[0].Comment);
            Assert.Contains("please review", comments[1].Comment);
        }

        [Fact]
        public void NewVersionUploadedByACollaboratorIsKeptForTheInitiator()
        {
            var shared = Share(StoreDocument("nda.txt", "nda"));
            // DocCode and Code both carry the collaborator's code, and IsDifferentFile "true"
            // marks the upload as a new file rather than the shared one.
            var request = Post("POST", "UserEmailID", bob, "Code", shared.Item2.Code, "UserName", "Bob", "Comment", "see 4.2", "DocCode", shared.Item2.Code, "IsDifferentFile", "true");
            ((PostedFiles)request.Request.Files).Add("file", "C:\\docs\\nda-bob.docx", Encoding.UTF8.GetBytes("nda v2"));

            // The action answers with these fixed texts on success and failure, not with a JSON
            // flag.
            Assert.Equal("Send for Signature", Data(Mvc(request).UploadNewVersionDocument(account, shared.Item1.RowKey)));

            DocumentCollaborationUser user = manager.GetDocumentCollaborationUser(account, bob, shared.Item2.Code);
            // The directory is stripped from the posted name and ids are added:
            // "C:\docs\nda-bob.docx" becomes "nda-bob_" + account + "_" + document id + "_" +
            // entry key + "_NV" + 14 digits + ".docx".
            Assert.Matches("^nda-bob_" + account + "_" + shared.Item1.DocumentID + "_" + user.RowKey + "_NV[0-9]{14}\\.docx$", user.UploadedDocumentName);
            Assert.Equal("nda v2", Text(new BlobStorageHandler().GetDocumentFromPath(user.DocumentURL)));
            // The automation queue gets the new blob URL with the NewSharedVersion job.
            Assert.Contains(Messages("documentautomation"), m => m.Contains("<Url>" + user.DocumentURL + "</Url>") && m.Contains("<Document>NewSharedVersion</Document>"));
            // No file posted: nothing is uploaded.
            Assert.Equal("Sending Document for Signature Failed", Data(Mvc(Post("POST")).UploadNewVersionDocument(account, shared.Item1.RowKey)));
        }

        [Fact]
        public void NewVersionOfAContractsDocumentIsKeptWithTheCollaborationComment()
        {
            DocumentEntity doc = StoreDocument("msa.txt", "msa");
            // The collaboration row "cc1" belongs to contract "c1", the contract StoreDocument
            // gives the document by default.
            table.InsertItem("ContractCollaboration", new ContractCollaboration { PartitionKey = account, RowKey = "cc1", ContractID = "c1", Title = "MSA review" }, false);
            var request = Post("POST", "UserName", "Bob", "Comment", "see 2.1", "UserEmailID", bob, "DocCode", "cc1");
            ((PostedFiles)request.Request.Files).Add("file", "msa-v2.docx", Encoding.UTF8.GetBytes("msa v2"));

            Assert.Equal("Send for Signature", Data(Mvc(request).UploadNewVersionDocumentForContract(account, "cc1", doc.RowKey)));

            DocumentEntity stored = manager.GetDocumentDetails(account, doc.RowKey);
            // This name has no "_NV" stamp: "msa-v2_" + account + "_" + document key + ".docx".
            Assert.Equal("msa-v2_" + account + "_" + doc.RowKey + ".docx", stored.DocumentName);
            // The new content is kept under CollaborationURL, and the document's own URL is left
            // as it was.
            Assert.Equal("msa v2", Text(new BlobStorageHandler().GetDocumentFromPath(stored.CollaborationURL)));
            // The form's comment is stored once against the contract collaboration.
            Assert.Equal(new[] { "see 2.1" }, new ContractManager.ContractManager().GetContractCollaborationComment(account, "cc1").Select(c => c.Comment));
            Assert.Contains(Messages("documentautomation"), m => m.Contains("<Document>NewSharedVersionContract</Document>") && m.Contains("<DocumentID>" + doc.RowKey + "</DocumentID>"));
            // No file posted: nothing is uploaded.
            Assert.Equal("Sending Document for Signature Failed", Data(Mvc(Post("POST")).UploadNewVersionDocumentForContract(account, "cc1", doc.RowKey)));
        }

        [Fact]
        public void CommentOnASharedDocumentIsKeptAndSentToTheInitiatorAndTheCollaborator()
        {
            // The alert for comments by an external user, with the user and comment placeholders
            // the mail is checked for.
            AddAlert("New Comment to Task by External User", "{Item Title}", "<p>{User} wrote {Comment}</p>");
            var shared = Share(StoreDocument("nda.txt", "nda"));
            var request = Post("POST", "UserEmailID", bob, "Code", shared.Item2.Code);
            // The account id inside the comment makes the mail below match only this test.
            string comment = "clause 7 " + account;

            // IsSendToUser true asks for the mail; the Form supplies the poster's address and
            // code.
            Mvc(request).PostShareComment(account, new DocumentCollaborationComment { DocumentCollaborationID = shared.Item1.RowKey, Comment = comment, PostBy = "Bob", IsSendToUser = true });

            Assert.Contains(manager.GetDocumentCollaborationComment(account, shared.Item1.RowKey), c => c.Comment == comment && c.PostBy == "Bob");
            // A comment by the collaborator is mailed to the initiator's address from the
            // constructor, with the template filled in.
            Assert.NotNull(Mail("ann." + account + "@contoso.test", "Bob wrote " + comment));
            // The initiator's answer goes to the collaborator.
            Mvc(request).PostShareComment(account, new DocumentCollaborationComment { DocumentCollaborationID = shared.Item1.RowKey, Comment = "agreed " + account, PostBy = "Ann", IsSendToUser = true });
            Assert.NotNull(Mail(bob, "Ann has added a comment to the document version", "agreed " + account));
        }

        [Fact]
        public void CommentWithMarkupIsMailedAsText()
        {
            AddAlert("New Comment to Task by External User", "{Item Title}", "<p>{User} wrote {Comment}</p>");
            var shared = Share(StoreDocument("nda.txt", "nda"));
            var request = Post("POST", "UserEmailID", bob, "Code", shared.Item2.Code);
            // The comment holds tags, so the mailed form shows them HTML-encoded, as in the second
            // string.
            string comment = "see <b>clause 7</b> " + account, mailed = "see &lt;b&gt;clause 7&lt;/b&gt; " + account;

            Mvc(request).PostShareComment(account, new DocumentCollaborationComment { DocumentCollaborationID = shared.Item1.RowKey, Comment = comment, PostBy = "Bob", IsSendToUser = true });
            // The same comment is also posted as the initiator, so each mail direction is checked
            // for encoding.
            Mvc(request).PostShareComment(account, new DocumentCollaborationComment { DocumentCollaborationID = shared.Item1.RowKey, Comment = comment, PostBy = "Ann", IsSendToUser = true });

            Assert.NotNull(Mail("ann." + account + "@contoso.test", "Bob wrote " + mailed));
            Assert.NotNull(Mail(bob, "Ann has added a comment to the document version", mailed));
        }

        [Fact]
        public void CollaboratorCompletingTheShareCompletesItAndTheDocument()
        {
            DocumentEntity doc = StoreDocument("nda.txt", "nda");
            var shared = Share(doc);

            // The collaborator is found by address and code; the action answers with the fixed
            // success text.
            Assert.Equal("Send for Signature", Data(Mvc().ShareDocumentCompleteByUser(account, bob, shared.Item2.Code)));

            Assert.Equal("Complete", manager.GetDocumentCollaborationUser(account, bob, shared.Item2.Code).Status);
            Assert.Equal("Complete", manager.GetDocumentCollaborationDetail(account, shared.Item1.RowKey).Status);
            DocumentEntity stored = manager.GetDocumentDetails(account, doc.RowKey);
            // The document moves to "Negotiation Complete" and its ShareWorkflow to "Complete".
            Assert.Equal(new[] { "Negotiation Complete", "Complete" }, new[] { stored.DocumentStatus, stored.ShareWorkflow });
            Assert.Contains(manager.GetDocumentCollaborationComment(account, shared.Item1.RowKey), c => c.Comment == "Document negotiation completed by: Bob");
            // A code that is not the collaborator's completes nothing.
            Assert.Equal("Sending Document for Signature Failed", Data(Mvc().ShareDocumentCompleteByUser(account, bob, "wrong code")));
        }

        [Fact]
        public void CollaboratorsActionsAreRecordedAndTheRejectionIsMailed()
        {
            AddAlert("Document New Version Rejected by Initiator", "Version of {Item Title} rejected", "<p>{Comment}</p>");
            var shared = Share(StoreDocument("sow.txt", "sow"));

            // "Editing" is stored as the collaborator's status and also logged as a comment on the
            // share.
            Assert.Equal(true, Field(Mvc().PutDocumentAction(account, bob, shared.Item2.Code, "Editing"), "succeedFlag"));
            Assert.Equal("Editing", manager.GetDocumentCollaborationUser(account, bob, shared.Item2.Code).Status);
            Assert.Contains(manager.GetDocumentCollaborationComment(account, shared.Item1.RowKey), c => c.Comment == "Document downloaded for editing by: Bob");

            // InitReject reads the rejection text from the request's Form, so it is sent as a PUT
            // with a comment field.
            Assert.Equal(true, Field(Mvc(Post("PUT", "comment", "prices " + account)).PutDocumentAction(account, bob, shared.Item2.Code, "InitReject"), "succeedFlag"));
            // The rejection sets Approved to "No", and the rejection alert's mail goes to the
            // collaborator.
            Assert.Equal("No", manager.GetDocumentCollaborationUser(account, bob, shared.Item2.Code).Approved);
            Assert.NotNull(Mail(bob, "Version of sow.txt rejected", "prices " + account));
        }

        [Fact]
        public void SharingAgainClearsTheCollaboratorsVersion()
        {
            var shared = Share(StoreDocument("sow.txt", "sow"));
            DocumentCollaborationUser user = shared.Item2;
            // A version is marked as uploaded, approved and ready, then saved, so that sharing
            // again has something to clear.
            user.ReadyToShare = "Yes";
            user.Approved = "Yes";
            user.UploadedDocumentName = "sow-bob.docx";
            manager.CompleteDocumentCollaborationUser(account, user);

            // Sharing again resets the entry and the share itself.
            Assert.Equal(true, Field(Mvc().PutDocumentActionShare(account, bob, user.Code), "succeedFlag"));

            user = manager.GetDocumentCollaborationUser(account, bob, user.Code);
            // ReadyToShare goes back to "No" while Approved and the uploaded name become empty
            // strings, not null.
            Assert.Equal(new[] { "No", "", "" }, new[] { user.ReadyToShare, user.Approved, user.UploadedDocumentName });
            Assert.Equal("No", manager.GetDocumentCollaborationDetail(account, shared.Item1.RowKey).ReadyToShare);
        }

        [Fact]
        public void CollaboratorsStatusIsKeptOrRefusedForAnUnknownCollaborator()
        {
            var shared = Share(StoreDocument("sow.txt", "sow"));

            // The free-text status is saved as UserDescription; an entry not found by address and
            // code gives "Action failed".
            Assert.Equal("Action successful", Data(Mvc().PutUserStatus(account, bob, shared.Item2.Code, "Reviewing with legal")));
            Assert.Equal("Reviewing with legal", manager.GetDocumentCollaborationUser(account, bob, shared.Item2.Code).UserDescription);
            Assert.Equal("Action failed", Data(Mvc().PutUserStatus(account, bob, "wrong code", "Done")));
        }

        [Fact]
        public void EchoSignCallbackQueuesASignedDocumentAndDeclinesAnAbortedOne()
        {
            // The account's E-Signature feature names the provider and its key in XML; the
            // call-back uses it to reach that provider.
            table.InsertItem("Features", new FeaturesEntity { PartitionKey = account, RowKey = "1", FeatureName = "E-Signature", Status = "ON", Configuration = "<Config><Provider>Echo Sign</Provider><Key>echo-key</Key></Config>" }, false);
            string contract = CreateContract();
            DocumentEntity doc = StoreDocument("lease.pdf", "%PDF lease", contract);
            doc.DocumentStatus = "Awaiting Signatures";
            doc.PreviousStatus = "Draft";
            doc.SentForSign = "Bob";
            manager.UpdateDocument(account, doc.RowKey, doc);
            // Element 1 of the returned array is the agreement key, the id the call-back names.
            string key = manager.SendDocumentForSignatureEcho("echo-key", account, doc.RowKey, doc.DocumentUrl, "", "please sign", new[] { bob }, new string[0], "5", "No", "", "")[1];
            // Records the collaborator as having declined that agreement with the EchoSignStandIn
            // helper.
            EchoSignStandIn.Decline(key, bob);
            // The "1~" prefix on DocumentID is kept as the signature record expects;
            // AutoUpdateStatus "Yes" lets the call-back change the document.
            manager.AddDocumentSendForSignature(account, new DocumentInSignature { PartitionKey = account, RowKey = key, DocumentID = "1~" + doc.RowKey, ContractID = contract, DocumentURL = doc.DocumentUrl, Status = "In Progress", AutoUpdateStatus = "Yes", CreatedBy = "Ann", CC = "" });

            // The key and the provider status come in on the query string.
            Assert.Equal("Success", Data(Mvc(new TestRequest("http://localhost/Documents/Callback?documentKey=" + key + "&status=ABORTED")).Callback()));

            Assert.Equal("Declined", manager.GetDocumentSendForSignature(account, key, "", "").Single().Status);
            DocumentEntity stored = manager.GetDocumentDetails(account, doc.RowKey);
            // The decline brings back PreviousStatus ("Draft") and clears SentForSign.
            Assert.Equal(new[] { "Draft", "" }, new[] { stored.DocumentStatus, stored.SentForSign });
            // The initiator's mail names the decliner and the contract title.
            Assert.NotNull(Mail("ann." + account + "@contoso.test", bob + " has declined to sign", "Office lease"));

            // A SIGNED status only queues "Signed~" + key for later work; no signature row is
            // needed for it.
            Mvc(new TestRequest("http://localhost/Documents/Callback?documentKey=" + account + "&status=SIGNED")).Callback();
            Assert.Equal(new[] { "<Message>Signed~" + account + "</Message>" }, Messages("signeddocument"));
        }

        [Fact]
        public void RightSignatureCallbackQueuesTheSignedDocument()
        {
            // The status comes in as an XML body, and the guid element is what is queued after
            // "Signed~".
            Assert.Equal("Success", Data(Mvc(Body("<callback><guid>" + account + "</guid><status>signed</status></callback>")).CallbackRightSign()));
            Assert.Equal(new[] { "<Message>Signed~" + account + "</Message>" }, Messages("signeddocument"));
            // A call-back that is no XML is answered with the error.
            Assert.NotEqual("Success", Data(Mvc(Body("signed")).CallbackRightSign()));
        }

        [Fact]
        public void DocuSignCallbackOfACompletedEnvelopeNamesTheSigneesOnTheContract()
        {
            string contract = CreateContract();
            // The account id serves as envelope id, so the queued message matches this test in
            // Messages.
            string envelope = account;
            manager.AddDocumentSendForSignature(account, new DocumentInSignature { PartitionKey = account, RowKey = envelope, ContractID = contract, Status = "In Progress" });
            // Builds one signer entry with a Completed status.
            Func<string, string, string> recipient = (name, email) => "<RecipientStatus><Type>Signer</Type><Email>" + email + "</Email><UserName>" + name + "</UserName><Status>Completed</Status></RecipientStatus>";
            string status = "<DocuSignEnvelopeInformation><EnvelopeStatus><RecipientStatuses>" + recipient("Ann", "ann@contoso.com") + recipient("Bob", bob)
                          + "</RecipientStatuses><EnvelopeID>" + envelope + "</EnvelopeID><Status>Completed</Status></EnvelopeStatus></DocuSignEnvelopeInformation>";

            Assert.Equal("Success", Data(Mvc(Body(status)).CallbackDocuSign()));

            ContractsEntity stored = Contract(contract);
            // The test expects the signer whose address is the owner's O365 address in SignedBy
            // and the other signer in ExternalSignedBy.
            Assert.Equal(new[] { "Ann", "Bob" }, new[] { stored.SignedBy, stored.ExternalSignedBy });
            Assert.Equal(new[] { "<Message>Signed~" + envelope + "</Message>" }, Messages("signeddocument"));
        }

        [Fact]
        public void DocuSignCallbackOfAnEnvelopeSentToItsSignerIsAnswered()
        {
            // One signer still Sent, with a sent time; the envelope is not complete.
            string status = "<DocuSignEnvelopeInformation><EnvelopeStatus><RecipientStatuses><RecipientStatus><Type>Signer</Type><Email>" + bob + "</Email><UserName>Bob</UserName>"
                          + "<Status>Sent</Status><Sent>2026-03-01T10:00:00</Sent></RecipientStatus></RecipientStatuses><EnvelopeID>" + account + "</EnvelopeID><Status>Sent</Status></EnvelopeStatus></DocuSignEnvelopeInformation>";

            // The call-back still answers "Success" though no signature row exists for this
            // envelope.
            Assert.Equal("Success", Data(Mvc(Body(status)).CallbackDocuSign()));
        }

        [Fact]
        public void AdvancedDocuSignSendRecordsTheEnvelopeAndReturnsToTheContract()
        {
            string contract = CreateContract();
            DocumentEntity doc = StoreDocument("lease.pdf", "%PDF lease", contract);
            string envelope = Guid.NewGuid().ToString("N");
            // Row "k1" holds what the send needs: contract, document, signee and subject.
            table.InsertItem("AdvancedDocuSignDetails", new AdvancedDocuSign { PartitionKey = account, RowKey = "k1", ContractID = contract, DocumentID = doc.RowKey, DocumentURL = doc.DocumentUrl,
                                                                             UserName = "Ann", ExternalSignee = "Bob (" + bob + ")", SigneeEmail = bob, AutoUpdateStatus = "Yes", Subject = "Please sign" }, false);

            // DocuSign returns to this action with the envelope id, the event, the key of the kept
            // details and whether the send was for a contract.
            var back = (RedirectToRouteResult)Mvc(new TestRequest("http://localhost/Documents/AdvancedDocusign?envelopeId=" + envelope + "&event=Send&key=k1&accountId=" + account + "&isContract=Yes")).AdvancedDocusign();

            Assert.Equal(new object[] { "Contracts", "ContractDetails", contract }, new[] { back.RouteValues["controller"], back.RouteValues["action"], back.RouteValues["ContractID"] });
            DocumentInSignature sent = manager.GetDocumentSendForSignature(account, envelope, "", "").Single();
            // The envelope is recorded as a signature in progress, with "1~" before the document
            // key and the signee's address.
            Assert.Equal(new[] { "In Progress", "1~" + doc.RowKey, bob }, new[] { sent.Status, sent.DocumentID, sent.Signees });
            Assert.Equal("Awaiting Signatures", manager.GetDocumentDetails(account, doc.RowKey).DocumentStatus);
            Assert.Equal("Bob (" + bob + ")", Contract(contract).ExternalSignees);
            // The details row is removed once used.
            Assert.Null(manager.GetAdvanceDocuSignDetails(account, "k1"));
            // Without the key of the details kept for the send, the user goes back to the documents.
            back = (RedirectToRouteResult)Mvc(new TestRequest("http://localhost/Documents/AdvancedDocusign?envelopeId=" + envelope + "&event=Send&accountId=" + account)).AdvancedDocusign();
            Assert.Equal(new object[] { "Documents", "contracts" }, new[] { back.RouteValues["action"], back.RouteValues["isContract"] });
        }

        [Fact]
        public void SignatureDetailsComeFromRightSignatureOnly()
        {
            DocumentEntity doc = StoreDocument("lease.pdf", "%PDF lease");
            // Element 1 of the RightSignature send's result is the guid the service gave the
            // request.
            string guid = manager.SendDocumentForSignature("rs-key", account, doc.RowKey, doc.DocumentUrl, "Please sign", "lease", bob, "", "5")[1];
            manager.AddDocumentSendForSignature(account, new DocumentInSignature { PartitionKey = account, RowKey = guid, DocumentID = doc.RowKey, Status = "In Progress" });
            var feature = new FeaturesEntity { PartitionKey = account, RowKey = "1", FeatureName = "E-Signature", Status = "ON", Configuration = "<Config><Provider>Right Signature</Provider><Key>rs-key</Key></Config>" };
            table.InsertItem("Features", feature, false);

            // The request is named by the id the service gave it.
            Assert.Equal("lease.pdf", (string)((XDocument)Data(Mvc().GetSignatureDocumentDetail(account, guid))).Root.Element("original-filename"));
            // The document's own key is not a request id, so nothing is found.
            Assert.Equal("Not Found", Data(Mvc().GetSignatureDocumentDetail(account, doc.RowKey)));
            feature.Configuration = "<Config><Provider>Echo Sign</Provider><Key>echo-key</Key></Config>";
            table.Replace("Features", feature, false);
            // With the provider switched to Echo Sign the same guid gives "Not Found": the details
            // are read from RightSignature only.
            Assert.Equal("Not Found", Data(Mvc().GetSignatureDocumentDetail(account, guid)));
        }

        [Fact]
        public void ByteArrayIsAnsweredAsTextWithItsLineBreaksMarked()
        {
            // The bytes come back as text, with the newline replaced by the fixed marker between
            // the two lines.
            Assert.Equal("line 1Z25lSorvline 2", Data(Mvc().PostByteArrayToString(Encoding.UTF8.GetBytes("line 1\nline 2"))));
            // A null array still gets a non-empty answer, not an empty string.
            Assert.NotEqual("", Data(Mvc().PostByteArrayToString(null)));
        }
    }
}
