/*
 * Reads and writes tenant-scoped rows in Azure Table Storage for collaboration users,
 * collaboration comments and documents sent for automation, and walks up a folder chain to keep
 * child-document counts in step. Every row is partitioned by the account or tenant id, so each
 * query pairs a PartitionKey filter with one more column filter. The shared storage handler and
 * error logger fields are created on first use by whichever method needs them. Most failures are
 * caught and logged, and the method then returns null, an empty string or false instead of
 * throwing.
 */
using Cyvivik.eContracts365.TableEntities;
using System;
using System.Collections.Generic;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage;

namespace Cyvivik.eContracts365.DocumentManager
{
    public partial class DocumentManager
    {
        #region Document Collaboration User
        /// <summary>
        /// Finds the collaboration user whose Code and EmailID both match inside the account's
        /// partition. Null means either no matching row or a logged storage error, and callers
        /// cannot tell the two apart.
        /// </summary>
        public DocumentCollaborationUser GetDocumentCollaborationUser(string accountId, string emailID, string code)
        {
            DocumentCollaborationUser objDocumentColloborationUser = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objCloudTable = objTableStorage.GetTableReference("DocumentCollaborationUser");
                // CreateIfNotExists lets the first read against a new storage account return no
                // row instead of failing on a missing table.
                objCloudTable.CreateIfNotExists();

                string filterdCode = TableQuery.GenerateFilterCondition("Code", QueryComparisons.Equal, code);
                string filterEmailID = TableQuery.GenerateFilterCondition("EmailID", QueryComparisons.Equal, emailID);
                string filterCodeEmailID = TableQuery.CombineFilters(filterdCode, TableOperators.And, filterEmailID);

                string filterTenent = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountId);
                // The account filter wraps the other two, giving for example (PartitionKey eq
                // 'a1') and ((Code eq 'c9') and (EmailID eq 'e1')). Keeping PartitionKey in the
                // filter limits the query to one tenant's partition.
                string finalFilter = TableQuery.CombineFilters(filterTenent, TableOperators.And, filterCodeEmailID);

                TableQuery<DocumentCollaborationUser> query = new TableQuery<DocumentCollaborationUser>().Where(finalFilter);

                // If several rows share this code and email, only the first one returned is used.
                objDocumentColloborationUser = objCloudTable.ExecuteQuery(query).FirstOrDefault();
            }
            catch (Exception exception)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // Failed reads in this file are logged at Notice priority, while failed writes use
                // Highest, except the collaboration user replace below.
                objErrorLog.LogError(exception, @"DocumentManager : GetDocumentCollaborationUser", accountId, LogPriority.Notice.ToString(),
                   (ModuleType.Storage).ToString(), LogType.Warning.ToString(), emailID, code);
            }
            return objDocumentColloborationUser;
        }

        /// <summary>
        /// Saves the collaboration user back over its existing row. The result is true only when
        /// the handler returns a result and no exception was caught.
        /// </summary>
        public bool CompleteDocumentCollaborationUser(string accountId, DocumentCollaborationUser documentCollaborationUser)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // The partition key is forced to the caller's account so the replace targets that
                // tenant's partition. The passed RowKey decides which row is overwritten, and
                // Modified is stamped in UTC just before the write. The storage handler logs a
                // failed replace and gives no result, so the result is false then.
                documentCollaborationUser.PartitionKey = accountId;
                documentCollaborationUser.Modified = DateTime.UtcNow;
                return objTableStorage.Replace("DocumentCollaborationUser", documentCollaborationUser, true) != null;
            }
            catch (Exception exception)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The entity is serialized to XML so the log records the full row that failed to
                // save. This runs inside the catch, so an exception thrown by the serializer
                // leaves the method instead of reaching the return.
                StringWriter strSuperCollaborationUser = new StringWriter();
                XmlSerializer srlSuperCollaborationUser = new XmlSerializer(documentCollaborationUser.GetType());
                srlSuperCollaborationUser.Serialize(strSuperCollaborationUser, documentCollaborationUser);
                string entityXml = strSuperCollaborationUser.ToString();

                objErrorLog.LogError(exception, @"DocumentManager : CompleteDocumentCollaborationUser", accountId, LogPriority.Notice.ToString(),
                   (ModuleType.Storage).ToString(), LogType.Warning.ToString(), entityXml);
                // The result is false when the replace did not succeed.
                return false;
            }
        }
        #endregion

        #region Document Collaboration Comment
        /// <summary>
        /// Lists the comments of one collaboration in one account, newest Timestamp first.
        /// Timestamp is the service's last-write time, so a rewritten comment sorts ahead of newer
        /// untouched ones. No match gives an empty sequence, and a logged error gives null.
        /// </summary>
        public IEnumerable<DocumentCollaborationComment> GetDocumentCollaborationComment(string accountId, string collaborationId)
        {
            IEnumerable<DocumentCollaborationComment> documentColloborationComments = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objCloudTable = objTableStorage.GetTableReference("DocumentCollaborationComment");
                objCloudTable.CreateIfNotExists();

                string filterTenent = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountId);
                string filterdocumentCollaborationId = TableQuery.GenerateFilterCondition("DocumentCollaborationID", QueryComparisons.Equal, collaborationId);
                string finalFilter = TableQuery.CombineFilters(filterTenent, TableOperators.And, filterdocumentCollaborationId);

                TableQuery<DocumentCollaborationComment> query = new TableQuery<DocumentCollaborationComment>().Where(finalFilter);

                // OrderByDescending is deferred: rows are fetched and sorted only when the caller
                // enumerates the result.
                documentColloborationComments = objCloudTable.ExecuteQuery(query).OrderByDescending(c => c.Timestamp);
            }
            catch (Exception exception)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exception, @"DocumentManager : GetDocumentCollaborationComment", accountId, LogPriority.Notice.ToString(),
                (ModuleType.Storage).ToString(), LogType.Warning.ToString(), collaborationId);
            }
            return documentColloborationComments;
        }

        /// <summary>
        /// Adds a new comment under the account with a freshly generated row key. The result is
        /// true unless an exception was caught.
        /// </summary>
        public bool CreateDocumentCollaborationComment(string accountId, DocumentCollaborationComment documentCollaborationComment)
        {
            try
            {
                // This local handler hides the shared field, so this method neither initializes
                // nor reuses objTableStorage.
                TableStorageHandler objTableStorage = new TableStorageHandler();
                documentCollaborationComment.PartitionKey = accountId;
                documentCollaborationComment.RowKey = objTableStorage.GenerateRowKey();
                // PostDate is stamped here in UTC and overrides any value the caller set on the
                // comment.
                documentCollaborationComment.PostDate = DateTime.UtcNow;

                objTableStorage.InsertItem("DocumentCollaborationComment", documentCollaborationComment, true);
                return true;
            }
            catch (Exception exception)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter strSuperCollaborationUser = new StringWriter();
                XmlSerializer srlSuperCollaborationUser = new XmlSerializer(documentCollaborationComment.GetType());
                srlSuperCollaborationUser.Serialize(strSuperCollaborationUser, documentCollaborationComment);
                string entityXml = strSuperCollaborationUser.ToString();

                objErrorLog.LogError(exception, @"DocumentManager : CreateDocumentCollaborationComment", accountId, LogPriority.Highest.ToString(),
                (ModuleType.Storage).ToString(), LogType.Warning.ToString(), entityXml);
                return false;
            }
        }
        #endregion

        #region Automation

        /// <summary>
        /// Stores a document sent for automation as a new row in the tenant's partition and returns
        /// its generated row key, which GetDocumentSendForAutomation takes as documentID. After a
        /// caught failure the result is empty, though the passed entity keeps the keys already set
        /// on it.
        /// </summary>
        public string AddDocumentSendForAutomation(string tenantID, DocumentInAutomation DocumentInAutomation)
        {
            string documentInAutomationId = string.Empty;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                DocumentInAutomation.PartitionKey = tenantID;
                DocumentInAutomation.RowKey = objTableStorage.GenerateRowKey();

                // The insert result is not inspected; only an exception marks the insert as
                // failed.
                TableResult result = objTableStorage.InsertItem("DocumentInAutomation", DocumentInAutomation, true);

                // Fetch the Id
                documentInAutomationId = DocumentInAutomation.RowKey;

            }
            catch (Exception exception)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter strSuperCollaborationUser = new StringWriter();
                XmlSerializer srlSuperCollaborationUser = new XmlSerializer(DocumentInAutomation.GetType());

                srlSuperCollaborationUser.Serialize(strSuperCollaborationUser, DocumentInAutomation);

                string entityXml = strSuperCollaborationUser.ToString();

                objErrorLog.LogError(exception, @"DocumentManager : AddDocumentSendForAutomation", tenantID, LogPriority.Highest.ToString(),
                (ModuleType.Storage).ToString(), LogType.Warning.ToString(), entityXml);


            }
            return documentInAutomationId;
        }

        /// <summary>
        /// Merges the entity's properties into the existing row named by the entity's own
        /// PartitionKey and RowKey, while tenantID is passed only to the log. The entity therefore
        /// needs its keys set, for example by coming from the add method or a get method. The merge
        /// result is not checked, so true only means no exception was raised.
        /// </summary>
        public bool UpdateDocumentSendForAutomation(string tenantID, DocumentInAutomation DocumentInAutomation)
        {

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                TableResult result = objTableStorage.Merge("DocumentInAutomation", DocumentInAutomation, true);
                return true;

            }
            catch (Exception exception)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter strSuperCollaborationUser = new StringWriter();
                XmlSerializer srlSuperCollaborationUser = new XmlSerializer(DocumentInAutomation.GetType());

                srlSuperCollaborationUser.Serialize(strSuperCollaborationUser, DocumentInAutomation);

                string entityXml = strSuperCollaborationUser.ToString();

                objErrorLog.LogError(exception, @"DocumentManager : UpdateDocumentSendForAutomation", tenantID, LogPriority.Highest.ToString(),
                (ModuleType.Storage).ToString(), LogType.Warning.ToString(), entityXml);
                return false;
            }
        }

        /// <summary>
        /// Point lookup on both PartitionKey and RowKey, so at most one row can match. Null means
        /// no match or a logged error.
        /// </summary>
        public DocumentInAutomation GetDocumentSendForAutomation(string tenantID, string documentID)
        {

            DocumentInAutomation DocumentInAutomation = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objCloudTable = objTableStorage.GetTableReference("DocumentInAutomation");
                objCloudTable.CreateIfNotExists();

                TableQuery<DocumentInAutomation> query = new TableQuery<DocumentInAutomation>().Where(TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), TableOperators.And,
                    TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, documentID)));

                DocumentInAutomation = objCloudTable.ExecuteQuery(query).FirstOrDefault();


            }
            catch (Exception exception)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(exception, @"DocumentManager : GetDocumentSendForAutomation", tenantID, LogPriority.Notice.ToString(),
                 (ModuleType.Storage).ToString(), LogType.Warning.ToString(), documentID);


            }
            return DocumentInAutomation;
        }

        /// <summary>
        /// Returns every automation row of the tenant whose ContractID matches. ContractID is not a
        /// key, so the service reads through the tenant's partition to find matches. An empty
        /// sequence means no match, and null means a logged error.
        /// </summary>
        public IEnumerable<DocumentInAutomation> GetDocumentSendForAutomationByContract(string tenantID, string contractID)
        {
            IEnumerable<DocumentInAutomation> lstDocumentInAutomation = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objCloudTable = objTableStorage.GetTableReference("DocumentInAutomation");
                objCloudTable.CreateIfNotExists();

                TableQuery<DocumentInAutomation> query = new TableQuery<DocumentInAutomation>().Where(TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), TableOperators.And,
                    TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID)));

                lstDocumentInAutomation = objCloudTable.ExecuteQuery(query);
            }
            catch (Exception exception)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(exception, @"DocumentManager : GetDocumentSendForAutomationByContract", tenantID, LogPriority.Notice.ToString(),
                 (ModuleType.Storage).ToString(), LogType.Warning.ToString(), contractID);
            }
            return lstDocumentInAutomation;
        }

        /// <summary>
        /// Works like the contract lookup but matches on ContractCoverSheetID, so several
        /// automation rows may come back for one cover sheet.
        /// </summary>
        public IEnumerable<DocumentInAutomation> GetDocumentSendForAutomationforCoverSheet(string tenantID, string CoverSheetID)
        {
            IEnumerable<DocumentInAutomation> lstDocumentInAutomation = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable objCloudTable = objTableStorage.GetTableReference("DocumentInAutomation");
                objCloudTable.CreateIfNotExists();

                TableQuery<DocumentInAutomation> query = new TableQuery<DocumentInAutomation>().Where(TableQuery.CombineFilters(
                    TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), TableOperators.And,
                    TableQuery.GenerateFilterCondition("ContractCoverSheetID", QueryComparisons.Equal, CoverSheetID)));

                lstDocumentInAutomation = objCloudTable.ExecuteQuery(query);
            }
            catch (Exception exception)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(exception, @"DocumentManager : GetDocumentSendForAutomationforCoverSheet", tenantID, LogPriority.Notice.ToString(),
                 (ModuleType.Storage).ToString(), LogType.Warning.ToString(), CoverSheetID);
            }
            return lstDocumentInAutomation;
        }

        /// <summary>
        /// Deletes the row named by the entity's own keys, and tenantID is used only for logging.
        /// True means no exception was raised, since the delete result is not checked.
        /// </summary>
        public bool DeleteDocumentSendForAutomation(string tenantID, DocumentInAutomation DocumentInAutomation)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                TableResult result = objTableStorage.Delete("DocumentInAutomation", DocumentInAutomation, true);
                return true;
            }
            catch (Exception exception)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                StringWriter strSuperCollaborationUser = new StringWriter();
                XmlSerializer srlSuperCollaborationUser = new XmlSerializer(DocumentInAutomation.GetType());

                srlSuperCollaborationUser.Serialize(strSuperCollaborationUser, DocumentInAutomation);

                string entityXml = strSuperCollaborationUser.ToString();

                objErrorLog.LogError(exception, @"DocumentManager : DeleteDocumentSendForAutomation", tenantID, LogPriority.Highest.ToString(),
                (ModuleType.Storage).ToString(), LogType.Warning.ToString(), entityXml);
                return false;
            }
        }
        #endregion

        #region

        /// <summary>
        /// Update Child doc based on parent Folder ID
        /// </summary>
        /// <param name="TenantID"></param>
        /// <param name="parentFolderID"></param>
        public void updateNumberOfChildDocs(string TenantID, string parentFolderID, bool isCreated)
        {
            try
            {
                // Loads the folder, adjusts its child count by one, saves it, then repeats for
                // that folder's parent. Adding a document to folder C, whose parent is B, whose
                // parent is A, raises C, B and A by one each. The walk ends when a folder has no
                // ParentFolderID or cannot be found.
                var parent = GetDocumentDetails(TenantID, parentFolderID);
                string tempParentFolderId = "";
                if (parent != null)
                {
                    string currentChildDocCnt = parent.NoOfChildDocs;
                    // Convert.ToInt32 turns a null count into 0, so a folder with no stored count
                    // starts from zero.
                    int childDocCount = Convert.ToInt32(currentChildDocCnt);
                    if (!String.IsNullOrEmpty(currentChildDocCnt))
                    {
                        if (isCreated)
                            childDocCount++;
                        else
                        {
                            // Removing from a folder already at 0 returns at once: nothing is
                            // saved and the folders above are not visited.
                            if (childDocCount == 0)
                                return;
                            // A negative stored count is not decremented and is written back
                            // unchanged.
                            if (childDocCount > 0)
                                childDocCount--;
                        }
                    }
                    else if (isCreated)
                        childDocCount++;

                    // Trace: a stored "3" with isCreated true is saved as "4". A stored null with
                    // isCreated false stays 0, is saved as "0", and the walk still continues
                    // upward.
                    parent.NoOfChildDocs = childDocCount.ToString();
                    tempParentFolderId = parent.ParentFolderID;
                    UpdateDocument(TenantID, parentFolderID, parent);
                }
                if (!String.IsNullOrEmpty(tempParentFolderId))
                {
                    // Each level of the recursion has its own try and catch, so a failure higher
                    // up the chain is logged there while lower folders keep their new counts.
                    updateNumberOfChildDocs(TenantID, tempParentFolderId, isCreated);
                }

            }
            catch (Exception exception)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // isCreated is logged as text next to the folder id to show which direction the
                // failed update was going.
                objErrorLog.LogError(exception, @"DocumentManager : updateNumberOfChildDocs", TenantID, LogPriority.Highest.ToString(),
                    (ModuleType.Storage).ToString(), LogType.Warning.ToString(), parentFolderID, Convert.ToString(isCreated));
            }
        }
        #endregion
    }
}
