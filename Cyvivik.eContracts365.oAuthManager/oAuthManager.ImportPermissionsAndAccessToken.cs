/*
 * Updates a SharePoint document's list item during import and replaces its permissions, and
 * separately returns an access token for an account. Both methods look up the account by ID,
 * prefer the instance refresh token over the account's stored one, and exchange it, together with
 * the account's host URL, for an access token. The update method loads the item behind the file
 * URL and sets contract, status and link fields. It copies contract values into fields named by
 * the tenant's mapping XML, removes every existing role assignment, then grants Administrator,
 * Contributor and Reader rights from three semicolon-separated lists. Any exception is logged
 * through the shared objErrorLog field, which is created on first use, and the method returns an
 * empty string.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.Azure;
using Microsoft.SharePoint.Client;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web.Configuration;

namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        /// <summary>
        /// Returns FileURL unchanged on success, or when the client context is null or FileURL is
        /// empty. In those last two cases nothing is written. Returns an empty string when any step
        /// throws.
        /// </summary>
        public string UpdateDocumentPermissionAndMetadataForImport(string TenantID, string ContractID, string FileURL, string UserEmailFull, string UserEmailContribute, string UserEmailRead, DocumentEntity docEntity)
        {
            // The result starts as the input URL and is cleared only in the catch block.
            string docURL = FileURL;
            try
            {
                AccountsEntity objAccount = GetAccountDetail(TenantID);
                string hostURL = objAccount.HostURL;

                // A refresh token given to the constructor is used. The account's own token is
                // read only when none was given.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? objAccount.RefreshToken : this.refreshToken;

                Uri webUri = new Uri(hostURL);

                string accessToken = GetAccessTokenWithCredentials(objAccount, refreshToken, webUri);
                // Get the client context

                using (ClientContext ctx = TokenHelper.GetClientContextWithAccessToken(webUri.ToString(), accessToken))
                {
                    if (ctx != null)
                    {
                        Microsoft.SharePoint.Client.File fileObject = null;
                        // Without a file URL there is no item to update, so the context is opened
                        // but left unused.
                        if (!string.IsNullOrEmpty(FileURL))
                        {
                            Web websTemp = ctx.Web;
                            string siteName = string.Empty;
                            // The cloud setting is read first and the web.config app setting is
                            // the fallback. If neither is set, siteName stays empty and every icon
                            // URL below becomes a relative path such as
                            // "/Content/Images/link_green.png".
                            if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                                siteName = CloudConfigurationManager.GetSetting("SiteUrl");
                            else if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                                siteName = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));


                            Uri u = new Uri(FileURL);

                            // AbsolutePath keeps percent-escapes, so it is unescaped first. For
                            // example, "%20" in a "Shared%20Documents" segment becomes a space,
                            // giving the server-relative path GetFileByServerRelativeUrl expects.
                            fileObject = ctx.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(u.AbsolutePath));
                            ctx.Load(fileObject);
                            ctx.ExecuteQuery();

                            // The list item and its parent list are loaded in one round trip. The
                            // field collection is then queried separately, so items holds the
                            // list's fields only after the ExecuteQuery on the next step.
                            var listItem = fileObject.ListItemAllFields;
                            ctx.Load(listItem);

                            List list = listItem.ParentList;
                            ctx.Load(list);
                            ctx.ExecuteQuery();

                            var items = ctx.LoadQuery(list.Fields);
                            ctx.ExecuteQuery();

                            // Stays null when there is no contract. The mapping loop below relies
                            // on that to clear mapped fields instead of copying values.
                            IContractsEntity ctxFinal = null;
                            // An ID of "0" counts as no contract, the same as null or empty. That
                            // case clears ContractId and uses the yellow link icon instead of the
                            // green one.
                            if (!string.IsNullOrEmpty(ContractID) && Convert.ToString(ContractID) != "0")
                            {
                                ctxFinal = GetContractDetailsAll(TenantID, ContractID);
                                listItem["ContractId"] = ContractID;
                                FieldUrlValue fuv = new FieldUrlValue();
                                fuv.Description = "";
                                fuv.Url = siteName + "/Content/Images/link_green.png";
                                listItem["Link"] = fuv;
                            }
                            else
                            {
                                listItem["ContractId"] = "";
                                FieldUrlValue fuv = new FieldUrlValue();
                                fuv.Description = "";
                                fuv.Url = siteName + "/Content/Images/link_yellow.png";
                                listItem["Link"] = fuv;
                            }

                            // The modifier is looked up by docEntity.ModifiedBy. Editor is left
                            // untouched when no user record is found.
                            UsersEntity objUser = GetUserDetails(TenantID, "", "", docEntity.ModifiedBy);
                            if (objUser != null)
                            {
                                string modBy = objUser.O365EmailID;
                                // Only addresses containing "#ext#" get the prefix added. All
                                // other addresses are passed to FromUser as stored.
                                if (modBy.Contains("#ext#"))
                                    modBy = "i:0#.f|membership|" + modBy;
                                var uvModifiedValue = Microsoft.SharePoint.Client.FieldUserValue.FromUser(modBy);
                                listItem["Editor"] = uvModifiedValue;
                            }
                            listItem["DocumentId"] = docEntity.RowKey;
                            listItem["Finalized"] = docEntity.IsFinalized;
                            FieldUrlValue fuvfinal = new FieldUrlValue();
                            fuvfinal.Description = "";

                            // The comparison is exact and case-sensitive, so only the string "Yes"
                            // selects the final icon. "yes", "True" or null all give the draft
                            // icon, and the same holds for IsStandard below.
                            if (docEntity.IsFinalized == "Yes")
                                fuvfinal.Url = siteName + "/Content/Images/Doc_final.png";
                            else
                                fuvfinal.Url = siteName + "/Content/Images/Doc_draft.png";
                            listItem["FinalizedLink"] = fuvfinal;
                            listItem["Standard"] = docEntity.IsStandard;
                            FieldUrlValue fuvstandard = new FieldUrlValue();
                            fuvstandard.Description = "";
                            if (docEntity.IsStandard == "Yes")
                                fuvstandard.Url = siteName + "/Content/Images/Doc_standard.png";
                            else
                                fuvstandard.Url = siteName + "/Content/Images/Doc_nonstandard.png";
                            listItem["StandardLink"] = fuvstandard;
                            listItem["DocumentStatus"] = docEntity.DocumentStatus;

                            listItem["CreationMode"] = docEntity.CreationMode;

                            // The mapping comes from the tenant's document library settings. With
                            // no settings or an empty mapping, the loop is skipped and only the
                            // fixed fields above are written.
                            DocumentLibrarySettingEntity objSettings = GetDocumentSettings(TenantID);
                            string defaultFieldMapping = string.Empty;
                            if (objSettings != null)
                            {
                                defaultFieldMapping = objSettings.DraftLibraryFieldMapping;
                            }
                            if (!string.IsNullOrEmpty(defaultFieldMapping))
                            {
                                // Bare ampersands would make ReadXml throw, so they are escaped
                                // first. For example, "R&D" becomes "R&amp;D".
                                defaultFieldMapping = defaultFieldMapping.Replace("&", "&amp;");
                                StringReader theReader = new StringReader(defaultFieldMapping);
                                DataSet theDataSet = new DataSet();
                                // ReadXml infers the schema from the XML. A mapping such as
                                // <Map><Field name="Amount"/></Map> yields one table whose rows
                                // carry a "name" column, and only the first table is read.
                                theDataSet.ReadXml(theReader);
                                if (theDataSet.Tables.Count > 0)
                                {
                                    DataTable dt = theDataSet.Tables[0];
                                    foreach (DataRow dr in dt.Rows)
                                    {
                                        string fieldName = Convert.ToString(dr["name"]);
                                        // Mapping names that match no field's internal name on
                                        // this list are ignored.
                                        Field field = items.FirstOrDefault(a => a.InternalName == fieldName);
                                        if (field != null)
                                        {
                                            // For a contract, a matched field is written only when
                                            // the contract entity has a property of that name;
                                            // otherwise the field keeps its current value. Without
                                            // a contract, every matched field is set to null.
                                            if (ctxFinal != null)
                                            {
                                                if (ctxFinal.ContainsKey(field.InternalName))
                                                {
                                                    // Doubles are written as numbers. Dates are reduced
                                                    // to their date part and formatted with the current
                                                    // culture's short date pattern, which drops the time
                                                    // of day. Every other property type, and any null
                                                    // double or date, falls through to StringValue.
                                                    if (ctxFinal[field.InternalName].PropertyType == EdmType.Double && ctxFinal[field.InternalName].DoubleValue != null)
                                                    {
                                                        listItem[field.InternalName] = ctxFinal[field.InternalName].DoubleValue;
                                                    }
                                                    else if (ctxFinal[field.InternalName].PropertyType == EdmType.DateTime && ctxFinal[field.InternalName].DateTimeOffsetValue != null)
                                                    {
                                                        listItem[field.InternalName] = ctxFinal[field.InternalName].DateTimeOffsetValue.Value.Date.ToShortDateString();
                                                    }
                                                    else
                                                        listItem[field.InternalName] = ctxFinal[field.InternalName].StringValue;
                                                }
                                            }
                                            else
                                            {
                                                listItem[field.InternalName] = null;
                                            }
                                        }
                                    }
                                }
                            }
                            // All field changes above are sent to the server together in this one
                            // ExecuteQuery.
                            listItem.Update();
                            ctx.ExecuteQuery();

                            // Breaking inheritance with copy set to true gives the item its own
                            // assignments copied from the parent. The loop below then removes all
                            // of them, so only the grants in the lists that follow remain.
                            listItem.BreakRoleInheritance(true, true);
                            ctx.Load(listItem.RoleAssignments);
                            ctx.ExecuteQuery();
                            int delCount = 0;
                            // The first entry of the loaded collection is queued for deletion
                            // until the collection reports no entries. The deletions reach the
                            // server in the ExecuteQuery after the loop.
                            while (listItem.RoleAssignments.Count() > 0)
                            {
                                listItem.RoleAssignments[0].DeleteObject();
                                delCount = delCount + 1;
                            }
                            ctx.ExecuteQuery();

                            #region  Sharepoint User
                            // The lists are separated by ";". Empty and whitespace-only entries,
                            // such as the one left by a trailing semicolon, are skipped.
                            string[] strEmailFull = UserEmailFull.Split(';');
                            // The three lists are applied in the order Full, Contribute, Read.
                            // Because each grant first deletes the principal's existing
                            // assignment, a user named in both Full and Read ends with Reader
                            // rights only.
                            foreach (string emailIDFull in strEmailFull)
                            {
                                if (!string.IsNullOrWhiteSpace(emailIDFull))
                                {
                                    Microsoft.SharePoint.Client.Principal user_full = null;
                                    try
                                    {
                                        // An entry containing a backslash is treated as a domain
                                        // login and gets the "i:0#.w|" prefix; any other entry
                                        // gets the membership prefix. Surrounding spaces are
                                        // trimmed before lookup.
                                        if (emailIDFull.Contains("\\"))
                                            user_full = websTemp.SiteUsers.GetByLoginName("i:0#.w|" + emailIDFull.Trim());
                                        else
                                            user_full = websTemp.SiteUsers.GetByLoginName("i:0#.f|membership|" + emailIDFull.Trim());
                                        ctx.Load(user_full);
                                        ctx.ExecuteQuery();
                                    }
                                    catch
                                    {
                                        user_full = null;
                                    }
                                    // A failed lookup throws on ExecuteQuery and lands here as
                                    // null. EnsureUser then adds the user to the site, using the
                                    // entry as given, untrimmed.
                                    if (user_full == null)
                                    {
                                        user_full = ctx.Web.EnsureUser(emailIDFull);
                                        ctx.Load(user_full);
                                        ctx.ExecuteQuery();
                                    }
                                    // Throws when the user has no assignment on the item yet,
                                    // which is the usual case after clearing. The exception is
                                    // swallowed so the grant still proceeds.
                                    try
                                    {
                                        listItem.RoleAssignments.GetByPrincipal(user_full).DeleteObject();
                                        ctx.ExecuteQuery();
                                    }
                                    catch
                                    {
                                    }
                                    RoleDefinitionBindingCollection collRoleDefinitionBinding_full = new RoleDefinitionBindingCollection(ctx);
                                    // Full access is the site's Administrator role definition,
                                    // bound to this item only.
                                    collRoleDefinitionBinding_full.Add(ctx.Web.RoleDefinitions.GetByType(RoleType.Administrator));
                                    listItem.RoleAssignments.Add(user_full, collRoleDefinitionBinding_full);
                                    ctx.ExecuteQuery();
                                }
                            }
                            // Same lookup, ensure, delete and grant steps as the Full list, with
                            // the Contributor role. A null list string throws here and the whole
                            // method returns an empty string.
                            string[] strEmailContribute = UserEmailContribute.Split(';');
                            foreach (string emailIDFull in strEmailContribute)
                            {
                                if (!string.IsNullOrWhiteSpace(emailIDFull))
                                {
                                    Microsoft.SharePoint.Client.Principal user_contribute = null;
                                    try
                                    {
                                        if (emailIDFull.Contains("\\"))
                                            user_contribute = websTemp.SiteUsers.GetByLoginName("i:0#.w|" + emailIDFull.Trim());
                                        else
                                            user_contribute = websTemp.SiteUsers.GetByLoginName("i:0#.f|membership|" + emailIDFull.Trim());
                                        ctx.Load(user_contribute);
                                        ctx.ExecuteQuery();
                                    }
                                    catch
                                    {
                                        user_contribute = null;
                                    }
                                    if (user_contribute == null)
                                    {
                                        user_contribute = ctx.Web.EnsureUser(emailIDFull);
                                        ctx.Load(user_contribute);
                                        ctx.ExecuteQuery();
                                    }
                                    try
                                    {
                                        listItem.RoleAssignments.GetByPrincipal(user_contribute).DeleteObject();
                                        ctx.ExecuteQuery();
                                    }
                                    catch
                                    {
                                    }
                                    RoleDefinitionBindingCollection collRoleDefinitionBinding_contribute = new RoleDefinitionBindingCollection(ctx);
                                    collRoleDefinitionBinding_contribute.Add(ctx.Web.RoleDefinitions.GetByType(RoleType.Contributor));
                                    listItem.RoleAssignments.Add(user_contribute, collRoleDefinitionBinding_contribute);
                                    ctx.ExecuteQuery();
                                }
                            }
                            // Last pass, with the Reader role. Its grants replace any Full or
                            // Contribute grant made above for the same user.
                            string[] strEmailRead = UserEmailRead.Split(';');
                            foreach (string emailIDRead in strEmailRead)
                            {
                                if (!string.IsNullOrWhiteSpace(emailIDRead))
                                {
                                    Microsoft.SharePoint.Client.Principal user_read = null;
                                    try
                                    {
                                        if (emailIDRead.Contains("\\"))
                                            user_read = websTemp.SiteUsers.GetByLoginName("i:0#.w|" + emailIDRead.Trim());
                                        else
                                            user_read = websTemp.SiteUsers.GetByLoginName("i:0#.f|membership|" + emailIDRead.Trim());
                                        ctx.Load(user_read);
                                        ctx.ExecuteQuery();
                                    }
                                    catch
                                    {
                                        user_read = null;
                                    }
                                    if (user_read == null)
                                    {
                                        user_read = ctx.Web.EnsureUser(emailIDRead);
                                        ctx.Load(user_read);
                                        ctx.ExecuteQuery();
                                    }
                                    try
                                    {
                                        listItem.RoleAssignments.GetByPrincipal(user_read).DeleteObject();
                                        ctx.ExecuteQuery();
                                    }
                                    catch
                                    {
                                    }
                                    RoleDefinitionBindingCollection collRoleDefinitionBinding_read = new RoleDefinitionBindingCollection(ctx);
                                    collRoleDefinitionBinding_read.Add(ctx.Web.RoleDefinitions.GetByType(RoleType.Reader));
                                    listItem.RoleAssignments.Add(user_read, collRoleDefinitionBinding_read);
                                    ctx.ExecuteQuery();
                                }
                            }
                            #endregion
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // The error log is a shared field created on first use. Both methods reuse the
                // same instance once it exists.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : UpdateDocumentPermissionAndMetadata", TenantID, LogPriority.ERROR.ToString(), ModuleType.DOCUMENT.ToString(), LogType.EXCEPTION.ToString(), ContractID, FileURL, UserEmailFull, UserEmailContribute, UserEmailRead);
                // An empty result tells the caller the update failed, even if some fields or
                // permissions had already been written.
                docURL = "";
            }
            return docURL;
        }

        /// <summary>
        /// Returns an empty string when the account lookup, URI parsing or token exchange throws;
        /// the exception is logged first.
        /// </summary>
        public string GetAccessToken(string accountID)
        {
            string accessToken = "";
            try
            {
                AccountsEntity objAccount = GetAccountDetail(accountID);
                string hostURL = objAccount.HostURL;

                // Same rule as above: a refresh token given to the constructor takes priority over
                // the account's stored token.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? objAccount.RefreshToken : this.refreshToken;

                Uri webUri = new Uri(hostURL);

                accessToken = GetAccessTokenWithCredentials(objAccount, refreshToken, webUri);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logged under the SharePoint app module, unlike the document module used by the
                // update method.
                objErrorLog.LogError(ex, "oAuthManager : GetAccessToken", accountID, LogPriority.ERROR.ToString(), ModuleType.SHAREPOINTAPP.ToString(), LogType.EXCEPTION.ToString());
            }
            return accessToken;
        }
    }
}
