/*
 * Recomputes and pushes sharing permissions for one account's contract folders and untagged
 * contract documents. Each public method loads the account's Contracts and Users table entities
 * through objUtilityManager and filters them in memory. It then hands the resulting URL and email
 * lists to an oAuthManager call that applies them, and UpdateGlobalUser uses
 * UpdateContractDocumentMetadataAndPermission to build one PermissionUpdate per contract. Work
 * runs in Parallel.ForEach loops whose results are gathered into shared lists under a lock. Each
 * public method catches exceptions, logs them through objErrorLog (created on first use) and
 * returns false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Threading.Tasks;

// Importing Azure Storage Libraries
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage.Queue;

// Importing eContracts365 Libraries
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.CacheManager;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.ContractManager;



namespace Cyvivik.eContracts365.DocumentManager
{
    public partial class DocumentManager
    {
        #region
        /// <summary>
        /// Works in two phases: first contract folders, then the documents returned by
        /// GetContractDocumentsNotTagged. An exception in either phase, including one wrapped in an
        /// AggregateException by a parallel loop, lands in the catch below and the method returns
        /// false. An exception caught inside UpdateContractDocumentMetadataAndPermission only drops
        /// that one contract's update.
        /// </summary>
        public bool UpdateGlobalUser(string accountID)
        {
            try
            {
                ContractManager.ContractManager objConMng = new ContractManager.ContractManager();
                oAuthManager.oAuthManager objAuthMng = new oAuthManager.oAuthManager("");
                IEnumerable<ContractsEntity> entities = null;
                List<PermissionUpdate> FolderPermission = new List<PermissionUpdate>();
                entities = objUtilityManager.GetEntitiesByAccountID<ContractsEntity>(accountID, "Contracts");
                IEnumerable<BusinessAreasEntity> arrBusinessArea = objUtilityManager.GetEntities<BusinessAreasEntity>(accountID, "BusinessAreas", "ParentBusinessAreaID", "0");
                // Names of top-level business areas (ParentBusinessAreaID "0") whose
                // DocLibCreation is anything but "BusinessArea", excluding the row keyed "0". Only
                // contracts in these areas, or contracts with UserAddedOutsideBA set, get their
                // folder permissions recomputed.
                string[] BALevelContAreas = arrBusinessArea.Where(c => c.RowKey != "0" && c.DocLibCreation != "BusinessArea").Select(c => c.BusinessAreaName).Distinct().ToArray();

                if (entities != null)
                {
                    // Keeps contracts that have a folder URL, use default permissions
                    // (CustomPermission exactly "No") and qualify by area. ToArray runs the filter
                    // once, so the parallel loop does not re-evaluate it.
                    entities = entities.Where(Con => !String.IsNullOrEmpty(Con.ContractDocumentsUrl) && Con.CustomPermission == "No" && (BALevelContAreas.Contains(Con.ContractArea) || !String.IsNullOrEmpty(Con.UserAddedOutsideBA))).ToArray();

                    // Any IsEnabled value other than "No", including null, counts as enabled.
                    // OrderBy and Where are deferred, so each consumer re-enumerates the query.
                    IEnumerable<UsersEntity> users = objUtilityManager.GetEntitiesByAccountID<UsersEntity>(accountID, "Users").OrderBy(a => a.UserName).Where(x => x.IsEnabled != "No");

                    // Up to 40 contracts are processed at once. A null result, meaning no folder
                    // URL or a logged exception, is skipped. List<T> is not thread-safe, so
                    // additions are locked.
                    Parallel.ForEach(entities, new ParallelOptions { MaxDegreeOfParallelism = 40 }, (ConEntity) =>
                    {
                        var dataToadd = UpdateContractDocumentMetadataAndPermission(accountID, ConEntity, users, objAuthMng, objConMng);
                        if (dataToadd != null)
                        {
                            lock (FolderPermission)
                            {
                                FolderPermission.Add(dataToadd);
                            }
                        }
                    });
                    // All folder updates go out in one batch after the loop, and nothing is sent
                    // when no contract produced an update.
                    if (FolderPermission.Count() > 0) { objAuthMng.UpdateFolderPermission(accountID, FolderPermission.ToArray()); }

                }
                // This phase runs even when the Contracts query returned null.
                var arrdocs = GetContractDocumentsNotTagged(accountID, "");
                // Untagged documents are resynchronised up to 10 at a time. usersPermArr,
                // usersPermAllArr and UserPermission are declared inside the loop, so each
                // parallel iteration works on its own variables.
                Parallel.ForEach(arrdocs, new ParallelOptions { MaxDegreeOfParallelism = 10 }, (doc) =>
                {
                    string[] usersPermArr = null;
                    string[] usersPermAllArr = null;
                    UserPermission UserPermission = new UserPermission();
                    var arr = GetUserEmail(accountID, doc.RowKey);
                    usersPermArr = arr.FullControl.Split(';').Where(FU => !String.IsNullOrEmpty(FU)).Select(FU => FU.Trim()).Distinct().ToArray();
                    usersPermAllArr = usersPermArr;
                    UserPermission.FullControl = string.Join(";", usersPermArr);
                    usersPermArr = arr.Contribute.Split(';').Where(CU => !String.IsNullOrEmpty(CU)).Select(CU => CU.Trim()).Distinct().ToArray();
                    usersPermAllArr = usersPermAllArr.Concat(usersPermArr).ToArray();
                    UserPermission.Contribute = string.Join(";", usersPermArr);
                    usersPermArr = arr.Readonly.Split(';').Where(RU => !String.IsNullOrEmpty(RU)).Select(RU => RU.Trim()).Distinct().ToArray();
                    usersPermAllArr = usersPermAllArr.Concat(usersPermArr).ToArray();
                    UserPermission.Readonly = string.Join(";", usersPermArr);
                    // No level-by-level removal happens here, so an address present in both
                    // FullControl and Readonly is sent in both lists.
                    objAuthMng.UpdateDocumentPermissionAndMetadata(accountID, "", doc.DocumentUrl, UserPermission.FullControl, UserPermission.Contribute, UserPermission.Readonly);

                });
                return true;

            }

            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : UpdateGlobalUser", accountID, LogPriority.Medium.ToString(), ModuleType.StorageHandler.ToString(), LogType.Error.ToString());
                return false;
            }


        }
        /// <summary>
        /// Grants the given users access to the folder of every public contract (IsPublic exactly
        /// "Yes") that has a non-empty folder URL. It returns true even when no such contract
        /// exists and nothing is sent.
        /// </summary>
        public bool AddNewUserPublicContract(string accountID, string UserMailID)
        {
            try
            {
                ContractManager.ContractManager objConMng = new ContractManager.ContractManager();
                IEnumerable<ContractsEntity> entities = null;
                entities = objUtilityManager.GetEntitiesByAccountID<ContractsEntity>(accountID, "Contracts");

                if (entities != null)
                {
                    string[] Arr = entities.Where(Con => Con.IsPublic == "Yes").Where(Cond => Cond.ContractDocumentsUrl != null && Cond.ContractDocumentsUrl != "").Select(Confurl => Confurl.ContractDocumentsUrl).ToArray();
                    string[] usersMail = UserMailID.Split(';').Where(UE => !String.IsNullOrEmpty(UE)).Select(UT => UT.Trim()).Distinct().ToArray();
                    if (Arr.Count() > 0)
                    {
                        oAuthManager.oAuthManager objAuthMange = new oAuthManager.oAuthManager("");
                        objAuthMange.AddNewUserContractFolder(accountID, Arr, usersMail);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : AddNewUserPublicContract", accountID, LogPriority.Medium.ToString(), ModuleType.StorageHandler.ToString(), LogType.Error.ToString());
                return false;
            }


        }

        /// <summary>
        /// Applies global-owner access for the given ';'-separated addresses in two steps. Contract
        /// folders are updated when any contract's owner list contains one of the addresses.
        /// Untagged documents are handled when any address belongs to an enabled user.
        /// </summary>
        public bool UpdateGlobalOwnerforContractFolder(string accountID, string UserMailID)
        {
            try
            {
                oAuthManager.oAuthManager oAuthManger = new oAuthManager.oAuthManager("");
                ContractManager.ContractManager objConMng = new ContractManager.ContractManager();
                IEnumerable<ContractsEntity> entities = null;
                var ltUpdateContract = new List<ContractsEntity>();
                entities = objUtilityManager.GetEntitiesByAccountID<ContractsEntity>(accountID, "Contracts");

                if (entities != null)
                {
                    entities = entities.Where(Con => Con.ContractDocumentsUrl != null && Con.ContractDocumentsUrl != "").ToArray();
                    if (entities.Count() > 0)
                    {
                        Parallel.ForEach(entities, new ParallelOptions { MaxDegreeOfParallelism = 40 }, (Contract) =>
                        {
                            var Conmail = objConMng.GetContractOwner(accountID, ((TableEntity)Contract).RowKey, true);
                            List<string> conincollection = Conmail.Split(';').ToList();
                            var data = UserMailID.Split(';').Intersect(conincollection);
                            if (data.Count() > 0)
                            {
                                // This assignment changes the entity held in the entities array
                                // itself; ContractsEntity is a reference type, as the TableEntity
                                // cast shows.
                                Contract.ShareMailIDs = Conmail;
                                // ltUpdateContract is a List, and it is added to from parallel
                                // iterations under a lock.
                                lock (ltUpdateContract)
                                {
                                    ltUpdateContract.Add(Contract);
                                }
                            }
                        });
                        // The folder update runs only when at least one contract's owners matched
                        // an address.
                        if (ltUpdateContract.Count() > 0)
                        {
                            string[] arremail = entities.Select(Confurl => Confurl.ContractDocumentsUrl).ToArray();
                            string[] usersMail = UserMailID.Split(';').Where(UE => !String.IsNullOrEmpty(UE)).Select(UT => UT.Trim()).Distinct().ToArray();
                            oAuthManger.UpdateGlobalOwnerforContractFolder(accountID, arremail, usersMail);
                        }
                    }
                }
                var ltUpdateUntagDocument = new List<DocumentEntity>();
                var arrDocuments = GetContractDocumentsNotTagged(accountID, "");
                var arrusers = objUtilityManager.GetEntitiesByAccountID<UsersEntity>(accountID, "Users").OrderBy(a => a.UserName).Where(x => x.IsEnabled != "No");
                // Each address of UserMailID is compared with the enabled users' O365EmailID, so the
                // document step runs when at least one of them is an enabled user's email exactly.
                var Users = arrusers.Where(u => UserMailID.Split(';').Select(UT => UT.Trim()).Contains(u.O365EmailID)).ToArray();
                // The whole document step is skipped when no address exactly equals an enabled
                // user's O365EmailID.
                if (Users.Length > 0)
                {
                    // Business areas of the matched users, e.g. "Sales; Legal" and "Legal" give
                    // [Sales, Legal].
                    string[] FullcontrolBA = Users.SelectMany(u => u.BusinessArea.Split(';')).Where(BAE => !String.IsNullOrEmpty(BAE)).Select(BAT => BAT.Trim()).Distinct().ToArray();
                    // The list of business areas these users hold is removed from each document's
                    // full-control list below.
                    FullcontrolBA = FullcontrolBA.Length > 0 ? FullcontrolBA : new string[] { };

                    // Up to 40 documents are compared at once, and only changed ones are
                    // collected.
                    Parallel.ForEach(arrDocuments, new ParallelOptions { MaxDegreeOfParallelism = 40 }, (doc) =>
                    {
                        var getArr = GetUserEmail(accountID, doc.RowKey);
                        // FullControl is split without trimming or dropping blanks, so an empty
                        // string yields one empty entry. Except also removes duplicates, because
                        // it works as a set operation.
                        var ArrFullcontrol = getArr.FullControl.Split(';').Distinct().Except(FullcontrolBA);
                        string FullControl = string.Join(";", ArrFullcontrol);
                        var ArrContribute = getArr.Contribute.Split(';').Distinct();
                        var arrRea = getArr.Readonly.Split(';').Distinct();
                        // RE joins read-only entries, then the reduced full-control entries, then
                        // contribute entries, in that order.
                        string RE = string.Join(";", arrRea.Concat(ArrFullcontrol).Concat(ArrContribute));
                        // A document is rewritten when its ShareMailIDs differs from either
                        // FullControl or RE.
                        if (FullControl != doc.ShareMailIDs || doc.ShareMailIDs != RE)
                        {
                            // Only the fields set below are carried on the new entity; all others
                            // keep their defaults.
                            DocumentEntity Documents = new DocumentEntity();
                            Documents.FolderID = doc.FolderID;
                            Documents.RowKey = doc.RowKey;
                            Documents.DocumentUrl = doc.DocumentUrl;

                            Documents.ShareMailIDs = string.Join(";", FullControl);
                            // When the reduced full-control list already equals ShareMailIDs, the
                            // read list is recomputed and the edit list is kept. Otherwise the
                            // edit list is rebuilt from global contract owners.
                            if (FullControl.Equals(doc.ShareMailIDs))
                            {
                                Documents.ReadMailIDs = string.Join(";", arrRea.Concat(ArrContribute));
                                Documents.EditMailIDs = doc.EditMailIDs;
                            }
                            else
                            {
                                // The Users table is queried again for every document that takes
                                // this branch.
                                var tenantusers = objUtilityManager.GetEntitiesByAccountID<UsersEntity>(accountID, "Users").OrderBy(a => a.UserName).Where(x => x.IsEnabled != "No");
                                var document = objUtilityManager.GetEntityByID<Cyvivik.eContracts365.TableEntities.DocumentEntity>("ContractDocuments", ((TableEntity)doc).RowKey);
                                // For each stored row of the document with UserCustomPermission
                                // "No", every enabled user whose UserType contains "Global
                                // Contract Owner" is added. Two such rows list each owner twice,
                                // and zero rows give an empty edit list.
                                var relavantuser = document.Where(c => c.UserCustomPermission == "No").SelectMany(cd => tenantusers.Where(td => td.UserType.Contains("Global Contract Owner")));
                                Documents.DocumentType = doc.DocumentType;
                                Documents.EditMailIDs = string.Join(";", relavantuser.Select(c => c.O365EmailID));

                            }

                            // ltUpdateUntagDocument is also added to from parallel iterations
                            // under a lock.
                            lock (ltUpdateUntagDocument)
                            {
                                ltUpdateUntagDocument.Add(Documents);
                            }
                        }
                    });
                    // The permission call runs only when at least one document changed.
                    if (ltUpdateUntagDocument.Count() > 0)
                    {
                        // The DocumentUrl of these entities is copied from the source document
                        // above.
                        string[] uerldoc = ltUpdateUntagDocument.Select(Docurl => Docurl.DocumentUrl).ToArray();
                        // The addresses are parsed as in AddNewUserPublicContract: split, drop
                        // blanks, trim, de-duplicate.
                        string[] usersMail = UserMailID.Split(';').Where(UE => !String.IsNullOrEmpty(UE)).Select(UT => UT.Trim()).Distinct().ToArray();
                        oAuthManger.UpdateUntaggedDocumentPermission(accountID, uerldoc, usersMail);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : UpdateGlobalOwnerforContractFolder", accountID, LogPriority.Medium.ToString(), ModuleType.StorageHandler.ToString(), LogType.Error.ToString());
                return false;
            }
        }
        /// <summary>
        /// Builds the PermissionUpdate for one contract's folder. It returns null when the contract
        /// is null, has no folder URL, or an exception is logged. Custom-permission contracts map
        /// stored user names to emails and add global contract owners to full control; other
        /// contracts take emails from ContractManager.GetUserEmail. Each address then keeps only
        /// its highest level, and public contracts grant read-only to every other user in users.
        /// </summary>
        public PermissionUpdate UpdateContractDocumentMetadataAndPermission(string TenantID, ContractsEntity ContractDetails, IEnumerable<UsersEntity> users,oAuthManager.oAuthManager objAuthMng,ContractManager.ContractManager objConMng)
        {
            objAuthMng = new oAuthManager.oAuthManager("");
            PermissionUpdate PU = null;
            try
            {
                // Lower-cased, trimmed addresses of all passed-in users, used only to extend
                // read-only access for public contracts.
                var arruser = users.Select(u => u.O365EmailID.ToLower().Trim()).Distinct().ToArray();
                if (ContractDetails != null)
                {
                    if (ContractDetails != null && !string.IsNullOrEmpty(ContractDetails.ContractDocumentsUrl))
                    {
                        UserPermission UserPermission = null;
                        // Any value other than exactly "No", including null, takes the custom
                        // branch. UpdateGlobalUser only passes contracts with "No".
                        if (ContractDetails.CustomPermission != "No")
                        {
                            UserPermission = new UserPermission();
                            string[] UserListCollection = new string[] { };
                            IEnumerable<UsersEntity> UserDetailsList = null;
                            // Emails of users whose UserType contains "Global Contract Owner";
                            // these are added to full control below.
                            var UsersEntity = users.Where(c => c.UserType.Contains("Global Contract Owner")).Select(c => c.O365EmailID).ToArray();
                            if (!String.IsNullOrEmpty(ContractDetails.FullControlPermissions))
                            {
                                UserListCollection = ContractDetails.FullControlPermissions.Split(';').Where(x => !String.IsNullOrEmpty(x)).Select(x => x.Trim()).Distinct().ToArray();
                                // Stored names are matched to UserName exactly and
                                // case-sensitively. Names with no matching user are dropped
                                // without notice.
                                UserDetailsList = (users).Where(FUL => UserListCollection.Any(ULC => FUL.UserName.Equals(ULC))).ToArray();
                                UserPermission.FullControl = string.Join(";", UserDetailsList.Select(UD => UD.O365EmailID).ToArray());
                            }
                            UserPermission.FullControl = UserPermission.FullControl + ";" + string.Join(";", UsersEntity);
                            if (!String.IsNullOrEmpty(ContractDetails.ReadWritePermissions))
                            {
                                UserListCollection = ContractDetails.ReadWritePermissions.Split(';').Where(x => !String.IsNullOrEmpty(x)).Select(x => x.Trim()).Distinct().ToArray();
                                UserDetailsList = (users).Where(FUL => UserListCollection.Any(ULC => FUL.UserName.Equals(ULC))).ToArray();
                                UserPermission.Contribute = string.Join(";", UserDetailsList.Select(UD => UD.O365EmailID).ToArray());
                            }
                            if (!String.IsNullOrEmpty(ContractDetails.ReadOnlyPermissions))
                            {
                                UserListCollection = ContractDetails.ReadOnlyPermissions.Split(';').Where(x => !String.IsNullOrEmpty(x)).Select(x => x.Trim()).Distinct().ToArray();
                                UserDetailsList = (users).Where(FUL => UserListCollection.Any(ULC => FUL.UserName.Equals(ULC))).ToArray();
                                UserPermission.Readonly = string.Join(";", UserDetailsList.Select(UD => UD.O365EmailID).ToArray());
                            }
                        }
                        else
                        {
                            // A ContractManager is created only when the caller passed null.
                            if (objConMng == null) { objConMng = new Cyvivik.eContracts365.ContractManager.ContractManager();}
                            UserPermission =   objConMng.GetUserEmail(TenantID, ContractDetails.RowKey);
                        } 

                        var fullControlUsers = UserPermission.FullControl.Split(';').Where(FLUC => !String.IsNullOrEmpty(FLUC)).Select(FLCU => FLCU.Trim()).Distinct().ToArray();
                        var contribUsers = UserPermission.Contribute.Split(';').Where(CNUC => !String.IsNullOrEmpty(CNUC)).Select(CNUC => CNUC.Trim()).Distinct().ToArray();
                        var reaUsers = UserPermission.Readonly.Split(';').Where(ROUC => !String.IsNullOrEmpty(ROUC)).Select(ROUC => ROUC.Trim()).Distinct().ToArray();
                        // Each address keeps only its highest level. For example, full a@x,
                        // contribute a@x;b@x and read a@x;b@x;c@x give full a@x, contribute b@x
                        // and read c@x. These comparisons are case-sensitive.
                        reaUsers = reaUsers.Except(fullControlUsers).ToArray();
                        reaUsers = reaUsers.Except(contribUsers).ToArray();
                        contribUsers = contribUsers.Except(fullControlUsers).ToArray();
                        string[] AllSelectedUsers = fullControlUsers.Concat(contribUsers).ToArray().Concat(reaUsers).ToArray();
                        // For public contracts, every passed-in user not already listed at any
                        // level is appended to read-only, compared by lower-cased, trimmed
                        // address.
                        if (ContractDetails.IsPublic == "Yes") { reaUsers = reaUsers.Concat((arruser.Where(u => !AllSelectedUsers.Contains(u.ToLower().Trim())).Select(u => u.ToLower().Trim()).Distinct().ToArray())).ToArray(); }

                        // Each permission level is joined with ';' and keyed by the contract's
                        // RowKey and folder URL.
                        PU = new PermissionUpdate();
                        PU.ContractID = ContractDetails.RowKey;
                        PU.DocumentURL = ContractDetails.ContractDocumentsUrl;
                        PU.FullControllPermission = String.Join(";", fullControlUsers);
                        PU.ContributePermission = String.Join(";", contribUsers);
                        PU.ReadOnlyPermission = String.Join(";", reaUsers);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so the caller receives PU as it stands, which is
                // null whenever the failure happened before PU was created.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : UpdateContractDocumentMetadataAndPermission", TenantID, LogPriority.Medium.ToString(), ModuleType.StorageHandler.ToString(), LogType.Error.ToString());
            }
            return PU;
        }
        #endregion
    }

}
