/*
 * Tests AccountManager against table storage. Each test writes under its own random account key,
 * acts as the controllers do, and checks what the manager gives back. The tests cover finding
 * accounts by host URL, reading and updating users, filtering them by role, per-request caching,
 * account settings, API keys, licence counts and account history.
 */
using System;
using System.Linq;
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.IdentityModel.S2S.Protocols.OAuth2;
using Xunit;

namespace Cyvivik.eContracts365.Tests
{
    public class AccountManagerTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own partition key and
        /// reads back only the rows it wrote itself.
        /// </summary>
        readonly string account = Guid.NewGuid().ToString("N");
        readonly AccountManager.AccountManager manager = new AccountManager.AccountManager();

        /// <summary>
        /// The defaults give an enabled, non-group Business User whose e-mail is the lowercased
        /// name at the account's own domain: "Bea" becomes "bea@&lt;account&gt;.test".
        /// </summary>
        UsersEntity User(string name, string userType = "Business User", string roles = "", string isGroup = "No")
        {
            return new UsersEntity { UserName = name, O365EmailID = name.ToLower() + "@" + account + ".test", UserType = userType, UserRoleSetting = roles, IsGroup = isGroup, IsEnabled = "Yes", Created = DateTime.UtcNow, Modified = DateTime.UtcNow, CreatedBy = "setup" };
        }

        [Fact]
        public void LaunchFindsTheAccountByHostUrlAndTheUserByO365Email()
        {
            string host = "https://" + account + ".sharepoint.test/sites/Contracts";
            manager.AddAccount(new AccountsEntity { PartitionKey = account, RowKey = account, AccountName = "Acme", HostURL = host, ClientID = TokenServiceStandIn.ClientId, ClientSecret = TokenServiceStandIn.ClientSecret, CurrentVersionDate = DateTime.UtcNow, Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
            manager.AddUser(account, User("Bea"));

            // The lookup is expected to ignore the URL's case, and a host that no account names
            // gives null.
            Assert.Equal(account, manager.GetAccountByHostURL(host.ToUpper()).PartitionKey);
            Assert.Null(manager.GetAccountByHostURL("https://other.sharepoint.test"));
            Assert.Equal("Acme", manager.GetAccountDetail(account).AccountName);

            // As HomeController does on launch: find the user by the login's e-mail and stamp the login.
            UsersEntity user = manager.GetUserDetails(account, "", "bea@" + account + ".test", "");
            DateTime created = user.Created;
            // The update posts a blank e-mail and "No" for IsProfileCreated. The asserts below
            // expect the stored e-mail, a profile marked "Yes" and the original Created to come
            // back.
            user.O365EmailID = "";
            user.IsProfileCreated = "No";
            user.LastLoginDate = DateTime.UtcNow;
            manager.UpdateUser(account, user.RowKey, user);

            UsersEntity stored = manager.GetUserDetails(account, user.RowKey, "", "");
            Assert.Equal("bea@" + account + ".test", stored.O365EmailID);
            Assert.Equal("Yes", stored.IsProfileCreated);
            Assert.Equal(created, stored.Created);
            Assert.NotNull(stored.LastLoginDate);
        }

        [Fact]
        public void UsersAreListedByRoleWithoutGroupsAndDeleted()
        {
            // Roles are ';'-separated, and matching is expected to ignore case and a trailing
            // space. "Approver " finds only Cy, while "LEGAL" finds Bea ("legal;") and Cy
            // ("Legal;").
            manager.AddUser(account, User("Cy", roles: "Legal;Approver;"));
            manager.AddUser(account, User("Bea", roles: "legal;"));
            manager.AddUser(account, User("Team", isGroup: "Yes"));

            // The group "Team" appears only in GetUsersAndGroups, and every list is expected in
            // name order.
            Assert.Equal(new[] { "Bea", "Cy", "Team" }, manager.GetUsersAndGroups(account).Select(u => u.UserName));
            Assert.Equal(new[] { "Bea", "Cy" }, manager.GetUsers(account).Select(u => u.UserName));
            Assert.Equal(new[] { "Cy" }, manager.GetUsersByRole(account, "Approver ").Select(u => u.UserName));
            // Each matching name is followed by ';', so two users give "Bea;Cy;".
            Assert.Equal("Bea;Cy;", manager.GetUsersConcateStringByRole(account, "LEGAL"));

            string id = manager.GetUserDetails(account, "", "", "Cy").RowKey;
            manager.DeleteUser(account, id);
            Assert.Null(manager.GetUserDetails(account, id, "", ""));
        }

        [Fact]
        public void InsideAWebRequestUsersComeFromTheCache()
        {
            manager.AddUser(account, User("Bea"));
            using (new WebRequestScope())
            {
                Assert.Equal(new[] { "Bea" }, manager.GetUsers(account).Select(u => u.UserName));
                manager.AddUser(account, User("Al")); // the write's cache-update request drops the cached rows
                Assert.Equal(new[] { "Al", "Bea" }, manager.GetUsers(account).Select(u => u.UserName));
            }
            // Outside the scope the read goes to storage again and still sees both users.
            Assert.Equal(new[] { "Al", "Bea" }, manager.GetUsers(account).Select(u => u.UserName));
        }

        [Fact]
        public void AccountSettingsAreSavedThenUpdatedKeepingTheirCreation()
        {
            // The first save answers "Saved" and takes its ModifiedBy as CreatedBy. A later save
            // answers "Updated" and keeps CreatedBy "Bea" and the original Created.
            Assert.Equal("Saved", manager.UpdateAccountSetting(account, new AccountSettingEntity { CompanyName = "Acme", City = "Oslo", ModifiedBy = "Bea" }));
            DateTime created = manager.GetAccountSettingDetails(account).Created;

            // The settings page posts a new entity each time, as AccountsController does.
            Assert.Equal("Updated", manager.UpdateAccountSetting(account, new AccountSettingEntity { CompanyName = "Acme AS", City = "Oslo", ModifiedBy = "Al" }));
            AccountSettingEntity stored = manager.GetAccountSettingDetails(account);
            Assert.Equal("Acme AS", stored.CompanyName);
            Assert.Equal("Bea", stored.CreatedBy);
            Assert.Equal(created, stored.Created);

            // The entity carries no ModifiedBy, yet "Al" is expected to stay. An account without
            // settings answers with an empty string.
            Assert.Equal("Updated", manager.UpdateAccountSettingbyCompany(account, new AccountSettingEntity { CompanyName = "Acme Group", City = "Bergen" }));
            stored = manager.GetAccountSettingDetails(account);
            Assert.Equal("Acme Group", stored.CompanyName);
            Assert.Equal("Bergen", stored.City);
            Assert.Equal("Al", stored.ModifiedBy);

            Assert.Equal("", manager.UpdateAccountSettingbyCompany(Guid.NewGuid().ToString("N"), new AccountSettingEntity()));
        }

        [Fact]
        public void ApiKeyIsCheckedAsTheApiHandlerDoes()
        {
            // The key encrypts "account~random", so decrypting it and splitting at '~' gives the
            // account back as the first part.
            string key = manager.Encrypt(account + "~" + Guid.NewGuid().ToString("N"));
            manager.AddAccount(new AccountsEntity { PartitionKey = account, RowKey = account, HostURL = "https://t" + account + ".sharepoint.com/sites/contracts", ClientID = TokenServiceStandIn.ClientId, ClientSecret = TokenServiceStandIn.ClientSecret, ApiKey = key, CurrentVersionDate = DateTime.UtcNow, Created = DateTime.UtcNow, Modified = DateTime.UtcNow });

            string[] parts = manager.Decrypt(key).Split('~');
            Assert.Equal(account, parts[0]);
            Assert.True(manager.ValidateApiKey(parts[0], key));
            // A different key for the same account fails, since validation compares against the
            // key stored on the account. Text that cannot be decrypted gives "".
            Assert.False(manager.ValidateApiKey(parts[0], manager.Encrypt(account + "~other")));
            Assert.Equal("", manager.Decrypt("not a key"));
        }

        [Fact]
        public void LicenceUsageIsCountedOnTheFirstReadAndThenKept()
        {
            // The rows are written straight into the tables, so the licence figures must come from
            // counting storage.
            var tsh = new TableStorageHandler();
            tsh.InsertItem("BusinessAreas", new BusinessAreasEntity { PartitionKey = account, RowKey = "a", BusinessAreaName = "Sales", ParentBusinessAreaID = "0" }, false);
            tsh.InsertItem("BusinessAreas", new BusinessAreasEntity { PartitionKey = account, RowKey = "b", BusinessAreaName = "EMEA", ParentBusinessAreaID = "a" }, false);
            tsh.InsertItem("Contracts", new ContractsEntity { PartitionKey = account, RowKey = "c", ContractArea = "Sales" }, false);
            manager.AddUser(account, User("Bea", "Global Contract Owner"));
            UsersEntity off = User("Al");
            off.IsEnabled = "No";
            manager.AddUser(account, off);

            // The expected figures are: one contract area, although EMEA sits under Sales; one
            // contract; two core users, one of them active because Al is disabled; Bea as the one
            // Global Contract Owner; and no Business User counted.
            LicenseLimit licence = manager.GetLicenseLimit(account);
            Assert.Equal(1, licence.ContractAreaUsed);
            Assert.Equal(1, licence.ContractsUsed);
            Assert.Equal(2, licence.CoreUsersUsed);
            Assert.Equal(1, licence.CoreUsersActive);
            Assert.Equal(1, licence.GlobalContractOwnerUsed);
            Assert.Equal(0, licence.BusinessUserUsed);
            Assert.Contains("<ContractArea>Sales</ContractArea><Contracts>1</Contracts>", licence.ContractsforContractAreaUsed);

            // Cy is added after the first read, yet CoreUsersUsed stays 2, so the counts from that
            // read are kept.
            manager.AddUser(account, User("Cy"));
            Assert.Equal(2, manager.GetLicenseLimit(account).CoreUsersUsed);
        }

        [Fact]
        public void AccountHistoryIsReadNewestFirst()
        {
            manager.AddAccountHistory(account, new AccountHistory { Message = "Installed", ActivityDate = DateTime.UtcNow.AddDays(-1) });
            manager.AddAccountHistory(account, new AccountHistory { Message = "Upgraded", ActivityDate = DateTime.UtcNow });

            // The entries are expected newest first by ActivityDate, not in the order they were
            // added.
            Assert.Equal(new[] { "Upgraded", "Installed" }, manager.GetAccountHistory(account).Select(h => h.Message));
        }
    }
}
