/*
 * Grants SharePoint item permissions on documents addressed by URL, for one tenant at a time,
 * using that account's app credentials and an access token obtained from a refresh token. One path
 * takes many document URLs and many emails, works through the URLs in pages of 100 with up to 40
 * parallel workers, and tries to give every email Full Control on each item while keeping the
 * item's copied permissions. The other path handles a single file: it writes contract metadata
 * through a per-tenant XML field mapping, removes every permission on the item, and then grants
 * Full Control, Contribute and Read to three semicolon-separated login lists, in that order. Both
 * paths send failures only to the shared error log and return an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Microsoft.Azure;
using Newtonsoft.Json;
using System.Net.Http;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Microsoft.SharePoint.Client;
using System.Security;
using System.IO;
using Microsoft.SharePoint.Client.WebParts;
using Microsoft.IdentityModel;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http.Headers;
using System.Data;
using System.Net.Mail;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Configuration;
using System.Xml;
using Microsoft.SharePoint.Client.Taxonomy;
using System.Web;
using Microsoft.WindowsAzure;

namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        /// <summary>
        /// Returns an empty string in every outcome, so callers cannot learn what succeeded. Errors
        /// inside a document's work are swallowed, so one bad URL or user does not stop the others.
        /// An exception outside that work, such as a failing account lookup or token request, is
        /// logged instead.
        /// </summary>
        public string UpdateUntaggedDocumentPermission(string TenantID, string[] DocumentURL, string[] UserName)
        {
            string strResult = string.Empty;
            // Offset into DocumentURL for the next page. It is advanced by 100 before that page is
            // processed, so the loop test after the page already sees the next offset.
            int Skip = 0;
            try
            {
                AccountsEntity objAccount = GetAccountDetail(TenantID);
                string HostURL = objAccount.HostURL;
                // The account's refresh token is held for this call only, so later calls on
                // this instance for another tenant use that tenant's token.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? objAccount.RefreshToken : this.refreshToken;

                // These are static TokenHelper settings. They hold for every caller in the process
                // until another account's values overwrite them, and the token request below reads
                // them.
                TokenHelper.ClientId = objAccount.ClientID;
                TokenHelper.ClientSecret = objAccount.ClientSecret;

                Uri sharePointSiteUrl = new Uri(HostURL);
                // One access token is fetched before paging and reused by every worker and every
                // page, including pages that run after the 30 second waits.
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority,
                                                                TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl)).AccessToken;

                // Paging trace for 250 URLs: pages hold 100, 100 and 50 items, and Skip becomes
                // 100, 200, then 300. The wait runs after the first two pages only, and the loop
                // ends when Skip reaches 300. An empty array runs one empty page and exits. A null
                // array throws at Skip and goes to the logged catch.
                do
                {
                    string[] Page = DocumentURL.Skip(Skip).Take(100).ToArray();
                    Skip = Skip + 100;
                    // Each worker builds its own ClientContext for its document, so no client
                    // context is shared between threads. At most 40 documents of a page are in
                    // flight at once.
                    Parallel.ForEach((string[])Page, new ParallelOptions { MaxDegreeOfParallelism = 40 }, (string Doc) =>
                    {
                        using (ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                        {
                            if (clientContext != null)
                            {
                                Microsoft.SharePoint.Client.File oFile = null;
                                // Empty entries are skipped without error.
                                if (!string.IsNullOrEmpty(Doc))
                                {
                                    Web oWeb = clientContext.Web;
                                    string SiteURL = string.Empty;
                                    if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                                        SiteURL = CloudConfigurationManager.GetSetting("SiteUrl");
                                    else if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                                        SiteURL = Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));

                                    try
                                    {
                                        Uri uriDocPath = new Uri(Doc);
                                        // Only the path part of the URL is used, unescaped, as the
                                        // server-relative address; the host is ignored. For
                                        // example, %20 in the path becomes a space before the
                                        // lookup.
                                        oFile = clientContext.Web.GetFileByServerRelativeUrl(System.Uri.UnescapeDataString(uriDocPath.AbsolutePath));
                                        clientContext.Load(oFile);
                                        clientContext.ExecuteQuery();
                                        ListItem li = oFile.ListItemAllFields;
                                        // HasUniqueRoleAssignments is loaded so that an item that
                                        // still inherits has its inheritance broken, with the
                                        // parent's assignments copied, before any assignment is added.
                                        clientContext.Load(li, k => k.HasUniqueRoleAssignments, k => k.RoleAssignments);
                                        clientContext.ExecuteQuery();
                                        if (!li.HasUniqueRoleAssignments)
                                        {
                                            li.BreakRoleInheritance(true, false);
                                            clientContext.ExecuteQuery();
                                        }
                                        Principal oPrinc = null;
                                        // Update Draft Document Permission For Each User
                                        UserName.ToList().ForEach((email) =>
                                        {
                                            try
                                            {
                                                // The email is put into the claims login form for
                                                // cloud accounts. A user never added to the site
                                                // makes this query throw, and the catch turns that
                                                // into null.
                                                oPrinc = oWeb.SiteUsers.GetByLoginName("i:0#.f|membership|" + email);
                                                clientContext.Load(oPrinc);
                                                clientContext.ExecuteQuery();
                                            }
                                            catch
                                            {
                                                oPrinc = null;
                                            }
                                            // If User Doesn't Exists then Ensure the User and Again Check the User Exists
                                            if (oPrinc == null)
                                            {
                                                try
                                                {
                                                    // EnsureUser adds the login to the site when it can
                                                    // be resolved, so the grant below can still go
                                                    // ahead.
                                                    oPrinc = clientContext.Web.EnsureUser(email);
                                                    clientContext.Load(oPrinc);
                                                    clientContext.ExecuteQuery();
                                                }
                                                catch
                                                {

                                                    oPrinc = null;
                                                }
                                            }

                                            // If User Exists Remove File Permission and Add Full Control to User
                                            if (oPrinc != null)
                                            {
                                                try
                                                {
                                                    // Any existing assignment for the user is removed
                                                    // first, so the user ends with only Full Control on
                                                    // the item rather than Full Control on top of an
                                                    // older role. The call throws when the user has no
                                                    // assignment, and that is ignored.
                                                    li.RoleAssignments.GetByPrincipal(oPrinc).DeleteObject();
                                                    clientContext.ExecuteQuery();
                                                }
                                                catch
                                                {
                                                }
                                                try
                                                {
                                                    RoleDefinitionBindingCollection spcoll = new RoleDefinitionBindingCollection(clientContext);
                                                    // RoleType.Administrator is the Full Control role
                                                    // definition.
                                                    spcoll.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Administrator));
                                                    li.RoleAssignments.Add(oPrinc, spcoll);
                                                    clientContext.ExecuteQuery();
                                                }
                                                catch
                                                {

                                                }
                                            }

                                        });
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    });
                    // The 30 second pause sits between pages and is skipped after the last one.
                    if (Skip < DocumentURL.Count())
                    {
                        Task.Delay(30000).Wait();
                    }
                } while (Skip < DocumentURL.Count());

            }
            catch (Exception ex)
            {
                // The error logger is an instance field created on first use and then kept for
                // later calls.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : UpdateUntaggedDocumentPermission", TenantID,
                                     LogPriority.Medium.ToString(), ModuleType.Base.ToString(), LogType.ErrorExceptionOccured.ToString(), new String[] { "" });
                strResult = "";
            }
            GC.Collect();
            return strResult;
        }

        /// <summary>
        /// Runs its steps in a fixed order on one client context: file lookup, metadata, clearing
        /// permissions, then the Full, Contribute and Read lists. The result is always an empty
        /// string. Failures outside the inner try blocks end the method at that step and are logged
        /// with all inputs. For example, a null UserEmailFull throws only after every assignment
        /// has been removed, which leaves the item with no grants.
        /// </summary>
        public string UpdateDocumentPermissionAndMetadata(string TenantID, string ContractID, string FileURL, string UserEmailFull, string UserEmailContribute, string UserEmailRead)
        {
            string strResult = string.Empty;
            try
            {
                AccountsEntity objAccount = GetAccountDetail(TenantID);
                string HostURL = objAccount.HostURL;
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? objAccount.RefreshToken : this.refreshToken;

                TokenHelper.ClientId = objAccount.ClientID;
                TokenHelper.ClientSecret = objAccount.ClientSecret;

                Uri sharePointSiteUrl = new Uri(HostURL);
                string accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, sharePointSiteUrl.Authority,
                                                                TokenHelper.GetRealmFromTargetUrl(sharePointSiteUrl)).AccessToken;

                using (ClientContext clientContext = TokenHelper.GetClientContextWithAccessToken(sharePointSiteUrl.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        Microsoft.SharePoint.Client.File oFile = null;
                        if (!string.IsNullOrEmpty(FileURL))
                        {
                            Web oWeb = clientContext.Web;
                            string SiteURL = string.Empty;
                            // The cloud setting "SiteUrl" wins over web.config appSettings. If
                            // both are empty, SiteURL is empty and the link becomes the relative
                            // "/Content/Images/link_green.png".
                            if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                                SiteURL = CloudConfigurationManager.GetSetting("SiteUrl");
                            else if (!string.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                                SiteURL = Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));

                            Uri uriDocPath = new Uri(FileURL);
                            // Same path-only lookup as in the bulk method. The URL's host is
                            // ignored and its path is unescaped.
                            oFile = clientContext.Web.GetFileByServerRelativeUrl(System.Uri.UnescapeDataString(uriDocPath.AbsolutePath));
                            clientContext.Load(oFile);
                            clientContext.ExecuteQuery();
                            ListItem li = oFile.ListItemAllFields;
                            clientContext.Load(li);
                            List list = li.ParentList;
                            clientContext.Load(list);
                            clientContext.ExecuteQuery();
                            // LoadQuery returns a separate sequence that the following
                            // ExecuteQuery fills. The mapping below searches it by InternalName,
                            // so it must be filled first.
                            IEnumerable<Field> fields = clientContext.LoadQuery(list.Fields);
                            clientContext.ExecuteQuery();
                            #region Update Draft Document Meta Data

                            IContractsEntity con = null;
                            // A ContractID of "0" is treated the same as a missing one.
                            if (!string.IsNullOrEmpty(ContractID) && Convert.ToString(ContractID) != "0")
                            {

                                // If this returns null, con stays null and every mapped field is
                                // cleared below, the same as when there is no contract.
                                con = GetContractDetailsAll(TenantID, ContractID);
                                // Field values set on li are saved by the item update call made
                                // after the field mapping, with the ExecuteQuery calls below.
                                li["ContractId"] = ContractID;
                                FieldUrlValue value = new FieldUrlValue();
                                value.Description = "";
                                // The green image marks a document tied to a contract. The else
                                // branch uses the yellow image and a blank ContractId.
                                value.Url = SiteURL + "/Content/Images/link_green.png";
                                li["Link"] = value;

                            }
                            else
                            {
                                li["ContractId"] = "";
                                FieldUrlValue value = new FieldUrlValue();
                                value.Description = "";
                                value.Url = SiteURL + "/Content/Images/link_yellow.png";
                                li["Link"] = value;
                            }

                            // With no settings or an empty mapping, no mapped field is touched,
                            // but ContractId and Link are still saved.
                            DocumentLibrarySettingEntity drLib = GetDocumentSettings(TenantID);
                            string fieldMapping = string.Empty;
                            if (drLib != null)
                            {
                                fieldMapping = drLib.DraftLibraryFieldMapping;
                            }

                            if (!string.IsNullOrEmpty(fieldMapping))
                            {
                                // Bare '&' would make ReadXml reject the mapping, so each one is
                                // escaped. Text that already holds "&amp;" becomes "&amp;amp;".
                                fieldMapping = fieldMapping.Replace("&", "&amp;");
                                // Example mapping: <Fields><Field name="Title"/><Field
                                // name="Amount"/></Fields>. ReadXml infers a table for Field with
                                // a "name" column, so Tables[0] has two rows. Names that match no
                                // list field are skipped at the null check below.
                                StringReader s = new StringReader(fieldMapping);
                                DataSet oDs = new DataSet();
                                // The reader rejects any DTD and resolves no external references.
                                oDs.ReadXml(XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
                                if (oDs.Tables.Count > 0)
                                {
                                    DataTable oDt = oDs.Tables[0];
                                    foreach (DataRow oDr in oDt.Rows)
                                    {
                                        // If the first table has no "name" column, this indexer
                                        // throws. That ends the method through the logged catch
                                        // before any permission changes.
                                        string fieldName = Convert.ToString(oDr["name"]);
                                        Field field1 = fields.FirstOrDefault(a => a.InternalName == fieldName);
                                        if (field1 != null)
                                        {
                                            if (con != null)
                                            {
                                                // A contract without this property leaves the
                                                // field's current value unchanged.
                                                if (con.ContainsKey(field1.InternalName))
                                                {
                                                    if (con[field1.InternalName].PropertyType == Microsoft.WindowsAzure.Storage.Table.EdmType.Double
                                                        && con[field1.InternalName].DoubleValue != null)
                                                    {
                                                        // A Double property such as 1500.5 is written as a
                                                        // number, not as text.
                                                        li[field1.InternalName] = con[field1.InternalName].DoubleValue;
                                                    }
                                                    else if (con[field1.InternalName].PropertyType == Microsoft.WindowsAzure.Storage.Table.EdmType.DateTime
                                                        && con[field1.InternalName].DateTimeOffsetValue != null)
                                                    {
                                                        // Only the date part is kept, written as text in the
                                                        // current culture's short date format.
                                                        li[field1.InternalName] = con[field1.InternalName].DateTimeOffsetValue.Value.Date.ToShortDateString();
                                                    }
                                                    else
                                                        li[field1.InternalName] = con[field1.InternalName].StringValue;
                                                }
                                            }
                                            else
                                            {
                                                // With no contract record, each mapped field is
                                                // cleared.
                                                li[field1.InternalName] = null;
                                            }
                                        }
                                    }
                                }
                            }

                            #endregion Update Draft Document Meta Data

                            // The update is only queued here. It goes to the server together with
                            // BreakRoleInheritance in the ExecuteQuery at 296.
                            li.Update();

                            // The parent's assignments are copied, but the loop below deletes
                            // every assignment anyway. In the end only users granted afterwards
                            // have access to the item.
                            li.BreakRoleInheritance(true, true);
                            clientContext.Load(li.RoleAssignments);
                            clientContext.ExecuteQuery();
                            int cnt = 0;
                            // The loop relies on each DeleteObject also dropping the item from the
                            // loaded collection, so index 0 moves on to the next assignment. The
                            // deletes are queued and sent in the single ExecuteQuery that follows.
                            while (li.RoleAssignments.Count() > 0)
                            {
                                li.RoleAssignments[0].DeleteObject();
                                cnt++;
                            }
                            clientContext.ExecuteQuery();

                            // Add Full Control to people 
                            string[] full = UserEmailFull.Split(';');
                            foreach (string userLogin in full)
                            {
                                if (!string.IsNullOrWhiteSpace(userLogin))
                                {
                                    Principal oPrincCon = null;
                                    try
                                    {
                                        if (userLogin.Contains("\\"))
                                            oPrincCon = oWeb.SiteUsers.GetByLoginName("i:0#.w|" + userLogin.Trim());
                                        else
                                            oPrincCon = oWeb.SiteUsers.GetByLoginName("i:0#.f|membership|" + userLogin.Trim());
                                        clientContext.Load(oPrincCon);
                                        clientContext.ExecuteQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                        oPrincCon = null;
                                    }
                                    // If User Doesn't Exists then Ensure the User and Again Check the User Exists
                                    if (oPrincCon == null)
                                        oPrincCon = EnsureUserOrNull(clientContext, userLogin);
                                    if (oPrincCon == null)
                                        continue;

                                    // Remove File Permission and Add Full Control to User
                                    try
                                    {
                                        // Removing the prior assignment makes the new role replace
                                        // it. Because the lists run Full, Contribute, then Read, a
                                        // login listed in both Full and Read ends with Read only.
                                        li.RoleAssignments.GetByPrincipal(oPrincCon).DeleteObject();
                                        clientContext.ExecuteQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                    }
                                    RoleDefinitionBindingCollection spcoll = new RoleDefinitionBindingCollection(clientContext);
                                    spcoll.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Administrator));
                                    // This add is outside any inner try. A failure ends the whole
                                    // method through the logged catch, and the remaining logins in
                                    // this and the later lists get nothing.
                                    li.RoleAssignments.Add(oPrincCon, spcoll);
                                    clientContext.ExecuteQuery();

                                }

                            }

                            // Add Contribute Control to people 
                            string[] contribute = UserEmailContribute.Split(';');
                            foreach (string userLogin in contribute)
                            {
                                if (!string.IsNullOrWhiteSpace(userLogin))
                                {
                                    Principal CoOwner = null;
                                    try
                                    {
                                        if (userLogin.Contains("\\"))
                                            CoOwner = oWeb.SiteUsers.GetByLoginName("i:0#.w|" + userLogin.Trim());
                                        else
                                            CoOwner = oWeb.SiteUsers.GetByLoginName("i:0#.f|membership|" + userLogin.Trim());
                                        clientContext.Load(CoOwner);
                                        clientContext.ExecuteQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                        CoOwner = null;
                                    }
                                    // If User Doesn't Exists then Ensure the User and Again Check the User Exists
                                    if (CoOwner == null)
                                        CoOwner = EnsureUserOrNull(clientContext, userLogin);
                                    if (CoOwner == null)
                                        continue;

                                    // Remove File Permission and Add Contribute to User
                                    try
                                    {
                                        li.RoleAssignments.GetByPrincipal(CoOwner).DeleteObject();
                                        clientContext.ExecuteQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                    }
                                    RoleDefinitionBindingCollection spcoll = new RoleDefinitionBindingCollection(clientContext);
                                    // RoleType.Contributor gives the Contribute permission level.
                                    // The same replace-then-add order applies as in the Full
                                    // Control loop.
                                    spcoll.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Contributor));
                                    li.RoleAssignments.Add(CoOwner, spcoll);
                                    clientContext.ExecuteQuery();
                                }

                            }

                            // Add Read Control to people 
                            string[] read = UserEmailRead.Split(';');
                            foreach (string userLogin in read)
                            {
                                if (!string.IsNullOrWhiteSpace(userLogin))
                                {
                                    Principal ReadOnly = null;

                                    try
                                    {
                                        if (userLogin.Contains("\\"))
                                            ReadOnly = oWeb.SiteUsers.GetByLoginName("i:0#.w|" + userLogin.Trim());
                                        else
                                            ReadOnly = oWeb.SiteUsers.GetByLoginName("i:0#.f|membership|" + userLogin.Trim());
                                        clientContext.Load(ReadOnly);
                                        clientContext.ExecuteQuery();
                                    }
                                    catch (Exception)
                                    {
                                        ReadOnly = null;
                                    }


                                    // If User Doesn't Exists then Ensure the User and Again Check the User Exists
                                    if (ReadOnly == null)
                                        ReadOnly = EnsureUserOrNull(clientContext, userLogin);
                                    if (ReadOnly == null)
                                        continue;

                                    // Remove File Permission and Add Read to User
                                    try
                                    {
                                        li.RoleAssignments.GetByPrincipal(ReadOnly).DeleteObject();
                                        clientContext.ExecuteQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                    }
                                    RoleDefinitionBindingCollection spcoll = new RoleDefinitionBindingCollection(clientContext);
                                    // RoleType.Reader gives read-only access. As the last list
                                    // processed, it decides the final role of any login that also
                                    // appears in an earlier list.
                                    spcoll.Add(clientContext.Web.RoleDefinitions.GetByType(RoleType.Reader));
                                    li.RoleAssignments.Add(ReadOnly, spcoll);
                                    clientContext.ExecuteQuery();
                                }

                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Same lazily created logger as the bulk method. The logged inputs let the failing
                // file and login lists be identified.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : UpdateDocumentPermissionAndMetadata", TenantID,
                                     LogPriority.Medium.ToString(), ModuleType.Base.ToString(), LogType.ErrorExceptionOccured.ToString(), new String[] { ContractID, FileURL, UserEmailFull, UserEmailContribute, UserEmailRead });
                strResult = "";
            }
            return strResult;
        }

        /// <summary>
        /// Ensures the user on the site. A login that EnsureUser cannot resolve gives null, so the
        /// caller skips it and the remaining users still receive their permissions.
        /// </summary>
        private static Principal EnsureUserOrNull(ClientContext clientContext, string userLogin)
        {
            try
            {
                // EnsureUser receives the login as passed in, including any surrounding spaces.
                Principal user = clientContext.Web.EnsureUser(userLogin);
                clientContext.Load(user);
                clientContext.ExecuteQuery();
                return user;
            }
            catch (Exception)
            {
                return null;
            }
        }

    }
}
