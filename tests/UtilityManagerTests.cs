/*
 * Checks UtilityManager against live table storage and a local mail sink, covering role filtering,
 * single-row lookup, walking the business-area tree, hex conversion and e-mail delivery. Each
 * table test writes its rows under a new GUID partition, so it sees only its own data. The mail
 * test finds its message by a unique subject in the files the sink writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Xunit;
using Utility = Cyvivik.eContracts365.UtilityManager.UtilityManager;

namespace Cyvivik.eContracts365.Tests
{
    public class UtilityManagerTests
    {
        [Fact]
        public void UsersByRoleMatchOneOfTheirRolesIgnoringCase()
        {
            string account = Guid.NewGuid().ToString("N");
            var tsh = new TableStorageHandler();
            tsh.InsertItem("Users", new UsersEntity { PartitionKey = account, RowKey = "1", UserName = "Bea", UserRoleSetting = "Contract Manager;Legal" }, false);
            tsh.InsertItem("Users", new UsersEntity { PartitionKey = account, RowKey = "2", UserName = "Al", UserRoleSetting = "Business User" }, false);

            var utility = new Utility();
            // "legal " has a trailing space and a lowercase letter, yet it must match the Legal
            // entry in Bea's semicolon list, while Al's single role must not.
            Assert.Equal(new[] { "Bea" }, utility.GetUsersByRole(account, "legal ").Select(u => u.UserName));
            // An empty role returns every user. Bea is row 1, so the order Al, Bea means the test
            // expects the list sorted by name, not by row key.
            Assert.Equal(new[] { "Al", "Bea" }, utility.GetUsersByRole(account, "").Select(u => u.UserName));
            Assert.Equal("Al", utility.GetSingleEntity<UsersEntity>(account, "Users", "RowKey", "2").UserName);
            Assert.Null(utility.GetSingleEntity<UsersEntity>(account, "Users", "RowKey", "3"));
        }

        [Fact]
        public void ChildBusinessAreasAreCollectedDownTheTree()
        {
            string account = Guid.NewGuid().ToString("N");
            var tsh = new TableStorageHandler();
            tsh.InsertItem("BusinessAreas", new BusinessAreasEntity { PartitionKey = account, RowKey = "b", ParentBusinessAreaID = "a" }, false);
            tsh.InsertItem("BusinessAreas", new BusinessAreasEntity { PartitionKey = account, RowKey = "c", ParentBusinessAreaID = "b" }, false);
            tsh.InsertItem("BusinessAreas", new BusinessAreasEntity { PartitionKey = account, RowKey = "d", ParentBusinessAreaID = "x" }, false);

            // c is reached only through its parent b, so the walk must go past direct children; d
            // hangs under x and stays out.
            Assert.Equal(new[] { "b", "c" }, new Utility().GetChildBusinessAreasListEntity(account, "a").Select(b => b.RowKey));
        }

        [Fact]
        public void HexConversionRoundTrips()
        {
            var utility = new Utility();
            // Each character becomes two lowercase hex digits of its code: A is 41, b is 62 and -
            // is 2d.
            Assert.Equal("41622d", utility.ConvertStringToHex("Ab-"));
            Assert.Equal("Ab-", utility.ConvertHexToString("41622d"));
        }

        [Fact]
        public void SendEmailDeliversToTheConfiguredServer()
        {
            string subject = "Renewal " + Guid.NewGuid().ToString("N");
            new Utility().SendEmail("noreply@econtracts.test", "bea@customer.test", "Bea", "", subject, "<p>Your contract is due.</p>", "dd/MM/yyyy", "", false, "", "", "");

            string mail = MailSink.WaitFor(subject);
            Assert.Contains("bea@customer.test", mail);
            Assert.Contains("Your contract is due.", mail);
        }
    }

    /// <summary>Reads back the mails that the local SMTP sink (scripts/mailsink.js) wrote.</summary>
    public static class MailSink
    {
        public static string WaitFor(string text)
        {
            const string dir = "/var/lib/econtracts365/mail";
            // Polls up to 50 rounds, 100 ms apart, for about five seconds in all. Every round
            // rereads every file, and null comes back if none of them contains the text.
            for (int i = 0; i < 50; i++)
            {
                string found = Directory.GetFiles(dir).Select(File.ReadAllText).FirstOrDefault(m => m.Contains(text));
                if (found != null)
                    return found;
                Thread.Sleep(100);
            }
            return null;
        }
    }
}
