/*
 * Exercises ClauseManager's clause groups, clause languages, comments and tags against table
 * storage. Each test uses a fresh tenant GUID, so rows from other tests or earlier runs never
 * reach its queries. A test creates rows, reads them back through the different lookups, then
 * updates or deletes them. The keys returned by the Create methods are the only handles the tests
 * keep, and they are passed back together with the tenant. The update and delete calls return a
 * bool that the tests check to see whether the row was found.
 */
using System;
using System.Linq;
using System.Threading;
using Cyvivik.eContracts365.TableEntities;
using Xunit;
using Clauses = Cyvivik.eContracts365.ClauseManager.ClauseManager;

namespace Cyvivik.eContracts365.Tests
{
    public class ClauseManagerTests
    {
        [Fact]
        public void ClauseGroupIsAddedReadUpdatedAndDeleted()
        {
            // The "N" format gives 32 hex digits with no hyphens; the value serves as the
            // partition, so only this test's rows are seen.
            string tenant = Guid.NewGuid().ToString("N");
            var clauses = new Clauses();
            string id = clauses.CreateClauseGroup(tenant, new ClauseGroupEntity { GroupTitle = "Payment", CreatedBy = "ann" });
            Assert.Equal("Payment", clauses.GetClauseGroupDetails(tenant, id).GroupTitle);
            Assert.Null(clauses.GetClauseGroupDetails(Guid.NewGuid().ToString("N"), id)); // rows are kept per tenant

            Assert.True(clauses.UpdateClauseGroup(tenant, id, new ClauseGroupEntity { GroupTitle = "Payments", CreatedBy = "ann", ModifiedBy = "bob" }));
            Assert.Equal("Payments", clauses.GetClauseGroups(tenant).Single().GroupTitle);
            // Bob only modified the group, yet the lookup finds it, so it matches ModifiedBy as
            // well as CreatedBy.
            Assert.Equal(id, clauses.GetClauseGroupsCreatedOrModifiedBy(tenant, "bob").Single().RowKey);
            Assert.Empty(clauses.GetClauseGroupsCreatedOrModifiedBy(tenant, "carl"));

            Assert.True(clauses.DeleteClauseGroup(tenant, id));
            Assert.Null(clauses.GetClauseGroupDetails(tenant, id));
            Assert.False(clauses.DeleteClauseGroup(tenant, id)); // a missing group is reported
        }

        [Fact]
        public void ClauseLanguagesAreAddedFoundByGroupParentAndSearchAndUpdated()
        {
            string tenant = Guid.NewGuid().ToString("N");
            var clauses = new Clauses();
            // GroupsID holds group ids separated by semicolons, so root sits in both g1 and g2,
            // while alt is only in g1 and points at root as its parent.
            string root = clauses.CreateClauseItem(tenant, new ClauseLanguageEntity { LanguageTitle = "Net 30", LanguageText = "Pay within 30 days", GroupsID = "g1;g2", CreatedBy = "ann" });
            string alt = clauses.CreateClauseItem(tenant, new ClauseLanguageEntity { LanguageTitle = "Net 60", ParentLanguageID = root, GroupsID = "g1" });
            string venue = clauses.CreateClauseItem(tenant, new ClauseLanguageEntity { LanguageTitle = "Venue", GroupsID = "g3" });

            // The update replaces the title and adds Keywords, which the case-insensitive search
            // further down relies on.
            Assert.True(clauses.UpdateClauseItem(tenant, venue, new ClauseLanguageEntity { LanguageTitle = "Governing law", Keywords = "Court", GroupsID = "g3" }));
            Assert.Equal("Governing law", clauses.GetClauseItemDetails(tenant, venue).LanguageTitle);
            Assert.Null(clauses.GetClauseItemDetails(tenant, Guid.NewGuid().ToString()));

            // Both sides are sorted because the order of the result is not part of the check. g1
            // matches root through its "g1;g2" list and alt through its own "g1".
            Assert.Equal(new[] { root, alt }.OrderBy(k => k), clauses.GetClauseItemsInGroup(tenant, "g1").Select(c => c.RowKey).OrderBy(k => k));
            // A clause with its alternatives means the clause itself plus every row whose
            // ParentLanguageID is that clause's key.
            Assert.Equal(new[] { root, alt }.OrderBy(k => k), clauses.GetClauseAndAlternativeClause(tenant, root).Select(c => c.RowKey).OrderBy(k => k));
            Assert.Equal(alt, clauses.GetLanguageByParentLanguageID(tenant, root).Single().RowKey);
            // "cOURT" finds the row whose Keywords is "Court", so the search ignores case.
            Assert.Equal(venue, clauses.GetClauseItemDetailsBySearchKey(tenant, "cOURT").Single().RowKey);
            // Only root was created by "ann"; alt and venue have no author at all.
            Assert.Equal(root, clauses.GetClauseLanguageCreatedOrModifiedBy(tenant, "ann").Single().RowKey);
            Assert.Equal(3, clauses.GetAllClauseItems(tenant).Count());
        }

        [Fact]
        public void DeletingAClauseTakesItsAlternativesAndAMissingOneIsReported()
        {
            string tenant = Guid.NewGuid().ToString("N");
            var clauses = new Clauses();
            string root = clauses.CreateClauseItem(tenant, new ClauseLanguageEntity { LanguageTitle = "Net 30" });
            string alt1 = clauses.CreateClauseItem(tenant, new ClauseLanguageEntity { LanguageTitle = "Net 60", ParentLanguageID = root });
            string alt2 = clauses.CreateClauseItem(tenant, new ClauseLanguageEntity { LanguageTitle = "Net 90", ParentLanguageID = root });

            Assert.True(clauses.DeleteClauseLanguageByLanguageID(tenant, alt1)); // an alternative goes alone
            Assert.Equal(new[] { root, alt2 }.OrderBy(k => k), clauses.GetAllClauseItems(tenant).Select(c => c.RowKey).OrderBy(k => k));

            // Deleting the root also removes the remaining alternative alt2, leaving the tenant
            // empty, so a second delete of root returns false.
            Assert.True(clauses.DeleteClauseLanguageByLanguageID(tenant, root));
            Assert.Empty(clauses.GetAllClauseItems(tenant));
            Assert.False(clauses.DeleteClauseLanguageByLanguageID(tenant, root));
        }

        [Fact]
        public void ClauseCommentsAreAddedFilteredNewestFirstUpdatedAndDeleted()
        {
            string tenant = Guid.NewGuid().ToString("N");
            var clauses = new Clauses();
            string first = clauses.CreateClauseComment(tenant, new ClauseCommentsEntity { ObjectID = "L1", CommentType = "Clause", ContractID = "K1", Comment = "too long", CreatedBy = "ann" });
            // The pause gives the second comment a later creation time, which makes the
            // newest-first order checked below deterministic.
            Thread.Sleep(50);
            string second = clauses.CreateClauseComment(tenant, new ClauseCommentsEntity { ObjectID = "L1", CommentType = "Clause", ContractID = "K2", Comment = "fine", CreatedBy = "bob" });
            // A Group comment on the same object and contract; the CommentType filter has to leave
            // it out.
            clauses.CreateClauseComment(tenant, new ClauseCommentsEntity { ObjectID = "L1", CommentType = "Group", ContractID = "K1" });

            // An empty contract filter returns every Clause comment on L1, newest first: second,
            // then first.
            Assert.Equal(new[] { second, first }, clauses.GetClauseComments(tenant, "L1", "Clause", "").Select(c => c.RowKey));
            // The padded " K1 " still matches, so spaces around the contract filter are ignored
            // and only first is returned.
            Assert.Equal(first, clauses.GetClauseComments(tenant, "L1", "Clause", " K1 ").Single().RowKey);
            // Across the tenant there are two Clause comments; the Group one is not counted.
            Assert.Equal(2, clauses.GetCommentTypeClauseCommentDetails(tenant, "Clause").Count());
            Assert.Equal(second, clauses.GetClauseCommentsCreatedOrModifiedBy(tenant, "bob").Single().RowKey);

            // The update names the same object, type and contract, so only the text changes.
            Assert.True(clauses.UpdateClauseComment(tenant, first, new ClauseCommentsEntity { ObjectID = "L1", CommentType = "Clause", ContractID = "K1", Comment = "shorten it" }));
            Assert.Equal("shorten it", clauses.GetClauseCommentDetails(tenant, first).Comment);

            Assert.True(clauses.DeleteComment(tenant, first));
            Assert.Null(clauses.GetClauseCommentDetails(tenant, first));
            Assert.False(clauses.DeleteComment(tenant, first)); // a missing comment is reported
        }

        [Fact]
        public void TagsLinkClausesToTemplatesAndAreUpdated()
        {
            string tenant = Guid.NewGuid().ToString("N");
            var clauses = new Clauses();
            string indemnity = clauses.CreateClauseItem(tenant, new ClauseLanguageEntity { LanguageTitle = "Indemnity" });
            string warranty = clauses.CreateClauseItem(tenant, new ClauseLanguageEntity { LanguageTitle = "Warranty" });
            // Tags is an XML list of language entries, each giving a clause RowKey and a
            // seletedoption of Required or Optional.
            string tags = "<languages><language><RowKey>" + indemnity + "</RowKey><seletedoption>Required</seletedoption></language>"
                + "<language><RowKey>" + warranty + "</RowKey><seletedoption>Optional</seletedoption></language></languages>";
            // ObjectValue lists template names separated by semicolons, with a space after the
            // semicolon here.
            string tag = clauses.TagClause(tenant, new ClauseTagEntity { ObjectType = "ContractTemplate", ObjectValue = "NDA; MSA", GroupID = "g1", Tags = tags, CreatedBy = "ann" });

            // The object type is matched once the spaces around it are trimmed.
            Assert.Equal(tag, clauses.GetClauseTaggByGroupID(tenant, "g1", " ContractTemplate ").RowKey);
            Assert.Equal(tag, clauses.GetClauseTaggByObjectType(tenant, "ContractTemplate").Single().RowKey);
            Assert.Equal(new[] { indemnity }, clauses.GetClauseByContractTemplate(tenant, "MSA")); // only Required clauses
            Assert.Empty(clauses.GetClauseByContractTemplate(tenant, "MS")); // whole template names only
            // Both the Required and the Optional clause come back, in the order their entries
            // appear in Tags.
            Assert.Equal(new[] { "Indemnity", "Warranty" }, clauses.GetClauseLanguageBytagctypeandtemp(tenant, "NDA;MSA").Select(c => c.LanguageTitle)); // once per tag

            // The update narrows ObjectValue to NDA alone, which is why MSA then returns no
            // clause.
            Assert.True(clauses.TagClauseupdate(tenant, tag, new ClauseTagEntity { ObjectType = "ContractTemplate", ObjectValue = "NDA", GroupID = "g1", Tags = tags, ModifiedBy = "bob" }));
            Assert.Empty(clauses.GetClauseByContractTemplate(tenant, "MSA"));
            Assert.Equal(tag, clauses.GetClauseTaggCreatedOrModifiedBy(tenant, "bob").Single().RowKey);
            // The tenant holds a single tag, so listing every tag returns only that one.
            Assert.Equal(tag, clauses.GetClauseAllTag(tenant).Single().RowKey);
        }
    }
}
