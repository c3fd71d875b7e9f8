/*
 * Reads and writes tenant-scoped contract and workflow data in Azure Table storage, and rebuilds a
 * contract's permission lists. The table methods create the shared TableStorageHandler on first
 * use. Each method does its work inside a try block. On failure it logs the exception through the
 * shared error log and returns the default it started with. The contract lookups read from
 * ContractCache when an HttpContext is present and query table storage otherwise.
 * UpdateContractPermission merges business-area members, people named on the contract and
 * contract-type roles into three permission tiers, records a UserActivity row and then saves the
 * contract through UpdateContract.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Configuration;


using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.CacheManager;
using LinqKit;
using System.Xml.XPath;
using System.Collections;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {
        #region Public Methods

        #region WorkFlow
        /// <summary>
        /// Returns a tenant's workflow tasks, newest first by Timestamp, narrowed by each filter
        /// argument that is not null or empty. Returns null if building the query fails.
        /// </summary>
        public IEnumerable<WorkflowTaskEntity> GetWorkflowTasks(string tenantID, string workflowID, string stageID, string status)
        {
            IEnumerable<WorkflowTaskEntity> result = null;
            try
            {
                // objTableStorage is a shared field, created here on first use and reused by later
                // calls on the same instance.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable table = objTableStorage.GetTableReference("WorkflowTasks");
                table.CreateIfNotExists();

                // Every query is confined to the tenant's partition, and the optional filters
                // below are ANDed onto it.
                string tasksFilter = TableQuery.GenerateFilterCondition("PartitionKey",
                                                                               QueryComparisons.Equal,
                                                                               tenantID);
                if (!string.IsNullOrEmpty(workflowID))
                {
                    tasksFilter = TableQuery.CombineFilters(
                        tasksFilter, TableOperators.And,
                        TableQuery.GenerateFilterCondition("WorkflowID", QueryComparisons.Equal,
                                                                workflowID));
                }
                if (!string.IsNullOrEmpty(stageID))
                {
                    // StageID is stored as an integer, so the text is converted. A non-numeric
                    // stageID such as "2a" throws, is logged, and the method returns null.
                    tasksFilter = TableQuery.CombineFilters(
                        tasksFilter, TableOperators.And,
                        TableQuery.GenerateFilterConditionForInt("StageID", QueryComparisons.Equal, Convert.ToInt32(stageID)));
                }
                if (!string.IsNullOrEmpty(status))
                {
                    tasksFilter = TableQuery.CombineFilters(
                        tasksFilter, TableOperators.And,
                        TableQuery.GenerateFilterCondition("Status", QueryComparisons.Equal,
                                                                status));
                }
                var query = new TableQuery<WorkflowTaskEntity>().Where(tasksFilter);
                // OrderByDescending is deferred, so the table is read and sorted when the caller
                // enumerates the result, not inside this try block.
                result = table.ExecuteQuery(query).OrderByDescending(t => t.Timestamp);

            }
            catch (Exception ex)
            {              

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetWorkflowTasks", tenantID, LogPriority.High.ToString(), Enum.GetName(typeof(ModuleType), ModuleType.Utility), LogType.Error.ToString(), workflowID, stageID, status);

            }
            return result;
        }

        #endregion

        #region Contracts
        /// <summary>
        /// Loads every related-contract row in the tenant's partition. ToList runs the query here,
        /// and on failure the empty list created first is returned.
        /// </summary>
        public List<RelatedContractsEntity> GetRelatedContractsAll(string tenantID)
        {
            List<RelatedContractsEntity> result = new List<RelatedContractsEntity>();

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable table = objTableStorage.GetTableReference("RelatedContracts");
                table.CreateIfNotExists();

                string filter = TableQuery.GenerateFilterCondition("PartitionKey",
                                                                                  QueryComparisons.Equal,
                                                                                  tenantID);
                var query = new TableQuery<RelatedContractsEntity>().Where(filter);
                result = table.ExecuteQuery(query).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetRelatedContractsAll", tenantID, LogPriority.High.ToString(), Enum.GetName(typeof(ModuleType), ModuleType.Contract), LogType.Error.ToString());
            }

            return result;
        }

        /// <summary>
        /// Merges the given related-contract entities into the RelatedContracts table in one call
        /// and reports whether the merge succeeded; an exception yields false. tenantID is not
        /// passed to the merge and is used only when logging.
        /// </summary>
        public bool UpdateRelatedContractBulk(string tenantID, IEnumerable<RelatedContractsEntity> relatedContractsEntity)
        {
            bool result;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }               
                result = objTableStorage.MergeBulk("RelatedContracts", relatedContractsEntity, true);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : UpdateRelatedContractBulk", tenantID, LogPriority.High.ToString(), Enum.GetName(typeof(ModuleType), ModuleType.Contract), LogType.Error.ToString(), "");
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Looks up one contract by partition (accountID) and row key (contractID) and returns its
        /// Status. Returns null when the contract is missing or the lookup fails.
        /// </summary>
        public string GetContractStatus(string accountID, string contractID)
        {
            ContractsEntity ContractDetailEntity = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable table = objTableStorage.GetTableReference("Contracts");
                table.CreateIfNotExists();

                string filter = TableQuery.CombineFilters(
                                                    TableQuery.GenerateFilterCondition("PartitionKey",
                                                                                       QueryComparisons.Equal,
                                                                                       accountID),
                                                   TableOperators.And,
                                                   TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal,
                                                                                        contractID)
                                                        );
                var query = new TableQuery<ContractsEntity>().Where(filter);
                var result = table.ExecuteQuery(query);

                // PartitionKey plus RowKey identifies at most one row, so First is that contract.
                if (result.Count() > 0)
                    ContractDetailEntity = result.First();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractStatus", accountID, LogPriority.High.ToString(), Enum.GetName(typeof(ModuleType), ModuleType.Contract), LogType.Error.ToString(), contractID);
            }


            return ContractDetailEntity != null ? ContractDetailEntity.Status : null;
        }

        /// <summary>
        /// Finds contracts whose title equals the given title or a second form of it built below,
        /// either exactly or ignoring case. A null or empty title returns null straight away.
        /// </summary>
        public IEnumerable<ContractsEntity> GetContractByTitle(string accountID, string ContractTiltle)
        {
            IEnumerable<ContractsEntity> result = null;
            try
            {
                if (String.IsNullOrEmpty(ContractTiltle))
                    return null;

                string SecondcontractTiltle = Regex.Replace(ContractTiltle, "/[\\*\\|\\,\\\"\\:\\<\\>\\[\\}\\{\\}\\'\\(\\)\\&\\#\\%\\.\\-\\!]/g", "");
                // Each double quote gains a leading backslash, so the title Say "Hi" becomes Say
                // \"Hi\".
                SecondcontractTiltle = SecondcontractTiltle.Replace("\"", "\\\"");
                // Every forward slash is removed, so "A/B" becomes "AB".
                SecondcontractTiltle = SecondcontractTiltle.Replace("/", "");
                SecondcontractTiltle = Regex.Replace(SecondcontractTiltle, "/\\//g", "");
                SecondcontractTiltle = Regex.Replace(SecondcontractTiltle, "/\\s\\s+/g", " ").Trim();

                // Inside a web request, the tenant's contracts come from ContractCache and are
                // matched in memory. Elsewhere the table query through CloudExtensions is used,
                // and it receives only the original title, not the second form.
                if (System.Web.HttpContext.Current != null)
                {
                    ContractCache objCache = new ContractCache();
                    List<ContractsEntity> ContractList = objCache.GetContractCache(accountID).ToList();
                    // For example, a stored title "Master Agreement" matches the input "master
                    // agreement" through the lower-cased comparison. The query is deferred and
                    // runs when the caller enumerates.
                    result = from con in ContractList
                             where
                             con.ContractTitle == ContractTiltle
                             || con.ContractTitle == SecondcontractTiltle
                             || (con.ContractTitle.ToLower() == ContractTiltle.ToLower())
                             || (con.ContractTitle.ToLower() == SecondcontractTiltle.ToLower())
                             select con;
                }
                else
                {
                    result = CloudExtensions.EqualContractTitle<ContractsEntity>("Contracts", accountID, ContractTiltle, "ContractTitle");
                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractByTitle", accountID, LogPriority.High.ToString(), Enum.GetName(typeof(ModuleType), ModuleType.Contract), LogType.Error.ToString());
            }
            return result;
        }

        /// <summary>
        /// Returns the first contract whose ContractNumber equals the given number, or null when
        /// none matches or the lookup fails.
        /// </summary>
        public ContractsEntity GetContractByNumber(string accountID, string ContractNumber)
        {
            ContractsEntity result = null;
            try
            {
                if (System.Web.HttpContext.Current != null)
                {
                    ContractCache objContractCache = new ContractCache();
                    var cachedContracts = objContractCache.GetContractCache(accountID);
                    // The comparison is case-sensitive, and with duplicate numbers only the first
                    // cached contract is returned.
                    result = cachedContracts.Where(u => u.ContractNumber == ContractNumber).FirstOrDefault();
                }
                else
                {

                    var matches = CloudExtensions.EqualContractNumber<ContractsEntity>("Contracts", accountID, ContractNumber, "ContractNumber");
                    // A null result from CloudExtensions is treated as no match.
                    if (matches != null)
                    {
                        result = matches.FirstOrDefault();
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractByNumber", accountID, LogPriority.High.ToString(), Enum.GetName(typeof(ModuleType), ModuleType.Contract), LogType.Error.ToString());
            }
            return result;
        }

        /// <summary>
        /// Returns the tenant's contracts whose CompanyProfile lists the given profile name.
        /// Returns null if the lookup fails, for example when companyprofile is null and Trim
        /// throws.
        /// </summary>
        public IEnumerable<ContractsEntity> GetContractsByCompanyprofileAll(string accountID, string companyprofile)
        {
            IEnumerable<ContractsEntity> result = null;
            try
            {
                // Trimming here mirrors the trimming of each stored name in the filter below, so "
                // Beta " finds "Alpha; Beta".
                companyprofile = companyprofile.Trim();

                if (System.Web.HttpContext.Current != null)
                {
                    ContractCache objContractCache = new ContractCache();

                    result = objContractCache.GetContractCache(accountID);
                }
                else
                {
                    // Outside a web request, the full contract set is read through GetContracts
                    // instead of the cache.
                    result = this.GetContracts(accountID);
                }

                // CompanyProfile holds ';'-separated names that are trimmed and compared
                // case-sensitively. For example, "Alpha; Beta" matches "Beta" but not "beta". The
                // filter is deferred and runs when the caller enumerates. A contract with a null
                // CompanyProfile does not match.
                result = result.Where(c => c.CompanyProfile != null && c.CompanyProfile.Split(';')
                    .Where(x => !string.IsNullOrEmpty(x))
                    .Select(x => x).Any(x => x.Trim().Equals(companyprofile)));

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractsBycompanyprofileAll", accountID, LogPriority.High.ToString(), Enum.GetName(typeof(ModuleType), ModuleType.Contract), LogType.Error.ToString(), companyprofile);
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Rebuilds ltContract's FullControlPermissions, ReadWritePermissions, ReadOnlyPermissions
        /// and ContractRoleUsers, then records a UserActivity row and saves the contract through
        /// UpdateContract. An exception outside the inner role block is logged and skips every
        /// remaining step.
        /// </summary>
        public void UpdateContractPermission(string TenantID, ContractsEntity ltContract)
        {
            try
            {
                if (objUtilityManager == null)
                {
                    objUtilityManager = new UtilityManager.UtilityManager();
                }
                // Users are sorted by UserName, so business-area members appear in name order in
                // the joined strings.
                var allUsers = objUtilityManager.GetEntitiesByAccountID<UsersEntity>(TenantID, "Users").OrderBy(a => a.UserName);
                // First pass, full control: users whose BusinessArea, split on ';', has an entry
                // equal to the contract's BusinessAreaPath. Entries are not trimmed, so "Legal;
                // Sales" yields " Sales", which does not match "Sales".
                var ltbusinessAreaMembers = allUsers.Where(a => a.BusinessArea != null && a.BusinessArea.Split(';').Contains(ltContract.BusinessAreaPath));
                string[] loFull = ltbusinessAreaMembers.Select(n => n.UserName).Distinct().ToArray();
                // Named people are appended. A null field adds nothing because C# concatenation
                // treats null as empty: managers "a@x; b@x" with a null ProjectManager give a@x
                // and b@x.
                loFull = loFull.Concat((ltContract.ContractManagers + ";" + ltContract.BusinessAreaOwners + ";" + ltContract.ProjectManager).Split(';')).ToArray();
                // Names are trimmed, and blanks and the placeholder "Not Assigned" are dropped
                // before de-duplication.
                loFull = loFull.Where(n => n.Trim() != "" && n.Trim()!="Not Assigned").Select(n => n.Trim()).Distinct().ToArray();
                ltContract.FullControlPermissions = string.Join("; ", loFull);

                // Read/write pass: the same pattern with BusinessAreaContribute, plus approvers,
                // reviewers, signees and internal sharing. Overlap with full control is resolved
                // further down.
                ltbusinessAreaMembers = allUsers.Where(a => a.BusinessAreaContribute.Split(';').Contains(ltContract.BusinessAreaPath));
                string[] loRW = ltbusinessAreaMembers.Select(n => n.UserName).Distinct().ToArray();
                loRW = loRW.Concat((ltContract.Approvers + ";" + ltContract.Reviewers + ";" + ltContract.Signees + ";" + ltContract.SharedwithInternal).Split(';')).ToArray();
                loRW = loRW.Where(n => n.Trim() != "" && n.Trim()!="Not Assigned").Select(n => n.Trim()).Distinct().ToArray();
                ltContract.ReadWritePermissions = string.Join("; ", loRW);

                // Read-only pass: BusinessAreaRead members, plus area administrators, the
                // requestor and CC users.
                ltbusinessAreaMembers = allUsers.Where(a => a.BusinessAreaRead.Split(';').Contains(ltContract.BusinessAreaPath));
                string[] loRO = ltbusinessAreaMembers.Select(n => n.UserName).Distinct().ToArray();
                loRO = loRO.Concat((ltContract.ContractAreaAdministrators +";" + ltContract.Requestor + ";" + ltContract.CCUsers).Split(';')).ToArray();
                loRO = loRO.Where(n => n.Trim() != "" && n.Trim() != "Not Assigned").Select(n => n.Trim()).Distinct().ToArray();
                ltContract.ReadOnlyPermissions = string.Join("; ", loRO);
                try
            {
                List<string> FullCont=new List<string>();
                List<string> ReadWrtCont = new List<string>();
                List<string> RoCont = new List<string>();

                List<string> Contract_rUsers = new List<string>();
                IEnumerable<ContractRoleEntity> ltRoles = null;
                IContractsEntity objIContractsEntity = new IContractsEntity();
                // Loads the stored contract as a property bag keyed by property name; role names
                // are looked up in it below.
                objIContractsEntity = this.GetContractDetails(TenantID, ltContract.RowKey);


                //Get the Contract Roles for the given type
                ltRoles = objUtilityManager.GetRolesByContractType(TenantID, ltContract.ContractType);
                // Roles defined for this contract type decide which contract properties hold the
                // emails for each tier.
                if (ltRoles != null)
                {
                    foreach (ContractRoleEntity objRole in ltRoles)
                    {
                        //Get through individual roles and their emails and assign permissions
                        string _RoleName = objRole.ContractRoleName;
                        // Only the labels "Full Control", "Read/Write" and "Read Only" are
                        // handled; a role with any other label adds nobody.
                        string _RolePermission = objRole.PermissionLabel;

                        //Is Role Valid? - has a property value?
                        if (objIContractsEntity.ContainsKey(_RoleName))
                        {
                            // The property holds ';'-separated emails, which are trimmed with
                            // blanks dropped. A role with no matching property is skipped.
                            string _RoleEmail = objIContractsEntity[_RoleName].StringValue;
                            List<string> _lst = new List<string>();
                            if (String.IsNullOrEmpty(_RoleEmail))
                                _lst = new List<string>();
                            else
                                _lst = _RoleEmail.Split(';').Where(x => !string.IsNullOrEmpty(x.Trim())).Select(x => x.Trim()).ToList();
                            // After each role the tiers are kept disjoint, with priority Full
                            // Control, then Read/Write, then Read Only. A later higher role
                            // therefore pulls a name out of the lower tiers.
                            if (_RolePermission == "Full Control")
                            {
                                FullCont.AddRange(_lst);
                                FullCont = FullCont.Distinct().ToList();
                                //Full control is the highest priority permission
                                ReadWrtCont = ReadWrtCont.Where(x => !FullCont.Contains(x)).ToList();
                                RoCont = RoCont.Where(x => !ReadWrtCont.Contains(x)).ToList();
                                RoCont = RoCont.Where(x => !FullCont.Contains(x)).ToList();
                                
                            }
                            else if (_RolePermission == "Read/Write")
                            {
                                ReadWrtCont.AddRange(_lst);

                                ReadWrtCont = ReadWrtCont.Distinct().ToList();
                                // A name already in full control is not kept in read/write, even
                                // when this role lists it.
                                ReadWrtCont = ReadWrtCont.Where(x => !FullCont.Contains(x)).ToList();
                                RoCont = RoCont.Where(x => !ReadWrtCont.Contains(x)).ToList();
                                RoCont = RoCont.Where(x => !FullCont.Contains(x)).ToList();
                                
                                
                            }
                            else if (_RolePermission == "Read Only")
                            {
                                RoCont.AddRange(_lst);

                                RoCont = RoCont.Distinct().ToList();

                                ReadWrtCont = ReadWrtCont.Where(x => !FullCont.Contains(x)).ToList();
                                RoCont = RoCont.Where(x => !ReadWrtCont.Contains(x)).ToList();
                                RoCont = RoCont.Where(x => !FullCont.Contains(x)).ToList();
                                
                            }
                        }
                    }
                }
                // The first-pass strings are split back into trimmed lists and merged with the
                // role-derived tiers.
                List<string> _lstFullCont = ltContract.FullControlPermissions.Split(';').Where(c => !string.IsNullOrEmpty(c.Trim())).Select(c => c.Trim()).ToList();
                List<string> _lstROCont = ltContract.ReadOnlyPermissions.Split(';').Where(c => !string.IsNullOrEmpty(c.Trim())).Select(c => c.Trim()).ToList();
                List<string> _lstReadWrtCont = ltContract.ReadWritePermissions.Split(';').Where(c => !string.IsNullOrEmpty(c.Trim())).Select(c => c.Trim()).ToList(); 
                _lstFullCont.AddRange(FullCont);
                _lstFullCont = _lstFullCont.Distinct().ToList();
                _lstROCont.AddRange(RoCont);
                _lstROCont = _lstROCont.Distinct().ToList();
                _lstReadWrtCont.AddRange(ReadWrtCont);
                _lstReadWrtCont = _lstReadWrtCont.Distinct().ToList();

                // ContractRoleUsers holds only the role-derived names, not business-area members
                // or the people named in the first pass.
                Contract_rUsers.AddRange(FullCont);
                Contract_rUsers.AddRange(RoCont);
                Contract_rUsers.AddRange(ReadWrtCont);
                Contract_rUsers = Contract_rUsers.Distinct().ToList();

                //remove any duplicates(giving Full Control priority then read/write) due to business area clashes(updated business are will have dupliactes
                _lstROCont = _lstROCont.Except(_lstFullCont).ToArray().Except(_lstReadWrtCont).ToList();


                // Read/write keeps only names absent from full control, so a@x listed in both
                // ContractManagers and Approvers ends up only in FullControlPermissions. Except
                // compares case-sensitively and also removes duplicates.
                _lstReadWrtCont = _lstReadWrtCont.Except(_lstFullCont).ToList();


                // The lists are written back joined with "; ", the same separator the first pass
                // used.
                ltContract.FullControlPermissions = String.Join("; ", _lstFullCont);
                ltContract.ReadOnlyPermissions = String.Join("; ", _lstROCont);
                ltContract.ReadWritePermissions = String.Join("; ", _lstReadWrtCont);
                ltContract.ContractRoleUsers = String.Join("; ", Contract_rUsers);

            }
            catch
            {
              }

                // An exception in the role block is swallowed by the empty catch. The permission
                // fields then keep whatever values they held when it threw, and the steps below
                // still run.
                UserActivityEntity loActivity = new UserActivityEntity();
                loActivity.ActionType = "Update";
                loActivity.Activity = "Permission Updated: " + ltContract.ContractTitle + "; Contract Type: " + ltContract.ContractType;
                loActivity.Object = "Contract";
                loActivity.ObjectID = ltContract.RowKey;
                loActivity.ParentObject = "";
                loActivity.ParentObjectID = "";
                loActivity.UserID = ltContract.ModifiedBy;
                loActivity.PartitionKey = TenantID;
                // The activity row goes in the tenant's partition, with its row key from
                // GenerateRowKey.
                loActivity.RowKey = objTableStorage.GenerateRowKey();
                objTableStorage.InsertItem("UserActivity", loActivity, true);
                // The activity row is written before the contract, so if UpdateContract throws,
                // the activity is already recorded and the error is logged below.
                UpdateContract(TenantID,ltContract.RowKey,ltContract, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : UpdateContractPermission", TenantID, LogPriority.High.ToString(), Enum.GetName(typeof(ModuleType), ModuleType.Contract), LogType.Error.ToString());
            }
        }

        #endregion

    }
}
