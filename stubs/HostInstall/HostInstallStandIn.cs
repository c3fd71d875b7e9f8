// Stand-in for SharePoint's side of installing and opening the add-in (SharePoint Online, the host program): what
// happens when a site owner adds the add-in to a site and opens it. Compiled into the web project (SPWeb.csproj), as it
// provisions through the add-in's own AccountManager, and run once at the web application's start (Global.asax) when
// the HostInstallFile setting names a data file (account.json beside this file: the account, its SharePoint site and
// the first user). It adds the account (the add-in's registration: ClientId, ClientSecret and a refresh token of the
// token service stand-in), the first user, the account's root business area (RowKey "0", parent "0", the account's
// name) and its settings row (Settings, keys the account id) unless they are there already, makes the user the stand-in
// site's current user, gives the account its public API key (printed), and prints the launch URL: the add-in's start page (APP_URL, set by
// scripts/start.sh) with SPHostUrl and the launch token SPAppToken, as SharePoint opens it.
using System;
using System.IO;
using System.Linq;
using System.Web.Configuration;
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.IdentityModel.S2S.Protocols.OAuth2;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public static class HostInstallStandIn
    {
        public static void Run()
        {
            string dataFile = WebConfigurationManager.AppSettings["HostInstallFile"];
            string appUrl = Environment.GetEnvironmentVariable("APP_URL");
            if (string.IsNullOrEmpty(dataFile) || string.IsNullOrEmpty(appUrl))
                return;

            JObject data = JObject.Parse(System.IO.File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dataFile)));
            string hostUrl = (string)data["HostURL"], userName = (string)data["UserName"], email = (string)data["Email"];
            string loginName = "i:0#.f|membership|" + email;
            DateTime now = DateTime.UtcNow;

            var accountManager = new Cyvivik.eContracts365.AccountManager.AccountManager();
            AccountsEntity account = accountManager.GetAccountByHostURL(hostUrl);
            if (account == null)
            {
                string accountID = Guid.NewGuid().ToString();
                account = new AccountsEntity
                {
                    PartitionKey = accountID, RowKey = accountID, AccountName = (string)data["AccountName"], HostURL = hostUrl,
                    ClientID = TokenServiceStandIn.ClientId, ClientSecret = TokenServiceStandIn.ClientSecret,
                    RefreshToken = TokenServiceStandIn.IssueRefreshToken(hostUrl, loginName),
                    CurrentVersionDate = now, CurrentVersionInstallBy = userName, CreatedBy = userName, Created = now, ModifiedBy = userName, Modified = now
                };
                accountManager.AddAccount(account);
            }
            if (string.IsNullOrEmpty(account.ApiKey))
            {
                // The account's key for the public API (header eContracts-ApiKey): "accountID~secret", encrypted as the
                // API's ApplicationAuthenticationHandler decrypts it.
                account.ApiKey = accountManager.Encrypt(account.PartitionKey + "~" + Guid.NewGuid().ToString("N"));
                accountManager.UpdateAccount(account.PartitionKey, account);
            }
            if (accountManager.GetUserDetails(account.PartitionKey, "", email, "") == null)
            {
                accountManager.AddUser(account.PartitionKey, new UsersEntity
                {
                    UserName = userName, EmailID = email, O365EmailID = email, UserType = (string)data["UserType"], IsEnabled = "Yes",
                    CreatedBy = userName, Created = now, ModifiedBy = userName, Modified = now
                });
            }
            if (!new Cyvivik.eContracts365.General.General().GetBusinessAreas(account.PartitionKey).Any(area => area.ParentBusinessAreaID == area.RowKey))
            {
                // The account's root business area (the tree's root: its own parent), under which the top-level areas
                // hang (parent "0"). No manager inserts business areas, so it goes in through the storage handler.
                new TableStorageHandler().InsertItem("BusinessAreas", new BusinessAreasEntity
                {
                    PartitionKey = account.PartitionKey, RowKey = "0", ParentBusinessAreaID = "0", BusinessAreaName = account.AccountName
                });
            }
            var lookupValues = new Cyvivik.eContracts365.General.LookupValuesManager();
            if (lookupValues.GetSettings(account.PartitionKey) == null)
            {
                // The account's settings row, in which LookupValuesManager keeps the lookups (document types ...).
                lookupValues.UpdateSettings(account.PartitionKey, new SettingsEntity
                {
                    PartitionKey = account.PartitionKey, RowKey = account.PartitionKey, CreatedBy = userName, Created = now, ModifiedBy = userName, Modified = now
                });
            }

            string launchToken = TokenServiceStandIn.IssueContextToken(hostUrl, new Uri(appUrl).Authority, loginName, email, userName);
            Console.WriteLine("API key: " + account.ApiKey);
            Console.WriteLine("Launch: " + appUrl + "?SPHostUrl=" + Uri.EscapeDataString(hostUrl) + "&SPAppToken=" + launchToken);
        }
    }
}
