using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.oAuthManager;
using Microsoft.SharePoint.Client;
using Microsoft.IdentityModel.S2S.Protocols.OAuth2;
using System;
using System.Linq;

namespace Cyvivik.eContracts365.Tests
{
    /// <summary>An account whose Accounts row points at a site of its own in the SharePoint stand-in, Ann being its user.</summary>
    internal static class TestSite
    {
        /// <summary>Stores the account's row (add-in registration and Ann's refresh token) and returns its site's address.</summary>
        public static string Provision(string account)
        {
            string host = "https://t" + account + ".sharepoint.com/sites/contracts";
            string login = "i:0#.f|membership|ann@contoso.com";
            new TableStorageHandler().InsertItem("Accounts", new AccountsEntity
            {
                PartitionKey = account, RowKey = account, HostURL = host, ApiKey = "key",
                ClientID = TokenServiceStandIn.ClientId, ClientSecret = TokenServiceStandIn.ClientSecret,
                RefreshToken = TokenServiceStandIn.IssueRefreshToken(host, login)
            }, false);
            SharePointStandIn.SetCurrentUser(host, login, "ann@contoso.com", "Ann");
            return host;
        }

        /// <summary>The role names that the user with this e-mail holds on the file.</summary>
        public static string[] RolesOn(string host, string fileUrl, string email)
        {
            using (var context = new ClientContext(host))
            {
                User user = context.Web.SiteUsers.GetByLoginName("i:0#.f|membership|" + email);
                var bindings = context.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(new Uri(fileUrl).AbsolutePath)).ListItemAllFields.RoleAssignments.GetByPrincipal(user).RoleDefinitionBindings;
                context.Load(bindings);
                try { context.ExecuteQuery(); }
                catch (ServerException) { return new string[0]; }
                return bindings.Select(b => b.Name).ToArray();
            }
        }
    }
}
