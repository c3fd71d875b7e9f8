/*
 * Looks up an Azure AD group by display name through the Graph client and returns its user members
 * as O365UsersEntity records sorted by display name. It first copies this instance's domain and
 * application settings into the static AuthenticationHelper, then builds an
 * application-authenticated client, takes the first matching group and walks its member list page
 * by page. Each user member becomes an entry keyed by a lowercased email, with some display names
 * and repeated emails skipped. Failures are logged through objErrorLog, which is created on first
 * need, and the list gathered so far is returned instead of the exception.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Microsoft.Azure.ActiveDirectory.GraphClient.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        public async Task<List<O365UsersEntity>> GetUsersFromADGroup(string accountID, string groupName)
        {
            // Created before the try so that every path returns a non-null list, which is empty
            // when the domain is unset, no group matches or the lookup fails.
            List<O365UsersEntity> availableUsersList = new List<O365UsersEntity>();
            try
            {
                // These static settings are shared by every caller of AuthenticationHelper, so
                // calls made at the same time with different domains could overwrite each other's
                // values; ResourceUrl holds for this call's flow only.
                AuthenticationHelper.ADDomainName = ADDomainName;
                AuthenticationHelper.ADDomainId = ADDomainId;
                AuthenticationHelper.ADApplicationId = ADApplicationId;
                AuthenticationHelper.ADApplicationKey = ADApplicationPwd;
                AuthenticationHelper.AuthString = "https://login.windows.net/" + ADDomainName;
                AuthenticationHelper.ResourceUrl = "https://graph.windows.net";
                try
                {

                    // This tests the static value just assigned, so an empty domain name skips
                    // every Graph call and yields an empty list.
                    if (!string.IsNullOrEmpty(AuthenticationHelper.ADDomainName))
                    {
                        // Get an Active Directory client object.
                        ActiveDirectoryClient adClient = AuthenticationHelper.GetActiveDirectoryClientAsApplication();
                        Microsoft.Azure.ActiveDirectory.GraphClient.Group retrievedGroup = new Microsoft.Azure.ActiveDirectory.GraphClient.Group();
                        IReadOnlyList<IGroup> foundGroups = null;
                        try
                        {
                            // The call waits on the task through Result and keeps only the first
                            // page of matches; a failure here is caught without logging, leaving
                            // foundGroups null.
                            foundGroups = adClient.Groups.Where(group => group.DisplayName.Equals(groupName)).ExecuteAsync().Result.CurrentPage.ToList();
                        }
                        catch (Exception ee)
                        {
                            Exception e = ee;
                        }

                        if (foundGroups != null && foundGroups.Count > 0)
                        {

                            // When several groups share the name, only the first one returned is
                            // used.
                            retrievedGroup = foundGroups.First() as Microsoft.Azure.ActiveDirectory.GraphClient.Group;

                            if (retrievedGroup.ObjectId != null)
                            {
                                // The fetcher view is what exposes the Members query, which is
                                // executed against the service page by page.
                                IGroupFetcher fetchedGroupAsGroup = retrievedGroup as IGroupFetcher;
                                try
                                {
                                    IPagedCollection<IDirectoryObject> members = fetchedGroupAsGroup.Members.ExecuteAsync().Result;
                                    do
                                    {
                                        // Members that are not User objects, such as nested
                                        // groups, are skipped and not expanded.
                                        List<IDirectoryObject> groupMembers = members.CurrentPage.ToList();
                                        foreach (IDirectoryObject member in groupMembers)
                                        {

                                            if (member is Microsoft.Azure.ActiveDirectory.GraphClient.User)
                                            {
                                                
                                                O365UsersEntity oNewO365User = null;
                                                Microsoft.Azure.ActiveDirectory.GraphClient.User oUser = member as Microsoft.Azure.ActiveDirectory.GraphClient.User;
                                                if (!string.IsNullOrEmpty(oUser.UserPrincipalName))
                                                {
                                                    oNewO365User = availableUsersList.Where(u => u.EmailID == oUser.UserPrincipalName.ToLower().Split('|').Last()).FirstOrDefault();
                                                    // Contains is case-sensitive, so a name containing
                                                    // "system" in lower case is still kept.
                                                    if (!oUser.DisplayName.Contains("SPOCache") && !oUser.DisplayName.Contains("System") && !oUser.DisplayName.Contains("spocrawler") && oNewO365User == null)
                                                    {

                                                        availableUsersList.Add(new O365UsersEntity()
                                                        {
                                                            UserName = oUser.DisplayName,
                                                            EmailID = oUser.UserPrincipalName.ToLower().Split('|').Last(),
                                                            O365UserID = oUser.UserPrincipalName
                                                        });
                                                    }
                                                }
                                                oNewO365User = null;
                                            }
                                        }
                                        // The loop ends when there is no further page and this
                                        // returns null.
                                        members = await members.GetNextPageAsync();
                                    } while (members != null);
                                }
                                catch (Exception ee)
                                {
                                    Exception e = ee;

                                    if (objErrorLog == null)
                                    {
                                        objErrorLog = new eContracts365ErrorLog();
                                    }
                                    // Users collected from earlier pages are kept, and the sort
                                    // below still runs.
                                    objErrorLog.LogError(e, "oAuthManager : GraphApiADGroupMembersRetriveException", accountID, LogPriority.Critical.ToString(), ModuleType.APP.ToString(), LogType.Exception.ToString());
                                }

                            }
                        }
                    }
                }
                catch (Microsoft.Azure.ActiveDirectory.GraphClient.AuthenticationException e)
                {

                    // Authentication failures not caught by the inner handlers, such as one raised
                    // while creating the client, are logged here before the sort.
                    if (objErrorLog == null)
                    {
                        objErrorLog = new eContracts365ErrorLog();
                    }
                    objErrorLog.LogError(e, "oAuthManager : GraphApiAuthenticationException", accountID, LogPriority.Critical.ToString(), ModuleType.APP.ToString(), LogType.Exception.ToString());
                }
                // OrderBy is stable, so users with equal display names keep the order they were
                // found in.
                if (availableUsersList.Count > 0)
                    availableUsersList = availableUsersList.OrderBy(u => u.UserName).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Any other failure, including one from setting up the helper, is logged, and
                // whatever was collected is still returned.
                objErrorLog.LogError(ex, "oAuthManager : GetUsersFromADGroup", accountID, LogPriority.Critical.ToString(), ModuleType.APP.ToString(), LogType.Exception.ToString());
            }
            return availableUsersList;
        }

    }
}
