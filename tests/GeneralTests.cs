/*
 * Integration tests that run the lookup, general, notification, activity and issue managers
 * against live table and queue storage. Each test creates a fresh account with NewAccount and uses
 * it as the partition key, so rows from one test stay out of another test's queries. Most tests
 * first seed rows directly through TableStorageHandler.InsertItem, then call the manager under
 * test, and finally read the result back through the managers' own getters. Tests that expect a
 * message for a background worker poll the relationaldata queue through RelationalMessage and
 * match on fragments of the message text.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Queue;
using Xunit;

namespace Cyvivik.eContracts365.Tests
{
    public class GeneralTests
    {
        /// <summary>
        /// Builds the account ID from a new GUID in "N" format: 32 hex digits with no hyphens or
        /// braces. The value is unique per call, so each test works in an empty partition.
        /// </summary>
        static string NewAccount()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>The first message on the relationaldata queue that holds all the texts, or null.</summary>
        internal static string RelationalMessage(params string[] texts)
        {
            // Reaches the queue through the same storage account that the table handler uses, so
            // the test reads the messages that the managers under test wrote there.
            CloudQueue queue = new TableStorageHandler().GetCloudStorageAccount().CreateCloudQueueClient().GetQueueReference("relationaldata");
            // Polls for at most 20 rounds with no pause between them, so a message that arrives
            // after the last round is missed and null is returned.
            for (int i = 0; i < 20; i++)
            {
                // Each round fetches up to 32 messages, the most that one GetMessages call allows.
                // It hides them for two seconds without deleting them, so they show up again in
                // later rounds and later tests.
                foreach (CloudQueueMessage message in queue.GetMessages(32, TimeSpan.FromSeconds(2)))
                {
                    // A message matches only if its text contains every fragment. With no
                    // fragments, All is true, so the first message seen is returned.
                    if (texts.All(t => message.AsString.Contains(t)))
                        return message.AsString;
                }
            }
            return null;
        }

        [Fact]
        public void LookupTypesAddedAndRenamedOnAKoreanServerAreListed()
        {
            string account = NewAccount();
            // Seeds the account's Settings row before any type is added, as the milestone test
            // further down also does. The lookup calls then run against an existing Settings
            // entry.
            new TableStorageHandler().InsertItem("Settings", new SettingsEntity { PartitionKey = account, RowKey = account, Created = DateTime.UtcNow, Modified = DateTime.UtcNow }, false);
            var lookups = new LookupValuesManager();
            // Saves the thread culture so that the finally block can put it back even when an
            // assertion throws. Otherwise later tests on the same thread would run under the
            // Korean culture.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Every add, rename and read below runs under the ko-KR culture, so any
            // culture-sensitive formatting or comparison in the manager is exercised with
            // non-English settings.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ko-KR");
            try
            {
                lookups.AddMilestoneType(account, "Payment", "bea");
                // After this rename the list must hold only "Invoice". "Payment" must be replaced,
                // not kept beside the new name.
                lookups.UpdateMilestoneType(account, "Payment", "Invoice", "bea");
                lookups.AddAmendmentType(account, "Extension", "bea");
                lookups.AddPaymentType(account, "Cash", "bea");
                lookups.AddUnitType(account, "Box", "bea");
                lookups.AddDocumentType(account, "Letter", "bea");
                lookups.AddLicenceType(account, "Term", "bea");
                Assert.Equal(new[] { "Invoice" }, lookups.GetMilestoneTypes(account).Select(t => t.TypeName));
                Assert.Equal(new[] { "Extension" }, lookups.GetAmendmentTypes(account).Select(t => t.TypeName));
                Assert.Equal(new[] { "Cash" }, lookups.GetPaymentTypes(account).Select(t => t.TypeName));
                Assert.Equal(new[] { "Box" }, lookups.GetUnitTypes(account).Select(t => t.TypeName));
                // Document types are checked only for a single entry whose Created value is set,
                // not by name.
                Assert.NotNull(lookups.GetDocumentTypes(account).Single().Created);
                Assert.Equal(new[] { "Term" }, lookups.GetLicenceTypes(account).Select(t => t.TypeName));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AContractStatusIsDeactivatedAndRenamed()
        {
            string account = NewAccount();
            var lookups = new LookupValuesManager();
            // No RowKey is set here. The test reads status.RowKey right after AddContractStatus,
            // so it expects Add to assign the key on the entity it was given.
            var status = new ContractStatusEntity { ContractStatus = "Draft", Active = true, CreatedBy = "bea", Created = DateTime.UtcNow, Modified = DateTime.UtcNow };
            lookups.AddContractStatus(account, status);

            // Reads the stored copy with an empty third argument. That copy, not the original
            // object, is edited and sent back.
            ContractStatusEntity edit = lookups.GetContractStatusDetails(account, status.RowKey, "");
            edit.Active = false;
            edit.ModifiedBy = "al";
            lookups.UpdateContractStatus(account, status.RowKey, edit);
            // First update: only Active changes. The stored row must now read inactive.
            Assert.False(lookups.GetContractStatusDetails(account, status.RowKey, "").Active);

            // Second update reuses the same edited object with a new name. The stored row must
            // show the rename and the modifier, and must still hold the CreatedBy value from the
            // add.
            edit.ContractStatus = "Drafting";
            lookups.UpdateContractStatus(account, status.RowKey, edit);
            ContractStatusEntity stored = lookups.GetContractStatusDetails(account, status.RowKey, "");
            Assert.Equal("Drafting", stored.ContractStatus);
            Assert.Equal("al", stored.ModifiedBy);
            Assert.Equal("bea", stored.CreatedBy);
        }

        [Fact]
        public void RenamingAUnitTypeLeavesProductsOfOtherUnitsAndAnEmptyCurrencyIDDeletesNothing()
        {
            string account = NewAccount();
            var tsh = new TableStorageHandler();
            tsh.InsertItem("Settings", new SettingsEntity { PartitionKey = account, RowKey = account, Created = DateTime.UtcNow, Modified = DateTime.UtcNow }, false);
            // Two products whose units differ only by a suffix: "Box" and "Boxes". Renaming the
            // Box unit must change the first product only, so a prefix or substring match would
            // fail the assertion below.
            tsh.InsertItem("Products", new ProductsEntity { PartitionKey = account, RowKey = "p1", ProductName = "Crate", Units = "Box" }, false);
            tsh.InsertItem("Products", new ProductsEntity { PartitionKey = account, RowKey = "p2", ProductName = "Pallet", Units = "Boxes" }, false);
            tsh.InsertItem("Currencies", new CurrenciesEntity { PartitionKey = account, RowKey = "c1", Currency = "Euro", Created = DateTime.UtcNow, Modified = DateTime.UtcNow }, false);
            var lookups = new LookupValuesManager();

            lookups.AddUnitType(account, "Box", "bea");
            lookups.UpdateUnitType(account, "Box", "Case", "al");
            // Products are ordered by RowKey (p1, then p2), so the expected order is "Case" for
            // the renamed unit, then "Boxes" unchanged.
            Assert.Equal(new[] { "Case", "Boxes" }, new General.General().GetProducts(account).OrderBy(p => p.RowKey).Select(p => p.Units));

            // Deleting with an empty currency ID must remove nothing. The seeded Euro row is still
            // listed afterwards.
            lookups.DeleteCurrency(account, "");
            Assert.Equal(new[] { "Euro" }, lookups.GetCurrencies(account).Select(c => c.Currency));
        }

        [Fact]
        public void AFieldWithoutChoiceValuesIsEditedInItsContractTypesAndAReportTakesAFieldNamedWithALessThan()
        {
            string account = NewAccount();
            var lookups = new LookupValuesManager();
            // The stored metadata has one Notes field whose ChoiceValues, Description and help
            // elements are empty. The edit below passes null for all of them and changes the type
            // from Text to Note.
            var type = new ContractTypesEntity { PartitionKey = account, RowKey = "ct", ContractType = "NDA", Created = DateTime.UtcNow, Modified = DateTime.UtcNow,
                Metadata = "<ContractTypeMetadata><Metadata><FieldName>Notes</FieldName><FieldType>Text</FieldType><ChoiceValues /><Description /><FieldHelp /><HelpText /><FieldDisplayName>Notes</FieldDisplayName></Metadata></ContractTypeMetadata>" };
            // The call must report success even though the field carries no choice values.
            Assert.True(lookups.UpdateContractTypeForEditFields(account, new ContractFieldsEntity { FieldName = "Notes", FieldType = "Note", FieldDisplayName = "Notes", ChoiceValues = null, Description = null, FieldHelp = null, HelpText = null }, new[] { type }));

            var tsh = new TableStorageHandler();
            // Display names holding "<", "&" and ">" are stored as plain text in the field rows.
            // The report update below has to carry them into its column XML.
            tsh.InsertItem("ContractFields", new ContractFieldsEntity { PartitionKey = account, RowKey = "f1", FieldName = "Limit", FieldDisplayName = "Limit < 5k", FieldType = "Text" }, false);
            tsh.InsertItem("ContractFields", new ContractFieldsEntity { PartitionKey = account, RowKey = "f2", FieldName = "Team", FieldDisplayName = "R&D > Ops", FieldType = "Text" }, false);
            tsh.InsertItem("ReportSettings", new ReportsEntity { PartitionKey = account, RowKey = "r1", ReportTitle = "Limits" }, false);
            // Columns are passed as a comma list of field names. The report is expected to build
            // the column entries from the matching ContractFields rows.
            lookups.UpdateReport(account, "r1", new ReportsEntity { ReportTitle = "Limits", ReportColumns = "Limit,Team", ReportFilters = null });
            // Read as ReportsController reads the columns.
            XDocument columns = XDocument.Parse(lookups.GetReportDetails(account, "r1").ReportColumns.Replace("&", "&amp;"));
            // The last column is Team, and its display name must come back exactly as stored, with
            // the ampersand and the greater-than sign intact.
            Assert.Equal("R&D > Ops", columns.Descendants("FieldDisplayName").Last().Value);
        }

        [Fact]
        public void AFieldWhoseDisplayNameHoldsAnAmpersandIsEditedInTheFieldLists()
        {
            string account = NewAccount();
            var tsh = new TableStorageHandler();
            // The field row and the global configuration list both hold the display name with a
            // raw ampersand. The update must still find and rewrite the entry in the list.
            tsh.InsertItem("ContractFields", new ContractFieldsEntity { PartitionKey = account, RowKey = "f1", FieldName = "Cost", FieldDisplayName = "R&D Cost", FieldType = "Text" }, false);
            tsh.InsertItem("GlobalFieldConfiguration", new GlobalFieldConfiguration { PartitionKey = account, RowKey = "g",
                ReportContractFields = "<Fields><Field><FieldName>Cost</FieldName><FieldDisplayName>R&D Cost</FieldDisplayName><FieldType>Text</FieldType></Field></Fields>" }, false);
            new LookupValuesManager().UpdateContractField(account, "f1", new ContractFieldsEntity { FieldDisplayName = "Research Cost", FieldType = "Text" });
            // The global configuration is read back as the single entity for the account. Its
            // report field list must now carry the new display name.
            Assert.Contains("<FieldDisplayName>Research Cost</FieldDisplayName>", new UtilityManager.UtilityManager().GetSingleEntityByAccountID<GlobalFieldConfiguration>(account, "GlobalFieldConfiguration").ReportContractFields);
        }

        [Fact]
        public void ADeletedContractTypeWithMarkupReachesTheRelationalQueueEscaped()
        {
            string account = NewAccount();
            // The name and the approval sheet list both hold XML markup characters. The delete is
            // expected to write them escaped into the queue message.
            new TableStorageHandler().InsertItem("ContractTypes", new ContractTypesEntity { PartitionKey = account, RowKey = "ct", ContractType = "R&D <Ops>", RelatedApprovalSheetNames = "Q&A", Created = DateTime.UtcNow, Modified = DateTime.UtcNow }, false);
            new LookupValuesManager().DeleteContractType(account, "ct");
            // The whole fragment must appear as one piece, so the tenant, contract type and
            // approval sheet names must be adjacent and in this order, with "&" as &amp; and angle
            // brackets as &lt; and &gt;.
            Assert.NotNull(RelationalMessage("<TenantID>" + account + "</TenantID><ContractType>R&amp;D &lt;Ops&gt;</ContractType><RelatedApprovalSheetNames>Q&amp;A</RelatedApprovalSheetNames>"));
        }

        [Fact]
        public void OrganisationsAreListedByNameAndAnUpdateKeepsTheirCreation()
        {
            string account = NewAccount();
            var lookups = new LookupValuesManager();
            // Added in reverse alphabetical order. The listing below expects them sorted by name,
            // not in insertion order.
            lookups.AddOrganisation(account, new OrganisationsEntity { OrganisationName = "Zeta", CreatedBy = "bea" });
            lookups.AddOrganisation(account, new OrganisationsEntity { OrganisationName = "Acme", CreatedBy = "al" });
            Assert.Equal(new[] { "Acme", "Zeta" }, lookups.GetOrganisations(account).Select(o => o.OrganisationName));

            // After sorting, the first entry is the Acme organisation, so its RowKey is the one to
            // update and delete.
            string acmeID = lookups.GetOrganisations(account).First().RowKey;
            // The update object leaves CreatedBy unset. The stored row must keep the creator from
            // the add.
            lookups.UpdateOrganisation(account, acmeID, new OrganisationsEntity { OrganisationName = "Acme Ltd", City = "Leeds" });
            OrganisationsEntity acme = lookups.GetOrganisationDetail(account, acmeID);
            Assert.Equal("Acme Ltd", acme.OrganisationName);
            Assert.Equal("al", acme.CreatedBy);

            lookups.DeleteOrganisation(account, acmeID);
            // After the delete, the detail lookup returns null rather than throwing.
            Assert.Null(lookups.GetOrganisationDetail(account, acmeID));
            Assert.Equal(new[] { "Zeta" }, lookups.GetOrganisations(account).Select(o => o.OrganisationName));
        }

        [Fact]
        public void LegalEntityBringsItsCurrencyAndARenameIsSentToTheWorker()
        {
            string account = NewAccount();
            // The currency name includes the account ID, so it is unique to this test run. The
            // MasterCurrencies row below uses the shared "Master" partition with the account as
            // its RowKey.
            string currency = "Crown " + account;
            new TableStorageHandler().InsertItem("MasterCurrencies", new MasterCurrenciesEntity { PartitionKey = "Master", RowKey = account, Currency = currency, Abbreviation = "XCR" }, false);
            var lookups = new LookupValuesManager();

            // Adding a legal entity with a default currency must also add that currency to the
            // account's currency list, taken from the master row seeded above.
            lookups.AddLegalEntity(account, new LegalEntity { LegalEntityName = "North", DefaultCurrency = currency, CreatedBy = "bea" });
            LegalEntity north = lookups.GetLegalEntityDetailByName(account, "North");
            Assert.Equal(new[] { currency }, lookups.GetCurrencies(account).Select(c => c.Currency));

            // Renames the entity and passes the same currency again. The assertions expect the
            // original creator kept, no second currency row, and a worker message that names both
            // the new and the old entity name.
            lookups.UpdateLegalEntity(account, north.RowKey, new LegalEntity { LegalEntityName = "North Ltd", DefaultCurrency = currency });
            Assert.Equal("bea", lookups.GetLegalEntityDetail(account, north.RowKey).CreatedBy);
            Assert.Single(lookups.GetCurrencies(account));
            // Two fragments are matched separately, so the tenant ID and the rename pair may sit
            // anywhere in the same message.
            Assert.NotNull(RelationalMessage("<TenantID>" + account + "</TenantID>", "<NewLegalEntity>North Ltd</NewLegalEntity><OldLegalEntity>North</OldLegalEntity>"));
        }

        [Fact]
        public void ADeletedLegalEntityIsRecordedAsDoneByTheUserWhoDeletedIt()
        {
            string account = NewAccount();
            new TableStorageHandler().InsertItem("LegalEntities", new LegalEntity { PartitionKey = account, RowKey = "le", LegalEntityName = "South" }, false);
            var lookups = new LookupValuesManager();

            // The third argument is the deleting user. The activity lookup below expects it as the
            // UserID of a single "Delete" activity, recorded under the "Contract" object for the
            // entity's row key.
            lookups.DeleteLegalEntity(account, "le", "al");
            Assert.Null(lookups.GetLegalEntityDetail(account, "le"));
            Assert.Equal("al", new UserActivityManager().GetActivitiesForObject(account, "le", "Contract", "Delete").Single().UserID);
        }

        [Fact]
        public void AContractTypeMadeALegalAgreementKeepsMetadataThatDoesNotParse()
        {
            string account = NewAccount();
            // The Description holds an unescaped "<", so this metadata does not parse as XML. It
            // is stored as UTF-8 bytes in MetadataInBytes, not in Metadata.
            string metadata = "<ContractTypeMetadata><Metadata><FieldName>Budget</FieldName><FieldType>Text</FieldType><Description>Under < 100</Description></Metadata></ContractTypeMetadata>";
            new TableStorageHandler().InsertItem("ContractTypes", new ContractTypesEntity { PartitionKey = account, RowKey = "ct", ContractType = "Supply", TransactionType = "Sales", MetadataInBytes = Encoding.UTF8.GetBytes(metadata), Created = DateTime.UtcNow, Modified = DateTime.UtcNow }, false);
            var lookups = new LookupValuesManager();

            // Switching the transaction type to "Legal/General Agreement" must not drop or rewrite
            // that metadata. The details read back through Metadata must equal the original text
            // character for character.
            lookups.UpdateContractType(account, "ct", new ContractTypesEntity { ContractType = "Supply", TransactionType = "Legal/General Agreement", Modified = DateTime.UtcNow });
            Assert.Equal("Legal/General Agreement", lookups.GetContractTypeDetails(account, "ct").TransactionType);
            Assert.Equal(metadata, lookups.GetContractTypeDetails(account, "ct").Metadata);
        }

        [Fact]
        public void MilestoneTypesAreAddedRenamedAndDeletedInTheSettingsList()
        {
            string account = NewAccount();
            new TableStorageHandler().InsertItem("Settings", new SettingsEntity { PartitionKey = account, RowKey = account, Created = DateTime.UtcNow, Modified = DateTime.UtcNow }, false);
            var lookups = new LookupValuesManager();

            lookups.AddMilestoneType(account, "Payment", "bea");
            lookups.AddMilestoneType(account, "Delivery", "bea");
            // Listed alphabetically, so "Delivery" comes before "Payment" although it was added
            // second.
            Assert.Equal(new[] { "Delivery", "Payment" }, lookups.GetMilestoneTypes(account).Select(t => t.TypeName));
            // The existence check is given an empty second argument and a lower-case name. It must
            // still find "Payment", so the comparison ignores case.
            Assert.True(lookups.CheckMilestoneTypeExist(account, "", "payment"));

            lookups.UpdateMilestoneType(account, "Payment", "Invoice", "al");
            lookups.DeleteMilestoneType(account, "Delivery", "al");
            Assert.Equal(new[] { "Invoice" }, lookups.GetMilestoneTypes(account).Select(t => t.TypeName));
        }

        [Fact]
        public void BusinessAreasGiveTheirPathAndTheirChildrenByName()
        {
            string account = NewAccount();
            var tsh = new TableStorageHandler();
            // A three-level chain, Sales, then Europe, then France. A ParentBusinessAreaID of "0"
            // marks the top-level area.
            tsh.InsertItem("BusinessAreas", new BusinessAreasEntity { PartitionKey = account, RowKey = "ca", ParentBusinessAreaID = "0", BusinessAreaName = "Sales" }, false);
            tsh.InsertItem("BusinessAreas", new BusinessAreasEntity { PartitionKey = account, RowKey = "ba", ParentBusinessAreaID = "ca", BusinessAreaName = "Europe" }, false);
            tsh.InsertItem("BusinessAreas", new BusinessAreasEntity { PartitionKey = account, RowKey = "sub", ParentBusinessAreaID = "ba", BusinessAreaName = "France" }, false);

            var general = new General.General();
            // The location walks from the given area up to the top and joins the names from the
            // top down with " > ".
            Assert.Equal("Sales > Europe > France", general.GetBusinessAreaLocation(account, "sub"));
            // An unknown area ID gives an empty string, not null or an exception.
            Assert.Equal("", general.GetBusinessAreaLocation(account, "none"));
            // Children are looked up by the parent's name and include the grandchild, so both
            // Europe and France are returned. They are sorted here because the order is not
            // asserted.
            Assert.Equal(new[] { "Europe", "France" }, general.GetChildBusinessAreaListByName(account, "Sales").OrderBy(n => n));
            // Contract areas are only the top-level entries, so only Sales is listed.
            Assert.Equal(new[] { "Sales" }, general.GetContractAreas(account).Select(a => a.BusinessAreaName));
        }

        [Fact]
        public void GlobalSettingsStartFromTheirDefaultsAndAreSaved()
        {
            string account = NewAccount();
            var general = new General.General();
            // A new account has no saved settings. The getter still returns an object filled with
            // defaults, such as CreateCounterpartyContract set to "Yes".
            GlobalSettingsEntity settings = general.GetGlobalSettings(account);
            Assert.Equal("Yes", settings.CreateCounterpartyContract);

            settings.UpForRenewal = "30";
            // The same object, which already carries the account, is saved. Reading it again must
            // return the changed renewal value as the string "30".
            Assert.True(general.InsertOrUpdateGlobalSettings(settings));
            Assert.Equal("30", general.GetGlobalSettings(account).UpForRenewal);
        }

        [Fact]
        public void NotificationsStayUnviewedUntilTheUserOpensThem()
        {
            string account = NewAccount();
            var notifications = new NotificationManager();
            var record = new NotificationsEntity { UserID = "bea", NotificationTitle = "Contract signed" };
            // Creating the notification sets its RowKey on this object. The status update and
            // detail lookup below use that key.
            Assert.True(notifications.CreateNotification(account, record));
            notifications.CreateNotification(account, new NotificationsEntity { UserID = "al", NotificationTitle = "Other user" });

            // The two zero arguments are the paging values. Only the notification of the given
            // user is returned, not the other user's.
            Assert.Equal(new[] { "Contract signed" }, notifications.GetNotificationsUserUnViewed(account, "bea", 0, 0).Select(n => n.NotificationTitle));
            // Passing "No" marks the notification as viewed. Afterwards it is gone from the
            // unviewed list and its UserViewed field reads "Yes".
            Assert.True(notifications.UpdateNotificaionStatus(account, record.RowKey, "No"));
            Assert.Empty(notifications.GetNotificationsUserUnViewed(account, "bea", 0, 0));
            Assert.Equal("Yes", notifications.GetNotificationDetails(account, record.RowKey).UserViewed);
        }

        [Fact]
        public void ContractAlertsGoToEnabledUsersWhoOptedInOnTheChannelsTheyKept()
        {
            string account = NewAccount();
            var tsh = new TableStorageHandler();
            tsh.InsertItem("Users", new UsersEntity { PartitionKey = account, RowKey = "u1", UserName = "Bea", EmailID = "bea@customer.test" }, false);
            tsh.InsertItem("Users", new UsersEntity { PartitionKey = account, RowKey = "u2", UserName = "Al", EmailID = "al@customer.test" }, false);
            // The third user is disabled through IsEnabled "No". The second user has opted out of
            // ownership assignment in the alert settings below, so only the first user should
            // receive the alert.
            tsh.InsertItem("Users", new UsersEntity { PartitionKey = account, RowKey = "u3", UserName = "Cy", EmailID = "cy@customer.test", IsEnabled = "No" }, false);
            var notifications = new NotificationManager();
            notifications.SaveUserAlerts(account, new UserAlertsEntity { RowKey = "u1", OwnershipAssigned = "Yes", OwnershipUpdate = "App Alert; Email Notification", Unsubscribe = "App Alert" });
            notifications.SaveUserAlerts(account, new UserAlertsEntity { RowKey = "u2", OwnershipAssigned = "No", OwnershipUpdate = "App Alert", Unsubscribe = "App Alert" });
            notifications.SaveUserAlerts(account, new UserAlertsEntity { RowKey = "u3", OwnershipAssigned = "Yes", OwnershipUpdate = "App Alert", Unsubscribe = "App Alert" });

            // The name list mixes "; " and ";" separators and repeats the first name. The result
            // must still hold one entry, so names are trimmed and duplicates dropped.
            var users = notifications.GetUsersToSendContractAlerts(account, "Bea; Al;Cy;Bea", "Contract Ownership Assigned", new ContractsEntity { RelatedRequestID = "" });
            UserAlerts bea = Assert.Single(users);
            Assert.Equal("u1", bea.UserID);
            // With these settings (both channels listed under OwnershipUpdate and "App Alert"
            // under Unsubscribe), the test expects an in-app notification and no email for this
            // user.
            Assert.True(bea.SendAsNotification);
            Assert.False(bea.SendAsEmail);
        }

        [Fact]
        public void UserActivityIsListedForItsObjectAndItsUser()
        {
            string account = NewAccount();
            var activity = new UserActivityManager();
            activity.CreateUserActivity(account, new UserActivityEntity { ActionType = "Create", Object = "Contract", ObjectID = "c1", UserID = "bea", Activity = "Created contract" });
            activity.CreateUserActivity(account, new UserActivityEntity { ActionType = "Update", Object = "Document", ObjectID = "d1", ParentObject = "Contract", ParentObjectID = "c1", UserID = "al", Activity = "Edited document" });
            activity.CreateUserActivity(account, new UserActivityEntity { ActionType = "Create", Object = "Contract", ObjectID = "c2", UserID = "bea", Activity = "Other contract" });

            // With "all", the lookup for contract c1 returns the activity on c1 itself and the
            // document activity whose ParentObjectID is c1. It leaves out the activity on c2. The
            // results are sorted because their order is not asserted.
            Assert.Equal(new[] { "Created contract", "Edited document" }, activity.GetActivitiesForObject(account, "c1", "Contract", "all").Select(a => a.Activity).OrderBy(a => a));
            // The "Create" filter keeps only the activity on c1 itself.
            Assert.Equal(new[] { "Created contract" }, activity.GetActivitiesForObject(account, "c1", "Contract", "Create").Select(a => a.Activity));
            // Activities by user span objects, so both contracts created by that user count,
            // giving 2.
            Assert.Equal(2, activity.GetUserActivities(account, "bea").Count());
        }

        [Fact]
        public void IssuesAreResolvedAndDeleted()
        {
            string account = NewAccount();
            var issues = new IssueManager();
            // CreateIssue is expected to set the RowKey on this object, which the status update
            // and delete calls below rely on.
            var issue = new IssuesEntity { IssueName = "Late delivery", AssignTo = "bea", Resolved = "No", ResolvedDate = DateTime.UtcNow };
            Assert.True(issues.CreateIssue(account, issue));
            issues.CreateIssue(account, new IssuesEntity { IssueName = "Other", AssignTo = "al", Resolved = "No", ResolvedDate = DateTime.UtcNow });
            // Filtering by unresolved status and assignee returns only this user's issue, not the
            // other user's.
            Assert.Equal(new[] { "Late delivery" }, issues.GetIssuesByAssignedToStatus(account, "No", "bea").Select(i => i.IssueName));

            Assert.True(issues.UpdateIssueStatus(account, issue.RowKey, "Yes"));
            Assert.Equal(new[] { "Late delivery" }, issues.GetIssuesByResolvedStatus(account, "Yes").Select(i => i.IssueName));

            Assert.True(issues.DeleteIssue(account, issue.RowKey));
            Assert.Null(issues.GetIssueDetails(account, issue.RowKey));
            // A second delete of the same key returns false rather than throwing.
            Assert.False(issues.DeleteIssue(account, issue.RowKey));
        }

        [Fact]
        public void ABusinessAreaUpdateGoesOnPastANameThatIsNotStored()
        {
            string account = NewAccount();
            new TableStorageHandler().InsertItem("BusinessAreas", new BusinessAreasEntity { PartitionKey = account, RowKey = "s", ParentBusinessAreaID = "0", BusinessAreaName = "Sales" }, false);
            var lookups = new LookupValuesManager();
            // The area name is a semicolon list whose first entry has no stored row. The update
            // must skip it and still set the contract type on Sales.
            lookups.UpdateBusinessArea(account, new BusinessAreasEntity { BusinessAreaName = "Gone;Sales", ContractType = "NDA" }, "ContractTypes", "", "NDA");
            Assert.Equal("NDA", lookups.GetBusinessAreaByName(account, new BusinessAreasEntity { BusinessAreaName = "Sales" }).Single().ContractType);
        }

        [Fact]
        public void ATemplateIsRenamedInABusinessAreaWithoutAContractType()
        {
            string account = NewAccount();
            // The area has document templates but no contract type. The rename below must still
            // rewrite its template list.
            new TableStorageHandler().InsertItem("BusinessAreas", new BusinessAreasEntity { PartitionKey = account, RowKey = "s", ParentBusinessAreaID = "0", BusinessAreaName = "Sales", DocumentTemplates = "Lease;NDA" }, false);
            var lookups = new LookupValuesManager();
            lookups.UpdateBusinessArea(account, new BusinessAreasEntity { BusinessAreaName = "Sales", DocumentTemplates = "Loan" }, "DocumentTemplate", "Lease", "Loan");
            // The old template is taken out and the new name added at the end, so "Lease;NDA"
            // becomes "NDA;Loan", not "Loan;NDA".
            Assert.Equal("NDA;Loan", lookups.GetBusinessAreaByName(account, new BusinessAreasEntity { BusinessAreaName = "Sales" }).Single().DocumentTemplates);
        }

        [Fact]
        public void AnApprovalSheetFieldKeepsAnAngleBracketWhenAnotherFieldIsRemoved()
        {
            string account = NewAccount();
            var lookups = new LookupValuesManager();
            var sheet = new ContractApprovalSheetsEntity { ContractApprovalSheet = "Sheet" };
            // Adding the sheet assigns sheet.RowKey, under which the fields below are stored.
            lookups.AddContractApprovalSheet(account, sheet);
            lookups.AddApprovalFieldToApprovalSheet(account, sheet.RowKey, new ApprovalSheetField { FieldName = "Value", FieldGroup = "G", FieldRelatedTo = "Contract", HelpText = "Under <100" });
            lookups.AddApprovalFieldToApprovalSheet(account, sheet.RowKey, new ApprovalSheetField { FieldName = "Title", FieldGroup = "G", FieldRelatedTo = "Contract" });
            // Removing the second field rewrites the sheet's field list. The remaining field's
            // help text, which holds "<", must survive that rewrite.
            lookups.RemoveApprovalFieldFromApprovalSheet(account, sheet.RowKey, "Title");
            Assert.Equal("Under <100", lookups.GetIEnumContractApprovalSheetMetadata(account, sheet.RowKey).Single().HelpText);
        }

        static LabelRulesEntity Rule(string label, string field, string value)
        {
            // Builds a label rule with one "Equal To" condition on a contract field. The field and
            // value are placed into the XML as given, so they must not contain markup characters.
            return new LabelRulesEntity { LabelName = label, ConditionInXML = "<ArrayOfWorkflowCondition><WorkflowCondition><FieldName>Contract</FieldName><FieldInternalName>" + field
                + "</FieldInternalName><FieldType>String</FieldType><Operator>Equal To</Operator><FieldValue>" + value + "</FieldValue></WorkflowCondition></ArrayOfWorkflowCondition>" };
        }

        [Fact]
        public void LabelRulesMatchCounterpartiesAndADeleteDropsTheLabelWhateverTheirCase()
        {
            string account = NewAccount();
            var lookups = new LookupValuesManager();
            var counterparties = new[] { new CounterpartyEntity { CounterpartyName = "Acme", CounterpartyType = "Supplier" } };
            var contract = new ContractsEntity { PartitionKey = account, RowKey = "c1", Counterparty = "Acme", Labels = "urgent; Other" };
            new TableStorageHandler().InsertItem("Contracts", contract, false);
            // The rule compares the contract's Counterparty with "Acme". The match gives exactly
            // that rule's label.
            Assert.Equal(new[] { "Acme deal" }, lookups.GetLabelsFittingRules(account, contract, new[] { Rule("Acme deal", "Counterparty", "Acme") }, counterparties));

            var record = new IContractsEntity { PartitionKey = account, RowKey = "c1" };
            record.Add("Counterparty", "Acme");
            record.Add("CounterpartyType", "");
            record.Add("Labels", "urgent; Other");
            // The record leaves CounterpartyType empty while the counterparty list gives
            // "Supplier" for the same counterparty name. The test expects the Supplier rule to
            // fit.
            Assert.True(lookups.GetLabelFit(account, record, new[] { Rule("Supply", "CounterpartyType", "Supplier") }, counterparties));

            // The label to drop is "Urgent" while the contract holds "urgent". The delete must
            // match regardless of case and leave "Other" with no separator or leading space.
            Assert.True(lookups.UpdateContractsLabelBasedOnDeleteBulk(account, new[] { record }, "Urgent"));
            Assert.Equal("Other", new Cyvivik.eContracts365.UtilityManager.UtilityManager().GetSingleEntity<ContractsEntity>(account, "Contracts", "RowKey", "c1").Labels);
        }

        [Fact]
        public void NotificationsPageUnviewedFirstAndAnEmptyFilterValueIsIgnored()
        {
            string account = NewAccount();
            var notifications = new NotificationManager();
            notifications.CreateNotification(account, new NotificationsEntity { UserID = "bea", NotificationTitle = "Unviewed" });
            var viewed = new NotificationsEntity { UserID = "bea", NotificationTitle = "Viewed" };
            notifications.CreateNotification(account, viewed);
            // Passing "No" marks this second notification as viewed, so the account now holds one
            // unviewed and one viewed notification for the same user.
            notifications.UpdateNotificaionStatus(account, viewed.RowKey, "No");

            // With paging arguments 2 and 1, both notifications fit on the page. The unviewed one
            // must come first.
            Assert.Equal(new[] { "Unviewed", "Viewed" }, notifications.GetNotificationsByUsersStatus(account, "", "bea", "", "", 2, 1).Select(n => n.NotificationTitle));
            // A filter of "Priority:" with no value after the colon is ignored, so both
            // notifications for the user are still returned.
            Assert.Equal(2, notifications.GetFilteredNotifications(account, "bea", "", "Priority:", "", "").Count());
        }

        [Fact]
        public void UserActivitiesOfADayAreFound()
        {
            string account = NewAccount();
            var activity = new UserActivityManager();
            activity.CreateUserActivity(account, new UserActivityEntity { ActionType = "Create", Object = "Contract", ObjectID = "c1", UserID = "bea", Activity = "Created contract" });
            // The activity was just created, so a lookup for the current UTC date with an empty
            // object ID and "all" must find it once.
            Assert.Single(activity.GetUserActivitiesOnDate(account, "bea", "", "all", DateTime.UtcNow));
        }
    }
}
