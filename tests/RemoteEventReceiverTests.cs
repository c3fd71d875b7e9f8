/*
 * Tests LibraryEvent and ListItemEvent. Both take SPRemoteEventProperties that describe a change
 * to a list item, and LibraryEvent updates the account's document, contract, amendment and
 * activity records in table storage. The constructor provisions a site for each test's fresh
 * account through TestSite.Provision and keeps its host URL. Event builds the properties the
 * receivers read: an item in the Contract Documents library with id 1, changed by Ann. Document
 * stores a record directly. Most tests call a receiver in process and then read the records back
 * through DocumentManager and UserActivityManager. One test sends the event over HTTP to a hosted
 * WCF endpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.SPWeb.Services;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.IdentityModel.S2S.Protocols.OAuth2;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.EventReceivers;
using Xunit;
using Docs = Cyvivik.eContracts365.DocumentManager.DocumentManager;

namespace Cyvivik.eContracts365.Tests
{
    /// <summary>
    /// The remote event receivers that SharePoint calls when items of the account's libraries change
    /// (Services/LibraryEvent.svc, Services/ListItemEvent.svc): each test has an account of its own, whose site is a site
    /// of its own in the SharePoint stand-in.
    /// </summary>
    public class RemoteEventReceiverTests
    {
        /// <summary>
        /// Every event and file uses this library title, and record URLs are the host, this title
        /// and the file path.
        /// </summary>
        private const string Library = "Contract Documents";

        private readonly string account = Guid.NewGuid().ToString("N");
        private readonly string host;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own account and its own
        /// site.
        /// </summary>
        public RemoteEventReceiverTests()
        {
            host = TestSite.Provision(account);
        }

        /// <summary>
        /// web is the site URL; beforeUrl and afterUrl are paths relative to the site, empty when
        /// the event has no such side. A missing property dictionary becomes an empty one.
        /// </summary>
        private static SPRemoteEventProperties Event(SPRemoteEventType type, string web, string beforeUrl, string afterUrl, Dictionary<string, object> before = null, Dictionary<string, object> after = null)
        {
            return new SPRemoteEventProperties
            {
                EventType = type,
                ItemEventProperties = new SPRemoteItemEventProperties
                {
                    WebUrl = web, ListTitle = Library, ListItemId = 1, UserDisplayName = "Ann", BeforeUrl = beforeUrl, AfterUrl = afterUrl,
                    BeforeProperties = before ?? new Dictionary<string, object>(), AfterProperties = after ?? new Dictionary<string, object>()
                }
            };
        }

        private DocumentEntity Document(string url, string parentId = null)
        {
            // The name is the last URL segment, and an empty ContractID leaves the record tied to
            // no contract.
            var doc = new DocumentEntity { DocumentName = url.Split('/').Last(), DocumentUrl = url, ParentFolderID = parentId, ContractID = "" };
            // After the upload, doc carries the RowKey that the tests look records up by.
            new Docs().UploadContractDocument(account, doc);
            return doc;
        }

        /// <summary>
        /// The host's example: a file added to the library reaches LibraryEvent over HTTP (the receiver registered on the
        /// library, as the add-in registers it); the document is then read back from storage. RECEIVER_SITE names a running
        /// site to call (e.g. http://127.0.0.1:8080/); else the service is hosted here.
        /// </summary>
        [Fact]
        public void AFileAddedToALibraryIsRecordedAsADocument()
        {
            string site = Environment.GetEnvironmentVariable("RECEIVER_SITE");
            ServiceHost service = null;
            if (string.IsNullOrEmpty(site))
            {
                // Port 0 lets the system choose a free loopback port. The listener is stopped
                // straight away so the service can bind that port.
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                site = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
                free.Stop();
                // LibraryEvent is hosted at the same Services/LibraryEvent.svc path the receiver
                // is registered with, over a basic HTTP binding.
                service = new ServiceHost(typeof(LibraryEvent), new Uri(site + "Services/LibraryEvent.svc"));
                service.AddServiceEndpoint(typeof(IRemoteEventService), new BasicHttpBinding(), "");
                service.Open();
            }
            try
            {
                using (var context = new ClientContext(host))
                {
                    // Creates the library and registers an ItemAdded receiver at the service
                    // address, both sent in one ExecuteQuery.
                    List library = context.Web.Lists.Add(new ListCreationInformation { Title = Library, TemplateType = (int)ListTemplateType.DocumentLibrary });
                    library.EventReceivers.Add(new EventReceiverDefinitionCreationInformation { EventType = EventReceiverType.ItemAdded, ReceiverName = "eContractsItemAdded", ReceiverUrl = site + "Services/LibraryEvent.svc" });
                    context.ExecuteQuery();
                }

                // Adding the file makes the host call the receivers registered on the library.
                RemoteEventHostStandIn.AddFile(host, Library, "NDA.docx", new byte[] { 1, 2, 3 }, "Ann");

                DocumentEntity doc = null;
                // The record is looked for up to 100 times, 200 ms apart (about 20 seconds),
                // because the receiver is reached over HTTP.
                for (int i = 0; i < 100 && doc == null; i++, Thread.Sleep(200))
                    doc = new Docs().GetDocumentsByDocumentUrlForEvntRec(account, host + "/" + Library + "/NDA.docx");
                Assert.NotNull(doc);
                // The record takes its name and creator from the event, has no contract, uses the
                // "General > General" business area path and has an empty IsFolder.
                Assert.Equal(new[] { "NDA.docx", "Ann", "", "General > General", "" }, new[] { doc.DocumentName, doc.CreatedBy, doc.ContractID, doc.BusinessAreaPath, doc.IsFolder });
                Assert.Contains(new UserActivityManager().GetActivities(account), a => a.Activity == "'NDA.docx' created by Ann" && a.ObjectID == doc.RowKey);
            }
            finally
            {
                // The service exists only when it was hosted here, not when RECEIVER_SITE named a
                // running site.
                if (service != null) service.Close();
            }
        }

        [Fact]
        public void AFileInAContractsFolderBelongsToTheContractAndOneInItsAmendmentsFolderIsAnAmendment()
        {
            // The contract's document and amendment folders are server-relative library paths,
            // which the receiver compares with the paths of added files.
            var contract = new ContractsEntity
            {
                PartitionKey = account, RowKey = "C1", ContractTitle = "Supply", Counterparty = "Acme",
                ContractDocumentsUrl = "/" + Library + "/Supply", AmendmentDocumentsUrl = "/" + Library + "/Supply/Amendments"
            };
            new TableStorageHandler().InsertItem("Contracts", contract, false);
            var receiver = new LibraryEvent();

            receiver.ProcessEvent(Event(SPRemoteEventType.ItemAdded, host, "", Library + "/Supply/Terms.docx"));
            DocumentEntity terms = new Docs().GetDocumentsByDocumentUrlForEvntRec(account, host + "/" + Library + "/Supply/Terms.docx");
            // Terms.docx lies in the contract's folder, so its record takes the contract's id,
            // title and counterparty and is marked Uploaded.
            Assert.Equal(new[] { "C1", "Supply", "Acme", "Uploaded" }, new[] { terms.ContractID, terms.ContractTitle, terms.Counterparty, terms.CreationMode });

            // The one-way entry point handles an added file as well; this file lies under the
            // amendments folder.
            receiver.ProcessOneWayEvent(Event(SPRemoteEventType.ItemAdded, host, "", Library + "/Supply/Amendments/Change.docx"));
            DocumentEntity change = new Docs().GetDocumentsByDocumentUrlForEvntRec(account, host + "/" + Library + "/Supply/Amendments/Change.docx");
            Assert.Equal(new[] { "C1", "Amendment" }, new[] { change.ContractID, change.CreationMode });
            AmendmentsEntity amendment = new TableStorageHandler().GetTableReference("Amendments")
                .ExecuteQuery(new Microsoft.WindowsAzure.Storage.Table.TableQuery<AmendmentsEntity>().Where(Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("PartitionKey", "eq", account))).Single();
            // The amendment row points at the new file, under the contract, with the title "New
            // Amendment".
            Assert.Equal(new[] { "C1", "New Amendment", host + "/" + Library + "/Supply/Amendments/Change.docx" }, new[] { amendment.ContractID, amendment.AmendmentTitle, amendment.AttachmentURLs });

            // Told again of a file it knows, it records nothing new.
            receiver.ProcessEvent(Event(SPRemoteEventType.ItemAdded, host, "", Library + "/Supply/Terms.docx"));
            // Two Create activities, one for Terms and one for Change; the repeated event added
            // none.
            Assert.Equal(2, new UserActivityManager().GetActivities(account).Count(a => a.Object == "Document" && a.ActionType == "Create"));
        }

        [Fact]
        public void ADeletedFileLosesItsRecordAndItsFolderCountsOneLess()
        {
            // A folder record that claims one child; IsFolder and NoOfChildDocs are kept as
            // strings.
            var folder = new DocumentEntity { DocumentName = "Supply", DocumentUrl = host + "/" + Library + "/Supply", IsFolder = "True", NoOfChildDocs = "1" };
            new Docs().UploadContractDocument(account, folder);
            DocumentEntity doc = Document(host + "/" + Library + "/Supply/Old.docx", folder.RowKey);

            // A deleting event carries only the before path; the after path is empty.
            new LibraryEvent().ProcessEvent(Event(SPRemoteEventType.ItemDeleting, host, Library + "/Supply/Old.docx", ""));

            Assert.Null(new Docs().GetDocumentDetails(account, doc.RowKey));
            // The parent folder's count drops from "1" to "0".
            Assert.Equal("0", new Docs().GetDocumentDetails(account, folder.RowKey).NoOfChildDocs);
            Assert.Contains(new UserActivityManager().GetActivities(account), a => a.Activity == "'Old.docx' deleted by Ann" && a.ObjectID == doc.RowKey);
        }

        /// <summary>The library with the file of the record, its item carrying the record's DocumentId (as the add-in sets it).</summary>
        private void LibraryFile(string name, DocumentEntity doc)
        {
            using (var context = new ClientContext(host))
            {
                context.Web.Lists.Add(new ListCreationInformation { Title = Library, TemplateType = (int)ListTemplateType.DocumentLibrary });
                // 2048 bytes of content, which the record later reports as "2KB".
                File file = context.Web.GetFolderByServerRelativeUrl(Library).Files.Add(new FileCreationInformation { Url = name, Content = new byte[2048] });
                // DocumentId on the list item ties the library file to the record.
                file.ListItemAllFields["DocumentId"] = doc.RowKey;
                file.ListItemAllFields.Update();
                context.ExecuteQuery();
            }
        }

        [Fact]
        public void ARenamedFileGivesItsRecordTheNewNameAndTheVersionOfTheLibrary()
        {
            DocumentEntity doc = Document(host + "/" + Library + "/Old.docx");
            // The record still says Old.docx, while the library holds New.docx carrying the
            // record's id.
            LibraryFile("New.docx", doc);
            // SharePoint sends the item's publishing level (vti_level, 1: published) before and after.
            var before = new Dictionary<string, object> { { "vti_level", 1 } };
            var after = new Dictionary<string, object> { { "DocumentId", doc.RowKey }, { "vti_level", 1 } };

            // The after properties carry DocumentId, by which the record is found.
            new LibraryEvent().ProcessEvent(Event(SPRemoteEventType.ItemUpdating, host, Library + "/Old.docx", Library + "/New.docx", before, after));

            DocumentEntity renamed = new Docs().GetDocumentDetails(account, doc.RowKey);
            // The record takes the new name and URL, EditedOnline "Yes" and version "1.0" from the
            // library item, the size as "2KB" and the extension as its format.
            Assert.Equal(new[] { "New.docx", host + "/" + Library + "/New.docx", "Yes", "1.0", "2KB", "docx" },
                new[] { renamed.DocumentName, renamed.DocumentUrl, renamed.EditedOnline, renamed.VersionNo, renamed.FileSize, renamed.DocumentFormat });
        }

        [Fact]
        public void AnUpdatedFileWhoseRecordHasAnotherUrlIsFoundByItsDocumentIdAndLogged()
        {
            DocumentEntity doc = Document(host + "/" + Library + "/Draft.docx");
            LibraryFile("Final.docx", doc);

            // No record has the URL Final.docx, so the record can only be found through the
            // DocumentId in the after properties.
            new LibraryEvent().ProcessOneWayEvent(Event(SPRemoteEventType.ItemUpdated, host, Library + "/Final.docx", Library + "/Final.docx",
                after: new Dictionary<string, object> { { "DocumentId", doc.RowKey } }));

            DocumentEntity updated = new Docs().GetDocumentDetails(account, doc.RowKey);
            Assert.Equal(new[] { "Final.docx", host + "/" + Library + "/Final.docx", "Ann" }, new[] { updated.DocumentName, updated.DocumentUrl, updated.ModifiedBy });
            Assert.Contains(new UserActivityManager().GetActivities(account), a => a.Activity == "'Final.docx' updated by: Ann" && a.ObjectID == doc.RowKey);
        }

        [Fact]
        public void ListItemEventTitlesAnItemBeingAddedOrUpdatedAfterItsId()
        {
            var receiver = new ListItemEvent();
            // An adding event for list item 7; the URL is not used by the check.
            SPRemoteEventProperties adding = Event(SPRemoteEventType.ItemAdding, host, "", "Lists/Tasks/7_.000");
            adding.ItemEventProperties.ListItemId = 7;
            // The receiver answers with a Title change of "Item: " followed by the item id.
            Assert.Equal("Item: 7", receiver.ProcessEvent(adding).ChangedItemProperties["Title"]);
            // The update uses Event's default id of 1, and deleting changes no properties.
            Assert.Equal("Item: 1", receiver.ProcessEvent(Event(SPRemoteEventType.ItemUpdating, host, "", "")).ChangedItemProperties["Title"]);
            Assert.Empty(receiver.ProcessEvent(Event(SPRemoteEventType.ItemDeleting, host, "", "")).ChangedItemProperties);
        }

        [Fact]
        public void AFileEditedInPlaceGetsTheLibrarysVersionOnItsRecordAndIsLogged()
        {
            DocumentEntity doc = Document(host + "/" + Library + "/Plan.docx");
            LibraryFile("Plan.docx", doc);

            // The name is unchanged; the update takes version and EditedOnline from the library
            // item and ModifiedBy from the event's user.
            new LibraryEvent().ProcessOneWayEvent(Event(SPRemoteEventType.ItemUpdated, host, Library + "/Plan.docx", Library + "/Plan.docx",
                after: new Dictionary<string, object> { { "DocumentId", doc.RowKey } }));

            DocumentEntity updated = new Docs().GetDocumentDetails(account, doc.RowKey);
            Assert.Equal(new[] { "Yes", "1.0", "Ann" }, new[] { updated.EditedOnline, updated.VersionNo, updated.ModifiedBy });
            Assert.Contains(new UserActivityManager().GetActivities(account), a => a.Activity == "'Plan.docx' updated by: Ann" && a.ObjectID == doc.RowKey);
        }
    }
}
