/*
 * Runs DocumentManager against a per-test account whose site is provisioned in the constructor and
 * whose files StoreDocument uploads to a library there before recording them. Tests then drive
 * sharing and its mails, signature sending through DocuSignAPI, EchoSignatureAPI and
 * RightSignatureAPI, permission calculation, blob copies, template metadata comparison and help
 * documents. Mails are checked by polling the directory the local SMTP sink writes to, so each
 * test mails addresses that contain its own account key. The Word helpers build minimal documents
 * with content controls, which are compared with contract rows inserted straight into table
 * storage. Signing is completed through DocuSignStandIn.SignEnvelope and EchoSignStandIn.Sign.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Cyvivik.eContracts365.DocumentManager;
using DocuSignStandIn = Cyvivik.eContracts365.DocumentManager.DocuSignDemo.DocuSignStandIn;
using Cyvivik.eContracts365.DocumentManager.com.echosign.secure;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.IdentityModel.S2S.Protocols.OAuth2;
using Microsoft.SharePoint.Client;
using Xunit;
using DocManager = Cyvivik.eContracts365.DocumentManager.DocumentManager;
using OAuth = Cyvivik.eContracts365.oAuthManager.oAuthManager;

namespace Cyvivik.eContracts365.Tests
{
    /// <summary>
    /// DocumentManager's jobs: each test has an account of its own, whose Accounts row points at a SharePoint site
    /// (the in-memory stand-in) of its own, where the documents' files are kept.
    /// </summary>
    public class DocumentManagerTests
    {
        /// <summary>
        /// StoreDocument creates a library by this name and uploads into the matching "/Contract
        /// Documents/" folder.
        /// </summary>
        private const string Library = "Contract Documents";

        /// <summary>
        /// A GUID with no dashes. xUnit builds a new instance for each test, so each test gets its
        /// own account, site and mail addresses.
        /// </summary>
        private readonly string account = Guid.NewGuid().ToString("N");
        private readonly DocManager manager = new DocManager();
        /// <summary>
        /// The host that TestSite.Provision returns for this account's site. TestSite.RolesOn uses
        /// it to read role assignments on a file.
        /// </summary>
        private readonly string host;

        /// <summary>
        /// The mails are HTML-encoded with HttpUtility, which under Mono starts System.Web's configuration system; a web
        /// request started first does that and puts the application's configuration back (see WebRequestScope).
        /// </summary>
        static DocumentManagerTests()
        {
            new WebRequestScope().Dispose();
        }

        public DocumentManagerTests()
        {
            // Provisioning runs once per test instance, so the Accounts row and its site belong to
            // this test alone.
            host = TestSite.Provision(account);
        }

        /// <summary>The file goes to the site's library, its record to the account's documents.</summary>
        private DocumentEntity StoreDocument(string name, byte[] bytes, string creationMode = "")
        {
            var oauth = new OAuth("");
            // Called once per stored document, so the tests expect creating a library that already
            // exists not to fail (two documents are stored in one test).
            oauth.CreateDocLibrary(account, Library, "", null);
            // The contract key is fixed at "c1", which is why tests insert their Contracts rows
            // under "c1".
            var doc = new DocumentEntity { ContractID = "c1", DocumentName = name, CreationMode = creationMode, CreatedBy = "Ann" };
            using (var stream = new MemoryStream(bytes))
                doc.DocumentUrl = oauth.UploadDocumentInO365(account, "c1", "/" + Library + "/", "", name, stream, new DocumentEntity { RowKey = Guid.NewGuid().ToString("N") });
            // Tests use doc.RowKey after this call, so they rely on the key being written into the
            // passed entity.
            manager.UploadContractDocument(account, doc);
            return doc;
        }

        private void AddAlert(string eventName, string title, string text)
        {
            // Each alert is picked by EventName. Its title and text carry the {…} placeholders
            // that the mail asserts expect to see replaced.
            new TableStorageHandler().InsertItem("Alerts", new AlertsEntity { PartitionKey = account, RowKey = Guid.NewGuid().ToString("N"), EventName = eventName, AlertTitle = title, AlertText = text, Active = true }, false);
        }

        /// <summary>The first mail that the local SMTP sink received holding all the texts, read as text (quoted-printable undone).</summary>
        private static string Mail(params string[] texts)
        {
            // Up to 50 passes with 100 ms sleeps, about five seconds in all. Returning null lets a
            // test show that a mail never arrived, as with the second collaborator in the
            // accepted-version test.
            for (int i = 0; i < 50; i++)
            {
                foreach (string file in Directory.GetFiles("/var/lib/econtracts365/mail"))
                {
                    // First joins folded header lines (a newline followed by spaces or tabs
                    // becomes one space) and drops quoted-printable soft breaks ("=" at a line
                    // end). Then each =XX hex escape becomes one character, for example "=3D"
                    // becomes "=". Every escaped byte becomes its own character, and all the texts
                    // the tests search for are ASCII.
                    string mail = Regex.Replace(Regex.Replace(System.IO.File.ReadAllText(file), "\r?\n[ \t]+|=\r?\n", m => m.Value.StartsWith("=") ? "" : " "),
                                                "=([0-9A-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
                    // All texts must occur in the same mail. Passing the recipient address
                    // together with the subject keeps mails from other tests and other alerts
                    // apart.
                    if (texts.All(mail.Contains))
                        return mail;
                }
                System.Threading.Thread.Sleep(100);
            }
            return null;
        }

        private static byte[] WordDocument(params SdtRun[] fields)
        {
            using (var ms = new MemoryStream())
            {
                // The package is disposed before ToArray, which saves its parts into the stream,
                // so the returned bytes form a complete file.
                using (var word = WordprocessingDocument.Create(ms, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                    word.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(fields)));
                return ms.ToArray();
            }
        }

        /// <summary>A content control of the template, as document automation fills it: alias, tag and text.</summary>
        private static SdtRun Field(string alias, string tag, string text)
        {
            // The alias names the contract column, and the tag says where the value comes from
            // ("Contracts" or, for instance, "Custom").
            return new SdtRun(new SdtProperties(new SdtAlias { Val = alias }, new Tag { Val = tag }), new SdtContentRun(new Run(new Text(text))));
        }

        [Fact]
        public void ADocumentKeepsTheHighestPermissionThatTheUserHasOnIt()
        {
            // The user's only business area is Legal, and only for reading.
            var user = new UsersEntity { PartitionKey = account, RowKey = Guid.NewGuid().ToString("N"), UserName = "Al", UserType = "Business User", BusinessAreaRead = "Legal" };
            new TableStorageHandler().InsertItem("Users", user, false);
            var docs = new[]
            {
                new DocumentEntity { RowKey = "own", CreatedBy = "Al", Reviewers = "Al", BusinessAreaPath = "Sales" },
                new DocumentEntity { RowKey = "ownlegal", CreatedBy = "Al", BusinessAreaPath = "Legal" },
                new DocumentEntity { RowKey = "reviewlegal", CreatedBy = "Bea", Approvers = "Al", BusinessAreaPath = "Legal" },
            };

            var granted = manager.GetDocumentsByPermission(account, user.RowKey, docs);
            // Trace: "own" is created and reviewed by the user, so it stays Manage. "ownlegal" is
            // the user's own and also in a read area, so it stays Manage. "reviewlegal" belongs to
            // someone else but names the user as approver, so Contribute outranks the View that
            // Legal alone would give.
            Assert.Equal(new[] { "own:Manage", "ownlegal:Manage", "reviewlegal:Contribute" }, granted.Select(d => d.RowKey + ":" + d.Permission).OrderBy(s => s));
        }

        [Fact]
        public void DocumentSharedOnlyWithInternalUsersIsMailedToThem()
        {
            AddAlert("External Share", "{Item Title} shared by {Shared By}", "<p>Dear {User Name}, see {Task URL}. {Counterparty Name}</p>");
            // The counterparty text holds '&' and tags, so the mail body must show it encoded.
            new TableStorageHandler().InsertItem("Contracts", new ContractsEntity { PartitionKey = account, RowKey = "c1", Counterparty = "Smith & <b>Sons</b>" }, false);
            DocumentEntity doc = StoreDocument("plan.txt", Encoding.UTF8.GetBytes("plan"));
            // The address contains the account key, so Mail cannot match a mail from another test.
            string carl = "carl." + account + "@example.test";

            // The collaborator is in the second Hashtable while the first is empty, which is the
            // internal-only case the test name describes.
            Assert.True(manager.SendDocumentForCollaboration(account, doc.RowKey, "Ann", "", new Hashtable(), new Hashtable { { carl, "Carl" } }, "7", true, true, true, "No", true));
            // {User Name} and {Task URL} are filled in, and the link carries the account key.
            Assert.Contains("Dear Carl, see http://127.0.0.1:8080/Documents/SharedDocument?AccountID=" + account, Mail(carl, "plan.txt shared by Ann"));
            // In the body, the counterparty comes out HTML-encoded: '&' becomes &amp; and the tag
            // brackets become &lt; and &gt;.
            Assert.Contains("Smith &amp; &lt;b&gt;Sons&lt;/b&gt;</p>", Mail(carl, "plan.txt shared by Ann"));
        }

        [Fact]
        public void RejectedVersionMailEncodesTheDocumentNameInTheBodyOnly()
        {
            AddAlert("External Share", "Shared", "<p>{Task URL}</p>");
            AddAlert("Document New Version Rejected by Initiator", "Version of {Item Title} rejected", "<p>{Item Title} of {Counterparty Name}</p>");
            // The document name holds '&', which the subject and the body treat differently.
            DocumentEntity doc = StoreDocument("r&d.txt", Encoding.UTF8.GetBytes("r&d"));
            doc.Counterparty = "<i>Acme</i>";
            // Here the counterparty is set on the document record and not on a contract row.
            manager.UpdateDocument(account, doc.RowKey, doc);
            string bob = "bob." + account + "@partner.test";
            manager.SendDocumentForCollaboration(account, doc.RowKey, "Ann", "", new Hashtable { { bob, "Bob" } }, new Hashtable(), "7", true, true, true, "No", true);
            DocumentCollaboration share = manager.GetAllDocumentCollaborationByDocumentID(account, doc.RowKey).Single();
            DocumentCollaborationUser uploader = manager.GetDocumentCollaborationUsers(account, share.RowKey).Single();

            // The last argument is an empty comment. The uploader's Code identifies which
            // collaborator's version is rejected.
            Assert.True(manager.RejectionDocumentEmail(account, share, "Yes", bob, uploader.Code, ""));
            // The subject searched for keeps "r&d" as it is, while the body encodes both the name
            // and the counterparty.
            Assert.Contains("<p>r&amp;d.txt of &lt;i&gt;Acme&lt;/i&gt;</p>", Mail(bob, "Version of r&d.txt rejected"));
        }

        [Fact]
        public void DocuSignDetailsKeepAnAmpersandOfTheSubject()
        {
            DocumentEntity doc = StoreDocument("loan.pdf", Encoding.UTF8.GetBytes("%PDF loan"));
            var signees = new List<DocumentSignee> { new DocumentSignee { Name = "Bob", Email = "bob@partner.test", Order = "1" } };
            // Document keys end with ';' and URLs with '|', each list carrying one entry plus a
            // trailing separator.
            string[] sent = manager.SendDocumentForSignatureDocuV2(signees, "ds-account", "No", "key", "ann", "secret", account, doc.RowKey + ";", doc.DocumentUrl + "|", "Loan & lease", "loan", "7");

            var details = new DocuSignAPI("ds-account", "key", "ann", "secret", "No").GetDocumentDetails(sent[1]);
            // The subject comes back from the envelope details with its '&' intact.
            Assert.Equal("Loan & lease", details.SelectSingleNode("/DocumentInfo/Subject").InnerText);
        }

        [Fact]
        public void UploadedDocumentIsStoredAndReadBackWithItsMetadata()
        {
            var doc = new DocumentEntity { ContractID = "c1", ContractTitle = "Lease", DocumentName = "lease.pdf", DocumentType = "Agreement" };
            string id = manager.UploadContractDocument(account, doc);

            DocumentEntity stored = manager.GetDocumentDetails(account, id);
            // DocumentStatus was never set, yet it reads back as "New".
            Assert.Equal(new[] { "Lease", "lease.pdf", "Agreement", "New" }, new[] { stored.ContractTitle, stored.DocumentName, stored.DocumentType, stored.DocumentStatus });
            Assert.Equal(new[] { id }, manager.GetContractDocuments(account, "c1").Select(d => d.RowKey));

            stored.DocumentStatus = "Finalized";
            Assert.True(manager.UpdateDocument(account, id, stored));
            Assert.Equal("Finalized", manager.GetDocumentDetails(account, id).DocumentStatus);
            // An unknown key yields null rather than an exception.
            Assert.Null(manager.GetDocumentDetails(account, "missing"));
        }

        [Fact]
        public void FoldersDocumentsInTheRecycleBinAndHiddenOnesAreNotListed()
        {
            string kept = manager.UploadContractDocument(account, new DocumentEntity { ContractID = "c1" });
            manager.UploadContractDocument(account, new DocumentEntity { ContractID = "c1", IsFolder = "True" });
            manager.UploadContractDocument(account, new DocumentEntity { ContractID = "c1", InRecycleBin = "Yes" });
            manager.UploadContractDocument(account, new DocumentEntity { ContractID = "c1", NotoDisplay = "True" });
            manager.UploadContractDocument(account, new DocumentEntity { ContractID = "c2" });

            // Folders, recycled and hidden documents, and another contract's document are all left
            // out, so only the plain "c1" row remains.
            Assert.Equal(new[] { kept }, manager.GetContractDocuments(account, "c1").Select(d => d.RowKey));
        }

        [Fact]
        public void UploadsAreStoredWholeAndInBlocks()
        {
            string name = Guid.NewGuid().ToString("N");
            // 4,500,000 bytes that repeat every 251 bytes, so a stored copy whose pieces were
            // shifted or reordered would not compare equal.
            byte[] large = Enumerable.Range(0, 4500000).Select(i => (byte)(i % 251)).ToArray();
            byte[] small = Encoding.UTF8.GetBytes("terms");

            // Both methods store into the same uploadcontractdocumenttoblob container under the
            // given file name and return a URL that ends with it.
            Assert.EndsWith("/uploadcontractdocumenttoblob/" + name + ".pdf", manager.UploadContractDocumentToBlob(account, new MemoryStream(large), name + ".pdf"));
            Assert.EndsWith("/uploadcontractdocumenttoblob/" + name + ".txt", manager.UploadContractDocumentAsStream(account, "c1", new MemoryStream(small), name + ".txt"));

            var blob = new BlobStorageHandler();
            // Each stored blob is read back and compared byte for byte with what was uploaded.
            Assert.Equal(large, ((MemoryStream)blob.GetFileFromPath("uploadcontractdocumenttoblob/" + name + ".pdf")).ToArray());
            Assert.Equal(small, ((MemoryStream)blob.GetFileFromPath("uploadcontractdocumenttoblob/" + name + ".txt")).ToArray());
        }

        [Fact]
        public void DocumentsAreCopiedForDownloadAndRemovedAgain()
        {
            DocumentEntity first = StoreDocument("scope.txt", Encoding.UTF8.GetBytes("scope"));
            DocumentEntity second = StoreDocument("terms.pdf", Encoding.UTF8.GetBytes("terms"));

            // The input "~a~~b~" has empty entries at both ends and in the middle, but exactly two
            // copies come back, so empty entries are skipped.
            string[] copies = manager.SendDocumentsToBlob(account, "~" + first.DocumentUrl + "~~" + second.DocumentUrl + "~").Split('~');
            Assert.Equal(2, copies.Length);
            Assert.EndsWith(".txt", copies[0]);
            // Each copy keeps the extension of its source file.
            Assert.EndsWith(".pdf", copies[1]);
            var blob = new BlobStorageHandler();
            // The copy is kept in tempdocuments under the last path segment of its returned URL.
            string path = "tempdocuments/" + copies[1].Split('/').Last();
            Assert.Equal("terms", Encoding.UTF8.GetString(((MemoryStream)blob.GetFileFromPath(path)).ToArray()));

            manager.DeleteDocumentsFromBlob(account, copies[1]);
            // After the delete, reading the same path gives null.
            Assert.Null(blob.GetFileFromPath(path));
            // A file the site does not have gives no copy.
            Assert.Equal("", manager.SendDocumentsToBlob(account, first.DocumentUrl.Replace("scope", "missing")));
        }

        [Fact]
        public void WordDocumentIsCopiedForCollaborationWithChangesTracked()
        {
            // A Word file with one content control, stored so the collaboration copy has a real
            // .docx to work on.
            DocumentEntity doc = StoreDocument("lease.docx", WordDocument(Field("ContractTitle", "Contracts", "Lease")));
            // The copy is made in the site's ExportedFiles folder: a site folder of the test's own, for this request.
            string site = Path.Combine(Path.GetTempPath(), account);
            // The ExportedFiles folder must exist under the site folder before the call.
            Directory.CreateDirectory(Path.Combine(site, "ExportedFiles"));
            string url;
            // AppDomain data ".appPath" and ".appVPath" give the web runtime its physical and
            // virtual application paths, so that paths resolve into this test's temporary folder.
            AppDomain.CurrentDomain.SetData(".appPath", site + "/");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            try
            {
                using (new WebRequestScope())
                    url = manager.SaveDocumentInBlobForCollaboration(account, doc.RowKey);
            }
            finally
            {
                // Cleared in finally so that later tests in the same process do not resolve paths
                // into this folder.
                AppDomain.CurrentDomain.SetData(".appPath", null);
                AppDomain.CurrentDomain.SetData(".appVPath", null);
            }

            // The blob name is built as the base name, the account key and the document key joined
            // by '_', with the original extension.
            Assert.EndsWith("/documents-collaboration/lease_" + account + "_" + doc.RowKey + ".docx", url);
            // The copy's settings part holds a TrackRevisions element, so edits made in the copy
            // are tracked.
            using (var word = WordprocessingDocument.Open(new BlobStorageHandler().GetFileFromPath("documents-collaboration/" + url.Split('/').Last()), false))
                Assert.NotNull(word.MainDocumentPart.DocumentSettingsPart.Settings.GetFirstChild<TrackRevisions>());
        }

        [Fact]
        public void SharedDocumentIsMailedToEachCollaboratorWithTheirCode()
        {
            AddAlert("External Share", "{Item Title} shared by {Shared By}", "<p>Dear {User Name}, see {Task URL} until {Valid till date}. {Comment}</p>");
            DocumentEntity doc = StoreDocument("nda.txt", Encoding.UTF8.GetBytes("nda"));
            string bob = "bob." + account + "@partner.test";

            // The seventh argument is "x" here where other tests pass "7", and this mail shows N/A
            // for {Valid till date}.
            Assert.True(manager.SendDocumentForCollaboration(account, doc.RowKey, "Ann", "please review", new Hashtable { { bob, "Bob" } }, new Hashtable(), "x", true, true, true, "No", true));

            DocumentCollaboration share = manager.GetAllDocumentCollaborationByDocumentID(account, doc.RowKey).Single();
            // The title combines the alert's event name, a running number and the document name.
            Assert.Equal("External Share (1) of nda.txt", share.Title);
            // Participants are written as name followed by the address in parentheses.
            Assert.Equal("Bob(" + bob + ")", share.Participants);
            // The shared copy in documents-collaboration holds the original bytes unchanged.
            Assert.Equal("nda", Encoding.UTF8.GetString(((MemoryStream)new BlobStorageHandler().GetFileFromPath("documents-collaboration/" + share.DocumentURL.Split('/').Last())).ToArray()));
            Assert.Contains("started by Ann. Comment: please review", manager.GetDocumentCollaborationComment(account, share.RowKey).Single().Comment);

            DocumentCollaborationUser user = manager.GetDocumentCollaborationUsers(account, share.RowKey).Single();
            // A collaborator is found only by the pair of address and code. A wrong code gives
            // null.
            Assert.Equal(user.RowKey, manager.GetDocumentCollaborationUser(account, bob, user.Code).RowKey);
            Assert.Null(manager.GetDocumentCollaborationUser(account, bob, "wrong code"));
            string mail = Mail(bob, "nda.txt shared by Ann");
            // The link carries the account, the user's address, their code and the document key as
            // UserCode, and {Comment} becomes the comment passed when sharing.
            Assert.Contains("Dear Bob, see http://127.0.0.1:8080/Documents/SharedDocument?AccountID=" + account + "&UserName=" + bob + "&Code=" + user.Code + "&UserCode=" + doc.RowKey + " until N/A. please review", mail);

            share.Status = "Completed";
            Assert.True(manager.CompleteDocumentCollaboration(account, share));
            // Once completed, the share is no longer returned for the document.
            Assert.Empty(manager.GetAllDocumentCollaborationByDocumentID(account, doc.RowKey));
        }

        [Fact]
        public void AcceptedVersionIsMailedToItsUploaderAndTheOthersMustShareAgain()
        {
            AddAlert("External Share", "Shared", "<p>{Task URL}</p>");
            AddAlert("Document New Version Accepted by Initiator", "{Item Title}: new version accepted", "<p>Hello {User Name}, see {Item URL}</p>");
            DocumentEntity doc = StoreDocument("msa.txt", Encoding.UTF8.GetBytes("msa"));
            string bob = "bob." + account + "@partner.test", eve = "eve." + account + "@partner.test";
            // Two external collaborators. Only the first one's version is accepted below.
            manager.SendDocumentForCollaboration(account, doc.RowKey, "Ann", "", new Hashtable { { bob, "Bob" }, { eve, "Eve" } }, new Hashtable(), "7", true, true, true, "No", true);
            DocumentCollaboration share = manager.GetAllDocumentCollaborationByDocumentID(account, doc.RowKey).Single();
            DocumentCollaborationUser uploader = manager.GetDocumentCollaborationUsers(account, share.RowKey).Single(u => u.EmailID == bob);

            // The uploader is named by RowKey here, while the rejection tests pass the Code.
            Assert.True(manager.AcceptDocumentEmail(account, share, "", uploader.RowKey));

            var users = manager.GetDocumentCollaborationUsers(account, share.RowKey).ToDictionary(u => u.EmailID);
            // Accepting marks the uploader as approved and ready to share, while the other
            // collaborator's ReadyToShare becomes "No".
            Assert.Equal(new[] { "Yes", "Yes" }, new[] { users[bob].Approved, users[bob].ReadyToShare });
            Assert.Equal("No", users[eve].ReadyToShare);
            // {User Name} becomes the user who started the share, not the recipient, and {Item
            // URL} is the recipient's shared-document link.
            Assert.Contains("Hello Ann, see http://127.0.0.1:8080/Documents/SharedDocument?AccountID=" + account + "&UserName=" + bob + "&Code=" + uploader.Code, Mail(bob, "msa.txt: new version accepted"));
            // The other collaborator gets no mail. This check waits out Mail's full polling time
            // before returning null.
            Assert.Null(Mail(eve, "msa.txt: new version accepted"));
        }

        [Fact]
        public void RejectedVersionIsMailedToItsUploaderWithTheComment()
        {
            AddAlert("External Share", "Shared", "<p>{Task URL}</p>");
            AddAlert("Document New Version Rejected by Initiator", "Version of {Item Title} rejected", "<p>{Comment}</p>");
            DocumentEntity doc = StoreDocument("sow.txt", Encoding.UTF8.GetBytes("sow"));
            string bob = "bob." + account + "@partner.test";
            manager.SendDocumentForCollaboration(account, doc.RowKey, "Ann", "", new Hashtable { { bob, "Bob" } }, new Hashtable(), "7", true, true, true, "No", true);
            DocumentCollaboration share = manager.GetAllDocumentCollaborationByDocumentID(account, doc.RowKey).Single();
            DocumentCollaborationUser uploader = manager.GetDocumentCollaborationUsers(account, share.RowKey).Single();

            // The account key in the comment makes the text unique to this test's mail.
            Assert.True(manager.RejectionDocumentEmail(account, share, "Yes", bob, uploader.Code, "prices are wrong " + account));

            string mail = Mail(bob, "Version of sow.txt rejected");
            Assert.Contains("prices are wrong " + account, mail);
            // The link in the rejection mail ends with a rejectedversion=y flag.
            Assert.Contains("&Code=" + uploader.Code + "&UserCode=" + doc.RowKey + "&rejectedversion=y\">", mail);
        }

        [Fact]
        public void TemplateDocumentFieldsAreComparedWithTheContract()
        {
            new TableStorageHandler().InsertItem("Contracts", new ContractsEntity { PartitionKey = account, RowKey = "c1", ContractTitle = "Master Lease", Counterparty = "Acme" }, false);
            // Three controls: two tagged "Contracts", one of which disagrees with the contract
            // row, and one tagged "Custom".
            DocumentEntity doc = StoreDocument(account + ".docx", WordDocument(
                Field("ContractTitle", "Contracts", "Master Lease"), Field("Counterparty", "Contracts", "Globex"), Field("Notes", "Custom", "free text")), "Template");

            manager.MismatchedMetadata(account, doc);

            DocumentEntity stored = manager.GetDocumentDetails(account, doc.RowKey);
            // One differing field is enough to mark the document as mismatched.
            Assert.Equal("Yes", stored.IsMetadataMismatch);
            // Each contentcontrol element is flattened to "contract value|document
            // value|isidentical" under its metadata name.
            var fields = XElement.Parse(Encoding.ASCII.GetString(stored.ContractAndDocumentMetadata)).Elements("contentcontrol")
                .ToDictionary(c => (string)c.Element("metadata"), c => (string)c.Element("contractvalue") + "|" + (string)c.Element("documentvalue") + "|" + (string)c.Element("isidentical"));
            // The "Custom" control is absent: only controls tagged "Contracts" are compared with
            // the contract.
            Assert.Equal(new Dictionary<string, string> { { "ContractTitle", "Master Lease|Master Lease|yes" }, { "Counterparty", "Acme|Globex|no" } }, fields);
        }

        [Fact]
        public void OnlyDocumentsMadeFromATemplateAreCompared()
        {
            new TableStorageHandler().InsertItem("Contracts", new ContractsEntity { PartitionKey = account, RowKey = "c1", ContractTitle = "Master Lease" }, false);
            // The CreationMode is "Upload" instead of "Template", although the title differs from
            // the contract's.
            DocumentEntity doc = StoreDocument(account + ".docx", WordDocument(Field("ContractTitle", "Contracts", "Other title")), "Upload");

            manager.MismatchedMetadata(account, doc);

            DocumentEntity stored = manager.GetDocumentDetails(account, doc.RowKey);
            Assert.Equal("No", stored.IsMetadataMismatch);
            // The stored metadata is only the "<contentcontrols>" opening text, with no entries.
            Assert.Equal("<contentcontrols>", Encoding.ASCII.GetString(stored.ContractAndDocumentMetadata));
        }

        [Fact]
        public void DocumentsSentForAutomationAreKeptPerContract()
        {
            string id = manager.AddDocumentSendForAutomation(account, new DocumentInAutomation { ContractID = "c1", DocumentName = "lease.docx" });
            manager.AddDocumentSendForAutomation(account, new DocumentInAutomation { ContractID = "c2", DocumentName = "nda.docx" });

            DocumentInAutomation stored = manager.GetDocumentSendForAutomation(account, id);
            Assert.Equal("lease.docx", stored.DocumentName);
            // Lookup by contract returns only the rows of "c1".
            Assert.Equal(new[] { id }, manager.GetDocumentSendForAutomationByContract(account, "c1").Select(a => a.RowKey));
            Assert.True(manager.DeleteDocumentSendForAutomation(account, stored));
            Assert.Null(manager.GetDocumentSendForAutomation(account, id));
        }

        [Fact]
        public void DocumentSentForSignatureThroughDocuSignReportsItsStatusAndComesBackSigned()
        {
            DocumentEntity doc = StoreDocument("loan.pdf", Encoding.UTF8.GetBytes("%PDF loan"));
            var signees = new List<DocumentSignee> { new DocumentSignee { Name = "Bob", Email = "bob@partner.test", Order = "1" } };

            string[] sent = manager.SendDocumentForSignatureDocuV2(signees, "ds-account", "No", "key", "ann", "secret", account, doc.RowKey + ";", doc.DocumentUrl + "|", "Please sign", "loan", "7");
            // The first entry is "OK" and the second is the envelope key used below.
            Assert.Equal("OK", sent[0]);

            var docuSign = new DocuSignAPI("ds-account", "key", "ann", "secret", "No");
            Assert.Equal("Sent", docuSign.getDocumentStatus(sent[1]));
            // Signing the envelope moves its status from "Sent" to "Completed".
            DocuSignStandIn.SignEnvelope(sent[1]);
            Assert.Equal("Completed", docuSign.getDocumentStatus(sent[1]));
            // The signed document read back has the uploaded bytes as its content.
            Assert.Equal("%PDF loan", new StreamReader(docuSign.GetSignedDocument(sent[1])).ReadToEnd());
            // Incomplete credentials: nothing is asked, and no status comes back.
            Assert.Equal("", new DocuSignAPI("ds-account", "key", "ann", "", "No").getDocumentStatus(sent[1]));
        }

        [Fact]
        public void DocuSignSendsNothingWhenADocumentIsMissingOrCredentialsAreIncomplete()
        {
            DocumentEntity doc = StoreDocument("loan.pdf", Encoding.UTF8.GetBytes("%PDF loan"));
            var signees = new List<DocumentSignee> { new DocumentSignee { Name = "Bob", Email = "bob@partner.test", Order = "1" } };

            // Two keys with a second URL whose file does not exist: the result is two null
            // entries, so nothing is sent.
            Assert.Equal(new string[2], manager.SendDocumentForSignatureDocuV2(signees, "ds-account", "No", "key", "ann", "secret", account, "a;b", doc.DocumentUrl + "|" + doc.DocumentUrl.Replace("loan", "gone"), "s", "", "7"));
            // An empty second credential also gives two nulls.
            Assert.Equal(new string[2], manager.SendDocumentForSignatureDocuV2(signees, "ds-account", "No", "", "ann", "secret", account, "a", doc.DocumentUrl, "s", "", "7"));
            // A routing order that is no number fails the send.
            signees[0].Order = "first";
            // A non-numeric routing order gives "Fail" in place of the two nulls.
            Assert.Equal("Fail", manager.SendDocumentForSignatureDocuV2(signees, "ds-account", "No", "key", "ann", "secret", account, "a", doc.DocumentUrl, "s", "", "7")[0]);
        }

        [Fact]
        public void DocumentSentForSignatureThroughEchoSignComesBackSignedOrIsStopped()
        {
            DocumentEntity doc = StoreDocument("nda.pdf", Encoding.UTF8.GetBytes("%PDF nda"));

            // Recipients go in an array, with an empty array as the fifth collection argument. "5"
            // is parsed as a number; the line after the comment shows that "soon" fails.
            string[] sent = manager.SendDocumentForSignatureEcho("echo-key", account, doc.RowKey, doc.DocumentUrl, "ignored", "please sign", new[] { "bob@partner.test" }, new string[0], "5", "No", "", "");
            Assert.Equal("OK", sent[0]);
            var echo = new EchoSignatureAPI("echo-key", "");
            Assert.Equal("nda.pdf", echo.GetDocumentDetails(sent[1]).name);
            // Before anyone signs there is no signed document, so null comes back.
            Assert.Null(echo.GetSignedDocument(sent[1]));
            EchoSignStandIn.Sign(sent[1], "bob@partner.test");
            Assert.Equal("%PDF nda", new StreamReader(echo.GetSignedDocument(sent[1])).ReadToEnd());

            string[] other = manager.SendDocumentForSignatureEcho("echo-key", account, doc.RowKey, doc.DocumentUrl, "", "", new[] { "bob@partner.test" }, new string[0], "5", "No", "", "");
            // Stopping reports "CANCELLED", and the agreement's status then reads ABORTED.
            Assert.Equal("CANCELLED", manager.StopDocumentInSignatureEcho("echo-key", account, other[1], "Ann", ""));
            Assert.Equal(AgreementStatus.ABORTED, echo.GetDocumentDetails(other[1]).status);
            // A number of days that is no number fails the send; no API key sends nothing.
            Assert.Equal("Fail", manager.SendDocumentForSignatureEcho("echo-key", account, doc.RowKey, doc.DocumentUrl, "", "", new[] { "bob@partner.test" }, new string[0], "soon", "No", "", "")[0]);
            // An empty API key gives two null entries, as with the other services.
            Assert.Equal(new string[2], manager.SendDocumentForSignatureEcho("", account, doc.RowKey, doc.DocumentUrl, "", "", new[] { "bob@partner.test" }, new string[0], "5", "No", "", ""));
        }

        [Fact]
        public void DocumentSentForSignatureThroughRightSignatureIsFoundByItsGuid()
        {
            DocumentEntity doc = StoreDocument("lease.pdf", Encoding.UTF8.GetBytes("%PDF lease"));

            // The URL and key of the stored document are sent along with a subject, a title, one
            // signer address, an empty value and "5".
            string[] sent = manager.SendDocumentForSignature("rs-key", account, doc.RowKey, doc.DocumentUrl, "Please sign", "lease", "bob@partner.test", "", "5");
            Assert.Equal("OK", sent[0]);
            XElement details = new RightSignatureAPI("rs-key").GetDocumentDetails(sent[1]).Root;
            // The details document reports the pending state, the uploaded file's name and the
            // signer's address.
            Assert.Equal(new[] { "pending", "lease.pdf", "bob@partner.test" }, new[] { (string)details.Element("state"), (string)details.Element("original-filename"), details.Descendants("email").Single().Value });
            // The service refuses a request without an API key.
            Assert.Equal("Fail", manager.SendDocumentForSignature("", account, doc.RowKey, doc.DocumentUrl, "", "", "bob@partner.test", "", "5")[0]);
        }

        [Fact]
        public void SignatureRequestsAreFoundByDocumentAndStatus()
        {
            // The envelope key is supplied as RowKey, so the rows are later found by it.
            manager.AddDocumentSendForSignature(account, new DocumentInSignature { PartitionKey = account, RowKey = "env1", DocumentID = "d1", Status = "In Progress" });
            manager.AddDocumentSendForSignature(account, new DocumentInSignature { PartitionKey = account, RowKey = "env2", DocumentID = "d1", Status = "Signed" });

            // Empty arguments apply no condition: the second query returns both rows, while the
            // first is narrowed by document and status.
            Assert.Equal(new[] { "env1" }, manager.GetDocumentSendForSignature(account, "", "d1", "In Progress").Select(s => s.RowKey));
            Assert.Equal(new[] { "env1", "env2" }, manager.GetDocumentSendForSignature(account, "", "", "").Select(s => s.RowKey));

            // The first string argument looks up the row by its key.
            var update = manager.GetDocumentSendForSignature(account, "env1", "", "").Single();
            update.Status = "Signed";
            Assert.True(manager.UpdateDocumentSendForSignature(account, update));
            // Once updated to "Signed", the row no longer matches "In Progress".
            Assert.Empty(manager.GetDocumentSendForSignature(account, "", "d1", "In Progress"));
        }

        [Fact]
        public void DocumentsAreGivenToTheUsersNamedInThemOrInTheirBusinessAreas()
        {
            var user = new UsersEntity { PartitionKey = account, RowKey = Guid.NewGuid().ToString("N"), UserName = "Al", UserType = "Business User", BusinessAreaRead = "Legal" };
            new TableStorageHandler().InsertItem("Users", user, false);
            var docs = new[]
            {
                new DocumentEntity { RowKey = "own", CreatedBy = "Al", BusinessAreaPath = "Sales" },
                new DocumentEntity { RowKey = "legal", CreatedBy = "Bea", BusinessAreaPath = "Legal" },
                // Names are whole entries of the lists, and no business area of the user is empty.
                new DocumentEntity { RowKey = "alan", CreatedBy = "Alan", Reviewers = "Alana; Bea", BusinessAreaPath = "Sales" },
                new DocumentEntity { RowKey = "noarea", CreatedBy = "Bea" },
            };

            var granted = manager.GetDocumentsByPermission(account, user.RowKey, docs);
            // Trace: "own" is created by the user, so Manage. "legal" is in the read area, so
            // View. "alan" names only Alan, Alana and Bea, and the user is not matched inside
            // those names. "noarea" has no area, and no area of the user is empty.
            Assert.Equal(new[] { "legal:View", "own:Manage" }, granted.Select(d => d.RowKey + ":" + d.Permission).OrderBy(s => s));
        }

        [Fact]
        public void BusinessAreaUsersGetFullControlWhenNoOneElseWasChosenAndCopiesDoNotCollide()
        {
            // The user has Legal as a full business area, not a read-only one, and has an email
            // the permissions can use.
            new TableStorageHandler().InsertItem("Users", new UsersEntity { PartitionKey = account, RowKey = "bob", UserName = "Bob", UserType = "Business User", O365EmailID = "bob@contoso.com", BusinessArea = "Legal" }, false);
            string id = manager.UploadContractDocument(account, new DocumentEntity { ContractID = "c1", BusinessAreaPath = "Legal" });
            // No users were chosen on the document, so the Legal area's user is given full
            // control.
            Assert.Equal("bob@contoso.com", manager.GetUserEmail(account, id).FullControl);

            DocumentEntity doc = StoreDocument("memo.txt", Encoding.UTF8.GetBytes("memo"));
            // The same URL given twice yields two copies with different names.
            Assert.Equal(2, manager.SendDocumentsToBlob(account, doc.DocumentUrl + "~" + doc.DocumentUrl).Split('~').Distinct().Count());
        }

        [Fact]
        public void ADocumentStoredWithoutAContractIsFoundAsADuplicateOutsideARequest()
        {
            // The record has no contract but a parent folder, and it is stored without a web
            // request in scope.
            string id = manager.UploadContractDocument(account, new DocumentEntity { ContractID = null, DocumentName = "Scope.txt", ParentFolderID = "f1" });
            // The name is matched regardless of case, even though an empty contract key is passed.
            Assert.Equal(id, manager.GetDuplicateDocumentByContractID(account, "", "scope.TXT", id)?.RowKey);
        }

        [Fact]
        public void TemplateFieldsWithAmpersandsAndAccentsAreStoredAsReadableXml()
        {
            // A name with an accented letter and an '&'.
            string name = "Caf\u00e9 & Co";
            new TableStorageHandler().InsertItem("Contracts", new ContractsEntity { PartitionKey = account, RowKey = "c1", Counterparty = name }, false);
            DocumentEntity doc = StoreDocument(account + ".docx", WordDocument(Field("Counterparty", "Contracts", name)), "Template");

            manager.MismatchedMetadata(account, doc);

            // The stored bytes are read as UTF-8 here, and the accent comes back intact after
            // parsing.
            XElement field = XElement.Parse(Encoding.UTF8.GetString(manager.GetDocumentDetails(account, doc.RowKey).ContractAndDocumentMetadata)).Element("contentcontrol");
            Assert.Equal(new[] { name, name, "yes" }, new[] { (string)field.Element("contractvalue"), (string)field.Element("documentvalue"), (string)field.Element("isidentical") });
        }

        [Fact]
        public void HelpSearchLeavesOutOnlineHitsInTheRecycleBin()
        {
            // An online file named "policy.txt", which the recycled help entry below points to.
            DocumentEntity old = StoreDocument("policy.txt", Encoding.UTF8.GetBytes("old"));
            string kept = manager.CreateHelpDocument(account, new DocumentEntity { DocumentName = "Leave policy" });
            // This entry's own name lacks "policy", so it could only match through its file, and
            // that hit is left out.
            manager.CreateHelpDocument(account, new DocumentEntity { DocumentName = "Old rules", DocumentUrl = old.DocumentUrl, InRecycleBin = "Yes" });

            // Only the entry whose name contains "policy" comes back.
            Assert.Equal(new[] { kept }, manager.GetFilteredHelpDocumentsUser(account, "", "policy", "", "", "").Select(d => d.RowKey));
        }

        [Fact]
        public void DeletingAHelpFolderDeletesASubfolderWithADotInItsNameAndItsDocuments()
        {
            string top = manager.CreateHelpDocument(account, new DocumentEntity { DocumentName = "Guides", IsFolder = "True", FolderUrl = "/HelpDocuments/Guides" });
            // The subfolder's name contains a dot, and it hangs under the top folder by
            // ParentFolderID.
            string release = manager.CreateHelpDocument(account, new DocumentEntity { DocumentName = "Release 2.0", IsFolder = "True", ParentFolderID = top });
            manager.CreateHelpDocument(account, new DocumentEntity { DocumentName = "Notes.docx", IsFolder = "False", ParentFolderID = release });

            Assert.True(manager.DeleteHelpFolderandSubFolder(account, top, "Ann", false));
            // Deleting the top folder leaves the account with no help documents at all.
            Assert.Empty(manager.GetHelpDocuments(account));
        }

        [Fact]
        public void ReadOnlyBusinessAreasDoNotLowerAManagedDocumentAndBlankAreasMatchNothing()
        {
            // The full business area is a single space, and Legal is read-only.
            var user = new UsersEntity { PartitionKey = account, RowKey = Guid.NewGuid().ToString("N"), UserName = "Al", UserType = "Business User", BusinessArea = " ", BusinessAreaRead = "Legal" };
            new TableStorageHandler().InsertItem("Users", user, false);
            // Each call gets fresh entities, so a permission given in one call cannot carry into
            // the next.
            Func<DocumentEntity[]> docs = () => new[] { new DocumentEntity { RowKey = "own", CreatedBy = "Al", BusinessAreaPath = "Legal" }, new DocumentEntity { RowKey = "other", CreatedBy = "Bea" } };

            // "own" keeps Manage even though Legal is only readable. "other" has no area, and the
            // blank area matches nothing, so it is dropped.
            Assert.Equal(new[] { "own:Manage" }, manager.EnumGetDocumentsByPermission(account, user.RowKey, docs()).Select(d => d.RowKey + ":" + d.Permission));
            // The by-contract variant, with an empty contract, gives the same result.
            Assert.Equal(new[] { "own:Manage" }, manager.EnumGetDocumentsByPermissionbyContract(account, user.RowKey, docs(), "").Select(d => d.RowKey + ":" + d.Permission));
        }

        [Fact]
        public void BeingItsReviewerDoesNotLowerAManagedDocument()
        {
            var user = new UsersEntity { PartitionKey = account, RowKey = Guid.NewGuid().ToString("N"), UserName = "Al", UserType = "Business User" };
            new TableStorageHandler().InsertItem("Users", user, false);
            Func<DocumentEntity[]> docs = () => new[] { new DocumentEntity { RowKey = "own", CreatedBy = "Al", Reviewers = "Al" }, new DocumentEntity { RowKey = "shared", CreatedBy = "Bea", Reviewers = "Al" } };

            // The user's own document stays Manage, while another's document that names the user
            // as reviewer gets Contribute.
            Assert.Equal(new[] { "own:Manage", "shared:Contribute" }, manager.EnumGetDocumentsByPermission(account, user.RowKey, docs()).Select(d => d.RowKey + ":" + d.Permission).OrderBy(p => p));
            Assert.Equal(new[] { "own:Manage", "shared:Contribute" }, manager.EnumGetDocumentsByPermissionbyContract(account, user.RowKey, docs(), "").Select(d => d.RowKey + ":" + d.Permission).OrderBy(p => p));
        }

        /// <summary>An untagged document of the account, and Al, an enabled user.</summary>
        private DocumentEntity UntaggedDocumentAndAl()
        {
            DocumentEntity doc = StoreDocument("memo.txt", Encoding.UTF8.GetBytes("memo"));
            // Clearing ContractID and saving makes the document untagged.
            doc.ContractID = "";
            manager.UpdateDocument(account, doc.RowKey, doc);
            // The enabled user has an O365 address, which is the form the global owner list uses.
            new TableStorageHandler().InsertItem("Users", new UsersEntity { PartitionKey = account, RowKey = Guid.NewGuid().ToString("N"), UserName = "Al", O365EmailID = "al@contoso.com" }, false);
            return doc;
        }


        [Fact]
        public void AGlobalOwnerGetsFullControlOnUntaggedDocuments()
        {
            DocumentEntity doc = UntaggedDocumentAndAl();
            // RolesOn reads the roles the site gives the named user on the file.
            Assert.True(manager.UpdateGlobalOwnerforContractFolder(account, "al@contoso.com"));
            Assert.Equal(new[] { "Full Control" }, TestSite.RolesOn(host, doc.DocumentUrl, "al@contoso.com"));
        }

        [Fact]
        public void GlobalOwnersGivenTogetherGetFullControlOnUntaggedDocuments()
        {
            DocumentEntity doc = UntaggedDocumentAndAl();
            // The addresses are separated by ';'. The second one, which has no Users row in the
            // account, still gets full control.
            Assert.True(manager.UpdateGlobalOwnerforContractFolder(account, "al@contoso.com;bea@contoso.com"));
            Assert.Equal(new[] { "Full Control" }, TestSite.RolesOn(host, doc.DocumentUrl, "bea@contoso.com"));
        }
    }
}
