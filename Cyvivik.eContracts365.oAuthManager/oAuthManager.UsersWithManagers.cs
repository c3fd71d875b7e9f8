/*
 * Reconciles one account's stored user records with the directory through Microsoft Graph, and
 * separately adds a user to a SharePoint site group through the client object model.
 * GetUsersWithManagerFromAD first fills the static AuthenticationHelper settings and loads the
 * account's stored users with GetUsers. It then gets a Graph token and pages through the
 * directory's users with their managers expanded. For each stored entity that matches a directory
 * user, it updates job title, department, manager name and a Yes/No manager-available flag, and
 * returns only the entities it changed, without writing them back itself. AddUsersFromO365
 * exchanges a refresh token for a SharePoint access token using the account's client credentials,
 * then queues the group change and sends it in one batch. Both methods log failures through
 * objErrorLog, creating it on first use, instead of throwing to the caller.
 */
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Microsoft.SharePoint.Client;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Web;

namespace Cyvivik.eContracts365.oAuthManager
{
    //Manages SharePoint OAuth
    public partial class oAuthManager
    {
        /// <summary>
        /// Returns the stored users of accountID whose directory data differed, with the new values
        /// already set on them, sorted by UserName. The list is empty when the domain name or token
        /// is empty, when the first page request fails, or when nothing changed. If an exception
        /// escapes to the outer handler after some pages were processed, the entities collected so
        /// far are returned unsorted, because the sort is skipped.
        /// </summary>
        public async System.Threading.Tasks.Task<List<UsersEntity>> GetUsersWithManagerFromAD(string accountID)
        {
            // Holds each changed entity. The lookups into it below keep a user whose entity is
            // already here from being evaluated again or added a second time.
            List<UsersEntity> liUsers = new List<UsersEntity>();
            try
            {
                // The helper settings are static, so they are shared by every caller in the
                // process (ResourceUrl only by this call's flow) and must be set before the token
                // is requested below.
                AuthenticationHelper.ADDomainName = ADDomainName;
                AuthenticationHelper.ADDomainId = ADDomainId;
                AuthenticationHelper.ADApplicationId = ADApplicationId;
                AuthenticationHelper.ADApplicationKey = ADApplicationPwd;
                // Builds the sign-in authority from the domain name. If the name is empty, the
                // guard below skips all requests and no users are returned.
                AuthenticationHelper.AuthString = "https://login.windows.net/" + AuthenticationHelper.ADDomainName;
                AuthenticationHelper.ResourceUrl = "https://graph.microsoft.com";

                HttpClient httpClient = new HttpClient();

                string oAccessToken = "";
                // Stored users are read once, before any request. Every match below is looked up
                // in this set and filtered again by PartitionKey equal to accountID, so rows of
                // other accounts are never touched.
                IEnumerable<UsersEntity> tblUsers = GetUsers(accountID);
                try
                {
                    // Without a domain name, no token is requested and the method falls through to
                    // return the empty list.
                    if (!String.IsNullOrEmpty(AuthenticationHelper.ADDomainName))
                    {
                        //Get the OAuth AccessToken using AuthenticationHelper class
                        oAccessToken = await AuthenticationHelper.getAccessTokenForMicrosoftGraph();

                        // Starts as an empty object, so that if the first request fails, the loop
                        // condition finds no continuation link and the loop ends after one pass.
                        JObject data = new JObject();
                        // Counts loop passes. A value of 0 selects the initial query, and any
                        // later value follows the continuation link held in data.
                        int count = 0;
                        if (!String.IsNullOrEmpty(oAccessToken))
                        {
                            // Set once on the shared client, so the bearer header goes with the
                            // first request and with every following page request.
                            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", oAccessToken);
                            // Runs at least once and repeats while the page last parsed into data
                            // carries a non-empty @odata.nextLink.
                            do
                            {
                                HttpResponseMessage response;
                                if (count == 0)
                                {
                                    // The users query with $expand=manager returns each user's
                                    // manager object inline, so no request per user is needed. A
                                    // directory entry without a manager key takes the else branch
                                    // below.
                                    response = await httpClient.GetAsync(AuthenticationHelper.ResourceUrl +
                                              "/beta/users?$expand=manager");
                                    if (response.IsSuccessStatusCode)
                                    {
                                        // Only a successful first response is parsed; on failure
                                        // data stays empty and the loop stops.
                                        string users = await response.Content.ReadAsStringAsync();
                                        data = JsonConvert.DeserializeObject(users) as JObject;

                                        // The page's users are read from the value array. If that
                                        // array is missing, an exception is raised and the outer
                                        // handler logs it.
                                        JArray oJUsers = (JArray)data["value"];
                                        foreach (JObject parsedObject in oJUsers.Children<JObject>())
                                        {
                                            bool isUpdate = false;
                                            UsersEntity ltO365User = null;
                                            UsersEntity ltO365UserManager = null;
                                            // Users with a manager get their manager name and
                                            // manager-available flag compared, as well as their
                                            // title and department.
                                            if (parsedObject.ContainsKey("manager"))
                                            {
                                                JObject oJmanager = (JObject)parsedObject["manager"];
                                                UsersEntity ltUser = tblUsers.FirstOrDefault(e => e.PartitionKey == accountID && e.O365EmailID.ToLower() == parsedObject["userPrincipalName"].Value<string>().ToLower().Split('|').Last());
                                                if (ltUser != null)
                                                {
                                                    // Skips a user already collected as changed, so a
                                                    // principal name repeated in the directory data is
                                                    // neither re-evaluated nor added twice.
                                                    ltO365User = liUsers.FirstOrDefault(u => u.O365EmailID.ToLower() == parsedObject["userPrincipalName"].Value<string>().ToLower().Split('|').Last());
                                                    if (ltO365User == null)
                                                    {
                                                        // Comparison is exact and case-sensitive against the
                                                        // directory value, with a null title compared as "",
                                                        // since a null or empty title is stored as "".
                                                        if (ltUser.JobDescription != (parsedObject["jobTitle"].Value<string>() ?? ""))
                                                        {
                                                            if (string.IsNullOrEmpty(parsedObject["jobTitle"].Value<string>()))
                                                                ltUser.JobDescription = "";
                                                            else
                                                                ltUser.JobDescription = parsedObject["jobTitle"].Value<string>();
                                                            isUpdate = true;
                                                        }
                                                        // The incoming manager name is trimmed for the
                                                        // comparison but stored as received. A null
                                                        // displayName makes Trim throw, which ends the whole
                                                        // run in the outer handler.
                                                        if (ltUser.MyManager != oJmanager["displayName"].Value<string>().Trim())
                                                        {
                                                            if (string.IsNullOrEmpty(oJmanager["displayName"].Value<string>()))
                                                                ltUser.MyManager = "";
                                                            else
                                                                ltUser.MyManager = oJmanager["displayName"].Value<string>();
                                                            isUpdate = true;
                                                        }

                                                        // Department follows the same null-as-empty rule as
                                                        // the job title.
                                                        if (ltUser.Department != (parsedObject["department"].Value<string>() ?? ""))
                                                        {
                                                            if (string.IsNullOrEmpty(parsedObject["department"].Value<string>()))
                                                                ltUser.Department = "";
                                                            else
                                                                ltUser.Department = parsedObject["department"].Value<string>();
                                                            isUpdate = true;
                                                        }


                                                        // The manager counts as available only when a stored
                                                        // user of the same account has a UserName equal to
                                                        // the manager's displayName, with both trimmed; a
                                                        // displayName with a trailing space therefore still
                                                        // matches a stored name without one.
                                                        ltO365UserManager = tblUsers.FirstOrDefault(e => e.PartitionKey == accountID && e.UserName.Trim() == oJmanager["displayName"].Value<string>().Trim());
                                                        // The flag is written only when it differs, so a
                                                        // flag that already holds the right value does not
                                                        // by itself mark the user as changed.
                                                        if (ltO365UserManager == null)
                                                        {
                                                            if (ltUser.IsManagerAvailable != "No")
                                                            {
                                                                ltUser.IsManagerAvailable = "No";
                                                                isUpdate = true;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (ltUser.IsManagerAvailable != "Yes")
                                                            {
                                                                ltUser.IsManagerAvailable = "Yes";
                                                                isUpdate = true;
                                                            }
                                                        }



                                                        // The entity object taken from tblUsers is added as
                                                        // it is, carrying its new values; users with no
                                                        // changed field are left out of the result.
                                                        if (isUpdate)
                                                            liUsers.Add(ltUser);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Same lookup by normalized principal name, for a
                                                // directory user without a manager key.
                                                UsersEntity ltUser = tblUsers.FirstOrDefault(e => e.PartitionKey == accountID && e.O365EmailID.ToLower() == parsedObject["userPrincipalName"].Value<string>().ToLower().Split('|').Last());
                                                if (ltUser != null)
                                                {
                                                    // The same duplicate guard as in the manager branch.
                                                    ltO365User = liUsers.FirstOrDefault(u => u.O365EmailID.ToLower() == parsedObject["userPrincipalName"].Value<string>().ToLower().Split('|').Last());
                                                    if (ltO365User == null)
                                                    {
                                                        if (ltUser.JobDescription != (parsedObject["jobTitle"].Value<string>() ?? ""))
                                                        {
                                                            if (string.IsNullOrEmpty(parsedObject["jobTitle"].Value<string>()))
                                                                ltUser.JobDescription = "";
                                                            else
                                                                ltUser.JobDescription = parsedObject["jobTitle"].Value<string>();
                                                            isUpdate = true;
                                                        }
                                                        // A null or empty stored manager already means no
                                                        // manager, so only a non-empty name is cleared and
                                                        // counted as a change.
                                                        if (!string.IsNullOrEmpty(ltUser.MyManager))
                                                        {
                                                            ltUser.MyManager = "";
                                                            isUpdate = true;
                                                        }

                                                        if (ltUser.Department != (parsedObject["department"].Value<string>() ?? ""))
                                                        {
                                                            if (string.IsNullOrEmpty(parsedObject["department"].Value<string>()))
                                                                ltUser.Department = "";
                                                            else
                                                                ltUser.Department = parsedObject["department"].Value<string>();
                                                            isUpdate = true;
                                                        }
                                                        // Without a manager in the directory, the flag is
                                                        // forced to No whatever it held before.
                                                        if (ltUser.IsManagerAvailable != "No")
                                                        {
                                                            ltUser.IsManagerAvailable = "No";
                                                            isUpdate = true;
                                                        }
                                                        if (isUpdate)
                                                            liUsers.Add(ltUser);
                                                    }
                                                }
                                            }

                                            ltO365User = null;
                                            ltO365UserManager = null;
                                        }
                                    }
                                }
                                else
                                {
                                    // Later pages use the continuation link from the previous
                                    // response in data. If a page request fails, the loop stops
                                    // and the users gathered so far are returned.
                                    response = await httpClient.GetAsync((data["@odata.nextLink"]).ToString());
                                    if (!response.IsSuccessStatusCode)
                                        break;
                                    if (response.IsSuccessStatusCode)
                                    {
                                        string users = await response.Content.ReadAsStringAsync();
                                        // Replacing data is what advances paging, since both the
                                        // loop condition and the next request read this page's
                                        // continuation link.
                                        data = JsonConvert.DeserializeObject(users) as JObject;

                                        JArray oJUsers = (JArray)data["value"];
                                        foreach (JObject parsedObject in oJUsers.Children<JObject>())
                                        {
                                            bool isUpdate = false;
                                            UsersEntity ltO365User = null;
                                            UsersEntity ltO365UserManager = null;
                                            // Same per-user reconciliation as for the first page,
                                            // applied to each later page.
                                            if (parsedObject.ContainsKey("manager"))
                                            {
                                                JObject oJmanager = (JObject)parsedObject["manager"];
                                                UsersEntity ltUser = tblUsers.FirstOrDefault(e => e.PartitionKey == accountID && e.O365EmailID.ToLower() == parsedObject["userPrincipalName"].Value<string>().ToLower().Split('|').Last());
                                                if (ltUser != null)
                                                {
                                                    // Entities changed on an earlier page are found here
                                                    // and skipped.
                                                    ltO365User = liUsers.FirstOrDefault(u => u.O365EmailID.ToLower() == parsedObject["userPrincipalName"].Value<string>().ToLower().Split('|').Last());
                                                    if (ltO365User == null)
                                                    {
                                                        if (ltUser.JobDescription != (parsedObject["jobTitle"].Value<string>() ?? ""))
                                                        {
                                                            if (string.IsNullOrEmpty(parsedObject["jobTitle"].Value<string>()))
                                                                ltUser.JobDescription = "";
                                                            else
                                                                ltUser.JobDescription = parsedObject["jobTitle"].Value<string>();
                                                            isUpdate = true;
                                                        }
                                                        // As on the first page, Trim on a null displayName
                                                        // throws, and the run ends in the outer handler.
                                                        if (ltUser.MyManager != oJmanager["displayName"].Value<string>().Trim())
                                                        {
                                                            if (string.IsNullOrEmpty(oJmanager["displayName"].Value<string>()))
                                                                ltUser.MyManager = "";
                                                            else
                                                                ltUser.MyManager = oJmanager["displayName"].Value<string>();
                                                            isUpdate = true;
                                                        }

                                                        if (ltUser.Department != (parsedObject["department"].Value<string>() ?? ""))
                                                        {
                                                            if (string.IsNullOrEmpty(parsedObject["department"].Value<string>()))
                                                                ltUser.Department = "";
                                                            else
                                                                ltUser.Department = parsedObject["department"].Value<string>();
                                                            isUpdate = true;
                                                        }

                                                        // Manager availability is again decided by a trimmed
                                                        // match of displayName against stored UserName
                                                        // within the account.
                                                        ltO365UserManager = tblUsers.FirstOrDefault(e => e.PartitionKey == accountID && e.UserName.Trim() == oJmanager["displayName"].Value<string>().Trim());
                                                        if (ltO365UserManager == null)
                                                        {
                                                            if (ltUser.IsManagerAvailable != "No")
                                                            {
                                                                ltUser.IsManagerAvailable = "No";
                                                                isUpdate = true;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if (ltUser.IsManagerAvailable != "Yes")
                                                            {
                                                                ltUser.IsManagerAvailable = "Yes";
                                                                isUpdate = true;
                                                            }
                                                        }

                                                        // Only entities with at least one differing field
                                                        // are collected.
                                                        if (isUpdate)
                                                            liUsers.Add(ltUser);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Directory users without a manager key on later
                                                // pages follow the same no-manager rules.
                                                UsersEntity ltUser = tblUsers.FirstOrDefault(e => e.PartitionKey == accountID && e.O365EmailID.ToLower() == parsedObject["userPrincipalName"].Value<string>().ToLower().Split('|').Last());
                                                if (ltUser != null)
                                                {
                                                    ltO365User = liUsers.FirstOrDefault(u => u.O365EmailID.ToLower() == parsedObject["userPrincipalName"].Value<string>().ToLower().Split('|').Last());
                                                    if (ltO365User == null)
                                                    {
                                                        if (ltUser.JobDescription != (parsedObject["jobTitle"].Value<string>() ?? ""))
                                                        {
                                                            if (string.IsNullOrEmpty(parsedObject["jobTitle"].Value<string>()))
                                                                ltUser.JobDescription = "";
                                                            else
                                                                ltUser.JobDescription = parsedObject["jobTitle"].Value<string>();
                                                            isUpdate = true;
                                                        }
                                                        // Clears a non-empty stored manager name, because
                                                        // the directory shows no manager for this user.
                                                        if (!string.IsNullOrEmpty(ltUser.MyManager))
                                                        {
                                                            ltUser.MyManager = "";
                                                            isUpdate = true;
                                                        }

                                                        if (ltUser.Department != (parsedObject["department"].Value<string>() ?? ""))
                                                        {
                                                            if (string.IsNullOrEmpty(parsedObject["department"].Value<string>()))
                                                                ltUser.Department = "";
                                                            else
                                                                ltUser.Department = parsedObject["department"].Value<string>();
                                                            isUpdate = true;
                                                        }
                                                        // Sets the flag to No only if it differs, so an
                                                        // entity already flagged No is not marked changed by
                                                        // this step.
                                                        if (ltUser.IsManagerAvailable != "No")
                                                        {
                                                            ltUser.IsManagerAvailable = "No";
                                                            isUpdate = true;
                                                        }
                                                        if (isUpdate)
                                                            liUsers.Add(ltUser);
                                                    }
                                                }
                                            }

                                            ltO365User = null;
                                            ltO365UserManager = null;
                                        }
                                    }
                                }
                                // Incremented after each pass, so only the first pass issues the
                                // initial query.
                                count++;
                            } while (data.ContainsKey("@odata.nextLink") && !String.IsNullOrEmpty(data["@odata.nextLink"].ToString()));
                        }
                    }
                }

                catch (Microsoft.Azure.ActiveDirectory.GraphClient.AuthenticationException authEx)
                {
                    //Log Error
                    if (objErrorLog == null)
                    {
                        objErrorLog = new eContracts365ErrorLog();
                    }
                    // After this authentication error is logged, execution continues past the
                    // catch, so the users collected before it are still sorted and returned.
                    objErrorLog.LogError(authEx, "oAuthManager : MicrosoftGraphApiAuthenticationException", accountID, LogPriority.HighPriority.ToString(),
                        ModuleType.DocuSign.ToString(), LogType.ERROR.ToString());
                }

                // Uses the default string comparer on UserName. This runs only on normal
                // completion or after the authentication handler above.
                if (liUsers.Count > 0)
                    liUsers = liUsers.OrderBy(u => u.UserName).ToList();
            }

            catch (Exception ex)
            {
                //Log Error
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Any other failure, including one from GetUsers or from a malformed response, is
                // logged here. The method still returns liUsers, which may be partly filled and
                // unsorted.
                objErrorLog.LogError(ex, "oAuthManager : GetUsersWithManagerFromAD", accountID, LogPriority.HighPriority.ToString(),
                    ModuleType.DocuSign.ToString(), LogType.ERROR.ToString());
            }
            return liUsers;
        }

        /// <summary>
        /// Adds a fixed login to a fixed site group on the account's host web, using a SharePoint
        /// access token obtained from a refresh token. It returns nothing and reports failure only
        /// through the error log.
        /// </summary>
        public void AddUsersFromO365(string accountID)
        {
            List<O365UsersEntity> liO365Users = new List<O365UsersEntity>();
            try
            {
                // A null account, or a host URL that is null or not absolute, fails on the member
                // access or on the Uri constructor and lands in the catch below.
                AccountsEntity account = GetAccountDetail(accountID);
                string accessToken = "", hostWeb = account.HostURL;
                // A refresh token given to the constructor takes precedence over the one stored
                // with the account.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? account.RefreshToken : this.refreshToken;

                // TokenHelper keeps these for this call's flow, so concurrent calls for
                // different accounts each use their own client credentials.
                TokenHelper.ClientId = account.ClientID;
                // Set before the token request below, so that request runs with this account's
                // client id and secret.
                TokenHelper.ClientSecret = account.ClientSecret;

                Uri SPHostUrl = new Uri(hostWeb);
                // Exchanges the refresh token for an access token scoped to the host's authority
                // and to the realm read from the host URL. A failed exchange throws into the
                // catch.
                accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal,
                SPHostUrl.Authority, TokenHelper.GetRealmFromTargetUrl(SPHostUrl)).AccessToken;

                IEnumerable<UsersEntity> tblUsers = GetUsers(accountID);
                // The context is disposed when the using block ends, after the batch has run.
                using (var ctx = TokenHelper.GetClientContextWithAccessToken(SPHostUrl.ToString(), accessToken))
                {
                    //Get SP User
                    if (ctx != null)
                    {
                        // EnsureUser, GetByName and AddUser only queue operations. Nothing reaches
                        // SharePoint until ExecuteQuery, so an unknown login or a missing group
                        // surfaces there as an exception.
                        Web web = ctx.Web;
                        Microsoft.SharePoint.Client.User userToAdd = web.EnsureUser("testuser@tenant.example");
                        Microsoft.SharePoint.Client.Group spGroup = web.SiteGroups.GetByName("Test Group"); 
                        UserCollection groupUsers = spGroup.Users; 
                        groupUsers.AddUser(userToAdd);

                        // Loading the group's users in the same batch brings back its membership
                        // along with the addition, in a single round trip.
                        ctx.Load(groupUsers);
                        ctx.ExecuteQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                //Log Error
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logged with an empty priority. The method then returns normally, so a caller
                // cannot tell a failed add from a successful one.
                objErrorLog.LogError(ex, "oAuthManager : GetUsersFromO365", accountID, "");
            }
        }
    }
}
