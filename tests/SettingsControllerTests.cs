/*
 * Calls SettingsController's pages and JSON actions the way MVC would, and checks what they
 * return, store and queue. Mvc builds a controller whose session holds the given account, or none
 * when null, plus a user name and a current user id. Form turns alternating key and value strings
 * into the posted FormCollection, and Field reads a named property off a JsonResult's data. Setup
 * rows go straight into table storage. Results are read from view models, ViewBag entries, the
 * managers' own getters or the "relationaldata" queue, either directly or through
 * GeneralTests.RelationalMessage. The three helpers are internal static and can be called from
 * other test classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using System.Web.Routing;
using Cyvivik.eContracts365.SPWeb.Controllers;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Xunit;

namespace Cyvivik.eContracts365.Tests
{
    /// <summary>The settings pages and JSON actions of SettingsController.cs and its pieces CurrenciesAndAlerts to DeleteUserGroup, called as MVC calls them.</summary>
    public class SettingsControllerTests
    {
        /// <summary>
        /// A new account per test instance keeps each test's rows apart.
        /// </summary>
        readonly string account = Guid.NewGuid().ToString("N");
        readonly TableStorageHandler table = new TableStorageHandler();

        /// <summary>The controller in a request whose session holds the account (none when null) and a user name.</summary>
        internal static SettingsController Mvc(string accountID)
        {
            var controller = new SettingsController();
            var http = new TestRequest("http://localhost/");
            // With null the session has no account, which the actions answer with their "not
            // available" replies.
            if (accountID != null) http.Session["AccountID"] = accountID;
            http.Session["UserName"] = "Ann";
            // Both entries hold the same user name.
            http.Session["CurrentUserId"] = "Ann";
            controller.ControllerContext = new ControllerContext(http, new RouteData(), controller);
            return controller;
        }

        internal static object Field(ActionResult result, string name)
        {
            // JSON data is often an anonymous object, so the named property is read by reflection.
            // A name the object lacks makes GetProperty return null, and the call then throws.
            object data = ((JsonResult)result).Data;
            return data.GetType().GetProperty(name).GetValue(data);
        }

        internal static FormCollection Form(params string[] pairs)
        {
            var form = new FormCollection();
            // Arguments pair up as key then value: Form("RowKey", "7", "Status", "ON") posts two
            // fields. An odd count leaves the last key without a value and throws.
            for (int i = 0; i < pairs.Length; i += 2) form[pairs[i]] = pairs[i + 1];
            return form;
        }

        [Fact]
        public void FeaturesAreListedAndSwitched()
        {
            // A feature row with RowKey 7, switched off.
            table.InsertItem("Features", new FeaturesEntity { PartitionKey = account, RowKey = "7", FeatureName = "Projects", Status = "OFF" }, false);
            var features = (IEnumerable<FeaturesEntity>)((ViewResult)Mvc(account).ManageFeatures()).Model;
            Assert.Equal("Projects", features.Single().FeatureName);

            // The update's outcome comes back in errorMessage, even on success.
            Assert.Equal("Updated", Field(Mvc(account).UpdateFeature(Form("RowKey", "7", "Status", "ON", "username", "Ann")), "errorMessage"));
            var feature = new General.LookupValuesManager().GetAllFeatures(account).Single();
            // Status is switched, and the posted username is recorded as ActivatedBy.
            Assert.Equal(new[] { "ON", "Ann" }, new[] { feature.Status, feature.ActivatedBy });
            // Without an account nothing is updated, and the reply says so.
            Assert.Equal("Account ID not available", Field(Mvc(null).UpdateFeature(Form("RowKey", "7", "Status", "OFF")), "errorMessage"));
        }

        [Fact]
        public void ContractStatusesAreShownByStage()
        {
            // Inserted out of CLMOrder; each stage's list is checked on its own.
            table.InsertItem("ContractStatus", new ContractStatusEntity { PartitionKey = account, RowKey = "s2", ContractStatus = "Signed", ContractStage = "Current", CLMOrder = 2 }, false);
            table.InsertItem("ContractStatus", new ContractStatusEntity { PartitionKey = account, RowKey = "s1", ContractStatus = "Draft", ContractStage = "Pipeline", CLMOrder = 1 }, false);
            var view = (ViewResult)Mvc(account).ContractStatus();
            // The page splits statuses by ContractStage into the ViewBag lists Pipeline, Current
            // and Past; Past is empty here.
            Assert.Equal("Draft", ((IEnumerable<ContractStatusEntity>)view.ViewBag.Pipeline).Single().ContractStatus);
            Assert.Equal("Signed", ((IEnumerable<ContractStatusEntity>)view.ViewBag.Current).Single().ContractStatus);
            Assert.Empty((IEnumerable<ContractStatusEntity>)view.ViewBag.Past);
        }

        [Fact]
        public void CurrencyIsSavedListedAndANameOrAbbreviationTakenIsRefused()
        {
            // The name is trimmed and the rate is read as a number: " Euro " and "1.1" are stored
            // as "Euro" and 1.1.
            Assert.Equal("Saved", ((JsonResult)Mvc(account).SaveCurrency(Form("Currency", " Euro ", "Abbreviation", "EUR", "TranslationRate", "1.1", "BaseCurrency", "No", "RowKey", ""))).Data);
            var currency = ((IEnumerable<CurrenciesEntity>)((ViewResult)Mvc(account).ContractValue()).Model).Single();
            Assert.Equal(new object[] { "Euro", "EUR", 1.1 }, new object[] { currency.Currency, currency.Abbreviation, currency.TranslationRate });

            // Names compare without regard to case, and the reply quotes the name as posted.
            Assert.Equal("'EURO' Currency exist.", Field(Mvc(account).SaveCurrency(Form("Currency", "EURO", "Abbreviation", "EU", "TranslationRate", "1", "RowKey", "")), "error"));
            // Abbreviations compare the same way: "eur" clashes with the stored "EUR".
            Assert.Equal("'eur' abbreviation exist.", Field(Mvc(account).SaveCurrency(Form("Currency", "Euro2", "Abbreviation", "eur", "TranslationRate", "1", "RowKey", "")), "error"));
            // Without an account the data is a plain string, not an object.
            Assert.Equal("Account ID Not Available", ((JsonResult)Mvc(null).SaveCurrency(Form())).Data);
        }

        [Fact]
        public void LookupTypesAreAddedRenamedListedAndADuplicateIsRefused()
        {
            // The saves below run against an existing settings row for the account.
            table.InsertItem("Settings", new SettingsEntity { PartitionKey = account, RowKey = account, Created = DateTime.UtcNow, Modified = DateTime.UtcNow }, false);
            // The type name is trimmed before it is stored.
            Assert.Equal("Saved", Field(Mvc(account).SavePaymentType(Form("NewPaymentType", " Cash ", "OldPaymentType", "")), "message"));
            // A name differing only in case is refused, and the reply quotes the posted text.
            Assert.Equal("'cash' Payment Type Exist", Field(Mvc(account).SavePaymentType(Form("NewPaymentType", "cash", "OldPaymentType", "")), "message"));
            // Giving an OldPaymentType renames that type; here success is a boolean field.
            Assert.Equal(true, Field(Mvc(account).SavePaymentType(Form("NewPaymentType", "Card", "OldPaymentType", "Cash")), "success"));
            Assert.Equal(true, Field(Mvc(account).SaveMilestoneType(Form("NewMilestoneType", "Kick-off", "OldMilestoneType", "")), "success"));

            var view = (ViewResult)Mvc(account).LookupValues();
            // Only the renamed type is listed, so the rename replaced Cash.
            Assert.Equal(new[] { "Card" }, ((IEnumerable<LookupType>)view.ViewBag.PaymentTypes).Select(t => t.TypeName));
            Assert.Contains("Kick-off", ((IEnumerable<LookupType>)view.ViewBag.MilestoneTypes).Select(t => t.TypeName));
        }

        [Fact]
        public void ContractTypeIsSavedAndListed()
        {
            Assert.Equal("Saved", ((JsonResult)Mvc(account).SaveContractType(Form("ContractType", "NDA", "Description", "Non-disclosure", "Active", "true", "Renewable", "Yes", "RowKey", ""))).Data);
            var type = ((IEnumerable<ContractTypesEntity>)((ViewResult)Mvc(account).ContractTypes()).Model).Single();
            // Active "true" becomes the boolean true, and Renewable "Yes" becomes the Summary text
            // "Renewable".
            Assert.Equal(new object[] { "NDA", "Renewable", true }, new object[] { type.ContractType, type.Summary, type.Active });
            // Without an account the reply is a plain string.
            Assert.Equal("Account ID Not Available", ((JsonResult)Mvc(null).SaveContractType(Form())).Data);
        }

        [Fact]
        public void ContractFieldIsSavedUnderAFreeNameAndListed()
        {
            // The field name is the display name without spaces, and Newform is "Show".
            var first = (ContractFieldsEntity)((JsonResult)Mvc(account).SaveContractField(Form("FieldDisplayName", "Vendor Code", "FieldType", "Single Line Text", "FieldGroup", "Other", "RowKey", ""))).Data;
            // A second field with the same display name gets the next free name, with a number
            // suffix: VendorCode1.
            var second = (ContractFieldsEntity)((JsonResult)Mvc(account).SaveContractField(Form("FieldDisplayName", "Vendor Code", "FieldType", "Number", "FieldGroup", "Other", "RowKey", ""))).Data;
            Assert.Equal(new[] { "VendorCode", "VendorCode1", "Show" }, new[] { first.FieldName, second.FieldName, first.Newform });
            var fields = (IEnumerable<ContractFieldsEntity>)((ViewResult)Mvc(account).ContractFields()).Model;
            Assert.Equal(new[] { "VendorCode", "VendorCode1" }, fields.Select(f => f.FieldName).OrderBy(n => n));
        }

        [Fact]
        public void ReMappingTheDraftLibraryQueuesEveryRemovedField()
        {
            // Three fields whose names equal their display names.
            foreach (string name in new[] { "F1", "F2", "F3" })
                Mvc(account).SaveContractField(Form("FieldDisplayName", name, "FieldType", "Single Line Text", "FieldGroup", "Other", "RowKey", ""));
            // Mapping F1, F2 and F3 and then only F1 removes F2 and F3, which are reported
            // together in one RemovedFields element, each followed by a semicolon.
            Assert.Equal("Saved", ((JsonResult)Mvc(account).SaveDraftLibrarySettings(Form("DraftLibraryFieldMapping", "F1,F2,F3"))).Data);
            Assert.Equal("Saved", ((JsonResult)Mvc(account).SaveDraftLibrarySettings(Form("DraftLibraryFieldMapping", "F1"))).Data);
            var queue = table.GetCloudStorageAccount().CreateCloudQueueClient().GetQueueReference("relationaldata");
            // Messages are read but not deleted: up to 20 batches of 32, each hidden for two
            // seconds, so other tests' messages stay on the queue.
            var messages = Enumerable.Range(0, 20).SelectMany(i => queue.GetMessages(32, TimeSpan.FromSeconds(2))).Select(m => m.AsString);
            Assert.Contains(messages, m => m.Contains(account) && m.Contains("<RemovedFields>F2;F3;</RemovedFields>"));
        }

        [Fact]
        public void LibraryMappingIsClearedWhenNoFieldIsPosted()
        {
            Mvc(account).SaveContractField(Form("FieldDisplayName", "F1", "FieldType", "Single Line Text", "FieldGroup", "Other", "RowKey", ""));
            Mvc(account).SaveDraftLibrarySettings(Form("DraftLibraryFieldMapping", "F1"));
            Mvc(account).SaveFinalLibrarySettings(Form("FinalLibraryFieldMapping", "F1"));
            // A post without the mapping field clears the mapping.
            Assert.Equal("Saved", ((JsonResult)Mvc(account).SaveDraftLibrarySettings(Form())).Data);
            Assert.Equal("Saved", ((JsonResult)Mvc(account).SaveFinalLibrarySettings(Form())).Data);
            var settings = new General.LookupValuesManager().GetDocumentSettings(account);
            // A cleared mapping is an empty element named by its library's lower-case root name.
            Assert.Equal(new[] { "<draftlibrarysettings></draftlibrarysettings>", "<finalizedlibrarysettings></finalizedlibrarysettings>" }, new[] { settings.DraftLibraryFieldMapping, settings.FinalLibraryFieldMapping });
        }

        [Fact]
        public void LibraryMappingOfAFieldNamedWithMarkupIsShownAndRemoved()
        {
            // The field name keeps only the letters of "R&D <Legal>", giving RDLegal.
            Mvc(account).SaveContractField(Form("FieldDisplayName", "R&D <Legal>", "FieldType", "Single Line Text", "FieldGroup", "Other", "RowKey", ""));
            Assert.Equal("Saved", ((JsonResult)Mvc(account).SaveDraftLibrarySettings(Form("DraftLibraryFieldMapping", "RDLegal"))).Data);
            Assert.Equal("Saved", ((JsonResult)Mvc(account).SaveFinalLibrarySettings(Form("FinalLibraryFieldMapping", "RDLegal"))).Data);
            // The draft library page renders while the mapping names that field.
            Assert.IsType<ViewResult>(Mvc(account).DraftLibrarySettings());
            // An empty mapping string is also accepted and saved.
            Assert.Equal("Saved", ((JsonResult)Mvc(account).SaveDraftLibrarySettings(Form("DraftLibraryFieldMapping", ""))).Data);
            Assert.Equal("Saved", ((JsonResult)Mvc(account).SaveFinalLibrarySettings(Form("FinalLibraryFieldMapping", ""))).Data);
        }

        [Fact]
        public void TheFirstDateFormatSavedIsKept()
        {
            // The format is stored in the document settings.
            Assert.Equal("Saved", ((JsonResult)Mvc(account).DateFormatSettings(Form("DateFormat", "dd/MM/yyyy"))).Data);
            Assert.Equal("dd/MM/yyyy", new General.LookupValuesManager().GetDocumentSettings(account).DateFormat);
        }

        [Fact]
        public void NumberingAndAlertSenderAreKeptInTheAccountSettingsAndDocumentTypesInTheirList()
        {
            // The number assignment and number format are saved to the account settings.
            Assert.Equal("Saved", ((JsonResult)Mvc(account).SaveContractNumber(Form("NumberAssignment", "Automatic", "NumberFormat", "CT-{0000}"))).Data);
            // The signature and sender address go to the same settings row.
            Assert.Equal("Saved", ((JsonResult)Mvc(account).SaveAlertNotification(Form("Signature", "Legal team", "FromAddress", "legal@acme.test"))).Data);
            var settings = new General.LookupValuesManager().GetSettings(account);
            Assert.Equal(new[] { "Automatic", "CT-{0000}", "Legal team", "legal@acme.test" }, new[] { settings.ContractNumberAssignment, settings.ContractNumberFormat, settings.AlertEmailSignature, settings.AlertFrom });

            // The document type is saved with no contract area.
            Assert.Equal("Saved", Field(Mvc(account).SaveDocumentType(Form("NewDocType", "Invoice", "OldDocType", "", "ContractArea", "")), "message"));
            // A type differing only in case is refused, and the reply quotes the posted name.
            Assert.Equal("'INVOICE' Document Type already exists", Field(Mvc(account).SaveDocumentType(Form("NewDocType", "INVOICE", "OldDocType", "", "ContractArea", "")), "message"));
            // The saved type appears in the page's ViewBag list.
            Assert.Contains("Invoice", ((IEnumerable<LookupType>)((ViewResult)Mvc(account).DocumentTypes()).ViewBag.DocumentTypes).Select(t => t.TypeName));
        }

        [Fact]
        public void AUserMadeGlobalContractOwnerIsReportedAsAdded()
        {
            var users = new AccountManager.AccountManager();
            // The user is added through AccountManager, which assigns the RowKey that is read back
            // below by e-mail.
            users.AddUser(account, new UsersEntity { UserName = "Ann Lee", O365EmailID = "ann@" + account + ".test", UserType = "Business User", IsEnabled = "Yes", Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
            string id = users.GetUserDetails(account, "", "ann@" + account + ".test", "").RowKey;
            // UserType is a semicolon list; adding Global Contract Owner to it is reported as
            // Success.
            Assert.Equal(true, Field(Mvc(account).UpdateUser(Form("RowKey", id, "UserName", "Ann Lee", "UserType", "Business User; Global Contract Owner", "IsEnabled", "Yes")), "Success"));
            // The change reaches the relational queue as an Added GlobalContractOwner entry for
            // that user.
            Assert.NotNull(GeneralTests.RelationalMessage("<UserID>" + id + "</UserID><GlobalContractOwner>Added</GlobalContractOwner>"));
        }

        [Fact]
        public void CompanyProfileTermsAndTemplatesPagesGetTheirRows()
        {
            table.InsertItem("LegalEntities", new LegalEntity { PartitionKey = account, RowKey = "le", LegalEntityName = "Acme BV", Country = "NL" }, false);
            table.InsertItem("Terms", new TermsEntity { PartitionKey = account, RowKey = "t", TermTitle = "Payment", TermCategory = "Finance", TermText = "30 days" }, false);
            table.InsertItem("TemplateDocuments", new DocumentTemplateEntity { PartitionKey = account, RowKey = "d1", TemplateName = "Lease", IsBlankDocument = "No" }, false);
            table.InsertItem("TemplateDocuments", new DocumentTemplateEntity { PartitionKey = account, RowKey = "d0", TemplateName = "Blank", IsBlankDocument = "Yes" }, false);
            // The account's date format is saved in upper-case form.
            new AccountManager.AccountManager().UpdateAccountSetting(account, new AccountSettingEntity { PartitionKey = account, RowKey = account, DateFormat = "DD/MM/YYYY" });

            Assert.Equal("Acme BV", ((IEnumerable<LegalEntity>)((ViewResult)Mvc(account).CompanyProfile()).Model).Single().LegalEntityName);
            Assert.Equal("30 days", ((IEnumerable<TermsEntity>)((ViewResult)Mvc(account).Terms()).Model).Single().TermText);
            var templates = (ViewResult)Mvc(account).UploadTemplate();
            // Both templates are listed, the blank one included.
            Assert.Equal(new[] { "Blank", "Lease" }, ((IEnumerable<DocumentTemplateEntity>)templates.Model).Select(t => t.TemplateName));
            // The view gets the format in .NET form: DD and YYYY become dd and yyyy, and MM stays.
            Assert.Equal("dd/MM/yyyy", templates.ViewBag.DateFormat);
        }

        [Fact]
        public void ATemplateIsListedWithTheDefaultDateFormatUntilTheAccountSettingsAreSaved()
        {
            table.InsertItem("TemplateDocuments", new DocumentTemplateEntity { PartitionKey = account, RowKey = "d1", TemplateName = "Lease", IsBlankDocument = "No" }, false);
            var templates = (ViewResult)Mvc(account).UploadTemplate();
            Assert.Equal(new[] { "Lease" }, ((IEnumerable<DocumentTemplateEntity>)templates.Model).Select(t => t.TemplateName));
            // With no saved account settings, the view gets the default MM/dd/yyyy.
            Assert.Equal("MM/dd/yyyy", templates.ViewBag.DateFormat);
        }

        [Fact]
        public void RecycleBinShowsTheDeletedRequestsAndAUsersDetailIsGiven()
        {
            table.InsertItem("Requests", new RequestEntity { PartitionKey = account, RowKey = "r1", RequestTitle = "Old lease", InRecycleBin = "Yes" }, false);
            table.InsertItem("Requests", new RequestEntity { PartitionKey = account, RowKey = "r2", RequestTitle = "New lease", InRecycleBin = "No" }, false);
            // The bin page lists only requests whose InRecycleBin is "Yes".
            Assert.Equal(new[] { "Old lease" }, ((IEnumerable<RequestEntity>)((ViewResult)Mvc(account).RecycleBinRequests()).Model).Select(r => r.RequestTitle));

            table.InsertItem("Users", new UsersEntity { PartitionKey = account, RowKey = "u1", UserName = "Bea", O365EmailID = "bea@acme.test", Created = DateTime.UtcNow, Modified = DateTime.UtcNow }, false);
            // The user's row comes back as the JSON data.
            Assert.Equal("bea@acme.test", ((UsersEntity)((JsonResult)Mvc(account).GetUserDetail("u1")).Data).O365EmailID);
            // Without an account the reply is "Not Found".
            Assert.Equal("Not Found", ((JsonResult)Mvc(null).GetUserDetail("u1")).Data);
        }

        [Fact]
        public void ExportedConfigurationIsImportedIntoAnotherAccountAndABadFileFails()
        {
            // A contract type with a fixed UTC Modified time and a counterparty, both in the
            // source account.
            table.InsertItem("ContractTypes", new ContractTypesEntity { PartitionKey = account, RowKey = "ct", ContractType = "Lease", Active = true, Modified = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc) }, false);
            table.InsertItem("Counterparty", new CounterpartyEntity { PartitionKey = account, RowKey = "cp", CounterpartyName = "Globex" }, false);
            string zip = Path.Combine(Path.GetTempPath(), account + ".zip");
            // The configuration is written as a zip to the temp folder.
            new General.General().GetExportConfiguration(account, "eContracts_Configuration.xml", zip);

            string target = Guid.NewGuid().ToString("N");
            // Imported into a new, empty account.
            Assert.Equal("Successfully Imported Configurations", ((JsonResult)Mvc(target).GetImportConfiguration(zip)).Data);
            var type = new General.LookupValuesManager().GetContractTypesAll(target).Single();
            // The name, Active and Modified survive the import; Modified is compared in UTC.
            Assert.Equal(new object[] { "Lease", true, new DateTime(2026, 3, 1) }, new object[] { type.ContractType, type.Active, type.Modified.ToUniversalTime() });
            // No counterparty arrives with the configuration; a null list counts as empty.
            Assert.Empty(new CounterpartyManager.CounterpartyManager().GetCounterparties(target) ?? new CounterpartyEntity[0]);
            // A path to no file is answered with the failure message.
            Assert.Equal("Failed to Imported Configurations", ((JsonResult)Mvc(target).GetImportConfiguration(zip + ".missing.xml")).Data);
        }

        [Fact]
        public void ExportsOfTwoAccountsOnOneDayAreEachTheirOwnFile()
        {
            // Two accounts export on the same day.
            string other = Guid.NewGuid().ToString("N");
            // Each of the three exports is checked in turn.
            foreach (Func<SettingsController, ActionResult> export in new Func<SettingsController, ActionResult>[] { c => c.GetExportConfiguration(), c => c.GetExportCounterparty(), c => c.GetExportContractsandMetadata() })
            {
                // The url field is a link starting with ../.
                string mine = (string)Field(export(Mvc(account)), "url"), theirs = (string)Field(export(Mvc(other)), "url");
                // Each link's zip is opened under the base directory. Its first entry's root must
                // carry the AccountID of the account that exported it, so the two exports did not
                // share a file.
                foreach (var link in new[] { Tuple.Create(mine, account), Tuple.Create(theirs, other) })
                    using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, link.Item1.Substring(3))))
                        Assert.Equal(link.Item2, System.Xml.Linq.XDocument.Load(zip.GetInputStream(zip[0])).Root.Attribute("AccountID").Value);
            }
        }

        [Fact]
        public void MilestonesAndObligationsAreFoundByOneOfTheirOwnersAndIntegrationsGetTheirNextRun()
        {
            var general = new General.General();
            // Owners are a semicolon list, and a lower-case owner name matches the searched name
            // regardless of case.
            table.InsertItem("Milestones", new MilestonesEntity { PartitionKey = account, RowKey = "m1", MilestoneTitle = "Start", MilestoneOwner = "Bob; ann" }, false);
            // A longer name that begins with the searched name does not match: names match whole.
            table.InsertItem("Milestones", new MilestonesEntity { PartitionKey = account, RowKey = "m2", MilestoneTitle = "End", MilestoneOwner = "Annette" }, false);
            table.InsertItem("Obligations", new ObligationsEntity { PartitionKey = account, RowKey = "o1", ObligationTitle = "Pay", ObligationOwner = "Ann" }, false);
            // Only the milestone whose owner list holds the name is returned.
            Assert.Equal(new[] { "Start" }, general.GetFilteredMilestones(account, "", "Ann", "", "", "", "", 0, 0, "No").Select(m => m.MilestoneTitle));
            Assert.Equal(new[] { "Pay" }, general.GetFilteredObligations(account, "Ann", "", "", "", "", 0, 0).Select(o => o.ObligationTitle));

            var last = new DateTime(2026, 1, 31, 8, 0, 0, DateTimeKind.Utc);
            // Monthly from the last day of a 31-day month lands on the last day of the next,
            // shorter month, at the same hour.
            Assert.Equal(new DateTime(2026, 2, 28, 8, 0, 0), general.GetIntegrationValues(account, "Monthly", "", last).RecurrenceStartDate);
            // Weekly adds seven days to the last run.
            Assert.Equal(last.AddDays(7), general.GetIntegrationValues(account, "Weekly", "Immediately", last).RecurrenceStartDate);
            // An unknown recurrence gives no next run.
            Assert.Null(general.GetIntegrationValues(account, "Sometimes", "", last).RecurrenceStartDate);
        }

        [Fact]
        public void ADeletedGroupsMembersLoseItsAreasUnlessAnotherOwnerGroupHoldsThem()
        {
            // Both users belong to the Legal and Leasing groups.
            foreach (string name in new[] { "Ann", "Bob" })
                table.InsertItem("Users", new UsersEntity { PartitionKey = account, RowKey = name, UserName = name, GroupNames = "Legal; Leasing", UserType = "Business User", Created = DateTime.UtcNow, Modified = DateTime.UtcNow }, false);
            // Group Legal owns the Leases and Sales areas under Law; its members are stored as the
            // UTF-8 bytes of a semicolon list.
            table.InsertItem("Users", new UsersEntity { PartitionKey = account, RowKey = "g1", UserName = "Legal", IsGroup = "Yes", UserType = "Business User", OwnerOfBusinessAreas = "Law > Leases;Law > Sales", GroupUsersInBytes = System.Text.Encoding.UTF8.GetBytes("Ann;Bob"), Created = DateTime.UtcNow, Modified = DateTime.UtcNow }, false);
            // Group Leasing owns only Leases and holds only the second user.
            table.InsertItem("Users", new UsersEntity { PartitionKey = account, RowKey = "g2", UserName = "Leasing", IsGroup = "Yes", UserType = "Business User", OwnerOfBusinessAreas = "Law > Leases", GroupUsersInBytes = System.Text.Encoding.UTF8.GetBytes("Bob"), Created = DateTime.UtcNow, Modified = DateTime.UtcNow }, false);
            table.InsertItem("BusinessAreas", new BusinessAreasEntity { PartitionKey = account, RowKey = "ca", ParentBusinessAreaID = "0", BusinessAreaName = "Law" }, false);
            // Both areas list both users as owners and hang under Law, which matches the paths in
            // the groups.
            table.InsertItem("BusinessAreas", new BusinessAreasEntity { PartitionKey = account, RowKey = "b1", ParentBusinessAreaID = "ca", BusinessAreaName = "Leases", Owner = "Ann;Bob" }, false);
            table.InsertItem("BusinessAreas", new BusinessAreasEntity { PartitionKey = account, RowKey = "b2", ParentBusinessAreaID = "ca", BusinessAreaName = "Sales", Owner = "Ann;Bob" }, false);

            // Deleting Legal strips its members from the areas it owned.
            Mvc(account).DeleteUserGroup("g1");
            var general = new General.General();
            // The user still in Leasing keeps Leases through that group; the other user loses both
            // areas, which leaves Sales with no owner.
            Assert.Equal(new[] { "Bob", "" }, new[] { general.GetBusinessAreaDetails(account, "b1").Owner, general.GetBusinessAreaDetails(account, "b2").Owner });
            // The owner change is announced with the previous and current owners.
            Assert.NotNull(GeneralTests.RelationalMessage("<BusinessAreaID>b1</BusinessAreaID>", "<PrevOwner>Ann;Bob</PrevOwner><CurOwner>Bob</CurOwner>"));
        }

        [Fact]
        public void TemplateKeywordsListTheBaseContractValueAndTheContractCurrency()
        {
            var keywords = (IEnumerable<ContractFieldsEntity>)((ViewResult)Mvc(account).TemplateConfigurationKeywords()).Model;
            // A new account gets exactly these two keywords, in this order.
            Assert.Equal(new[] { "BaseContractValue", "ContractCurrency" }, keywords.Select(k => k.FieldName));
        }

        [Fact]
        public void NamesWithMarkupReachTheRelationalQueueEscaped()
        {
            // Limits the matched messages to this account.
            string tenant = "<TenantID>" + account + "</TenantID>";
            // The raw name is saved, and it reaches the queue with &, < and > written as XML
            // entities.
            Assert.Equal("Saved", ((JsonResult)Mvc(account).SaveContractType(Form("ContractType", "R&D <Ops>", "Active", "true", "RowKey", ""))).Data);
            Assert.NotNull(GeneralTests.RelationalMessage(tenant, "<ContractType>R&amp;D &lt;Ops&gt;</ContractType>"));
            // The stored row holds the name unescaped.
            string typeKey = new General.LookupValuesManager().GetContractTypesAll(account).Single(t => t.ContractType == "R&D <Ops>").RowKey;
            // Renaming sends both the old and the new name, each escaped.
            Assert.Equal("Saved", ((JsonResult)Mvc(account).SaveContractType(Form("ContractType", "R&D <Legal>", "Active", "true", "RowKey", typeKey))).Data);
            Assert.NotNull(GeneralTests.RelationalMessage(tenant, "<OldContractType>R&amp;D &lt;Ops&gt;</OldContractType><NewContractType>R&amp;D &lt;Legal&gt;</NewContractType>"));

            table.InsertItem("ContractRole", new ContractRoleEntity { PartitionKey = account, RowKey = "r1", ContractRoleName = "Reviewer" }, false);
            // Editing a role with a type name sends that name escaped.
            Assert.Equal("Saved", ((JsonResult)Mvc(account).SaveContractRole(Form("isEdit", "true", "isContractFieldEdit", "false", "ContractRoleName", "Reviewer", "ContractTypes", "R&D <Ops>", "isAllTypes", "false"))).Data);
            Assert.NotNull(GeneralTests.RelationalMessage(tenant, "<ContractTypes>R&amp;D &lt;Ops&gt;</ContractTypes>"));

            table.InsertItem("TemplateDocuments", new DocumentTemplateEntity { PartitionKey = account, RowKey = "d1", TemplateName = "Lease", IsBlankDocument = "No" }, false);
            // A template renamed with markup reports success and sends the new name escaped.
            Assert.Equal(true, Field(Mvc(account).UpdateTemplate(Form("TemplateID", "d1", "NewTemplateName", "R&D <Ops>", "DocumentType", "", "ContractArea", "", "IsBlankDocument", "No", "Description", "")), "success"));
            Assert.NotNull(GeneralTests.RelationalMessage(tenant, "<NewTemplateName>R&amp;D &lt;Ops&gt;</NewTemplateName>"));
        }

        [Fact]
        public void TheSessionIsSetOnlyForTheAccountsOwnApiKey()
        {
            // An API key is the encrypted form of the account id, a tilde and a random value.
            string key = new AccountManager.AccountManager().Encrypt(account + "~" + Guid.NewGuid().ToString("N"));
            // The account row holds that key.
            table.InsertItem("Accounts", new AccountsEntity { PartitionKey = account, RowKey = account, ApiKey = key, CurrentVersionDate = DateTime.UtcNow, Created = DateTime.UtcNow, Modified = DateTime.UtcNow }, false);
            // Two controllers with no account in their sessions.
            SettingsController stranger = Mvc(null), caller = Mvc(null);
            // A key that does not match the account's is refused.
            Assert.Equal(false, Field(stranger.SetSession(Form("AccountID", account, "UserName", "Ann", "APIKey", "any")), "success"));
            // The refusal leaves the session without an account.
            Assert.Null(stranger.Session["AccountID"]);
            // The account's own key is accepted, and the session takes the posted account.
            Assert.Equal(true, Field(caller.SetSession(Form("AccountID", account, "UserName", "Ann", "APIKey", key)), "success"));
            Assert.Equal(account, caller.Session["AccountID"]);
        }
    }
}
