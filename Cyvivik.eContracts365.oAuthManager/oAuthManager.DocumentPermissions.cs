/*
 * Applies per-document SharePoint permissions for a tenant. It looks up the tenant's account,
 * turns a refresh token into an access token for the account's host, and opens a client context.
 * Each document's file is found from the path of its URL, role inheritance is broken, and
 * semicolon-separated user lists get the Reader, Contributor and Administrator roles, in that
 * order. The single-document overload replaces only each listed user's own assignment. The batch
 * overload removes every assignment on the item first, then works in batches of 100 with up to 40
 * documents at once and waits between batches. Failures are logged, and the result string is empty
 * on every path.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Azure;
using Microsoft.SharePoint.Client;
using Cyvivik.eContracts365.StorageHandler;



namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        /// <summary>
        /// Sets permissions on one file, with a server round trip per step. If a step throws, the
        /// method logs it and stops, and changes already sent to the server stay in place. With an
        /// empty FileURL or a null context, nothing changes.
        /// </summary>
        public string UpdateDocumentPermission(string TenantID, string FileURL, string UserEmailFull, string UserEmailContribute, string UserEmailRead)
        {

            string result = string.Empty;
            try
            {

                #region dbing
                // The tenant's account supplies the host URL, the stored refresh token and the app
                // credentials used below.
                AccountsEntity accEntity = GetAccountDetail(TenantID);
                string hostURL = accEntity.HostURL;
                // A refresh token given to the constructor takes precedence; the account's
                // stored token is used only when none was given.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? accEntity.RefreshToken : this.refreshToken;
                // TokenHelper keeps these for this call's flow, so they apply to its token
                // requests, not to other calls running at the same time.
                TokenHelper.ClientId = accEntity.ClientID;
                TokenHelper.ClientSecret = accEntity.ClientSecret;
                #endregion

                Uri sharePointSiteUrl = new Uri(hostURL);

                // The token is requested for the site's authority, which is host plus port, and
                // the realm found for the site URL. The same token is then used for every query
                // made through this context.
                string contextTokenString = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl)).AccessToken;

                using (ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), contextTokenString))
                {
                    // A null context skips all work, and the method returns the empty result
                    // without logging.
                    if (clientContext != null)
                    {
                        File file = null;
                        if (!string.IsNullOrEmpty(FileURL))
                        {
                            Web web = clientContext.Web;
                            string siteURL = string.Empty;
                            // The setting is read from the cloud configuration first and falls
                            // back to the web.config appSettings entry of the same name.
                            if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl"))) siteURL = CloudConfigurationManager.GetSetting("SiteUrl");
                            else if (!string.IsNullOrEmpty(System.Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl")))) siteURL = System.Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));

                            Uri objDocUrl = new Uri(FileURL);
                            file = clientContext.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(objDocUrl.AbsolutePath));
                            clientContext.Load(file);
                            // Running the query here makes a missing file throw now, before any
                            // permission is changed.
                            clientContext.ExecuteQuery();
                            ListItem li = file.ListItemAllFields;
                            clientContext.Load(li, k => k.HasUniqueRoleAssignments, k => k.RoleAssignments);
                            clientContext.ExecuteQuery();
                            // Both flags are false, so existing assignments are not copied to the
                            // item and child scopes are not cleared. The following ExecuteQuery
                            // commits this before any role is added.
                            li.BreakRoleInheritance(false, false);
                            clientContext.ExecuteQuery();

                            //Provide View permission
                            string[] ss = UserEmailRead.Split(';');
                            ss = ss.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                            foreach (string email in ss)
                            {
                                Principal oPrinc = null;
                                try
                                {
                                    if (email.Contains("\\")) oPrinc = web.SiteUsers.GetByLoginName("i:0#.w|" + email.Trim());
                                    else oPrinc = web.SiteUsers.GetByLoginName("i:0#.f|membership|" + email.Trim());
                                    clientContext.Load(oPrinc);
                                    // A login name that is not a site user makes this query throw,
                                    // and the catch turns that into a null principal.
                                    clientContext.ExecuteQuery();

                                }
                                catch
                                {
                                    oPrinc = null;
                                }
                                if (oPrinc == null)
                                {
                                    // EnsureUser resolves the raw entry and adds it as a site
                                    // user. If that fails too, the exception reaches the outer
                                    // catch and the remaining users and lists are not processed.
                                    oPrinc = clientContext.Web.EnsureUser(email);
                                    clientContext.Load(oPrinc);
                                    clientContext.ExecuteQuery();
                                }
                                try
                                {
                                    // This removes the user's current assignment on the item, if
                                    // there is one, so the user keeps only the role added next.
                                    // When there is no assignment the query throws, and the empty
                                    // catch ignores it.
                                    li.RoleAssignments.GetByPrincipal(oPrinc).DeleteObject();
                                    clientContext.ExecuteQuery();
                                }
                                catch { }
                                RoleDefinitionBindingCollection collRDBRead = new RoleDefinitionBindingCollection(clientContext);
                                // RoleType.Reader is the built-in Read permission level.
                                collRDBRead.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Reader));
                                li.RoleAssignments.Add(oPrinc, collRDBRead);
                                clientContext.ExecuteQuery();
                            }


                            //Provide Contribute permission
                            ss = UserEmailContribute.Split(';');
                            // The same cleanup as for the read list. Because the Contributor pass
                            // deletes before adding, a user named in both lists ends up with
                            // Contributor only.
                            ss = ss.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                            foreach (string email in ss)
                            {
                                Principal oPrinc = null;
                                try
                                {
                                    if (email.Contains("\\")) oPrinc = web.SiteUsers.GetByLoginName("i:0#.w|" + email.Trim());
                                    else oPrinc = web.SiteUsers.GetByLoginName("i:0#.f|membership|" + email.Trim());
                                    clientContext.Load(oPrinc);
                                    clientContext.ExecuteQuery();
                                }
                                catch
                                {
                                    oPrinc = null;
                                }

                                if (oPrinc == null)
                                {
                                    oPrinc = clientContext.Web.EnsureUser(email);
                                    clientContext.Load(oPrinc);
                                    clientContext.ExecuteQuery();
                                }

                                try
                                {
                                    // For example, a user named in the read list and in this list
                                    // first gets Reader. This delete then removes that assignment
                                    // before Contributor is added.
                                    li.RoleAssignments.GetByPrincipal(oPrinc).DeleteObject();
                                    clientContext.ExecuteQuery();
                                }
                                catch { }

                                RoleDefinitionBindingCollection collRDBCon = new RoleDefinitionBindingCollection(clientContext);
                                // RoleType.Contributor is the built-in Contribute permission
                                // level.
                                collRDBCon.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Contributor));
                                li.RoleAssignments.Add(oPrinc, collRDBCon);
                                clientContext.ExecuteQuery();
                            }

                            //Provide Fullcontrol permission
                            ss = UserEmailFull.Split(';');
                            // This list is processed last, so a user it names ends with
                            // Administrator, whatever earlier lists granted.
                            ss = ss.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                            foreach (string email in ss)
                            {
                                Principal oPrinc = null;
                                try
                                {
                                    if (email.Contains("\\")) oPrinc = web.SiteUsers.GetByLoginName("i:0#.w|" + email.Trim());
                                    else oPrinc = web.SiteUsers.GetByLoginName("i:0#.f|membership|" + email.Trim());
                                    clientContext.Load(oPrinc);
                                    clientContext.ExecuteQuery();

                                }
                                catch
                                {
                                    oPrinc = null;
                                }

                                if (oPrinc == null)
                                {
                                    oPrinc = clientContext.Web.EnsureUser(email);
                                    clientContext.Load(oPrinc);
                                    clientContext.ExecuteQuery();
                                }

                                try
                                {
                                    li.RoleAssignments.GetByPrincipal(oPrinc).DeleteObject();
                                    clientContext.ExecuteQuery();
                                }
                                catch { }

                                RoleDefinitionBindingCollection collRDBAdmin = new RoleDefinitionBindingCollection(clientContext);
                                // RoleType.Administrator is the built-in Full Control permission
                                // level.
                                collRDBAdmin.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Administrator));
                                li.RoleAssignments.Add(oPrinc, collRDBAdmin);
                                clientContext.ExecuteQuery();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error logger is a shared field created on first use and reused on later
                // failures.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The four raw input strings are attached to the log entry, so the failing call
                // can be traced.
                objErrorLog.LogError(ex, "oAuthManager : UpdateDocumentPermission", TenantID, LogPriority.High.ToString(), ModuleType.oAuthManager.ToString(), LogType.APP.ToString()
                    , new string[] { "FileURL:" + FileURL, "UserEmailFull:" + UserEmailFull, "UserEmailContribute :" + UserEmailContribute, "UserEmailRead:" + UserEmailRead }
                    );
                // Success and failure both return an empty string, so callers cannot tell them
                // apart from the result.
                result = "";

            }
            return result;
        }


        /// <summary>
        /// Sets permissions on many files. Each document's item is reset, so its final assignments
        /// are exactly its three lists. A failure on one document is logged and the others
        /// continue.
        /// </summary>
        public string UpdateDocumentPermission(string TenantID, IEnumerable<DocPermissionUpdate> Docs)
        {

            string result = string.Empty;
            // i is the offset of the next batch, and it grows by 100 on each pass.
            int i = 0;
            try
            {

                #region dbing
                // The account lookup and token request happen once, before any batch. They run
                // even when Docs is empty.
                AccountsEntity accEntity = GetAccountDetail(TenantID);
                string hostURL = accEntity.HostURL;
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? accEntity.RefreshToken : this.refreshToken;
                TokenHelper.ClientId = accEntity.ClientID;
                TokenHelper.ClientSecret = accEntity.ClientSecret;
                #endregion

                Uri sharePointSiteUrl = new Uri(hostURL);
                // All parallel bodies share this one access token string. Each body builds its own
                // context from it.
                string contextTokenString = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority, TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl)).AccessToken;


                IEnumerable<DocPermissionUpdate> Docbatch;
                do
                {
                    // Docs is enumerated again on every pass, and Count() is also called, so it
                    // must yield the same items in the same order each time. ToArray fixes this
                    // batch's items before the parallel run starts.
                    Docbatch = Docs.Skip(i).Take(100).ToArray();
                    i += 100;
                    // Up to 40 documents of the batch run at once. ForEach returns only when the
                    // whole batch is done, so batches never overlap. An exception that escapes a
                    // body reaches the outer catch wrapped in an AggregateException, and that ends
                    // all remaining batches.
                    System.Threading.Tasks.Parallel.ForEach(Docbatch, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 40 }, Doc =>
                    {
                        // Each document gets its own context, so parallel bodies never share one.
                        // The finally block below disposes it even if the work throws.
                        ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), contextTokenString);
                        try
                        {
                            #region fileWork
                            if (clientContext != null)
                            {
                                File file = null;
                                // A document with an empty URL is skipped and not logged.
                                if (!string.IsNullOrEmpty(Doc.DocumentURL))
                                {
                                    Web web = clientContext.Web;
                                    string siteURL = string.Empty;
                                    if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl"))) siteURL = CloudConfigurationManager.GetSetting("SiteUrl");
                                    else if (!string.IsNullOrEmpty(System.Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl")))) siteURL = System.Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));
                                    // Any failure for this document, including a null permission
                                    // list, ends work on this document only. It is logged, and
                                    // the rest of the batch continues.
                                    try
                                    {
                                        // As in the single-file overload, only the URL's path is
                                        // used, and the file is found in the account's site.
                                        Uri objDocUrl = new Uri(Doc.DocumentURL);
                                        file = clientContext.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(objDocUrl.AbsolutePath));
                                        clientContext.Load(file);
                                        clientContext.ExecuteQuery();
                                        ListItem li = file.ListItemAllFields;
                                        clientContext.Load(li, k => k.HasUniqueRoleAssignments, k => k.RoleAssignments);
                                        clientContext.ExecuteQuery();
                                        // Both flags are false, so existing assignments are not
                                        // copied and child scopes are not cleared.
                                        li.BreakRoleInheritance(false, false);
                                        clientContext.ExecuteQuery();

                                        //Provide View permission
                                        li.RoleAssignments.ToList().ForEach(LiR => LiR.DeleteObject());
                                        // This query sends every delete queued on the line above,
                                        // which clears the item of all assignments, including any
                                        // present before this call. Without it, old assignments
                                        // would remain next to the new ones.
                                        clientContext.ExecuteQuery();
                                        // One principal variable serves all three lists. Each
                                        // email sets it either from the lookup or to null in the
                                        // catch before it is read, so no value carries over from
                                        // the previous email.
                                        Principal oPrinc = null;
                                        string[] ss = Doc.ReadOnlyPermission.Split(';');
                                        // Same cleanup as elsewhere: blanks dropped, entries
                                        // trimmed, case-sensitive duplicates removed; "u1; u1;;u2"
                                        // gives ["u1","u2"].
                                        ss = ss.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                                        ss.ToList().ForEach(email =>
                                        {
                                            try
                                            {
                                                // A backslash selects the Windows claims prefix;
                                                // otherwise the forms membership claims prefix is
                                                // used.
                                                if (email.Contains("\\")) oPrinc = web.SiteUsers.GetByLoginName("i:0#.w|" + email.Trim());
                                                else oPrinc = web.SiteUsers.GetByLoginName("i:0#.f|membership|" + email.Trim());
                                                clientContext.Load(oPrinc);
                                                clientContext.ExecuteQuery();

                                            }
                                            catch
                                            {
                                                oPrinc = null;
                                            }
                                            if (oPrinc == null)
                                            {
                                                try
                                                {
                                                    // Unlike the single-file overload, a failed
                                                    // EnsureUser is caught here. It leaves the principal
                                                    // null, so only this user is skipped.
                                                    oPrinc = clientContext.Web.EnsureUser(email);
                                                    clientContext.Load(oPrinc);
                                                    clientContext.ExecuteQuery();
                                                }catch(Exception ex) { oPrinc = null; }
                                                   
                                            }

                                            // A user who cannot be resolved gets no role and is
                                            // not logged. The remaining users of the list are
                                            // still processed.
                                            if (oPrinc != null)
                                            {
                                                RoleDefinitionBindingCollection collRDBRead = new RoleDefinitionBindingCollection(clientContext);
                                                collRDBRead.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Reader));
                                                li.RoleAssignments.Add(oPrinc, collRDBRead);
                                                clientContext.ExecuteQuery();
                                            }
                                        });


                                        //Provide Contribute permission
                                        ss = Doc.ContributePermission.Split(';');
                                        // Here, unlike the single-file overload, no delete runs
                                        // before the add. A user named in several lists is passed
                                        // to Add once per list.
                                        ss = ss.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                                        ss.ToList().ForEach(email =>
                                        {
                                            try
                                            {
                                                if (email.Contains("\\")) oPrinc = web.SiteUsers.GetByLoginName("i:0#.w|" + email.Trim());
                                                else oPrinc = web.SiteUsers.GetByLoginName("i:0#.f|membership|" + email.Trim());
                                                clientContext.Load(oPrinc);
                                                clientContext.ExecuteQuery();
                                            }
                                            catch
                                            {
                                                oPrinc = null;
                                            }
                                            // Same fallback as in the read list: a failed
                                            // EnsureUser leaves the principal null and skips the
                                            // user.
                                            if (oPrinc == null)
                                            {
                                                try
                                                {
                                                    oPrinc = clientContext.Web.EnsureUser(email);
                                                    clientContext.Load(oPrinc);
                                                    clientContext.ExecuteQuery();
                                                }
                                                catch(Exception ex) { oPrinc = null; }
                                                    
                                            }
                                            if (oPrinc != null)
                                            {
                                                RoleDefinitionBindingCollection collRDBCon = new RoleDefinitionBindingCollection(clientContext);
                                                collRDBCon.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Contributor));
                                                li.RoleAssignments.Add(oPrinc, collRDBCon);
                                                clientContext.ExecuteQuery();
                                            }
                                        });


                                        //Provide Fullcontrol permission
                                        ss = Doc.FullControllPermission.Split(';');
                                        // Full Control is applied last, after the read and
                                        // contribute lists.
                                        ss = ss.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray();
                                        ss.ToList().ForEach(email =>
                                        {
                                            try
                                            {
                                                if (email.Contains("\\")) oPrinc = web.SiteUsers.GetByLoginName("i:0#.w|" + email.Trim());
                                                else oPrinc = web.SiteUsers.GetByLoginName("i:0#.f|membership|" + email.Trim());
                                                clientContext.Load(oPrinc);
                                                clientContext.ExecuteQuery();

                                            }
                                            catch
                                            {
                                                oPrinc = null;
                                            }
                                            if (oPrinc == null)
                                            {
                                                try
                                                {
                                                    oPrinc = clientContext.Web.EnsureUser(email);
                                                    clientContext.Load(oPrinc);
                                                    clientContext.ExecuteQuery();
                                                }
                                                catch(Exception ex) { oPrinc = null; }
                                                    
                                            }
                                            if (oPrinc != null)
                                            {
                                                RoleDefinitionBindingCollection collRDBAdmin = new RoleDefinitionBindingCollection(clientContext);
                                                // RoleType.Administrator is the built-in Full
                                                // Control permission level.
                                                collRDBAdmin.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Administrator));
                                                li.RoleAssignments.Add(oPrinc, collRDBAdmin);
                                                clientContext.ExecuteQuery();
                                            }
                                        });
                                    }
                                    catch (Exception ex)
                                    {
                                        // A new logger is created for each failure instead of the
                                        // shared field, so parallel bodies never write to
                                        // objErrorLog. The log entry carries this document's URL
                                        // and its three lists.
                                        eContracts365ErrorLog docErrorLog = new eContracts365ErrorLog();
                                        docErrorLog.LogError(ex, "oAuthManager : UpdateDocumentPermission", TenantID, LogPriority.High.ToString(), ModuleType.oAuthManager.ToString(), LogType.APP.ToString()
                                            , new string[] { "FileURL:" + Doc.DocumentURL, "UserEmailFull:" + Doc.FullControllPermission, "UserEmailContribute :" + Doc.ContributePermission, "UserEmailRead:" + Doc.ReadOnlyPermission }
                                            );
                                    }

                                }
                            }
                            #endregion
                        }
                        finally
                        {
                            // Disposing here frees the per-document context whether the work
                            // succeeded, failed inside, or threw past the inner catch.
                            if (clientContext != null)
                                clientContext.Dispose();
                        }
                    });

                    // A pause follows every batch except the last. With 250 documents, batches
                    // start at offsets 0, 100 and 200; i becomes 100, 200, 300, so there are two
                    // 30-second waits. With no documents, the first empty pass sets i to 100, and
                    // the loop ends without waiting.
                    if (i < Docs.Count())
                    {
                        // Wait blocks the calling thread for the full 30 seconds.
                        System.Threading.Tasks.Task.Delay(30000).Wait();

                    }

                } while (i < Docs.Count());
            }
            catch (Exception ex)
            {
                // Only failures outside the per-document handling reach this catch, such as
                // account lookup, token, context creation or enumeration errors. Batches not yet
                // started are then skipped.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // No input context is attached here, unlike the per-document entries.
                objErrorLog.LogError(ex, "oAuthManager : UpdateDocumentPermission", TenantID, LogPriority.High.ToString(), ModuleType.oAuthManager.ToString(), LogType.APP.ToString()
                    , new string[] { "" }
                    );
                result = "";

            }
            // A full garbage collection is forced before returning, on the success path and the
            // failure path.
            GC.Collect();
            return result;
        }

      
    }
}
