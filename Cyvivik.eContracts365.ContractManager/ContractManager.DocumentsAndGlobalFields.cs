/*
 * Reads and writes one account's contract data in cloud table storage: a contract's documents, the
 * account's document templates, contracts that carry a related clause, and the tenant's global
 * field configuration. It also builds default permission lists for a contract, and adds time to a
 * per-status counter when a contract's status changes. Every method creates the shared table
 * storage handler and error logger fields on first use. Each method catches every exception, logs
 * it and returns whatever result it had built so far instead of throwing. SaveGlobalFields stores
 * nine text settings as UTF-8 byte arrays, and GetGlobalFields turns them back into text.
 */
using System;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;
using LinqKit;

namespace Cyvivik.eContracts365.ContractManager
{
    #region eContracts 3.6 Namespaces
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Microsoft.WindowsAzure.Storage.Table;
    using Cyvivik.eContracts365.TableEntities;
    #endregion

    public partial class ContractManager
    {
        #region Get Functions

        /// <summary>
        /// Returns the account's documents that belong to the given contract, leaving out any in
        /// the recycle bin or marked not to display. Returns null if the query or table access
        /// fails.
        /// </summary>
        public IEnumerable<DocumentEntity> GetContractDocuments(string accountID, string contractID)
        {
            IEnumerable<DocumentEntity> documents = null;
            try
            {
                // The storage handler is a field shared by every method of the class, so it is
                // built once and then reused.
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }
                CloudTable dataTable = objTableStorage.GetTableReference("ContractDocuments");
                // CreateIfNotExists lets the first query against a new account's storage succeed
                // instead of failing on a missing table. It costs one storage request on every
                // call.
                dataTable.CreateIfNotExists();

                // The partition and ContractID conditions are applied by the table service. The
                // recycle-bin and display checks below run in memory on the rows that come back.
                var query = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), "and", TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID)));
                // to exclude archived documents
                documents = dataTable.ExecuteQuery<DocumentEntity>(query).Where(d => d.InRecycleBin != "Yes" && d.NotoDisplay != "True").ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The contract ID goes to the log as well, so a failure can be traced to the
                // contract as well as the account.
                objErrorLog.LogError(ex, "ContractManager : GetContractDocuments", accountID, LogPriority.High.ToString(), ModuleType.BusinessLogic.ToString(), LogType.Database.ToString(), contractID);
            }
            return documents;
        }

        /// <summary>
        /// Get All contrcat templates
        /// </summary>
        public IEnumerable<DocumentTemplateEntity> GetAllContractTemplate(string accountID)
        {
            // Stays null if anything fails, so callers must check for null before they enumerate.
            IEnumerable<DocumentTemplateEntity> listContractTemplates = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }
                CloudTable dataTable = objTableStorage.GetTableReference("TemplateDocuments");
                dataTable.CreateIfNotExists();
                // Every template in the account's partition is returned, with no filter on status
                // or deletion.
                var query = new TableQuery<DocumentTemplateEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                // ToList runs the lazy ExecuteQuery inside the try block, so storage errors are
                // caught here and not later when the caller enumerates.
                listContractTemplates = dataTable.ExecuteQuery<DocumentTemplateEntity>(query).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractTemplate", accountID, LogPriority.High.ToString(), ModuleType.BusinessLogic.ToString(), LogType.Database.ToString());
            }
            return listContractTemplates;
        }

        /// <summary>
        /// To get the contracts with clauses
        /// </summary>
        public IEnumerable<ContractsEntity> GetRelateClauseContracts(string accountID)
        {
            // Stays null when the query fails.
            IEnumerable<ContractsEntity> documents = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }
                CloudTable dataTable = objTableStorage.GetTableReference("Contracts");
                dataTable.CreateIfNotExists();
                var query1 = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // The service-side filter keeps only the account's contracts whose RelatedClause
                // is not the empty string.
                var query2 = TableQuery.GenerateFilterCondition("RelatedClause", QueryComparisons.NotEqual, "");
                var combinedFilter = TableQuery.CombineFilters(query1, "and", query2);
                combinedFilter = TableQuery.CombineFilters(combinedFilter, "and", TableQuery.GenerateFilterCondition("RelatedClause", QueryComparisons.NotEqual, null));
                var finalQry = new TableQuery<ContractsEntity>().Where(combinedFilter);

                // ToList fetches every row while inside the try block. OrderBy and Where then run
                // lazily over that in-memory list, so enumerating the result later makes no
                // further storage calls. Recycled contracts and drafts are dropped here rather
                // than on the server.
                documents = dataTable.ExecuteQuery<ContractsEntity>(finalQry).ToList().OrderBy(a=>a.PartitionKey).Where(contract => contract.InRecycleBin != "Yes" && contract.IsDraft != "Yes");
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The account ID is not passed to the log here, so failures from this method are
                // logged with an empty account.
                objErrorLog.LogError(ex, "ContractManager : GetRelateClauseContracts", "", LogPriority.High.ToString(), ModuleType.BusinessLogic.ToString(), LogType.Database.ToString());
            }
            return documents;
        }

        /// <summary>
        /// Get Contract Default Permissions on Business Area
        /// </summary>
        public UserPermission GetContractDefaultPermission(string TenantID, string contractID)
        {
            // Created before the try block, so callers always get an object back. If a step fails,
            // any lists not yet assigned keep their default values.
            UserPermission BusinessArearecords = new UserPermission();

            try
            {
                // If no contract is found and null comes back, reading BusinessAreaPath below
                // throws. The exception is caught and logged, and the result comes back with no
                // lists set.
                ContractsEntity ltContract = GetContractDetails(TenantID, "", contractID, "", "");

                // OrderBy is deferred, so the sort runs again each time one of the three
                // business-area filters below enumerates UserData.
                IEnumerable<UsersEntity> UserData = objUtilityManager.GetEntitiesByAccountID<UsersEntity>(TenantID, "Users").OrderBy(a => a.UserName);
                IEnumerable<UsersEntity> BusinessArea = null;
                string[] UsersName = new string[0];

                //For users with FullControl / Contribute access have BA Read(Default set in CMA)

                //Full Control
                //Contract Managers, Project Manager and users included in the respective Business area
                if (!string.IsNullOrEmpty(ltContract.BusinessAreaPath))
                {
                    // A user matches when one of the semicolon-separated entries in their
                    // business-area column equals the contract's BusinessAreaPath exactly. Partial
                    // paths do not match, and a null column matches nothing.
                    BusinessArea = UserData.Where(a => (a.BusinessArea ?? "").Split(';').Contains(ltContract.BusinessAreaPath));
                    UsersName = BusinessArea.Select(n => n.UserName).Distinct().ToArray();
                }

                // Concatenating a null string yields an empty string. For example,
                // ContractManagers "Ann; Bob" with a null ProjectManager gives "Ann; Bob;", which
                // splits into "Ann", " Bob" and an empty entry.
                UsersName = UsersName.Concat((ltContract.ContractManagers + ';' + ltContract.ProjectManager).Split(';')).ToArray();
                // Trimming happens before Distinct, so " Bob" from the manager list and "Bob" from
                // the business area become one entry. Blank entries and the "Not Assigned"
                // placeholder are removed. Distinct compares case-sensitively, so "bob" and "Bob"
                // both stay.
                UsersName = UsersName.Where(n => n.Trim() != "" && n.Trim() != "Not Assigned").Select(n => n.Trim()).Distinct().ToArray();
                // Names are joined with "; ", which gives "Ann; Bob" for the example above. A user
                // can also appear in the Contribute or Readonly lists, because the three lists are
                // never checked against each other.
                BusinessArearecords.FullControl = string.Join("; ", UsersName);
                 
                //Contribute Access 
                //Reviewers, Approvers, Signees (Display only) and users include in the respective Business area Contribute                
                if (!string.IsNullOrEmpty(ltContract.BusinessAreaPath))
                {
                    // Business-area users are matched in the same way as for Full Control, but
                    // against the Contribute column.
                    BusinessArea = UserData.Where(a => (a.BusinessAreaContribute ?? "").Split(';').Contains(ltContract.BusinessAreaPath));
                    UsersName = BusinessArea.Select(n => n.UserName).Distinct().ToArray();
                }
                else
                {
                    // The reset is needed because UsersName still holds the Full Control names.
                    // Without it, those users would also be written into the Contribute list when
                    // the contract has no business area.
                    BusinessArea = null;
                    UsersName = new string[0];
                }

                // Anyone the contract is shared with internally is added to the Contribute list,
                // along with approvers, reviewers and signees.
                UsersName = UsersName.Concat((ltContract.Approvers + ';' + ltContract.Reviewers + ';' + ltContract.Signees + ';' + ltContract.SharedwithInternal).Split(';')).ToArray();
                UsersName = UsersName.Where(n => n.Trim() != "" && n.Trim() != "Not Assigned").Select(n => n.Trim()).Distinct().ToArray();
                BusinessArearecords.Contribute = string.Join("; ", UsersName);

                //Readonly Access 
                //Requestors, CC and users included in the respective Business area Read                
                if (!string.IsNullOrEmpty(ltContract.BusinessAreaPath))
                {
                    // Business-area users are matched against the Read column for the read-only
                    // list.
                    BusinessArea = UserData.Where(a => (a.BusinessAreaRead ?? "").Split(';').Contains(ltContract.BusinessAreaPath));
                    UsersName = BusinessArea.Select(n => n.UserName).Distinct().ToArray();
                }
                else
                {
                    // Clears the Contribute names so that they do not carry over into the
                    // read-only list.
                    BusinessArea = null;
                    UsersName = new string[0];
                }

                // Requestors and CC users are cleaned up in the same way as the other two lists
                // before joining.
                UsersName = UsersName.Concat((ltContract.Requestor + ';' + ltContract.CCUsers).Split(';')).ToArray();
                UsersName = UsersName.Where(n => n.Trim() != "" && n.Trim() != "Not Assigned").Select(n => n.Trim()).Distinct().ToArray();
                BusinessArearecords.Readonly = string.Join("; ", UsersName);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractDefaultPermission", TenantID, LogPriority.High.ToString(), ModuleType.BusinessLogic.ToString(), LogType.Database.ToString(),contractID);

            }
            return BusinessArearecords;
        }

        /// <summary>
        /// Update Contract Status
        /// </summary>
        public ContractsEntity UpdateContractStatus(string accountID, ContractsEntity contractRecord, string PreStatus)
        {
            string title = contractRecord != null ? "'" + contractRecord.ContractTitle + "'" : "";
            try
            {
                // Only a real change from a non-empty previous status adds time. If contractRecord
                // is null, this line throws, the exception is logged and null is returned.
                if (PreStatus != contractRecord.Status && !string.IsNullOrEmpty(PreStatus))
                {
                    // StatusList maps a status name to the name of a ContractsEntity property that
                    // holds the time spent in that status. A status without an entry is skipped.
                    string StatusCol = ContractsEntity.StatusList.Where(x => x.Key == PreStatus).Select(x => x.Value).FirstOrDefault();
                    if (StatusCol != null)
                    {
                        Type tMyMethodInfoType = typeof(ContractsEntity);
                        var t = tMyMethodInfoType.GetProperties();
                        // Reflection finds that counter property by name, so a mapping to a
                        // property that does not exist leaves the record unchanged.
                        var MethodInfo = t.Where(x => x.Name == StatusCol).Select(x => x).FirstOrDefault();
                        if (MethodInfo != null)
                        {
                            // The start of the previous status is taken from StatusDateChangedOn,
                            // then LastActivityOn, then Created, and 0 hours is used when all
                            // three are null. Both dates are cut to midnight, so the result is
                            // always a whole number of days in hours. For example, a change at
                            // 23:00 on the 10th and now at 01:00 on the 12th counts as 48 hours,
                            // not 26, and a change on the same day counts as 0.
                            double diffHours = contractRecord.StatusDateChangedOn != null ? (DateTime.UtcNow.Date - Convert.ToDateTime(contractRecord.StatusDateChangedOn).Date).TotalHours : contractRecord.LastActivityOn != null ? (DateTime.UtcNow.Date - Convert.ToDateTime(contractRecord.LastActivityOn).Date).TotalHours : contractRecord.Created != null ? (DateTime.UtcNow.Date - Convert.ToDateTime(contractRecord.Created).Date).TotalHours : 0;
                            int Duration = Convert.ToInt32(Math.Ceiling(diffHours));

                            // A null counter counts as 0. The property must accept a boxed int,
                            // because otherwise SetValue throws and the exception is logged.
                            int currVal = MethodInfo.GetValue(contractRecord) != null ? Convert.ToInt32(MethodInfo.GetValue(contractRecord)) : 0;
                            currVal = currVal + Duration;
                            MethodInfo.SetValue(contractRecord, currVal);
                            // Resetting the start time means the next status change counts only
                            // from now. The record is not saved here, so the caller must persist
                            // the returned entity.
                            contractRecord.StatusDateChangedOn = DateTime.UtcNow;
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
                objErrorLog.LogError(ex, "ContractManager : UpdateContractStatus", accountID, LogPriority.Normal.ToString(), ModuleType.BusinessLogic.ToString(), LogType.Database.ToString(), "");
            }
            return contractRecord;
        }


        /// <summary>
        /// Save Global Fields in GlobalFieldConfiguration Table
        /// </summary>
        public bool SaveGlobalFields(string tenantID, GlobalFieldConfiguration GlobalFieldConfigRecord)
        {
            bool Flag = false;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }
                //Create Identification Fields to store the Global Field Records
                GlobalFieldConfigRecord.PartitionKey = tenantID;
                // An empty or null RowKey falls back to the tenant ID, which gives one
                // configuration row per tenant unless the caller sets another key.
                if (GlobalFieldConfigRecord.RowKey == null || GlobalFieldConfigRecord.RowKey == "")
                {
                    GlobalFieldConfigRecord.RowKey = tenantID;
                }

                // Each text setting is copied into its byte-array property, and the text property
                // is then blanked. This changes the caller's object, which afterwards holds the
                // data only in bytes, so re-read it through GetGlobalFields to get the text back.
                GlobalFieldConfigRecord.WorkFlowContractFieldsInBytes = Encoding.UTF8.GetBytes(Convert.ToString(string.IsNullOrEmpty(GlobalFieldConfigRecord.WorkFlowContractFields) ? "" : GlobalFieldConfigRecord.WorkFlowContractFields));
                GlobalFieldConfigRecord.WorkFlowContractFields = "";

                GlobalFieldConfigRecord.WorkFlowRequestFieldsInBytes = Encoding.UTF8.GetBytes(Convert.ToString(string.IsNullOrEmpty(GlobalFieldConfigRecord.WorkFlowRequestFields) ? "" : GlobalFieldConfigRecord.WorkFlowRequestFields));
                GlobalFieldConfigRecord.WorkFlowRequestFields = "";

                GlobalFieldConfigRecord.ReportFieldsInBytes = Encoding.UTF8.GetBytes(Convert.ToString(string.IsNullOrEmpty(GlobalFieldConfigRecord.ReportFields) ? "" : GlobalFieldConfigRecord.ReportFields));
                GlobalFieldConfigRecord.ReportFields = "";

                GlobalFieldConfigRecord.SearchFieldsInBytes = Encoding.UTF8.GetBytes(Convert.ToString(string.IsNullOrEmpty(GlobalFieldConfigRecord.SearchFields) ? "" : GlobalFieldConfigRecord.SearchFields));
                GlobalFieldConfigRecord.SearchFields = "";

                GlobalFieldConfigRecord.DefaultSearchFieldsInBytes = Encoding.UTF8.GetBytes(Convert.ToString(string.IsNullOrEmpty(GlobalFieldConfigRecord.DefaultSearchFields) ? "" : GlobalFieldConfigRecord.DefaultSearchFields));
                GlobalFieldConfigRecord.DefaultSearchFields = "";

                GlobalFieldConfigRecord.SearchCounterPartyFieldsInBytes = Encoding.UTF8.GetBytes(Convert.ToString(string.IsNullOrEmpty(GlobalFieldConfigRecord.SearchCounterPartyFields) ? "" : GlobalFieldConfigRecord.SearchCounterPartyFields));
                GlobalFieldConfigRecord.SearchCounterPartyFields = "";

                GlobalFieldConfigRecord.ReportContractFieldsInBytes = Encoding.UTF8.GetBytes(Convert.ToString(string.IsNullOrEmpty(GlobalFieldConfigRecord.ReportContractFields) ? "" : GlobalFieldConfigRecord.ReportContractFields));
                GlobalFieldConfigRecord.ReportContractFields = "";

                GlobalFieldConfigRecord.ReportCounterPartyFieldsInBytes = Encoding.UTF8.GetBytes(Convert.ToString(string.IsNullOrEmpty(GlobalFieldConfigRecord.ReportCounterPartyFields) ? "" : GlobalFieldConfigRecord.ReportCounterPartyFields));
                GlobalFieldConfigRecord.ReportCounterPartyFields = "";

                GlobalFieldConfigRecord.ReportRequestFieldsInBytes = Encoding.UTF8.GetBytes(Convert.ToString(string.IsNullOrEmpty(GlobalFieldConfigRecord.ReportRequestFields) ? "" : GlobalFieldConfigRecord.ReportRequestFields));
                GlobalFieldConfigRecord.ReportRequestFields = "";

                // True is returned only when every step above and the merge-or-insert complete
                // without throwing.
                objTableStorage.MergeOrInsert("GlobalFieldConfiguration", GlobalFieldConfigRecord, true);
                Flag = true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // This log call passes the table name in place of the priority, module and type
                // arguments that the other methods send.
                objErrorLog.LogError(ex, "ContractManager : SaveGlobalFields", tenantID, "GlobalFieldConfiguration");
            }
            return Flag;
        }


        /// <summary>
        /// Get GlobalFields from GlobalFieldConfiguration Table
        /// </summary>
        public GlobalFieldConfiguration GetGlobalFields(string tenantID)
        {
            IEnumerable<GlobalFieldConfiguration> globalFields = null;
          
            // Stays null when the partition has no rows or the query fails.
            GlobalFieldConfiguration objglobalField = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new StorageHandler.TableStorageHandler();
                }
                CloudTable dataTable = objTableStorage.GetTableReference("GlobalFieldConfiguration");
                dataTable.CreateIfNotExists();

                //Set the query to filter based on Account ID
                var query = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);
                TableQuery<GlobalFieldConfiguration> Qrytask = new TableQuery<GlobalFieldConfiguration>().Where(query);

                // Rows are sorted newest first by Timestamp, so when a tenant has several rows
                // with different RowKeys, the most recently written one is used.
                globalFields = dataTable.ExecuteQuery<GlobalFieldConfiguration>(Qrytask).OrderByDescending(a => a.Timestamp);
                if(globalFields != null)
                {
                // Select is lazy, so only the one row that FirstOrDefault takes gets decoded. A
                // null byte array becomes an empty string, and an empty partition gives null.
                objglobalField = globalFields.Select(c => { c.WorkFlowContractFields = c.WorkFlowContractFieldsInBytes != null ? Encoding.UTF8.GetString(c.WorkFlowContractFieldsInBytes) : "";
                                                            c.WorkFlowRequestFields = c.WorkFlowRequestFieldsInBytes != null ? Encoding.UTF8.GetString(c.WorkFlowRequestFieldsInBytes) : "";
                                                            c.ReportFields = c.ReportFieldsInBytes != null ? Encoding.UTF8.GetString(c.ReportFieldsInBytes) : "";
                                                            c.SearchFields = c.SearchFieldsInBytes != null ? Encoding.UTF8.GetString(c.SearchFieldsInBytes) : "";
                                                            c.DefaultSearchFields = c.DefaultSearchFieldsInBytes != null ? Encoding.UTF8.GetString(c.DefaultSearchFieldsInBytes) : "";
                                                            c.SearchCounterPartyFields = c.SearchCounterPartyFieldsInBytes != null ? Encoding.UTF8.GetString(c.SearchCounterPartyFieldsInBytes) : "";
                                                            c.ReportContractFields = c.ReportContractFieldsInBytes != null ? Encoding.UTF8.GetString(c.ReportContractFieldsInBytes) : "";
                                                            c.ReportCounterPartyFields = c.ReportCounterPartyFieldsInBytes != null ? Encoding.UTF8.GetString(c.ReportCounterPartyFieldsInBytes) : "";
                                                            c.ReportRequestFields = c.ReportRequestFieldsInBytes != null ? Encoding.UTF8.GetString(c.ReportRequestFieldsInBytes) : "";
                                                          return c; }).FirstOrDefault();
               }
            }
            catch (Exception ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractMangager : GetGlobalFields", tenantID, "GlobalFieldConfiguration");
            }
             return objglobalField;
        }
    #endregion
    }
}
