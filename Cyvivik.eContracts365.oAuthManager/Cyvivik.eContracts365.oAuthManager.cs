/*
 * Grants SharePoint permissions to users on document libraries, adds a user to a site group and
 * fetches a folder, all through the SharePoint client object model on a tenant's site. Every
 * public method follows the same path. It reads the account record for the tenant ID and picks a
 * refresh token. It copies the account's client ID and secret into the static TokenHelper
 * settings, exchanges the refresh token for an access token scoped to the host URL's authority and
 * realm, and opens a ClientContext with it. Work is queued on that context and sent in batches by
 * ExecuteQuery, and failures are written through the objErrorLog field and reported by return
 * value rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using System.Xml.Serialization;
using System.IO;
using Microsoft.Azure;
using System.Web.Configuration;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;

namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        #region Document library Permissions

        /// <summary>
        /// Update the Document library permissions on contract folder as per multile permission on workflow task stages.
        /// This method provide the null check on role assignment to handle the cases if user action on task comes after the workflow period already gets expired.
        /// </summary>
        /// <param name="accountID">Tenant ID</param>
        /// <param name="libraryName">Library name</param>
        /// <param name="Office365Email">User Email address</param>
        /// <param name="userPermission">User permission</param>
        public bool UpdateDocLibraryUserPermission(string accountID, string libraryName, string[] Office365Email, PermissionType userPermission)
        {
            // Stays false unless the context opens and the loop over addresses finishes without
            // reaching the loop-level catch.
            bool result = false;

            // Set only by the loop-level catch; per-user role failures are logged on their own and
            // leave it false, so they do not turn the return value false.
            bool isErrorLogged = false;

            try
            {
                // The account record supplies the host URL, the client credentials and the stored
                // refresh token used below.
                AccountsEntity objAccount = GetAccountDetail(accountID);

                string accountURL = objAccount.HostURL;

                // A token given to the constructor is used; otherwise the stored account token,
                // held in a local so that it is not reused for a later account on this instance.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? objAccount.RefreshToken : this.refreshToken;

                // TokenHelper's client id and secret must be set from this account before the
                // access token request below.
                TokenHelper.ClientId = objAccount.ClientID;
                TokenHelper.ClientSecret = objAccount.ClientSecret;
                
                // A malformed HostURL throws here and lands in the outer catch, so the method
                // returns false without touching SharePoint.
                Uri siteUri = new Uri(accountURL);

                // Get the access token for the URL.  
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, siteUri.Authority, TokenHelper.GetRealmFromTargetUrl(siteUri)).AccessToken;

                // Get client context with access token  
                using (ClientContext ctx = TokenHelper.GetClientContextWithAccessToken(siteUri.ToString(), accessToken))
                {
                    // When no context comes back, result keeps its initial false.
                    if (ctx != null)
                    {
                        Web web = ctx.Web;
                        ListCollection lists = web.Lists;


                        // The title filter travels with the query sent by ExecuteQuery, so only
                        // lists whose title equals libraryName exactly are returned.
                        IEnumerable<List> listQuery =
                        ctx.LoadQuery(lists.Where(l => l.Title == libraryName));
                        ctx.ExecuteQuery();

                        // FirstOrDefault yields null when no list has that title.
                        List list = listQuery.FirstOrDefault();

                        ctx.ExecuteQuery();

                        try
                        {
                            // Each address is handled on its own; a role change that fails for one
                            // user is logged inside the loop and the loop moves on to the next
                            // address.
                            foreach (string emailId in Office365Email)
                            {
                                // Blank or whitespace-only entries, such as those left by an empty
                                // slot in the array, are skipped.
                                if (!string.IsNullOrEmpty(emailId.Trim()))
                                {
                                    //Update permission for SharePoint user
                                    Principal user = null;

                                    bool isUserExists = true;

                                    try
                                    {
                                        if (emailId.Contains("\\"))
                                        {
                                            user = web.SiteUsers.GetByLoginName("i:0#.w|" + emailId.Trim());
                                        }
                                        else
                                            user = web.SiteUsers.GetByLoginName("i:0#.f|membership|" + emailId.Trim());


                                        // The lookup is only checked when the batch runs; any
                                        // exception from this ExecuteQuery marks the user as
                                        // absent, and the address is then skipped without a log
                                        // entry.
                                        ctx.Load(user);
                                        ctx.ExecuteQuery();


                                    }
                                    catch (Exception ex)
                                    {
                                        isUserExists = false;
                                    }


                                    if (isUserExists)
                                    {
                                        // Null after the next block means the library holds no
                                        // role assignment for this user, so a new assignment is
                                        // added instead of an existing one being changed.
                                        RoleDefinitionBindingCollection roleDefinitions = null;
                                        try
                                        {
                                            // Asking for the bindings of a principal with no
                                            // assignment on the list makes ExecuteQuery throw,
                                            // which the catch turns into null.
                                            roleDefinitions = list.RoleAssignments.GetByPrincipal(user).RoleDefinitionBindings;
                                            ctx.Load(roleDefinitions);
                                            ctx.ExecuteQuery();
                                        }
                                        catch (Exception ex)
                                        {
                                            roleDefinitions = null;
                                        }

                                        #region update permission
                                        // Holds the single role the user should end with, chosen
                                        // from userPermission.
                                        var roleDefinition = new RoleDefinitionBindingCollection(ctx);

                                        // Administrator and Contributor map to the role types of
                                        // the same name; Reader maps to Reader except on a library
                                        // titled "Contract Documents", where it maps to
                                        // Contributor; any other value maps to RoleType.None. For
                                        // example, Reader on "Contract Documents" grants
                                        // Contributor.
                                        if (userPermission == PermissionType.Administrator)
                                            roleDefinition.Add(ctx.Web.RoleDefinitions.GetByType(RoleType.Administrator));
                                        else if (userPermission == PermissionType.Contributor)
                                            roleDefinition.Add(ctx.Web.RoleDefinitions.GetByType(RoleType.Contributor));
                                        else if (userPermission == PermissionType.Reader && list.Title == "Contract Documents")
                                            roleDefinition.Add(ctx.Web.RoleDefinitions.GetByType(RoleType.Contributor));
                                        else if(userPermission == PermissionType.Reader)
                                            roleDefinition.Add(ctx.Web.RoleDefinitions.GetByType(RoleType.Reader));
                                        else
                                            roleDefinition.Add(ctx.Web.RoleDefinitions.GetByType(RoleType.None));

                                        try
                                        {
                                            // A user with no assignment gets one built from
                                            // roleDefinition in a single round trip.
                                            if(roleDefinitions==null)
                                            {
                                                list.RoleAssignments.Add(user, roleDefinition);
                                                ctx.ExecuteQuery();
                                            }
                                            else
                                            {
                                                RoleAssignmentCollection roles = list.RoleAssignments;
                                                // Loading roleDefinition fills in the chosen role's
                                                // Name so it can be compared with the existing
                                                // binding.
                                                ctx.Load(roleDefinition);
                                                ctx.Load(roles);
                                                ctx.ExecuteQuery();

                                                // Only the first existing binding is compared; if
                                                // its name equals the target role's, nothing is sent
                                                // and the assignment is left as it is, even when it
                                                // carries further bindings.
                                                RoleDefinition existingroleDefinition = roleDefinitions.FirstOrDefault();

                                                if (existingroleDefinition.Name == roleDefinition.FirstOrDefault().Name)
                                                {

                                                }
                                                else
                                                {
                                                    // Otherwise the assignment is fetched by the user's
                                                    // ID, which the earlier Load of user filled in.
                                                    RoleAssignment ra = roles.GetByPrincipalId(user.Id);
                                                    ctx.Load(ra, r => r.Member, r => r.RoleDefinitionBindings);
                                                    ctx.ExecuteQuery();
                                                    // ToList takes a copy so bindings can be removed
                                                    // from the live collection while looping; every
                                                    // existing binding goes, e.g. a user holding Read
                                                    // and Edit loses both before the new role is added.
                                                    foreach (var rd in ra.RoleDefinitionBindings.ToList())
                                                    {
                                                        ctx.Load(rd);
                                                        ra.RoleDefinitionBindings.Remove(rd);
                                                        ra.Update();
                                                    }
                                                    // Adding after removal leaves the assignment with
                                                    // exactly the bindings in roleDefinition.
                                                    foreach (var rd in roleDefinition)
                                                    {
                                                        ctx.Load(rd);
                                                        ra.RoleDefinitionBindings.Add(rd);
                                                        ra.Update();
                                                    }
                                                    ctx.Load(ra, r => r.Member, r => r.RoleDefinitionBindings);

                                                    // The removals, additions and updates queued above
                                                    // are sent together by this one ExecuteQuery.
                                                    list.Update();
                                                    ctx.ExecuteQuery();
                                                }
                                            }

                                            #endregion
                                        }
                                        catch (Exception ex)
                                        {
                                            objErrorLog.LogError(ex, "oAuthManager : UpdateDocLibraryUserPermission:RoleAssignmentCollection", accountID, LogPriority.High.ToString(), ModuleType.SharePoint.ToString(),
                                                LogType.Exception.ToString(), new string[] { "", string.Join(";",Office365Email), "" });
                                        }

                                    }

                                }
                            }

                        }

                        catch (Exception ex)
                        {
                            // Reached when something outside the per-user handling fails, such as
                            // a null address array or a null entry; the remaining addresses are
                            // not processed.
                            if (objErrorLog == null)
                            {
                                objErrorLog = new eContracts365ErrorLog();
                            }

                            // The permission value is XML-serialized so it can be stored in the
                            // log entry beside the addresses.
                            StringWriter writer1 = new StringWriter();
                            XmlSerializer ser1 = new XmlSerializer(userPermission.GetType());
                            ser1.Serialize(writer1, userPermission);
                            string xmldata = writer1.ToString();

                            // This entry passes the exception message in the position where the
                            // other entries pass the account ID.
                            objErrorLog.LogError(ex, "oAuthManager : UpdateDocLibraryUserPermission", ex.Message, LogPriority.High.ToString(), ModuleType.SharePoint.ToString(),
                                                LogType.Exception.ToString(), new string[] { "", string.Join(";", Office365Email), xmldata });
                            isErrorLogged = true;
                        }
                        // True means the loop finished, not that every user received the
                        // permission.
                        result = !isErrorLogged;
                    }

                };


            }

            catch (Exception ex)
            {
                // Covers failures before or around the loop, such as the account lookup, token
                // request or context creation; result stays false.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter writer = new StringWriter();
                XmlSerializer ser = new XmlSerializer(userPermission.GetType());
                ser.Serialize(writer, userPermission);
                string output = writer.ToString();

                objErrorLog.LogError(ex, "oAuthManager : UpdateDocLibraryUserPermission", accountID, LogPriority.High.ToString(), ModuleType.SharePoint.ToString(),
                                    LogType.Exception.ToString(), new string[] { "", string.Join(";",Office365Email), output });
            }
            // Forces a full garbage collection on every call, whether it succeeded or not.
            GC.Collect();
            return result;
        }
        #endregion Document library Permissions


        /// <summary>
        /// Adds the user named by emailId to the site group named groupname; success and failure
        /// both return false, and a failure shows only as an error log entry.
        /// </summary>
        public bool AddUserToGroup(string accountID, string groupname, string emailId)
        {
            bool result = false;
            try
            {
                AccountsEntity objAccount = GetAccountDetail(accountID);
                string accountURL = objAccount.HostURL;

                // The same token choice as above: a token given to the constructor first, then the
                // account's stored one.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? objAccount.RefreshToken : this.refreshToken;

                // Must be set before the access token request, since GetAccessToken runs with
                // whatever credentials TokenHelper holds at that moment.
                TokenHelper.ClientId = objAccount.ClientID;
                TokenHelper.ClientSecret = objAccount.ClientSecret;

                Uri siteUri = new Uri(accountURL);





                // Get the access token for the URL.  
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, siteUri.Authority, TokenHelper.GetRealmFromTargetUrl(siteUri)).AccessToken;

                IEnumerable<UsersEntity> users = GetUsers(accountID);




                // Get client context with access token  
                using (ClientContext ctx = TokenHelper.GetClientContextWithAccessToken(siteUri.ToString(), accessToken))
                {
                    if (ctx != null)
                    {
                        Web web = ctx.Web;

                        // EnsureUser resolves the login name and adds the user to the site if not
                        // there yet, so the group add also works for people the site does not
                        // know.
                        User spUser = web.EnsureUser(emailId);

                        // Retrieve the specified group's users
                        Group owners = web.SiteGroups.GetByName(groupname);
                        // Nothing is fetched yet; user resolution, group lookup and the add are
                        // queued and all reach the server in the ExecuteQuery below.
                        UserCollection groupUsers = owners.Users;



                        //Add a user
                        groupUsers.AddUser(spUser);
                        ctx.Load(groupUsers);

                        // If the group name or the user cannot be resolved, this call throws and
                        // the catch logs it.
                        ctx.ExecuteQuery();
                    }
                };


            }

            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // Only the account ID is recorded; the group name and address are not included.
                objErrorLog.LogError(ex, "oAuthManager : AddUserToGroup", accountID, LogPriority.High.ToString(), ModuleType.SharePoint.ToString(),
                                    LogType.Exception.ToString(), new string[] { "", "","" });
            }
            return result;
        }


        /// <summary>
        /// Update document library permissions on contract folder as per workflow task stages permissions.
        /// </summary>
        /// <param name="accountID">Tenant ID</param>
        /// <param name="libraryName">Library name</param>
        /// <param name="Office365Email">User Email address</param>
        /// <param name="userPermission">User permission</param>
        public bool AddUserPermissionToDocLibraryTest(string accountID, List<string> libraryName, string Office365Email, PermissionType userPermission)
        {
            // True when the context opened and the loops over addresses and lists completed
            // without reaching the loop-level catch.
            bool result = false;

            bool isErrorLogged = false;

            try
            {
                AccountsEntity objAccount = GetAccountDetail(accountID);

                string accountURL = objAccount.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? objAccount.RefreshToken : this.refreshToken;

                TokenHelper.ClientId = objAccount.ClientID;
                TokenHelper.ClientSecret = objAccount.ClientSecret;
                
                Uri siteUri = new Uri(accountURL);

                // Get the access token for the URL.  
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, siteUri.Authority, TokenHelper.GetRealmFromTargetUrl(siteUri)).AccessToken;

                using (ClientContext ctx = TokenHelper.GetClientContextWithAccessToken(siteUri.ToString(), accessToken))
                {
                    if (ctx != null)
                    {
                        Web web = ctx.Web;
                        ListCollection lists = web.Lists;


                        // Loads every list with a non-empty title; matching against libraryName
                        // happens in memory below, so several libraries can be updated in one
                        // call.
                        IEnumerable<List> listQuery =
                        ctx.LoadQuery(lists.Where(list => list.Title != ""));
                        ctx.ExecuteQuery();


                        try
                        {
                            string[] arrEmailIds = Office365Email.Split(';');

                            // Addresses form the outer loop and lists the inner one, so each user
                            // costs several round trips for every matching library.
                            foreach (string emailId in arrEmailIds)
                            {

                                //Update permission for list
                                foreach (List list in listQuery)
                                {
                                    if (list != null)
                                    {
                                        // The match is exact and case-sensitive against the names
                                        // in libraryName.
                                        if (libraryName.Contains(list.Title))
                                        {

                                            //Update permission for SharePoint user


                                            if (!string.IsNullOrEmpty(emailId.Trim()))
                                            {
                                                Principal user = null;

                                                // The same login prefix rule as in
                                                // UpdateDocLibraryUserPermission: a backslash
                                                // selects the Windows claims prefix, anything else
                                                // the membership claims prefix.
                                                if (emailId.Contains("\\"))
                                                {
                                                    user = web.SiteUsers.GetByLoginName("i:0#.w|" + emailId.Trim());
                                                }
                                                else
                                                    user = web.SiteUsers.GetByLoginName("i:0#.f|membership|" + emailId.Trim());




                                                ctx.Load(user);

                                                // There is no guard around this lookup: if the user
                                                // cannot be found, ExecuteQuery throws to the
                                                // loop-level catch, and the remaining addresses and
                                                // libraries are not processed.
                                                ctx.ExecuteQuery();

                                                RoleDefinitionBindingCollection roleDefinitions = null;
                                                try
                                                {
                                                    // A missing assignment makes ExecuteQuery throw and
                                                    // leaves roleDefinitions null, which selects the add
                                                    // branch below.
                                                    roleDefinitions = list.RoleAssignments.GetByPrincipal(user).RoleDefinitionBindings;
                                                    ctx.Load(roleDefinitions);
                                                    ctx.ExecuteQuery();
                                                }
                                                catch (Exception ex)
                                                {
                                                    roleDefinitions = null;
                                                }

                                                #region update permission
                                                var roleDefinition = new RoleDefinitionBindingCollection(ctx);

                                                // The role is chosen per list, so a Reader gets
                                                // Contributor on "Contract Documents" and Reader on
                                                // every other library named in libraryName.
                                                if (userPermission == PermissionType.Administrator)
                                                    roleDefinition.Add(ctx.Web.RoleDefinitions.GetByType(RoleType.Administrator));
                                                else if (userPermission == PermissionType.Contributor)
                                                    roleDefinition.Add(ctx.Web.RoleDefinitions.GetByType(RoleType.Contributor));
                                                else if (userPermission == PermissionType.Reader && list.Title == "Contract Documents")
                                                    roleDefinition.Add(ctx.Web.RoleDefinitions.GetByType(RoleType.Contributor));
                                                else if (userPermission == PermissionType.Reader)
                                                    roleDefinition.Add(ctx.Web.RoleDefinitions.GetByType(RoleType.Reader));
                                                else
                                                    roleDefinition.Add(ctx.Web.RoleDefinitions.GetByType(RoleType.None));

                                                try
                                                {
                                                    if (roleDefinitions == null)
                                                    {
                                                        list.RoleAssignments.Add(user, roleDefinition);
                                                        ctx.ExecuteQuery();
                                                    }
                                                    else
                                                    {
                                                        RoleAssignmentCollection roles = list.RoleAssignments;
                                                        ctx.Load(roleDefinition);
                                                        ctx.Load(roles);
                                                        ctx.ExecuteQuery();

                                                        // Only the first existing binding is compared with
                                                        // the target role; a match leaves the assignment
                                                        // unchanged.
                                                        RoleDefinition existingroleDefinition = roleDefinitions.FirstOrDefault();

                                                        if (existingroleDefinition.Name == roleDefinition.FirstOrDefault().Name)
                                                        {

                                                        }
                                                        else
                                                        {
                                                            RoleAssignment ra = roles.GetByPrincipalId(user.Id);
                                                            ctx.Load(ra, r => r.Member, r => r.RoleDefinitionBindings);
                                                            ctx.ExecuteQuery();
                                                            // All current bindings are removed while looping
                                                            // over a copy, then the new ones are added, so the
                                                            // user ends with just the target role on this list.
                                                            foreach (var rd in ra.RoleDefinitionBindings.ToList())
                                                            {
                                                                ctx.Load(rd);
                                                                ra.RoleDefinitionBindings.Remove(rd);
                                                                ra.Update();
                                                            }
                                                            foreach (var rd in roleDefinition)
                                                            {
                                                                ctx.Load(rd);
                                                                ra.RoleDefinitionBindings.Add(rd);
                                                                ra.Update();
                                                            }
                                                            ctx.Load(ra, r => r.Member, r => r.RoleDefinitionBindings);
                                                            // One ExecuteQuery sends the queued removals,
                                                            // additions and updates.
                                                            list.Update();
                                                            ctx.ExecuteQuery();
                                                        }
                                                    }

                                                    #endregion
                                                }
                                                catch (Exception ex)
                                                {
                                                    // A role failure on one list is logged, and the
                                                    // loops continue with the next list.
                                                    objErrorLog.LogError(ex, "oAuthManager : AddUserPermissionToDocLibrary:RoleAssignmentCollection", accountID, LogPriority.High.ToString(), ModuleType.SharePoint.ToString(),
                                                        LogType.Exception.ToString(), new string[] { "", Office365Email, "" });
                                                }

                                            }


                                        }

                                    }
                                }
                            }

                        }

                        catch (Exception ex)
                        {
                            // User lookup failures also land here, ending the remaining work; the
                            // permission is XML-serialized for the log entry.
                            if (objErrorLog == null)
                            {
                                objErrorLog = new eContracts365ErrorLog();
                            }

                            StringWriter writer1 = new StringWriter();
                            XmlSerializer ser1 = new XmlSerializer(userPermission.GetType());
                            ser1.Serialize(writer1, userPermission);
                            string xmldata = writer1.ToString();

                            objErrorLog.LogError(ex, "oAuthManager : AddUserPermissionToDocLibrary", ex.Message, LogPriority.High.ToString(), ModuleType.SharePoint.ToString(),
                                                LogType.Exception.ToString(), new string[] { "", Office365Email, xmldata });
                            isErrorLogged = true;
                        }
                        // A lookup failure for any user makes this false, since it reaches the
                        // loop-level catch.
                        result = !isErrorLogged;
                    }

                };


            }

            catch (Exception ex)
            {
                // Setup failures such as the account lookup, token request or context creation
                // land here; result stays false.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter writer = new StringWriter();
                XmlSerializer ser = new XmlSerializer(userPermission.GetType());
                ser.Serialize(writer, userPermission);
                string output = writer.ToString();

                objErrorLog.LogError(ex, "oAuthManager : AddUserPermissionToDocLibrary", accountID, LogPriority.High.ToString(), ModuleType.SharePoint.ToString(),
                                    LogType.Exception.ToString(), new string[] { "", Office365Email, output });
            }
            // Forces a full garbage collection on every call.
            GC.Collect();
            return result;
        }
        /// <summary>
        /// Get the folder 
        /// </summary>
        public Folder GetFolderByURL(string TenantID, string folderURL)
        {
            // Stays null when the URL is empty after trimming, when no context is created, or when
            // any step fails.
            Folder objFolder = null;
            try
            {
                AccountsEntity objAccount = GetAccountDetail(TenantID);
                string accountURL = objAccount.HostURL;



                // This method always uses the account's refresh token, unlike the other methods,
                // which use a token given to the constructor first.
                string refreshToken = objAccount.RefreshToken;

                // Must be set before the access token request below.
                TokenHelper.ClientId = objAccount.ClientID;
                TokenHelper.ClientSecret = objAccount.ClientSecret;



                Uri siteUri = new Uri(accountURL);




                // Get the access token for the URL.  
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, siteUri.Authority, TokenHelper.GetRealmFromTargetUrl(siteUri)).AccessToken;

                // Get client context with access token  
                using (ClientContext ctx = TokenHelper.GetClientContextWithAccessToken(siteUri.ToString(), accessToken))
                {
                    if (ctx != null)
                    {
                        Web oWeb = ctx.Web;

                        string siteURL = string.Empty;
                        if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                            siteURL = CloudConfigurationManager.GetSetting("SiteUrl");
                        else if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                            siteURL = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));

                        // Leading and trailing slashes are trimmed, e.g. "/sites/legal/Shared
                        // Documents/Draft/" becomes "sites/legal/Shared Documents/Draft"; a URL of
                        // only slashes becomes empty and no query is made.
                        folderURL = folderURL.TrimStart('/').TrimEnd('/');

                        if (!string.IsNullOrEmpty(folderURL))
                        {
                            // Percent-escapes are decoded before the lookup, e.g.
                            // "Shared%20Documents" becomes "Shared Documents", because the path is
                            // passed as a plain server-relative URL.
                            objFolder = ctx.Web.GetFolderByServerRelativeUrl(System.Uri.UnescapeDataString(folderURL));
                            ctx.Load(objFolder);
                            // If the folder does not exist this throws, and the catch logs it and
                            // the method returns null.
                            ctx.ExecuteQuery();
                        }




                    }
                };

            }

            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // Logged at Medium priority, whereas the permission methods log at High.
                objErrorLog.LogError(ex, "oAuthManager : GetFolderByURL", TenantID, LogPriority.Medium.ToString(), ModuleType.SharePoint.ToString(),
                                    LogType.Exception.ToString(), new string[] { "" });
            }
            // Callers must handle a null result for every failure case above.
            return objFolder;
        }
    }
}
