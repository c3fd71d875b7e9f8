/*
 * Reads contract, workflow, collaboration, signature and label records from Azure Table Storage,
 * always filtering on PartitionKey equal to the account ID. It builds per-user contract lists,
 * looks up contracts by document URL, merges one contract's activity from four tables, replaces a
 * contract's labels, searches labels and splits contracts by status group. The table handler and
 * the error logger are fields shared across calls, created on first use. Each method catches
 * exceptions, logs them with its own method name, and then returns whatever its result variable
 * held at that point, which may be null or partial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;

using Microsoft.WindowsAzure.Storage.Table;
using LinqKit;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {

        /// <summary>
        /// Get Contracts Waiting on Me
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        public IEnumerable<ContractsEntity> GetContractsWaitingOnMe(string accountID, string userID, string userName)
        {
            // Stays null if anything throws before the contract filter is assigned, so callers can
            // get null rather than an empty sequence.
            IEnumerable<ContractsEntity> objContractsWaitingOnMe = null;

            try
            {
                // Fetches every in-progress workflow task of the account; the user match is done
                // in memory below.
                IEnumerable<WorkflowTaskEntity> lstWorkflowTasksInProgress = objUtilityManager.GetEntities<WorkflowTaskEntity>(accountID, "WorkflowTasks",
                                                                                            "Status", "In Progress");

                string[] arrWorkflowTasksInProgress = null;

                if (lstWorkflowTasksInProgress != null)
                {
                    // AssignTo is tested by substring, so a userName of "ann" also matches a task
                    // assigned to "joann;bob". The result holds the IDs of the workflows that own
                    // those tasks.
                    arrWorkflowTasksInProgress = lstWorkflowTasksInProgress.Where(a => a.AssignTo.Contains(userName)).Select(b => b.WorkflowID).ToArray();
                }

                IEnumerable<WorkflowEntity> lstWorkflowsInProgress = objUtilityManager.GetEntities<WorkflowEntity>(accountID, "Workflows",
                                                                                            "Status", "In Progress");

                // Only workflows whose Object is exactly "Contracts" can point at a contract.
                lstWorkflowsInProgress = lstWorkflowsInProgress.Where(w => w.Object == "Contracts");

                lstWorkflowsInProgress = lstWorkflowsInProgress.Where(i => arrWorkflowTasksInProgress.Contains(i.RowKey));


                // For contract workflows, ObjectID holds the contract's RowKey. ToArray runs the
                // filters here, inside the try.
                string[] arrContractsWaitingOnMe = lstWorkflowsInProgress.Where(i => arrWorkflowTasksInProgress.Contains(i.RowKey)).
                                                                                            Select(b => b.ObjectID).ToArray();


                // This Where is deferred, so the membership test runs whenever the caller
                // enumerates the result.
                objContractsWaitingOnMe = GetContracts(accountID).Where(i => arrContractsWaitingOnMe.Contains(i.RowKey));


                // With a user ID, contracts are narrowed and given permissions by the
                // shared-permission check. Without one, every matched contract is marked "View".
                if (!string.IsNullOrEmpty(userID))
                {

                    objContractsWaitingOnMe = GetContractsByPermissionShared(accountID, userID, objContractsWaitingOnMe);

                }
                else
                {
                    // The Permission values are set on the objects of a list built here. The
                    // method still returns the deferred sequence from the filter above.
                    objContractsWaitingOnMe.ToList().ForEach(d => d.Permission = "View");
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractsWaitingOnMe", accountID, LogPriority.Regular.ToString(),
                                     ModuleType.Management.ToString(), LogType.Exception.ToString(), userID, userName);
            }
            // A caller enumerating this result can hit exceptions from the deferred filter outside
            // this try.
            return objContractsWaitingOnMe;
        }

        /// <summary>
        /// Gets the contract by the documents URL.
        /// </summary>
        /// <param name="accountID">The account ID.</param>
        /// <param name="ContractDocumentsUrl">The Contract Document URl.</param>
        /// <returns></returns>
        public IEnumerable<ContractsEntity> GetContractByContractDocumentsUrl(string accountID, string ContractDocumentsUrl)
        {

            try
            {

                // The handler is kept in a field, so later calls on the same instance reuse it.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable tableObject = objTableStorage.GetTableReference("Contracts");

                // Creating the table if needed means the query below runs against an existing
                // table, which may be empty.
                tableObject.CreateIfNotExists();

                // TrimEnd removes every trailing slash, so an input of "site/Docs/" is compared
                // both as "site/Docs" and as "site/Docs/".
                string strAmendmentDocumentsUrlFilter1 = TableQuery.GenerateFilterCondition("AmendmentDocumentsUrl", QueryComparisons.Equal, ContractDocumentsUrl.TrimEnd('/'));
                string strAmendmentDocumentsUrlFilter2 = TableQuery.GenerateFilterCondition("AmendmentDocumentsUrl", QueryComparisons.Equal, ContractDocumentsUrl);


                string strContractDocumentsUrlFilter1 = TableQuery.GenerateFilterCondition("ContractDocumentsUrl", QueryComparisons.Equal, ContractDocumentsUrl.TrimEnd('/'));
                string strContractDocumentsUrlFilter2 = TableQuery.GenerateFilterCondition("ContractDocumentsUrl", QueryComparisons.Equal, ContractDocumentsUrl);

                // Three of the four URL conditions are ORed here: amendment URL trimmed, amendment
                // URL as given, and contract URL trimmed.
                string strContractDocumentsUrlFilter = TableQuery.CombineFilters(TableQuery.CombineFilters(strAmendmentDocumentsUrlFilter1, TableOperators.Or, strAmendmentDocumentsUrlFilter2), TableOperators.Or,
                                                                                 strContractDocumentsUrlFilter1);

                // Adds the fourth condition, contract URL as given. A row matches if either URL
                // column equals either form of the input.
                string strContractDocumentsUrlFilter3 = TableQuery.CombineFilters(strContractDocumentsUrlFilter2, TableOperators.Or, strContractDocumentsUrlFilter);

                string strFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                // The partition condition is ANDed around the whole OR group, so matches never
                // cross accounts.
                string strCombinedFilters = TableQuery.CombineFilters(strFilter, TableOperators.And, strContractDocumentsUrlFilter3);

                TableQuery<ContractsEntity> query = new TableQuery<ContractsEntity>().Where(strCombinedFilters);
                // ToList runs the query inside the try, so storage errors are logged here rather
                // than thrown to the caller.
                return tableObject.ExecuteQuery(query).ToList();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractByContractDocumentsUrl", accountID, LogPriority.Regular.ToString(),
                                    ModuleType.Management.ToString(), LogType.Exception.ToString(), ContractDocumentsUrl);
                // A null result means failure, including a null URL throwing at TrimEnd. No match
                // gives an empty list instead.
                return null;
            }
        }

        /// <summary>
        /// Get Contract Activity
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="contractID"></param>
        /// <returns></returns>
        public List<ContractActivity> GetContractActivity(string accountID, string contractID)
        {
            // Starts empty, so the caller gets a list even on failure, holding only the stages
            // finished before the exception.
            List<ContractActivity> objContractActivity = new List<ContractActivity>();

            try
            {

                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable tableObject = objTableStorage.GetTableReference("Workflows");

                tableObject.CreateIfNotExists();

                // The only server-side filter is the account partition. Every workflow of the
                // account is read and then filtered in memory.
                TableQuery<WorkflowEntity> objCombinedFilters = new TableQuery<WorkflowEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey",
                                                                                                       QueryComparisons.Equal, accountID));

                IEnumerable<WorkflowEntity> lstWorkFlows = tableObject.ExecuteQuery(objCombinedFilters);



                // && binds tighter than ||, so a row matches when it is a "Contracts" workflow or
                // has a "Contracts" parent whose ID contains contractID. The ID test is a
                // substring test: contractID "12" also matches "112". AmendmentId and DocumentId
                // both take ObjectID.
                objContractActivity = lstWorkFlows.Where(a => a.Object.Trim() == "Contracts" &&  (a.ObjectID.Trim().Contains(contractID)) || (a.ParObject.Trim() == "Contracts" && a.ParObjectID.Trim().Contains(contractID))).
                                                                    Select(u => new ContractActivity
                                                                    {
                                                                        RowKey = u.RowKey,
                                                                        WorkflowTitle = u.WorkflowTitle,
                                                                        ActivityType = u.WorkflowType,
                                                                        Participants = u.Participants,
                                                                        Status = u.Status,
                                                                        CreatedBy = u.Initiator,
                                                                        Created = u.StartDate,
                                                                        Modified = u.Timestamp.DateTime,
                                                                        AutoUpdateStatus = u.AutoUpdateStatus,
                                                                        AmendmentId = u.ObjectID,
                                                                        DocumentId = u.ObjectID,
                                                                        ReadyToShare = ""
                                                                    }).ToList();



                // The same handler is reused for the next three tables. Each stage is merged into
                // the list and materialized before the next query runs.
                tableObject = objTableStorage.GetTableReference("ContractCollaboration");

                tableObject.CreateIfNotExists();

                // Unlike the workflow stage, shares are matched on ContractID by exact equality,
                // together with the account partition.
                TableQuery<ContractCollaboration> objFilters = new TableQuery<ContractCollaboration>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey",
                                                                                                       QueryComparisons.Equal, accountID), TableOperators.And,
                                                                                                       TableQuery.GenerateFilterCondition("ContractID",
                                                                                                       QueryComparisons.Equal, contractID)));
                IEnumerable<ContractCollaboration> lstContractCollaboration = tableObject.ExecuteQuery(objFilters);

                // Union drops entries that ContractActivity's equality considers duplicates.
                // Entries keep stage order: workflows, contract shares, document shares, then
                // signatures.
                objContractActivity = objContractActivity.Union(lstContractCollaboration.Select(u => new ContractActivity
                {
                    RowKey = u.RowKey,
                    WorkflowTitle = u.Title,
                    ActivityType = "Contract Share",
                    Participants = u.Participants,
                    Status = u.Status,
                    CreatedBy = u.CreatedBy,
                    Created = u.Created,
                    Modified = u.Timestamp.DateTime,
                    ExpiresIn = u.ExpIn,
                    AutoUpdateStatus = u.AutoUpdateStatus,
                    ReadyToShare = ""
                })).ToList();



                tableObject = objTableStorage.GetTableReference("DocumentCollaboration");

                tableObject.CreateIfNotExists();

                TableQuery<DocumentCollaboration> objDocumentCollaborationFilters = new TableQuery<DocumentCollaboration>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey",
                                                                                                       QueryComparisons.Equal, accountID), TableOperators.And,
                                                                                                       TableQuery.GenerateFilterCondition("ContractID",
                                                                                                       QueryComparisons.Equal, contractID)));
                IEnumerable<DocumentCollaboration> lstDocumentCollaboration = tableObject.ExecuteQuery(objDocumentCollaborationFilters);

                // Document shares are the only stage that copies a real ReadyToShare value. The
                // other stages set it to an empty string.
                objContractActivity = objContractActivity.Union(lstDocumentCollaboration.Select(u => new ContractActivity
                {
                    RowKey = u.RowKey,
                    WorkflowTitle = u.Title,
                    ActivityType = "Document Share",
                    Participants = u.Participants,
                    Status = u.Status,
                    CreatedBy = u.CreatedBy,
                    Created = u.Created,
                    Modified = u.Timestamp.DateTime,
                    ExpiresIn = u.ExpIn,
                    AutoUpdateStatus = u.AutoUpdateStatus,
                    ReadyToShare = u.ReadyToShare
                })).ToList();

                tableObject = objTableStorage.GetTableReference("DocumentInSignature");

                tableObject.CreateIfNotExists();

                TableQuery<DocumentInSignature> objDocumentInSignatureFilters = new TableQuery<DocumentInSignature>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey",
                                                                                                       QueryComparisons.Equal, accountID), TableOperators.And,
                                                                                                       TableQuery.GenerateFilterCondition("ContractID",
                                                                                                       QueryComparisons.Equal, contractID)));
                IEnumerable<DocumentInSignature> lstDocumentInSignature = tableObject.ExecuteQuery(objDocumentInSignatureFilters);

                // A block lambda builds each signature entry so the title can be derived from the
                // stored URLs.
                objContractActivity = objContractActivity.Union(lstDocumentInSignature.Select(u =>
                {
                    ContractActivity objContractActivityObj = new ContractActivity();

                    objContractActivityObj.RowKey = u.RowKey;
                    // DocumentURL holds several URLs separated by '|'. Each contributes its last
                    // path segment, so "a/b/x.docx|a/b/y.pdf" gives "Signature of x.docx, y.pdf".
                    objContractActivityObj.WorkflowTitle = "Signature of " + string.Join(", ", u.DocumentURL.Split('|').Select(s => s.Split('/').Last()));
                    objContractActivityObj.ActivityType = "Document Sign";
                    objContractActivityObj.Participants = u.Participants;
                    objContractActivityObj.Status = u.Status;
                    objContractActivityObj.Created =u.Created;
                    objContractActivityObj.CreatedBy = u.CreatedBy;
                    objContractActivityObj.Modified = u.Timestamp.DateTime;
                    objContractActivityObj.ExpiresIn = u.ExpIn;
                    // Signature entries carry the record's own DocumentID, not a workflow
                    // ObjectID.
                    objContractActivityObj.DocumentId = u.DocumentID;
                    objContractActivityObj.AutoUpdateStatus = u.AutoUpdateStatus;
                    objContractActivityObj.ReadyToShare = "";


                    return objContractActivityObj;
                })).ToList();


            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractActivity", accountID, LogPriority.Regular.ToString(),
                                     ModuleType.Management.ToString(), LogType.Exception.ToString(), contractID);

            }


            // On success, this holds all four stages; after an exception, only the stages
            // completed before it.
            return objContractActivity;
        }

        /// <summary>
        /// Update Contract Label Entity By Contract Id
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="entityID"></param>
        /// <param name="contractEntity"></param>
        /// <returns></returns>
        public void UpdateLabelByContractId(string accountID, string entityID, ContractsEntity contractEntity)
        {
            try
            {
                ContractsEntity objContractsEntity = null;
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // These keys and the wildcard ETag are set on the caller's object, changing it in
                // place. The row written below is the one read from the table.
                contractEntity.PartitionKey = accountID;
                contractEntity.RowKey = entityID;
                contractEntity.ETag = "*";


                CloudTable tableObject = objTableStorage.GetTableReference("Contracts");

                tableObject.CreateIfNotExists();

                string strFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);

                // With an empty entityID, the filter covers the whole account partition, and the
                // first row the query yields is the one updated.
                if (!String.IsNullOrEmpty(entityID))
                {
                    strFilter = TableQuery.CombineFilters(strFilter, TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, entityID));
                }

                TableQuery<ContractsEntity> query = new TableQuery<ContractsEntity>().Where(strFilter);

                //get the contract whose labels are updated
                objContractsEntity = tableObject.ExecuteQuery(query).First();

                // Update the contract record in the table
                objContractsEntity.Labels = contractEntity.Labels;

                // Only Labels is copied from the caller's entity onto the stored row, so all other
                // stored fields are written back unchanged. If nothing matched, First() throws
                // before this line, the error is logged and nothing is written.
                objTableStorage.InsertOrUpdate("Contracts", objContractsEntity, true);


            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : UpdateLabelByContractId", accountID, LogPriority.Regular.ToString(),
                                     ModuleType.Management.ToString(), LogType.Exception.ToString(), entityID);


            }

        }

        /// <summary>
        /// Returns the account's labels sorted by title, or only those whose title equals
        /// searchLabel. Returns null if storage access fails.
        /// </summary>
        public IEnumerable<LabelEntity> SearchLabels(string accountID, string searchLabel)
        {
            IEnumerable<LabelEntity> objLabelEntity = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable tableObject = objTableStorage.GetTableReference("Labels");

                tableObject.CreateIfNotExists();

                string strLabelFilter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);


                // An empty or null search term leaves just the partition filter, so every label of
                // the account is returned.
                if (!string.IsNullOrEmpty(searchLabel))
                {
                    // The title match is exact equality on the stored value, not a prefix or
                    // substring search.
                    strLabelFilter = TableQuery.CombineFilters(strLabelFilter, TableOperators.And,
                                                                        TableQuery.GenerateFilterCondition("LabelTitle", QueryComparisons.Equal, searchLabel));


                }


                TableQuery<LabelEntity> objCombinedFilters = new TableQuery<LabelEntity>().Where(strLabelFilter);

                // ToList runs the query inside the try. OrderBy then sorts that in-memory list
                // lazily, by LabelTitle.
                objLabelEntity = tableObject.ExecuteQuery(objCombinedFilters).ToList().OrderBy(a => a.LabelTitle);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : SearchLabels", accountID, LogPriority.Regular.ToString(),
                                     ModuleType.Management.ToString(), LogType.Exception.ToString(), searchLabel);


            }

            return objLabelEntity;
        }

        /// <summary>
        /// Splits contracts by Status into the pre-signature "Pipeline" group or the group of every
        /// other listed status. It uses no storage and does not touch the input objects.
        /// </summary>
        public IEnumerable<ContractsEntity> FilterContractsByCategory(IEnumerable<ContractsEntity> ContractRecords, string ContractCategory)
        {
            try
            {
                // Only the exact string "Pipeline" picks this group. Any other value, including
                // null, falls through to the second list.
                if (ContractCategory == "Pipeline")
                {
                    // Status is compared with exact, case-sensitive Equals, so "new" is not "New".
                    // A status in neither list, such as an empty one, is dropped by both branches.
                    ContractRecords = ContractRecords.Where(u => (u.Status.Equals("New") || u.Status.Equals("Drafting") || u.Status.Equals("Awaiting Review")
                        || u.Status.Equals("Reviewed") || u.Status.Equals("Awaiting Approval") || u.Status.Equals("Approved") || u.Status.Equals("In Negotiation")
                        || u.Status.Equals("Negotiation Complete")));
                }
                else
                {
                    // For example, a contract whose Status is "On Hold" passes here, while one
                    // with "Drafting" is kept only by the Pipeline branch.
                    ContractRecords = ContractRecords.Where(u => (u.Status.Equals("About to Expire") || u.Status.Equals("Active") || u.Status.Equals("Archived") || u.Status.Equals("Awaiting Signatures")
                        || u.Status.Equals("Ready for Signature") || u.Status.Equals("Cancelled") || u.Status.Equals("Expired") || u.Status.Equals("Extended") || u.Status.Equals("On Hold") ||
                        u.Status.Equals("Renewed") || u.Status.Equals("Replaced") || u.Status.Equals("Signed") || u.Status.Equals("Terminated") || u.Status.Equals("Up for Renewal")));
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : FilterContractsByCategory", "", LogPriority.Regular.ToString(),
                                     ModuleType.Management.ToString(), LogType.Exception.ToString(), "");

            }

            // The filter is deferred, so Status is tested when the caller enumerates, after this
            // try has exited.
            return ContractRecords;
        }

        /// <summary>
        /// Get My Project Contracts
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        public IEnumerable<ContractsEntity> GetMyProjectContracts(string accountID, string userID, string userName)
        {
            // Stays null if GetContracts or the permission step throws before an assignment.
            IEnumerable<ContractsEntity> myProjectContracts = null;

            try
            {
                myProjectContracts = GetContracts(accountID);

                // Contracts marked "Yes" as recycled or as drafts are excluded, and the rest are
                // ordered newest Timestamp first.
                myProjectContracts = myProjectContracts.Where(contract => contract.InRecycleBin != "Yes" && contract.IsDraft != "Yes").OrderByDescending(a => a.Timestamp);

                // ProjectManager is a ';'-separated list compared whole and case-insensitively.
                // "Ann;Bob" matches userName "bob", but "Ann; Bob" does not, because the entry "
                // bob" keeps its space.
                myProjectContracts = myProjectContracts.Where(u => u.ProjectManager.ToLower().Split(';').Contains(userName.ToLower()));
 
                if (!string.IsNullOrEmpty(userID))
                {
                    // The permission check returns a materialized list, so from here the result no
                    // longer depends on deferred filters.
                    List<ContractsEntity> lstPermittedContracts = GetContractsByPermission(accountID, userID, myProjectContracts);
                    myProjectContracts = lstPermittedContracts;
                }
                else
                {
                    // Without a user ID, each matched contract is marked "View" on the objects of
                    // a list built here, while the deferred sequence is what is returned.
                    myProjectContracts.ToList().ForEach(d => d.Permission = "View");
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetMyProjectContracts", accountID, LogPriority.Regular.ToString(),
                                     ModuleType.Management.ToString(), LogType.Exception.ToString(),userID, userName);
            }
            // In the no-user branch, the returned sequence is still deferred and is evaluated
            // again by the caller.
            return myProjectContracts;
        }



    }
}
