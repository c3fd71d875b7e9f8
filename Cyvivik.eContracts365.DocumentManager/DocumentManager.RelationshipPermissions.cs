/*
 * Works out which contract documents a user may reach and at what permission level, and reads and
 * writes document collaboration records in Azure Table Storage. The permission method looks up the
 * user. A global contract owner gets Manage on every document. Anyone else has each document
 * placed in the first tier it matches: Manage, Contribute, View, the permission of a linked
 * contract, and finally No Access. The storage methods create the shared objTableStorage handler
 * on first use and use the account ID as the partition key. Every method catches its own
 * exceptions, logs them through objErrorLog (also created on first use), and returns what it had
 * built so far or null or false.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Permissions;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table.Queryable;
using System.Xml;
using Cyvivik.eContracts365.ContractManager;

namespace Cyvivik.eContracts365.DocumentManager
{
    public partial class DocumentManager
    {
        public List<DocumentEntity> GetDocumentsByPermissionForRelationship(string accountID, string userID, IEnumerable<DocumentEntity> documents)
        {
            // Stays empty when no user is found, so an unknown user gets an empty list rather than
            // an error.
            List<DocumentEntity> documentsAll = new List<DocumentEntity>();
            try
            {
                // The user is looked up by RowKey in the account's Users table.
                var user = objUtilityManager.GetSingleEntity<UsersEntity>(accountID, "Users", "RowKey", userID);
                if (user != null)
                {
                    // UserType is matched as a substring, so any type value containing this phrase
                    // grants Manage on every input document with no further checks. A null
                    // UserType throws and ends in the catch block.
                    if (user.UserType.Contains("Global Contract Owner"))
                    {
                        documentsAll = documents.ToList();
                        documentsAll.ForEach(d => d.Permission = "Manage");

                    }
                    else
                    {
                        string userName = string.Empty;
                        ContractManager.ContractManager objContractMgr = new ContractManager.ContractManager();
                        var contracts = objUtilityManager.GetEntitiesByAccountID<ContractsEntity>(accountID, "Contracts");
                        // These are the contracts the user can see through relationships.
                        // Replacing contracts with this filtered set matters because the contract
                        // step below copies each contract's Permission onto its documents.
                        var filteredContracts = objContractMgr.GetContractsByPermissionForRelationship(accountID, userID, contracts);
                        contracts = filteredContracts;

                        // Trimmed and de-duplicated IDs used by the Any checks in the first filter
                        // and the contract tier.
                        var contractIDs = filteredContracts.Select(c => c.RowKey.Trim()).Distinct().ToArray<string>();
                        userName = user.UserName;
                        // Each business area field is a semicolon-separated list matched exactly
                        // against BusinessAreaPath. For example "Legal; Sales" gives
                        // {"Legal","Sales"}. Empty entries are dropped, so an empty field matches no
                        // document.
                        var businessArea = user.BusinessArea.Split(';').Select(x => x.Trim()).Where(x => x != "").ToArray<string>();
                        // A null business area field makes Split throw, which ends in the catch
                        // block with whatever has been gathered so far.
                        var businessAreaContribute = user.BusinessAreaContribute.Split(';').Select(x => x.Trim()).Where(x => x != "").ToArray<string>();
                        var businessAreaRead = user.BusinessAreaRead.Split(';').Select(x => x.Trim()).Where(x => x != "").ToArray<string>();

                        // User names are matched as whole entries of the ';'-separated fields, so a
                        // name that appears inside a longer name does not match.
                        documents = documents.Where(d => (IsInUserList(d.CreatedBy, userName) || IsInUserList(d.ContractAreaAdministrators, userName) || IsInUserList(d.Reviewers, userName) ||
                                                  IsInUserList(d.Approvers, userName) || IsInUserList(d.Signee, userName) || businessArea.Any(val => d.BusinessAreaPath.Equals(val)) ||
                                                  businessAreaContribute.Any(val => d.BusinessAreaPath.Equals(val)) || businessAreaRead.Any(val => d.BusinessAreaPath.Equals(val)) ||
                                                   contractIDs.Any(val => val.Equals(d.ContractID)))).ToList<DocumentEntity>();


                        // Tiers run from strongest to weakest, and each tier only sees documents
                        // not yet placed, so a document matching several tiers keeps the first.
                        // For example, a user who both created and reviews a document gets Manage,
                        // not Contribute.
                        var docs = documents.Where(d => (IsInUserList(d.CreatedBy, userName) || IsInUserList(d.ContractAreaAdministrators, userName) || businessArea.Any(val => d.BusinessAreaPath.Equals(val)))).ToList<DocumentEntity>();
                        docs.ForEach(d => d.Permission = "Manage");

                        if (docs.Count > 0)
                        {
                            documentsAll = documentsAll.Concat(docs).ToList();
                            // This removal is deferred. The Where runs when Count() or the next
                            // tier enumerates it, and its lambda reads the documentsAll variable
                            // at that moment. Membership is therefore checked by RowKey against
                            // the list as it then stands.
                            documents = documents.Where(u => !documentsAll.Select(t2 => t2.RowKey).Contains(u.RowKey));
                        }
                        if (documents.Count() > 0)
                        {
                            docs = documents.Where(d => (IsInUserList(d.Approvers, userName) || IsInUserList(d.Reviewers, userName) || businessAreaContribute.Any(val => d.BusinessAreaPath.Equals(val)))).ToList();
                            docs.ForEach(d => d.Permission = "Contribute");
                            if (docs.Count > 0)
                            {
                                documentsAll = documentsAll.Concat(docs).ToList();
                                documents = documents.Where(u => !documentsAll.Select(t2 => t2.RowKey).Contains(u.RowKey));
                            }
                        }

                        if (documents.Count() > 0)
                        {
                            docs = documents.Where(d => (businessAreaRead.Any(val => d.BusinessAreaPath.Equals(val)))).ToList();
                            docs.ForEach(d => d.Permission = "View");
                            if (docs.Count > 0)
                            {
                                documentsAll = documentsAll.Concat(docs).ToList();
                                documents = documents.Where(u => !documentsAll.Select(t2 => t2.RowKey).Contains(u.RowKey));
                            }
                        }
                        if (documents.Count() > 0)
                        {
                            //Get Contract Specific access

                            docs = documents.Where(d => (contractIDs.Any(val => val.Equals(d.ContractID)))).ToList();
                            // Joining on ContractID copies the matching contract's Permission onto
                            // the document. A document reached only through a contract gets
                            // whatever level the user holds on that contract.
                            docs = (from d in docs
                                    join s in contracts on d.ContractID equals s.RowKey
                                    select new { d, s }).Select(x =>
                                        {
                                            x.d.Permission = x.s.Permission;
                                            return x.d;
                                        }).ToList<DocumentEntity>();
                            if (docs.Count > 0)
                            {
                                documentsAll = documentsAll.Concat(docs).ToList();
                                documents = documents.Where(u => !documentsAll.Select(t2 => t2.RowKey).Contains(u.RowKey));
                            }
                        }
                        // Documents left here passed the first filter but matched no tier. They
                        // are still returned, marked No Access, so callers must check Permission
                        // rather than assume every returned row is accessible.
                        if (documents.Count() > 0)
                        {
                            docs = documents.ToList<DocumentEntity>();
                            docs.ForEach(d => d.Permission = "No Access");
                            documentsAll = documentsAll.Concat(docs).ToList();
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                // The log is created on first failure and kept in the shared field for later
                // calls.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                string contractsXML = "";
                List<string> ltxmlEncodedList = new List<string>();
                // Serializes the documents still unplaced at the time of failure for the log
                // entry, up to 40 at a time. The lock guards the shared list, and the joined order
                // depends on thread timing.
                Parallel.ForEach(documents, new ParallelOptions { MaxDegreeOfParallelism = 40 }, doc =>
                    {
                        var ctrAttrib = new StringWriter();
                        var ser = new System.Xml.Serialization.XmlSerializer(doc.GetType());

                        ser.Serialize(ctrAttrib, doc);

                        lock (ltxmlEncodedList)
                        {
                            ltxmlEncodedList.Add(ctrAttrib.ToString());
                        }
                    });
                contractsXML = string.Join(";", ltxmlEncodedList);


                objErrorLog.LogError(ex, "DocumentManager : GetDocumentsByPermission", accountID, LogPriority.High.ToString(), ModuleType.DocumentManager.ToString(), LogType.Error.ToString(), userID, contractsXML);
            }
            // After a failure this is whatever tiers had been added before the exception, possibly
            // empty.
            return documentsAll;
        }


        public IEnumerable<DocumentCollaborationUser> GetDocumentCollaborationUsers(string accountID, string collaborationID)
        {
            // Stays null on failure, so callers must check for null before enumerating.
            IEnumerable<DocumentCollaborationUser> collaborationUsers = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                var tblcollabuser = objTableStorage.GetTableReference("DocumentCollaborationUser");
                // Creating the table if missing lets the query run against an account that has
                // never stored collaboration users, instead of failing on an absent table.
                tblcollabuser.CreateIfNotExists();

                // Restricts the query to the account's partition and to rows of the given
                // collaboration.
                var query = new TableQuery<DocumentCollaborationUser>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), "and", TableQuery.GenerateFilterCondition("DocumentCollaborationID", QueryComparisons.Equal, collaborationID)));

                // ExecuteQuery returns a lazily evaluated sequence. The storage request runs when
                // the caller enumerates it, so errors at that point are not caught here.
                // GetContractDocumentsWithOutFolder instead forces its query with ToList.
                collaborationUsers = tblcollabuser.ExecuteQuery(query);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GetDocumentCollaborationUser", accountID, LogPriority.High.ToString(), ModuleType.DocumentManager.ToString(), LogType.Error.ToString());
            }
            return collaborationUsers;
        }

        public bool UpdateDocumentCollaboration(string accountID, DocumentCollaboration documentCollaboration)
        {
            bool IsUpdated = false;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // A wildcard ETag makes the merge unconditional, so it overwrites any concurrent
                // change instead of failing on an ETag mismatch.
                documentCollaboration.ETag = "*";
                TableResult tr = objTableStorage.Merge("DocumentCollaboration", documentCollaboration, true);
                // Success means only that the storage call returned a result. Any failure surfaces
                // as an exception and leaves this false.
                IsUpdated = (tr != null) ? true : false;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Serializes the record being merged into the log entry, so the data of the failed
                // update can be inspected.
                var ctrAttrib = new StringWriter();
                var ser = new System.Xml.Serialization.XmlSerializer(documentCollaboration.GetType());

                ser.Serialize(ctrAttrib, documentCollaboration);

                string contractXML = ctrAttrib.ToString();
                objErrorLog.LogError(ex, "DocumentManager : UpdateDocumentCollaboration", accountID, LogPriority.Medium.ToString(), ModuleType.DocumentManager.ToString(), LogType.Error.ToString(), accountID, contractXML);
            }

            return IsUpdated;
        }


        public IEnumerable<DocumentEntity> GetContractDocumentsWithOutFolder(string accountID)
        {
            IEnumerable<DocumentEntity> documents = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                string filter1 = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                // IsFolder is compared as the string "True", so only rows whose stored value is
                // exactly that string are treated as folders and left out.
                string filter2 = TableQuery.GenerateFilterCondition("IsFolder", QueryComparisons.NotEqual, "True");
                string filter = TableQuery.CombineFilters(filter1, TableOperators.And, filter2);

                var docTable = objTableStorage.GetTableReference("ContractDocuments");
                docTable.CreateIfNotExists();
                var query = new TableQuery<DocumentEntity>().Where(filter);
                // ToList runs the query inside the try block, so storage errors are logged here
                // rather than reaching the caller during enumeration.
                documents = docTable.ExecuteQuery(query).ToList();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GetContractDocuments", accountID, LogPriority.High.ToString(), ModuleType.DocumentManager.ToString(), LogType.Error.ToString(), accountID);
            }
            // Null after a failure, so callers must check before enumerating.
            return documents;
        }
    }
}
