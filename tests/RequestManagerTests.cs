/*
 * Exercises RequestManager against table storage and the shared "requests" queue. Request builds
 * an entity with the columns the create form posts, and Create saves it through CreateRequest and
 * hands back the RowKey the manager assigned. The tests then read, filter, update and delete
 * requests through the manager's other methods. RequestMessages drains this account's messages off
 * the queue, so each check on announcements sees only what the test itself caused. Rows the
 * manager only reads, such as workflows, contracts, users, business areas and request fields, are
 * put straight into tables with TableStorageHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Queue;
using Xunit;

namespace Cyvivik.eContracts365.Tests
{
    public class RequestManagerTests
    {
        /// <summary>
        /// A new account for every test instance keeps the rows and queue messages of different
        /// tests apart.
        /// </summary>
        readonly string account = Guid.NewGuid().ToString("N");
        readonly RequestManager.RequestManager manager = new RequestManager.RequestManager();
        readonly TableStorageHandler storage = new TableStorageHandler();

        // A request as the pipeline's create form posts it: the declared columns it always sends.
        IRequestEntity Request(string title, string status = "New", string draft = "No", string createdBy = "Bea", string areaPath = "Sales")
        {
            // Columns are added by name; a caller can change one later through the indexer, as the
            // bin test does with InRecycleBin.
            IRequestEntity request = new IRequestEntity();
            request.Add("RequestTitle", title);
            request.Add("RequestType", "NDA");
            request.Add("Status", status);
            request.Add("IsDraft", draft);
            request.Add("CreatedBy", createdBy);
            request.Add("Requestor", createdBy);
            request.Add("BusinessAreaOwners", "");
            request.Add("ContractAreaAdministrators", "");
            request.Add("BusinessAreaPath", areaPath);
            request.Add("InRecycleBin", "No");
            return request;
        }

        string Create(IRequestEntity request)
        {
            // CreateRequest must report success, and it leaves the new RowKey on the entity it was
            // given, which is what Create returns.
            Assert.True(manager.CreateRequest(account, request));
            return request.RowKey;
        }

        // The request messages of this account on the "requests" queue (taken off the queue).
        List<string> RequestMessages()
        {
            // The queue is shared by every account whose tests run against the same storage.
            CloudQueue queue = storage.GetCloudStorageAccount().CreateCloudQueueClient().GetQueueReference("requests");
            List<string> mine = new List<string>();
            IEnumerable<CloudQueueMessage> batch;
            // Other accounts' messages stay and come round again: one pass over the queue is enough.
            HashSet<string> seen = new HashSet<string>();
            // Each batch takes up to 32 messages and hides them for two seconds. seen drops ids
            // already met, so the loop stops after one pass over the queue, once a batch brings
            // back only repeats or nothing.
            while ((batch = queue.GetMessages(32, TimeSpan.FromSeconds(2)).Where(m => seen.Add(m.Id)).ToList()).Any())
            {
                // A message belongs to this account when its TenantID element holds the account
                // id.
                foreach (CloudQueueMessage message in batch.Where(m => m.AsString.Contains("<TenantID>" + account + "</TenantID>")))
                {
                    mine.Add(message.AsString);
                    // Deleted so that a later call in the same test does not find it again.
                    queue.DeleteMessage(message);
                }
            }
            return mine;
        }

        [Fact]
        public void RequestIsCreatedReadEditedAndDeleted()
        {
            string id = Create(Request("Office lease"));
            // Creating a non-draft request announces it with a Created message carrying its id.
            Assert.Contains(RequestMessages(), m => m.Contains("<RequestID>" + id + "</RequestID>") && m.Contains("<Request>Created</Request>"));

            // Looked up by title with an empty id, it must be the row just created.
            RequestEntity stored = manager.GetRequestDetails(account, "", "Office lease");
            Assert.Equal(id, stored.RowKey);
            // GetRequestDetailsAll gives the row's columns by name, including BusinessAreaPath
            // from the form.
            Assert.Equal("Sales", manager.GetRequestDetailsAll(account, id)["BusinessAreaPath"].StringValue);

            stored.RequestTitle = "Office lease 2";
            // The whole entity is written back under the same id.
            manager.UpdateRequest(account, id, stored);
            Assert.Equal("Office lease 2", manager.GetRequestDetails(account, id, "").RequestTitle);

            manager.DeleteRequest(account, id);
            // A deleted request is no longer found and comes back null.
            Assert.Null(manager.GetRequestDetails(account, id, ""));
        }

        [Fact]
        public void DraftIsAnnouncedOnlyWhenSubmittedAndStatusTimeIsCounted()
        {
            string id = Create(Request("Supply", draft: "Yes"));
            // A draft is saved without any message.
            Assert.Empty(RequestMessages());

            // An update holding only IsDraft and Requestor changes those columns; submitting the
            // draft is what sends the message.
            IRequestEntity submit = new IRequestEntity();
            submit.Add("IsDraft", "No");
            submit.Add("Requestor", "Bea");
            Assert.True(manager.UpdateRequest(account, id, submit));
            Assert.Contains(RequestMessages(), m => m.Contains("<RequestID>" + id + "</RequestID>") && m.Contains("<Requestor>Bea</Requestor>"));

            // Two days in "New", then approved: the two days go to the New counter and the clock restarts.
            RequestEntity request = manager.GetRequestDetails(account, id, "");
            // Backdating the last status change by two days makes the elapsed time known.
            request.StatusDateChangedOn = DateTime.UtcNow.AddDays(-2);
            request.Status = "Approved";
            manager.UpdateRequest(account, id, request);
            RequestEntity stored = manager.GetRequestDetails(account, id, "");
            Assert.Equal("Approved", stored.Status);
            // StatusNew counts hours: two days of 24 hours give 48, added to the counter of the
            // status being left.
            Assert.Equal(48, stored.StatusNew);
            // The status clock restarts at the time of the update.
            Assert.Equal(DateTime.UtcNow.Date, stored.StatusDateChangedOn.Value.Date);
        }

        [Fact]
        public void PipelineListsFilterSearchAndSort()
        {
            // Five requests: two match a New or On Hold filter, one is Completed, one is in the
            // bin and one is another user's draft.
            Create(Request("Alpha lease"));
            Create(Request("Beta lease", status: "On Hold"));
            Create(Request("Gamma lease", status: "Completed"));
            IRequestEntity binned = Request("Delta lease");
            binned["InRecycleBin"].StringValue = "Yes";
            Create(binned);
            Create(Request("Epsilon lease", draft: "Yes", createdBy: "Cy"));

            // GetRequests returns all five, the binned request and the draft included.
            Assert.Equal(5, manager.GetRequests(account).Count());
            // The saved filter "Status:New,On Hold" and the keyword narrow the user's requests; the bin and others' drafts stay out.
            Assert.Equal(new[] { "Beta lease", "Alpha lease" }, manager.GetFilteredRecords(account, "", "", "bea", "LEASE", "Status:New,On Hold", "RequestTitle", "desc", "All").Select(r => r.RequestTitle));
            // The bin view returns only the binned request; user names match regardless of case.
            Assert.Equal(new[] { "Delta lease" }, manager.GetFilteredRecords(account, "", "", "bea", "", "", "", "", "In Recycle Bin").Select(r => r.RequestTitle));
            // Drafts are shown in the Draft view to their creator.
            Assert.Equal(new[] { "Epsilon lease" }, manager.GetFilteredRecords(account, "", "", "cy", "", "", "", "", "Draft").Select(r => r.RequestTitle));
            // A filter or sort on a column the request does not have is refused, not run: a refused filter
            // gives no requests rather than the list narrowed so far; a refused sort leaves the list unsorted.
            Assert.Empty(manager.GetFilteredRecords(account, "", "", "bea", "", "Nope:1", "", "", ""));
            // The filter keeps its two requests when only the sort column is unknown.
            Assert.Equal(2, manager.GetFilteredRecords(account, "", "", "bea", "", "Status:New,On Hold", "Nope", "", "All").Count());
        }

        [Fact]
        public void PermissionFollowsTheUsersRoleOnEachRequest()
        {
            string userID = Guid.NewGuid().ToString();
            // The user is a Business User who reads the Legal area and is given no role on the
            // other areas.
            storage.InsertItem("Users", new UsersEntity { PartitionKey = account, RowKey = userID, UserName = "Cy", UserType = "Business User", BusinessAreaRead = "Legal" });
            // Created by the user, so it gets Manage.
            Create(Request("Own", createdBy: "Cy"));
            IRequestEntity approver = Request("Approver", createdBy: "Bea", areaPath: "Other");
            // The user is named among the approvers, so it gets Contribute.
            approver.Add("Approvers", "Cy");
            Create(approver);
            // The request lies in an area the user may read, so it gets View.
            Create(Request("Read", areaPath: "Legal"));
            // The user neither created nor approves it, and its area is not readable, so it is
            // left out.
            Create(Request("Unrelated", areaPath: "Other"));
            // Names are matched whole ("Cy" is not "Cyd"), and the user's empty business area matches no request's empty area.
            Create(Request("Cyd's", createdBy: "Cyd", areaPath: "Other"));
            Create(Request("No area", areaPath: ""));
            IRequestEntity draft = Request("Draft", draft: "Yes", areaPath: "Other");
            // A draft assigned to the user is still left out of the result.
            draft.Add("AssignedTo", "Cy");
            Create(draft);

            // Sorted by title, each paired with the permission the manager set.
            var permissions = manager.GetRequestsByPermission(account, userID, manager.GetRequests(account)).OrderBy(r => r.RequestTitle).Select(r => r.RequestTitle + ":" + r.Permission);
            Assert.Equal(new[] { "Approver:Contribute", "Own:Manage", "Read:View" }, permissions);
            // An unknown user id gives no requests.
            Assert.Empty(manager.GetRequestsByPermission(account, "no such user", manager.GetRequests(account)));
        }

        [Fact]
        public void RequestTypeIsAddedRenamedAndDeleted()
        {
            // A type's fields are Metadata elements inside a Metadata root. The display name holds
            // a bare ampersand and comes back as written.
            string metadata = "<Metadata><Metadata><FieldName>Counterparty</FieldName><FieldType>Text</FieldType><FieldDisplayName>Counterparty & Co</FieldDisplayName></Metadata></Metadata>";
            manager.AddRequestType(account, new RequestTypesEntity { RequestType = "NDA", Metadata = metadata, CreatedBy = "Bea", Created = DateTime.UtcNow });
            // Fetched by name to learn the RowKey the manager gave it.
            RequestTypesEntity type = manager.GetRequestTypeDetailsByTypeName(account, "NDA");
            Assert.Equal("Counterparty & Co", manager.GetRequestTypeMetadata(account, type.RowKey).Single().FieldDisplayName);
            // Lists the types that hold a field with this FieldName.
            Assert.Equal(new[] { "NDA" }, manager.GetRequestTypesAllByFieldName(account, "Counterparty").Select(t => t.RequestType));

            // Renaming keeps who created the type and its fields.
            manager.UpdateRequestType(account, type.RowKey, new RequestTypesEntity { RequestType = "Non-disclosure", ModifiedBy = "Cy" });
            RequestTypesEntity renamed = manager.GetRequestTypeDetails(account, type.RowKey);
            Assert.Equal("Non-disclosure", renamed.RequestType);
            // CreatedBy survives, though the update entity leaves it empty.
            Assert.Equal("Bea", renamed.CreatedBy);
            // The fields are found under the new name.
            Assert.Equal("Counterparty", manager.GetRequestTypeMetadataByType(account, "Non-disclosure").Single().FieldName);

            manager.DeleteRequestType(account, type.RowKey);
            // After deletion the type is not found.
            Assert.Null(manager.GetRequestTypeDetails(account, type.RowKey));
        }

        [Fact]
        public void ARequestTypeSavedForAreasGoesPastANameThatIsNotStored()
        {
            // Two top-level areas: HR already carries NDA, and Legal carries none.
            foreach (string name in new[] { "Legal", "HR" })
                storage.InsertItem("BusinessAreas", new BusinessAreasEntity { PartitionKey = account, RowKey = name, ParentBusinessAreaID = "0", BusinessAreaName = name, RequestType = name == "HR" ? "NDA" : "" }, false);
            // Names are separated by semicolons. "Gone" matches no stored area and is passed over,
            // and Legal gets NDA. HR, which is not named, loses NDA, as the next lines check.
            manager.UpdateBusinessArea(account, new BusinessAreasEntity { BusinessAreaName = "Gone;Legal;", RequestType = "NDA" });
            Assert.Equal("NDA", manager.GetBusinessAreaByName(account, new BusinessAreasEntity { BusinessAreaName = "Legal" }).Single().RequestType);
            Assert.Equal("", manager.GetBusinessAreaByName(account, new BusinessAreasEntity { BusinessAreaName = "HR" }).Single().RequestType);
        }

        [Fact]
        public void ATypeWithoutFieldsGetsTheAccountFieldsWhoseHelpHasAngleBrackets()
        {
            // An account-level field whose description and help text hold <, & and >.
            storage.InsertItem("RequestFields", new RequestFieldsEntity { PartitionKey = account, RowKey = "f", FieldName = "Amount", FieldGroup = "Primary Fields", Order = "1", Description = "Amount < 5000 & more", HelpText = "Say > 0" }, false);
            // Empty metadata gives the type no fields of its own.
            manager.AddRequestType(account, new RequestTypesEntity { RequestType = "NDA", Metadata = "", CreatedBy = "Bea", Created = DateTime.UtcNow });
            // The type's metadata falls back to the account's fields, which are read despite those
            // characters.
            Assert.Equal("Amount", manager.GetRequestTypeMetadataByType(account, "NDA").Single().FieldName);
        }

        [Fact]
        public void ApprovalActivitiesAndPendingActionsOfARequest()
        {
            // The type names a document template and a required field shown in the edit form; the
            // request is given neither.
            manager.AddRequestType(account, new RequestTypesEntity { RequestType = "NDA", DocumentTemplate = "Lease form", Metadata = "<Metadata><Metadata><FieldName>Counterparty</FieldName><FieldDisplayName>Counterparty</FieldDisplayName><Required>true</Required><ShowInEditForm>true</ShowInEditForm></Metadata></Metadata>" });
            string id = Create(Request("Office lease"));
            // Five days ago, so a two-day task is three days overdue.
            DateTime start = DateTime.UtcNow.Date.AddDays(-5);
            // A workflow on the request itself.
            storage.InsertItem("Workflows", new WorkflowEntity { PartitionKey = account, RowKey = Guid.NewGuid().ToString(), Object = "Requests", ObjectID = id, WorkflowTitle = "Approve lease", WorkflowType = "Request Approval", Status = "In Progress", StartDate = start, DurationPerTask = "2", Participants = "Cy", AutoUpdateStatus = "Yes" });
            // A workflow on a contract whose parent is the request. Because it is completed, it is
            // an activity but not a pending action.
            storage.InsertItem("Workflows", new WorkflowEntity { PartitionKey = account, RowKey = Guid.NewGuid().ToString(), Object = "Contracts", ObjectID = "c1", ParObject = "Requests", ParObjectID = id, WorkflowTitle = "Review", WorkflowType = "Request Review", Status = "Completed", StartDate = start });
            // A workflow of another request, which must not be listed.
            storage.InsertItem("Workflows", new WorkflowEntity { PartitionKey = account, RowKey = Guid.NewGuid().ToString(), Object = "Requests", ObjectID = "another", WorkflowTitle = "Other", Status = "In Progress", StartDate = start });

            var activities = manager.GetRequestActivity(account, id).OrderBy(a => a.WorkflowTitle).ToList();
            Assert.Equal(new[] { "Approve lease", "Review" }, activities.Select(a => a.WorkflowTitle));
            // DueDate is StartDate plus DurationPerTask days, compared as a UTC date.
            Assert.Equal(start.AddDays(2), activities[0].DueDate.Value.ToUniversalTime().Date);
            Assert.Equal("Request Approval", activities[0].ActivityType);

            Dictionary<string, string> pending = manager.GetRequestPendingAction(account, id);
            // A missing template and missing metadata are each reported by name under their own
            // key.
            Assert.Equal("Missing Document Template(s): Lease form", pending["JustInfoTemplate"]);
            Assert.Equal("Missing Required Metadata : Counterparty", pending["JustInfoRequired"]);
            // The overdue in-progress task is reported with its participants.
            Assert.Contains("Delayed WorkFlow Task:Approve lease Assigned To: Cy", pending["JustInfoActivity"]);
            Assert.DoesNotContain("Review", pending["JustInfoActivity"]);
            // An unknown request gives an empty dictionary.
            Assert.Empty(manager.GetRequestPendingAction(account, "no such request"));
        }

        [Fact]
        public void RequestFindsTheContractsMadeFromIt()
        {
            // Three contracts, of which the request names only two.
            foreach (string title in new[] { "Lease B", "Lease A", "Other" })
                storage.InsertItem("Contracts", new ContractsEntity { PartitionKey = account, RowKey = Guid.NewGuid().ToString(), ContractTitle = title });
            IRequestEntity request = Request("Office lease");
            // Titles are separated by semicolons, with spaces and a trailing separator.
            request.Add("RelatedContracts", "Lease B; Lease A;");
            string id = Create(request);

            // The named contracts come back ordered by title, with the spaces trimmed.
            Assert.Equal(new[] { "Lease A", "Lease B" }, manager.GetRelatedContractToRequest(account, id).Select(c => c.ContractTitle));
            // The same answer is expected inside a web request scope.
            using (new WebRequestScope())
            {
                Assert.Equal(new[] { "Lease A", "Lease B" }, manager.GetRelatedContractToRequest(account, id).Select(c => c.ContractTitle));
            }
            // An unknown request gives null rather than an empty list.
            Assert.Null(manager.GetRelatedContractToRequest(account, "no such request"));
        }
    }
}
