/*
 * Drives the settings controller's master-data actions as MVC would, one fresh account per test
 * instance. The constructor attaches a session holding the account and sets an admin principal on
 * the ambient context. Post then builds each call as its own POST request with form fields and a
 * new controller. Most actions answer with a JsonResult wrapping a SimpleJSONResponse, whose ID
 * holds the payload and whose ErrorMessage holds the message; a few return raw lists, which the
 * tests cast directly. Store and MappedFields reach table storage directly, to seed rows owned by
 * other features and to read stored mappings back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.SessionState;
using Cyvivik.eContracts365.SPWeb.Controllers;
using Cyvivik.eContracts365.SPWeb.Models;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using SignInService;
using Xunit;

namespace Cyvivik.eContracts365.Tests
{
    /// <summary>
    /// The master-data settings (SettingsController.MasterData): contract statuses, default milestones, projects, contract
    /// fields, lookups, the field mapping and the two pages, called as MVC calls them in a request of a fresh account.
    /// </summary>
    public class SettingsMasterDataTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each fact's statuses, milestones and fields apart from
        /// every other fact.
        /// </summary>
        readonly string account = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Field initializers run before the constructor body, so the constructor's use of
        /// HttpContext.Current relies on this scope already being in place.
        /// </summary>
        readonly WebRequestScope scope = new WebRequestScope();
        /// <summary>
        /// Its identity name is the value the status test expects in UpdatedBy.
        /// </summary>
        readonly IPrincipal admin = new GenericPrincipal(new GenericIdentity("ann@contoso.com"), new[] { "Admin" });

        public SettingsMasterDataTests()
        {
            // Attaches an in-process session (20-minute timeout, cookie mode) to the ambient
            // context, so code reading HttpContext.Current.Session also finds the account and not
            // only the controller's own request.
            SessionStateUtility.AddHttpSessionStateToContext(HttpContext.Current, new HttpSessionStateContainer("s", new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current.Session["AccountID"] = account;
            HttpContext.Current.User = admin;
        }

        public void Dispose()
        {
            // xUnit disposes the instance after each fact, which ends the request scope before the
            // next test's scope opens.
            scope.Dispose();
        }

        /// <summary>A controller in a POST request of the account with the given form fields (name, value, name, value ...).</summary>
        SettingsController Post(params string[] form)
        {
            // Form fields come in name/value pairs, as in Post("id", key); the tests send "id" to
            // some actions and "Id" to others, each matching the name that action is called with
            // here.
            var http = new TestRequest("http://localhost/", "POST") { User = admin };
            http.Session["AccountID"] = account;
            for (int i = 0; i < form.Length; i += 2) http.Request.Form[form[i]] = form[i + 1];
            var controller = new SettingsController();
            controller.ControllerContext = new ControllerContext(http, new RouteData(), controller);
            return controller;
        }

        static SimpleJSONResponse Answer(JsonResult result)
        {
            // Throws InvalidCastException when Data holds something else, which is why the
            // list-returning actions are cast without this helper.
            return (SimpleJSONResponse)result.Data;
        }

        static void Store(string table, ITableEntity entity)
        {
            // Seeds rows the master-data actions only read, such as tasks, lookup types and status
            // forms, so their usage checks can be tested.
            new TableStorageHandler().Insert(table, entity, false);
        }

        List<ContractFieldsEntity> MappedFields()
        {
            // Filters the MappingFields table on the account's partition and orders by
            // CustomTitle, so "APM1" comes before "APM2".
            var query = new TableQuery<ContractFieldsEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, account));
            return new TableStorageHandler().GetTableReference("MappingFields").ExecuteQuery(query).OrderBy(f => f.CustomTitle).ToList();
        }

        [Fact]
        public void ContractStatusesAreAddedWithColourAndToSignChangedAndDeleted()
        {
            // The form value "Yes" for ToSign is stored as true.
            Assert.Equal("Inserted successfully", Answer(Post("Status", "Signed", "ToSign", "Yes", "DisplayOrder", "2", "Color", "#00ff00").SaveContractStatusMasterData()).ErrorMessage);
            var status = ((List<ContractStatusEntity>)Answer(Post().ViewContractStatusMasterData()).ID).Single();
            Assert.True(status.ToSign);
            Assert.Equal("ann@contoso.com", status.UpdatedBy);
            // The colour lookup takes the status row key under the lower-case "id" field.
            Assert.Equal("#00ff00", Answer(Post("id", status.RowKey).ViewColorForContractStatus()).ID);

            // Sending the row key as "Id" updates the existing status instead of adding one; the
            // details action returns the row as a JSON string, hence the substring check.
            Post("Id", status.RowKey, "Status", "Signed", "ToSign", "No", "DisplayOrder", "3", "Color", "#0000ff").SaveContractStatusMasterData();
            Assert.Contains("\"Color\":\"#0000ff\"", (string)Answer(Post("ContractStatusId", status.RowKey).ViewContractStatusDetails()).ID);

            Assert.Equal("Contract status deleted successfully.", Answer(Post("id", status.RowKey).DeleteContractStatus()).ErrorMessage);
            Assert.Empty((List<ContractStatusEntity>)Answer(Post().ViewContractStatusMasterData()).ID);
        }

        [Fact]
        public void AContractStatusNeedsANameOnceAndDetailsNeedAnId()
        {
            // A whitespace-only status name fails.
            Assert.Equal("Failed", Answer(Post("Status", " ", "DisplayOrder", "1").SaveContractStatusMasterData()).Response);
            Post("Status", "Draft", "DisplayOrder", "1").SaveContractStatusMasterData();
            // A second status differing only in case from "Draft" also fails, so names are
            // compared case-insensitively.
            Assert.Equal("Failed", Answer(Post("Status", "draft", "DisplayOrder", "1").SaveContractStatusMasterData()).Response);
            Assert.Equal("Not a valid Contract Status Id.", Answer(Post().ViewContractStatusDetails()).ErrorMessage);
        }

        [Fact]
        public void DefaultMilestonesNeedAUniqueCodeAndNameAndStayWhileAProjectIsAtThem()
        {
            Assert.Equal("Inserted successfully", Answer(Post("Code", "M1", "Name", "Kick-off", "DisplayOrder", "1", "IsActive", "true").SaveDefaultMilestoneMasterData()).ErrorMessage);
            // The milestone code check ignores case, so "m1" clashes with "M1", and an empty code
            // is refused as well.
            Assert.StartsWith("Unable to add", Answer(Post("Code", "m1", "Name", "Other", "DisplayOrder", "2", "IsActive", "true").SaveDefaultMilestoneMasterData()).ErrorMessage);
            Assert.StartsWith("Unable to add", Answer(Post("Code", "", "Name", "Other", "DisplayOrder", "2", "IsActive", "true").SaveDefaultMilestoneMasterData()).ErrorMessage);
            var milestone = ((List<DefaultMilestoneEntity>)((JsonResult)Post("msCode", "M1").GetDefaultMilestoneValuesByCode()).Data).Single();
            Assert.Equal("Kick-off", milestone.Name);

            // Saving a project at the milestone's row key links the two, which is what blocks the
            // delete that follows.
            Post("MilestoneId", milestone.RowKey, "OverDue", "2027-01-31", "Progress", "10").SaveProjectDetails();
            Assert.Equal("Cannot delete the milestone as a project is linked to it.", Answer(Post("id", milestone.RowKey).DeleteDefaultMilestoneDetail()).ErrorMessage);
        }

        [Fact]
        public void ProjectsAreSetUpAtAMilestoneUpdatedAndDeleted()
        {
            Post("Code", "M1", "Name", "Kick-off", "DisplayOrder", "1", "IsActive", "true").SaveDefaultMilestoneMasterData();
            string milestoneId = ((List<DefaultMilestoneEntity>)Answer(Post().ViewDefaultMilestoneMasterData()).ID).Single().RowKey;
            // An empty ActualStartDate in the form is stored as null, as the next assertions
            // confirm.
            Assert.Equal("Inserted successfully", Answer(Post("MilestoneId", milestoneId, "OverDue", "2027-01-31", "Progress", "10", "Description", "Roll-out", "ActualStartDate", "").SaveProjectDetails()).ErrorMessage);
            var project = ((List<ProjectEntity>)Answer(Post().ViewProjectMasterData()).ID).Single();
            Assert.Null(project.ActualStartDate);
            // Despite its name, this lookup is given the milestone code "M1" and returns the
            // projects at that milestone.
            Assert.Equal("Roll-out", ((List<ProjectEntity>)((JsonResult)Post("msCode", "M1").GetProjectMilestoneValuesById()).Data).Single().Description);
            Assert.Equal("Kick-off", ((List<DefaultMilestoneEntity>)Answer(Post("ProjectId", project.RowKey).ViewProjectMilestoneMasterDataById()).ID).Single().Name);

            // Posting the project's row key as "Id" updates it, changing its progress from 10 to
            // 50.
            Post("Id", project.RowKey, "MilestoneId", milestoneId, "OverDue", "2027-02-28", "Progress", "50", "CaseId", "7", "Description", "Roll-out").SaveProjectDetails();
            Assert.Equal(50, ((ProjectEntity)Answer(Post("id", project.RowKey).ViewMilestoneDetails()).ID).Progress);
            Assert.Equal("Not a valid project Id.", Answer(Post().ViewProjectDetails()).ErrorMessage);
            Assert.Equal("Project deleted successfully.", Answer(Post("ProjectId", project.RowKey).DeleteProjectDetails()).ErrorMessage);
        }

        [Fact]
        public void ContractFieldsAreAddedSearchedPagedAndDeleted()
        {
            // The stored mapping name comes from CustomTitle; the extra search field does not stop
            // the insert.
            Assert.Equal("Inserted successfully", Answer(Post("Title", "Region", "CustomTitle", "APM1", "SearchTextPage", "p2").SaveContractFieldDetail()).ErrorMessage);
            Post("Title", "Market", "CustomTitle", "APM2").SaveContractFieldDetail();
            Post("Title", "Sub Region", "CustomTitle", "APM3").SaveContractFieldDetail();
            // An empty title is rejected with an error message instead of an inserted row.
            Assert.Equal("Error in inserting record", Answer(Post("Title", "").SaveContractFieldDetail()).ErrorMessage);

            // "region" matches both "Region" and "Sub Region" regardless of case, and sorting by
            // Title descending puts "Sub Region" first. With offset 0 and page size 1, only that
            // row comes back.
            var page = (List<ContractFieldsEntity>)Answer(Post("searchText", "region", "sortColumn", "Title", "sortOrder", "desc", "recordOffset", "0", "pageSize", "1").ViewContractFieldMasterData()).ID;
            Assert.Equal("Sub Region", page.Single().Title);
            Assert.Equal("Deleted successfully.", Answer(Post("id", page.Single().RowKey).DeleteContractFieldDetail()).ErrorMessage);
            Assert.Equal(2, ((List<ContractFieldsEntity>)Answer(Post().ViewContractFieldMasterData()).ID).Count);
        }

        [Fact]
        public void LookupValuesAreRenamedWithTheirTypeAndStayWhileSomethingUsesThem()
        {
            // The first save makes "Region" a value of type "Regions"; the second gives "Europe"
            // the type "Region", so "Region" is now in use as a type.
            Post("Title", "Region", "CustomLookups", "Regions").SaveLookupDetail();
            Post("Title", "Europe", "CustomLookups", "Region").SaveLookupDetail();
            var values = (List<ContractFieldsEntity>)Answer(Post("sortColumn", "Title").ViewLookupTypeMasterData()).ID;
            Assert.Equal(new[] { "Europe", "Region" }, values.Select(v => v.Title));

            string europe = values[0].RowKey, region = values[1].RowKey;
            // "Region" cannot go while "Europe" names it as its type.
            Assert.StartsWith("Cannot delete Region", Answer(Post("id", region, "DeleteValue", "Lookup").DeleteLookupTypeDetail()).ErrorMessage);
            // The edit moves "Europe" from type "Region" to "Area", passing the old type so it can
            // be replaced, which frees "Region" for deletion.
            Assert.Equal("Updated sucessfully", Answer(Post("Id", europe, "Title", "Europe", "CustomLookups", "Area", "EditCheck", "Edit", "LookUpTypeOldValue", "Region", "LookUpType", "Area").SaveLookupDetail()).ErrorMessage);
            Assert.Equal("Deleted successfully.", Answer(Post("id", region, "DeleteValue", "Lookup").DeleteLookupTypeDetail()).ErrorMessage);

            // A task whose Manager matches a TaskOwner value blocks deleting that value, and the
            // message names the task id "T-1".
            Store("ProjectTasks", new ProjectTaskEntity { PartitionKey = account, RowKey = "t1", TaskID = "T-1", Manager = "Bob" });
            Post("Title", "Bob", "CustomLookups", "TaskOwner").SaveLookupDetail();
            string bob = ((List<ContractFieldsEntity>)Answer(Post("searchText", "Bob").ViewLookupTypeMasterData()).ID).Single().RowKey;
            Assert.Equal("Cannot delete Bob as it is used in TaskOwner: T-1", Answer(Post("id", bob, "DeleteValue", "TaskOwner").DeleteLookupTypeDetail()).ErrorMessage);
        }

        [Fact]
        public void LookupTypesAreListedAndByAncestor()
        {
            Store("LookupTypes", new LookupTypeEntity { PartitionKey = account, Id = 1, Name = "Region" });
            // The second type names the first as its ancestor through the string id "1".
            Store("LookupTypes", new LookupTypeEntity { PartitionKey = account, Id = 2, Name = "Country", AncestorId = "1" });
            Assert.Equal(2, ((System.Collections.IList)Post().GetLookupDropdown().Data).Count);
            Assert.Equal("Country", ((List<LookupTypeEntity>)Post("AncestorId", "1").GetAncestorLookupNameValuesByAjax().Data).Single().Name);
            // The select items carry the child's Id as their value, so ancestor "1" yields "2".
            Assert.Equal("2", Post().GetAncestorLookupValue("1").Single().Value);
        }

        [Fact]
        public void TheMappingStoresTheChosenFieldsInOrderAndListsTheColumns()
        {
            Post("Title", "Start", "CustomLookups", "").SaveContractFieldDetail();
            Post("Title", "Zone", "CustomLookups", "Regions").SaveContractFieldDetail();
            // Form keys are mapping columns and values are contract-field titles: EffectiveDate
            // takes "Start" and Region takes "Zone".
            Assert.Equal("Mapping Updated Successfully", Answer(Post("EffectiveDate", "Start", "Region", "Zone").SaveMappingtoDB()).ErrorMessage);

            var mapped = MappedFields();
            // The chosen fields are stored as APM1 and APM2 in that order, and "Zone" keeps its
            // lookup "Regions", while "Start" keeps an empty lookup.
            Assert.Equal(new[] { "APM1:Start", "APM2:Zone:Regions" }, mapped.Select(f => f.CustomTitle + ":" + f.Title + (f.CustomLookups == "" ? "" : ":" + f.CustomLookups)));
            var grid = (List<MappingTable>)Answer(Post().ViewMappingData()).ID;
            // The grid lists eleven mapping rows, starting with "Actual End Date".
            Assert.Equal(11, grid.Count);
            Assert.Equal("Actual End Date", grid[0].ColumnOne);
        }

        [Fact]
        public void AStatusWithASubmitConditionOrAFormInUseCannotGo()
        {
            // Status 4 is linked to a form through a submit condition; status 5 has a form
            // instance in contract "C-1".
            Store("StatusForms", new StatusFormEntity { PartitionKey = account, RowKey = "a", StatusId = 4, FormId = 9, SubmitCondition = "Approved" });
            Store("StatusForms", new StatusFormEntity { PartitionKey = account, RowKey = "b", StatusId = 5, FormId = 10, InstanceGuid = "g-10", ContractID = "C-1" });
            Assert.Equal("Cannot delete the status as it is linked with a submit condition", Post().CheckSubmitCondition(4));
            Assert.Equal("Cannot delete the status as it is linked with a form in C-1", Post().CheckSubmitCondition(5));
            // A status with no linked form row gives an empty string, meaning it may be deleted.
            Assert.Equal("", Post().CheckSubmitCondition(6));
        }

        /// <summary>A controller in a request of the launched session's user, signed in as the site does it (Global.asax: the sign-in stand-in).</summary>
        SettingsController SignedIn(string userName)
        {
            var controller = Post();
            // Post sets the admin principal; clearing it makes the sign-in step set the user from
            // the session's user name instead.
            controller.HttpContext.User = null;
            controller.Session["UserName"] = userName;
            SignInStandIn.SignIn(controller.HttpContext);
            return controller;
        }

        [Fact]
        public void ThePagesOpenForTheInstalledUserWithTheRolesOfTheInstallData()
        {
            // The user from the install data gets the settings page, whose model lists the three
            // settings categories.
            Assert.Equal(new[] { "Contract", "Request", "Legal Entity" }, (List<string>)((ViewResult)SignedIn("Ann Lee").Settings()).Model);
            Assert.IsType<ViewResult>(SignedIn("Ann Lee").MasterData());
        }

        [Fact]
        public void AUserWithoutSuchARoleGetsTheUnauthorizedAccessPage()
        {
            // A user name without a role that opens master data is redirected to
            // Error/UnauthorizedAccess instead.
            var refused = (RedirectToRouteResult)SignedIn("Eve").MasterData();
            Assert.Equal(new object[] { "UnauthorizedAccess", "Error" }, new[] { refused.RouteValues["action"], refused.RouteValues["controller"] });
        }
    }
}
