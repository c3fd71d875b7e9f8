/*
 * Reads and writes per-account records in Azure Table storage (the Accounts, Users, Contracts and
 * ContractTypes tables). It also uses an account's stored host URL and refresh token to build a
 * SharePoint folder path, stamping the deepest new folder's list item with a contract ID and,
 * optionally, a user as author and editor. Each table method creates the shared objTableStorage
 * field on first need, and each catch creates the shared objErrorLog field, so the methods can be
 * called in any order. Errors raised inside a method are caught and logged, and the caller gets
 * null, an empty string or nothing. CreateFolderNotExistWithoutPermission relies on
 * GetAccountDetail for the host and token, and on GetUserDetails to resolve the user name it is
 * given.
 */
using Microsoft.Azure;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Configuration;

namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        /// <summary>
        /// Creating folder structure if not exists.
        /// </summary>
        /// <param name="TenantID"></param>
        /// <param name="contractID"></param>
        /// <param name="folderURL"></param>
        /// <param name="oUsers"></param>
        /// <returns></returns>
        public string CreateFolderNotExistWithoutPermission(string TenantID, string contractID, string folderURL, string oUsers)
        {
            // The result is the slash-trimmed folderURL on success. It is "" when the client
            // context is null, when folderURL trims to nothing, or when any step fails.
            string outFolderPath = "";
            try
            {
                #region "Get Access Token"

                // If no account row matches TenantID, objAccount is null and reading HostURL
                // throws. Control then lands in the outer catch, which logs the error and returns
                // "".
                TableEntities.AccountsEntity objAccount = GetAccountDetail(TenantID);
                string _hostURL = objAccount.HostURL;
                // refreshToken is only taken from the account when none was given to the
                // constructor, so a token given there wins over the stored one.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? objAccount.RefreshToken : this.refreshToken;
                Uri siteUri = new Uri(_hostURL);
                // The token is requested for the account's own host URI, and the client context
                // below targets that same URI.
                string accessToken = GetAccessTokenWithCredentials(objAccount, refreshToken, siteUri);

                #endregion

                #region "Client context"

                // Every SharePoint query in this method runs inside this using block, because the
                // context is disposed when the block ends.
                using (ClientContext oAUthClientContext = TokenHelper.GetClientContextWithAccessToken(siteUri.ToString(), accessToken))
                {
                    // A null context skips all folder work, so "" is returned without any error
                    // being logged.
                    if (oAUthClientContext != null)
                    {
                        Folder oFolder = null;
                        Web oGetWeb = oAUthClientContext.Web;

                        string strBaseSiteURL = string.Empty;

                        if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                            strBaseSiteURL = CloudConfigurationManager.GetSetting("SiteUrl");
                        else if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                            strBaseSiteURL = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));

                        // Leading and trailing slashes are removed, so
                        // "/Library/Client%20A/Deals/" becomes "Library/Client%20A/Deals". A null
                        // folderURL throws here and ends in the outer catch.
                        folderURL = folderURL.TrimStart('/').TrimEnd('/');

                        if (!string.IsNullOrEmpty(folderURL))
                        {
                            try
                            {
                                #region"check Target Folder Exists"

                                try
                                {
                                    #region"Does Target Folder Exsits"
                                    // Existence is tested by exception: when the folder is
                                    // missing, ExecuteQuery throws and control moves to the
                                    // creation path. The path is unescaped first, so %20 matches a
                                    // folder name that contains a space.
                                    oFolder = oAUthClientContext.Web.GetFolderByServerRelativeUrl(Uri.UnescapeDataString(folderURL));
                                    oAUthClientContext.Load(oFolder);
                                    oAUthClientContext.ExecuteQuery();
                                    // When the folder already exists, the method returns at once,
                                    // and neither its ContractId nor its Author and Editor are
                                    // changed. Only newly created paths are stamped.
                                    outFolderPath = folderURL;
                                    #endregion
                                }
                                catch (Exception)
                                {
                                    #region"Create Folder Structure"

                                    //Split folder into array
                                    string[] arrFolderPath = (folderURL.TrimStart('/').TrimEnd('/').Split('/')).Where(LF => !string.IsNullOrEmpty(LF)).Select(LF => Uri.UnescapeDataString(LF).Trim()).ToArray();
                                    //Get First Part
                                    string rootFolderFirstPart = arrFolderPath.FirstOrDefault();
                                    //Get folder array remaining after taking first part
                                    arrFolderPath = arrFolderPath.Skip(1).ToArray();

                                    string fileName = folderURL.Substring(folderURL.LastIndexOf("/") + 1);
                                    oFolder = null;

                                    //Root Folder
                                    oFolder = oAUthClientContext.Web.GetFolderByServerRelativeUrl(rootFolderFirstPart);
                                    // For "Library/Client%20A/Deals" the segments are Library,
                                    // Client A and Deals. Library is loaded here as the root and
                                    // must already exist; otherwise ExecuteQuery throws into the
                                    // catch below, nothing is created, and "" is returned.
                                    oAUthClientContext.Load(oFolder);
                                    oAUthClientContext.ExecuteQuery();

                                    outFolderPath = rootFolderFirstPart;


                                    //Adding Sub Folders to the Parent Structure Folder                                
                                    foreach (string folder in arrFolderPath)
                                    {
                                        // Each Add is sent with its own ExecuteQuery before the
                                        // next one, and the loop continues from the folder just
                                        // returned. So Client A is created under Library, and
                                        // Deals is then created under Client A.
                                        oFolder = oFolder.Folders.Add(folder);
                                        oAUthClientContext.ExecuteQuery();

                                        // This running path is built from the unescaped segments.
                                        // It is never returned, because success later overwrites
                                        // it and failure resets it to "".
                                        outFolderPath = outFolderPath + "/" + folder;
                                        oAUthClientContext.Load(oFolder);
                                        oAUthClientContext.ExecuteQuery();
                                    }


                                    oFolder = null;
                                    folderURL = folderURL.TrimStart('/').TrimEnd('/');
                                    // The deepest folder is loaded again by its full unescaped
                                    // path. Its list item is the one whose fields are set below.
                                    oFolder = oAUthClientContext.Web.GetFolderByServerRelativeUrl(Uri.UnescapeDataString(folderURL));
                                    oAUthClientContext.Load(oFolder);
                                    oAUthClientContext.ExecuteQuery();


                                    //Assign user to Created Folder.
                                    ListItem oItem = oFolder.ListItemAllFields;
                                    oAUthClientContext.Load(oItem);

                                    //Get parentlist from folder
                                    List oList = oItem.ParentList;
                                    oAUthClientContext.Load(oList);

                                    // This single round trip loads both the item and its parent
                                    // list, which were queued on the lines above. The item is
                                    // therefore loaded before its fields are written.
                                    oAUthClientContext.ExecuteQuery();

                                    //Assign Contract Id
                                    if (!string.IsNullOrEmpty(contractID) && Convert.ToString(contractID) != "0")
                                    {
                                        oItem["ContractId"] = contractID;
                                    }
                                    else
                                    {
                                        oItem["ContractId"] = "";
                                    }

                                    // oUsers is treated as a user name: GetUserDetails is called
                                    // with empty user ID and email, so it matches on the account
                                    // and UserName only. An empty oUsers, no match, or a failed
                                    // lookup leaves Author and Editor at whatever SharePoint
                                    // assigned when the folder was created.
                                    var objUser = string.IsNullOrEmpty(oUsers) ? null : this.GetUserDetails(TenantID, "", "", oUsers);

                                    if (objUser != null)
                                    {
                                        var userEmailID = objUser.O365EmailID;
                                        // A login that contains "#ext#" gets the SharePoint
                                        // membership claim prefix before it is resolved, for
                                        // example "guest#ext#@tenant" becomes
                                        // "i:0#.f|membership|guest#ext#@tenant". Any other address
                                        // is passed to FromUser unchanged.
                                        if (userEmailID.Contains("#ext#")) userEmailID = "i:0#.f|membership|" + userEmailID;
                                        var o365User = FieldUserValue.FromUser(userEmailID);

                                        // Both fields are set to the same user, so the folder
                                        // shows that user as its creator and its last modifier.
                                        // The values are only written by the Update call below.
                                        oItem["Editor"] = o365User;
                                        oItem["Author"] = o365User;
                                    }

                                    //  Update List.
                                    oItem.Update();
                                    // One ExecuteQuery commits ContractId, Author and Editor
                                    // together. If it throws, the folders created above remain in
                                    // place, but the catch returns "".
                                    oAUthClientContext.ExecuteQuery();

                                    // Success returns the path as it was passed in after trimming,
                                    // still escaped (for example "Library/Client%20A/Deals"), not
                                    // the unescaped running path.
                                    outFolderPath = folderURL;

                                    #endregion
                                }
                                #endregion
                            }
                            catch (Exception ex)
                            {
                                // Failures in the check or creation steps are logged at High
                                // priority under the Repository module. The method then returns ""
                                // instead of throwing.
                                outFolderPath = "";
                                if (null == this.objErrorLog)
                                {
                                    this.objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                                }
                                this.objErrorLog.LogError(ex, "oAuthManager : CreateFolderNotExistWithoutPermission", TenantID, ErrorLogManager.LogPriority.High.ToString(), ErrorLogManager.ModuleType.Repository.ToString(), ErrorLogManager.LogType.Exception.ToString(), "");
                            }
                        }
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // This outer catch covers the account lookup, token request, context creation and
                // a null folderURL, again returning "" after logging.
                outFolderPath = "";
                if (null == this.objErrorLog)
                {
                    this.objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                this.objErrorLog.LogError(ex, "oAuthManager : CreateFolderNotExistWithoutPermission", TenantID, ErrorLogManager.LogPriority.High.ToString(), ErrorLogManager.ModuleType.Repository.ToString(), ErrorLogManager.LogType.Exception.ToString(), "");
            }
            // A full garbage collection is forced on every call before returning, whether the call
            // succeeded or failed.
            GC.Collect();
            
            return outFolderPath;
        }

        public TableEntities.AccountsEntity GetAccountDetail(string accountID)
        {
            // Accounts are partitioned by account ID, so the query below reads one partition. The
            // first row is returned, or null when the partition is empty or the query fails.
            TableEntities.AccountsEntity result = null;
            try
            {
                if (null == this.objTableStorage)
                {
                    this.objTableStorage = new StorageHandler.TableStorageHandler();
                }

                var table = objTableStorage.GetTableReference("Accounts");

                var query = new Microsoft.WindowsAzure.Storage.Table.TableQuery<TableEntities.AccountsEntity>()
                            .Where(Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("PartitionKey", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, accountID));

                var qResult = table.ExecuteQuery<TableEntities.AccountsEntity>(query);

                if (qResult.Count() > 0)
                    result = qResult.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (null == this.objErrorLog)
                {
                    this.objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                // A lookup failure is logged at Low priority under the Admin module, and the
                // caller receives null, the same result as a missing account.
                this.objErrorLog.LogError(ex, "oAuthManager : GetAccountDetail", accountID, ErrorLogManager.LogPriority.Low.ToString(), ErrorLogManager.ModuleType.Admin.ToString(), ErrorLogManager.LogType.Exception.ToString());
            }
            return result;
        }

        public IEnumerable<TableEntities.UsersEntity> GetUsers(string accountID)
        {
            // Null here means the query failed. An account with no users gives an empty sequence
            // instead, so callers must handle both cases.
            IEnumerable<TableEntities.UsersEntity> result = null;
            try
            {
                if (null == this.objTableStorage)
                {
                    this.objTableStorage = new StorageHandler.TableStorageHandler();
                }

                var table = objTableStorage.GetTableReference("Users");

                var query = new Microsoft.WindowsAzure.Storage.Table.TableQuery<TableEntities.UsersEntity>()
                            .Where(Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("PartitionKey", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, accountID));

                // ToList runs the storage query once, and the following Where and OrderBy are
                // deferred over that in-memory list, so enumerating the result makes no further
                // storage calls. IsGroup is compared exactly with "Yes", so rows with "yes" or no
                // value count as users.
                result = table.ExecuteQuery<TableEntities.UsersEntity>(query).ToList().Where(u => u.IsGroup != "Yes").OrderBy(a => a.UserName);
            }
            catch (Exception ex)
            {
                if (null == this.objErrorLog)
                {
                    this.objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                this.objErrorLog.LogError(ex, "oAuthManager : GetUsers", accountID, ErrorLogManager.LogPriority.Low.ToString(), ErrorLogManager.ModuleType.Admin.ToString(), ErrorLogManager.LogType.Exception.ToString());
            }
            return result;
        }

        public IEnumerable<TableEntities.UsersEntity> GetUsersAndGroups(string accountID)
        {
            IEnumerable<TableEntities.UsersEntity> result = null;
            try
            {
                if (null == this.objTableStorage)
                {
                    this.objTableStorage = new StorageHandler.TableStorageHandler();
                }

                var table = objTableStorage.GetTableReference("Users");

                var query = new Microsoft.WindowsAzure.Storage.Table.TableQuery<TableEntities.UsersEntity>()
                            .Where(Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("PartitionKey", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, accountID));

                // This is the same query as GetUsers but without the IsGroup filter, so group rows
                // are included and sorted by UserName together with users.
                result = table.ExecuteQuery<TableEntities.UsersEntity>(query).ToList().OrderBy(a => a.UserName);
            }
            catch (Exception ex)
            {
                if (null == this.objErrorLog)
                {
                    this.objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                this.objErrorLog.LogError(ex, "oAuthManager : GetUsersAndGroups", accountID, ErrorLogManager.LogPriority.Low.ToString(), ErrorLogManager.ModuleType.Admin.ToString(), ErrorLogManager.LogType.Exception.ToString());
            }
            return result;
        }

        public TableEntities.IContractsEntity GetContractDetailsAll(string accountID, string contractID)
        {
            TableEntities.IContractsEntity result = null;
            try
            {
                if (null == this.objTableStorage)
                {
                    this.objTableStorage = new StorageHandler.TableStorageHandler();
                }

                var table = objTableStorage.GetTableReference("Contracts");

                // Fixing both PartitionKey and RowKey makes a point lookup in Table storage, so at
                // most one contract row can match.
                var query = new Microsoft.WindowsAzure.Storage.Table.TableQuery<TableEntities.IContractsEntity>()
                            .Where(Microsoft.WindowsAzure.Storage.Table.TableQuery.CombineFilters(
                                Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("PartitionKey", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, accountID),
                                                    Microsoft.WindowsAzure.Storage.Table.TableOperators.And,
                                                    Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("RowKey", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, contractID)));

                var qResult = table.ExecuteQuery<TableEntities.IContractsEntity>(query);

                // First is called only after Count reports a row, so it cannot throw for an empty
                // result. A missing contract returns null.
                if (qResult.Count() > 0)
                    result = qResult.First();
            }
            catch (Exception ex)
            {
                if (null == this.objErrorLog)
                {
                    this.objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                this.objErrorLog.LogError(ex, "oAuthManager : GetContractDetailsAll", accountID, ErrorLogManager.LogPriority.High.ToString(), ErrorLogManager.ModuleType.Contract.ToString(), ErrorLogManager.LogType.Exception.ToString(), contractID);
            }
            return result;
        }

        public TableEntities.UsersEntity GetUserDetails(string accountID, string userID, string o365EmailID, string userName)
        {
            TableEntities.UsersEntity result = null;
            try
            {
                if (null == this.objTableStorage)
                {
                    this.objTableStorage = new StorageHandler.TableStorageHandler();
                }

                var table = objTableStorage.GetTableReference("Users");

                string filter = Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("PartitionKey", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, accountID);

                if (!string.IsNullOrEmpty(userID))
                {
                    filter = Microsoft.WindowsAzure.Storage.Table.TableQuery.CombineFilters(filter, Microsoft.WindowsAzure.Storage.Table.TableOperators.And,
                                                    Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("RowKey", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, userID));
                }

                if (!string.IsNullOrEmpty(o365EmailID))
                {
                    filter = Microsoft.WindowsAzure.Storage.Table.TableQuery.CombineFilters(filter, Microsoft.WindowsAzure.Storage.Table.TableOperators.And,
                                                    Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("O365EmailID", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, o365EmailID));
                }

                if (!string.IsNullOrEmpty(userName))
                {
                    filter = Microsoft.WindowsAzure.Storage.Table.TableQuery.CombineFilters(filter, Microsoft.WindowsAzure.Storage.Table.TableOperators.And,
                                                    Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("UserName", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, userName));

                }

                var query = new Microsoft.WindowsAzure.Storage.Table.TableQuery<TableEntities.UsersEntity>().Where(filter);

                var qResult = table.ExecuteQuery<TableEntities.UsersEntity>(query);

                // When several rows match, for example two users with the same UserName, only the
                // first one returned by storage is used.
                if (qResult.Count() > 0)
                    result = qResult.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (null == this.objErrorLog)
                {
                    this.objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                // The failure log records all three lookup values, so a failed search can be
                // traced to the exact criteria that were used.
                this.objErrorLog.LogError(ex, "oAuthManager : GetUserDetails", accountID, ErrorLogManager.LogPriority.Low.ToString(), ErrorLogManager.ModuleType.Admin.ToString(), ErrorLogManager.LogType.Exception.ToString(), userID, o365EmailID, userName);
            }
            return result;
        }

        public IEnumerable<TableEntities.IContractsEntity> GetContractsByContractTypeName(string accountID, string contractType)
        {
            IEnumerable<TableEntities.IContractsEntity> result = null;
            try
            {
                if (null == this.objTableStorage)
                {
                    this.objTableStorage = new StorageHandler.TableStorageHandler();
                }

                var table = objTableStorage.GetTableReference("Contracts");

                var query = new Microsoft.WindowsAzure.Storage.Table.TableQuery<TableEntities.IContractsEntity>().Where(
                                Microsoft.WindowsAzure.Storage.Table.TableQuery.CombineFilters(Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("PartitionKey", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, accountID),
                                                Microsoft.WindowsAzure.Storage.Table.TableOperators.And,
                                                Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("ContractType", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, contractType)));

                // The storage query is not run here; it runs when the caller enumerates the
                // result. Storage errors during that enumeration therefore surface in the caller,
                // not in this catch.
                result = table.ExecuteQuery<TableEntities.IContractsEntity>(query);
            }
            catch (Exception ex)
            {
                if (null == this.objErrorLog)
                {
                    this.objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                this.objErrorLog.LogError(ex, "oAuthManager : GetContractsByContractTypeName", accountID, ErrorLogManager.LogPriority.High.ToString(), ErrorLogManager.ModuleType.Contract.ToString(), ErrorLogManager.LogType.Exception.ToString(), contractType);
            }
            return result;
        }

        public void UpdateContract(string accountID, string contractID, TableEntities.ContractsEntity contractRecord)
        {
            string contractTitle = contractRecord != null ? "'" + contractRecord.ContractTitle + "'" : "";
            try
            {
                if (null == this.objTableStorage)
                {
                    this.objTableStorage = new StorageHandler.TableStorageHandler();
                }

                // The record's keys are always overwritten from the arguments, so any keys it
                // already held are ignored. A null contractRecord throws here, and the catch logs
                // it with an empty XML string.
                contractRecord.PartitionKey = accountID;
                contractRecord.RowKey = contractID;
                // A null Description is stored as "" so the written row always carries the column.
                contractRecord.Description = contractRecord.Description != null ? contractRecord.Description : "";

                // The whole record, with keys and Description set as above, is passed to the
                // storage handler's InsertOrUpdate for the Contracts table.
                var res = this.objTableStorage.InsertOrUpdate("Contracts", contractRecord, true);
            }
            catch (Exception ex)
            {
                if (null == this.objErrorLog)
                {
                    this.objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                var strXML = "";
                if (contractRecord != null)
                {
                    // The record is serialized to XML inside the catch so the log shows the values
                    // that failed to save. This only happens when the record is non-null.
                    System.IO.StringWriter sw = new System.IO.StringWriter();
                    var _xser = new System.Xml.Serialization.XmlSerializer(contractRecord.GetType());
                    _xser.Serialize(sw, contractRecord);

                    strXML = sw.ToString();
                }

                this.objErrorLog.LogError(ex, "oAuthManager : UpdateContract", accountID, ErrorLogManager.LogPriority.Low.ToString(), ErrorLogManager.ModuleType.Contract.ToString(), ErrorLogManager.LogType.Exception.ToString(), contractID, strXML);
            }
        }

        public void UpdateContract(string accountID, string contractID, TableEntities.IContractsEntity contractRecord)
        {
            try
            {
                if (null == this.objTableStorage)
                {
                    this.objTableStorage = new StorageHandler.TableStorageHandler();
                }

                // As in the other overload, the partition and row keys come from accountID and
                // contractID rather than from the record.
                contractRecord.PartitionKey = accountID;
                contractRecord.RowKey = contractID;
                
                // Azure Table storage treats the wildcard ETag as matching any stored version of
                // the row, so the merge is not rejected because of a stale ETag.
                contractRecord.ETag = "*";

                // The record is handed to the storage handler's Merge for the Contracts table, and
                // any failure is logged at Low priority under the Contract module.
                var res = this.objTableStorage.Merge("Contracts", contractRecord, true);
            }
            catch (Exception ex)
            {
                if (null == this.objErrorLog)
                {
                    this.objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                this.objErrorLog.LogError(ex, "oAuthManager : UpdateContract", accountID, ErrorLogManager.LogPriority.Low.ToString(), ErrorLogManager.ModuleType.Contract.ToString(), ErrorLogManager.LogType.Exception.ToString(), contractID);
            }
        }

        /// <summary>
        /// Gets Account by Host URL
        /// </summary>
        /// <param name="hostURL"></param>
        /// <returns></returns>
        public TableEntities.AccountsEntity GetAccountByHostURL(string hostURL)
        {
            TableEntities.AccountsEntity result = null;
            try
            {
                if (null == this.objTableStorage)
                {
                    this.objTableStorage = new StorageHandler.TableStorageHandler();
                }

                var table = objTableStorage.GetTableReference("Accounts");

                var query = new Microsoft.WindowsAzure.Storage.Table.TableQuery<TableEntities.AccountsEntity>()
                            .Where(Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("HostURL", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, hostURL));

                var qResult = table.ExecuteQuery<TableEntities.AccountsEntity>(query);

                if (qResult.Count() > 0)
                    result = qResult.FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (null == this.objErrorLog)
                {
                    this.objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                // No account ID is known when this fails, so the log gets "" for the account and
                // the host URL as extra detail.
                this.objErrorLog.LogError(ex, "oAuthManager : GetAccountByHostURL", "", ErrorLogManager.LogPriority.Low.ToString(), ErrorLogManager.ModuleType.Admin.ToString(), ErrorLogManager.LogType.Exception.ToString(), hostURL);
            }
            return result;
        }

        /// <summary>
        /// Gets all Contract Types.
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns></returns>
        public IEnumerable<TableEntities.ContractTypesEntity> GetContractTypesAll(string accountID)
        {
            IEnumerable<TableEntities.ContractTypesEntity> result = null;
            try
            {
                if (null == this.objTableStorage)
                {
                    this.objTableStorage = new StorageHandler.TableStorageHandler();
                }

                var table = objTableStorage.GetTableReference("ContractTypes");

                // The table is created on first use, so an account on fresh storage gets an empty
                // list instead of an error. The call is made on every invocation.
                table.CreateIfNotExists();

                var query = new Microsoft.WindowsAzure.Storage.Table.TableQuery<TableEntities.ContractTypesEntity>()
                            .Where(Microsoft.WindowsAzure.Storage.Table.TableQuery.GenerateFilterCondition("PartitionKey", Microsoft.WindowsAzure.Storage.Table.QueryComparisons.Equal, accountID));

                // ToList runs the query once, and the sort by ContractType is applied over the
                // in-memory list.
                result = table.ExecuteQuery<TableEntities.ContractTypesEntity>(query).ToList().OrderBy(a => a.ContractType);

                // Metadata is decoded from MetadataInBytes as UTF-8, with "" when there are no
                // bytes. Because Select is deferred, this happens each time the caller enumerates
                // the result, on the same listed entities.
                result = result.Select(c => { c.Metadata = c.MetadataInBytes != null ? System.Text.Encoding.UTF8.GetString(c.MetadataInBytes) : ""; return c; });

            }
            catch (Exception ex)
            {
                if (null == this.objErrorLog)
                {
                    this.objErrorLog = new ErrorLogManager.eContracts365ErrorLog();
                }
                // Failures are logged at High priority under the ContractType module, and the
                // caller receives null rather than an empty list.
                this.objErrorLog.LogError(ex, "oAuthManager : GetContractTypesAll", accountID, ErrorLogManager.LogPriority.High.ToString(), ErrorLogManager.ModuleType.ContractType.ToString(), ErrorLogManager.LogType.Exception.ToString());
            }
            return result;
        }
    }

}
