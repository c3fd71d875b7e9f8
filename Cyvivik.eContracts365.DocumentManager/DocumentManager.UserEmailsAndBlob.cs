/*
 * Works out who may access a contract document and copies documents into blob storage, using Azure
 * Table Storage for users and documents. GetUserEmail reads the document and the account's users,
 * then walks permission tiers from full control down to read-only. A shared list of granted user
 * names keeps each user in the first, highest tier that matches. The query methods filter the
 * "ContractDocuments" table by partition key (the account or tenant ID) plus one or two columns.
 * SendDocumentsToBlob downloads each URL and saves it under a unique blob name. Every method
 * creates the shared objTableStorage and objErrorLog fields on first use, and logs exceptions
 * rather than rethrowing them.
 */
namespace Cyvivik.eContracts365.DocumentManager
{
    using Cyvivik.eContracts365.StorageHandler;
    using Cyvivik.eContracts365.TableEntities;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.WindowsAzure.Storage.Table;
    using System.ServiceModel;
    using System.Net.NetworkInformation;
    using System.Web;
    using Cyvivik.eContracts365.ErrorLogManager;
    using Cyvivik.eContracts365.CacheManager;
    public partial class DocumentManager
    {
        /// <summary>
        /// Builds three semicolon-joined email lists for one document in priority order: global
        /// contract owners, owners and the creator, then business-area members get full control;
        /// reviewers, approvers and contribute-area members get contribute; administrators, CC
        /// users and read-area members get read-only. A user who matches several tiers lands only
        /// in the first, because later tiers skip names already in userSelected. For example,
        /// someone who is both an Approver and a CC user appears only in Contribute.
        /// </summary>
        public UserPermission GetUserEmail(string accountID, string documentID)
        {
            // The permission properties are assigned only at the very end, so a missing document
            // or any exception returns this object with no lists set.
            UserPermission user = new UserPermission();
            try
            {
                var document = this.GetDocumentDetails(accountID, documentID);
                if (document != null)
                {


                    List<string> ufullControl = new List<string>();
                    List<string> ucontribute = new List<string>();
                    List<string> urreadonly = new List<string>();


                    // Holds user names, not emails, already granted a tier; each later tier checks
                    // it before adding anyone.
                    List<string> userSelected = new List<string>();

                    // The storage handler is a shared field created on first use, so later calls
                    // on this instance reuse it.
                    if (objTableStorage == null)
                        objTableStorage = new TableStorageHandler();

                    //Get user Email IDs
                    var userTable = objTableStorage.GetTableReference("Users");
                    userTable.CreateIfNotExists();
                    string partitionKeyFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                    TableQuery<UsersEntity> queryUser = new TableQuery<UsersEntity>().Where(partitionKeyFilter);
                    // Group rows are left out by exact, case-sensitive comparison with "Yes"; any
                    // other value, including "yes", counts as an individual user.
                    var lstUsers = userTable.ExecuteQuery(queryUser).Where(u => u.IsGroup != "Yes").ToList();

                    //Role: Global Contract Owner will always get full control
                    var lstUserFiltered = lstUsers.Where(c => c.UserType.Contains("Global Contract Owner")).ToList();
                    // The role test is a substring match, so a UserType such as "Global Contract
                    // Owner;Reviewer" also qualifies.
                    if (lstUserFiltered.Count() > 0)
                    {
                        // Only this tier removes duplicate emails; the later AddRange steps append
                        // without deduplicating.
                        ufullControl = lstUserFiltered.Select(sluser => sluser.O365EmailID).Distinct().ToList();
                        userSelected = lstUserFiltered.Select(sluser => sluser.UserName).Distinct().ToList();
                    }

                    //Creator and Business Area Owners get full Control
                    string[] userNameArr = (document.BusinessAreaOwners + ";" + document.CreatedBy).Split(new Char[] { ';' });
                    // Splits the joined names, trims them, drops empty entries and the "Not
                    // Assigned" placeholder, and removes names already granted. A null field adds
                    // nothing, because concatenating null yields an empty piece. Example: owners
                    // "Ann; Bob" and creator "Ann" become ["Ann", "Bob"].
                    userNameArr = userNameArr.Where(n => !string.IsNullOrEmpty(n) && n.Trim() != "Not Assigned" && !userSelected.Contains(n.Trim())).Select(nt => nt.Trim()).Distinct().ToArray();
                    // Matching against UserName is exact and case-sensitive; a name with no row in
                    // the Users table is dropped silently.
                    lstUserFiltered = lstUsers.Where(usr => userNameArr.Any(val => usr.UserName.Equals(val))).ToList();
                    if (lstUserFiltered.Count() > 0)
                    {
                        ufullControl.AddRange(lstUserFiltered.Select(usr => usr.O365EmailID).ToList());
                        userSelected.AddRange(lstUserFiltered.Select(usr => usr.UserName).ToList());
                    }

                    //Users who are part of businessarea(path of businessarea and its parent businessareas)and the user not selected previously: Gets full control
                    var lstFilUserByBa = lstUsers.Where(u => u.BusinessArea.Trim().Split(new Char[] { ';' }).Where(ue => !string.IsNullOrEmpty(ue)).Select(ut => ut.Trim()).ToArray().Contains(document.BusinessAreaPath)).ToList();
                    // A user's BusinessArea string is split on ';' and each trimmed entry must
                    // equal the document's BusinessAreaPath exactly. For example, "Legal;
                    // Legal/Contracts;" matches the path "Legal/Contracts" but not
                    // "Legal/Contracts/NDA".
                    if (lstFilUserByBa.Count() > 0)
                    {
                        // Drops users who already have full control from an earlier step, so they
                        // are not listed twice.
                        lstFilUserByBa = lstFilUserByBa.Where(usr => !userSelected.Contains(usr.UserName)).ToList();
                        if (lstFilUserByBa.Count() > 0)
                        {
                            ufullControl.AddRange(lstFilUserByBa.Select(usr => usr.O365EmailID).ToList());
                            userSelected.AddRange(lstFilUserByBa.Select(usr => usr.UserName).ToList());
                        }
                    }

                    //Reviewers and Approvers get Contribute Permission
                    userNameArr = (document.Reviewers + ";" + document.Approvers).Split(new Char[] { ';' });
                    // By this point userSelected holds every full-control user, so a reviewer who
                    // is also an owner stays only in full control.
                    userNameArr = userNameArr.Where(n => !string.IsNullOrEmpty(n) && n.Trim() != "Not Assigned" && !userSelected.Contains(n.Trim())).Select(nt => nt.Trim()).Distinct().ToArray();
                    lstUserFiltered = lstUsers.Where(usr => userNameArr.Any(val => usr.UserName.Equals(val))).ToList();
                    if (lstUserFiltered.Count() > 0)
                    {
                        ucontribute.AddRange(lstUserFiltered.Select(usr => usr.O365EmailID).ToList());
                        userSelected.AddRange(lstUserFiltered.Select(usr => usr.UserName).ToList());
                    }

                    //Users who are part of business area contribute(path of businessarea and its parent businessareas)and the user not selected previously: Gets contribute permission
                    lstFilUserByBa = lstUsers.Where(u => u.BusinessAreaContribute.Trim().Split(new Char[] { ';' }).Where(ue => !string.IsNullOrEmpty(ue)).Select(ut => ut.Trim()).ToArray().Contains(document.BusinessAreaPath)).ToList();
                    // Same exact-entry path match as the full-control area step, but on the
                    // BusinessAreaContribute field.
                    if (lstFilUserByBa.Count() > 0)
                    {
                        lstFilUserByBa = lstFilUserByBa.Where(usr => !userSelected.Contains(usr.UserName)).ToList();
                        if (lstFilUserByBa.Count() > 0)
                        {
                            ucontribute.AddRange(lstFilUserByBa.Select(usr => usr.O365EmailID).ToList());
                            userSelected.AddRange(lstFilUserByBa.Select(usr => usr.UserName).ToList());
                        }
                    }

                    //Contract Admin and Copy Users gets readonly permission
                    userNameArr = (document.ContractAreaAdministrators + ";" + document.CCUsers).Split(new Char[] { ';' });
                    // Runs after both higher tiers, so administrators or CC users who already hold
                    // full control or contribute are skipped.
                    userNameArr = userNameArr.Where(n => !string.IsNullOrEmpty(n) && n.Trim() != "Not Assigned" && !userSelected.Contains(n.Trim())).Select(nt => nt.Trim()).Distinct().ToArray();
                    lstUserFiltered = lstUsers.Where(usr => userNameArr.Any(val => usr.UserName.Equals(val))).ToList();
                    if (lstUserFiltered.Count() > 0)
                    {
                        urreadonly.AddRange(lstUserFiltered.Select(usr => usr.O365EmailID).ToList());
                        userSelected.AddRange(lstUserFiltered.Select(usr => usr.UserName).ToList());
                    }

                    //Users who are part of businessarea(path and its parent businessareas)and the user not selected previously: Gets readonly  permission
                    lstFilUserByBa = lstUsers.Where(u => u.BusinessAreaRead.Trim().Split(new Char[] { ';' }).Where(ue => !string.IsNullOrEmpty(ue)).Select(ut => ut.Trim()).ToArray().Contains(document.BusinessAreaPath)).ToList();
                    if (lstFilUserByBa.Count() > 0)
                    {
                        // Users already granted full control or contribute are removed from the
                        // read-only area list.
                        lstFilUserByBa = lstFilUserByBa.Where(usr => !userSelected.Contains(usr.UserName)).ToList();
                        if (lstFilUserByBa.Count() > 0)
                        {
                            // userSelected is not updated here; no later step reads it.
                            urreadonly.AddRange(lstFilUserByBa.Select(usr => usr.O365EmailID).ToList());
                        }
                    }

                    //Convert Array to Maintain Order
                    user.FullControl = string.Join(";", ufullControl.Where(ufe => !string.IsNullOrEmpty(ufe)).Select(uft => uft.Trim()).ToList());
                    user.Contribute = string.Join(";", ucontribute.Where(uce => !string.IsNullOrEmpty(uce)).Select(uct => uct.Trim()).ToList());
                    user.Readonly = string.Join(";", urreadonly.Where(ure => !string.IsNullOrEmpty(ure)).Select(urt => urt.Trim()).ToList());
                }
            }
            catch (Exception ex)
            {
                // The error logger is also created on first use and shared by all methods of the
                // instance.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logs the failure with the document ID and returns the user object with no lists
                // set.
                objErrorLog.LogError(ex, "DocumentManager : GetUserEmail", accountID, LogPriority.Medium.ToString(), ModuleType.Backend.ToString(), LogType.ERROR.ToString(), documentID);
            }


            return user;
        }

        /// <summary>
        /// Always filters on the account partition; BusinessArea and ContractArea are ANDed in only
        /// when they are not null or empty. If both are empty, every visible document in the
        /// account is returned. Returns null if building the query throws.
        /// </summary>
        public IEnumerable<DocumentEntity> GetDocumentsByBusinessArea(string accountID, string BusinessArea, string ContractArea)
        {
            IEnumerable<DocumentEntity> documents = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                //Get the Table and filter entities by Account ID
                var table = objTableStorage.GetTableReference("ContractDocuments");
                table.CreateIfNotExists();
                string partitionKeyFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                if (!string.IsNullOrEmpty(BusinessArea))
                    partitionKeyFilter = TableQuery.CombineFilters(partitionKeyFilter, TableOperators.And, TableQuery.GenerateFilterCondition("BusinessArea", QueryComparisons.Equal, BusinessArea));
                if (!string.IsNullOrEmpty(ContractArea))
                    partitionKeyFilter = TableQuery.CombineFilters(partitionKeyFilter, TableOperators.And, TableQuery.GenerateFilterCondition("ContractArea", QueryComparisons.Equal, ContractArea));

                TableQuery<DocumentEntity> query = new TableQuery<DocumentEntity>().Where(partitionKeyFilter);

                // Where is deferred, so this filter runs each time the caller enumerates the
                // result. Only the exact string "True" hides a document; null or "true" stays
                // visible.
                documents = table.ExecuteQuery(query).Where(d => d.NotoDisplay != "True");

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GetDocumentsByBusinessArea", accountID, LogPriority.Medium.ToString(), ModuleType.Backend.ToString(), LogType.ERROR.ToString(), BusinessArea, ContractArea);
            }
            return documents;
        }

        /// <summary>
        /// Returns the documents of one account that share the given AmendmentID, as a materialised
        /// list, or null after a logged error.
        /// </summary>
        public IEnumerable<DocumentEntity> GetAmendmentDocuments(string accountID, string amendmentID)
        {
            IEnumerable<DocumentEntity> documents = null;
            try
            {

                // Inside an ASP.NET request the per-account document cache is filtered in memory;
                // outside one, where HttpContext.Current is null, the table is queried directly.
                if (HttpContext.Current != null)
                {
                    DocCache objDocCache = new DocCache();
                    documents = objDocCache.GetDocCache(accountID);
                    documents = documents.Where(d => d.AmendmentID == amendmentID).ToList();
                }
                else
                {
                    if (objTableStorage == null)
                        objTableStorage = new TableStorageHandler();

                    //Get the Table and filter entities by Account ID
                    var table = objTableStorage.GetTableReference("ContractDocuments");
                    table.CreateIfNotExists();

                    string partitionKeyFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                    string partitionKeyFilter1 = TableQuery.GenerateFilterCondition("AmendmentID", QueryComparisons.Equal, amendmentID);

                    // Unlike the other document queries, neither branch removes documents whose
                    // NotoDisplay is "True".
                    TableQuery<DocumentEntity> query = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters(partitionKeyFilter, TableOperators.And, partitionKeyFilter1));

                    documents = table.ExecuteQuery(query).ToList();
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GetAmendmentDocuments", accountID, LogPriority.Medium.ToString(), ModuleType.Backend.ToString(), LogType.ERROR.ToString(), amendmentID);
            }
            return documents;
        }

        /// <summary>
        /// Looks up entries in the same ContractDocuments table whose ParentFolderID equals
        /// parentFolderID, partitioned by tenantID, and hides NotoDisplay "True" rows. The result
        /// is deferred, like GetDocumentsByBusinessArea, and is null if the query setup throws.
        /// </summary>
        public IEnumerable<DocumentEntity> GetChildFoldersByID(string tenantID, string parentFolderID)
        {
            IEnumerable<DocumentEntity> documents = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                //Get the Table and filter entities by Account ID
                var table = objTableStorage.GetTableReference("ContractDocuments");
                table.CreateIfNotExists();

                string partitionKeyFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);
                string partitionKeyFilter1 = TableQuery.GenerateFilterCondition("ParentFolderID", QueryComparisons.Equal, parentFolderID);

                TableQuery<DocumentEntity> query = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters(partitionKeyFilter, TableOperators.And, partitionKeyFilter1));

                documents = table.ExecuteQuery(query).Where(d => d.NotoDisplay != "True");
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GetChildFoldersByID", tenantID, LogPriority.Medium.ToString(), ModuleType.Backend.ToString(), LogType.ERROR.ToString(), parentFolderID);
            }
            return documents;
        }

        /// <summary>
        /// Splits DocumentUrl on '~', downloads each non-empty URL as bytes and saves it to blob
        /// storage. Returns the save results joined with '~' in input order. A download that
        /// returns null is skipped, so the output can have fewer entries than there were URLs.
        /// </summary>
        public string SendDocumentsToBlob(string tenantID, string DocumentUrl)
        {
            string output = string.Empty;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();
                oAuthManager.oAuthManager objeContractsOffice365ProxyV2 = new oAuthManager.oAuthManager("");

                BlobStorageHandler objBlobStorageHandler = new BlobStorageHandler();
                //Get the all document URL.

                string[] documentUrls = DocumentUrl.Split('~');
                foreach (string url in documentUrls)
                {
                    if (!string.IsNullOrEmpty(url))
                    {
                        byte[] data = null;
                        data = objeContractsOffice365ProxyV2.GetDocumentInByte(tenantID, url);

                        if (data != null)
                        {
                            // The extension is the text after the last '.' of the last '/'
                            // segment, so ".../Contract.v2.docx" gives "docx". The blob name is
                            // "tempdocuments/" plus tenant ID, local timestamp to the second, a
                            // 32-digit GUID and that extension. The GUID keeps names unique when
                            // two files are saved in the same second.
                            string[] extensionArr = url.Split("/".ToArray()).Last().Split('.');

                            //Save file into Blob.
                            var status1 = objBlobStorageHandler.SaveFileWithBlocks(data, "tempdocuments/" + tenantID + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid().ToString("N") + "." + extensionArr.Last().Trim());
                            // The first result is added without a separator, so two saves give
                            // "r1~r2".
                            if (string.IsNullOrEmpty(output))
                                output = output + status1;
                            else
                                output = output + "~" + status1;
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
                // An exception ends the loop; the results gathered so far are still returned, and
                // the log entry records the full URL list.
                objErrorLog.LogError(ex, "DocumentManager : SendDocumentsToBlob", tenantID, LogPriority.Medium.ToString(), ModuleType.Backend.ToString(), LogType.ERROR.ToString(), DocumentUrl);
            }

            return output;
        }
    }
}
