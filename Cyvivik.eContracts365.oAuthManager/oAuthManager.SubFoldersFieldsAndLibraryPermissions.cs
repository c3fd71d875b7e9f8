/*
 * Builds folder-tree text for a SharePoint folder, creates or removes text columns on a document
 * library, reads a contract ID from a list item, and grants users roles on named libraries. The
 * tree builders recurse through subfolders with one ExecuteQuery per folder and pass names and
 * URLs through EscapeTreeText. Each public method first loads an account record, sets
 * TokenHelper's static ClientId and ClientSecret, trades a refresh token for an access token and
 * opens a ClientContext on the account's host URL. Failures are logged through the shared
 * objErrorLog field, which is created on first use, and the method returns its default result
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.SharePoint.Client;

namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        /// <summary>
        /// Recursively emits the subfolders of folderURL as comma-separated objects with
        /// single-quoted keys and no enclosing brackets. For a library with subfolders A (holding
        /// B) and C it yields {'Folder': 'A','FolderURL': '.../A','childrenData': [{'Folder':
        /// 'B',...,'childrenData': []}]},{'Folder': 'C',...,'childrenData': []}; a folder with no
        /// subfolders yields an empty string, and a null context also yields empty.
        /// </summary>
        private string GetSubFolderStructure(ClientContext clientContext, string folderURL)
        {
            string tempData = string.Empty;
            try
            {
                if (clientContext != null)
                {
                    // Each call makes its own round trip, so a tree of N folders costs one query
                    // for the root plus one per visited subfolder.
                    FolderCollection folderCollection = clientContext.Web.GetFolderByServerRelativeUrl(folderURL).Folders;
                    clientContext.Load(folderCollection);
                    clientContext.ExecuteQuery();
                    int counter = 0;
                    foreach (var validFolder in folderCollection)
                    {
                        // Skipped by name at every depth, so any folder called Forms, along with
                        // everything beneath it, is left out of the tree.
                        if (validFolder.Name != "Forms")
                        {
                           

                            // counter only moves from 0 to 1 and acts as a flag: the first emitted
                            // object has no leading comma and every later one does. A skipped
                            // Forms folder never sets it, so no stray comma appears.
                            if (counter == 0)
                            {
                                // Names and URLs have quotes and backslashes escaped before
                                // they are concatenated into the generated text.
                                tempData += "{'Folder': '" + EscapeTreeText(validFolder.Name) + "','FolderURL': '" + EscapeTreeText(validFolder.ServerRelativeUrl) + "',";
                                counter++;
                            }
                            else
                            {
                                tempData += ",{'Folder': '" + EscapeTreeText(validFolder.Name) + "','FolderURL': '" + EscapeTreeText(validFolder.ServerRelativeUrl) + "',";
                            }

                            // The child list is opened here and closed after the recursive call,
                            // so an empty child result still gives a well-formed empty list.
                            tempData += "'childrenData': [";

                            //do nested folder level tree
                            string childrenFolder = GetSubFolderStructure(clientContext, folderURL + "/" + validFolder.Name);

                            // If the recursive call fails, it logs the error and returns the text
                            // it has built, which is empty when its own query failed, so that
                            // folder shows an empty children list.
                            tempData = tempData + childrenFolder + "]}";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error log is created lazily because objErrorLog is shared across this
                // class's methods and may not exist yet.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "oAuthManager : GetSubFolderStructure", "", LogPriority.Error.ToString(), ModuleType.Dashboard.ToString(), LogType.Application.ToString(), new string[] { folderURL });
            }

            return tempData;
        }

        /// <summary>
        /// Same recursion and comma handling as GetSubFolderStructure, but the keys are name, id
        /// and children, and id carries the folder's server-relative URL, e.g. {'name': 'A','id':
        /// '/sites/s/Lib/A','children': []}.
        /// </summary>
        private string GetSubFolderStructureJqTree(ClientContext clientContext, string folderURL)
        {
            string tempData = string.Empty;
            try
            {
                if (clientContext != null)
                {
                    FolderCollection folderCollection = clientContext.Web.GetFolderByServerRelativeUrl(folderURL).Folders;
                    clientContext.Load(folderCollection);
                    clientContext.ExecuteQuery();
                    int counter = 0;
                    foreach (var validFolder in folderCollection)
                    {
                        // As in the other tree builder, Forms folders are dropped at every level.
                        if (validFolder.Name != "Forms")
                        {


                            if (counter == 0)
                            {
                                tempData += "{'name': '" + EscapeTreeText(validFolder.Name) + "','id': '" + EscapeTreeText(validFolder.ServerRelativeUrl) + "',";
                                counter++;
                            }
                            else
                            {
                                tempData += ",{'name': '" + EscapeTreeText(validFolder.Name) + "','id': '" + EscapeTreeText(validFolder.ServerRelativeUrl) + "',";
                            }

                            tempData += "'children': [";

                            //do nested folder level tree
                            string childrenFolder = GetSubFolderStructureJqTree(clientContext, folderURL + "/" + validFolder.Name);

                            // The child text is placed between the brackets opened above, so
                            // nesting depth in the output matches folder depth.
                            tempData = tempData + childrenFolder + "]}";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Only the starting folder URL of the failing call is recorded, so a nested
                // failure logs the deeper path.
                objErrorLog.LogError(ex, "oAuthManager : GetSubFolderStructureJqTree", "", LogPriority.Error.ToString(), ModuleType.Dashboard.ToString(), LogType.Application.ToString(), new string[] { folderURL });
            }

            return tempData;
        }

        /// <summary>
        /// Makes text safe inside the single-quoted values of the tree output. Backslashes are
        /// doubled first, so the backslashes added before quotes aren't doubled again; for example
        /// O'Brien\x becomes O\'Brien\\x. Null becomes an empty string.
        /// </summary>
        private static string EscapeTreeText(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
        /// <summary>
        /// Ensures that every column listed in the account's draft-library field mapping exists as
        /// a Text field on the library, then deletes the fields whose internal names appear in the
        /// semicolon-separated RemovedFields. Nothing happens if no library matches the name, and
        /// any exception stops processing but keeps the changes already committed.
        /// </summary>
        public void CreateField(string accountID, string libraryName, string RemovedFields)
        {
            try
            {
                AccountsEntity account = GetAccountDetail(accountID);
                string strHostWeb = account.HostURL;

                // A refresh token given to the constructor takes precedence over the account's
                // stored one.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? account.RefreshToken : this.refreshToken;
                // These are static settings, so they hold the values of the account handled most
                // recently and must be set before the token request below.
                TokenHelper.ClientId = account.ClientID;
                TokenHelper.ClientSecret = account.ClientSecret;
                Uri siteURI = new Uri(strHostWeb);
                // The refresh token is exchanged for an access token scoped to the host's
                // authority, with the realm read from the target site.
                string accessToken = TokenHelper
                  .GetAccessToken(refreshToken
                  , TokenHelper.SharePointPrincipal
                  , siteURI.Authority
                  , TokenHelper.GetRealmFromTargetUrl(siteURI))
                  .AccessToken;
                using (var clientContext = TokenHelper
                  .GetClientContextWithAccessToken(siteURI.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        // The library is found by EntityTypeName, in which spaces are encoded; for
                        // example Draft Contracts is compared as Draft_x0020_Contracts.
                        String strLib = libraryName.Replace(" ", "_x0020_");
                        Web web = clientContext.Web;

                        ListCollection collList = web.Lists;
                        IEnumerable<List> resultLib = clientContext.LoadQuery(collList.Where(list => list.EntityTypeName == strLib));
                        clientContext.ExecuteQuery();
                        // Only the first list with a matching entity type name is used; if none
                        // matches, both the column additions and the removals are skipped.
                        List docLibrary = resultLib.FirstOrDefault();
                        if (docLibrary != null)
                        {
                            FieldCollection fields = docLibrary.Fields;
                            clientContext.Load(fields);
                            clientContext.ExecuteQuery();

                            DocumentLibrarySettingEntity objDocSetting = GetDocumentSettings(accountID);

                            
                                if (objDocSetting != null)
                                {
                                    string strDocumentLibrarySetting = string.Empty;

                                    // The mapping is XML whose first table must have name,
                                    // displayname and description columns; if a column is missing,
                                    // the row lookup throws and the outer catch logs it.
                                    strDocumentLibrarySetting = objDocSetting.DraftLibraryFieldMapping;

                                    if (!string.IsNullOrEmpty(strDocumentLibrarySetting))
                                    {

                                        // Bare ampersands are escaped so the mapping text parses
                                        // as XML; an already-escaped "&amp;" would become
                                        // "&amp;amp;".
                                        strDocumentLibrarySetting = strDocumentLibrarySetting.Replace("&", "&amp;");

                                        StringReader theReader = new StringReader(strDocumentLibrarySetting);
                                        DataSet theDataSet = new DataSet();


                                        // ReadXml infers the schema from the text itself, so the
                                        // element names decide which table and columns exist.
                                        theDataSet.ReadXml(theReader);
                                        if (theDataSet.Tables.Count > 0)
                                        {
                                            DataTable tablePropertyMapping = theDataSet.Tables[0];

                                            foreach (DataRow row in tablePropertyMapping.Rows)
                                            {
                                                string fieldName = Convert.ToString(row["name"]);
                                                string strdisplayName = Convert.ToString(row["displayname"]);
                                                // SecurityElement.Escape turns quotes and angle
                                                // brackets into entities, so values can't break out
                                                // of the single-quoted attributes in the field XML
                                                // built below.
                                                strdisplayName = SecurityElement.Escape(strdisplayName);
                                                string strdescription = Convert.ToString(row["description"]);

                                                // The lookup is by internal name against the locally
                                                // loaded collection, so a mapped column that already
                                                // exists is left untouched, even if its display name
                                                // or description differ.
                                                Field fileNames = fields.FirstOrDefault(field => field.InternalName == fieldName);

                                                if (fileNames == null)
                                                {
                                                    // The field is added to the default view, and Name
                                                    // is passed as an internal-name hint. The form flags
                                                    // make it appear on the display form only, not on
                                                    // the new or edit forms.
                                                    Field contractId = docLibrary.Fields.AddFieldAsXml
                                                        ("<Field Type='Text' Name='" + SecurityElement.Escape(fieldName) + "' DisplayName='" + strdisplayName + "' Description='" + SecurityElement.Escape(strdescription) + "' ShowInDisplayForm='TRUE' ShowInEditForm='FALSE' ShowInNewForm='FALSE' />",
                                                            true, AddFieldOptions.AddFieldInternalNameHint);

                                                    // Reloading after each add commits it and refreshes
                                                    // the collection, so a name repeated in the mapping
                                                    // is found on its second row and not added twice.
                                                    fields = docLibrary.Fields;
                                                    clientContext.Load(fields);
                                                    clientContext.ExecuteQuery();

                                                }
                                            }
                                        }
                                    }
                                }
                            


                            // Removal runs even when there is no mapping setting. A name that is
                            // both mapped and listed here is first added and then deleted.
                            if (!string.IsNullOrEmpty(RemovedFields))
                            {
                                // Empty segments from doubled or trailing separators, such as the
                                // one in "ColA;;ColB;", are skipped by the check below.
                                string[] strRemovedCols = RemovedFields.Split(';');
                                foreach (string strField in strRemovedCols)
                                {
                                    if (!string.IsNullOrEmpty(strField))
                                    {
                                        IEnumerable<Field> result = clientContext.LoadQuery(docLibrary.Fields.Where(list => list.InternalName == strField));
                                        // Each removal name costs one query for the lookup and one
                                        // for the delete. The delete query also runs when no field
                                        // matched and has nothing to commit.
                                        clientContext.ExecuteQuery();
                                        Field contractId = result.FirstOrDefault();
                                        if (contractId != null)
                                        {
                                            contractId.DeleteObject();
                                        }

                                        clientContext.ExecuteQuery();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "oAuthManager : CreateField", accountID, LogPriority.Error.ToString(), ModuleType.Dashboard.ToString(), LogType.Application.ToString(), new string[] { libraryName, RemovedFields });

            }
        }

        /// <summary>
        /// Looks up the account by site URL and reads the ContractId of the given item in the list
        /// identified by a GUID string. For a document it returns PartitionKey~ApiKey~ContractId,
        /// e.g. P1~K9~42. It returns an empty string for a folder, or when anything fails,
        /// including a list ID that isn't a valid GUID.
        /// </summary>
        public string GetContractIDFromOffice365(string siteURL, string strListID, string strItemID)
        {
            string tempdata = string.Empty;
            try
            {

                AccountsEntity account = GetAccountByHostURL(siteURL);
                string strHostWeb = account.HostURL;
                // A refresh token held by this instance wins over the one stored on the account,
                // as in the other methods.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? account.RefreshToken : this.refreshToken;
                TokenHelper.ClientId = account.ClientID;
                TokenHelper.ClientSecret = account.ClientSecret;
                Uri siteURI = new Uri(strHostWeb);
                string accessToken = TokenHelper
                  .GetAccessToken(refreshToken
                  , TokenHelper.SharePointPrincipal
                  , siteURI.Authority
                  , TokenHelper.GetRealmFromTargetUrl(siteURI))
                  .AccessToken;
                using (var clientContext = TokenHelper
                  .GetClientContextWithAccessToken(siteURI.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        Web web = clientContext.Web;

                        List collList = clientContext.Web.Lists.GetById(new Guid(strListID));
                        clientContext.Load(collList);
                        clientContext.ExecuteQuery();

                        if (collList != null)
                        {
                            ListItem oListItem = collList.GetItemById(strItemID);
                            clientContext.Load(oListItem);
                            clientContext.ExecuteQuery();

                            if (oListItem != null)
                            {
                                FileSystemObjectType fileSystemObjectType = oListItem.FileSystemObjectType;
                                // Folders carry no contract, so only file or item rows produce a
                                // result.
                                if (fileSystemObjectType != FileSystemObjectType.Folder)
                                {
                                    // The tilde-joined string puts the account's partition key and
                                    // API key in front of the item's ContractId; a null ContractId
                                    // becomes an empty last part.
                                    tempdata = account.PartitionKey + "~" + account.ApiKey + "~" + Convert.ToString(oListItem["ContractId"]);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "oAuthManager : GetContractIDFromOffice365", "", LogPriority.Error.ToString(), ModuleType.Contract.ToString(), LogType.Application.ToString(), new string[] { siteURL, strListID, strItemID });

            }

            return tempdata;
        }

        /// <summary>
        /// For each email in the semicolon-separated Office365Email and each list whose title is in
        /// libraryName, it resolves the user's claims login and gives that user one role on the
        /// list. If the user already holds a different role there, the existing bindings are
        /// replaced. It returns true when the loop ends without an exception reaching the inner
        /// catch; a failure before the loop also leaves it false.
        /// </summary>
        public bool AddUserPermissionToDocLibrary(string accountID, List<string> libraryName, string Office365Email, PermissionType userPermission)
        {
            bool result = false;
            bool blnError = false;
            try
            {
                AccountsEntity account = GetAccountDetail(accountID);
                string strHostWeb = account.HostURL;
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? account.RefreshToken : this.refreshToken;
                TokenHelper.ClientId = account.ClientID;
                TokenHelper.ClientSecret = account.ClientSecret;
                Uri siteURI = new Uri(strHostWeb);
                string accessToken = TokenHelper
                  .GetAccessToken(refreshToken
                  , TokenHelper.SharePointPrincipal
                  , siteURI.Authority
                  , TokenHelper.GetRealmFromTargetUrl(siteURI))
                  .AccessToken;
                using (var clientContext = TokenHelper
                  .GetClientContextWithAccessToken(siteURI.ToString(), accessToken))
                {
                    if (clientContext != null)
                    {
                        Web web = clientContext.Web;
                        ListCollection collList = web.Lists;

                        // All lists with a non-empty title are loaded once and reused for every
                        // email. The matching against libraryName is done in memory per iteration.
                        IEnumerable<List> resultLib = clientContext.LoadQuery(collList.Where(list => list.Title != ""));
                        clientContext.ExecuteQuery();
                        try
                        {
                            string[] emailIDs = Office365Email.Split(';');
                            foreach (string emailId in emailIDs)
                            {
                                // The loop body runs one library at a time on the shared
                                // clientContext, queuing requests and calling ExecuteQuery; an
                                // exception thrown inside any iteration surfaces here as an
                                // AggregateException and is caught below.
                                Parallel.ForEach(resultLib, new ParallelOptions { MaxDegreeOfParallelism = 1 }, (SinglecontractListExist) =>
                                {

                                    // Titles are matched exactly and case-sensitively against
                                    // libraryName.
                                    if (SinglecontractListExist != null && libraryName.Contains(SinglecontractListExist.Title))
                                    {
                                        if (!string.IsNullOrEmpty(emailId.Trim()))
                                        {
                                            Principal group = null;
                                            if (emailId.Contains("\\"))
                                            {
                                                group = web.SiteUsers.GetByLoginName("i:0#.w|" + emailId.Trim());
                                            }
                                            else
                                                group =
                                                web.SiteUsers.GetByLoginName("i:0#.f|membership|" + emailId.Trim());

                                            clientContext.Load(group);
                                            // An unknown login makes this query throw outside the
                                            // inner try blocks, so the whole loop stops, the
                                            // remaining emails and libraries are not processed,
                                            // and the method returns false.
                                            clientContext.ExecuteQuery();


                                            RoleDefinitionBindingCollection GroupRoles = null;
                                            try
                                            {
                                                // If the user has no role assignment on this list,
                                                // the lookup throws, and GroupRoles is left null to
                                                // mark that a new assignment must be added.
                                                GroupRoles = SinglecontractListExist.RoleAssignments.GetByPrincipal(
                                                    group).RoleDefinitionBindings;
                                                clientContext.Load(GroupRoles);
                                                clientContext.ExecuteQuery();
                                            }
                                            catch (Exception ex)
                                            {
                                                GroupRoles = null;
                                            }

                                            RoleDefinitionBindingCollection collUserGroupWebAppRole =
                                                new RoleDefinitionBindingCollection(clientContext);
                                            // FullControl maps to Administrator and Contribute to
                                            // Contributor. ReadWrite maps to Contributor on the
                                            // list titled Contract Documents and to Reader on
                                            // every other list. Any other value maps to
                                            // RoleType.None.
                                            if (userPermission == PermissionType.FullControl)
                                                collUserGroupWebAppRole.Add(
                                                    clientContext.Web.RoleDefinitions.GetByType(RoleType.Administrator));
                                            else if (userPermission == PermissionType.Contribute)
                                                collUserGroupWebAppRole.Add(
                                                    clientContext.Web.RoleDefinitions.GetByType(RoleType.Contributor));
                                            else if (userPermission == PermissionType.ReadWrite &&
                                                     SinglecontractListExist.Title == "Contract Documents")
                                                collUserGroupWebAppRole.Add(
                                                    clientContext.Web.RoleDefinitions.GetByType(RoleType.Contributor));
                                            else if (userPermission == PermissionType.ReadWrite)
                                                collUserGroupWebAppRole.Add(
                                                    clientContext.Web.RoleDefinitions.GetByType(RoleType.Reader));
                                            else
                                                collUserGroupWebAppRole.Add(
                                                    clientContext.Web.RoleDefinitions.GetByType(RoleType.None));

                                            try
                                            {
                                                if (GroupRoles == null)
                                                {
                                                    // This path runs when the user had no assignment:
                                                    // the assignment is created with the single chosen
                                                    // role.
                                                    SinglecontractListExist.RoleAssignments.Add(group,
                                                        collUserGroupWebAppRole);
                                                    clientContext.ExecuteQuery();
                                                }
                                                else
                                                {
                                                    RoleAssignmentCollection objAssignments =
                                                        SinglecontractListExist.RoleAssignments;

                                                    // The new binding collection and the list's
                                                    // assignments are loaded so the chosen role's Name
                                                    // can be compared and the user's assignment looked
                                                    // up.
                                                    clientContext.Load(collUserGroupWebAppRole);
                                                    clientContext.Load(objAssignments);
                                                    clientContext.ExecuteQuery();
                                                    // Only the first existing binding is compared; when
                                                    // it matches the target role, any other roles the
                                                    // user holds on the list are left as they are.
                                                    RoleDefinition roleDefinitionExisting =
                                                        GroupRoles.FirstOrDefault();

                                                    if (
                                                        roleDefinitionExisting.Name ==
                                                        collUserGroupWebAppRole.FirstOrDefault().Name)
                                                    {
                                                        // No Action Required
                                                    }
                                                    else
                                                    {
                                                        // User has different permission then required. Modify Using Update function

                                                        RoleAssignment roleAssignment =
                                                            objAssignments.GetByPrincipalId(group.Id);
                                                        // The assignment is loaded by the principal ID
                                                        // resolved earlier, together with its bindings, so
                                                        // they can be enumerated before they are removed.
                                                        clientContext.Load(roleAssignment,
                                                            r => r.Member, r => r.RoleDefinitionBindings);
                                                        clientContext.ExecuteQuery();

                                                        // First Roll back the existing Roles.
                                                        foreach (RoleDefinition role in roleAssignment
                                                            .RoleDefinitionBindings.ToList())
                                                        {

                                                            clientContext.Load(role);

                                                            roleAssignment.RoleDefinitionBindings.Remove(role);
                                                            roleAssignment.Update();
                                                        }

                                                        // Add new role
                                                        foreach (RoleDefinition collectionWeb in
                                                            collUserGroupWebAppRole)
                                                        {
                                                            clientContext.Load(
                                                                collectionWeb);
                                                            // After the removals the assignment holds only the
                                                            // chosen role; roles on other lists or on the site
                                                            // are not touched.
                                                            roleAssignment.RoleDefinitionBindings.Add(
                                                                collectionWeb);
                                                            roleAssignment.Update();
                                                        }

                                                        clientContext.Load(roleAssignment,
                                                            r => r.Member, r => r.RoleDefinitionBindings);

                                                        SinglecontractListExist.Update();
                                                        // A single ExecuteQuery commits the removals, the
                                                        // additions and the list update together.
                                                        clientContext.ExecuteQuery();
                                                    }
                                                }
                                            }
                                            catch (Exception roleEx)
                                            {
                                                // Role-assignment failures are logged and that
                                                // library is skipped without setting blnError, so
                                                // they don't change the return value.
                                                objErrorLog.LogError(roleEx, "oAuthManager : AddUserPermissionToDocLibrary:RoleAssignmentCollection", accountID, LogPriority.Medium.ToString(), ModuleType.Dashboard.ToString(), LogType.Application.ToString(), new string[] { "", Office365Email, "" });
                                            }
                                        }
                                    }
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            if (objErrorLog == null)
                            {
                                objErrorLog = new eContracts365ErrorLog();
                            }
                            var stringwriter = new System.IO.StringWriter();
                            // The permission enum is serialized to XML text only so that its value
                            // can be included in the log entry.
                            var serializer = new XmlSerializer(userPermission.GetType());
                            serializer.Serialize(stringwriter, userPermission);
                            string message = stringwriter.ToString();

                            objErrorLog.LogError(ex, "oAuthManager : AddUserPermissionToDocLibrary", ex.Message, LogPriority.Medium.ToString(), ModuleType.Dashboard.ToString(), LogType.Application.ToString(), new string[] { "", Office365Email, message });
                            blnError = true;
                        }
                        // Reached only when the site context was created, so a null context also
                        // leaves result false.
                        result = !blnError;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures before the loop, such as account lookup or token errors, end here and
                // leave result false.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                var stringwriter = new System.IO.StringWriter();
                var serializer = new XmlSerializer(userPermission.GetType());
                serializer.Serialize(stringwriter, userPermission);
                string message = stringwriter.ToString();
                objErrorLog.LogError(ex, "oAuthManager : AddUserPermissionToDocLibrary", accountID, LogPriority.Medium.ToString(), ModuleType.Dashboard.ToString(), LogType.Application.ToString(), new string[] { "", Office365Email, message });
            }

            // result is true only when the library loop finished without an exception reaching
            // its outer catch.
            GC.Collect();
            // The value is false unless the per-library loop ran to the end without an exception
            // reaching its outer catch.
            return result;
        }
    }
}
