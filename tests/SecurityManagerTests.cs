/*
 * Exercises the security manager against an account id that is a new GUID for each test-class
 * instance, so every xUnit fact works in a partition of its own. Small helpers build role-settings
 * XML strings, add users through the account manager and save the account's role-permission row.
 * The role tests check four things: one row per account, where the later save wins; which role
 * section each user role reads; how level strings map to permission names; and that a missing
 * user, missing settings or a missing node gives empty results. The permission-set facts cover
 * add, list, update, lookup and delete.
 */
using System;
using System.Linq;
using Cyvivik.eContracts365.TableEntities;
using Xunit;
using Accounts = Cyvivik.eContracts365.AccountManager.AccountManager;
using Security = Cyvivik.eContracts365.SecurityManager.SecurityManager;

namespace Cyvivik.eContracts365.Tests
{
    public class SecurityManagerTests
    {
        /// <summary>
        /// xUnit builds a new instance for every fact, so each test starts with an account that has
        /// no saved rows.
        /// </summary>
        readonly string account = Guid.NewGuid().ToString("N");
        readonly Security security = new Security();

        // One role's settings in the form SettingsController.UpdateRolePermission builds them.
        static string Role(string root, params string[] sections)
        {
            // For example, Role("Guest", "<Share/>") gives "<Guest><Share/></Guest>"; the sections
            // are joined with no separator.
            return "<" + root + ">" + string.Concat(sections) + "</" + root + ">";
        }

        /// <summary>
        /// Nodes come as name/value pairs, so Section("OverAll", "Records", "Manage") gives
        /// "&lt;OverAll&gt;&lt;Records&gt;Manage&lt;/Records&gt;&lt;/OverAll&gt;"; an odd count
        /// reads past the array and throws IndexOutOfRangeException.
        /// </summary>
        static string Section(string section, params string[] nodes)
        {
            string xml = "";
            for (int i = 0; i < nodes.Length; i += 2)
                xml += "<" + nodes[i] + ">" + nodes[i + 1] + "</" + nodes[i] + ">";
            return "<" + section + ">" + xml + "</" + section + ">";
        }

        /// <summary>
        /// Pairs each of the six area names with the same level, e.g. All("Manage") gives twelve
        /// entries "Records", "Manage", "Documents", "Manage" ..., ready to pass to Section.
        /// </summary>
        static string[] All(string level)
        {
            return new[] { "Records", "Documents", "Activity", "Counterparty", "Users", "Reports" }.SelectMany(n => new[] { n, level }).ToArray();
        }

        /// <summary>
        /// The role string doubles as the user name, and the returned row key is the user id that
        /// GetUserPermission takes below.
        /// </summary>
        string AddUser(string role)
        {
            var user = new UsersEntity { UserName = role, Role = role, Created = DateTime.UtcNow, Modified = DateTime.UtcNow };
            new Accounts().AddUser(account, user);
            return user.RowKey;
        }

        void SaveRoles(RolesAndPermission roles)
        {
            // Both timestamps are set before every save; role properties left unset stay null.
            roles.Created = roles.Modified = DateTime.UtcNow;
            security.SaveRolePermission(account, roles);
        }

        [Fact]
        public void RolePermissionIsSavedOncePerAccountAndMerged()
        {
            // No row exists before the first save, and the second save replaces the first rather
            // than adding a row, because the row key is the account id.
            Assert.Null(security.GetRolePermission(account));
            SaveRoles(new RolesAndPermission { Administartors = "<Administrators/>", Guest = "<Guest/>" });
            SaveRoles(new RolesAndPermission { Administartors = "<Administrators><OverAll/></Administrators>", Guest = "<Guest/>" });

            var saved = security.GetRolePermission(account);
            Assert.Equal(account, saved.RowKey);
            Assert.Equal("<Administrators><OverAll/></Administrators>", saved.Administartors);
        }

        [Fact]
        public void UserPermissionMapsTheLevelsOfTheUsersRole()
        {
            SaveRoles(new RolesAndPermission
            {
                Administartors = Role("Administrators", Section("OverAll", "Records", "Full Control", "Documents", "Manage", "Activity", "Contribute",
                    "Counterparty", "Collaborate", "Users", "View Only", "Reports", "Read"))
            });

            // "Contract Administrator" reads the OverAll section of the Administrators element.
            // The levels map as follows: Full Control and Manage become Manage; Contribute and
            // Collaborate stay; View Only becomes View; Read becomes empty.
            var permission = security.GetUserPermission(account, AddUser("Contract Administrator"));
            Assert.Equal("Contract Administrator", permission.UserRole);
            Assert.Equal(new[] { "Manage", "Manage", "Contribute", "Collaborate", "View", "" },
                new[] { permission.ContractPermission, permission.DocumentPermission, permission.ActivityPermission,
                    permission.CounterpartyPermission, permission.UserPermission, permission.ReportPermission });
        }

        [Fact]
        public void EachRoleReadsItsOwnSectionAndRoleNamesMatchExactly()
        {
            SaveRoles(new RolesAndPermission
            {
                Administartors = Role("Administrators", Section("OverAll", All("Manage"))),
                BusinessOwners = Role("BusinessOwners", Section("OverAll", All("Contribute")), Section("Share", "Records", "View Only")),
                Approvers = Role("Approvers", Section("OverAll", All("View Only")),
                    Section("Share", "Records", "Manage", "Documents", "View Only", "Activity", "Contribute", "Counterparty", "Manage")),
                Guest = Role("Guest", Section("Share", "Records", "Manage", "Documents", "View Only"))
            });

            // A business owner reads OverAll, not Share, so Contribute comes through, while the
            // Reports level Contribute still gives an empty report permission.
            var owner = security.GetUserPermission(account, AddUser("Business Owner"));
            Assert.Equal(new[] { "Contribute", "Contribute", "" }, new[] { owner.ContractPermission, owner.UserPermission, owner.ReportPermission });

            // An approver's values come from the Share section. Records Manage becomes Manage, and
            // Documents View Only becomes View. Counterparty Manage there gives an empty string.
            var approver = security.GetUserPermission(account, AddUser("Approver/Reviewer"));
            Assert.Equal(new[] { "Manage", "View", "Contribute", "" },
                new[] { approver.ContractPermission, approver.DocumentPermission, approver.ActivityPermission, approver.CounterpartyPermission });

            var guest = security.GetUserPermission(account, AddUser("Guest User"));
            Assert.Equal(new[] { "", "View" }, new[] { guest.ContractPermission, guest.DocumentPermission });

            // Role matching is case-sensitive: the lowercase role is echoed back but maps to no
            // section, so every permission is empty.
            var lowerCase = security.GetUserPermission(account, AddUser("contract administrator"));
            Assert.Equal("contract administrator", lowerCase.UserRole);
            Assert.Equal("", lowerCase.ContractPermission + lowerCase.DocumentPermission + lowerCase.ReportPermission);
        }

        [Fact]
        public void NoUserNoSettingsOrAMissingNodeGiveNoRoleAndNoPermission()
        {
            string manager = AddUser("Contract Manager");
            // With no settings row saved yet, an existing user still gets an empty role.
            Assert.Equal("", security.GetUserPermission(account, manager).UserRole);

            SaveRoles(new RolesAndPermission { Managers = Role("Managers", Section("OverAll", "Records", "Manage", "Documents", "Manage")) });
            // Settings that hold only a partial Managers section still leave the role and both
            // permissions empty.
            var partial = security.GetUserPermission(account, manager);
            Assert.Equal("", partial.UserRole + partial.ContractPermission + partial.DocumentPermission);

            Assert.Equal("", security.GetUserPermission(account, "no-such-user").UserRole);
        }

        PermissionSet Set(string title, string areas)
        {
            // Every set built here carries the same contract permission, so the tests tell sets
            // apart only by title and business areas.
            return new PermissionSet { PermissionSetTitle = title, BusinessAreas = areas, PermInContracts = "Contribute" };
        }

        [Fact]
        public void PermissionSetsAreAddedListedByTitleUpdatedAndDeleted()
        {
            Assert.Empty(security.GetPermissionSets(account));
            // An empty id and a null id both add a new set.
            Assert.True(security.AddUpdatePermissionSet(account, "", Set("Sales", "North")));
            Assert.True(security.AddUpdatePermissionSet(account, null, Set("Legal", "South")));
            // Sets come back ordered by title, so "Legal" precedes "Sales" though it was added
            // second.
            Assert.Equal(new[] { "Legal", "Sales" }, security.GetPermissionSets(account).Select(p => p.PermissionSetTitle));

            string id = security.GetPermissionSetsDetailsByTitle(account, "Sales").RowKey;
            // Passing an existing row key updates that set in place, so the count stays at two.
            Assert.True(security.AddUpdatePermissionSet(account, id, Set("Sales", "North;East")));
            Assert.Equal("North;East", security.GetPermissionSetDetails(account, id).BusinessAreas);
            Assert.Equal(2, security.GetPermissionSets(account).Count());

            Assert.True(security.DeletePermissionSet(account, id));
            Assert.Null(security.GetPermissionSetDetails(account, id));
            Assert.Equal(new[] { "Legal" }, security.GetPermissionSets(account).Select(p => p.PermissionSetTitle));
        }

        [Fact]
        public void AMissingPermissionSetIsNotFoundAndDeletingItLeavesTheOthers()
        {
            security.AddUpdatePermissionSet(account, "", Set("Sales", "North"));
            // Lookups by an unknown id, an unknown title, or a title under another account all
            // return null; title lookups are scoped to the account.
            Assert.Null(security.GetPermissionSetDetails(account, "no-such-set"));
            Assert.Null(security.GetPermissionSetsDetailsByTitle(account, "Purchasing"));
            Assert.Null(security.GetPermissionSetsDetailsByTitle(Guid.NewGuid().ToString("N"), "Sales"));

            // Deleting an unknown id leaves the stored set untouched; its return value is not
            // checked here.
            security.DeletePermissionSet(account, "no-such-set");
            Assert.Single(security.GetPermissionSets(account));
        }
    }
}
