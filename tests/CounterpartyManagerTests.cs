/*
 * Exercises the counterparty manager against table storage, with each test keeping its rows under
 * a fresh account key so that counts and empty checks see only that test's data. The Add and
 * AddContact helpers build entities, store them through the manager and hand back the same
 * objects, whose generated RowKey later calls then use. The tests cover creating, reading, editing
 * and deleting counterparties, listing, filtering and keyword search, advanced-view XML filters,
 * contacts, import, mirrored relationships, and custom fields. The last tests check how field
 * edits and deletes reach the global field configuration and saved reports, which are seeded
 * straight through TableStorageHandler.
 */
using System;
using System.Linq;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Xunit;

namespace Cyvivik.eContracts365.Tests
{
    public class CounterpartyManagerTests
    {
        /// <summary>
        /// A 32-digit hex GUID with no dashes. xUnit builds a new class instance for each Fact, so
        /// every test writes to a partition of its own, and assertions such as Assert.Empty or
        /// Assert.Single are not affected by rows from other tests.
        /// </summary>
        readonly string account = Guid.NewGuid().ToString("N");
        readonly CounterpartyManager.CounterpartyManager cm = new CounterpartyManager.CounterpartyManager();
        /// <summary>
        /// Writes rows that the manager only reads (contracts, global field configuration, saved
        /// reports), and reads one back directly in the report test.
        /// </summary>
        readonly TableStorageHandler tsh = new TableStorageHandler();

        /// <summary>
        /// Returns the entity that was passed to CreateCounterparty. Callers rely on that call
        /// writing the generated key into this object, as the first test shows when the supplied
        /// "mine" is replaced.
        /// </summary>
        CounterpartyEntity Add(string name, string type = "Vendor", string status = "Active", string city = "")
        {
            var c = new CounterpartyEntity { CounterpartyName = name, CounterpartyType = type, Status = status, City = city };
            cm.CreateCounterparty(account, c);
            return c;
        }

        /// <summary>
        /// Links the contact by copying the counterparty's RowKey into CounterpartyID, so the
        /// counterparty must already have been created through Add for that key to exist.
        /// </summary>
        CounterpartyContactEntity AddContact(CounterpartyEntity c, string name, string email = "")
        {
            var contact = new CounterpartyContactEntity { CounterpartyID = c.RowKey, CounterpartyName = c.CounterpartyName, ContactName = name, EmailID = email };
            cm.CreateCounterpartyContact(account, contact);
            return contact;
        }

        [Fact]
        public void CounterpartyIsCreatedReadEditedAndDeleted()
        {
            // The supplied RowKey is set only so the test can show that creation overwrites it.
            var c = new CounterpartyEntity { RowKey = "mine", CounterpartyName = "Acme", Status = "Active", City = "Nairobi" };
            cm.CreateCounterparty(account, c);
            Assert.NotEqual("mine", c.RowKey); // the key is always generated
            Assert.Equal("Acme", cm.GetCounterpartyDetail(account, c.RowKey).CounterpartyName);
            Assert.Equal(c.RowKey, cm.GetCounterpartyDetailByName(account, "Acme").RowKey);
            // The same key looked up under a new random account finds nothing, so a lookup is
            // bound to the account's partition as well as the key.
            Assert.Null(cm.GetCounterpartyDetail(Guid.NewGuid().ToString("N"), c.RowKey)); // other account

            // The edit entity carries only a name and a city. The test checks the city afterwards,
            // using the key given as the second argument and not the entity's own key.
            cm.UpdateCounterparty(account, c.RowKey, new CounterpartyEntity { CounterpartyName = "Acme Ltd", City = "Mombasa" });
            Assert.Equal("Mombasa", cm.GetCounterpartyDetail(account, c.RowKey).City);

            cm.DeleteCounterparty(account, c.RowKey);
            Assert.Null(cm.GetCounterpartyDetail(account, c.RowKey));
            // An empty list after the delete shows the partition held only this one row.
            Assert.Empty(cm.GetCounterparties(account));
        }

        [Fact]
        public void ApiCounterpartyKeepsItsOwnColumns()
        {
            // The ICounterpartyEntity is filled like a dictionary of column names to values, so it
            // can hold a column such as VendorCode that CounterpartyEntity has no property for.
            var record = new ICounterpartyEntity();
            record.Add("CounterpartyName", "Globex");
            record.Add("VendorCode", "V-7");
            string id = cm.CreateCounterparty(account, record);
            Assert.False(string.IsNullOrEmpty(id));

            // Returns the stored columns keyed by name, each read through StringValue.
            var stored = cm.GetCounterpartyDetailsAll(account, id);
            Assert.Equal("V-7", stored["VendorCode"].StringValue);
            // RelatedCounterparties was never supplied, yet it reads back as an empty string, so
            // creation fills in that column.
            Assert.Equal("", stored["RelatedCounterparties"].StringValue);
            // The name is passed with spaces around it and still matches, so the lookup trims
            // before comparing.
            Assert.Equal(id, cm.GetICounterpartyDetailsByCounterpartyName(account, " Globex ").RowKey);

            // an edit merges: a column it leaves out keeps its stored value
            var edit = new ICounterpartyEntity();
            edit.Add("CounterpartyName", "Globex Inc");
            Assert.True(cm.UpdateCounterparty(account, id, edit));
            stored = cm.GetCounterpartyDetailsAll(account, id);
            Assert.Equal("Globex Inc", stored["CounterpartyName"].StringValue);
            Assert.Equal("V-7", stored["VendorCode"].StringValue);
            // One row after create plus update: the merge edits the existing row in place.
            Assert.Single(cm.GetCounterpartiesAll(account));
        }

        [Fact]
        public void CounterpartiesAreListedByStatusAndByTypeInNameOrder()
        {
            Add("Zeta", "Vendor", "Active");
            Add("Alpha", "Vendor", "Inactive");
            Add("Beta", "Customer", "Active");
            // With "vendor" and "active" in lower case, this row is left out of both filtered
            // lists below, but it still appears in the unfiltered ordering.
            Add("Gamma", "vendor", "active"); // the match is exact

            // The matching rows come back in ascending name order even though Zeta was added
            // first.
            Assert.Equal(new[] { "Beta", "Zeta" }, cm.GetCounterpartiesByStatus(account, "Active").Select(c => c.CounterpartyName));
            Assert.Equal(new[] { "Alpha", "Zeta" }, cm.GetCounterpartiesByType(account, "Vendor").Select(c => c.CounterpartyName));
            // The column to sort on is named as a string and "desc" reverses the order. Gamma is
            // included because this call applies no filter.
            Assert.Equal(new[] { "Zeta", "Gamma", "Beta", "Alpha" }, cm.GetCounterpartiesOrderBy(account, "CounterpartyName", "desc").Select(c => c.CounterpartyName));
        }

        [Fact]
        public void FilteredListMatchesFieldGroupsKeywordAndSort()
        {
            Add("Acme North", "Vendor", "Active");
            Add("Acme South", "Vendor", "Closed");
            Add("Acme West", "Vendor", "Draft");
            Add("Acme \"Q\" Ltd", "Customer", "Active");
            Add("Bolt", "Vendor", "Active");

            // values of one field are ORed, fields ANDed; keys ignore case; empty values add nothing
            var names = cm.GetFilteredCounterparty(account, "ACME", "status:Active,Closed,;CounterpartyType:Vendor", "CounterpartyName", "desc").Select(c => c.CounterpartyName);
            // Trace: the keyword ACME matches the four Acme names regardless of case. Status
            // Active or Closed keeps North, South and "Q" Ltd, dropping West (Draft). Type Vendor
            // then drops "Q" Ltd (Customer). Bolt lacks the keyword. Descending by name gives
            // South before North.
            Assert.Equal(new[] { "Acme South", "Acme North" }, names);
            // a quote in a value stays inside its literal
            Assert.Equal(new[] { "Acme \"Q\" Ltd" }, cm.GetFilteredCounterparty(account, "", "CounterpartyName:Acme \"Q\" Ltd", "", "").Select(c => c.CounterpartyName));
            // an unknown field name is refused: the list comes back unfiltered
            Assert.Equal(5, cm.GetFilteredCounterparty(account, "", "Name) OR (true:x", "", "").Count());
        }

        [Fact]
        public void GlobalSearchLooksInTheScopeNamedBeforeTheColon()
        {
            // Only the contact added below ties the second counterparty to the word "acme". Its
            // own name and city do not contain it.
            Add("Acme Trading", city: "Nairobi");
            var bolt = Add("Bolt Works", city: "New York");
            AddContact(bolt, "Jane Acme");

            // Results are sorted by name so the assertions do not depend on the order the search
            // returns. The second argument of GlobalCounterpartySearch is always empty here.
            Func<string, string, string[]> search = (keyword, mode) =>
                cm.GlobalCounterpartySearch(account, "", keyword, mode).Select(c => c.CounterpartyName).OrderBy(n => n).ToArray();

            // The name scope leaves out Bolt Works, even though one of its contacts is named with
            // "Acme".
            Assert.Equal(new[] { "Acme Trading" }, search("CounterpartyName:acme", "Any Keyword"));
            // A contact scope finds the counterparty that owns the matching contact, not the
            // contact itself.
            Assert.Equal(new[] { "Bolt Works" }, search("ContactName:jane", "Any Keyword"));
            // The stored city is "New York", so the exact match here ignores case.
            Assert.Equal(new[] { "Bolt Works" }, search("Location:new york", "Exact Keyword"));
            // every keyword must be found, in any field or a contact
            Assert.Equal(new[] { "Bolt Works" }, search("All:bolt,york", "All Keyword"));
            // "All" spans names and contacts: one row matches by its name and the other through
            // its contact.
            Assert.Equal(new[] { "Acme Trading", "Bolt Works" }, search("All:acme", "Any Keyword"));
            // No counterparty name contains both words, so the all-keywords mode returns nothing.
            Assert.Empty(search("CounterpartyName:acme bolt", "All Keyword"));
        }

        [Fact]
        public void AdvancedViewKeepsRowsMatchingAnyActiveFilter()
        {
            // One type value can hold several entries separated by ';'.
            Add("Acme", "Vendor; Partner");
            Add("Bolt", "Customer");
            Add("Core", "Agent");
            // The first two filters carry Yes and the third carries No. Core, the only row the
            // third filter names, is missing from the result.
            string filter = "<filters>"
                + "<filter><a>Yes</a><b>default</b><c/><d>CounterpartyType</d><e>Choice</e><f>partner,client</f><g>eq</g><h>all</h></filter>"
                + "<filter><a>Yes</a><b>default</b><c/><d>CounterpartyName</d><e>Single Line Text</e><f>OL</f><g>like</g><h>all</h></filter>"
                + "<filter><a>No</a><b>default</b><c/><d>CounterpartyName</d><e>Single Line Text</e><f>Core</f><g>eq</g><h>all</h></filter>"
                + "</filters>";
            var names = cm.GetAdvanceViewCounterparty(account, "", "u1", "ann", filter, "CounterpartyName", "DESC", "v").Select(c => c.CounterpartyName);
            // Trace: Acme's type includes Partner, which matches the Choice filter
            // "partner,client". Bolt contains "ol", which matches the like filter "OL" regardless
            // of case. Rows that match any kept filter stay, and DESC by name puts Bolt before
            // Acme.
            Assert.Equal(new[] { "Bolt", "Acme" }, names);
        }

        [Fact]
        public void ContactsAreKeptPerCounterpartyAndFoundByContractAndEmail()
        {
            var acme = Add("Acme");
            var bolt = Add("Bolt");
            var zoe = AddContact(acme, "Zoe", "zoe@acme.test");
            AddContact(acme, "Adam");
            AddContact(bolt, "Bea", "bea@bolt.test");

            // Only the first counterparty's contacts come back, sorted by name, so Adam comes
            // before Zoe even though Zoe was added first.
            Assert.Equal(new[] { "Adam", "Zoe" }, cm.GetCounterpartyContacts(account, acme.RowKey, "").Select(c => c.ContactName));
            // The overload without a counterparty key lists the contacts of every counterparty in
            // the account.
            Assert.Equal(3, cm.GetCounterpartyContacts(account).Count());
            Assert.Equal(zoe.RowKey, cm.GetCounterpartyContactsByEmailID(account, "zoe@acme.test").Single().RowKey);

            // a contract names its counterparties separated by ';'; blanks and repeats are dropped
            tsh.InsertItem("Contracts", new ContractsEntity { PartitionKey = account, RowKey = "c1", Counterparty = " Bolt; Acme ;Bolt;;" }, false);
            // Counterparties follow the contract's order (Bolt, then Acme), and contacts within
            // one counterparty are sorted by name. The repeated Bolt and the empty entries add no
            // rows.
            Assert.Equal(new[] { "Bea", "Adam", "Zoe" }, cm.GetCounterpartyContactsByContract(account, "c1").Select(c => c.ContactName));

            zoe.EmailID = "zk@acme.test";
            cm.UpdateCounterpartyContact(account, zoe.RowKey, zoe);
            Assert.Equal(zoe.RowKey, cm.GetCounterpartyContactsByEmailID(account, "zk@acme.test").Single().RowKey);
            // After the edit, the old address no longer finds the contact.
            Assert.Empty(cm.GetCounterpartyContactsByEmailID(account, "zoe@acme.test"));

            cm.DeleteCounterpartyContact(account, zoe.RowKey);
            Assert.Null(cm.GetCounterpartyContactDetails(account, zoe.RowKey));
        }

        [Fact]
        public void ImportStoresCounterpartiesAndContactsUnderTheirOwnKeys()
        {
            for (int i = 0; i < 3; i++)
            {
                // Unlike CreateCounterparty, import keeps the RowKey that was supplied, so the
                // contacts can point at "cp0" to "cp2" by CounterpartyID.
                cm.ImportCounterparty(account, new CounterpartyEntity { PartitionKey = account, RowKey = "cp" + i, CounterpartyName = "Imported " + i });
                cm.ImportCounterpartyContact(account, new CounterpartyContactEntity { PartitionKey = account, RowKey = "ct" + i, CounterpartyID = "cp" + i, ContactName = "C" + i });
            }
            Assert.Equal(new[] { "cp0", "cp1", "cp2" }, cm.GetCounterparties(account).Select(c => c.RowKey).OrderBy(k => k));
            Assert.Equal("C1", cm.GetCounterpartyContacts(account, "cp1", "").Single().ContactName);

            // ReplaceCounterparty writes the new entity at the existing key "cp1".
            cm.ReplaceCounterparty(account, "cp1", new CounterpartyEntity { CounterpartyName = "Replaced" });
            Assert.Equal("Replaced", cm.GetCounterpartyDetail(account, "cp1").CounterpartyName);
        }

        [Fact]
        public void RelatedCounterpartiesAreStoredAsMirroredPairs()
        {
            // The IDs "p" and "s" match no stored counterparty. The relationship is stored without
            // looking them up.
            var rel = new RelatedCounterpartyEntity { CounterpartyID = "p", CounterpartyTitle = "Parent Co", RelatedCounterpartyID = "s", RelatedCounterpartyTitle = "Sub Co", RelationshipType = "Parent" };
            // The third argument becomes the relationship type of the mirrored row seen from the
            // related side.
            Assert.True(cm.CreateRelatedCounterparties(account, rel, "Subsidiary"));

            var parentRow = cm.GetRelatedCounterparties(account, "p").Single();
            var subRow = cm.GetRelatedCounterparties(account, "s").Single();
            Assert.Equal("Sub Co", parentRow.RelatedCounterpartyTitle);
            Assert.Equal("Parent", parentRow.RelationshipType);
            Assert.Equal("Subsidiary", subRow.RelationshipType);
            Assert.Equal("Parent", subRow.RelatedRelationshipType);
            // The parent's row records the key of its mirror, which is how either row can find the
            // other.
            Assert.Equal(subRow.RowKey, parentRow.RelatedRowKey);
            // Looking up with the pair reversed ("s", then "p") returns the subsidiary's row.
            Assert.Equal(subRow.RowKey, cm.GetRelatedCounterpartyDetail(account, "s", "p").RowKey);

            // Deleting one row removes both sides. A second delete of the same key returns false.
            Assert.True(cm.DeleteRelatedCounterparty(account, subRow.RowKey));
            Assert.Empty(cm.GetRelatedCounterparties(account, "p"));
            Assert.Empty(cm.GetRelatedCounterparties(account, "s"));
            Assert.False(cm.DeleteRelatedCounterparty(account, subRow.RowKey));
        }

        [Fact]
        public void FieldsAreAddedGroupedAndFound()
        {
            Func<string, string, string, CounterpartyFieldsEntity> field = (fieldName, display, group) =>
            {
                // Every field starts with an empty Order, and some are given an order later
                // through UpdateCounterpartyField.
                var f = new CounterpartyFieldsEntity { FieldName = fieldName, FieldDisplayName = display, FieldType = "Single Line Text", FieldGroup = group, Order = "" };
                Assert.True(cm.AddCounterpartyField(account, f));
                return f;
            };
            var code = field("VendorCode", "Vendor Code", "Finance");
            var name = field("CounterpartyName", "Name", "Primary Fields");
            name.Order = "2";
            cm.UpdateCounterpartyField(account, name.RowKey, name);
            var kind = field("CounterpartyType", "Type", "Primary Fields");
            kind.Order = "10";
            cm.UpdateCounterpartyField(account, kind.RowKey, kind);
            field("Status", "Status", "Primary Fields"); // no order: left out of the primary group

            // The order values are compared as numbers: "2" comes before "10", which a plain
            // string comparison would reverse.
            Assert.Equal(new[] { "Name", "Type" }, cm.GetCounterpartyFieldsPrimaryGroup(account).Select(f => f.FieldDisplayName));
            // Fields in any group other than "Primary Fields" are listed here.
            Assert.Equal(new[] { "Vendor Code" }, cm.GetCounterpartyFieldsWithoutBasicGroup(account).Select(f => f.FieldDisplayName));
            Assert.Equal(4, cm.GetCounterpartyFields(account).Count());
            Assert.Equal(code.RowKey, cm.GetCounterpartyFieldsbyFieldDisplayName(account, "vendor code").Single().RowKey);
            // Both lookups find "Vendor Code", so the display-name match ignores case and spaces.
            Assert.Equal(code.RowKey, cm.GetCounterpartyFieldsbyFieldDisplayName(account, "VENDORCODE").Single().RowKey);
            // The surrounding spaces are trimmed before matching on FieldName.
            Assert.Equal(code.RowKey, cm.GetCounterpartyFieldDetailsByName(account, " VendorCode ").RowKey);

            // removing a grouped field takes it out of its group; removing it again deletes it
            cm.RemoveCounterpartyFieldFromGroup(account, code.RowKey);
            // The first removal only clears FieldGroup and keeps the row.
            Assert.Equal("", cm.GetCounterpartyFieldDetails(account, code.RowKey).FieldGroup);
            cm.RemoveCounterpartyFieldFromGroup(account, code.RowKey);
            Assert.Null(cm.GetCounterpartyFieldDetails(account, code.RowKey));
        }

        [Fact]
        public void FieldEditsAndDeletesReachTheSearchAndReportTemplates()
        {
            var f = new CounterpartyFieldsEntity { FieldName = "VendorCode", FieldDisplayName = "Vendor Code", FieldType = "Single Line Text", CreatedBy = "ann" };
            cm.AddCounterpartyField(account, f);
            string entry = "<Field><FieldName>VendorCode</FieldName><FieldDisplayName>Vendor Code</FieldDisplayName><FieldType>Single Line Text</FieldType></Field>";
            string other = "<Field><FieldName>City</FieldName><FieldDisplayName>City</FieldDisplayName><FieldType>Single Line Text</FieldType></Field>";
            // The search template lists VendorCode and City. The report template lists only
            // VendorCode.
            tsh.InsertItem("GlobalFieldConfiguration", new GlobalFieldConfiguration { PartitionKey = account, RowKey = "g",
                SearchCounterPartyFields = "<Fields>" + entry + other + "</Fields>", ReportCounterPartyFields = "<Fields>" + entry + "</Fields>" }, false);
            // A saved report on counterparties shows both columns, so deleting the field should
            // touch only its own column.
            tsh.InsertItem("UserSavedReports", new UserSavedReportsEntity { PartitionKey = account, RowKey = "r", ParentReportName = "CounterParty",
                ReportDisplayColumns = "<Field><FieldName>City</FieldName></Field><Field><FieldName>VendorCode</FieldName></Field>" }, false);

            // the name never changes; the display name and type follow the edit
            cm.UpdateCounterpartyField(account, f.RowKey, new CounterpartyFieldsEntity { FieldName = "Other", FieldDisplayName = "Supplier Code", FieldType = "Choice" });
            // The edit entity has no CreatedBy, yet the stored value survives, so the update
            // copies only some columns onto the stored row.
            var stored = cm.GetCounterpartyFieldDetails(account, f.RowKey);
            Assert.Equal("VendorCode", stored.FieldName);
            Assert.Equal("ann", stored.CreatedBy);
            string edited = "<Field><FieldName>VendorCode</FieldName><FieldDisplayName>Supplier Code</FieldDisplayName><FieldType>Choice</FieldType></Field>";
            // Only the VendorCode entry is rewritten. The City entry and the order of the entries
            // are kept.
            Assert.Equal("<Fields>" + edited + other + "</Fields>", cm.GetGlobalFields(account).SearchCounterPartyFields);
            Assert.Equal("<Fields>" + edited + "</Fields>", cm.GetGlobalFields(account).ReportCounterPartyFields);

            cm.DeleteCounterpartyField(account, f.RowKey);
            Assert.Null(cm.GetCounterpartyFieldDetails(account, f.RowKey));
            Assert.Equal("<Fields>" + other + "</Fields>", cm.GetGlobalFields(account).SearchCounterPartyFields);
            // With its only entry removed, the report template keeps its empty wrapper element.
            Assert.Equal("<Fields></Fields>", cm.GetGlobalFields(account).ReportCounterPartyFields);
            // The saved report is read back directly from its table by account partition and row
            // key.
            var report = tsh.GetTableReference("UserSavedReports").Execute(Microsoft.WindowsAzure.Storage.Table.TableOperation.Retrieve<UserSavedReportsEntity>(account, "r")).Result as UserSavedReportsEntity;
            Assert.Equal("<Field><FieldName>City</FieldName></Field>", report.ReportDisplayColumns);
        }

        [Fact]
        public void AFieldWhoseDisplayNameHoldsAnAmpersandIsEditedInTheReportTemplate()
        {
            // The display name holds a bare '&'.
            var f = new CounterpartyFieldsEntity { FieldName = "Terms", FieldDisplayName = "T&C", FieldType = "Text" };
            cm.AddCounterpartyField(account, f);
            // The stored template carries the same bare '&', so it is not well-formed XML, and the
            // test still expects the edit to land in it.
            tsh.InsertItem("GlobalFieldConfiguration", new GlobalFieldConfiguration { PartitionKey = account, RowKey = "g",
                ReportCounterPartyFields = "<Fields><Field><FieldName>Terms</FieldName><FieldDisplayName>T&C</FieldDisplayName><FieldType>Text</FieldType></Field></Fields>" }, false);
            cm.UpdateCounterpartyField(account, f.RowKey, new CounterpartyFieldsEntity { FieldDisplayName = "Terms", FieldType = "Text" });
            Assert.Contains("<FieldDisplayName>Terms</FieldDisplayName>", cm.GetGlobalFields(account).ReportCounterPartyFields);
        }
    }
}
