/*
 * Builds lists of the users of an account's SharePoint Online site and reconciles them with the
 * stored user records. Both list builders read the account's host URL and credentials, exchange a
 * refresh token for an access token, and open a client context. They then map each SharePoint
 * principal to an entity keyed by the lowercased last segment of its login name, expanding
 * security groups through GetUsersFromADGroupAsyc, skipping service accounts and duplicates, and
 * sorting by name. UpdateUserStatusActiveDir takes the site-user list, marks stored users missing
 * from it as disabled, and reports users whose display name changed. Every method logs and
 * swallows exceptions, returning whatever it had built so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.SharePoint.Client;

namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
       /// <summary>
       /// Collects users by walking every site group and its members, so a user who belongs to
       /// several groups is still added only once.
       /// </summary>
       public async Task<List<O365UsersEntity>> GetAllUsersFromO365(string accountID)
        {
            // Returned even when the catch runs, so a failure gives the caller an empty or partly
            // filled list, not an exception.
            List<O365UsersEntity> li = new List<O365UsersEntity>();

            try
            {
                // If this returns null, reading HostURL throws and the catch below logs it.
                AccountsEntity ltTenant = GetAccountDetail(accountID);     
                
                string hostWeb = ltTenant.HostURL;
                // A token given to the constructor is used; otherwise the account's own, held in a
                // local so that it is not reused for a later account on this instance.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? ltTenant.RefreshToken : this.refreshToken;
                // TokenHelper holds the client id and secret for this call's flow, so these
                // assignments do not affect other callers that use TokenHelper at the same time.
                TokenHelper.ClientId = ltTenant.ClientID;
                TokenHelper.ClientSecret = ltTenant.ClientSecret;                
                // A malformed or relative host URL throws here and ends up in the catch.
                Uri sharePointSiteUrl = new Uri(hostWeb);                
                // The realm is looked up from the site URL, and the token is requested for the
                // site's authority, such as "tenant.sharepoint.com".
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl)).AccessToken;
                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        Microsoft.SharePoint.Client.GroupCollection gpcoll = clientContext.Web.SiteGroups;
                        clientContext.Load(gpcoll);
                        // ExecuteQuery is the round trip that fills the groups loaded above;
                        // before it, the collection cannot be enumerated.
                        clientContext.ExecuteQuery();
                        foreach (Microsoft.SharePoint.Client.Group oGroup in gpcoll)
                        {
                            UserCollection collGroup = oGroup.Users;
                            clientContext.Load(collGroup);
                            // One server round trip per group, so the time taken grows with the
                            // number of site groups.
                            clientContext.ExecuteQuery();
                            foreach (User oUser in collGroup)
                            {
                                O365UsersEntity ltO365User = null;
                                // Users with a UserId take its NameId as O365UserID, plain users
                                // without one take their Email, and security groups are expanded;
                                // any other principal type is skipped.
                                if (oUser.UserId != null)
                                {
                                    ltO365User = li.FirstOrDefault(u => u.EmailID == oUser.LoginName.ToLower().Split('|').Last());
                                    // Contains is case-sensitive, so a title containing "system"
                                    // in lower case is not filtered out by the "System" check.
                                    if (!oUser.Title.Contains("SPOCache") && !oUser.Title.Contains("System") && !oUser.Title.Contains("spocrawler") && ltO365User == null)
                                    {
                                        li.Add(new O365UsersEntity() {
                                            UserName = oUser.Title,
                                            EmailID = oUser.LoginName.ToLower().Split('|').Last(),
                                            O365UserID = oUser.UserId.NameId
                                        });
                                    }
                                }
                                else if (oUser.PrincipalType == Microsoft.SharePoint.Client.Utilities.PrincipalType.User)
                                {
                                    ltO365User = li.FirstOrDefault(u => u.EmailID == oUser.LoginName.ToLower().Split('|').Last());
                                    if (!oUser.Title.Contains("SPOCache") && !oUser.Title.Contains("System") && !oUser.Title.Contains("spocrawler") && ltO365User == null)
                                    {
                                        li.Add(new O365UsersEntity()
                                        {
                                            UserName = oUser.Title,
                                            EmailID = oUser.LoginName.ToLower().Split('|').Last(),
                                            O365UserID = oUser.Email
                                        });
                                    }
                                }
                                else if (oUser.PrincipalType == Microsoft.SharePoint.Client.Utilities.PrincipalType.SecurityGroup)
                                {
                                    // Each security group is resolved by name to its members, and
                                    // those entities are added as returned instead of being
                                    // rebuilt.
                                    List<O365UsersEntity> oGroupUsers = await GetUsersFromADGroupAsyc(accountID,oUser.Title);

                                    foreach (O365UsersEntity oGroupUser in oGroupUsers)
                                    {
                                        // Existing keys are lowercased here because group members
                                        // come from another source, whose e-mail case may differ.
                                        ltO365User = li.FirstOrDefault(u => u.EmailID.ToLower() == oGroupUser.EmailID.ToLower().Split('|').Last());
                                        if (!oGroupUser.UserName.Contains("SPOCache") && !oGroupUser.UserName.Contains("System") && !oGroupUser.UserName.Contains("spocrawler") && ltO365User == null)
                                            li.Add(oGroupUser);
                                    }
                                }
                                ltO365User = null;
                            }
                        }
                    }
                }
                // Sorts by display name with the default string comparer; sorting happens only
                // after every group has been processed.
                if (li.Count > 0)
                    li = li.OrderBy(u => u.UserName).ToList();
                
            }
            catch (Exception ex)
            {
                // The logger is created on first failure and kept in the shared field for later
                // calls.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : GetAllUsersFromO365", accountID, LogPriority.Medium.ToString(), ModuleType.oAuthManager.ToString(), LogType.Exception.ToString());
            }
            return li;
        }

        /// <summary>
        /// Reconciles the stored users for the account with the current site users and returns the
        /// users whose display name differs between the two.
        /// </summary>
        public async Task<List<UsersChanged>> UpdateUserStatusActiveDir(string accountID)
        {
            List<O365UsersEntity> O365li = new List<O365UsersEntity>();
            List<UsersEntity> userli = new List<UsersEntity>();
            Boolean updateSuccess = false;
            List<String>  OEmail = new List<string>();
            List<UsersChanged> userChanged = new List<UsersChanged>();
            try
            {
                // Uses the site-user list, not the group-based list, as the source of who
                // currently exists.
                O365li = await GetAllSiteUsersFromO365(accountID);
                userli = (GetUsers(accountID)).ToList<UsersEntity>();

                // An empty list, including one returned after a logged failure, skips every
                // update; without this check, every stored user would be marked disabled.
                if (O365li.Count != 0)
                {
                    // Lowercased so that the membership test below ignores case.
                    OEmail = O365li.Select(x => x.EmailID.ToLower()).ToList();

                    // A stored user with a null O365EmailID is compared as an empty string, so it
                    // is counted as missing unless some site entry has an empty e-mail.
                    var userNotAvailable = userli.Where(x => !OEmail.Contains(x.O365EmailID != null ? x.O365EmailID.ToLower() : string.Empty)).Select(x => x).ToList();
                    // These are the same objects held in userli, so the flag also changes there.
                    userNotAvailable.ForEach(x => { x.IsEnabled = "No"; });
                    if (userNotAvailable.Count != 0)
                        updateSuccess = objTableStorage.InsertOrMergeBulk("Users", userNotAvailable.AsEnumerable(), true);

                    // Joins on EmailID, not O365EmailID, ignoring case; for example, "jane doe"
                    // against "Jane Doe" is not reported, but "Jane Smith" against "Jane Doe" is.
                    userChanged = (from newuser in O365li
                                   join curuser in userli on
                                   newuser.EmailID.ToLower() equals curuser.EmailID.ToLower()
                                   select new { newuser, curuser }).Where(a=> a.newuser.UserName.ToLower() != a.curuser.UserName.ToLower())
                                   .Select(a => new UsersChanged() {
                                       CurUserName = a.curuser.UserName,
                                       CurUserEmail = a.curuser.EmailID,
                                       NewUserName = a.newuser.UserName,
                                       NewUserEmail = a.newuser.EmailID
                                   }).ToList();
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logged at high priority under the storage module, unlike the two readers.
                objErrorLog.LogError(ex, "oAuthManager : UpdateUserStatusActiveDir", accountID, LogPriority.High.ToString(), ModuleType.StorageHandler.ToString(), LogType.Exception.ToString());
            }
            return userChanged;
        }

        /// <summary>
        /// Builds the same kind of list as GetAllUsersFromO365, but from the site's full user
        /// collection in a single query instead of group by group.
        /// </summary>
        public async Task<List<O365UsersEntity>> GetAllSiteUsersFromO365(string accountID)
        {
            List<O365UsersEntity> li = new List<O365UsersEntity>();

            try
            {
                AccountsEntity ltTenant = GetAccountDetail(accountID);

                string hostWeb = ltTenant.HostURL;
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? ltTenant.RefreshToken : this.refreshToken;
                TokenHelper.ClientId = ltTenant.ClientID;
                TokenHelper.ClientSecret = ltTenant.ClientSecret;
                Uri sharePointSiteUrl = new Uri(hostWeb);
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl)).AccessToken;
                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        Microsoft.SharePoint.Client.GroupCollection gpcoll = clientContext.Web.SiteGroups;
                        clientContext.Load(gpcoll);
                        clientContext.ExecuteQuery();
                        // SiteUsers is the site's whole user list, so this costs one round trip no
                        // matter how many groups the site has.
                        UserCollection collGroup = clientContext.Web.SiteUsers;
                        clientContext.Load(collGroup);                            
                        clientContext.ExecuteQuery();
                        foreach (User oUser in collGroup)
                        {
                            O365UsersEntity ltO365User = null;
                            if (oUser.UserId != null)
                            {
                                // Same key as in the group walk: lowercased login name, last
                                // segment after '|'.
                                ltO365User = li.FirstOrDefault(u => u.EmailID == oUser.LoginName.ToLower().Split('|').Last());
                                if (!oUser.Title.Contains("SPOCache") && !oUser.Title.Contains("System") && !oUser.Title.Contains("spocrawler") && ltO365User == null)
                                {
                                    li.Add(new O365UsersEntity()
                                    {
                                        UserName = oUser.Title,
                                        EmailID = oUser.LoginName.ToLower().Split('|').Last(),
                                        O365UserID = oUser.UserId.NameId
                                    });
                                }
                            }
                            else if (oUser.PrincipalType == Microsoft.SharePoint.Client.Utilities.PrincipalType.User)
                            {
                                ltO365User = li.FirstOrDefault(u => u.EmailID == oUser.LoginName.ToLower().Split('|').Last());
                                if (!oUser.Title.Contains("SPOCache") && !oUser.Title.Contains("System") && !oUser.Title.Contains("spocrawler") && ltO365User == null)
                                {
                                    li.Add(new O365UsersEntity()
                                    {
                                        UserName = oUser.Title,
                                        EmailID = oUser.LoginName.ToLower().Split('|').Last(),
                                        O365UserID = oUser.Email
                                    });
                                }
                            }
                            else if (oUser.PrincipalType == Microsoft.SharePoint.Client.Utilities.PrincipalType.SecurityGroup)
                            {
                                // The await runs inside the loop, so security groups are resolved
                                // one at a time, in the order of the site's user collection.
                                List<O365UsersEntity> oGroupUsers = await GetUsersFromADGroupAsyc(accountID, oUser.Title);

                                foreach (O365UsersEntity oGroupUser in oGroupUsers)
                                {
                                    // Comparison ignores case on both sides, because group members
                                    // can carry e-mails in any case.
                                    ltO365User = li.FirstOrDefault(u => u.EmailID.ToLower() == oGroupUser.EmailID.ToLower().Split('|').Last());
                                    if (!oGroupUser.UserName.Contains("SPOCache") && !oGroupUser.UserName.Contains("System") && !oGroupUser.UserName.Contains("spocrawler") && ltO365User == null)
                                        li.Add(oGroupUser);
                                }
                            }
                            ltO365User = null;
                        }                        
                    }
                }
                // Sorted by display name only once the whole collection has been mapped.
                if (li.Count > 0)
                    li = li.OrderBy(u => u.UserName).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logged at medium priority under the oAuthManager module, and the list built so
                // far is returned.
                objErrorLog.LogError(ex, "oAuthManager : GetAllSiteUsersFromO365", accountID, LogPriority.Medium.ToString(), ModuleType.oAuthManager.ToString(), LogType.Exception.ToString());
            }
            return li;
        }
    }
}
