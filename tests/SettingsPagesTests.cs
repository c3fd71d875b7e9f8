/*
 * Runs the settings controller's page and JSON actions directly, as MVC would call them, against
 * table storage kept under one account id per test. Each test builds its controller through
 * Settings, which puts that account, a user name and a user id into a test request's session. Form
 * builds the posted fields, and Data, Field and Model unpack what an action returns. Render
 * compiles a view from the site's Views/Settings folder and runs it with the action's ViewData,
 * and Posted reads a rendered form back into the fields a browser would post. Tests that insert
 * rows straight into tables use the same account as their partition key, so the controller reads
 * those rows as the session account's data.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Razor;
using System.Web.Razor;
using System.Web.Routing;
using Cyvivik.eContracts365.SPWeb;
using Cyvivik.eContracts365.SPWeb.Controllers;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Xunit;

namespace Cyvivik.eContracts365.Tests
{
    /// <summary>The settings pages and JSON actions of the SettingsController pieces ReplaceUser to IntegrationSettings, called as MVC calls them.</summary>
    public class SettingsPagesTests
    {
        /// <summary>
        /// Thirty-two hex digits with no hyphens ("N" format). xUnit makes a new instance of the
        /// class for each test, so each test reads and writes under its own account, and assertions
        /// such as Single or Empty see only that test's rows.
        /// </summary>
        readonly string account = Guid.NewGuid().ToString("N");

        /// <summary>A controller in a request whose session holds the account (unless withAccount is false) and its launched user.</summary>
        SettingsController Settings(bool withAccount = true, string url = "http://localhost/")
        {
            // A new controller is built on every call, so no controller state carries from one
            // step of a test to the next; only what reached storage does.
            var controller = new SettingsController();
            var http = new TestRequest(url);
            // With withAccount false the session has no AccountID, which drives the actions down
            // their "Account ID Not Available" or failure branches checked at the end of several
            // tests.
            if (withAccount) http.Session["AccountID"] = account;
            // The user name and id are set in both modes, so a call without an account differs
            // only in the missing AccountID.
            http.Session["UserName"] = "Ann";
            http.Session["CurrentUserId"] = 7;
            // The url given to TestRequest is what actions read their query strings from, such as
            // approvalsheetid or requesttypeid in the metadata tests.
            controller.ControllerContext = new ControllerContext(http, new RouteData(), controller);
            return controller;
        }

        /// <summary>
        /// Takes alternating names and values, e.g. Form("RowKey", "", "Active", "false") gives two
        /// fields. An odd count throws at pairs[i + 1], a repeated name keeps its last value, and
        /// Form() gives an empty collection.
        /// </summary>
        static FormCollection Form(params string[] pairs)
        {
            var form = new FormCollection();
            for (int i = 0; i < pairs.Length; i += 2) form[pairs[i]] = pairs[i + 1];
            return form;
        }

        /// <summary>
        /// The cast throws if the action returned anything but a JsonResult, so a test expecting
        /// JSON fails at once on a view or redirect.
        /// </summary>
        static object Data(ActionResult result) { return ((JsonResult)result).Data; }

        /// <summary>
        /// JSON actions that answer with anonymous objects are read through reflection. The name is
        /// matched case-sensitively, which is why tests ask for "Success", "success", "Message" or
        /// "IsSuccess" as each action spells it; a missing name gives a null property and GetValue
        /// then throws.
        /// </summary>
        static object Field(ActionResult result, string name)
        {
            object data = Data(result);
            return data.GetType().GetProperty(name).GetValue(data);
        }

        /// <summary>
        /// Works for both ViewResult and PartialViewResult, since both derive from ViewResultBase;
        /// the model is cast to the type the test names.
        /// </summary>
        static T Model<T>(ActionResult result) { return (T)((ViewResultBase)result).Model; }

        /// <summary>
        /// The page that the site's view Views/Settings/name.cshtml renders for the action's result (compiled as the site's Razor
        /// engine compiles it, in a web request), without its anti-forgery field (made with the machine key of a site's configuration).
        /// </summary>
        static string Render(ActionResult result, string name)
        {
            var view = (ViewResultBase)result;
            // The physical path of the view file inside the site folder; the file is both read as
            // text and handed to the host and the RazorView.
            string path = Path.Combine(PipelineCounterpartyControllerTests.Site(), "Views", "Settings", name + ".cshtml");
            var host = new MvcWebPageRazorHost("~/Views/Settings/" + name + ".cshtml", path);
            // The generated page class gets these namespaces as using directives, so view code can
            // call LINQ, generic collections and the Html helpers.
            foreach (string space in new[] { "System.Linq", "System.Collections.Generic", "System.Web.Mvc", "System.Web.Mvc.Html" }) host.NamespaceImports.Add(space);
            // The token call is removed as literal text before parsing; only this exact spelling
            // is taken out, and every other line of the view is compiled as it stands.
            using (var reader = new StringReader(File.ReadAllText(path).Replace("@Html.AntiForgeryToken()", "")))
            using (new WebRequestScope())
            {
                // The Razor source becomes a CodeDOM compile unit for a class deriving from
                // WebViewPage, named by the host's default namespace and class name.
                var code = new RazorTemplateEngine(host).GenerateCode(reader).GeneratedCode;
                // Each type only stands for its assembly; their locations become the compiler's
                // references, covering MVC, Web Pages, dynamic binding for ViewBag, the table
                // entities and Azure table storage.
                var assemblies = new[] { typeof(Uri), typeof(Enumerable), typeof(HttpContext), typeof(WebViewPage), typeof(System.Web.WebPages.WebPageBase), typeof(Microsoft.CSharp.RuntimeBinder.Binder), typeof(LegalEntity), typeof(Microsoft.WindowsAzure.Storage.Table.TableEntity) };
                var compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromDom(new CompilerParameters(assemblies.Select(t => t.Assembly.Location).ToArray()), code);
                // The page is created by the same namespace and class name the host gave the
                // generated code.
                var page = (WebViewPage)compiled.CompiledAssembly.CreateInstance(host.DefaultNamespace + "." + host.DefaultClassName);
                var http = new PageRequest(HttpContext.Current);
                var routes = new RouteCollection();
                // Routes are registered as the site registers them, so Url helpers build the same
                // addresses the site would, e.g. "/Settings/CustomLookupValues" checked in
                // ListPagesShowAnItemWithAnEmptyName.
                RouteConfig.RegisterRoutes(routes);
                var route = new RouteData();
                // Only the controller value is set, so Url calls that name just an action resolve
                // under Settings.
                route.Values["controller"] = "Settings";
                var writer = new StringWriter();
                var context = new ControllerContext(http, route, new SettingsController());
                // The ViewContext carries the action's ViewData and TempData, so the page sees the
                // same model and ViewBag the action produced, and it writes into the shared
                // writer.
                page.ViewContext = new ViewContext(context, new RazorView(context, path, null, false, null), view.ViewData, view.TempData, writer);
                page.ViewData = view.ViewData;
                // InitHelpers builds Html, Ajax and Url from the ViewContext; Url is replaced
                // afterwards so that links use the routes registered above and not the global
                // route table.
                page.InitHelpers();
                page.Url = new UrlHelper(page.ViewContext.RequestContext, routes);
                // Runs the page with no layout or start pages, writing its HTML into writer, whose
                // text is the returned page.
                page.ExecutePageHierarchy(new System.Web.WebPages.WebPageContext(http, null, null), writer, null);
                return writer.ToString();
            }
        }

        /// <summary>A request for a page, whose addresses are left as routing makes them (Mono's HttpResponse would look for the site's configuration).</summary>
        class PageRequest : HttpContextWrapper
        {
            readonly HttpResponseBase response;
            readonly HttpRequestBase request;
            /// <summary>
            /// Both wrappers are built once, so every read of Response and Request returns the same
            /// wrapped instance.
            /// </summary>
            public PageRequest(HttpContext context) : base(context) { response = new PageResponse(context.Response); request = new PageRequestData(context.Request); }
            public override HttpResponseBase Response { get { return response; } }
            public override HttpRequestBase Request { get { return request; } }
        }

        class PageRequestData : HttpRequestWrapper
        {
            public PageRequestData(HttpRequest request) : base(request) { }
            /// <summary>
            /// The request always reports itself as not local, whatever its address.
            /// </summary>
            public override bool IsLocal { get { return false; } }
        }

        class PageResponse : HttpResponseWrapper
        {
            public PageResponse(HttpResponse response) : base(response) { }
            /// <summary>
            /// Paths are returned unchanged, so links in the rendered page are exactly the routed
            /// paths.
            /// </summary>
            public override string ApplyAppPathModifier(string virtualPath) { return virtualPath; }
        }

        /// <summary>The fields that the page's form for the action posts, as a browser posts them (inputs with their values, selects with their first option).</summary>
        static FormCollection Posted(string page, string action)
        {
            // Takes the first form whose action attribute ends in "/" plus the action name, e.g.
            // "SaveProfile" matches action="/Settings/SaveProfile" but not ".../SaveProfiles".
            // Singleline lets the lazy group span lines up to the first closing tag. With no
            // matching form the group is empty and the result has no fields.
            string form = Regex.Match(page, "<form[^>]*action=\"[^\"]*/" + action + "\"[^>]*>(.*?)</form>", RegexOptions.Singleline).Groups[1].Value;
            var fields = new FormCollection();
            // Every named input is taken with its value attribute, or "" when it has none,
            // including inputs such as unchecked checkboxes; a later input with the same name
            // overwrites an earlier one.
            foreach (Match input in Regex.Matches(form, "<input[^>]*name=\"([^\"]+)\"[^>]*>"))
                fields[input.Groups[1].Value] = Regex.Match(input.Value, "value=\"([^\"]*)\"").Groups[1].Value;
            // A select counts only when its first option follows the opening tag after whitespace;
            // the field takes that option's text, not its value attribute.
            foreach (Match select in Regex.Matches(form, "<select[^>]*name=\"([^\"]+)\"[^>]*>\\s*<option[^>]*>([^<]*)"))
                fields[select.Groups[1].Value] = select.Groups[2].Value;
            return fields;
        }

        [Fact]
        public void CustomLookupsAreCreatedListedAndGetFields()
        {
            // Creating a lookup answers "Saved", and LookUp then lists it as the only lookup of
            // this account.
            Assert.Equal("Saved", Data(Settings().SaveCustomLookup(Form("LookupName", "Regions"))));
            Assert.Equal("Regions", Model<IEnumerable<CustomLookUpEntity>>(Settings().LookUp()).Single().LookupName);
            // The value is posted with spaces around it and is listed below as "North", so the
            // save trims it.
            Assert.Equal("Saved", Data(Settings().SaveCustomLookupField("Regions", " North ", "", "Add")));
            Assert.Equal("Saved", Data(Settings().SaveCustomLookupField("Regions", "East", "", "Add")));
            var page = (ViewResult)Settings().CustomLookupValues("Regions");
            // The values come back in alphabetical order, East before North, whatever order they
            // were added in.
            Assert.Equal(new[] { "East", "North" }, ((IEnumerable<string>)page.ViewBag.LookupFields).ToArray());
            // The search is case-insensitive and returns text: "NOR" finds North and leaves out
            // East.
            Assert.Contains("North", (string)Data(Settings().SearchCustomLookupValues("NOR", "Regions")));
            Assert.DoesNotContain("East", (string)Data(Settings().SearchCustomLookupValues("NOR", "Regions")));
            Assert.Equal("Account ID Not Available", Data(Settings(false).SaveCustomLookup(Form("LookupName", "X"))));
        }

        [Fact]
        public void RequestTypesAreSavedListedSwitchedAndDeleted()
        {
            // An empty RowKey makes a new request type rather than an edit.
            Assert.Equal("Saved", Data(Settings().SaveRequestType(Form("RowKey", "", "RequestType", "NDA request", "Description", "d", "IsRelatedToContract", "No", "ContractArea", "Legal", "DocumentType", "", "DocumentTemplate", ""))));
            var type = Model<IEnumerable<RequestTypesEntity>>(Settings().RequestTypes()).Single();
            Assert.Equal("NDA request", type.RequestType);
            // Posting Active as "false" for the saved key switches the type off, and the list then
            // shows it inactive.
            Assert.Equal("Saved", Data(Settings().SaveRequestTypeActiveStatus(Form("RowKey", type.RowKey, "Active", "false"))));
            Assert.False(Model<IEnumerable<RequestTypesEntity>>(Settings().RequestTypes()).Single().Active);
            // Deleting an unknown key answers an empty string, not the deleted message.
            Assert.Equal("", Data(Settings().DeleteRequestType("no-such-type")));
            Assert.Equal("Request Type Deleted", Data(Settings().DeleteRequestType(type.RowKey)));
            Assert.Empty(Model<IEnumerable<RequestTypesEntity>>(Settings().RequestTypes()));
        }

        [Fact]
        public void RequestFieldsAreNamedFromTheirDisplayNameAndListedByGroup()
        {
            // The field name is built from the display name with spaces and brackets dropped:
            // "Start Date (UTC)" gives "StartDateUTC".
            Assert.Equal("StartDateUTC", ((RequestFieldsEntity)Data(Settings().SaveRequestField(Form("RowKey", "", "FieldDisplayName", "Start Date (UTC)", "FieldType", "Date", "FieldGroup", "", "Order", "1", "RequestTypes", "")))).FieldName);
            // An HTML-encoded display name is stored decoded, so "R&amp;D budget" comes back as
            // "R&D budget" below.
            Settings().SaveRequestField(Form("RowKey", "", "FieldDisplayName", "R&amp;D budget", "FieldType", "Number", "FieldGroup", "Primary Fields", "Order", "1", "RequestTypes", ""));
            // RequestFields lists only fields outside the primary group, so the "Primary Fields"
            // one is left out here and shown by RequestFieldsinGroup instead.
            Assert.Equal("StartDateUTC", Model<IEnumerable<RequestFieldsEntity>>(Settings().RequestFields()).Single().FieldName);
            // The group's fields come back as the partial view RequestFieldsByGroup_Partial, with
            // the group's fields as its model.
            var group = (PartialViewResult)Settings().RequestFieldsinGroup("Primary Fields", "0");
            Assert.Equal("RequestFieldsByGroup_Partial", group.ViewName);
            Assert.Equal("R&D budget", Model<IEnumerable<RequestFieldsEntity>>(group).Single().FieldDisplayName);
        }

        [Fact]
        public void CounterpartyFieldsAreSavedAndListedOutsideThePrimaryGroup()
        {
            // The hyphen is dropped when the field name is built: "Tax-ID" becomes "TaxID".
            Assert.Equal("TaxID", ((CounterpartyFieldsEntity)Data(Settings().SaveCounterpartyField(Form("RowKey", "", "FieldDisplayName", "Tax-ID", "FieldType", "Single Line Text", "FieldGroup", "Other", "Order", "1")))).FieldName);
            Settings().SaveCounterpartyField(Form("RowKey", "", "FieldDisplayName", "Name", "FieldType", "Single Line Text", "FieldGroup", "Primary Fields", "Order", "1"));
            // As with request fields, the main list leaves out the primary group, which
            // CounterpartysFieldsinGroup returns.
            Assert.Equal("TaxID", Model<IEnumerable<CounterpartyFieldsEntity>>(Settings().CounterpartyFields()).Single().FieldName);
            Assert.Equal("Name", Model<IEnumerable<CounterpartyFieldsEntity>>(Settings().CounterpartysFieldsinGroup("Primary Fields", "1")).Single().FieldName);
        }

        [Fact]
        public void BackupsAreQueuedAndAConfigurationBackupIsDownloadedFromItsAddress()
        {
            Assert.Equal("Backup request is submitted successfully. You will receive a notification once Backup is ready.", Data(Settings().PostBackupCreate(Form("CreatedBy", "Ann", "BackupType", "ConfigurationData", "Backup", "Now"))));
            // A finished backup is inserted straight into BackupHistory with an http address under
            // this account.
            new TableStorageHandler().InsertItem("BackupHistory", new BackupHistoryEntity { PartitionKey = account, RowKey = "b1", BackupType = "ConfigurationData", ConfigurationURI = "http://blob.test/backups/config.zip" }, false);
            // The download answers the stored address with its scheme changed from http to https.
            Assert.Equal("https://blob.test/backups/config.zip", Data(Settings().DownloadBackup("b1")));
            // An unknown backup id answers "Internal Server Error." instead of an address.
            Assert.Equal("Internal Server Error.", Data(Settings().DownloadBackup("none")));
        }

        [Fact]
        public void ProjectsAndTheirTasksAreSavedAndShown()
        {
            Assert.Equal("Saved", Data(Settings().SaveProject(Form("RowKey", "", "ProjectID", "P-1", "ProjectName", "Harbour", "StartDate", "", "EndDate", "", "RelatedContractNumber", ""))));
            var project = Model<IEnumerable<ProjectEntity>>(Settings().Project()).Single();
            Assert.Equal("P-1", project.ProjectID);
            // The task is tied to its project by ProjectRowKey, yet ProjectTasks is asked for it
            // by the project's name.
            Assert.Equal("Saved", Data(Settings().SaveProjectTask(Form("RowKey", "", "TaskID", "T-1", "ProjectRowKey", project.RowKey, "TaskDescription", "Survey", "Manager", "Bea", "StartDate", "2026-01-02", "EndDate", ""))));
            var page = (ViewResult)Settings().ProjectTasks("Harbour");
            Assert.Equal("Survey", ((IEnumerable<ProjectTaskEntity>)page.ViewBag.ProjectTasks).Single().TaskDescription);
            // A name that matches no project leaves ViewBag.ProjectTasks null rather than empty.
            Assert.Null(((ViewResult)Settings().ProjectTasks("No such project")).ViewBag.ProjectTasks);
        }

        [Fact]
        public void ListPagesShowAnItemWithAnEmptyName()
        {
            // A project, a lookup and an approval sheet are each saved with an empty name, and
            // each list page must still render a row for them.
            Settings().SaveProject(Form("RowKey", "", "ProjectID", "P-2", "ProjectName", "", "StartDate", "", "EndDate", "", "RelatedContractNumber", ""));
            Settings().SaveCustomLookup(Form("LookupName", ""));
            Settings().SaveContractApprovalSheet(Form("RowKey", "", "ContractType", "NDA", "ContractApprovalSheet", "", "ApprovalSheetType", "Contract", "IsDefaultApprovalSheet", "No"));
            Assert.Contains("<td>P-2</td>", Render(Settings().Project(), "Project"));
            // The lookup's link is rendered with empty text and points at the routed action path
            // with no query string.
            Assert.Contains("<a href=\"/Settings/CustomLookupValues\"></a>", Render(Settings().LookUp(), "LookUp"));
            Assert.Contains("<td>NDA</td>", Render(Settings().ContractApprovalSheets(), "ContractApprovalSheets"));
        }

        [Fact]
        public void FormsPostTheFieldsAndTheVerbTheirActionsRead()
        {
            // A legal entity saved from the company profile's form is listed there.
            FormCollection entity = Posted(Render(Settings().CompanyProfile(), "CompanyProfile"), "SaveProfile");
            // The scraped form's inputs carry the values the empty page gave them, so the company
            // name is filled in before posting; the action stores it as the legal entity's
            // LegalEntityName.
            entity["ComapnyName"] = "Acme Ltd";
            Assert.Equal("Saved", Data(Settings().SaveProfile(entity)));
            Assert.Equal("Acme Ltd", Model<IEnumerable<LegalEntity>>(Settings().CompanyProfile()).Single().LegalEntityName);

            // The contract number's forms reach their PUT actions.
            string page = Render(Settings().ContractNumber(), "ContractNumber");
            foreach (string action in new[] { "SaveContractNumber", "SaveContractTitle" })
            {
                // The request carries the action's address and the POST verb, as a browser
                // submitting the form sends it.
                var request = new TestRequest("http://localhost/Settings/" + action, "POST");
                request.Request.Form.Add(Posted(page, action));
                // FindAction returns null when no method of that name has selectors that accept
                // the request, so this checks that the scraped fields and the POST verb satisfy
                // the action's selectors.
                Assert.NotNull(new ReflectedControllerDescriptor(typeof(SettingsController)).FindAction(new ControllerContext(request, new RouteData(), new SettingsController()), action));
            }
        }

        [Fact]
        public void LabelsAreAddedOnceByTitleAndDeletedAfterConfirmation()
        {
            Assert.Equal("Saved", Data(Settings().SaveCategory(Form("RowKey", "", "LabelCategory", "Priority", "Restrict", "No"))));
            // The title is posted with surrounding spaces and is stored trimmed, so the next save
            // of "urgent" counts as the same title.
            Assert.Equal("Saved", Data(Settings().SaveLabel(Form("RowKey", "", "LableTitle", " Urgent ", "LabelColor", "red", "LabelCategory", "Priority"))));
            // The duplicate check ignores case and the message repeats the title as posted; the
            // label keeps its first colour, red.
            Assert.Equal("'urgent' Label Exist", Data(Settings().SaveLabel(Form("RowKey", "", "LableTitle", "urgent", "LabelColor", "blue", "LabelCategory", "Priority"))));
            var label = Model<IEnumerable<LabelEntity>>(Settings().Labels()).Single();
            Assert.Equal("red", label.LabelColor);
            // The search matches category text case-insensitively, so "PRIOR" finds the Urgent
            // label.
            Assert.Contains("Urgent", (string)Data(Settings().SearchLabels("PRIOR")));
            // No match gives the text "[]" rather than an empty string.
            Assert.Equal("[]", Data(Settings().SearchLabels("none")));
            // The second argument confirms the delete, and the list is empty afterwards.
            Settings().DeleteLabel(label.RowKey, true);
            Assert.Empty(Model<IEnumerable<LabelEntity>>(Settings().Labels()));
        }

        [Fact]
        public void ApprovalSheetsAreSavedAndListed()
        {
            // Saving a new sheet answers the new sheet's row key as its data, used below as the
            // sheet id.
            string sheet = (string)Data(Settings().SaveContractApprovalSheet(Form("RowKey", "", "ContractType", "NDA", "ContractApprovalSheet", "NDA sheet", "ApprovalSheetType", "Contract", "IsDefaultApprovalSheet", "No")));
            Assert.Equal("NDA sheet", Model<IEnumerable<ContractApprovalSheetsEntity>>(Settings().ContractApprovalSheets()).Single(s => s.RowKey == sheet).ContractApprovalSheet);
            // The account's contract and counterparty fields, as its set-up gives it.
            new TableStorageHandler().InsertItem("ContractFields", new ContractFieldsEntity { PartitionKey = account, RowKey = "f1", FieldName = "RiskLevel", FieldDisplayName = "Risk level", FieldType = "Choice" }, false);
            new TableStorageHandler().InsertItem("CounterpartyFields", new CounterpartyFieldsEntity { PartitionKey = account, RowKey = "f2", FieldName = "TaxID", FieldDisplayName = "Tax ID", FieldType = "Single Line Text", FieldGroup = "Other" }, false);
            // The action takes no argument; it reads the sheet id from the approvalsheetid query
            // string of the request's url.
            var page = (ViewResult)Settings(url: "http://localhost/Settings/ContractApprovalSheetMetadata?approvalsheetid=" + sheet).ContractApprovalSheetMetadata();
            // The group names are exactly these two, in this order.
            Assert.Equal(new[] { "Counterparty Information", "Amendment Information" }, (List<string>)page.ViewBag.GroupNames);
            // Fields on offer are drawn from both contract and counterparty fields, and
            // FieldRelatedTo tells which table each came from.
            var offered = Model<IEnumerable<ApprovalSheetField>>(page).ToList();
            Assert.Equal("Contract", offered.Single(f => f.FieldName == "RiskLevel").FieldRelatedTo);
            Assert.Equal("Counterparty", offered.Single(f => f.FieldName == "TaxID").FieldRelatedTo);

            // A field put on the sheet is no longer offered, and is shown in its group.
            Settings().SaveApprovalFieldAndMetadataToApprovalSheet(Form("FieldName", "RiskLevel", "FieldDisplayName", "Risk level", "FieldType", "Choice", "FieldGroup", "Contract Information", "FieldRelatedTo", "Contract", "ContractTypeID", sheet));
            string url = "http://localhost/Settings/ContractApprovalSheetMetadata?approvalsheetid=" + sheet;
            Assert.DoesNotContain(Model<IEnumerable<ApprovalSheetField>>(Settings(url: url).ContractApprovalSheetMetadata()), f => f.FieldName == "RiskLevel");
            // The details of a field placed on the sheet are found by its name, what it relates to
            // and the sheet id.
            Assert.Equal("Choice", ((ApprovalSheetField)Data(Settings().GetApprovalFieldDetailsFromApprovalSheet("RiskLevel", "Contract", sheet))).FieldType);
            var group = (PartialViewResult)Settings(url: url).ApprovalFieldsinGroupMetadata("Contract Information", "0", "1", sheet);
            // The group's partial result has the field just placed as its only member.
            Assert.Equal("Risk level", Model<List<ApprovalSheetField>>(group).Single().FieldDisplayName);
        }

        [Fact]
        public void AnApprovalSheetOffersTheFieldsOfAnAccountWithoutCustomFields()
        {
            string sheet = (string)Data(Settings().SaveContractApprovalSheet(Form("RowKey", "", "ContractType", "NDA", "ContractApprovalSheet", "NDA sheet", "ApprovalSheetType", "Contract", "IsDefaultApprovalSheet", "No")));
            // Before the account has any contract fields of its own, the sheet already offers
            // fields.
            Assert.NotEmpty(Model<IEnumerable<ApprovalSheetField>>(Settings(url: "http://localhost/Settings/ContractApprovalSheetMetadata?approvalsheetid=" + sheet).ContractApprovalSheetMetadata()));
            new TableStorageHandler().InsertItem("ContractFields", new ContractFieldsEntity { PartitionKey = account, RowKey = "f1", FieldName = "RiskLevel", FieldDisplayName = "Risk level", FieldType = "Choice" }, false);
            var page = Settings(url: "http://localhost/Settings/ContractApprovalSheetMetadata?approvalsheetid=" + sheet).ContractApprovalSheetMetadata();
            // Once a contract field is added it joins the offered fields.
            Assert.Contains(Model<IEnumerable<ApprovalSheetField>>(page), f => f.FieldName == "RiskLevel");
        }

        [Fact]
        public void PermissionSetsAreSavedReadAndDeleted()
        {
            var table = new TableStorageHandler();
            // The account gets a root business area, its own parent, before any permission set is
            // saved.
            table.InsertItem("BusinessAreas", new BusinessAreasEntity { PartitionKey = account, RowKey = "root", ParentBusinessAreaID = "root", BusinessAreaName = "Acme" }, false);
            // A new set saved with an empty RowKey answers Success true and keeps PermInContracts
            // as posted.
            Assert.Equal(true, Field(Settings().AddUpdatePermissionSet(Form("RowKey", "", "PermissionSetTitle", "Readers", "PermInContracts", "Read")), "Success"));
            var set = Model<IEnumerable<PermissionSet>>(Settings().PermissionSet()).Single();
            Assert.Equal("Read", set.PermInContracts);
            Assert.Equal("Readers", ((PermissionSet)Data(Settings().GetPermissionSetDetails(set.RowKey))).PermissionSetTitle);
            Assert.Equal("Deleted", Data(Settings().DeletePermissionSet(set.RowKey)));
            // Without an account the same save answers Success false, even with no fields posted.
            Assert.Equal(false, Field(Settings(false).AddUpdatePermissionSet(Form()), "Success"));
        }

        [Fact]
        public void StandardLookupValuesAreAddedOnceAndRead()
        {
            // A settings row whose PartitionKey and RowKey are both the account id is inserted
            // before any lookup value is saved.
            new TableStorageHandler().InsertItem("Settings", new SettingsEntity { PartitionKey = account, RowKey = account }, false);
            Assert.Equal(true, Field(Settings().SaveStandardLookupValue(Form("NewStandardLookupValue", "Penalty", "OldStandardLookupValue", "", "oLookupType", "Remedies / Damages")), "success"));
            // Saving the same value again answers success through a different property, Message,
            // naming the value and the lookup type.
            Assert.Equal("'Penalty' Remedies / Damages Exist", Field(Settings().SaveStandardLookupValue(Form("NewStandardLookupValue", "Penalty", "OldStandardLookupValue", "", "oLookupType", "Remedies / Damages")), "Message"));
            string values = (string)Field(Settings().GetStandardLookupValues("Remedies / Damages"), "LookupValues");
            Assert.Contains("Penalty", values);
            // The search is case-insensitive: "pen" finds Penalty, and a search with no match
            // answers the text "[]".
            Assert.Contains("Penalty", (string)Field(Settings().SearchStandardLookupValues("Remedies / Damages", "pen"), "responseText"));
            Assert.Equal("[]", Field(Settings().SearchStandardLookupValues("Remedies / Damages", "fee"), "responseText"));
        }

        [Fact]
        public void LicenceTypesAreAddedOnceRenamedAndDeleted()
        {
            new TableStorageHandler().InsertItem("Settings", new SettingsEntity { PartitionKey = account, RowKey = account }, false);
            // The licence type is posted with spaces around it and is stored trimmed.
            Assert.Equal(true, Field(Settings().SaveLicenceType(Form("NewLicenceType", " Perpetual ", "OldLicenceType", "")), "success"));
            // The duplicate check ignores case and the message repeats the name as posted.
            Assert.Equal("'perpetual' Licence Type Exist", Field(Settings().SaveLicenceType(Form("NewLicenceType", "perpetual", "OldLicenceType", "")), "responseText"));
            // Posting an old name renames that type, so only "Term" is left.
            Assert.Equal(true, Field(Settings().SaveLicenceType(Form("NewLicenceType", "Term", "OldLicenceType", "Perpetual")), "success"));
            Assert.Equal("[\"Term\"]", Newtonsoft.Json.JsonConvert.SerializeObject(((IEnumerable<LookupType>)new General.LookupValuesManager().GetLicenceTypes(account)).Select(t => t.TypeName)));
            Assert.Equal("Deleted", Data(Settings().DeleteLicenceType("Term")));
            // After the last type is deleted the lookup may give null, which is treated as an
            // empty list.
            Assert.Empty(new General.LookupValuesManager().GetLicenceTypes(account) ?? new List<LookupType>());
        }

        [Fact]
        public void IntegrationSettingsAreSavedReadAndDeleted()
        {
            Assert.Equal("Integration Settings is Saved", Data(Settings().SaveIntegrationSettings(Form("IntegrationID", "", "IntegrationType", "Contracts", "RecurrenceType", "Daily", "RecurrenceStartOption", "Today", "FTPUserName", "ftp"))));
            // The list action returns the stored entities as its JSON data, here exactly one.
            var saved = ((IEnumerable<IntegrationSettingsEntity>)Data(Settings().GetAllIntegrationSetting())).Single();
            Assert.Equal("ftp", ((IntegrationSettingsEntity)Data(Settings().GetAllIntegrationSettingWithID(saved.RowKey))).FTPUserName);
            // Deleting by row key answers "Task Deleted".
            Assert.Equal("Task Deleted", Data(Settings().DeleteIntegrationSettings(saved.RowKey)));
            Assert.Equal("Account ID Not Available", Data(Settings(false).SaveIntegrationSettings(Form())));
        }

        [Fact]
        public void RolePermissionsAreSavedPerAccountAndShown()
        {
            // The RowKey posted is the account id. A field name pairs an area with a role, e.g.
            // "DocumentsGuest" set to "Read", and becomes XML under that role.
            Assert.Equal(true, Field(Settings().UpdateRolePermission(Form("RowKey", account, "RecordsCAAll", "Full", "DocumentsGuest", "Read")), "IsSuccess"));
            var roles = Model<RolesAndPermission>(Settings().RolesPermissions());
            Assert.Contains("<Records>Full</Records>", roles.Administartors);
            // Guest holds only the posted Documents permission, nested under Share.
            Assert.Equal("<Guest><Share><Documents>Read</Documents></Share></Guest>", roles.Guest);
        }

        [Fact]
        public void GeneralSettingsAreSaved()
        {
            Assert.Equal("General Settings is Saved", Data(Settings().SaveGeneralSettings(Form("DefaultAmendment", "Addendum", "EnableMilestonesPipeline", "Yes"))));
            // The saved default amendment is read back through the account's settings.
            Assert.Equal("Addendum", new General.LookupValuesManager().GetSettings(account).DefaultAmendment);
            Assert.Equal("Account ID Not Available", Data(Settings(false).SaveGeneralSettings(Form())));
        }

        [Fact]
        public void ContractRolesAreNamedFromTheFormAndFound()
        {
            // The stored role name is built from ContractRoleName with its space and punctuation
            // removed: "Legal reviewer!" gives "Legalreviewer".
            Assert.Equal("Saved", Data(Settings().SaveContractRole(Form("isEdit", "false", "isContractFieldEdit", "false", "ContractRoleName", "Legal reviewer!", "ContractRoleNameDisplay", "Legal reviewer", "ContractTypes", "NDA", "PermissionLabel", "Read", "isAllTypes", "false"))));
            // The search is case-insensitive: "LEGAL" finds the role and "sales" finds none.
            var role = ((IEnumerable<ContractRoleEntity>)Data(Settings().SearchContractRole("LEGAL"))).Single();
            Assert.Equal("Legalreviewer", role.ContractRoleName);
            Assert.Empty((IEnumerable<ContractRoleEntity>)Data(Settings().SearchContractRole("sales")));
        }

        [Fact]
        public void TermSheetFieldsAreSavedAndShownOnTheirSheet()
        {
            Assert.Equal("Saved", Data(Settings().SaveTermSheet(Form("RowKey", "", "TermSheet", "Lease", "Description", "d"))));
            // Term fields are saved against a TermSheetId; here two different sheet ids are used.
            Assert.Equal("Saved", Data(Settings().SaveTermSheetDetailsField(Form("RowKey", "", "TermSheetId", "sheet-1", "TermTitle", "Rent", "FieldType", "Number", "Order", "1", "Required", "Yes"))));
            Assert.Equal("Saved", Data(Settings().SaveTermSheetDetailsField(Form("RowKey", "", "TermSheetId", "sheet-2", "TermTitle", "Deposit", "FieldType", "Number", "Order", "1"))));
            // TermSheetMetadata filters by the sheet id, so sheet-1 shows only Rent.
            Assert.Equal("Rent", Model<IEnumerable<TermFieldsEntity>>(Settings().TermSheetMetadata(null, "sheet-1")).Single().TermTitle);
        }

        [Fact]
        public void ATermSheetsDetailsAreTheSheet()
        {
            Assert.Equal("Saved", Data(Settings().SaveTermSheet(Form("RowKey", "", "TermSheet", "Lease", "Description", "Office leases"))));
            // The saved sheet's row key is found by its type name and then used to fetch its
            // details.
            string id = new General.LookupValuesManager().GetTermSheetDetailsByTypeName(account, "Lease").RowKey;
            Assert.Equal("Office leases", ((TermSheetEntity)Data(Settings().GetTermSheetDetails(id))).Description);
        }

        [Fact]
        public void UsersAreSwitchedAndGivenPermissionSetsInBulk()
        {
            var users = new AccountManager.AccountManager();
            users.AddUser(account, new UsersEntity { UserName = "Bea", O365EmailID = "bea@" + account + ".test", UserType = "Business User", IsEnabled = "Yes", PermissionSet = "Readers", Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
            users.AddUser(account, new UsersEntity { UserName = "Cy", O365EmailID = "cy@" + account + ".test", UserType = "Business User", IsEnabled = "Yes", Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
            // The keys are joined with "; ", the same form UpdateMultipleUserStatus reads.
            string keys = string.Join("; ", users.GetUsers(account).Select(u => u.RowKey));
            Assert.Equal(true, Field(Settings().UpdateMultipleUserStatus(Form("RowKey", keys, "IsEnabled", "No")), "Success"));
            // The same keys with spaces removed are also accepted by the bulk permission update.
            Assert.Equal(true, Field(Settings().UpdateMultipleUserPermissionSet(Form("RowKey", keys.Replace(" ", ""), "PermissionSet", "Editors")), "Success"));
            var after = users.GetUsers(account).ToDictionary(u => u.UserName);
            Assert.Equal(new[] { "No", "No" }, new[] { after["Bea"].IsEnabled, after["Cy"].IsEnabled });
            // The new set is added to a user's existing sets: Bea, who had "Readers", ends with
            // "Editors; Readers", and Cy gets just "Editors".
            Assert.Equal(new[] { "Editors; Readers", "Editors" }, new[] { after["Bea"].PermissionSet, after["Cy"].PermissionSet });
            // A single key with a trailing ";" deletes only that user.
            Assert.Equal("Deleted", Data(Settings().DeleteUser(after["Cy"].RowKey + ";")));
            Assert.Equal("Bea", users.GetUsers(account).Single().UserName);
        }

        [Fact]
        public void AnAddedGroupIsRenamedAndDeleted()
        {
            using (new WebRequestScope()) // inside a request, as on the site, the account's users are read from the cache
            {
                Settings().AddUserGroups(new[] { new O365UserGroupsEntity { GroupName = "Legal" } });
                var users = new AccountManager.AccountManager();
                // A group is stored as a user, so it is found by name through the same lookup as
                // users.
                string id = users.GetUserDetails(account, "", "", "Legal").RowKey;
                // Renaming the group through UpdateUserGroup changes the UserName of that stored
                // row.
                Settings().UpdateUserGroup(Form("RowKey", id, "UserName", "Legal team", "UserType", "Business User", "IsEnabled", "Yes"));
                Assert.Equal("Legal team", users.GetUserDetails(account, id, "", "").UserName);
                Settings().DeleteUserGroup(id);
                // After the delete, the lookup by row key gives null.
                Assert.Null(users.GetUserDetails(account, id, "", ""));
            }
        }

        [Fact]
        public void ARequestTypeOffersTheFieldsItDoesNotUseYet()
        {
            // Budget is a primary field saved before the type exists; Region is saved after it, in
            // another group.
            Settings().SaveRequestField(Form("RowKey", "", "FieldDisplayName", "Budget", "FieldType", "Number", "FieldGroup", "Primary Fields", "Order", "1", "RequestTypes", ""));
            Settings().SaveRequestType(Form("RowKey", "", "RequestType", "Purchase", "IsRelatedToContract", "Yes", "ContractArea", "Legal", "DocumentType", "", "DocumentTemplate", ""));
            Settings().SaveRequestField(Form("RowKey", "", "FieldDisplayName", "Region", "FieldType", "Text", "FieldGroup", "Other", "Order", "2", "RequestTypes", ""));
            string type = Model<IEnumerable<RequestTypesEntity>>(Settings().RequestTypes()).Single().RowKey;
            string url = "http://localhost/Settings/RequestTypesMetadata?requesttypeid=" + type;
            // A new type takes the primary group's fields.
            Assert.Equal("Region", Model<IEnumerable<RequestFieldsEntity>>(Settings(url: url).RequestTypesMetadata()).Single().FieldName);
            // The primary group's fields come back as the type's own fields in that group.
            Assert.Equal("Budget", Model<IEnumerable<RequestFieldsEntity>>(Settings(url: url).RequestFieldsinGroupMetadata("Primary Fields", "0", "1")).Single().FieldName);
            Assert.Equal("Number", ((RequestFieldsEntity)Data(Settings().GetRequestFieldDetailsFromRequestType("Budget", type))).FieldType);
            // Asking for a field the type does not use answers the message of LINQ's exception for
            // a sequence with no elements.
            Assert.Equal("Sequence contains no elements", Data(Settings().GetRequestFieldDetailsFromRequestType("Region", type)));
        }

        [Fact]
        public void ContractFieldsAreNumberedInThePostedOrder()
        {
            var table = new TableStorageHandler();
            table.InsertItem("ContractFields", new ContractFieldsEntity { PartitionKey = account, RowKey = "a", FieldName = "Alpha", FieldDisplayName = "Alpha", FieldGroup = "Other", Order = "1" }, false);
            table.InsertItem("ContractFields", new ContractFieldsEntity { PartitionKey = account, RowKey = "b", FieldName = "Beta", FieldDisplayName = "Beta", FieldGroup = "Other", Order = "2" }, false);
            string columns = "<FieldType/><ChoiceValues/><Description/><FieldHelp/><FeaturedMetadata/><FinancialField/><HelpText/><Newform/><Finalizingfrom/><Closeoutform/><DefaultURL/><CustomFieldsGroupName/><Country/><CommentYes/><CommentNo/><CommentRequired/>";
            // The posted fields list b before a, so their orders are renumbered by position: b
            // becomes "1" and a becomes "2".
            string metadata = "<Fields><Field><ContractFieldId>b</ContractFieldId><FieldDisplayName>Beta</FieldDisplayName><FieldGroup>Other</FieldGroup>" + columns + "</Field>"
                + "<Field><ContractFieldId>a</ContractFieldId><FieldDisplayName>Alpha</FieldDisplayName><FieldGroup>Other</FieldGroup>" + columns + "</Field></Fields>";
            // The metadata is posted HTML-encoded, as a form field would carry XML.
            Assert.Equal("Field Order Saved", Data(Settings().SaveContractFieldOrder(Form("Metadata", System.Web.HttpUtility.HtmlEncode(metadata)))));
            var fields = new General.LookupValuesManager().GetContractFields(account).ToDictionary(f => f.RowKey);
            // Order follows the posted positions, and a's empty Newform element is stored as
            // "Show".
            Assert.Equal(new[] { "2", "1", "Show" }, new[] { fields["a"].Order, fields["b"].Order, fields["a"].Newform });
            // Empty metadata answers something other than the saved message.
            Assert.NotEqual("Field Order Saved", Data(Settings().SaveContractFieldOrder(Form("Metadata", ""))));
        }

        [Fact]
        public void AContractTypesFieldGroupMovesWithAFieldTextHoldingAMarkupCharacter()
        {
            string columns = "<FieldType/><ChoiceValues/><Description/><FieldHelp/><HelpText/><FieldDisplayName/><Newform/><Finalizingfrom/><Closeoutform/><DefaultURL/><FeaturedMetadata/><FinancialField/><CustomFieldsGroupName/><Country/><CommentYes/><CommentNo/><CommentRequired/>";
            new TableStorageHandler().InsertItem("ContractTypes", new ContractTypesEntity { PartitionKey = account, RowKey = "ct", ContractType = "Lease", Created = DateTime.UtcNow,
                MetadataInBytes = System.Text.Encoding.UTF8.GetBytes("<ContractTypeMetadata><Metadata><FieldName>Title</FieldName><FieldGroup>Primary Fields</FieldGroup>" + columns + "</Metadata></ContractTypeMetadata>") }, false);
            var lookups = new General.LookupValuesManager();
            // The added field's description holds a "<", and its text is read back after the add
            // for the comparison below.
            lookups.AddFieldToContractType(account, "ct", new ContractFieldsEntity { FieldName = "Rent", FieldDisplayName = "Rent", FieldType = "Number", FieldGroup = "Terms", Description = "Rent < 5000" });
            string description = lookups.GetContractTypeMetadata(account, "ct").Single(f => f.FieldName == "Rent").Description;

            // Moving Terms up above Primary Fields puts Rent ahead of Title in the type's
            // metadata.
            Assert.Equal("Group Saved", Data(Settings().SaveContractTypeFieldGroupOrder(Form("ContractTypeID", "ct", "Group1", "Primary Fields", "Group2", "Terms", "Type", "UP"))));

            var fields = lookups.GetContractTypeMetadata(account, "ct");
            Assert.Equal(new[] { "Rent", "Title" }, fields.Select(f => f.FieldName).ToArray());
            // The description survives the reordering unchanged, markup character included.
            Assert.Equal(description, fields[0].Description);
        }

        [Fact]
        public void GlobalSettingsChangeOnlyThePostedValues()
        {
            // RenewalReminders is posted URL-encoded and stored decoded: "30%3B60" becomes
            // "30;60".
            Assert.Equal("Saved", Data(Settings().SaveGlobalSettings(Form("BackupsLimit", "5", "RenewalReminders", "30%3B60"))));
            // The second save posts only LogsBackup, and the values saved before are kept.
            Assert.Equal("Saved", Data(Settings().SaveGlobalSettings(Form("LogsBackup", "Weekly"))));
            var saved = new General.General().GetGlobalSettings(account);
            Assert.Equal(new[] { "5", "30;60", "Weekly" }, new[] { saved.BackupsLimit, saved.RenewalReminders, saved.LogsBackup });
        }

        [Fact]
        public void ContractTermTypesAreSwitchedAndRenamed()
        {
            new TableStorageHandler().InsertItem("ContractTermTypes", new ContractTermTypeEntity { PartitionKey = account, RowKey = "t1", ContractTermName = "Initial", ContractTermDisplayName = "Initial term", isEnabled = true }, false);
            var terms = new General.LookupValuesManager();
            // Switching the term type off answers "Setting Saved" and the stored row is then
            // disabled.
            Assert.Equal("Setting Saved", Data(Settings().SaveContractTermTypeActiveStatus(Form("RowKey", "t1", "Username", "Ann", "isEnabled", "false"))));
            Assert.False(terms.GetContractTermTypeDetails(account, "t1").isEnabled);
            // Saving the type with Enabled "true" renames its display name and switches it back
            // on.
            Assert.Equal("Saved", Data(Settings().SaveContractTermType(Form("RowKey", "t1", "ContractTermType", "Initial", "ContractTermTypeDisplay", "First term", "Enabled", "true"))));
            var term = terms.GetContractTermTypeDetails(account, "t1");
            Assert.Equal("First term", term.ContractTermDisplayName);
            Assert.True(term.isEnabled);
            // An unknown row key answers something other than "Saved".
            Assert.NotEqual("Saved", Data(Settings().SaveContractTermType(Form("RowKey", "none", "Enabled", "true"))));
        }

        [Fact]
        public void CustomReportsTakeTheirColumnsFromTheContractFields()
        {
            var table = new TableStorageHandler();
            table.InsertItem("ContractFields", new ContractFieldsEntity { PartitionKey = account, RowKey = "f1", FieldName = "Status", FieldDisplayName = "Status", FieldType = "Choice" }, false);
            table.InsertItem("ReportSettings", new ReportsEntity { PartitionKey = account, RowKey = "r1", ReportTitle = "Old" }, false);
            // ReportColumns names contract fields by name; "Status" is looked up in ContractFields
            // when the report is saved.
            Assert.Equal("Saved", Data(Settings().UpdateReport(Form("RowKey", "r1", "ReportTitle", "Open contracts", "ReportColumns", "Status", "Audience", "All"))));
            var report = (ReportsEntity)Data(Settings().GetReportDetails("r1"));
            Assert.Equal("Open contracts", report.ReportTitle);
            // Each named column is stored as a Metadata element with the field's type and display
            // name taken from its contract field row.
            Assert.Equal("<ReportColumns><Metadata><FieldName>Status</FieldName><FieldType>Choice</FieldType><FieldDisplayName>Status</FieldDisplayName><ChoiceValues></ChoiceValues></Metadata></ReportColumns>", report.ReportColumns);
        }

        [Fact]
        public void AReplacedUserTakesOverContractOwnershipRemindersAndSigningWhereListedSecond()
        {
            var table = new TableStorageHandler();
            var users = new AccountManager.AccountManager();
            foreach (string name in new[] { "Bob", "Cy" })
                users.AddUser(account, new UsersEntity { UserName = name, O365EmailID = name + "@" + account + ".test", UserType = "Business User", IsEnabled = "Yes", Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
            // Each user's row key is found by looking the user up by e-mail.
            string bob = users.GetUserDetails(account, "", "Bob@" + account + ".test", "").RowKey, cy = users.GetUserDetails(account, "", "Cy@" + account + ".test", "").RowKey;
            // Bob is listed second after Ann as both a contract manager and a renewal reminder
            // recipient.
            table.InsertItem("Contracts", new ContractsEntity { PartitionKey = account, RowKey = "c1", ContractTitle = "Lease", ContractManagers = "Ann; Bob", SendRenewReminderTo = "Ann; Bob" }, false);
            table.InsertItem("LegalEntities", new LegalEntity { PartitionKey = account, RowKey = "le", LegalEntityName = "Acme BV", AuthorizedSignatory = "Ann; Bob" }, false);
            // Each option posted as "Yes" selects one place where Bob is replaced by Cy.
            Assert.Equal("Saved", Data(Settings().ReplaceUser(Form("UserID", bob, "UserName", "Bob", "NewUserID", cy, "NewUserName", "Cy", "ReplaceBy", "Ann", "ContractOwnership", "Yes", "RenewalReminders", "Yes", "AuthorizedSignatory", "Yes"))));
            var contract = new ContractManager.ContractManager().GetContracts(account).Single();
            string signatory = new General.LookupValuesManager().GetLegalEntities(account).Single().AuthorizedSignatory;
            // In all three places "Ann; Bob" becomes "Ann; Cy", keeping Ann first.
            Assert.Equal(new[] { "Ann; Cy", "Ann; Cy", "Ann; Cy" }, new[] { contract.ContractManagers, contract.SendRenewReminderTo, signatory });
        }

        [Fact]
        public void AReplacedAreaAdministratorAndOwnerIsReplacedOnTheAreasContracts()
        {
            var table = new TableStorageHandler();
            var users = new AccountManager.AccountManager();
            // Bob is a contract area administrator and the owner of the Legal business area, which
            // the contract below belongs to.
            users.AddUser(account, new UsersEntity { UserName = "Bob", O365EmailID = "Bob@" + account + ".test", UserType = "Business User; Contract Area Administrator; Business Area Owner", OwnerOfBusinessAreas = "Legal", IsEnabled = "Yes", Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
            users.AddUser(account, new UsersEntity { UserName = "Cy", O365EmailID = "Cy@" + account + ".test", UserType = "Business User", IsEnabled = "Yes", Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
            string bob = users.GetUserDetails(account, "", "Bob@" + account + ".test", "").RowKey, cy = users.GetUserDetails(account, "", "Cy@" + account + ".test", "").RowKey;
            table.InsertItem("Contracts", new ContractsEntity { PartitionKey = account, RowKey = "c1", ContractTitle = "Lease", BusinessArea = "Legal", ContractAreaAdministrators = "Ann; Bob", BusinessAreaOwners = "Bob" }, false);
            Assert.Equal("Saved", Data(Settings().ReplaceUser(Form("UserID", bob, "UserName", "Bob", "NewUserID", cy, "NewUserName", "Cy", "ReplaceBy", "Ann", "ContractAreaAdmin", "Yes", "BusinessAreaOwner", "Yes"))));
            var contract = new ContractManager.ContractManager().GetContracts(account).Single();
            // Cy replaces Bob among the area administrators and as the only business area owner.
            Assert.Equal(new[] { "Ann; Cy", "Cy" }, new[] { contract.ContractAreaAdministrators, contract.BusinessAreaOwners });
        }

        [Fact]
        public void ANewFieldKeepsItsGroupInTheTypeItIsMadeForWhenOtherTypesTakeItToo()
        {
            // Budget is a primary field that exists before either request type is saved.
            Settings().SaveRequestField(Form("RowKey", "", "FieldDisplayName", "Budget", "FieldType", "Number", "FieldGroup", "Primary Fields", "Order", "1", "RequestTypes", ""));
            foreach (string name in new[] { "Purchase", "Sales" })
                Settings().SaveRequestType(Form("RowKey", "", "RequestType", name, "IsRelatedToContract", "Yes", "ContractArea", "Legal", "DocumentType", "", "DocumentTemplate", ""));
            var types = Model<IEnumerable<RequestTypesEntity>>(Settings().RequestTypes()).ToDictionary(t => t.RequestType, t => t.RowKey);
            // The new field is made for Purchase, in group Other, and is also given to Sales
            // through RequestTypes.
            Settings().SaveRequestFieldAndMetadata(Form("FieldDisplayName", "Region", "FieldType", "Text", "FieldGroup", "Other", "Required", "No", "ChoiceValues", "", "Description", "", "FieldHelp", "", "HelpText", "", "RequestTypeID", types["Purchase"], "RequestTypes", "Purchase;Sales"));
            var requests = new RequestManager.RequestManager();
            // Ordered by type name: Purchase keeps the posted group Other, while Sales holds
            // Region in Primary Fields.
            Assert.Equal(new[] { "Other", "Primary Fields" }, types.OrderBy(t => t.Key).Select(t => requests.GetIEnumRequestTypeMetadata(account, t.Value).Single(f => f.FieldName == "Region").FieldGroup));
        }

        [Fact]
        public void ALookupFieldNamedWithMarkupLeavesTheOtherFieldsEditable()
        {
            Settings().SaveCustomLookup(Form("LookupName", "Teams"));
            // A value holding "&" and angle brackets is saved like any other.
            Assert.Equal("Saved", Data(Settings().SaveCustomLookupField("Teams", "R&D <Ops>", "", "Add")));
            Assert.Equal("Saved", Data(Settings().SaveCustomLookupField("Teams", "Sales", "", "Add")));
            // Editing names the old value, "Sales", and renames it, and the lookup then lists the
            // new value.
            Assert.Equal("Saved", Data(Settings().SaveCustomLookupField("Teams", "Sales & Legal", "Sales", "Edit")));
            Assert.Contains("Sales & Legal", new General.LookupValuesManager().GetCustomLookupNew(account, "Teams").Select(t => t.TypeName));
        }

        [Fact]
        public void ARenamedCategoryIsStoredUnderItsNewNameWithItsLabels()
        {
            Settings().SaveCategory(Form("RowKey", "", "LabelCategory", "Priority", "Restrict", "No"));
            Settings().SaveLabel(Form("RowKey", "", "LableTitle", "Urgent", "LabelColor", "red", "LabelCategory", "Priority"));
            // The category's row key is read back so the rename edits it instead of adding
            // another.
            string key = new General.LookupValuesManager().GetAllLabelCategories(account).Single().RowKey;
            // With a RowKey and LabelCategoryPrev the save is a rename and answers "Edited".
            Assert.Equal("Edited", Data(Settings().SaveCategory(Form("RowKey", key, "LabelCategory", "Urgency", "LabelCategoryPrev", "Priority", "Restrict", "No"))));
            Assert.Equal("Urgency", new General.LookupValuesManager().GetAllLabelCategories(account).Single().LabelCategory);
            // The label saved under the old name is listed under the new category too.
            Assert.Equal("Urgency", Model<IEnumerable<LabelEntity>>(Settings().Labels()).Single().LabelCategory);
        }

        [Fact]
        public void TermAndCounterpartyFieldSavesThatStoreNothingAreNotAnsweredAsSaved()
        {
            // Without an account each of these saves answers "Account ID Not Available" rather
            // than saved.
            Assert.Equal("Account ID Not Available", Data(Settings(false).SaveTermField(Form("TermTitle", "Rent"))));
            Assert.Equal("Account ID Not Available", Data(Settings(false).SaveTermSheet(Form("TermSheet", "Lease"))));
            Assert.Equal("Account ID Not Available", Data(Settings(false).SaveTermSheetDetailsField(Form("TermTitle", "Rent"))));
            Assert.Equal("Account ID Not Available", Data(Settings(false).SaveCounterpartyField(Form("FieldDisplayName", "Tax-ID"))));
            // A counterparty field with no display name answers "Internal Server Error.".
            Assert.Equal("Internal Server Error.", Data(Settings().SaveCounterpartyField(Form("RowKey", "", "FieldType", "Single Line Text"))));
            // Empty field-order metadata answers the same error message.
            Assert.Equal("Internal Server Error.", Data(Settings().SaveCounterpartyFieldOrder(Form("Metadata", ""))));
        }
    }
}
