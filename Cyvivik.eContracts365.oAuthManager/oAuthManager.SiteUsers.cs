/*
 * Uses an account's stored connection details and an OAuth refresh token to get a SharePoint
 * access token, then loads the host web's site users. Each user becomes an O365UsersEntity keyed
 * by an email derived from the login name. Service-like titles and repeated keys are dropped, and
 * the list is sorted by display name. Any exception is logged and swallowed, and the caller gets
 * whatever had been collected, possibly empty and unsorted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Utilities;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.ErrorLogManager;

namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        public List<O365UsersEntity> GetAllSiteUsersO365(string accountID)
        {
            List<O365UsersEntity> lstOUsers = new List<O365UsersEntity>();
            try
            {
                AccountsEntity objAccountDetails = GetAccountDetail(accountID);
                string hostWebUrl = objAccountDetails.HostURL;
                // A refresh token given to the constructor wins over the account's stored one.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? objAccountDetails.RefreshToken : this.refreshToken;
                // These are static members of TokenHelper, so they are shared by the whole process
                // and must be set before GetAccessToken runs.
                TokenHelper.ClientId = objAccountDetails.ClientID;
                TokenHelper.ClientSecret = objAccountDetails.ClientSecret;

                var sharePointSiteUrl = new Uri(hostWebUrl);

                string accessTokenSite = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl)).AccessToken;
                using (ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessTokenSite))
                {
                    if (clientContext != null)
                    {
                        GroupCollection grpColl = clientContext.Web.SiteGroups;
                        clientContext.Load(grpColl);
                        clientContext.ExecuteQuery();
                        UserCollection usrCollection = clientContext.Web.SiteUsers;
                        clientContext.Load(usrCollection);
                        clientContext.ExecuteQuery();
                        foreach (User oUser in usrCollection)
                        {
                            O365UsersEntity user = null;
                            // Users with a UserId take its NameId as O365UserID. Users without one
                            // are kept only if they are plain users, and their Email is used
                            // instead.
                            if (oUser.UserId != null)
                            {


                                user = lstOUsers.FirstOrDefault(u => u.EmailID == oUser.LoginName.ToLower().Split('|').Last());

                                // The title checks are case-sensitive substring matches. Because a
                                // user whose key is already listed is skipped, the first
                                // occurrence wins.
                                if (!oUser.Title.Contains("SPOCache") && !oUser.Title.Contains("System") && !oUser.Title.Contains("spocrawler") && user == null)
                                {
                                    lstOUsers.Add(new O365UsersEntity
                                    {
                                        UserName = oUser.Title,
                                        EmailID = oUser.LoginName.ToLower().Split('|').Last(),
                                        O365UserID = oUser.UserId.NameId

                                    });
                                }
                            }
                            else if (oUser.PrincipalType == PrincipalType.User)
                            {

                                // Groups and other principal types without a UserId fall through
                                // both branches and are never added.
                                user = lstOUsers.FirstOrDefault(u => u.EmailID == oUser.LoginName.ToLower().Split('|').Last());
                                if (!oUser.Title.Contains("SPOCache") && !oUser.Title.Contains("System") && !oUser.Title.Contains("spocrawler") && user == null)
                                {
                                    lstOUsers.Add(new O365UsersEntity
                                    {
                                        UserName = oUser.Title,
                                        EmailID = oUser.LoginName.ToLower().Split('|').Last(),
                                        O365UserID = oUser.Email
                                    });
                                }
                            }
                        }
                    }
                }
                // The list is sorted by UserName with the default string comparer. This only
                // happens when the whole query succeeded.
                if(lstOUsers.Count>0)
                    lstOUsers = lstOUsers.OrderBy(u => u.UserName).ToList();
            }
            catch (Exception ex)
            {
                // The logger is created on first failure and kept on the instance for later calls.
                if (objErrorLog == null) { objErrorLog = new eContracts365ErrorLog(); }
                objErrorLog.LogError(ex, "oAuthManager : GetAllSiteUsersFromO365",
              accountID,
              LogPriority.High.ToString(),
              ModuleType.oAuthManager.ToString(),
              LogType.General.ToString());
            }
            return lstOUsers;
        }


    }
}
