/*
 * Copies contract documents into a collaboration area of blob storage, switching on Word change
 * tracking for .docx files on the way, and stores raw upload streams in blob storage. It also
 * reads rows from the ContractDocuments and DocumentCollaboration tables, and creates, lists,
 * reads, updates and deletes rows in the HelpDocuments table. Every method creates the shared
 * objTableStorage handler on first use if it is still null, and creates objErrorLog the same way
 * before logging. Failures are caught inside each method and come back as a default value: an
 * empty string, null, false or an empty list. Every method except UploadContractDocumentToBlob
 * logs the exception before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Microsoft.WindowsAzure.Storage.Table;
using System.Xml.Serialization;
using Cyvivik.eContracts365.oAuthManager;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Cyvivik.eContracts365.DocumentManager
{
   public partial class DocumentManager
    {
        /// <summary>
        /// Loads the document record, downloads its bytes using the tenant and the record's
        /// DocumentUrl, and writes a copy under documents-collaboration/. The blob URI is returned,
        /// or an empty string if the download yields null or any step throws.
        /// </summary>
        public string SaveDocumentInBlobForCollaboration(string tenantID, string documentID)
        {
            string strURI = string.Empty;
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                DocumentEntity objDocument = null;
                // The record supplies both the source URL and the RowKey used in the blob name
                // below, so a null record makes the next lines throw into the catch.
                objDocument = GetDocumentDetails(tenantID, documentID);

                byte[] byteData = null;
                oAuthManager.oAuthManager _oauth = new oAuthManager.oAuthManager("");
                byteData = _oauth.GetDocumentInByte(tenantID, objDocument.DocumentUrl);


                if (byteData != null)
                {
                    BlobStorageHandler objBlob = new BlobStorageHandler();
                    // The file name is the last '/' segment of the URL, e.g.
                    // ".../Shared/Lease.v2.docx" gives "Lease.v2.docx".
                    var filename = objDocument.DocumentUrl.Split('/').Last();

                    // Splitting on every '.' gives ["Lease", "v2", "docx"]; a name with no dot
                    // gives one element, which then counts as the extension.
                    var extension = filename.Split('.');
                    // The comparison is trimmed and lower-cased, so "DOCX" and "docx " also take
                    // the Word path.
                    if (extension.Last().Trim().ToLower()  == "docx")
                    {
                        MemoryStream ms = new MemoryStream(byteData);
                        // The bytes are written to a file under ~/ExportedFiles so the package can
                        // be reopened read-write by the Open XML SDK. A unique prefix keeps files
                        // with the same name apart there, and the file stays on disk after the
                        // method returns.
                        var tempPath = System.Web.HttpContext.Current.Server.MapPath("~/ExportedFiles/") + Guid.NewGuid().ToString("N") + "_" + filename;
                        var file = new FileStream(tempPath, FileMode.Create, FileAccess.Write);
                        ms.WriteTo(file);
                        file.Close();
                        ms.Close();

                        // FileMode.Open with no access argument opens the file read-write, which
                        // the editable Open XML package below requires.
                        Stream document = new FileStream(tempPath, FileMode.Open);
                        // Opening with isEditable true lets the settings change be written back
                        // into this stream when the package is disposed at the end of the using
                        // block.
                        using (WordprocessingDocument myDoc = WordprocessingDocument.Open(document, true))
                        {
                            // A TrackRevisions element set to true in the settings part makes Word
                            // record later edits to the copy as tracked changes.
                            TrackRevisions trackRevisions = new TrackRevisions() { Val = new OnOffValue(true) };

                            // The settings part and its root are created when absent, so the
                            // append below always has a Settings element to attach to.
                            if (myDoc.MainDocumentPart.DocumentSettingsPart == null)
                                myDoc.MainDocumentPart.AddNewPart<DocumentSettingsPart>();
                            if (myDoc.MainDocumentPart.DocumentSettingsPart.Settings == null)
                                myDoc.MainDocumentPart.DocumentSettingsPart.Settings = new Settings();
                            myDoc.MainDocumentPart.DocumentSettingsPart.Settings.AppendChild(trackRevisions);
                            myDoc.MainDocumentPart.DocumentSettingsPart.Settings.Save();
                        }
                        // The stream is closed only after the package has been disposed and
                        // flushed, so the read below sees the modified file.
                        document.Close();

                        var bytes = System.IO.File.ReadAllBytes(tempPath);
                        Stream modifiedfile = new MemoryStream(bytes);
                        // The blob name rejoins all parts except the last with '.', then adds
                        // tenant and RowKey, e.g. "Lease.v2.docx", tenant "t1", RowKey "r9" gives
                        // "documents-collaboration/Lease.v2_t1_r9.docx"; a name "Lease" with no
                        // dot gives "documents-collaboration/_t1_r9.Lease".
                        strURI = objBlob.SaveFile(modifiedfile, "documents-collaboration/" + String.Join(".",extension.Take(extension.Count() - 1).ToArray())+ "_" + tenantID + "_" + objDocument.RowKey + "." + extension.Last().Trim());

                    }
                    else
                    {

                        // Files that are not .docx are stored byte for byte as downloaded, under
                        // the same naming rule.
                        MemoryStream ms = new MemoryStream(byteData);
                        strURI = objBlob.SaveFile(ms, "documents-collaboration/" + String.Join(".", extension.Take(extension.Count() - 1).ToArray()) + "_" + tenantID + "_" + objDocument.RowKey + "." + extension.Last().Trim());
                    }

                }


            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exc, "DocumentManager : SaveDocumentInBlobForCollaboration", tenantID, LogPriority.Medium.ToString(), ModuleType.Contract.ToString(), LogType.Exception.ToString(), documentID, "");
            }
            return strURI;
        }

        /// <summary>
        /// Returns the first ContractDocuments row in the account's partition whose FolderUrl
        /// matches exactly and whose NotoDisplay is not "True". It returns null when there is no
        /// such row or the query fails.
        /// </summary>
        public DocumentEntity GetDocumentsByFolderUrlForDocument(string accountID, string folderUrl)
        {
            DocumentEntity objDocument = null;
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                CloudTable documentsTable = objTableStorage.GetTableReference("ContractDocuments");
                // Creating the table when missing lets a query against a new account return no
                // rows instead of failing.
                documentsTable.CreateIfNotExists();
                // Only RowKey and NotoDisplay are requested, so the other properties of the
                // returned entity are not populated. NotoDisplay is fetched for the filter below.
                TableQuery<DocumentEntity> documentQuery = new TableQuery<DocumentEntity>() { SelectColumns = new List<string>() { "RowKey", "NotoDisplay" } }.Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("FolderUrl", QueryComparisons.Equal, folderUrl)));
                // The NotoDisplay filter runs in memory after the server query and compares
                // case-sensitively, so a value such as "true" or null is still treated as visible.
                objDocument = documentsTable.ExecuteQuery(documentQuery).Where(d => d.NotoDisplay != "True").FirstOrDefault();
                return objDocument;
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exc, "DocumentManager : GetDocumentsByFolderUrlForDocument", accountID, LogPriority.Medium.ToString(), ModuleType.Contract.ToString(), LogType.Exception.ToString(), folderUrl);

                return objDocument;
            }

        }

        /// <summary>
        /// Same lookup as the folder version but matched on DocumentUrl. Only RowKey and
        /// NotoDisplay are requested, so callers can rely on the returned entity only for its
        /// RowKey.
        /// </summary>
        public DocumentEntity GetDocumentsByDocumentUrlForDocument(string accountID, string documentUrl)
        {
            DocumentEntity objDocument = null;
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                CloudTable documentsTable = objTableStorage.GetTableReference("ContractDocuments");
                documentsTable.CreateIfNotExists();
                TableQuery<DocumentEntity> documentQuery = new TableQuery<DocumentEntity>() { SelectColumns = new List<string>() { "RowKey", "NotoDisplay" } }.Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("DocumentUrl", QueryComparisons.Equal, documentUrl)));
                objDocument = documentsTable.ExecuteQuery(documentQuery).Where(d => d.NotoDisplay != "True").FirstOrDefault();
                return objDocument;
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exc, "DocumentManager : GetDocumentsByDocumentUrlForDocument", accountID, LogPriority.Medium.ToString(), ModuleType.Contract.ToString(), LogType.Exception.ToString(), documentUrl);

                return objDocument;
            }

        }
        /// <summary>
        /// Stores the stream through SaveFileWithBlocks under "uploadcontractdocumenttoblob/" plus
        /// the given file name and returns the URI. Any failure returns an empty string and is not
        /// logged.
        /// </summary>
        public string UploadContractDocumentToBlob(string accountID, Stream fileStream, string filename)
        {
            string strURI = string.Empty;
            try
            {
                BlobStorageHandler objBlobStorageHandler = new BlobStorageHandler();

                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                strURI = objBlobStorageHandler.SaveFileWithBlocks(fileStream, "uploadcontractdocumenttoblob/" + filename);

                return strURI;
            }
            catch
            {
                return strURI;
            }
        }

        /// <summary>
        /// Stores the stream through SaveFile under the same "uploadcontractdocumenttoblob/" prefix
        /// as the block upload. Failures are logged at High priority with the contract ID and file
        /// name.
        /// </summary>
        public string UploadContractDocumentAsStream(string accountID, string contractID, Stream fileStream, string filename)
        {
            string strURI = string.Empty;
            try
            {
                BlobStorageHandler objBlobStorageHandler = new BlobStorageHandler();

                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                strURI = objBlobStorageHandler.SaveFile(fileStream, "uploadcontractdocumenttoblob/" + filename);

                return strURI;
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                MemoryStream memoryStream = fileStream as MemoryStream;
                // When the upload stream is a MemoryStream, its byte count is added to the log
                // entry. Any other stream type logs empty data.
                string data = memoryStream != null ? "Length: " + memoryStream.ToArray().Length : string.Empty;
                objErrorLog.LogError(exc, "DocumentManager : UploadContractDocumentAsStream", accountID, LogPriority.High.ToString(), ModuleType.Document.ToString(), LogType.Exception.ToString(), contractID, data, filename);
                return strURI;
            }
        }

        /// <summary>
        /// Reads the DocumentCollaboration rows for one account and contract and maps each to a
        /// ContractActivity with ActivityType "Document Share". An error leaves the returned list
        /// empty, because the list is only replaced after the whole projection succeeds.
        /// </summary>
        public List<ContractActivity> GetContractActivityForDocumentShare(string accountID, string contractID)
        {
            List<ContractActivity> contractActivityList = new List<ContractActivity>();
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                CloudTable collaborationTable = objTableStorage.GetTableReference("DocumentCollaboration");
                collaborationTable.CreateIfNotExists();
                TableQuery<DocumentCollaboration> collaborationQuery = new TableQuery<DocumentCollaboration>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("ContractID", QueryComparisons.Equal, contractID)));
                var collaborations = collaborationTable.ExecuteQuery(collaborationQuery);
                // The Union starts from the empty list, so the result is the projected rows with
                // duplicates removed under ContractActivity's equality.
                contractActivityList = contractActivityList.Union(from u in collaborations
                                                                  select new ContractActivity
                                                                  {
                                                                      // Modified comes from the table's own Timestamp, the
                                                                      // time the row was last written, while Created is
                                                                      // the value stored on the row.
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
                                                                  }).ToList();

            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exc, "ContractManager : GetContractActivityForDocumentShare", accountID, LogPriority.Medium.ToString(), ModuleType.Account.ToString(), LogType.Exception.ToString(), contractID);

            }
            return contractActivityList;
        }

        /// <summary>
        /// Sets PartitionKey to the account and a newly generated RowKey on the caller's object,
        /// inserts it into HelpDocuments, and returns that RowKey. It returns an empty string on
        /// error.
        /// </summary>
        public string CreateHelpDocument(string accountID, DocumentEntity documentRecord)
        {
            string strRowID = string.Empty;
            try
            {

                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                documentRecord.PartitionKey = accountID;
                documentRecord.RowKey = objTableStorage.GenerateRowKey();
                // The TableResult is not inspected, so the RowKey is returned whenever InsertItem
                // does not throw.
                TableResult createResult = objTableStorage.InsertItem("HelpDocuments", documentRecord, true);

                strRowID = documentRecord.RowKey;
            }
            catch (Exception exc)
            {
                // The whole record is serialized to XML so the log entry shows the values that
                // failed to insert.
                StringWriter sw = new StringWriter();
                XmlSerializer xsSubmit = new XmlSerializer(documentRecord.GetType());
                xsSubmit.Serialize(sw, documentRecord);
                string xml = sw.ToString();
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exc, "DocumentManager : DocumentEntity", accountID, LogPriority.Medium.ToString(), ModuleType.Contract.ToString(), LogType.Exception.ToString(), xml);
            }


            return strRowID;
        }
        /// <summary>
        /// Returns every HelpDocuments row in the account's partition, newest Timestamp first. On
        /// error it returns null rather than an empty sequence.
        /// </summary>
        public IEnumerable<DocumentEntity> GetHelpDocuments(string accountID)
        {
            IEnumerable<DocumentEntity> objDocument = null;
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                CloudTable documentsTable = objTableStorage.GetTableReference("HelpDocuments");
                documentsTable.CreateIfNotExists();
                TableQuery<DocumentEntity> documentQuery = new TableQuery<DocumentEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                // The rows are materialized first, so the ordering that follows works on the
                // fetched list and adds no further storage calls.
                objDocument = documentsTable.ExecuteQuery(documentQuery).ToList();
                objDocument = objDocument.OrderByDescending(a => a.Timestamp);
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exc, "DocumentManager : HelpDocuments", accountID, LogPriority.Medium.ToString(), ModuleType.Contract.ToString(), LogType.Exception.ToString());

            }

            return objDocument;
        }

        /// <summary>
        /// Finds the row by account and RowKey and deletes it if present, returning the entity
        /// found, or null when there is none. If Delete throws, the already fetched entity is still
        /// returned after the error is logged.
        /// </summary>
        public DocumentEntity DeleteHelpDocument(string tenantID, string documentID)
        {
            DocumentEntity objDocument = null;
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                CloudTable documentsTable = objTableStorage.GetTableReference("HelpDocuments");
                documentsTable.CreateIfNotExists();
                // Filtering on both PartitionKey and RowKey matches at most one entity, so
                // FirstOrDefault is that row or null.
                TableQuery<DocumentEntity> documentQuery = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, documentID)));
                objDocument = documentsTable.ExecuteQuery(documentQuery).FirstOrDefault();
                if (objDocument != null)
                {
                    TableResult result = objTableStorage.Delete("HelpDocuments", objDocument, true);
                }
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exc, "DocumentManager : DeleteDocument", tenantID, LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.Exception.ToString(), documentID);

            }

            return objDocument;
        }
        /// <summary>
        /// Point lookup of one HelpDocuments row by account and RowKey. It returns null when the
        /// row is absent or the query fails.
        /// </summary>
        public DocumentEntity GetHelpDocumentDetails(string accountID, string documentID)
        {
            DocumentEntity objDocument = null;
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                CloudTable documentsTable = objTableStorage.GetTableReference("HelpDocuments");
                documentsTable.CreateIfNotExists();
                TableQuery<DocumentEntity> documentQuery = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, documentID)));
                objDocument = documentsTable.ExecuteQuery(documentQuery).FirstOrDefault();
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exc, "DocumentManager : GetHelpDocumentDetails", accountID, LogPriority.Medium.ToString(), ModuleType.Contract.ToString(), LogType.Exception.ToString(), documentID);

            }
            return objDocument;
        }

        /// <summary>
        /// Forces the caller's record onto the given account and document keys and passes it to
        /// objTableStorage.Merge on HelpDocuments. It returns true when Merge returns a result, and
        /// false on any exception.
        /// </summary>
        public bool UpdateHelpDocument(string accountID, string documentID, DocumentEntity documentRecord)
        {
            bool isUpdated = false;
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                documentRecord.PartitionKey = accountID;
                documentRecord.RowKey = documentID;
                TableResult result = objTableStorage.Merge("HelpDocuments", documentRecord, true);
                // Success is judged only by a non-null TableResult; its status code is not
                // checked.
                isUpdated = result != null;
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter sw = new StringWriter();
                XmlSerializer xsSubmit = new XmlSerializer(documentRecord.GetType());
                xsSubmit.Serialize(sw, documentRecord);
                string xml = sw.ToString();
                objErrorLog.LogError(exc, "DocumentManager : UpdateHelpDocument", accountID, LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.Exception.ToString(), documentID, xml);

            }
            return isUpdated;
        }

        /// <summary>
        /// Returns HelpDocuments rows in the account's partition whose ParentFolderID matches,
        /// leaving out rows with InRecycleBin "Yes" or NotoDisplay "True". It returns null if
        /// building the query throws.
        /// </summary>
        public IEnumerable<DocumentEntity> GetHelpDocumentsInFolder(string accountID, string UserID, string parentFolderID)
        {
            IEnumerable<DocumentEntity> objDocument = null;
            try
            {
                if (objTableStorage == null)
                { objTableStorage = new TableStorageHandler(); }

                CloudTable documentsTable = objTableStorage.GetTableReference("HelpDocuments");
                documentsTable.CreateIfNotExists();
                TableQuery<DocumentEntity> documentQuery = new TableQuery<DocumentEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("ParentFolderID", QueryComparisons.Equal, parentFolderID)));
                // Nothing here materializes the sequence, so rows are fetched and filtered each
                // time the caller enumerates it, and errors raised then are not caught by this
                // method.
                objDocument = documentsTable.ExecuteQuery(documentQuery).Where(d => d.InRecycleBin != "Yes" && d.NotoDisplay != "True");
            }
            catch (Exception exc)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(exc, "DocumentManager : GetDocumentsInFolder", accountID, LogPriority.Medium.ToString(), ModuleType.Contract.ToString(), LogType.Exception.ToString(), parentFolderID);

            }
            return objDocument;
        }
    }
}
