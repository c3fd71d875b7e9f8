/*
 * Grants or changes SharePoint list permissions for the users of one account, driven by a list of
 * PermissionUpdate entries. Both methods read the account record through GetAccountDetail, set
 * TokenHelper's client credentials from it, trade a refresh token for an access token and open one
 * ClientContext. Every later load and ExecuteQuery runs through that context, one after another.
 * AddRemoveUserPermissionToDocLibrary matches each entry's DocumentURL to a list title and applies
 * it for every address in a semicolon-separated string, while AddRemoveUserPermissionToDocLib
 * applies every entry to one named library and reads each entry's DocumentURL as a user login.
 * Both write failures and a success notice through objErrorLog and return false only when one of
 * their outer catches ran.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using System.Collections;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.ErrorLogManager;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.IO;
using System.Xml.Serialization;
using Cyvivik.eContracts365.TableEntities;
using System.Linq;


namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        #region oAuthManager365
        /// <summary>
        /// Office365Email may hold several addresses separated by ';'. Each entry of
        /// LibraryNameandPremission names a list title in DocumentURL, an action ("Add" or
        /// "Remove") in ContractID and "Yes" flags for the permission levels. The method returns
        /// false only if loading the account, connecting, or the per-address loop throws out to an
        /// outer catch. A failure while changing one list's role assignment is logged and skipped,
        /// so the call can still return true.
        /// </summary>
        public bool AddRemoveUserPermissionToDocLibrary(string accountID, List<PermissionUpdate> LibraryNameandPremission, string Office365Email)
        {
            // Set only by the two outer catches; the finally block reads it to decide on the
            // success log, and it also decides the return value.
            bool errorOccurred = false;
            bool result = false;

            try
            {
                AccountsEntity accountEntity = GetAccountDetail(accountID);

                // HostURL must be an absolute URL, or the Uri constructor below throws and control
                // lands in the outer catch.
                string spSiteURLs = accountEntity.HostURL;

                // The stored account token is only used when no token was given to the
                // constructor; a token given there takes priority over the account's token.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? accountEntity.RefreshToken : this.refreshToken;
                // TokenHelper.ClientId and ClientSecret apply to this call's flow until they are
                // set again.
                TokenHelper.ClientId = accountEntity.ClientID;
                TokenHelper.ClientSecret = accountEntity.ClientSecret;

                Uri siteUri = new Uri(spSiteURLs);
                // Gets an access token for the SharePoint principal at the site's host, in the
                // realm read from the site URL, using the refresh token chosen above and the
                // client credentials just set on TokenHelper.
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, siteUri.Authority, TokenHelper.GetRealmFromTargetUrl(siteUri)).AccessToken;
                // The context is disposed when the using block ends, so every query for this call
                // has to complete inside it.
                using (ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(siteUri.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        //View all existing lists
                        Web oWebsite = clientContext.Web;

                        ListCollection collList = oWebsite.Lists;
                        // Loads every list with a non-empty title in one round trip; entries are
                        // then matched to lists in memory rather than with one query per entry.
                        IEnumerable<List> results = clientContext.LoadQuery(collList.Where(list => list.Title != ""));
                        // results holds no data until this query has run.
                        clientContext.ExecuteQuery();

                        try
                        {
                            // Blank parts, such as the one after a trailing ';', are kept here and
                            // skipped by the trim check inside the loop.
                            string[] emailIdtype = Office365Email.Split(';');

                            // executes operation one library at a time

                            foreach (string emailId in emailIdtype)
                            {

                                // The libraries of one address are handled one at a time, as are
                                // the addresses, because they all share one ClientContext and
                                // each one calls ExecuteQuery on it.
                                System.Threading.Tasks.Parallel.ForEach(results, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 1 }, SinglecontractListExist =>
                                {
                                    // Only the first entry whose DocumentURL equals this list's
                                    // title is used, and later entries for the same title are
                                    // ignored. Lists with no matching entry are left untouched.
                                    PermissionUpdate premissionDetail = LibraryNameandPremission.FirstOrDefault(Libnm => Libnm.DocumentURL == SinglecontractListExist.Title);
                                    // The Count check repeats the match made for premissionDetail,
                                    // so the body runs only when premissionDetail is not null.
                                    if (SinglecontractListExist != null && LibraryNameandPremission.Where(Libnm => Libnm.DocumentURL == SinglecontractListExist.Title).Count() > 0)
                                    {
                                        if (!string.IsNullOrEmpty(emailId.Trim()))
                                        {
                                            Principal user = null;
                                            if (emailId.Contains("\\"))
                                                user = oWebsite.SiteUsers.GetByLoginName("i:0#.w|" + emailId.Trim());
                                            else
                                                user = oWebsite.SiteUsers.GetByLoginName("i:0#.f|membership|" + emailId.Trim());




                                            clientContext.Load(user);
                                            // This query is outside the inner try. A login the
                                            // site cannot resolve throws out of the ForEach, stops
                                            // the remaining lists and addresses, and is handled by
                                            // the catch after the loop, which makes the method
                                            // return false.
                                            clientContext.ExecuteQuery();

                                            RoleDefinitionBindingCollection accountPermission = null;
                                            try
                                            {
                                                // GetByPrincipal fails when the user holds no role
                                                // assignment on this list. The catch turns that into
                                                // null, which sends control to the plain add path
                                                // below instead of the replace path.
                                                accountPermission = SinglecontractListExist.RoleAssignments.GetByPrincipal(user).RoleDefinitionBindings;
                                                clientContext.Load(accountPermission);
                                                clientContext.ExecuteQuery();
                                            }
                                            catch (Exception)
                                            {
                                                accountPermission = null;
                                            }

                                            // Built fresh for every list and address and filled by
                                            // the switch. It stays empty when ContractID is
                                            // neither "Add" nor "Remove".
                                            RoleDefinitionBindingCollection usersetperLib = new RoleDefinitionBindingCollection(clientContext);

                                            switch (premissionDetail.ContractID)
                                            {
                                                // At most one of Administrator or Contributor is
                                                // taken, in that order of priority, and Reader is
                                                // added on top whenever ReadOnlyPermission is "Yes".
                                                // With only ReadOnlyPermission "Yes", the set is
                                                // Contributor then Reader on "Contract Documents",
                                                // and Reader alone on any other list. With
                                                // FullControllPermission and ReadOnlyPermission both
                                                // "Yes", it is Administrator then Reader.
                                                case "Add":
                                                    if (premissionDetail.FullControllPermission == "Yes")
                                                    {
                                                        usersetperLib.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Administrator));
                                                    }
                                                    else if (premissionDetail.ContributePermission == "Yes")
                                                    {
                                                        usersetperLib.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Contributor));
                                                    }
                                                    else if (premissionDetail.ReadOnlyPermission == "Yes" && premissionDetail.DocumentURL == "Contract Documents")
                                                    {
                                                        usersetperLib.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Contributor));
                                                    }
                                                    if (premissionDetail.ReadOnlyPermission == "Yes")
                                                    {
                                                        usersetperLib.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Reader));
                                                    }
                                                    break;
                                                // "Remove" keeps the assignment and lowers it: to
                                                // Contributor on "Contract Documents" and to Reader
                                                // on any other list.
                                                case "Remove":
                                                    if (premissionDetail.DocumentURL == "Contract Documents")
                                                    {
                                                        usersetperLib.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Contributor));
                                                    }
                                                    else
                                                    {
                                                        usersetperLib.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Reader));
                                                    }
                                                    break;
                                            }

                                            try
                                            {
                                                // Null means the user had no assignment on this
                                                // list, so one is created with the new set;
                                                // otherwise the existing assignment is rewritten
                                                // below.
                                                if (accountPermission == null)
                                                {
                                                    SinglecontractListExist.RoleAssignments.Add(user, usersetperLib);
                                                    clientContext.ExecuteQuery();
                                                }
                                                else
                                                {
                                                    var roleAssegnment = SinglecontractListExist.RoleAssignments;

                                                    // The new definitions and the list's role
                                                    // assignments are loaded in one round trip, so that
                                                    // their Name can be compared and GetByPrincipalId
                                                    // can be used below.
                                                    clientContext.Load(usersetperLib);
                                                    clientContext.Load(roleAssegnment);

                                                    clientContext.ExecuteQuery();

                                                    var alreaygivenpermissionadd = accountPermission.FirstOrDefault();

                                                    var newpermissionadd = usersetperLib.FirstOrDefault();

                                                    // Only the first binding on each side is compared.
                                                    // An existing Contributor assignment and a new set
                                                    // of Contributor then Reader compare equal, so
                                                    // nothing changes and Reader is not added. An
                                                    // existing Reader against a new Contributor differs,
                                                    // so the bindings are replaced. If the new set is
                                                    // empty, newpermissionadd is null, and the exception
                                                    // from reading Name is logged by the catch below.
                                                    if (alreaygivenpermissionadd.Name == newpermissionadd.Name)
                                                    {
                                                        //no need to update user
                                                    }
                                                    else
                                                    {
                                                        //delete added user permission and inserted new.
                                                        RoleAssignment accountPermissionInDoc = roleAssegnment.GetByPrincipalId(user.Id);
                                                        clientContext.Load(accountPermissionInDoc, r => r.Member, r => r.RoleDefinitionBindings);
                                                        clientContext.ExecuteQuery();
                                                        // ToList copies the bindings first, so removing them
                                                        // does not change the collection being enumerated.
                                                        foreach (RoleDefinition roleDef in accountPermissionInDoc.RoleDefinitionBindings.ToList())
                                                        {
                                                            clientContext.Load(roleDef);

                                                            accountPermissionInDoc.RoleDefinitionBindings.Remove(roleDef);
                                                            // Removals and additions are only queued on the
                                                            // context. Nothing reaches the server until the
                                                            // ExecuteQuery after the list update, so the old and
                                                            // new bindings are swapped in one round trip.
                                                            accountPermissionInDoc.Update();
                                                        }
                                                        foreach (RoleDefinition usernewEntry in usersetperLib)
                                                        {
                                                            clientContext.Load(usernewEntry);

                                                            accountPermissionInDoc.RoleDefinitionBindings.Add(usernewEntry);
                                                            accountPermissionInDoc.Update();
                                                        }
                                                        // Queued with the changes so the same ExecuteQuery
                                                        // also refreshes the assignment's member and
                                                        // bindings.
                                                        clientContext.Load(accountPermissionInDoc, r => r.Member, r => r.RoleDefinitionBindings);

                                                        SinglecontractListExist.Update();
                                                        clientContext.ExecuteQuery();
                                                    }
                                                }
                                            }
                                            catch (Exception execpResult)
                                            {
                                                // Logged but not counted as an error: errorOccurred
                                                // stays false, the loop moves on to the next list,
                                                // and the method can still report success.
                                                objErrorLog.LogError(execpResult, "oAuthManager : AddRemoveUserPermissionToDocLibrary:RoleAssignmentCollection", accountID, LogPriority.CRITICAL.ToString(), ModuleType.CONTRACT.ToString(), LogType.EXCEPTION.ToString(), "", Office365Email, "");
                                            }


                                        }
                                    }

                                });

                            }
                        }
                        catch (Exception userpermissionexception)
                        {
                            if (objErrorLog == null)
                            {
                                objErrorLog = new eContracts365ErrorLog();
                            }
                            // The whole permission list is serialized to XML and logged with the
                            // exception, so the log shows the request that failed.
                            StringWriter writer = new StringWriter();
                            XmlSerializer serializer = new XmlSerializer(LibraryNameandPremission.GetType());
                            serializer.Serialize(writer, LibraryNameandPremission);
                            string resultdata = writer.ToString();
                            objErrorLog.LogError(userpermissionexception, "oAuthManager : AddRemoveUserPermissionToDocLibrary", accountID, LogPriority.CRITICAL.ToString(), ModuleType.CONTRACT.ToString(), LogType.EXCEPTION.ToString(), "", Office365Email, resultdata);
                            // Marks the call as failed. Control then goes on to the finally block
                            // and the return instead of leaving with an exception.
                            errorOccurred = true;
                        }

                    }
                }
            }
            catch (Exception clientContextException)
            {
                // Covers failures before the loop: the account lookup, an invalid HostURL, token
                // retrieval, opening the context or the initial list query.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter writer = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(LibraryNameandPremission.GetType());
                serializer.Serialize(writer, LibraryNameandPremission);
                string resultdata = writer.ToString();
                objErrorLog.LogError(clientContextException, "oAuthManager : AddUserPermissionToDocLibrary", accountID, LogPriority.CRITICAL.ToString(), ModuleType.CONTRACT.ToString(), LogType.EXCEPTION.ToString(),"", Office365Email, resultdata);
                errorOccurred = true;
            }

            finally
            {
                // Runs after either catch. The INFO success entry is written only when neither
                // outer catch ran, even if some lists were skipped with logged errors.
                if (!errorOccurred)
                {
                    if (objErrorLog == null)
                    {
                        objErrorLog = new eContracts365ErrorLog();
                    }
                    string message = "UserPermissionToDoc Library added successfully.";
                    objErrorLog.LogFinally("oAuthManager : AddUserPermissionToDocLibrary", accountID, message, LogPriority.INFO.ToString(), ModuleType.CONTRACT.ToString(), LogType.EXCEPTION.ToString());
                }
            }
            GC.Collect();
            // result is true only when neither outer catch ran.
            result = !errorOccurred;
            return result;
        }
        /// <summary>
        /// Works on the one list whose title equals Libraryanme. Here each entry of
        /// LibraryNameandPremission supplies the user's login in DocumentURL, not a list title,
        /// together with ContractID and the permission flags. The role rules match the method
        /// above, except that the "Contract Documents" test uses Libraryanme. The method returns
        /// false only when an outer catch ran.
        /// </summary>
        public bool AddRemoveUserPermissionToDocLib(string accountID, List<PermissionUpdate> LibraryNameandPremission, string Libraryanme)
        {
            bool errorOccurred = false;
            bool result = false;

            try
            {
                AccountsEntity accountEntity = GetAccountDetail(accountID);

                string spSiteURLs = accountEntity.HostURL;

                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? accountEntity.RefreshToken : this.refreshToken;
                TokenHelper.ClientId = accountEntity.ClientID;
                TokenHelper.ClientSecret = accountEntity.ClientSecret;

                Uri siteUri = new Uri(spSiteURLs);
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, siteUri.Authority, TokenHelper.GetRealmFromTargetUrl(siteUri)).AccessToken;
                using (ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(siteUri.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        Web oWebsite = clientContext.Web;

                        ListCollection collList = oWebsite.Lists;
                        // Filters by exact title in the query itself, so contractList below is the
                        // first list with that title, or null when there is none.
                        IEnumerable<List> results = clientContext.LoadQuery(collList.Where(list => list.Title == Libraryanme));
                        clientContext.ExecuteQuery();

                        // When contractList is null, the binding lookup below falls to null and
                        // the add step throws inside its try. Each entry is then logged and
                        // skipped, and the method still returns true.
                        var contractList = results.FirstOrDefault();
                        try
                        {
                            string[] emailIdtype = Libraryanme.Split(';');

                            // Entries run in list order on the same context, and each one sees the
                            // changes made by the entries before it.
                            LibraryNameandPremission.ForEach(emailId =>
                            {

                                Principal user = null;
                                // The login is taken from DocumentURL with the same Windows or
                                // membership claims encoding as above. Unlike the address loop
                                // above, blank values are not skipped here.
                                if (emailId.DocumentURL.Contains("\\"))
                                    user = oWebsite.SiteUsers.GetByLoginName("i:0#.w|" + emailId.DocumentURL.Trim());
                                else
                                    user = oWebsite.SiteUsers.GetByLoginName("i:0#.f|membership|" + emailId.DocumentURL.Trim());




                                clientContext.Load(user);
                                // This query is outside the inner try. An unresolved login ends
                                // the ForEach and lands in the catch after it, so the remaining
                                // entries are not processed and the method returns false.
                                clientContext.ExecuteQuery();

                                RoleDefinitionBindingCollection accountPermission = null;
                                try
                                {
                                    accountPermission = contractList.RoleAssignments.GetByPrincipal(user).RoleDefinitionBindings;
                                    clientContext.Load(accountPermission);
                                    clientContext.ExecuteQuery();
                                }
                                catch (Exception)
                                {
                                    accountPermission = null;
                                }

                                RoleDefinitionBindingCollection usersetperLib = new RoleDefinitionBindingCollection(clientContext);

                                switch (emailId.ContractID)
                                {
                                    case "Add":
                                        if (emailId.FullControllPermission == "Yes")
                                        {
                                            usersetperLib.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Administrator));
                                        }
                                        else if (emailId.ContributePermission == "Yes")
                                        {
                                            usersetperLib.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Contributor));
                                        }
                                        else if (emailId.ReadOnlyPermission == "Yes" && Libraryanme == "Contract Documents")
                                        {
                                            usersetperLib.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Contributor));
                                        }
                                        if (emailId.ReadOnlyPermission == "Yes")
                                        {
                                            usersetperLib.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Reader));
                                        }
                                        break;
                                    case "Remove":
                                        // The library name, not the entry, decides which level is
                                        // kept on removal.
                                        if (Libraryanme == "Contract Documents")
                                        {
                                            usersetperLib.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Contributor));
                                        }
                                        else
                                        {
                                            usersetperLib.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Reader));
                                        }
                                        break;
                                }

                                try
                                {
                                    if (accountPermission == null)
                                    {
                                        contractList.RoleAssignments.Add(user, usersetperLib);
                                        clientContext.ExecuteQuery();
                                    }
                                    else
                                    {
                                        var roleAssegnment = contractList.RoleAssignments;

                                        clientContext.Load(usersetperLib);
                                        clientContext.Load(roleAssegnment);

                                        clientContext.ExecuteQuery();

                                        var alreaygivenpermissionadd = accountPermission.FirstOrDefault();

                                        var newpermissionadd = usersetperLib.FirstOrDefault();

                                        // As in the method above, only the first binding on each
                                        // side decides whether the assignment is rewritten.
                                        if (alreaygivenpermissionadd.Name == newpermissionadd.Name)
                                        {
                                            //no need to update user
                                        }
                                        else
                                        {
                                            //delete added user permission and inserted new.
                                            RoleAssignment accountPermissionInDoc = roleAssegnment.GetByPrincipalId(user.Id);
                                            clientContext.Load(accountPermissionInDoc, r => r.Member, r => r.RoleDefinitionBindings);
                                            clientContext.ExecuteQuery();
                                            foreach (RoleDefinition roleDef in accountPermissionInDoc.RoleDefinitionBindings.ToList())
                                            {
                                                clientContext.Load(roleDef);

                                                accountPermissionInDoc.RoleDefinitionBindings.Remove(roleDef);
                                                accountPermissionInDoc.Update();
                                            }
                                            foreach (RoleDefinition usernewEntry in usersetperLib)
                                            {
                                                clientContext.Load(usernewEntry);

                                                accountPermissionInDoc.RoleDefinitionBindings.Add(usernewEntry);
                                                accountPermissionInDoc.Update();
                                            }
                                            clientContext.Load(accountPermissionInDoc, r => r.Member, r => r.RoleDefinitionBindings);

                                            contractList.Update();
                                            clientContext.ExecuteQuery();
                                        }

                                    }
                                }
                                catch (Exception execpResult)
                                {
                                    // Logged for this entry with the library name. errorOccurred
                                    // is not set, so the remaining entries still run.
                                    objErrorLog.LogError(execpResult, "oAuthManager : AddRemoveUserPermissionToDocLib:RoleAssignmentCollection", accountID, LogPriority.CRITICAL.ToString(), ModuleType.CONTRACT.ToString(), LogType.EXCEPTION.ToString(), "", Libraryanme, "");
                                }

                            });
                        }
                        catch (Exception userpermissionexception)
                        {
                            if (objErrorLog == null)
                            {
                                objErrorLog = new eContracts365ErrorLog();
                            }

                            StringWriter writer = new StringWriter();
                            XmlSerializer serializer = new XmlSerializer(LibraryNameandPremission.GetType());
                            serializer.Serialize(writer, LibraryNameandPremission);
                            string resultdata = writer.ToString();
                            objErrorLog.LogError(userpermissionexception, "oAuthManager : AddRemoveUserPermissionToDocLib", accountID, LogPriority.CRITICAL.ToString(), ModuleType.CONTRACT.ToString(), LogType.EXCEPTION.ToString(), "", Libraryanme, resultdata);
                            errorOccurred = true;
                        }

                    }
                }
            }
            catch (Exception clientContextException)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // As in the inner catch, the whole request is serialized to XML for the log. This
                // catch covers the account lookup, URL, token and list-query steps.
                StringWriter writer = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(LibraryNameandPremission.GetType());
                serializer.Serialize(writer, LibraryNameandPremission);
                string resultdata = writer.ToString();
                objErrorLog.LogError(clientContextException, "oAuthManager : AddRemoveUserPermissionToDocLib", accountID, LogPriority.CRITICAL.ToString(), ModuleType.CONTRACT.ToString(), LogType.EXCEPTION.ToString(), "", Libraryanme, resultdata);
                errorOccurred = true;
            }

            finally
            {
                if (!errorOccurred)
                {
                    if (objErrorLog == null)
                    {
                        objErrorLog = new eContracts365ErrorLog();
                    }
                    string message = "UserPermissionToDoc Library added successfully.";
                    objErrorLog.LogFinally("oAuthManager : AddRemoveUserPermissionToDocLib", accountID, message, LogPriority.INFO.ToString(), ModuleType.CONTRACT.ToString(), LogType.EXCEPTION.ToString());
                }
            }
            // True even when single entries failed inside the inner catch; only the two outer
            // catches make it false.
            result = !errorOccurred;
            return result;
        }

        #endregion
    }
}
