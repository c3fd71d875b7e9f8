/*
 * Builds lists of people and security groups on a tenant's SharePoint site that the account has
 * not yet registered, for permission management. Each public method looks up the account record,
 * picks a refresh token, sets the shared TokenHelper client credentials and exchanges the token
 * for a SharePoint access token. It then reads users or site groups through the client object
 * model and checks them against the account's stored rows. Security groups are expanded through
 * the AD group lookup wrapped by GetUsersFromADGroupAsyc. Failures are logged rather than thrown,
 * so callers get whatever list was built before the error.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.Azure;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Configuration;

namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        /// <summary>
        /// Set only by the constructor and read by both O365 methods. A null or empty value makes
        /// them fall back to the account's stored refresh token.
        /// </summary>
        private string refreshToken;

        /// <summary>
        /// Each access reads the setting again through ReadSetting; no value is cached.
        /// </summary>
        private static string ClientId
        {
            get { return ReadSetting("ClientId"); }
        }

        private static string ClientSecret
        {
            get { return ReadSetting("ClientSecret"); }
        }

        private static string ADDomainName
        {
            get { return ReadSetting("ADDomainName"); }
        }

        private static string ADDomainId
        {
            get { return ReadSetting("ADDomainId"); }
        }

        private static string ADApplicationId
        {
            get { return ReadSetting("ADApplicationId"); }
        }

        private static string ADApplicationPwd
        {
            get { return ReadSetting("ADApplicationPwd"); }
        }

        private eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
        private TableStorageHandler objTableStorage = new TableStorageHandler();

        /// <summary>
        /// Passing an empty or null token means every call on this instance uses the refresh token
        /// stored on the account.
        /// </summary>
        public oAuthManager(string UserToken)
        {
            refreshToken = UserToken;
            objErrorLog = new eContracts365ErrorLog();
        }

        public void Dispose()
        {
            new oAuthManager("");
        }

        /// <summary>
        /// Looks up cloud service configuration first and web.config appSettings second, and takes
        /// the first non-empty value. A key that is missing or empty in both places yields null,
        /// never an empty string.
        /// </summary>
        private static string ReadSetting(string settingName)
        {
            string value = CloudConfigurationManager.GetSetting(settingName);
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
            // Convert.ToString turns a missing appSettings key into null or empty, so the check
            // below treats it the same as an empty value.
            value = Convert.ToString(WebConfigurationManager.AppSettings.Get(settingName));
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// Get Users from O365
        /// </summary>
        /// <param name="accountID">Id of the account</param>
        /// <returns>List of O365 users not yet registered for the account</returns>
        public async Task<List<O365UsersEntity>> GetUsersFromO365(string accountID)
        {
            // Filled as users are found. Because it is returned even after an exception, a failure
            // partway through gives the caller a partial, unsorted list.
            List<O365UsersEntity> li = new List<O365UsersEntity>();
            try
            {
                // The account row supplies the site URL, the stored refresh token and the client
                // id and secret used for this account's token flow.
                AccountsEntity ltTenant = GetAccountDetail(accountID);
                string hostWeb = ltTenant.HostURL;
                // A token given to the constructor takes precedence; the account's stored refresh
                // token is used only when none was supplied, and only for this call.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? ltTenant.RefreshToken : this.refreshToken;
                // TokenHelper holds the client id and secret for this call's flow; the token
                // request below must run after these assignments.
                TokenHelper.ClientId = ltTenant.ClientID;
                TokenHelper.ClientSecret = ltTenant.ClientSecret;
                // HostURL must be an absolute URL. Otherwise the Uri constructor throws, the error
                // is logged and an empty list is returned.
                Uri sharePointSiteUrl = new Uri(hostWeb);
                // The target host is the URL's Authority (host and port), and the realm is
                // discovered from the site itself.
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl)).AccessToken;
                // Stored users for the account. A site user is left out when its lower-cased email
                // matches one of these rows' O365EmailID.
                IEnumerable<UsersEntity> tblUsers = GetUsers(accountID);

                using (ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                {
                    // If no context is created, nothing is queried and the method returns an empty
                    // list.
                    if (clientContext != null)
                    {
                        UserCollection collGroup = clientContext.Web.SiteUsers;
                        clientContext.Load(collGroup);
                        clientContext.ExecuteQuery();

                        foreach (User oUser in collGroup)
                        {
                            UsersEntity ltUser = null;
                            O365UsersEntity ltO365User = null;
                            // Users that carry a UserId are reported with its NameId as their O365
                            // id.
                            if (oUser.UserId != null)
                            {
                                // Keeps the text after the last '|' of the claims login,
                                // lower-cased. For example, "X|Y|Someone" becomes "someone".
                                string email = oUser.LoginName.ToLower().Split('|').Last();
                                ltUser = tblUsers.FirstOrDefault(e => e.PartitionKey == accountID && e.O365EmailID.ToLower() == email);
                                if (ltUser == null)
                                {
                                    ltO365User = li.FirstOrDefault(u => u.EmailID == email);
                                    // The title filters are case-sensitive substring tests, so any
                                    // title containing "System" is dropped, not only an exact
                                    // match.
                                    if (!oUser.Title.Contains("SPOCache") && !oUser.Title.Contains("System") && !oUser.Title.Contains("spocrawler") && ltO365User == null)
                                    {
                                        li.Add(new O365UsersEntity
                                        {
                                            UserName = oUser.Title,
                                            EmailID = email,
                                            O365UserID = oUser.UserId.NameId
                                        });
                                    }
                                }
                            }
                            else if (oUser.PrincipalType == PrincipalType.User)
                            {
                                string email = oUser.LoginName.ToLower().Split('|').Last();
                                ltUser = tblUsers.FirstOrDefault(e => e.PartitionKey == accountID && e.O365EmailID.ToLower() == email);
                                if (ltUser == null)
                                {
                                    ltO365User = li.FirstOrDefault(u => u.EmailID == email);
                                    if (!oUser.Title.Contains("SPOCache") && !oUser.Title.Contains("System") && !oUser.Title.Contains("spocrawler") && ltO365User == null)
                                    {
                                        li.Add(new O365UsersEntity
                                        {
                                            UserName = oUser.Title,
                                            EmailID = email,
                                            O365UserID = oUser.Email
                                        });
                                    }
                                }
                            }
                            else if (oUser.PrincipalType == PrincipalType.SecurityGroup)
                            {
                                List<O365UsersEntity> oGroupUsers = await GetUsersFromADGroupAsyc(accountID, oUser.Title);
                                foreach (O365UsersEntity oGroupUser in oGroupUsers)
                                {
                                    // Member emails come from AD with their original casing and
                                    // may also be in claims form, so they are normalised the same
                                    // way as site logins.
                                    string email = oGroupUser.EmailID.ToLower().Split('|').Last();
                                    ltUser = tblUsers.FirstOrDefault(e => e.PartitionKey == accountID && e.O365EmailID.ToLower() == email);
                                    if (ltUser == null)
                                    {
                                        ltO365User = li.FirstOrDefault(u => u.EmailID.ToLower() == email);
                                        if (!oGroupUser.UserName.Contains("SPOCache") && !oGroupUser.UserName.Contains("System") && !oGroupUser.UserName.Contains("spocrawler") && ltO365User == null)
                                        {
                                            li.Add(oGroupUser);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (li.Count > 0)
                {
                    // Sorts by display name. A member found through several groups appears once,
                    // with the data from the first group that listed it.
                    li = li.OrderBy(u => u.UserName).ToList();
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : GetUsersFromO365", accountID, LogPriority.High.ToString(), ModuleType.PermissionManager.ToString(), LogType.Error.ToString(), new string[0]);
            }
            return li;
        }

        /// <summary>
        /// Get UserGroups from O365
        /// </summary>
        /// <param name="accountID">Id of the account</param>
        /// <returns>List of O365 groups with their users</returns>
        public async Task<List<O365UserGroupsEntity>> GetUserGroupsFromO365(string accountID)
        {
            // Security groups found on the site and not yet registered. Each one later receives
            // its member list.
            List<O365UserGroupsEntity> li = new List<O365UserGroupsEntity>();
            // Site users with a UserId, collected across the three groups and keyed by lower-cased
            // email. They are used only to enrich AD group members below.
            List<O365UsersEntity> oUsers = new List<O365UsersEntity>();
            try
            {
                AccountsEntity ltTenant = GetAccountDetail(accountID);
                string hostWeb = ltTenant.HostURL;
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? ltTenant.RefreshToken : this.refreshToken;
                TokenHelper.ClientId = ltTenant.ClientID;
                TokenHelper.ClientSecret = ltTenant.ClientSecret;
                Uri sharePointSiteUrl = new Uri(hostWeb);
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl)).AccessToken;
                IEnumerable<UsersEntity> tblGroups = GetUsersAndGroups(accountID);
                // A group counts as registered when a row with IsGroup equal to "Yes" has a
                // UserName exactly equal to the group's title.
                tblGroups = tblGroups.Where(g => g.IsGroup == "Yes");

                using (ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        Web oWeb = clientContext.Web;
                        // Loads the web's title in its own round trip before the associated groups
                        // are requested.
                        clientContext.Load(oWeb, web => web.Title);
                        clientContext.ExecuteQuery();

                        Group oAdminGroup = clientContext.Web.AssociatedOwnerGroup;
                        Group oMemberGroup = clientContext.Web.AssociatedMemberGroup;
                        Group oVisitorsGroup = clientContext.Web.AssociatedVisitorGroup;
                        // The three loads are only queued here; the single ExecuteQuery that
                        // follows fetches the owner, member and visitor groups together with their
                        // users.
                        clientContext.Load(oAdminGroup, oA => oA.Title, oA => oA.Users, oA => oA.Owner);
                        clientContext.Load(oMemberGroup, oM => oM.Title, oM => oM.Users, oM => oM.Owner);
                        clientContext.Load(oVisitorsGroup, oV => oV.Title, oV => oV.Users, oV => oV.Owner);
                        clientContext.ExecuteQuery();

                        List<Group> oGroups = new List<Group>();
                        oGroups.Add(oAdminGroup);
                        oGroups.Add(oMemberGroup);
                        oGroups.Add(oVisitorsGroup);

                        foreach (Group oGroup in oGroups)
                        {
                            foreach (User oUser in oGroup.Users)
                            {
                                // Only security groups and users with a UserId are collected.
                                // Other principals in these groups are ignored.
                                if (oUser.PrincipalType == PrincipalType.SecurityGroup)
                                {
                                    // The match is case-sensitive, so a title that differs only in
                                    // case from a stored group is treated as new.
                                    if (tblGroups.Where(u => u.UserName == oUser.Title).FirstOrDefault() == null)
                                    {
                                        O365UserGroupsEntity ltO365Group = new O365UserGroupsEntity();
                                        ltO365Group.GroupName = oUser.Title;
                                        li.Add(ltO365Group);
                                    }
                                }
                                else if (oUser.UserId != null)
                                {
                                    string email = oUser.LoginName.ToLower().Split('|').Last();
                                    O365UsersEntity ltO365User = oUsers.Where(u => u.EmailID == email).FirstOrDefault();
                                    if (!oUser.Title.Contains("SPOCache") && !oUser.Title.Contains("System") && !oUser.Title.Contains("spocrawler") && ltO365User == null)
                                    {
                                        oUsers.Add(new O365UsersEntity
                                        {
                                            UserName = oUser.Title,
                                            EmailID = email,
                                            O365UserID = oUser.UserId.NameId
                                        });
                                    }
                                }
                            }
                        }
                    }
                }

                if (li.Count > 0)
                {
                    // A group that is a member of more than one associated group, for example both
                    // Owners and Members, is kept once.
                    li = li.GroupBy(g => g.GroupName).Select(u => u.First()).ToList();
                    foreach (O365UserGroupsEntity oGroup in li)
                    {
                        // Each group's AD members are fetched one after another. A failure here
                        // leaves the remaining groups without members, and the list is returned
                        // unsorted.
                        List<O365UsersEntity> oGroupUsers = await GetUsersFromADGroupAsyc(accountID, oGroup.GroupName);
                        foreach (O365UsersEntity oUser in oGroupUsers)
                        {
                            // When an AD member's email matches a site user regardless of case,
                            // the site's title and NameId replace the AD name and id.
                            O365UsersEntity ltO365User = oUsers.Where(u => u.EmailID.ToLower() == oUser.EmailID.ToLower()).FirstOrDefault();
                            if (ltO365User != null)
                            {
                                oUser.UserName = ltO365User.UserName;
                                oUser.O365UserID = ltO365User.O365UserID;
                            }
                        }
                        // Assigned even when the AD lookup returns no members, so every returned
                        // group has a Users array.
                        oGroup.Users = oGroupUsers.ToArray();
                    }
                    li = li.OrderBy(u => u.GroupName).ToList();
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : GetUserGroupsFromO365", accountID, LogPriority.High.ToString(), ModuleType.PermissionManager.ToString(), LogType.Error.ToString(), new string[0]);
            }
            return li;
        }

        /// <summary>
        /// Runs the synchronous AD group lookup on the thread pool. Its exceptions surface in the
        /// caller's await, where the caller's catch block logs them.
        /// </summary>
        public Task<List<O365UsersEntity>> GetUsersFromADGroupAsyc(string accountID, string groupName)
        {
            return Task.Run(() => GetUsersFromADGroup(accountID, groupName));
        }
    }
}
