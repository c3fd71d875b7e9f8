/*
 * Serves document pages and JSON endpoints for contract documents: chunked uploads into an Azure
 * blob container, sharing a document version with collaborators, and status callbacks from
 * e-signature providers. A chunked upload needs a fixed call order. SetMetadata or
 * SetContractMetadata stores a FileUploadBlob in Session under CurrentFile plus the file index.
 * UploadChunk then sends blocks through UploadCurrentChunk, and the block numbered BlockCount
 * triggers CommitAllChunks, which writes the table record and queues follow-up work. Collaboration
 * and callback actions load records through DocumentManager and ContractManager, update them, post
 * comments, notifications and e-mails, and hand later work to storage queues as hand-built XML
 * messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Cyvivik.eContracts365.AccountManager;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.RetryPolicies;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using IContractsEntity = Cyvivik.eContracts365.TableEntities.IContractsEntity;

namespace Cyvivik.eContracts365.SPWeb.Controllers
{
    using ContractManager = Cyvivik.eContracts365.ContractManager.ContractManager;
    using DocumentManager = Cyvivik.eContracts365.DocumentManager.DocumentManager;
    using UtilityManager = Cyvivik.eContracts365.UtilityManager.UtilityManager;

    /// <summary>
    /// The controller holds no fields. Every action builds its own manager and storage handler
    /// objects, and the only state kept between requests is the upload metadata in Session. All
    /// requests of one chunked upload must therefore reach the same session, or UploadChunk answers
    /// with a failure message.
    /// </summary>
    public class DocumentsController : Controller
    {
        // GET: Documents
        public ActionResult Index()
        {
            return View();
        }
        
        // GET: Documents
        public ActionResult SharedDocument()
        {
            
            // SharedDocument is the page that collaborator links point to.
            // GetDocumentCollaborationLink, the comment e-mails and the alert texts all build
            // query strings for it carrying AccountID, UserName, Code and UserCode.
            return View();
        }
        
        // GET: Documents/Test
        [SharePointContextFilter]
        public ActionResult Test()
        {
            // Of the actions in this controller only Test carries SharePointContextFilter, so this
            // view renders only after that filter has run for the request.
            return View();
            
        }

        // GET: Documents/Create
        public ActionResult CreateDocument()
        {
            return View();
        }

        // POST: Documents/Create
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult Create(FormCollection collection)
        {
            // On success the browser is redirected to Index; the catch renders the view if
            // building the redirect throws. The Edit and Delete posts below have the same shape.
            try
            {
                return RedirectToAction("Index");
            }
            catch
            {
                return View();
            }
        }

        // GET: Documents/Edit/5
        public ActionResult Edit(int id)
        {
            return View();
        }

        // POST: Documents/Edit/5
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult Edit(int id, FormCollection collection)
        {
            try
            {
                return RedirectToAction("Index");
            }
            catch
            {
                return View();
            }
        }

        // GET: Documents/Delete/5
        public ActionResult Delete(int id)
        {
            return View();
        }

        // POST: Documents/Delete/5
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult Delete(int id, FormCollection collection)
        {
            try
            {
                return RedirectToAction("Index");
            }
            catch
            {
                return View();
            }
        }


        /// <summary>
        /// First step of a chunked upload for a document that belongs to an existing contract or
        /// folder. It prepares the private blob container, derives a unique blob name, and stores a
        /// FileUploadBlob in Session that UploadChunk and CommitAllChunks later read. Every form
        /// key read with GetValues(...)[0] must be present: GetValues returns null for a missing
        /// key, and indexing that null throws. IsOcrDoc is the only optional key and defaults to
        /// No.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SetMetadata(int blocksCount, string fileName, long fileSize, int fileIndex)
        {
            var request = HttpContext.Request;
            // The container reference comes from the storage account that TableStorageHandler
            // exposes. SetContractMetadata and CommitAllChunks use the same container name, so all
            // three places must agree on it.
            CloudBlobContainer container = new TableStorageHandler().GetCloudStorageAccount().CreateCloudBlobClient().GetContainerReference("uploadcontractdocumenttoblob");
            // CreateIfNotExists makes the first upload work on a fresh storage account; later
            // calls find the container and leave it in place.
            container.CreateIfNotExists();
            // Public access is set to Off on every call. The blob URL saved later in
            // CommitAllChunks therefore cannot be read anonymously, and the container is reset to
            // private even if its access level was changed elsewhere.
            container.SetPermissions(
                new BlobContainerPermissions
                {
                    PublicAccess = BlobContainerPublicAccessType.Off
                });

            // Inserts _NV and a 14-digit UTC stamp (month, day, year, hour, minute, second) before
            // the extension, so Lease.v2.docx becomes Lease.v2_NV followed by the stamp and .docx.
            // Only the last dot counts, so earlier dots stay in the base name. A name with no dot
            // makes LastIndexOf return -1, and Remove then throws. Two uploads of the same file
            // name within one second get the same blob name.
            string NVfileName = fileName.Remove(fileName.LastIndexOf('.')) + "_NV" + DateTime.UtcNow.ToString("MMddyyyyHHmmss") + "." + fileName.Split('.').Last();

            // DocumentName keeps the name the user chose, while FileName and BlockBlob point at
            // the stamped blob name. CommitAllChunks uses DocumentName for the table record and
            // FileName for the blob URL. StartTime is local time and only feeds the duration shown
            // in the status message.
            var model = new FileUploadBlob
            {
                AccountID = Convert.ToString(request.Form.GetValues("AccountID")[0]),
                ContractID = Convert.ToString(request.Form.GetValues("ContractID")[0]),
                ParentFolderID = Convert.ToString(request.Form.GetValues("ParentFoldertoPass")[0]),
                CreatedBy = Convert.ToString(request.Form.GetValues("CreatedBy")[0]),
                ModifiedBy = Convert.ToString(request.Form.GetValues("ModifiedBy")[0]),
                DocumentType = Convert.ToString(request.Form.GetValues("DocumentType")[0]),
                DocumentStatus = Convert.ToString(request.Form.GetValues("DocumentStatus")[0]),
                RefreshToken = Convert.ToString(request.Form.GetValues("RefreshToken")[0]),
                IsDocumentExist = Convert.ToString(request.Form.GetValues("IsDocumentExist")[0]),
                IsOCRDOC = request.Form.AllKeys.Contains("IsOcrDoc") ? Convert.ToString(request.Form.GetValues("IsOcrDoc")[0]) : "No",
                DocumentName = fileName,
                BlockCount = blocksCount,
                FileName = NVfileName,
                Size = fileSize,
                BlockBlob = container.GetBlockBlobReference(NVfileName),
                StartTime = DateTime.Now,
                IsUploadCompleted = false,
                UploadStatusMessage = string.Empty,
                FileKey = "CurrentFile" + fileIndex.ToString(),
                FileIndex = fileIndex
            };
            // The key ends with the client's fileIndex, so several files can upload in parallel
            // within one session. Add overwrites an existing item, so starting a new upload with
            // an index that is still in use discards the earlier upload's state.
            Session.Add(model.FileKey, model);
            // The index is echoed back so the client can match this reply to the file it belongs
            // to before it starts sending chunks.
            return Json(new { success = true, FileIndex = fileIndex });
        }

        /// <summary>
        /// Same first step as SetMetadata, but for an upload that carries no ContractID. It records
        /// ContractTitle, BusinessArea and ContractArea instead, and keeps the ParentFoldertoPass
        /// value as a folder path rather than a folder ID. With ContractID left empty,
        /// CommitAllChunks takes the new-record branch that copies these three values and queues
        /// the folder path. As in SetMetadata, every form key other than IsOcrDoc must be present.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult SetContractMetadata(int blocksCount, string fileName, long fileSize, int fileIndex)
        {
            var request = HttpContext.Request;
            CloudBlobContainer container = new TableStorageHandler().GetCloudStorageAccount().CreateCloudBlobClient().GetContainerReference("uploadcontractdocumenttoblob");
            container.CreateIfNotExists();
            container.SetPermissions(
                new BlobContainerPermissions
                {
                    PublicAccess = BlobContainerPublicAccessType.Off
                });

            // Same stamped blob name as in SetMetadata, so files uploaded through either entry
            // point share one naming scheme in the container.
            string NVfileName = fileName.Remove(fileName.LastIndexOf('.')) + "_NV" + DateTime.UtcNow.ToString("MMddyyyyHHmmss") + "." + fileName.Split('.').Last();

            // DocumentStatus and ParentFolderID are left unset here; the form fields
            // BusinessAreaName and ContractAreaName feed the BusinessArea and ContractArea
            // properties.
            var model = new FileUploadBlob
            {
                AccountID = Convert.ToString(request.Form.GetValues("AccountID")[0]),
                ContractTitle = Convert.ToString(request.Form.GetValues("ContractTitle")[0]),
                ParentFolderPath = Convert.ToString(request.Form.GetValues("ParentFoldertoPass")[0]),
                CreatedBy = Convert.ToString(request.Form.GetValues("CreatedBy")[0]),
                ModifiedBy = Convert.ToString(request.Form.GetValues("ModifiedBy")[0]),
                DocumentType = Convert.ToString(request.Form.GetValues("DocumentType")[0]),
                BusinessArea = Convert.ToString(request.Form.GetValues("BusinessAreaName")[0]),
                ContractArea = Convert.ToString(request.Form.GetValues("ContractAreaName")[0]),
                IsDocumentExist = Convert.ToString(request.Form.GetValues("IsDocumentExist")[0]),
                RefreshToken = Convert.ToString(request.Form.GetValues("RefreshToken")[0]),
                IsOCRDOC = request.Form.AllKeys.Contains("IsOcrDoc") ? Convert.ToString(request.Form.GetValues("IsOcrDoc")[0]) : "No",
                DocumentName = fileName,
                BlockCount = blocksCount,
                FileName = NVfileName,
                Size = fileSize,
                BlockBlob = container.GetBlockBlobReference(NVfileName),
                StartTime = DateTime.Now,
                IsUploadCompleted = false,
                UploadStatusMessage = string.Empty,
                FileKey = "CurrentFile" + fileIndex.ToString(),
                FileIndex = fileIndex
            };
            // Stored under the same CurrentFile key pattern as in SetMetadata, so UploadChunk
            // never needs to know which entry point created the state.
            Session.Add(model.FileKey, model);
            return Json(new { success = true, FileIndex = fileIndex });
        }

        /// <summary>
        /// Receives one block of a file per request. id is the 1-based block number, and fileIndex
        /// selects the session state written by SetMetadata or SetContractMetadata.
        /// ValidateInput(false) turns off ASP.NET request validation for this action. The reply
        /// tells the client whether to keep sending blocks, whether the whole upload finished, and
        /// with what status message.
        /// </summary>
        [HttpPost]
        [ValidateInput(false)]
        [AntiForgeryToken]
        public ActionResult UploadChunk(int id, int fileIndex)
        {
            // The block arrives as a posted file named Slice. A request without that part leaves
            // Slice null, and the next line throws.
            HttpPostedFileBase Slice = (HttpPostedFileBase)Request.Files["Slice"];
            byte[] chunk = new byte[Slice.ContentLength];
            // Reads the slice into a buffer sized to its ContentLength, so each request carries
            // exactly one block of the blob.
            Slice.InputStream.Read(chunk, 0, Convert.ToInt32(Slice.ContentLength));

            JsonResult returnData = null;

            // Rebuilt from fileIndex with the same pattern SetMetadata used; this is how parallel
            // uploads in one session each find their own state.
            var fileKey = "CurrentFile" + fileIndex.ToString();
            // A missing entry means one of three things: SetMetadata was never called for this
            // index, the session ended, or an earlier block failure or the final commit removed
            // the entry.
            if (Session[fileKey] != null)
            {
                FileUploadBlob current = (FileUploadBlob)Session[fileKey];
                // UploadCurrentChunk returns null when the block was stored and a finished
                // JsonResult when it failed, so a non-null value ends this request with that error
                // reply.
                returnData = this.UploadCurrentChunk(current, chunk, id);
                if (returnData != null)
                {
                    return returnData;
                }
                // The commit runs as soon as the block numbered BlockCount arrives, and it lists
                // every block from 1 to BlockCount. The client must therefore send that block only
                // after all the others are stored, or the commit names blocks the blob does not
                // have and fails. Example: with BlockCount 5, blocks 1 to 4 get the intermediate
                // reply and block 5 gets the commit result.
                if (id == current.BlockCount)
                {
                    return this.CommitAllChunks(current);
                }
            }
            else
            {
                // Answers with chunkUploadCompleted false. The format string has no placeholder,
                // so the message is just "Failed to Upload file." and the second argument does not
                // appear in it.
                returnData = this.Json(new { uploaded = true, chunkUploadCompleted = false, message = string.Format(CultureInfo.CurrentCulture, "Failed to Upload file.", "Session Timed out") });
                return returnData;
            }

            // Intermediate reply for every block before the last one; the client keeps sending
            // blocks while chunkUploadCompleted and uploaded are both false.
            return Json(new { chunkUploadCompleted = false, uploaded = false, statusMessage = string.Empty, FileIndex = fileIndex });
        }

        /// <summary>
        /// Commits all blocks and updates the File Status and Upload StatusMessage.
        /// </summary>
        /// <param name="model">The file upload blob object</param>
        /// <returns>returns success result</returns>
        private ActionResult CommitAllChunks(FileUploadBlob model)
        {
            // Set before anything can fail. The reply therefore always reports
            // chunkUploadCompleted true, both after a successful commit and after a
            // StorageException, so the client stops sending blocks either way.
            model.IsUploadCompleted = true;
            bool result = false;
            // Filled in by one of the branches below and returned to the client in the JSON; the
            // finally block adds defaults for fields that a branch left empty.
            DocumentEntity document = new DocumentEntity();
            try
            {
                // Rebuilds the block IDs that UploadCurrentChunk used. Each number is formatted to
                // four digits, taken as UTF-8 bytes and Base64-encoded, so block 7 becomes 0007
                // and then MDAwNw==. Azure requires all block IDs of one blob to have the same
                // length, and this format keeps that for block numbers 1 to 9999.
                var blocklist = Enumerable.Range(1, (int)model.BlockCount).ToList().ConvertAll(rangeElement => Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0:D4}", rangeElement))));
                // Committing the list in ascending order is what assembles the blob. The order in
                // this list, not the order the blocks arrived in, decides the file content.
                model.BlockBlob.PutBlockList(blocklist);
                // Measured from StartTime, which SetMetadata took in local time, so the duration
                // includes the gap between the metadata call and the first block.
                TimeSpan duration = DateTime.Now - model.StartTime;
                // Bytes to kilobytes: 3,145,728 bytes gives 3072 KB.
                float fileSize = (model.Size / 1024); // Ex - 3 MB = 3072 KB
                // Values above 1024 KB are shown in MB, so 3072 KB prints as 3 MB. Exactly 1024 KB
                // stays 1024 KB because the test is strictly greater.
                string fileSizeWithUnit = fileSize > 1024 ? (fileSize / 1024).ToString(CultureInfo.CurrentCulture) + " MB" : fileSize.ToString(CultureInfo.CurrentCulture) + " KB";
                model.UploadStatusMessage = string.Format(CultureInfo.CurrentCulture, "File uploaded successfully. {0} took {1} seconds to upload", fileSizeWithUnit, duration.TotalSeconds);
                TableStorageHandler blobStorageHandler = new TableStorageHandler();
                if (blobStorageHandler == null)
                {
                    blobStorageHandler = new TableStorageHandler();
                }
                // A second reference to the same container, prepared the same way as in
                // SetMetadata, used only to read the committed blob's address below.
                CloudBlobContainer container = blobStorageHandler.GetCloudStorageAccount().CreateCloudBlobClient().GetContainerReference("uploadcontractdocumenttoblob");
                container.CreateIfNotExists();
                container.SetPermissions(
                  new BlobContainerPermissions
                  {
                      PublicAccess = BlobContainerPublicAccessType.Off
                  });
                // Points at the blob that was just committed, since FileName is the stamped name
                // model.BlockBlob was created with.
                CloudBlockBlob blockBlob = container.GetBlockBlobReference(model.FileName);
                // The plain blob URI, with no access token, becomes the DocumentUrl of the table
                // record in both branches below.
                model.URL = blockBlob.Uri.ToString();
                // A successful commit ends with one message on the documentupload queue. It is
                // inserted only after the table record is written, so the message can carry the
                // record's RowKey.
                QueueStorageHandler qHandler = new QueueStorageHandler("documentupload");
                DocumentManager documentManager = new DocumentManager();
                string queueText = "";
                // The literal text undefined is treated as no refresh token, so the queued message
                // then carries an empty RefreshToken element.
                if (model.RefreshToken.Equals("undefined"))
                {
                    model.RefreshToken = string.Empty;
                }
                // Yes means this upload is a new version of a document that already has a table
                // record; that record is looked up and repointed. Any other value creates a new
                // record.
                if (model.IsDocumentExist == "Yes")
                {
                    // The account's HostURL is the prefix of the DocumentUrl values stored for
                    // existing documents, so the lookup URL below is built on it.
                    var accountURL = new AccountManager.AccountManager().GetAccountDetail(model.AccountID).HostURL;
                    // SetMetadata leaves ParentFolderPath empty and sends a folder ID instead, so
                    // the path is read from that folder record's FolderUrl. If no record is found,
                    // the path stays null and the next line throws a NullReferenceException. Only
                    // StorageException is caught here, so that exception leaves the action after
                    // the finally block runs.
                    if (string.IsNullOrEmpty(model.ParentFolderPath))
                    {
                        var docDetails = documentManager.GetDocumentDetails(model.AccountID, model.ParentFolderID);
                        if (docDetails != null)
                        {
                            model.ParentFolderPath = docDetails.FolderUrl;
                        }
                    }
                    // Normalises the folder path to exactly one leading and one trailing slash.
                    // Contracts/Lease becomes /Contracts/Lease/, and //Contracts/Lease/ gives the
                    // same result because TrimStart and TrimEnd remove every repeated slash.
                    model.ParentFolderPath = "/" + model.ParentFolderPath.TrimStart('/').TrimEnd('/') + "/";
                    string docName = "";
                    // An OCR upload of a TIFF is matched against a document of the same name with
                    // a pdf extension. The test is a case-insensitive substring match, so scan.TIF
                    // and scan.tiff both qualify, and both are looked up as scan.pdf.
                    if (model.DocumentName.ToLower().Contains(".tif") && model.IsOCRDOC == "Yes")
                    {
                        // Cuts after the last dot and keeps the dot, so scan.tiff becomes scan.
                        // and then scan.pdf.
                        docName = model.DocumentName.Remove(model.DocumentName.LastIndexOf('.') + 1);
                        docName += "pdf";
                    }
                    else
                    {
                        docName = model.DocumentName;
                    }
                    // Example: the host URL plus /Contracts/Lease/ plus Lease.docx gives the full
                    // address under which the existing document record is expected.
                    var DocumentURL = accountURL + model.ParentFolderPath + docName;
                    // Tries the lookup by URL first. Only if that finds nothing does it load every
                    // contract document of the account and compare URLs ignoring case.
                    var doc = documentManager.GetDocumentsByDocumentUrl(model.AccountID, DocumentURL);
                    if (doc == null)
                    {
                        var documents = documentManager.GetContractDocuments(model.AccountID);
                        if (documents != null)
                        {
                            doc = documents.FirstOrDefault(aURL => aURL.DocumentUrl.ToLower() == DocumentURL.ToLower());
                        }
                    }
                    // When neither lookup matches, nothing is updated and queueText stays empty.
                    // The message inserted below is then empty, and the returned document carries
                    // only the defaults filled in by the finally block.
                    if (doc != null)
                    {
                        var prevDocumentURL = doc.DocumentUrl;
                        string prevDocumentName = doc.DocumentName;
                        // The existing record keeps its PartitionKey and RowKey, so the document
                        // ID stays the same. Only its URL, status, modifier and OCR flag move to
                        // the new upload, and IsActive is set to No.
                        doc.IsActive = "No";
                        doc.DocumentUrl = model.URL;
                        doc.ModifiedBy = model.ModifiedBy;
                        doc.DocumentStatus = model.DocumentStatus;
                        doc.Modified = System.DateTime.UtcNow;
                        doc.IsOCRDoc = model.IsOCRDOC;
                        // Written before the queue message is built; the message refers to this
                        // record by its PartitionKey and RowKey.
                        documentManager.UpdateDocument(doc.PartitionKey, doc.RowKey, doc);

                        queueText = "";
                        queueText += "<Message>";
                        queueText += "<TenantID>" + doc.PartitionKey + "</TenantID>";
                        queueText += "<DocumentID>" + doc.RowKey + "</DocumentID>";
                        queueText += "<FolderDocumentPath></FolderDocumentPath>";
                        // Carries the URL the record had before the update, because
                        // doc.DocumentUrl already holds the new blob URL at this point.
                        queueText += "<OfficeDocURl>" + prevDocumentURL + "</OfficeDocURl>";
                        queueText += "<RefreshToken>" + model.RefreshToken + "</RefreshToken>";
                        queueText += "<IsOCRDoc>" + model.IsOCRDOC + "</IsOCRDoc>";
                        queueText += "<Document>CreateDocumentfromBlob</Document>";
                        queueText += "</Message>";
                        // Keeps the old document name but takes the extension of the new upload.
                        // An old name of Lease.docx and a new upload named Draft.pdf give
                        // Lease.pdf. An old name without a dot gives just .pdf, because dropping
                        // its last part leaves nothing.
                        var oldDocNameArray = prevDocumentName.Split('.').ToArray();
                        oldDocNameArray = oldDocNameArray.Take(oldDocNameArray.Count() - 1).ToArray();
                        prevDocumentName = string.Join(".", oldDocNameArray) + "." + model.DocumentName.Split('.').LastOrDefault();

                        // This derived name goes only into the JSON reply; the table record
                        // updated above keeps the DocumentName it already had.
                        document.DocumentName = prevDocumentName;
                        document.DocumentStatus = model.DocumentStatus;
                        document.Modified = doc.Modified;
                        document.RowKey = doc.RowKey;
                        document.DocumentUrl = model.URL;
                    }
                }
                else
                {
                    // New-record path. The account ID is the table partition, and the RowKey comes
                    // back from UploadContractDocument below.
                    document.PartitionKey = model.AccountID;
                    // An empty ContractID marks an upload that came through SetContractMetadata,
                    // so the record gets business area, contract area and title. Otherwise the
                    // record is tied to the contract, its status and its parent folder.
                    if (string.IsNullOrEmpty(model.ContractID))
                    {
                        document.BusinessArea = model.BusinessArea;
                        document.ContractArea = model.ContractArea;
                        document.ContractTitle = model.ContractTitle;
                    }
                    else
                    {
                        document.ContractID = model.ContractID;
                        document.DocumentStatus = model.DocumentStatus;
                        document.ParentFolderID = model.ParentFolderID;
                    }
                    document.DocumentName = model.DocumentName;
                    document.DocumentType = model.DocumentType;
                    document.CreatedBy = model.CreatedBy;
                    document.ModifiedBy = model.ModifiedBy;
                    document.Created = System.DateTime.UtcNow;
                    document.Modified = System.DateTime.UtcNow;
                    document.DocumentUrl = model.URL;
                    // New records also start with IsActive No, the same value the
                    // existing-document branch sets.
                    document.IsActive = "No";
                    document.IsFolder = "False";
                    document.FolderUrl = "";
                    // UploadContractDocument stores the record and returns its RowKey. The queue
                    // message below needs that RowKey as DocumentID, so the message cannot be
                    // built before this call.
                    document.RowKey = documentManager.UploadContractDocument(model.AccountID, document);

                    // Two message shapes. A contract document sends an empty FolderDocumentPath,
                    // while an upload without a contract sends the folder path that
                    // SetContractMetadata stored.
                    if (!string.IsNullOrEmpty(model.ContractID))
                    {
                        queueText = "";
                        queueText += "<Message>";
                        queueText += "<TenantID>" + document.PartitionKey + "</TenantID>";
                        queueText += "<DocumentID>" + document.RowKey + "</DocumentID>";
                        queueText += "<FolderDocumentPath></FolderDocumentPath>";
                        queueText += "<RefreshToken>" + model.RefreshToken + "</RefreshToken>";
                        queueText += "<OfficeDocURl></OfficeDocURl>";
                        queueText += "<IsOCRDoc>" + model.IsOCRDOC + "</IsOCRDoc>";
                        queueText += "<Document>CreateDocumentfromBlob</Document>";
                        queueText += "</Message>";
                    }
                    else
                    {
                        // Same slash normalisation as in the existing-document branch; a path with
                        // no slashes such as Area gives /Area/.
                        model.ParentFolderPath = "/" + model.ParentFolderPath.TrimStart('/').TrimEnd('/') + "/";
                        queueText = "";
                        queueText += "<Message>";
                        queueText += "<TenantID>" + document.PartitionKey + "</TenantID>";
                        queueText += "<DocumentID>" + document.RowKey + "</DocumentID>";
                        queueText += "<FolderDocumentPath>" + model.ParentFolderPath + "</FolderDocumentPath>";
                        queueText += "<RefreshToken>" + model.RefreshToken + "</RefreshToken>";
                        queueText += "<OfficeDocURl></OfficeDocURl>";
                        queueText += "<IsOCRDoc>" + model.IsOCRDOC + "</IsOCRDoc>";
                        queueText += "<Document>CreateDocumentfromBlob</Document>";
                        queueText += "</Message>";
                    }

                }
                // Inserted once, after whichever branch ran, so any exception thrown before this
                // line means no message is queued.
                qHandler.InsertMessage(queueText);
                result = true;
            }
            catch (StorageException ex)
            {
                // Only StorageException is turned into a failure reply. Any other exception leaves
                // the action after the finally block, and the client receives the framework's
                // error response instead of this JSON.
                model.UploadStatusMessage = "Failed to Upload file. Exception - " + ex.Message;
                result = false;
            }
            finally
            {
                // Remove the Blob from session.
                Session.Remove(model.FileKey);
                // The document exists here because it is created before the try. These defaults
                // give the client a name, a status and a modified time even when a branch left
                // them unset or the commit failed.
                if (document != null)
                {
                    if (string.IsNullOrEmpty(document.DocumentName))
                        document.DocumentName = model.DocumentName;
                    if (string.IsNullOrEmpty(document.DocumentStatus))
                        document.DocumentStatus = model.DocumentStatus;
                    if (!document.Modified.HasValue)
                        document.Modified = DateTime.UtcNow;
                }
            }
            // uploaded is true only when every step, including the queue insert, succeeded.
            // chunkUploadCompleted is always true from this method, and the document is serialized
            // with whatever fields the chosen branch set.
            return Json(new { uploaded = result, chunkUploadCompleted = model.IsUploadCompleted, statusMessage = model.UploadStatusMessage, FileIndex = model.FileIndex, document });
        }

        /// <summary>
        /// Uploads the current block of blob chunk to Azure storage.
        /// </summary>
        /// <param name="model">The file upload blob instance.</param>
        /// <param name="chunk">The chunk/block</param>
        /// <param name="id">The block Id</param>
        /// <returns>returns JSON response</returns>
        private JsonResult UploadCurrentChunk(FileUploadBlob model, byte[] chunk, int id)
        {
            // Wraps the received bytes so PutBlock can read them; the stream is disposed once the
            // block call returns or fails.
            using (MemoryStream stream = new MemoryStream(chunk))
            {
                // Same four-digit, UTF-8, Base64 encoding that CommitAllChunks uses to list the
                // blocks. If the two formats differed, the committed list would not match the
                // stored blocks.
                string base64BlockId = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0:D4}", id)));
                try
                {
                    // Stages the block on the blob without committing it; nothing is readable
                    // until CommitAllChunks commits the list. LinearRetry retries a failed request
                    // up to three times, waiting ten seconds between attempts, before the
                    // StorageException reaches the catch.
                    model.BlockBlob.PutBlock(
                        base64BlockId,
                        stream,
                        contentMD5: null,
                        accessCondition: null,
                        options: new BlobRequestOptions
                        {
                            RetryPolicy = new LinearRetry(TimeSpan.FromSeconds(10), 3)
                        },
                        operationContext: null);
                    // null is the success signal that UploadChunk checks before it decides whether
                    // this was the last block.
                    return null;
                }
                catch (StorageException ex)
                {
                    // Removing the session state ends the upload: any further block for this file
                    // index gets the session-missing reply from UploadChunk.
                    Session.Remove(model.FileKey);
                    model.IsUploadCompleted = true;
                    model.UploadStatusMessage = "Failed to Upload file. Exception - " + ex.Message;
                    // chunkUploadCompleted true together with uploaded false tells the client to
                    // stop sending blocks and report the failure.
                    return this.Json(new { chunkUploadCompleted = true, uploaded = false, statusMessage = model.UploadStatusMessage, FileIndex = model.FileIndex });
                }
            }
        }

        // Add Document Strat //

        [HttpGet]
        public ActionResult GetDocumentDetail(string siteURL, string strListID, string strItemID)
        {
            string contractID = string.Empty; ;
            try
            {
                // The constructor receives an empty string. GetContractIDFromOffice365 reads the
                // contract ID that belongs to the given site, list and item.
                oAuthManager.oAuthManager oauthManager = new oAuthManager.oAuthManager("");
                contractID = oauthManager.GetContractIDFromOffice365(siteURL, strListID, strItemID);
            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "DocumentsController : GetDocumentDetail", "", LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] { siteURL, strListID, strItemID });
                // An error comes back as the exception text in the same JSON string form as a
                // contract ID, so the client cannot tell the two apart by type.
                return Json(ex.Message, JsonRequestBehavior.AllowGet);
            }

            return Json(contractID, JsonRequestBehavior.AllowGet);
        }

        #region Document Collaboration Strat
        /// <summary>
        /// Guarded by FeatureActionFilters, unlike the other view actions in this controller.
        /// </summary>
        [FeatureActionFilters]
        public ActionResult BulkDocumentUpload()
        {
            return View();
        }

        [HttpGet]
        public ActionResult GetDocumentCollaboration(string accountid, string collaborationid)
        {
            DocumentCollaboration documentCollaboration = null;
            // The literal text {accountid}, braces included, is rejected before any lookup, so
            // such a request gets a plain message instead of a storage query.
            if (accountid == "{accountid}")
            {
                return Json("Invalid account id", JsonRequestBehavior.AllowGet);
            }
            try
            {
                DocumentManager documentManager = new DocumentManager();
                // A null result is reported as a message rather than an error. Lookups that throw
                // are logged, and the exception text is returned.
                documentCollaboration = documentManager.GetDocumentCollaborationDetail(accountid, collaborationid);
                if (documentCollaboration == null)
                {
                    return Json("No document found", JsonRequestBehavior.AllowGet);
                }
            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "DocumentsController : GetDocumentCollaboration", accountid, LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] { collaborationid });
                return Json(ex.Message, JsonRequestBehavior.AllowGet);
            }

            // Serialized with Json.NET first and then wrapped again by the MVC Json result. The
            // client therefore receives a JSON string that itself holds JSON and has to parse it
            // twice.
            return Json(JsonConvert.SerializeObject(documentCollaboration), JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        public ActionResult GetDocumentCollaborationUser(string accountid, string username, string code)
        {
            DocumentCollaborationUser documentCollaborationUser = null;

            try
            {
                DocumentManager documentManager = new DocumentManager();
                // Looks the collaborator up by account, user name and access code. The object goes
                // straight to the MVC Json serializer, unlike the double-encoded replies of the
                // neighbouring actions.
                documentCollaborationUser = documentManager.GetDocumentCollaborationUser(accountid, username, code);

                if (documentCollaborationUser == null)
                {
                    return Json("No document found", JsonRequestBehavior.AllowGet);
                }

            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "DocumentsController : GetDocumentCollaborationUser", accountid, LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] { username, code });
                return Json(ex.Message, JsonRequestBehavior.AllowGet);
            }

            return Json(documentCollaborationUser, JsonRequestBehavior.AllowGet);
        }



        /// <summary>
        /// Returns the comment thread of one collaboration as double-encoded JSON, newest comment
        /// first.
        /// </summary>
        [HttpGet]
        public ActionResult GetDocumentCollaborationComment(string accountid, string collaborationid)
        {
            IEnumerable<DocumentCollaborationComment> documentCollaborationComments = null;
            List<DocumentCollaborationComment> documentCollaborationCommentsCopy = new List<DocumentCollaborationComment>();

            try
            {
                DocumentManager documentManager = new DocumentManager();

                documentCollaborationComments = documentManager.GetDocumentCollaborationComment(accountid, collaborationid);

                if (documentCollaborationComments == null)
                {
                    return Json("No document found", JsonRequestBehavior.AllowGet);
                }

                List<DocumentCollaborationComment> docComList = documentCollaborationComments.ToList(); // This list contains the list comming form document collaboration

                // Sorted oldest first, so the earliest comment can be picked out as the opening
                // message.
                List<DocumentCollaborationComment> sortDocComList = docComList.OrderBy(x => x.PostDate).ToList(); // sorts out the comments list

                // First throws on an empty list. The exception is caught below and its message
                // returned, so a collaboration with no comments gets an error text rather than an
                // empty array.
                DocumentCollaborationComment firstInitiateMsgDocCollaboration = sortDocComList.First(); // This is the initialize message which neds to be first always

                // The remaining comments, newest first.
                List<DocumentCollaborationComment> fullSortedSkippedDocColList = sortDocComList.Skip(1).ToList().
                    OrderByDescending(x => x.PostDate).ToList();// This is the rest of the sorted messages(which contains the initial message may be posted later)
                // Puts the earliest comment in front of the newest-first list.
                fullSortedSkippedDocColList.Insert(0, firstInitiateMsgDocCollaboration);// forcefully inserting the message in the list

                documentCollaborationComments = fullSortedSkippedDocColList.AsEnumerable();
                // The final sort orders the whole list newest first again, which moves the opening
                // comment to the end because it has the earliest PostDate. Example: PostDates 1,
                // 3, 2 sort to 1, 2, 3; the rest becomes 3, 2; the insert gives 1, 3, 2; the final
                // sort gives 3, 2, 1. OrderByDescending is stable, so comments with equal dates
                // keep their previous relative order.
                documentCollaborationComments = documentCollaborationComments.OrderByDescending(x => x.PostDate).ToList();
            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "DocumentsController : GetDocumentCollaborationUser", accountid, LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] { collaborationid });
                return Json(ex.Message, JsonRequestBehavior.AllowGet);
            }

            // Same double encoding as in GetDocumentCollaboration.
            return Json(JsonConvert.SerializeObject(documentCollaborationComments), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Builds the SharedDocument link for the collaborator whose SendTo equals UserName. Both
        /// lookups run before either null check, and the users are fetched with an empty status
        /// argument.
        /// </summary>
        [HttpGet]
        public ActionResult GetDocumentCollaborationLink(string accountid, string collaborationid, string UserName)
        {
            DocumentCollaboration documentCollaboration = new DocumentCollaboration();
            IEnumerable<DocumentCollaborationUser> documentCollaborationUser = null;
            string link = "";

            try
            {
                DocumentManager documentManager = new DocumentManager();
                documentCollaboration = documentManager.GetDocumentCollaborationDetail(accountid, collaborationid);
                documentCollaborationUser = documentManager.GetDocumentCollaborationUserStatus(accountid, collaborationid, "");


                if (documentCollaboration == null)
                {
                    return Json("No contract found", JsonRequestBehavior.AllowGet);
                }
                if (documentCollaborationUser == null)
                {
                    return Json("No Users found", JsonRequestBehavior.AllowGet);
                }
                // Only the first matching collaborator is used. If nobody matches, the link stays
                // empty and an empty string is returned.
                DocumentCollaborationUser ccu = documentCollaborationUser.FirstOrDefault(x => x.SendTo == UserName);
                if (ccu != null)
                {
                    // The link starts with SiteUrl from the application settings. It passes the
                    // collaborator's EmailID as UserName, the collaborator record's RowKey as Code
                    // and the collaboration's DocumentID as UserCode, with values concatenated as
                    // they are.
                    link = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl")) + "/Documents/SharedDocument?AccountID=" + accountid + "&UserName=" + ccu.EmailID + "&Code=" + ccu.RowKey + "&UserCode=" + documentCollaboration.DocumentID;
                }
            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "DocumentsController : GetDocumentCollaborationLink", accountid, LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] { collaborationid });
                return Json(ex.Message, JsonRequestBehavior.AllowGet);
            }

            return Json(link, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Stores a new version uploaded by a collaborator of a shared document. Each posted file
        /// is renamed, saved under documents-collaboration in blob storage, linked to the
        /// collaborator record, announced on the documentautomation queue and recorded as a user
        /// activity. UserEmailID and Code identify the collaborator, while IsDifferentFile,
        /// UserName and Comment are optional.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult UploadNewVersionDocument(string AccountID, string CollaborationID)
        {
            bool result = false;
            try
            {
                var request = HttpContext.Request;
                // With no posted files, result stays false and the failure text is returned.
                if (request.Files.Count > 0)
                {
                    List<String> fileList = new List<string>();
                    // Each posted file goes through the whole sequence below, and result reflects
                    // the files processed until the loop ends or one of them throws.
                    foreach (string filename in request.Files)
                    {
                        HttpPostedFileBase file = request.Files[filename];
                        // Keeps only the part after the last backslash, so a file name sent with a
                        // full local path is reduced to the bare name.
                        string strFile = file.FileName.Split('\\').Last();
                        strFile.Remove(strFile.LastIndexOf('.'));
                        string fileExtension = file.FileName.Split('\\').Last().Split('.').Last();


                        // Cuts a previous _NV stamp and everything after it, then re-adds the
                        // extension, so a file that already carries a stamp loses it before a new
                        // one is added. The check is case-sensitive.
                        if (strFile.Contains("_NV"))
                        {
                            strFile = strFile.Remove(strFile.LastIndexOf("_NV")) + "." + fileExtension;
                        }
                        string[] files = strFile.Split('_');

                        DocumentManager documentManager = new DocumentManager();
                        DocumentCollaboration documentCollaboration = null;
                        DocumentCollaborationUser documentCollaborationUser = new DocumentCollaborationUser();
                        string UserEmailID = "";
                        if (request.Form.AllKeys.Contains("UserEmailID"))
                        {
                            UserEmailID = Convert.ToString(request.Form.GetValues("UserEmailID")[0]);
                        }
                        string Code = "";
                        if (request.Form.AllKeys.Contains("Code"))
                        {
                            Code = Convert.ToString(request.Form.GetValues("Code")[0]);
                        }

                        // Both lookups run inside the loop. If either returns null, the property
                        // reads below throw, and the outer catch logs the error and returns the
                        // exception text.
                        documentCollaborationUser = documentManager.GetDocumentCollaborationUser(AccountID, UserEmailID, Code);
                        documentCollaboration = documentManager.GetDocumentCollaborationDetail(AccountID, CollaborationID);

                        // These three tokens are the suffixes this action appends to stored names,
                        // so removing them restores the base name. Example: Lease_A_D_U_NV plus a
                        // stamp and .docx first becomes Lease_A_D_U.docx, then Lease.docx once _A,
                        // _D and _U are removed.
                        string samefileName = "_" + AccountID;
                        string samedocumentID = "_" + documentCollaboration.DocumentID;
                        string samecode = "_" + documentCollaborationUser.RowKey;

                    // Regex.Replace treats each token as a pattern and removes every occurrence of
                    // it, including one inside the base name that happens to match.
                    strFile = Regex.Replace(strFile, samefileName, "");
                    strFile = Regex.Replace(strFile, samedocumentID, "");
                    strFile = Regex.Replace(strFile, samecode, "");

                    // Appends the account, document and collaborator keys plus a fresh _NV stamp,
                    // so Lease.docx becomes Lease_A_D_U_NV followed by the 14-digit UTC stamp and
                    // .docx. A name without a dot makes Remove throw.
                    string fileName = strFile.Remove(strFile.LastIndexOf('.')) + "_" + AccountID + "_" + documentCollaboration.DocumentID + "_" + documentCollaborationUser.RowKey + "_NV" + DateTime.UtcNow.ToString("MMddyyyyHHmmss") + "." + strFile.Split('.').Last();

                    BlobStorageHandler blob = new BlobStorageHandler();
                        TableStorageHandler tableStorage = new TableStorageHandler();

                        Stream myInputStream = file.InputStream;
                        // The buffer is sized to the whole stream, and the loop copies until Read
                        // returns 0, so the entire upload is held in memory before it is saved.
                        byte[] myData = new byte[myInputStream.Length];
                        byte[] strContent = null;

                        string BlobUrl = "";
                        using (var ms = new MemoryStream())
                        {
                            int read;
                            while ((read = myInputStream.Read(myData, 0, myData.Length)) > 0)
                            {
                                ms.Write(myData, 0, read);
                            }

                            ms.Seek(0, SeekOrigin.Begin);
                            strContent = ms.ToArray();
                        }

                        // SaveFile reads a fresh stream positioned at 0 over the copied bytes. The
                        // container folder documents-collaboration plus the new name forms the
                        // blob path, and the returned URL is used below.
                        MemoryStream ms1 = new MemoryStream(strContent, writable: true);
                        BlobUrl = blob.SaveFile(ms1, "documents-collaboration/" + fileName);


                        // The collaborator record now points at this upload. PutDocumentAction
                        // later reads this URL when the initiator accepts or rejects the version.
                        documentCollaborationUser.DocumentURL = BlobUrl;

                        bool isDifferentFile = false;
                        if (request.Form.AllKeys.Contains("IsDifferentFile"))
                        {
                            // Convert.ToBoolean accepts true or false in any letter case. Any
                            // other text throws a FormatException, which the outer catch returns
                            // as the error text.
                            isDifferentFile = Convert.ToBoolean(request.Form.GetValues("IsDifferentFile")[0]);
                        }
                        if (isDifferentFile)
                        {
                            // Only a differently named file updates UploadedDocumentName.
                            // PutDocumentAction compares this name with the collaboration's
                            // DocumentName on acceptance.
                            documentCollaborationUser.UploadedDocumentName = fileName;
                        }
                        // Writes the changed collaborator record back to the
                        // DocumentCollaborationUser table.
                        tableStorage.Merge("DocumentCollaborationUser", documentCollaborationUser, true);


                        string UserName = "";
                        if (request.Form.AllKeys.Contains("UserName"))
                        {
                            UserName = Convert.ToString(request.Form.GetValues("UserName")[0]);
                        }

                        string PostComment = string.Empty;
                        if (request.Form.AllKeys.Contains("Comment"))
                        {
                            PostComment = Convert.ToString(request.Form.GetValues("Comment")[0]);
                        }

                        // Hand-built XML message in which values are inserted as they are. The
                        // Document element names the job, NewSharedVersion, for the queue
                        // consumer.
                        string documentEntityString = "";
                        documentEntityString += "<Message>";
                        documentEntityString += "<TenantID>" + AccountID + "</TenantID>";
                        documentEntityString += "<Url>" + BlobUrl + "</Url>";
                        documentEntityString += "<CollaborationID>" + documentCollaboration.RowKey + "</CollaborationID>";
                        documentEntityString += "<DocumentID>" + documentCollaboration.DocumentID + "</DocumentID>";
                        documentEntityString += "<ContractID>" + documentCollaboration.ContractID + "</ContractID>";
                        documentEntityString += "<UserName>" + UserName + "</UserName>";
                        documentEntityString += "<Approved>No</Approved>";
                        documentEntityString += "<UserEmailID>" + UserEmailID + "</UserEmailID>";
                        documentEntityString += "<Code>" + Code + "</Code>";
                        // Disclose is passed on as the text Yes or No.
                        if (documentCollaboration.Disclose)
                        {
                            documentEntityString += "<Disclose>Yes</Disclose>";
                        }
                        else
                        {
                            documentEntityString += "<Disclose>No</Disclose>";
                        }
                        documentEntityString += "<Document>NewSharedVersion</Document>";
                        documentEntityString += "</Message>";
                        QueueStorageHandler qHandler = new QueueStorageHandler("documentautomation");
                        qHandler.InsertMessage(documentEntityString);

                        UserActivityEntity userActivityEntity = new UserActivityEntity();
                        userActivityEntity.ActionType = "New Version Update";
                        userActivityEntity.Object = "Documentupload";
                        userActivityEntity.ObjectID = documentCollaboration.RowKey;
                        userActivityEntity.ParentObject = "Contract Document";
                        userActivityEntity.ParentObjectID = documentCollaboration.DocumentID;
                        userActivityEntity.UserID = UserName;
                        userActivityEntity.ContractTitle = documentCollaboration.DocumentName;
                        // UserEmailID and DocCode are read without the AllKeys check used above,
                        // so both must be posted. If either is missing, the exception comes after
                        // the blob, the table record and the queue message were already written.
                        userActivityEntity.UserEmailID = Convert.ToString(request.Form.GetValues("UserEmailID")[0]); ;
                        userActivityEntity.CollaborationID = Convert.ToString(request.Form.GetValues("DocCode")[0]).Trim();
                        userActivityEntity.Activity = "New version has been uploaded by " + UserName + ". Comment: " + PostComment;
                        UserActivityManager userActivityManager = new UserActivityManager();
                        userActivityManager.CreateUserActivity(AccountID, userActivityEntity);
                        // Set only after every step for this file has succeeded.
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "DocumentsController : UploadNewVersionDocument", AccountID, LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] { CollaborationID });
                return Json(ex.Message, JsonRequestBehavior.DenyGet);
            }
            // Fixed reply texts: the success text once result is true, and the failure text when
            // no file was posted.
            if (result)
            {
                return Json("Send for Signature", JsonRequestBehavior.AllowGet);
            }
            else
            {
                return Json("Sending Document for Signature Failed", JsonRequestBehavior.DenyGet);
            }
        }


        /// <summary>
        /// Contract-collaboration variant of the upload. Each posted file is saved in blob storage,
        /// the contract document record is repointed to it, a contract collaboration comment is
        /// created, a NewSharedVersionContract message is queued and an activity is logged.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult UploadNewVersionDocumentForContract(string AccountID, string CollaborationID, string documentID)
        {
            bool result = false;
            try
            {
                var request = HttpContext.Request;
                if (request.Files.Count > 0)
                {
                    List<String> fileList = new List<string>();
                    foreach (string filename in request.Files)
                    {
                        DocumentManager documentManager = new DocumentManager();
                        ContractManager contractManager = new ContractManager();
                        HttpPostedFileBase file = request.Files[filename];
                        string fileExtension = file.FileName.Split('\\').Last().Split('.').Last();
                        string strFile = file.FileName.Split('\\').Last();

                        string[] files = strFile.Split('.');

                        ContractCollaboration documentCollaboration = null;

                        documentCollaboration = contractManager.GetContractCollaborationDetail(AccountID, CollaborationID);
                        // The document record is looked up by the documentID argument. A missing
                        // record leaves document null, and the first property read throws into the
                        // catch.
                        DocumentEntity document = documentManager.GetDocumentDetails(AccountID, documentID);

                        // Only the first two dot-separated parts are used. Lease.docx becomes
                        // Lease_A_D.docx, but Lease.v2.docx becomes Lease_A_D.v2, and a name
                        // without a dot makes files[1] throw IndexOutOfRangeException.
                        string fileName = files[0] + "_" + AccountID + "_" + document.RowKey + "." + files[1];

                        BlobStorageHandler blob = new BlobStorageHandler();
                        TableStorageHandler tableStorage = new TableStorageHandler();
                        Stream myInputStream = file.InputStream;
                        string BlobUrl = "";

                        // Unlike UploadNewVersionDocument, the posted stream is passed to SaveFile
                        // directly, with no copy in memory.
                        BlobUrl = blob.SaveFile(myInputStream, "documents-collaboration/" + fileName);
                        // CollaborationURL and DocumentName are changed on the contract document
                        // record itself, and the merge below writes both to ContractDocuments.
                        document.CollaborationURL = BlobUrl;
                        document.DocumentName = fileName;

                        tableStorage.Merge("ContractDocuments", document, true);
                        string UserName = "";
                        if (request.Form.AllKeys.Contains("UserName"))
                        {
                            UserName = Convert.ToString(request.Form.GetValues("UserName")[0]);
                        }

                        string PostComment = string.Empty;
                        if (request.Form.AllKeys.Contains("Comment"))
                        {
                            PostComment = Convert.ToString(request.Form.GetValues("Comment")[0]);
                        }
                        ContractCollaborationComment cscollaborationComment = new ContractCollaborationComment();
                        cscollaborationComment.ContractCollaborationID = CollaborationID;
                        cscollaborationComment.Comment = PostComment;
                        cscollaborationComment.PostBy = UserName;
                        // The comment result is the only value result takes. A comment that is not
                        // created makes the reply report failure, even though the blob and the
                        // record were already written.
                        result = contractManager.CreateContractCollaborationComment(AccountID, cscollaborationComment);

                        string DocumentEntityString = "";
                        DocumentEntityString += "<Message>";
                        DocumentEntityString += "<TenantID>" + AccountID + "</TenantID>";
                        DocumentEntityString += "<Url>" + BlobUrl + "</Url>";
                        DocumentEntityString += "<CollaborationID>" + documentCollaboration.RowKey + "</CollaborationID>";
                        DocumentEntityString += "<DocumentID>" + document.RowKey + "</DocumentID>";
                        DocumentEntityString += "<ContractID>" + document.ContractID + "</ContractID>";
                        DocumentEntityString += "<UserName>" + UserName + "</UserName>";
                        // Message with job name NewSharedVersionContract, carrying the
                        // collaboration RowKey, the document RowKey and the ContractID.
                        DocumentEntityString += "<Document>NewSharedVersionContract</Document>";
                        DocumentEntityString += "</Message>";
                        QueueStorageHandler qHandler = new QueueStorageHandler("documentautomation");
                        qHandler.InsertMessage(DocumentEntityString);

                        UserActivityEntity userActivityEntity = new UserActivityEntity();
                        userActivityEntity.ActionType = "New Version Update";
                        userActivityEntity.Object = "Documentupload";
                        userActivityEntity.ObjectID = documentCollaboration.RowKey;
                        userActivityEntity.ParentObject = "Contract Document";
                        userActivityEntity.ParentObjectID = document.RowKey;
                        userActivityEntity.UserID = UserName;
                        // DocumentName already holds the new blob file name set above, so the
                        // activity shows that name.
                        userActivityEntity.ContractTitle = document.DocumentName;
                        userActivityEntity.UserEmailID = Convert.ToString(request.Form.GetValues("UserEmailID")[0]); ;
                        userActivityEntity.CollaborationID = Convert.ToString(request.Form.GetValues("DocCode")[0]).Trim(); ;
                        userActivityEntity.Activity = "New Version Has been uploaded by " + UserName + ". Comment: " + PostComment;
                        UserActivityManager userActivityManager = new UserActivityManager();
                        userActivityManager.CreateUserActivity(AccountID, userActivityEntity);

                    }
                }

            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "DocumentsController : UploadNewVersionDocument", AccountID, LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] { CollaborationID });
                return Json(ex.Message, JsonRequestBehavior.DenyGet);
            }
            // With several files, the reply depends on the comment result of the last one
            // processed.
            if (result == true)
            {
                return Json("Send for Signature", JsonRequestBehavior.AllowGet);
            }
            else
            {
                return Json("Sending Document for Signature Failed", JsonRequestBehavior.DenyGet);
            }
        }



        /// <summary>
        /// Stores a collaboration comment, then sends notifications. The collaboration creator is
        /// notified in the app and by e-mail when someone else posted. The collaborator is e-mailed
        /// when IsSendToUser is set and the collaborator did not post the comment. Notifications
        /// happen only when the account has an alert for the event New Comment to Task by External
        /// User.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult PostShareComment(string accountid, DocumentCollaborationComment documentCollaborationComment)
        {

            bool result = false;
            DocumentCollaboration documentCollaboration = null;
            var request = HttpContext.Request;
            // The variable names are the reverse of their form keys: code holds UserEmailID and
            // email holds Code. They are passed as (code, email) to GetDocumentCollaborationUser,
            // which puts the e-mail ID first and the code second, as the other calls in this
            // controller do. Both reads sit outside the try, so a missing key fails without being
            // logged.
            string code = Convert.ToString(request.Form.GetValues("UserEmailID")[0]);
            string email = Convert.ToString(request.Form.GetValues("Code")[0]);
            try
            {
                DocumentManager documentManager = new DocumentManager();
                documentCollaboration = documentManager.GetDocumentCollaborationDetail(accountid, documentCollaborationComment.DocumentCollaborationID);
                // An initial comment is always attributed to the collaboration's creator, whatever
                // PostBy was posted.
                if (documentCollaborationComment.IsInit)
                {
                    documentCollaborationComment.PostBy = documentCollaboration.CreatedBy;
                }
                // The comment is written before the notification lookups, and result reflects only
                // this call. A later failure in the notification part still reaches the catch and
                // returns the exception text, although the comment already exists.
                result = documentManager.CreateDocumentCollaborationComment(accountid, documentCollaborationComment);

                if (documentCollaboration != null)
                {
                    string commentsForEmail = "Below comment posted on " + documentCollaboration.DocumentName + " by " + documentCollaborationComment.PostBy + ".\n\n" + documentCollaborationComment.Comment;

                    DocumentEntity document = documentManager.GetDocumentDetails(accountid, documentCollaboration.DocumentID);
                    //add notification
                    NotificationManager notificationManager = new NotificationManager();
                    AlertsEntity alert = null;
                    // The alert template supplies the title and text with placeholders. Without
                    // it, no notification or e-mail is sent, but the comment is still stored.
                    alert = notificationManager.GetAlertDetailByEventName(accountid, "New Comment to Task by External User");
                    if (alert != null)
                    {
                        // Defaults for the date format and the sender, replaced below by account
                        // settings where those are filled in.
                        string dateFormat = "MM/dd/yyyy"; string fromEmailID = "no-reply@notifications.example";
                        string notificationEmailHeader = ""; string notificationEmailFooter = ""; string notificationEmailFooterUrl = "";
                        AccountSettingEntity accSettings = new AccountManager.AccountManager().GetAccountSettingDetails(documentCollaboration.PartitionKey);
                        if (accSettings != null && !string.IsNullOrEmpty(accSettings.DateFormat))
                        {
                            // The stored format is lower-cased and mm turned back into MM, so
                            // DD/MM/YYYY becomes dd/mm/yyyy and then dd/MM/yyyy, where MM is the
                            // month in .NET format strings.
                            dateFormat = accSettings.DateFormat.ToLower().Replace("mm", "MM");
                        }
                        // The account's own notification address is used as sender only when
                        // CompanyBrandingFeature is true.
                        if (accSettings != null && !string.IsNullOrEmpty(accSettings.NotificationEmail) && accSettings.CompanyBrandingFeature == true)
                        {
                            fromEmailID = accSettings.NotificationEmail;
                        }
                        if (accSettings != null && !string.IsNullOrEmpty(accSettings.EmailHeader))
                        {
                            notificationEmailHeader = accSettings.EmailHeader;
                        }
                        if (accSettings != null && !string.IsNullOrEmpty(accSettings.EmailFooter))
                        {
                            notificationEmailFooter = accSettings.EmailFooter;
                        }
                        if (accSettings != null && !string.IsNullOrEmpty(accSettings.EmailFooterUrl))
                        {
                            notificationEmailFooterUrl = accSettings.EmailFooterUrl;
                        }
                        UtilityManager utilityManager = new UtilityManager();
                         DocumentCollaborationUser CollabUser=documentManager.GetDocumentCollaborationUser(accountid, code, email);

                        string alertTitle = alert.AlertTitle;
                        string alertText = alert.AlertText;
                        // The description receives the HTML-encoded comment. The title receives
                        // the raw comment and is prefixed with the alert's EventName.
                        alertText = GenerateNotificationDescriptionShareComent(accountid,
                            documentCollaborationComment.PostBy, document,CollabUser, HttpUtility.HtmlEncode(documentCollaborationComment.Comment), alert.AlertText);
                        alertTitle = alert.EventName + ": " + GenerateNotificationDescriptionShareComent(accountid,
                            documentCollaborationComment.PostBy, document,CollabUser, documentCollaborationComment.Comment, alert.AlertTitle);


                        NotificationsEntity notification = new NotificationsEntity();
                        notification.ContractID = documentCollaboration.ContractID;
                        notification.Category = "Comment";
                        notification.NotificationDate = DateTime.UtcNow;
                        notification.NotificationTitle = alertTitle;
                        notification.UserDismissed = "No";
                        notification.Priority = "Medium";
                        notification.NotificationDescription = alertText;
                       

                        // This notification object is saved for the creator here and, further
                        // down, reused with a new UserID for an internal collaborator.
                        notification.UserID = documentCollaboration.CreatedBy;
                        UsersEntity userDetails = new AccountManager.AccountManager().GetUserDetails(accountid, "", "", documentCollaboration.CreatedBy);
                        // The creator is not notified about their own comment.
                        if (documentCollaborationComment.PostBy != documentCollaboration.CreatedBy)
                        {
                            notificationManager.CreateNotification(accountid, notification);
                            utilityManager.SendEmail(fromEmailID, userDetails.EmailID, documentCollaboration.CreatedBy, documentCollaboration.CreatedBy, notification.NotificationTitle, alertText, dateFormat, "", true, notificationEmailHeader, notificationEmailFooter, notificationEmailFooterUrl);
                        }

                        // The collaborator hears about the comment only when the poster asked for
                        // it and is not the collaborator.
                        if (documentCollaborationComment.IsSendToUser && documentCollaborationComment.PostBy != CollabUser.SendTo)
                        {
                            //Send notification to external user

                            string siteUrl = string.Empty;
                            // SiteUrl is taken from the cloud service configuration first and from
                            // web.config appSettings second. If both are empty, the link below
                            // starts with the path alone.
                            if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                            {
                                siteUrl = CloudConfigurationManager.GetSetting("SiteUrl");
                            }
                            else if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                            {
                                siteUrl = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));
                            }

                            // HTML body for the collaborator. The comment is HTML-encoded, and
                            // {Item URL} is filled in once the link is known.
                            string alertTextExternalUser = "<font face=\"verdana\" size=\"2\" color=\"#656565\"><b>" + documentCollaboration.CreatedBy + "</b> added a comment to the version <b>" + document.DocumentName + "</b>.<br><br><table style=\"padding:5px 0\" cellspacing=\"0\" cellpadding=\"0\" width=\"100%\"><tbody><tr><td style=\"padding:5px 5px 3px 0px;color: #a6a6a6;font-size: 12px;\" width=\"20%\" align=\"left\"><font color=\"#656565\">Comment</font>: </td><td width=\"70%\">" + HttpUtility.HtmlEncode(documentCollaborationComment.Comment) + "</td></tr></tbody></table><br><br><font face=\"verdana\" size=\"2\" color=\"#656565\"><a target=\"\" title=\"View Item Details\" href=\"{Item URL}\"><font color=\"#44A6D8\">View Item Details</font></a></font></font>";
                            // This link uses the collaborator's Code, whereas
                            // GetDocumentCollaborationLink passes the record's RowKey as Code.
                            string itemURLForExternalUser = siteUrl + "/Documents/SharedDocument?AccountID=" + accountid + "&UserName=" + CollabUser.EmailID + "&Code=" + CollabUser.Code + "&UserCode=" + document.RowKey + "";
                            
                            // External collaborators get a query parameter added when the
                            // collaboration is not disclosed, and internal ones also get an in-app
                            // notification. Any other InternalUser value gets only the e-mail.
                            if (CollabUser.InternalUser == "No")
                            {
                                // KXlnm is appended with its constant value only when Disclose is
                                // false.
                                itemURLForExternalUser = documentCollaboration.Disclose? itemURLForExternalUser: itemURLForExternalUser + "&KXlnm=APP_TOKEN_PLACEHOLDER";                             
                            }
                            else if (CollabUser.InternalUser == "Yes")
                            {
                                // Reuses the notification already saved for the creator, now
                                // addressed to the collaborator's SendTo.
                                notification.UserID = CollabUser.SendTo;
                                notificationManager.CreateNotification(accountid, notification);
                            }
                            alertTextExternalUser = alertTextExternalUser.Replace("{Item URL}", itemURLForExternalUser);
                            // The e-mail goes to the collaborator's EmailID with a fixed subject
                            // naming the creator.
                            utilityManager.SendEmail(fromEmailID, CollabUser.EmailID, documentCollaboration.CreatedBy, CollabUser.SendTo, documentCollaboration.CreatedBy + " has added a comment to the document version", alertTextExternalUser, dateFormat, "", true, notificationEmailHeader, notificationEmailFooter, notificationEmailFooterUrl);

                        }

                    }


                }
            }
            catch (Exception ex)
            {
                // On failure, the posted comment is serialized to XML and stored with the error
                // log entry.
                eContracts365ErrorLog eSignLogger = new eContracts365ErrorLog();
                System.IO.StringWriter sw = new System.IO.StringWriter();
                XmlSerializer serializer = new XmlSerializer(documentCollaborationComment.GetType());
                serializer.Serialize(sw, documentCollaborationComment);
                string XmlContract = sw.ToString();
                eSignLogger.LogError(ex, "DocumentsController : PostShareComment", accountid, LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] { XmlContract });
                return Json(ex.Message, JsonRequestBehavior.DenyGet);
            }
            if (result == true)
            {
                // On success, the reply is the collaboration's table Timestamp as text, not a
                // confirmation message.
                return Json(documentCollaboration.Timestamp.ToString(), JsonRequestBehavior.AllowGet);
            }
            else
            {
                return Json("Sending Document for Signature Failed", JsonRequestBehavior.DenyGet);
            }
        }

        /// <summary>
        /// Marks one collaborator's share as complete. When nobody is still In Progress or Editing,
        /// it also completes the whole collaboration: the document, and possibly its contract, move
        /// to Negotiation Complete, the shared blob replaces the document through
        /// ReplaceDocumentInO365, and the creator is notified. A completion comment is posted
        /// whenever the collaborator exists, and its result decides the reply.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult ShareDocumentCompleteByUser(string accountid, string username, string code)
        {
            bool result = false;
            try
            {
                string ContractID = "";
                DocumentManager documentManager = new DocumentManager();
                ContractManager contractmanager = new ContractManager();
                DocumentCollaborationUser documentUser = null;
                DocumentCollaboration documentCollaboration = null;
                // An unknown user name or code leaves documentUser null, so nothing changes and
                // the failure text is returned.
                documentUser = documentManager.GetDocumentCollaborationUser(accountid, username, code);
                string DocumentEntityString = string.Empty;
                // Every ContractActivity message in this action goes to the contracts queue
                // through this one handler.
                QueueStorageHandler qHandler = new QueueStorageHandler("contracts");
                if (documentUser != null)
                {
                    documentUser.Status = "Complete";

                    documentCollaboration = documentManager.GetDocumentCollaborationDetail(accountid, documentUser.DocumentCollaborationID);
                    // The collaborator record takes the collaboration's current DocumentURL before
                    // it is saved as complete.
                    documentUser.DocumentURL = documentCollaboration.DocumentURL;
                    documentManager.CompleteDocumentCollaborationUser(accountid, documentUser);

                    //Update Document Entity String
                    DocumentEntityString = string.Empty;
                    // Records the collaborator's status change as contract activity with
                    // ItemCategory DocumentCollaborationUser.
                    DocumentEntityString += "<Message>";
                    DocumentEntityString += "<TenantID>" + accountid + "</TenantID>";
                    DocumentEntityString += "<ItemID>" + documentUser.RowKey + "</ItemID>";
                    DocumentEntityString += "<ContractID>" + documentCollaboration.ContractID + "</ContractID>";
                    DocumentEntityString += "<Action>DocumentShare</Action>";
                    DocumentEntityString += "<ItemStatus>" + documentUser.Status + "</ItemStatus>";
                    DocumentEntityString += "<ItemCategory>DocumentCollaborationUser</ItemCategory>";
                    DocumentEntityString += "<isUpdate>" + true.ToString() + "</isUpdate>";
                    DocumentEntityString += "<Contract>ContractActivity</Contract>";
                    DocumentEntityString += "</Message>";
                    qHandler.InsertMessage(DocumentEntityString);


                    NotificationsEntity notificationEntity = new NotificationsEntity();

                    IEnumerable<DocumentCollaborationUser> documentCollaborationUsers = null;
                    // The whole collaboration can complete only when no collaborator is In
                    // Progress; Editing is queried only if that first list is empty.
                    documentCollaborationUsers = documentManager.GetDocumentCollaborationUserStatus(accountid, documentUser.DocumentCollaborationID, "In Progress");
                    if (documentCollaborationUsers.Count() == 0)
                    {
                        documentCollaborationUsers = documentManager.GetDocumentCollaborationUserStatus(accountid, documentUser.DocumentCollaborationID, "Editing");
                    }
                    // A zero count here means both status queries found nobody, so this
                    // collaborator was the last active one.
                    if (documentCollaborationUsers.Count() == 0)
                    {
                        documentCollaboration.Status = "Complete";
                        documentManager.CompleteDocumentCollaboration(accountid, documentCollaboration);


                        // Second activity message, this time for the collaboration itself, with
                        // ItemCategory DocumentCollaboration.
                        DocumentEntityString = "";
                        DocumentEntityString += "<Message>";
                        DocumentEntityString += "<TenantID>" + accountid + "</TenantID>";
                        DocumentEntityString += "<ItemID>" + documentCollaboration.RowKey + "</ItemID>";
                        DocumentEntityString += "<ContractID>" + documentCollaboration.ContractID + "</ContractID>";
                        DocumentEntityString += "<Action>DocumentShare</Action>";
                        DocumentEntityString += "<ItemStatus>" + documentCollaboration.Status + "</ItemStatus>";
                        DocumentEntityString += "<ItemCategory>DocumentCollaboration</ItemCategory>";
                        DocumentEntityString += "<isUpdate>" + true.ToString() + "</isUpdate>";
                        DocumentEntityString += "<Contract>ContractActivity</Contract>";
                        DocumentEntityString += "</Message>";
                        qHandler.InsertMessage(DocumentEntityString);


                        // This copy is used for the status update below; the blob step later loads
                        // a fresh copy after that update.
                        DocumentEntity document = documentManager.GetDocumentDetails(accountid, documentCollaboration.DocumentID);
                        UserActivityEntity userActivityEntity = new UserActivityEntity();
                        userActivityEntity.ActionType = "Others";
                        userActivityEntity.Activity = "Shared Document Negotiation Completed";
                        userActivityEntity.Object = "Document";
                        userActivityEntity.ObjectID = document.RowKey;
                        userActivityEntity.ParentObject = "";
                        userActivityEntity.ParentObjectID = "";
                        // The activity is logged as user Auto. ParentObject is filled in the block
                        // below only when that block runs for a linked contract.
                        userActivityEntity.UserID = "Auto";
                        userActivityEntity.ContractTitle = document.ContractTitle;

                        // Cleared so it stays empty unless the contract status really changes.
                        // Further down, an empty string selects the UpdateMetadataInO365 message
                        // instead of a contract status message.
                        DocumentEntityString = "";
                        // The contract is touched only when the collaboration asked for automatic
                        // status updates or the document is marked as primary.
                        if (documentCollaboration.AutoUpdateStatus == "Yes" || document.IsPrimary == "Yes")
                        {
                            if (!string.IsNullOrEmpty(documentCollaboration.ContractID))
                            {
                                ContractID = documentCollaboration.ContractID;
                                ContractsEntity contract = null;
                                contract = contractmanager.GetContractDetails(accountid, "", ContractID, "", "");
                                if (contract != null)
                                {
                                    //Update Contract Details
                                    if (documentCollaboration.AutoUpdateStatus == "Yes" || document.IsPrimary == "Yes")
                                    {


                                        // Only a contract that is still In Negotiation and not
                                        // finalized moves to Negotiation Complete; any other
                                        // status is left alone.
                                        if (contract.Status == "In Negotiation" && contract.IsFinalized != "Yes")
                                        {

                                            string PrevStatus = contract.Status;

                                            // The alert is HTML. Its Undo link passes the status
                                            // before the change to UndoStatus.
                                            contract.StatusChangedAlert = "The status of this contract was automatically updated to 'Negotiation Complete'. [<span class='right-float'><a href='javascript:void(0)' onclick='UndoStatus(\"" + contract.Status + "\")'>Undo</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='ManageStatus()'>Manage Status</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='CloseStatusChangedAlert()'>Close</a></span>]";
                                            contract.PreviousStatus = contract.Status;
                                            // PreviousStatus keeps In Negotiation before Status
                                            // changes.
                                            contract.Status = "Negotiation Complete";
                                            contractmanager.UpdateContract(accountid, ContractID, contract, true);

                                            // Builds a StatusUpdated message that is sent after
                                            // the document update below. Whether it exists decides
                                            // which follow-up message goes out.
                                            DocumentEntityString += "<Message>";
                                            DocumentEntityString += "<TenantID>" + accountid + "</TenantID>";
                                            DocumentEntityString += "<ContractID>" + ContractID + "</ContractID>";
                                            DocumentEntityString += "<PrevStatus>" + PrevStatus + "</PrevStatus>";
                                            DocumentEntityString += "<CurStatus>Negotiation Complete</CurStatus>";
                                            DocumentEntityString += "<Contract>StatusUpdated</Contract>";
                                            DocumentEntityString += "</Message>";
                                        }
                                    }
                                }
                                // Set whenever this block runs with a contract ID, even if the
                                // contract status did not change.
                                userActivityEntity.ParentObject = "Contract";
                                userActivityEntity.ParentObjectID = document.ContractID;
                            }
                        }
                        if (document != null)
                        {
                            // Runs whenever the document exists, independent of the contract
                            // branch; IsPrimary is cleared to null.
                            document.DocumentStatus = "Negotiation Complete";
                            document.ShareWorkflow = "Complete";
                            document.Modified = DateTime.UtcNow;
                            document.IsPrimary = null;
                            documentManager.UpdateDocument(accountid, documentCollaboration.DocumentID, document);

                            // Exactly one follow-up is sent: the contract status message when the
                            // contract changed, otherwise a documentautomation job
                            // UpdateMetadataInO365 for the document.
                            if (!string.IsNullOrEmpty(DocumentEntityString))
                            {
                                contractmanager.AddContractMessage(DocumentEntityString);
                            }
                            else
                            {
                                DocumentEntityString = "";
                                DocumentEntityString += "<Message>";
                                DocumentEntityString += "<TenantID>" + accountid + "</TenantID>";
                                DocumentEntityString += "<DocumentID>" + documentCollaboration.DocumentID + "</DocumentID>";
                                DocumentEntityString += "<Document>UpdateMetadataInO365</Document>";
                                DocumentEntityString += "</Message>";
                                QueueStorageHandler qHandlerDocAuto = new QueueStorageHandler("documentautomation");
                                qHandlerDocAuto.InsertMessage(DocumentEntityString);
                            }

                            //Update Blob
                            try
                            {
                                // Everything in this try is best effort. The empty catch below
                                // means a failure here does not stop the notifications, the
                                // activity or the completion comment.
                                BlobStorageHandler blob = new BlobStorageHandler();
                                DocumentEntity doc = null;
                                documentManager = new DocumentManager();
                                doc = documentManager.GetDocumentDetails(accountid, documentCollaboration.DocumentID);

                                // Runs only when the collaboration has a blob URL to copy from.
                                if (documentCollaboration.DocumentURL != "")
                                {
                                    Stream docContentStream = blob.GetDocumentFromPath(documentCollaboration.DocumentURL);

                                    var fileExtension1 = documentCollaboration.DocumentURL.Split('/').Last().Split('.').First();
                                    var fileExtension = documentCollaboration.DocumentURL.Split('/').Last().Split('.').Last();

                                    // Takes the blob file name and strips the account ID, document
                                    // ID and collaborator code tokens, so Lease_A_D_C.docx becomes
                                    // Lease.docx. String.Replace removes every occurrence of each
                                    // token.
                                    var fileName1 = documentCollaboration.DocumentURL.Split('/').Last();

                                    fileName1 = fileName1.Replace("_" + accountid, string.Empty);
                                    fileName1 = fileName1.Replace("_" + documentCollaboration.DocumentID, string.Empty);
                                    fileName1 = fileName1.Replace("_" + documentUser.Code, string.Empty);

                                    string oldDocumentURL = doc.DocumentUrl;
                                    // Swaps the old file name for the new one inside the document
                                    // URL. If the stored name does not appear in the URL, the URL
                                    // stays unchanged.
                                    doc.DocumentUrl = doc.DocumentUrl.Replace(doc.DocumentName, fileName1);
                                    doc.DocumentName = fileName1;
                                    doc.DocumentFormat = fileExtension;
                                    doc.Modified = System.DateTime.UtcNow;
                                    documentManager.UpdateDocument(accountid, documentCollaboration.DocumentID, doc);

                                    string tempDocUrl = "";
                                    // Collects the path segments after the host and before the
                                    // file name. For a URL whose slash-separated parts are scheme,
                                    // empty, host, sites, x, Docs and Lease.docx, indexes 3 to 5
                                    // give /sites/x/Docs.
                                    for (int i = 3; i < doc.DocumentUrl.Split('/').Count() - 1; i++)
                                    {
                                        tempDocUrl = tempDocUrl + "/" + doc.DocumentUrl.Split('/')[i];
                                    }
                                    oAuthManager.oAuthManager oauthManager = new oAuthManager.oAuthManager("");
                                    // Sends the collaboration blob's content, opened above, to
                                    // replace the document at the old URL under the new name and
                                    // folder path.
                                    oauthManager.ReplaceDocumentInO365(accountid, oldDocumentURL, tempDocUrl, doc.DocumentUrl, doc.DocumentName, docContentStream, doc.ModifiedBy);
                                }
                            }
                            catch { }


                        }

                        // Reloads the collaborators with an empty status argument to list them as
                        // participants in the notification.
                        documentCollaborationUsers = documentManager.GetDocumentCollaborationUserStatus(accountid, documentUser.DocumentCollaborationID, "");
                        new UserActivityManager().CreateUserActivity(accountid, userActivityEntity);

                        // Joins the SendTo values with '; ', so users a and b give a; b. Aggregate
                        // throws on an empty sequence, and that exception lands in the outer
                        // catch.
                        string DocumentUsers = documentCollaborationUsers.Select(i => i.SendTo).Aggregate((i, j) => i + "; " + j);

                        //alert notification
                        NotificationManager notificationManager = new NotificationManager();
                        AlertsEntity alert = null;
                        // The notification uses the alert template for External Share Finish.
                        // Without it, the creator gets neither a notification nor an e-mail.
                        alert = notificationManager.GetAlertDetailByEventName(accountid, "External Share Finish");

                        if (alert != null)
                        {
                            string dateFormat = "MM/dd/yyyy"; string fromEmailID = "no-reply@notifications.example";
                            string notificationEmailHeader = ""; string notificationEmailFooter = ""; string notificationEmailFooterUrl = "";
                            AccountSettingEntity accSettings = new AccountManager.AccountManager().GetAccountSettingDetails(documentCollaboration.PartitionKey);
                            if (accSettings != null && !string.IsNullOrEmpty(accSettings.DateFormat))
                            {
                                dateFormat = accSettings.DateFormat.ToLower().Replace("mm", "MM");
                            }
                            if (accSettings != null && !string.IsNullOrEmpty(accSettings.NotificationEmail) && accSettings.CompanyBrandingFeature == true)
                            {
                                fromEmailID = accSettings.NotificationEmail;
                            }
                            if (accSettings != null && !string.IsNullOrEmpty(accSettings.EmailHeader))
                            {
                                notificationEmailHeader = accSettings.EmailHeader;
                            }
                            if (accSettings != null && !string.IsNullOrEmpty(accSettings.EmailFooter))
                            {
                                notificationEmailFooter = accSettings.EmailFooter;
                            }
                            if (accSettings != null && !string.IsNullOrEmpty(accSettings.EmailFooterUrl))
                            {
                                notificationEmailFooterUrl = accSettings.EmailFooterUrl;
                            }
                            UtilityManager utilityManager = new UtilityManager();

                            string alertTitle = alert.AlertTitle;
                            string alertText = alert.AlertText;
                            // Fills the template placeholders. The same method produces the text
                            // and, prefixed with the event name, the title.
                            alertText = GenerateNotificationDescriptionShare(accountid,
                                document, documentUser, DocumentUsers, alert.AlertText, document.BusinessArea);
                            alertTitle = alert.EventName + ": " + GenerateNotificationDescriptionShare(accountid,
                                document, documentUser, DocumentUsers, alert.AlertTitle, document.BusinessArea);
                            NotificationManager notification = new NotificationManager();


                            notificationEntity.ContractID = ContractID;
                            notificationEntity.Category = "Document";
                            notificationEntity.NotificationDate = DateTime.UtcNow;
                            notificationEntity.NotificationTitle = alertTitle;
                            notificationEntity.UserDismissed = "No";
                            notificationEntity.UserViewed = "No";
                            notificationEntity.Priority = "Medium";
                            notificationEntity.NotificationDescription = alertText;
                            // Addressed only to the collaboration's creator.
                            notificationEntity.UserID = documentCollaboration.CreatedBy;
                            notification.CreateNotification(accountid, notificationEntity);
                            // The creator's e-mail address comes from the user record looked up by
                            // the creator's user name.
                            UsersEntity user = new AccountManager.AccountManager().GetUserDetails(accountid, "", "", documentCollaboration.CreatedBy);

                            utilityManager.SendEmail(fromEmailID, user.EmailID, documentCollaboration.CreatedBy, documentCollaboration.CreatedBy,
                            notificationEntity.NotificationTitle, alertText, dateFormat, "", true, notificationEmailHeader, notificationEmailFooter, notificationEmailFooterUrl);
                        }
                    }


                    // Posted whenever the collaborator exists, whether or not the whole
                    // collaboration completed. documentCollaboration is always loaded at this
                    // point because documentUser was found.
                    DocumentCollaborationComment DocumentCollaborationCommentEntity = new DocumentCollaborationComment();
                    DocumentCollaborationCommentEntity.Comment = "Document negotiation completed by: " + documentUser.SendTo;
                    DocumentCollaborationCommentEntity.PostBy = documentUser.SendTo;

                    DocumentCollaborationCommentEntity.DocumentCollaborationID = documentCollaboration.RowKey;
                    // This call alone sets result, so the reply reports success once the
                    // completion comment is stored.
                    result = documentManager.CreateDocumentCollaborationComment(accountid, DocumentCollaborationCommentEntity);

                }
            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "DocumentsController : ShareDocumentCompleteByUser", accountid, LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] { username, code });
                return Json(ex.Message, JsonRequestBehavior.DenyGet);
            }
            if (result == true)
            {
                return Json("Send for Signature", JsonRequestBehavior.AllowGet);
            }
            else
            {
                return Json("Sending Document for Signature Failed", JsonRequestBehavior.DenyGet);
            }
        }

        /// <summary>
        /// Replaces the share-finish alert placeholders. {Collaboration Of}, {Item Title},
        /// {Participants} and {Item URL} are always replaced. {Legal Entity}, {Business Area},
        /// {Cover Sheet URL} and {Counterparty Name} are replaced only when the document's contract
        /// is found; otherwise they stay in the text. Empty or null values become [Not Available].
        /// </summary>
        private string GenerateNotificationDescriptionShare(string TenantID, DocumentEntity document,
           DocumentCollaborationUser documentCollaborationUser, string Participants, string alertText, string BusinessArea)
        {

            ContractManager cBusinessLogic = new ContractManager();
            // If no contract is returned for the document's ContractID, the contract placeholders
            // below are left untouched.
            ContractsEntity contractsEntity = cBusinessLogic.GetContractDetails(TenantID, "", document.ContractID, "", "");
            alertText = alertText.Replace("{Collaboration Of}", "document");
            alertText = alertText.Replace("{Item Title}", document.DocumentName);
            if (Participants != "" && Participants != null)
            {
                alertText = alertText.Replace("{Participants}", Participants);
            }
            else
            {
                alertText = alertText.Replace("{Participants}", "[Not Available]");
            }

            if (contractsEntity != null)
            {
                if (contractsEntity.CompanyProfile != "" && contractsEntity.CompanyProfile != null)
                {
                    alertText = alertText.Replace("{Legal Entity}", contractsEntity.CompanyProfile);
                }
                else
                {
                    alertText = alertText.Replace("{Legal Entity}", "[Not Available]");
                }
                if (contractsEntity.BusinessArea != "" && contractsEntity.BusinessArea != null)
                {
                    alertText = alertText.Replace("{Business Area}", contractsEntity.BusinessArea);
                }
                else
                {
                    alertText = alertText.Replace("{Business Area}", "[Not Available]");
                }
                if (contractsEntity.SummeryBlobURL != "" && contractsEntity.SummeryBlobURL != null)
                {
                    // The cover sheet placeholder becomes an Office web viewer embed address
                    // wrapping the contract's summary blob URL.
                    alertText = alertText.Replace("{Cover Sheet URL}", "https://view.officeapps.live.com/op/embed.aspx?src=" + contractsEntity.SummeryBlobURL + "?wdStartOn=1");
                }
                else
                {
                    alertText = alertText.Replace("{Cover Sheet URL}", "[Not Available]");
                }
                if (contractsEntity.Counterparty != "" && contractsEntity.Counterparty != null)
                {
                    alertText = alertText.Replace("{Counterparty Name}", contractsEntity.Counterparty);
                }
                else
                {
                    alertText = alertText.Replace("{Counterparty Name}", "[Not Available]");
                }
            }

            string siteUrl = string.Empty;
            if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
            {
                siteUrl = CloudConfigurationManager.GetSetting("SiteUrl");
            }
            else if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
            {
                siteUrl = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));
            }
            // The item link ends with Init=y and uses the collaborator's Code.
            alertText = alertText.Replace("{Item URL}", siteUrl + "/Documents/SharedDocument?AccountID=" + TenantID + "&UserName=" + documentCollaborationUser.EmailID + "&Code=" + documentCollaborationUser.Code + "&UserCode=" + document.RowKey + "&Init=y");
            return alertText;

        }

        /// <summary>
        /// Comment alert version: fills {User}, {Item Title}, {Comment}, {Business Area} and {Item
        /// URL}; the caller decides whether the comment is HTML-encoded. A null BusinessArea on the
        /// document makes Replace remove that placeholder.
        /// </summary>
        private string GenerateNotificationDescriptionShareComent(string TenantID, string User, DocumentEntity document, DocumentCollaborationUser documentCollaborationUser, string comment, string alertText)
        {
            alertText = alertText.Replace("{User}", User);
            alertText = alertText.Replace("{Item Title}", document.DocumentName);
            alertText = alertText.Replace("{Comment}", comment);
            alertText = alertText.Replace("{Business Area}", document.BusinessArea);
            string siteUrl = string.Empty;
            if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
            {
                siteUrl = CloudConfigurationManager.GetSetting("SiteUrl");
            }
            else if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
            {
                siteUrl = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));
            }
            alertText = alertText.Replace("{Item URL}", siteUrl + "/Documents/SharedDocument?AccountID=" + TenantID + "&UserName=" + documentCollaborationUser.EmailID + "&Code=" + documentCollaborationUser.Code + "&UserCode=" + document.RowKey + "&Init=y");
            return alertText;

        }

        [HttpGet]
        public ActionResult GetTime()
        {
            // Json.NET renders the UTC time as an ISO 8601 string in quotes, and the MVC Json
            // result wraps that text again, so the client receives a JSON string containing a
            // quoted date.
            var currentTimeInUTC = JsonConvert.SerializeObject(DateTime.UtcNow);
            return Json(currentTimeInUTC, JsonRequestBehavior.AllowGet);
        }

        #endregion

        #region DocuSign and EchoSign

        public ActionResult ViewDocument()
        {
            return View();
        }

        /// <summary>
        /// Action method that is called back by Echo- Sign on varoius events.
        /// </summary>
        /// <returns>HTTP 200 Success - otherwise the request will be sent again</returns>
        public ActionResult Callback()
        {
            string documentKey = string.Empty;
            string status = string.Empty;
            try
            {
                // documentKey and status come from the query string. Any status other than SIGNED
                // or ABORTED is acknowledged without further action.
                documentKey = Request.QueryString["documentKey"];
                status = Request.QueryString["status"];
                if (status == "SIGNED")
                {
                    // The message body is the plain text Signed~ followed by the key inside a
                    // Message element, not nested fields like the other queue messages.
                    string DocumentEntityString = "";
                    DocumentEntityString += "<Message>";
                    DocumentEntityString += "Signed~" + documentKey;
                    DocumentEntityString += "</Message>";
                    QueueStorageHandler qHandler = new QueueStorageHandler("signeddocument");
                    qHandler.InsertMessage(DocumentEntityString);

                }
                else if (status == "ABORTED")
                {

                    ContractsEntity contractEntity = new ContractsEntity();
                    AccountManager.AccountManager accMngr = new AccountManager.AccountManager();
                    DocumentManager documentmanager = new DocumentManager();
                    ContractManager contractmanager = new ContractManager();
                    UtilityManager utiliTymanager = new UtilityManager();
                    LookupValuesManager dbLookup = new LookupValuesManager();
                    string QueueText = string.Empty;
                    // Takes the first signature record matching documentKey, with the other
                    // arguments left empty.
                    DocumentInSignature DocInSign = documentmanager.GetDocumentSendForSignature("", documentKey, "", "").FirstOrDefault();
                    if (DocInSign != null)
                    {
                        // A record that is already Declined or Cancelled is skipped, so a repeated
                        // ABORTED callback does not send the notifications again.
                        if (DocInSign.Status != "Declined" && DocInSign.Status != "Cancelled")
                        {
                            TableStorageHandler BlobStorageHandler = new TableStorageHandler();
                            NotificationManager notificationmanager = new NotificationManager();

                            string SiteURL = string.Empty;
                            if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                            {
                                SiteURL = CloudConfigurationManager.GetSetting("SiteUrl");
                            }
                            else if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                            {
                                SiteURL = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));
                            }

                            // Reads the account's feature configuration with RowKey 1 and escapes
                            // ampersands so the XML parses. The Key column of the first row
                            // becomes the API key.
                            string strConfig = dbLookup.GetFeaturesByRowKey(DocInSign.PartitionKey, "1").Configuration.Replace("&", "&amp;");
                            StringReader srConfig = new StringReader(strConfig);
                            DataSet dsConfig = new DataSet();
                            dsConfig.ReadXml(srConfig);
                            QueueText = Convert.ToString(dsConfig.Tables[0].Rows[0]["Key"]);

                            // Without a key, nothing else happens and the callback is still
                            // acknowledged.
                            if (!string.IsNullOrEmpty(QueueText))
                            {
                                EchoSignatureAPI echoAPI = new EchoSignatureAPI(QueueText, "");
                                var eSignDocDetail = echoAPI.GetDocumentDetails(documentKey);
                                System.IO.StringWriter sw = new System.IO.StringWriter();
                                XmlSerializer serializer = new XmlSerializer(eSignDocDetail.GetType());
                                serializer.Serialize(sw, eSignDocDetail);
                                // The provider's document details are stored on the record as
                                // serialized XML history and then searched for a decline event.
                                DocInSign.History = sw.ToString();



                                XmlDocument xmlDoc = new XmlDocument();
                                xmlDoc.LoadXml(DocInSign.History);

                                XmlNodeList historyEvent = xmlDoc.GetElementsByTagName("DocumentHistoryEvent");
                                string UserName = "";

                                // Each description containing "declined by" yields the text after
                                // it, and the last such event wins: "declined by X" gives X after
                                // the Trim below.
                                foreach (XmlNode node in historyEvent)
                                {
                                    if (node.HasChildNodes)
                                        foreach (XmlNode node2 in node.ChildNodes)
                                        {
                                            if (node2.Name == "description")
                                            {
                                                if (node2.InnerText.Contains(@"declined by"))
                                                {
                                                    UserName = node2.InnerText.Split(new string[] { "declined by" }, StringSplitOptions.None)[1];
                                                }
                                            }

                                        }
                                }
                                if (!string.IsNullOrEmpty(UserName))
                                {
                                    UserName = UserName.Trim();
                                }

                                string dateFormat = "MM/dd/yyyy"; string fromEmailID = "no-reply@notifications.example";
                                string notificationEmailHeader = ""; string notificationEmailFooter = ""; string notificationEmailFooterUrl = "";
                                AccountSettingEntity accSettings = new AccountManager.AccountManager().GetAccountSettingDetails(DocInSign.PartitionKey);
                                if (accSettings != null && !string.IsNullOrEmpty(accSettings.DateFormat))
                                {
                                    dateFormat = accSettings.DateFormat.ToLower().Replace("mm", "MM");
                                }
                                if (accSettings != null && !string.IsNullOrEmpty(accSettings.NotificationEmail) && accSettings.CompanyBrandingFeature == true)
                                {
                                    fromEmailID = accSettings.NotificationEmail;
                                }
                                if (accSettings != null && !string.IsNullOrEmpty(accSettings.EmailHeader))
                                {
                                    notificationEmailHeader = accSettings.EmailHeader;
                                }
                                if (accSettings != null && !string.IsNullOrEmpty(accSettings.EmailFooter))
                                {
                                    notificationEmailFooter = accSettings.EmailFooter;
                                }
                                if (accSettings != null && !string.IsNullOrEmpty(accSettings.EmailFooterUrl))
                                {
                                    notificationEmailFooterUrl = accSettings.EmailFooterUrl;
                                }

                                // The creator and the CC list are joined by a semicolon.
                                // GetUserFromGroupAndUser expands them into a Hashtable whose keys
                                // are used as user IDs and whose values as e-mail addresses.
                                string UsersInvolved = DocInSign.CreatedBy + ";" + DocInSign.CC;
                                Hashtable receiver = contractmanager.GetUserFromGroupAndUser(DocInSign.PartitionKey, DocInSign.ContractID, UsersInvolved);

                                contractEntity = contractmanager.GetContractDetails(DocInSign.PartitionKey, "", DocInSign.ContractID, "", "");

                                string eSignTitle = "Declined: Document sent for signature";
                                string notificationDescription = UserName + " has declined to sign the Document sent for signature.</b>";
                                string Surl = accMngr.GetAccountDetail(DocInSign.PartitionKey).HostURL;
                                string ext = DocInSign.DocumentURL.Split('/').Last().Split('.').Last();
                                string viewFormat = "";

                                // Both branches build the same contract link table, so the file
                                // extension does not change the text.
                                if (ext != "" && ext.ToLower() == "pdf")
                                {
                                    viewFormat = "";
                                    viewFormat = "<br/><br/><table cellpadding=\"5\" cellspacing=\"2\" style=\"width: 100%;\"><tbody>";
                                    viewFormat += "<tr><td style=\"padding:5px 5px 3px 0px;color:#a6a6a6;font-size:13px\" align=\"left\" width=\"25%\">Contract Record Title: </td><td width=\"70%\"><a style=\"text-decoration: none; color: #0072c6; font-size: 13px;\" href=\"" + SiteURL + "/Contracts/ContractDetails?ContractID=" + DocInSign.ContractID + "&SPHostUrl=" + Surl + "\"><font color=\"#44A6D8\" style=\"font-family: verdana;text-decoration: underline;\">" + contractEntity.ContractTitle + "</font></a></td></tr></tbody></table>";

                                }
                                else
                                {
                                    viewFormat = "";
                                    viewFormat = "<br/><br/><table cellpadding=\"5\" cellspacing=\"2\" style=\"width: 100%;\"><tbody>";
                                    viewFormat += "<tr><td style=\"padding:5px 5px 3px 0px;color:#a6a6a6;font-size:13px\" align=\"left\" width=\"25%\">Contract Record Title: </td><td width=\"70%\"><a style=\"text-decoration: none; color: #0072c6; font-size: 13px;\" href=\"" + SiteURL + "/Contracts/ContractDetails?ContractID=" + DocInSign.ContractID + "&SPHostUrl=" + Surl + "\"><font color=\"#44A6D8\" style=\"font-family: verdana;text-decoration: underline;\">" + contractEntity.ContractTitle + "</font></a></td></tr></tbody></table>";

                                }
                                foreach (DictionaryEntry r in receiver)
                                {
                                    if (!string.IsNullOrEmpty(Convert.ToString(r.Key)))
                                    {
                                        NotificationsEntity notificationEntity = new NotificationsEntity();
                                        notificationEntity.ContractID = "";
                                        notificationEntity.Category = "Document";
                                        notificationEntity.NotificationDate = DateTime.UtcNow;
                                        // Each notification gets its own SeriesID from
                                        // GenerateRowKey.
                                        notificationEntity.SeriesID = BlobStorageHandler.GenerateRowKey();
                                        notificationEntity.NotificationTitle = eSignTitle;
                                        notificationEntity.UserDismissed = "No";
                                        notificationEntity.UserViewed = "No";
                                        notificationEntity.Priority = "Low";
                                        // The description starts with the involved users in bold,
                                        // followed by the decline text and the contract link.
                                        notificationEntity.NotificationDescription = "<b>" + UsersInvolved + notificationDescription + viewFormat;
                                        notificationEntity.UserID = Convert.ToString(r.Key);
                                        notificationmanager.CreateNotification(DocInSign.PartitionKey, notificationEntity);
                                        // Both texts are always set in this branch, so every
                                        // receiver also gets the e-mail.
                                        if (!string.IsNullOrEmpty(eSignTitle) && !string.IsNullOrEmpty(notificationDescription))
                                        {
                                            utiliTymanager.SendEmail(fromEmailID, Convert.ToString(r.Value), Convert.ToString(r.Key), UsersInvolved, eSignTitle, notificationDescription + viewFormat, dateFormat, "", true, notificationEmailHeader, notificationEmailFooter, notificationEmailFooterUrl);
                                        }
                                    }
                                }


                                DocumentEntity document = null;
                                // DocumentID holds semicolon-separated entries that
                                // updatedocusignentry writes as position~id, for example
                                // 1~d1;2~d2. Entries without a tilde are used as plain IDs.
                                string[] DocIDs = DocInSign.DocumentID.Split(';');
                                DocumentEntity documentEntity = null;

                                foreach (string strId in DocIDs)
                                {
                                    if (!string.IsNullOrEmpty(strId))
                                    {
                                        if (strId.Contains("~"))
                                        {
                                            document = documentmanager.GetDocumentDetails(DocInSign.PartitionKey, strId.Split('~')[1]);
                                        }
                                        else
                                        {
                                            document = documentmanager.GetDocumentDetails(DocInSign.PartitionKey, strId);
                                        }
                                    }
                                    if (document != null)
                                    {

                                        documentEntity = document;
                                        // When automatic status updates are on, the status that
                                        // updatedocusignentry saved in PreviousStatus is restored.
                                        // SentForSign is cleared either way.
                                        if (DocInSign.AutoUpdateStatus.ToLower() == "yes" && document.PreviousStatus != document.DocumentStatus)
                                        {
                                            document.DocumentStatus = document.PreviousStatus;
                                        }
                                        document.SentForSign = "";
                                        documentmanager.UpdateDocument(DocInSign.PartitionKey, document.RowKey, document);
                                    }
                                }

                                // The record was already checked not to be Declined or Cancelled,
                                // so it becomes Declined here.
                                if (DocInSign.Status != "Declined" && DocInSign.Status != "Cancelled")
                                {
                                    DocInSign.Status = "Declined";
                                }
                                documentmanager.UpdateDocumentSendForSignature(DocInSign.PartitionKey, DocInSign);

                                // Activity message on the contracts queue carrying the new status
                                // and isUpdate True.
                                QueueText = string.Empty;
                                QueueText += "<Message>";
                                QueueText += "<TenantID>" + DocInSign.PartitionKey + "</TenantID>";
                                QueueText += "<ItemID>" + DocInSign.RowKey + "</ItemID>";
                                QueueText += "<ContractID>" + DocInSign.ContractID + "</ContractID>";
                                QueueText += "<Action>DocumentSignature</Action>";
                                QueueText += "<ItemStatus>" + DocInSign.Status + "</ItemStatus>";
                                QueueText += "<ItemCategory>DocumentSignature</ItemCategory>";
                                QueueText += "<isUpdate>" + true.ToString() + "</isUpdate>";
                                QueueText += "<Contract>ContractActivity</Contract>";
                                QueueText += "</Message>";
                                QueueStorageHandler qHandler = new QueueStorageHandler("contracts");
                                qHandler.InsertMessage(QueueText);

                                //Signature Activity

                                if (documentEntity != null)
                                {
                                    // The activity uses the last document processed in the loop.
                                    string docName = "'" + documentEntity.DocumentName + "'";
                                    UserActivityEntity userActivityEntity = new UserActivityEntity();
                                    userActivityEntity.ActionType = "Others";
                                    userActivityEntity.Activity = "Declined Signature: " + docName;
                                    userActivityEntity.Object = "Document";
                                    userActivityEntity.ObjectID = documentEntity.RowKey;
                                    // A ContractID of two characters or fewer is treated as no
                                    // contract.
                                    if (!string.IsNullOrEmpty(documentEntity.ContractID) && documentEntity.ContractID.Length > 2)
                                    {
                                        userActivityEntity.ParentObject = "Contract";
                                        userActivityEntity.ParentObjectID = documentEntity.ContractID;
                                    }
                                    else
                                    {
                                        userActivityEntity.ParentObject = "";
                                        userActivityEntity.ParentObjectID = "";
                                    }
                                    userActivityEntity.UserID = DocInSign.CreatedBy;
                                    userActivityEntity.ContractTitle = documentEntity.ContractTitle;
                                    new UserActivityManager().CreateUserActivity(DocInSign.PartitionKey, userActivityEntity);
                                }
                            }


                        }

                    }
                }

                // Answers Success with HTTP 200. The catch below also answers with HTTP 200,
                // carrying the exception text.
                return Json("Success", JsonRequestBehavior.AllowGet);
            }
            catch (Exception Ex)
            {

                new eContracts365ErrorLog().LogError(Ex, "DocumentsController : Callback", "", LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] { documentKey, status });
                return Json(Ex.Message, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Callback with an XML body. The only case acted on is a first table named callback whose
        /// first row has status signed: Signed~ plus that row's guid is then queued on
        /// signeddocument. Anything else is acknowledged with Success.
        /// </summary>
        public ActionResult CallbackRightSign()
        {
            try
            {

                // The whole body is read and every ampersand escaped before parsing.
                StringReader srStatus = new StringReader(new StreamReader(Request.InputStream).ReadToEnd().Replace("&", "&amp;"));
                DataSet dsStatus = new DataSet();
                // DTDs are refused and no external resource resolver is set while DataSet infers
                // its tables from the body.
                dsStatus.ReadXml(XmlReader.Create(srStatus, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
                var dtStatus = dsStatus.Tables[0];
                if (dtStatus.TableName == "callback")
                {
                    DataRow row = dtStatus.Rows[0];
                    if (Convert.ToString(row["status"]) == "signed")
                    {

                        string DocumentEntityString = "";
                        DocumentEntityString += "<Message>";
                        DocumentEntityString += "Signed~" + Convert.ToString(row["guid"]);
                        DocumentEntityString += "</Message>";
                        QueueStorageHandler qHandler = new QueueStorageHandler("signeddocument");
                        qHandler.InsertMessage(DocumentEntityString);
                    }
                }
                return Json("Success", JsonRequestBehavior.AllowGet);
            }
            catch (Exception Ex)
            {
                new eContracts365ErrorLog().LogError(Ex, "DocumentsController : CallbackRightSign", "", LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] {  });
                return Json(Ex.Message, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Envelope status callback. The body is parsed into a DataSet whose first table must be
        /// EnvelopeStatus, and its first row's Status chooses the branch. Completed queues the
        /// signed job and records who signed; Sent or Delivered notifies the sender of progress;
        /// Declined and Voided notify everyone involved and roll document statuses back. Any other
        /// status, or another first table, is just acknowledged.
        /// </summary>
        public ActionResult CallbackDocuSign()
        {
            try
            {
                TableStorageHandler BlobStorageHandler = new TableStorageHandler();
                NotificationManager notificationmanager = new NotificationManager();

                string SiteURL = string.Empty;
                if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                {
                    SiteURL = CloudConfigurationManager.GetSetting("SiteUrl");
                }
                else if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                {
                    SiteURL = Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));
                }

                // The raw text is kept because the Sent, Delivered and Declined branches parse it
                // again with XmlDocument.
                string text = new StreamReader(Request.InputStream).ReadToEnd();

                StringReader srStatus = new StringReader(text.Replace("&", "&amp;"));
                DataSet dsStatus = new DataSet();
                dsStatus.ReadXml(XmlReader.Create(srStatus, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
                var dtStatus = dsStatus.Tables[0];
                if (dtStatus.TableName == "EnvelopeStatus")
                {
                    string viewFormat = "";
                    DataRow row = dtStatus.Rows[0];
                    if (Convert.ToString(row["Status"]) == "Completed")
                    {
                        // The third inferred table must be RecipientStatus. A body that yields
                        // fewer tables makes the index throw into the catch.
                        DataTable dtReceipientStatus = dsStatus.Tables[2];

                        string signees = "";
                        string externalSignees = "";
                        string DocumentEntityString = "";
                        if (dtReceipientStatus.TableName == "RecipientStatus")
                        {
                            AccountManager.AccountManager accountmanager = new AccountManager.AccountManager();
                            ContractManager cBusinessLogic = new ContractManager();
                            // The signature record's RowKey is the envelope ID, as stored by
                            // updatedocusignentry.
                            DocumentInSignature DocInSign = new DocumentManager().GetDocumentSendForSignature("", Convert.ToString(row["EnvelopeID"]), "", "").ToList().FirstOrDefault();

                            if (DocInSign != null)
                            {
                                // Only Signer rows with status Completed count. A signer whose
                                // e-mail belongs to a user of the account is listed as internal,
                                // everyone else as external, and names are joined with '; '.
                                foreach (DataRow drow in dtReceipientStatus.Rows)
                                {
                                    if (Convert.ToString(drow["Type"]) == "Signer")
                                    {
                                        if (Convert.ToString(drow["Status"]) == "Completed")
                                        {
                                            if(accountmanager.GetUserDetails(DocInSign.PartitionKey, "", Convert.ToString(drow["Email"]), "")!=null)
                                            {
                                                if (signees == "")
                                                {
                                                    signees = Convert.ToString(drow["UserName"]);
                                                }
                                                else
                                                {
                                                    signees = signees + "; " + Convert.ToString(drow["UserName"]);
                                                }
                                            }
                                            else
                                            {
                                                if (externalSignees == "")
                                                {
                                                    externalSignees = Convert.ToString(drow["UserName"]);
                                                }
                                                else
                                                {
                                                    externalSignees = externalSignees + "; " + Convert.ToString(drow["UserName"]);
                                                }
                                            }

                                        }
                                    }
                                }
                                ContractsEntity contract = null;
                                contract = cBusinessLogic.GetContractDetails(DocInSign.PartitionKey, "", DocInSign.ContractID, "", "");
                                // SignedBy and ExternalSignedBy are replaced with the lists built
                                // above, not appended to.
                                contract.SignedBy = signees;
                                contract.ExternalSignedBy = externalSignees;
                                cBusinessLogic.UpdateContract(DocInSign.PartitionKey, DocInSign.ContractID, contract, true);
                            }

                        }

                        // Queued whether or not a signature record was found.
                        DocumentEntityString = "";
                        DocumentEntityString += "<Message>";
                        DocumentEntityString += "Signed~" + Convert.ToString(row["EnvelopeID"]);
                        DocumentEntityString += "</Message>";
                        QueueStorageHandler qHandler = new QueueStorageHandler("signeddocument");
                        qHandler.InsertMessage(DocumentEntityString);



                    }
                    else if (Convert.ToString(row["Status"]) == "Sent" || Convert.ToString(row["Status"]) == "Delivered")
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(text);
                        // Builds a table of recipients with the timestamp that matches each one's
                        // current status, so the events can be put in time order.
                        XmlNodeList userStatus = xmlDoc.GetElementsByTagName("RecipientStatus");
                        DataTable dtUserStatus = new DataTable();
                        dtUserStatus.Columns.Add("UserName", typeof(System.String));
                        dtUserStatus.Columns.Add("Type", typeof(System.String));
                        dtUserStatus.Columns.Add("Email", typeof(System.String));
                        dtUserStatus.Columns.Add("Status", typeof(System.String));
                        dtUserStatus.Columns.Add("Sent", typeof(System.DateTime));

                        foreach (XmlNode nd in userStatus)
                        {
                            DataRow dr1 = dtUserStatus.NewRow();
                            dr1["UserName"] = nd["UserName"].InnerText;
                            dr1["Type"] = nd["Type"].InnerText;
                            dr1["Email"] = nd["Email"].InnerText;
                            dr1["Status"] = nd["Status"].InnerText;
                            dr1["UserName"] = nd["UserName"].InnerText;
                            // Sent and Delivered rows take that timestamp. A Completed row takes
                            // Signed, else Delivered, else Sent. Other statuses leave the column
                            // empty.
                            if (nd["Status"].InnerText == "Sent")
                            {
                                dr1["Sent"] = nd["Sent"].InnerText;
                            }
                            else if (nd["Status"].InnerText == "Delivered")
                            {
                                dr1["Sent"] = nd["Delivered"].InnerText;
                            }
                            else if (nd["Status"].InnerText == "Completed")
                            {
                                if (nd["Signed"] != null)
                                {
                                    dr1["Sent"] = nd["Signed"].InnerText;
                                }
                                else if (nd["Delivered"] != null)
                                {
                                    dr1["Sent"] = nd["Delivered"].InnerText;
                                }
                                else if (nd["Sent"] != null)
                                {
                                    dr1["Sent"] = nd["Sent"].InnerText;
                                }
                            }
                            dtUserStatus.Rows.Add(dr1);
                        }


                        DataView view = dtUserStatus.DefaultView;
                        // Sorted ascending by timestamp; rows with no timestamp sort first.
                        view.Sort = "Sent asc";
                        dtUserStatus = view.ToTable();


                        string statusString = string.Empty;
                        string VIsStatus = string.Empty;
                        string status = string.Empty;
                        string type = string.Empty;
                        // i is incremented before use, so inside the loop it is the index of the
                        // next row: for the row at position 0, Rows[i] is Rows[1].
                        int i = 0;
                        foreach (DataRow drSorted in dtUserStatus.Rows)
                        {
                            i++;
                            status = Convert.ToString(drSorted["Status"]);
                            type = Convert.ToString(drSorted["Type"]);
                            // A Completed or Sent recipient is read with the next one (Rows[i]); the last has none.
                            if (i == dtUserStatus.Rows.Count && (status == "Completed" || status == "Sent"))
                            {
                                // A Completed or Sent row that is last has no next row to pair
                                // with, so it is skipped.
                                continue;
                            }
                            // The earliest Delivered recipient in time order produces a viewed
                            // message and ends the loop.
                            if (status == "Delivered")
                            {
                                statusString = Convert.ToString(drSorted["UserName"]) + " viewed the Document sent for signature";
                                VIsStatus = "<b>" + Convert.ToString(drSorted["UserName"]) + " opened and viewed the Document sent for signature.</b>";
                                break;
                            }
                            else if (status == "Completed")
                            {
                                // A Completed carbon copy followed by a Sent recipient is read as
                                // a reassignment. The carbon copy's e-mail and name are added to
                                // the contract and the signature record through
                                // AddNewSigneeInContract.
                                if (type == "CarbonCopy" && Convert.ToString(dtUserStatus.Rows[i]["Status"]) == "Sent")
                                {
                                    statusString = Convert.ToString(dtUserStatus.Rows[i]["UserName"]) + " reassigned the Document sent for signature";
                                    VIsStatus = "<b>" + Convert.ToString(dtUserStatus.Rows[i]["UserName"]) + " has changed signing responsibility to " + Convert.ToString(drSorted["UserName"]) + "</b>";

                                    DocumentManager documentManager = new DocumentManager();
                                    DocumentInSignature documentInSignature = null;
                                    IEnumerable<DocumentInSignature> documentInSignatures = documentManager.GetDocumentSendForSignature("", Convert.ToString(row["EnvelopeID"]), "", "");
                                    if (documentInSignatures.Count() > 0)
                                    {
                                        documentInSignature = documentInSignatures.FirstOrDefault();
                                        AddNewSigneeInContract(documentInSignature, Convert.ToString(drSorted["Email"]), Convert.ToString(drSorted["UserName"]));
                                    }
                                }
                                else if (Convert.ToString(dtUserStatus.Rows[i]["Status"]) == "Sent")
                                {
                                    // Completed followed by Sent: the current recipient signed and
                                    // the next is now assigned. Example: A Completed, then B Sent,
                                    // gives "A has signed ... Now its assigned to B".
                                    statusString = Convert.ToString(drSorted["UserName"]) + " signed the Document sent for signature";
                                    VIsStatus = "<b>" + Convert.ToString(drSorted["UserName"]) + " has signed the Document sent for signature. Now its assigned to " + Convert.ToString(dtUserStatus.Rows[i]["UserName"]) + "</b>";
                                }
                                else
                                {
                                    // Any other pair is skipped, and the loop goes on to the next
                                    // recipient.
                                    continue;
                                }
                                break;
                            }
                            else if (status == "Sent")
                            {
                                DataRow drSorted2 = dtUserStatus.Rows[i];

                                // Sent followed by a Completed carbon copy is also read as a
                                // reassignment; here the current Sent recipient is the one added
                                // as a signee.
                                if (Convert.ToString(drSorted2["Type"]) == "CarbonCopy" && Convert.ToString(drSorted2["Status"]) == "Completed")
                                {
                                    statusString = Convert.ToString(dtUserStatus.Rows[i]["UserName"]) + " reassigned the Document sent for signature";
                                    VIsStatus = "<b>" + Convert.ToString(dtUserStatus.Rows[i]["UserName"]) + " has changed signing responsibility to " + Convert.ToString(drSorted["UserName"]) + "</b>";
                                    DocumentManager documentManager = new DocumentManager();
                                    DocumentInSignature documentInSignature = null;
                                    IEnumerable<DocumentInSignature> documentInSignatures = documentManager.GetDocumentSendForSignature("", Convert.ToString(row["EnvelopeID"]), "", "");
                                    if (documentInSignatures.Count() > 0)
                                    {
                                        documentInSignature = documentInSignatures.FirstOrDefault();
                                        AddNewSigneeInContract(documentInSignature, Convert.ToString(drSorted["Email"]), Convert.ToString(drSorted["UserName"]));
                                    }
                                }
                                else if (Convert.ToString(drSorted2["Status"]) == "Completed")
                                {
                                    // Sent followed by any other Completed recipient gives the
                                    // signed text, with the current recipient as signer and the
                                    // next one as assignee.
                                    statusString = Convert.ToString(drSorted["UserName"]) + " signed the Document sent for signature";
                                    VIsStatus = "<b>" + Convert.ToString(drSorted["UserName"]) + " has signed the Document sent for signature. Now its assigned to " + Convert.ToString(dtUserStatus.Rows[i]["UserName"]) + "</b>";
                                }
                                else
                                {
                                    continue;
                                }
                                break;
                            }
                            else if (status == "Created")
                            {
                                // A Created recipient ends the search without a message.
                                break;
                            }

                        }

                        {
                            // Runs after the loop in every Sent or Delivered case, but notifies
                            // only when the loop produced both texts.
                            ContractsEntity contract = new ContractsEntity();
                            AccountManager.AccountManager accountmanager = new AccountManager.AccountManager();
                            DocumentManager documentManager = new DocumentManager();
                            ContractManager contractmanager = new ContractManager();
                            DocumentInSignature documentInSignature = null;
                            IEnumerable<DocumentInSignature> documentInSignatures = documentManager.GetDocumentSendForSignature("", Convert.ToString(row["EnvelopeID"]), "", "");
                            if (documentInSignatures.Count() > 0)
                            {
                                documentInSignature = documentInSignatures.FirstOrDefault();
                                UtilityManager utilityManager = new UtilityManager();
                                string dateFormat = "MM/dd/yyyy"; string fromEmailID = "no-reply@notifications.example";
                                string notificationEmailHeader = ""; string notificationEmailFooter = ""; string notificationEmailFooterUrl = "";
                                // This branch reads account settings through
                                // GetSingleEntityByAccountID from the AccountSetting table, while
                                // the other branches use AccountManager.
                                AccountSettingEntity accSettings = utilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(documentInSignature.PartitionKey, "AccountSetting");
                                if (accSettings != null && !string.IsNullOrEmpty(accSettings.DateFormat))
                                {
                                    dateFormat = accSettings.DateFormat.ToLower().Replace("mm", "MM");
                                }
                                if (accSettings != null && !string.IsNullOrEmpty(accSettings.NotificationEmail) && accSettings.CompanyBrandingFeature == true)
                                {
                                    fromEmailID = accSettings.NotificationEmail;
                                }
                                if (accSettings != null && !string.IsNullOrEmpty(accSettings.EmailHeader))
                                {
                                    notificationEmailHeader = accSettings.EmailHeader;
                                }
                                if (accSettings != null && !string.IsNullOrEmpty(accSettings.EmailFooter))
                                {
                                    notificationEmailFooter = accSettings.EmailFooter;
                                }
                                if (accSettings != null && !string.IsNullOrEmpty(accSettings.EmailFooterUrl))
                                {
                                    notificationEmailFooterUrl = accSettings.EmailFooterUrl;
                                }
                                // The notification goes only to the user who sent the document for
                                // signature.
                                UsersEntity sender = accountmanager.GetUserDetails(documentInSignature.PartitionKey, "", "", documentInSignature.CreatedBy);

                                contract = contractmanager.GetContractDetails(documentInSignature.PartitionKey, "", documentInSignature.ContractID, "", "");



                                string Surl = accountmanager.GetAccountDetail(documentInSignature.PartitionKey).HostURL;

                                string ext = documentInSignature.DocumentURL.Split('/').Last().Split('.').Last();


                                if (ext != "" && ext.ToLower() == "pdf")
                                {
                                    viewFormat = "";
                                    viewFormat = "<br/><br/><table cellpadding=\"5\" cellspacing=\"2\" style=\"width: 100%;\"><tbody>";
                                    viewFormat += "<tr><td style=\"padding:5px 5px 3px 0px;color:#a6a6a6;font-size:13px\" align=\"left\" width=\"25%\">Contract Record Title: </td><td width=\"70%\"><a style=\"text-decoration: none; color: #0072c6; font-size: 13px;\" href=\"" + SiteURL + "/Contracts/ContractDetails?ContractID=" + documentInSignature.ContractID + "&SPHostUrl=" + Surl + "\"><font color=\"#44A6D8\" style=\"font-family: verdana;text-decoration: underline;\">" + contract.ContractTitle + "</font></a></td></tr></tbody></table>";

                                }
                                else
                                {
                                    viewFormat = "";
                                    viewFormat = "<br/><br/><table cellpadding=\"5\" cellspacing=\"2\" style=\"width: 100%;\"><tbody>";
                                    viewFormat += "<tr><td style=\"padding:5px 5px 3px 0px;color:#a6a6a6;font-size:13px\" align=\"left\" width=\"25%\">Contract Record Title: </td><td width=\"70%\"><a style=\"text-decoration: none; color: #0072c6; font-size: 13px;\" href=\"" + SiteURL + "/Contracts/ContractDetails?ContractID=" + documentInSignature.ContractID + "&SPHostUrl=" + Surl + "\"><font color=\"#44A6D8\" style=\"font-family: verdana;text-decoration: underline;\">" + contract.ContractTitle + "</font></a></td></tr></tbody></table>";

                                }

                                // No notification when the loop ended without a recognised status
                                // pair.
                                if (!string.IsNullOrEmpty(statusString) && !string.IsNullOrEmpty(VIsStatus))
                                {
                                    NotificationsEntity notificationEntity = new NotificationsEntity();
                                    notificationEntity.ContractID = "";
                                    notificationEntity.Category = "Document";
                                    notificationEntity.NotificationDate = DateTime.UtcNow;
                                    notificationEntity.SeriesID = BlobStorageHandler.GenerateRowKey();
                                    notificationEntity.NotificationTitle = statusString;
                                    notificationEntity.UserDismissed = "No";
                                    notificationEntity.UserViewed = "No";
                                    notificationEntity.Priority = "Low";
                                    notificationEntity.NotificationDescription = VIsStatus + viewFormat;
                                    notificationEntity.UserID = sender.UserName;
                                    notificationmanager.CreateNotification(documentInSignature.PartitionKey, notificationEntity);
                                    utilityManager.SendEmail(fromEmailID, sender.EmailID, sender.UserName, "", statusString, VIsStatus + viewFormat, dateFormat, "",false, notificationEmailHeader, notificationEmailFooter, notificationEmailFooterUrl);
                                }

                            }


                        }

                    }
                    else if (Convert.ToString(row["Status"]) == "Declined")
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(text);
                        XmlNodeList userStatus = xmlDoc.GetElementsByTagName("RecipientStatus");
                        string UserName = "";
                        string eSignTitle = string.Empty;
                        string notificationDescription = string.Empty;
                        string status = string.Empty;
                        string type = string.Empty;
                        int i = 0;
                        // The first recipient with status Declined supplies the name and the
                        // texts. If none has that status, the title and description stay empty.
                        foreach (XmlNode nd in userStatus)
                        {
                            i++;
                            status = nd["Status"].InnerText;
                            type = nd["Type"].InnerText;
                            if (status == "Declined")
                            {
                                UserName = nd["UserName"].InnerText;
                                eSignTitle = "Declined: Document sent for signature";
                                notificationDescription = "<b>" + nd["UserName"].InnerText + " has declined to sign the Document sent for signature.</b>";
                                break;
                            }

                        }

                        {
                            ContractsEntity contract = new ContractsEntity();
                            AccountManager.AccountManager accountmanager = new AccountManager.AccountManager();
                            DocumentManager documentManager = new DocumentManager();
                            ContractManager contractmanager = new ContractManager();
                            UtilityManager utilityManager = new UtilityManager();
                            DocumentInSignature documentInSignature = null;
                            IEnumerable<DocumentInSignature> documentInSignatures = documentManager.GetDocumentSendForSignature("", Convert.ToString(row["EnvelopeID"]), "", "");
                            if (documentInSignatures.Count() > 0)
                            {
                                documentInSignature = documentInSignatures.FirstOrDefault();



                                // The feature configuration must provide Key, UserName, Password
                                // and AccountID. IsLicensed is read from the envelope row when
                                // that column exists.
                                StringReader srConfig = new StringReader(new LookupValuesManager().GetFeaturesByRowKey(documentInSignature.PartitionKey, "1").Configuration.Replace("&", "&amp;"));
                                DataSet dsConfig = new DataSet();
                                dsConfig.ReadXml(srConfig);
                                DataRow rowConfig = dsConfig.Tables[0].Rows[0];
                                string EnvKey = Convert.ToString(rowConfig["Key"]);
                                string UserName2 = Convert.ToString(rowConfig["UserName"]);
                                string Password2 = Convert.ToString(rowConfig["Password"]);
                                string account2 = Convert.ToString(rowConfig["AccountID"]);
                                string isLicensed1 = "";

                                if (dtStatus.Columns.Contains("IsLicensed"))
                                {
                                    isLicensed1 = Convert.ToString(row["IsLicensed"]);
                                }

                                // Without all four configuration values this branch does nothing
                                // further: no notifications, no document rollback and no status
                                // change.
                                if (!string.IsNullOrEmpty(account2) && !string.IsNullOrEmpty(EnvKey) && !string.IsNullOrEmpty(UserName2) && !string.IsNullOrEmpty(Password2))
                                {
                                    DocuSignAPI docusign = new DocuSignAPI(account2, EnvKey, UserName2, Password2, isLicensed1);

                                    string docusignHistory = "";
                                    // The history fetch is optional. On failure the history stays
                                    // empty, and the History already stored on the record is kept.
                                    try
                                    {
                                        docusignHistory = docusign.GetDocumentDetails(documentInSignature.RowKey).InnerXml;
                                    }
                                    catch (Exception) { }


                                    string dateFormat = "MM/dd/yyyy"; string fromEmailID = "no-reply@notifications.example";
                                    string notificationEmailHeader = ""; string notificationEmailFooter = ""; string notificationEmailFooterUrl = "";
                                    AccountSettingEntity accSettings = accountmanager.GetAccountSettingDetails(documentInSignature.PartitionKey);
                                    if (accSettings != null && !string.IsNullOrEmpty(accSettings.DateFormat))
                                    {
                                        dateFormat = accSettings.DateFormat.ToLower().Replace("mm", "MM");
                                    }
                                    if (accSettings != null && !string.IsNullOrEmpty(accSettings.NotificationEmail) && accSettings.CompanyBrandingFeature == true)
                                    {
                                        fromEmailID = accSettings.NotificationEmail;
                                    }
                                    if (accSettings != null && !string.IsNullOrEmpty(accSettings.EmailHeader))
                                    {
                                        notificationEmailHeader = accSettings.EmailHeader;
                                    }
                                    if (accSettings != null && !string.IsNullOrEmpty(accSettings.EmailFooter))
                                    {
                                        notificationEmailFooter = accSettings.EmailFooter;
                                    }
                                    if (accSettings != null && !string.IsNullOrEmpty(accSettings.EmailFooterUrl))
                                    {
                                        notificationEmailFooterUrl = accSettings.EmailFooterUrl;
                                    }

                                    string UsersInvolved = documentInSignature.CreatedBy + ";" + documentInSignature.CC;
                                    Hashtable receiver = contractmanager.GetUserFromGroupAndUser(documentInSignature.PartitionKey, documentInSignature.ContractID, UsersInvolved);

                                    contract = contractmanager.GetContractDetails(documentInSignature.PartitionKey, "", documentInSignature.ContractID, "", "");



                                    string Surl = accountmanager.GetAccountDetail(documentInSignature.PartitionKey).HostURL;

                                    string ext = documentInSignature.DocumentURL.Split('/').Last().Split('.').Last();


                                    if (ext != "" && ext.ToLower() == "pdf")
                                    {
                                        viewFormat = "";
                                        viewFormat = "<br/><br/><table cellpadding=\"5\" cellspacing=\"2\" style=\"width: 100%;\"><tbody>";
                                        viewFormat += "<tr><td style=\"padding:5px 5px 3px 0px;color:#a6a6a6;font-size:13px\" align=\"left\" width=\"25%\">Contract Record Title: </td><td width=\"70%\"><a style=\"text-decoration: none; color: #0072c6; font-size: 13px;\" href=\"" + SiteURL + "/Contracts/ContractDetails?ContractID=" + documentInSignature.ContractID + "&SPHostUrl=" + Surl + "\"><font color=\"#44A6D8\" style=\"font-family: verdana;text-decoration: underline;\">" + contract.ContractTitle + "</font></a></td></tr></tbody></table>";

                                    }
                                    else
                                    {
                                        viewFormat = "";
                                        viewFormat = "<br/><br/><table cellpadding=\"5\" cellspacing=\"2\" style=\"width: 100%;\"><tbody>";
                                        viewFormat += "<tr><td style=\"padding:5px 5px 3px 0px;color:#a6a6a6;font-size:13px\" align=\"left\" width=\"25%\">Contract Record Title: </td><td width=\"70%\"><a style=\"text-decoration: none; color: #0072c6; font-size: 13px;\" href=\"" + SiteURL + "/Contracts/ContractDetails?ContractID=" + documentInSignature.ContractID + "&SPHostUrl=" + Surl + "\"><font color=\"#44A6D8\" style=\"font-family: verdana;text-decoration: underline;\">" + contract.ContractTitle + "</font></a></td></tr></tbody></table>";

                                    }
                                    // Each receiver gets an in-app notification. The e-mail is
                                    // skipped when no Declined recipient was found and the texts
                                    // are empty.
                                    foreach (DictionaryEntry r in receiver)
                                    {
                                        if (!string.IsNullOrEmpty(Convert.ToString(r.Key)))
                                        {
                                            NotificationsEntity notificationEntity = new NotificationsEntity();
                                            notificationEntity.ContractID = "";
                                            notificationEntity.Category = "Document";
                                            notificationEntity.NotificationDate = DateTime.UtcNow;
                                            notificationEntity.SeriesID = BlobStorageHandler.GenerateRowKey();
                                            notificationEntity.NotificationTitle = eSignTitle;
                                            notificationEntity.UserDismissed = "No";
                                            notificationEntity.UserViewed = "No";
                                            notificationEntity.Priority = "Low";
                                            notificationEntity.NotificationDescription = notificationDescription + viewFormat;
                                            notificationEntity.UserID = Convert.ToString(r.Key);
                                            notificationmanager.CreateNotification(documentInSignature.PartitionKey, notificationEntity);
                                            if (!string.IsNullOrEmpty(eSignTitle) && !string.IsNullOrEmpty(notificationDescription))
                                            {
                                                utilityManager.SendEmail(fromEmailID, Convert.ToString(r.Value), Convert.ToString(r.Key), UsersInvolved, eSignTitle, notificationDescription + viewFormat, dateFormat, "", true, notificationEmailHeader, notificationEmailFooter, notificationEmailFooterUrl);
                                            }
                                        }
                                    }

                                    DocumentEntity document = null;
                                    // Uses the same position~id list as Callback, but every
                                    // non-empty entry is split on the tilde and its second part
                                    // taken. An entry without a tilde makes the index throw into
                                    // the outer catch.
                                    string[] DocIDs = documentInSignature.DocumentID.Split(';');
                                    DocumentEntity documentEntity = null;

                                    foreach (string strId in DocIDs)
                                    {
                                        if (!string.IsNullOrEmpty(strId))
                                        {
                                            document = documentManager.GetDocumentDetails(documentInSignature.PartitionKey, strId.Split('~')[1]);
                                        }
                                        if (document != null)
                                        {

                                            documentEntity = document;
                                            // When automatic updates were requested, restores the
                                            // status saved when the document was sent. SentForSign
                                            // is cleared either way.
                                            if (documentInSignature.AutoUpdateStatus.ToLower() == "yes" && document.PreviousStatus != document.DocumentStatus)
                                            {
                                                document.DocumentStatus = document.PreviousStatus;
                                            }
                                            document.SentForSign = "";
                                            documentManager.UpdateDocument(documentInSignature.PartitionKey, strId.Split('~')[1], document);
                                        }
                                    }

                                    if (documentInSignature.Status != "Declined" && documentInSignature.Status != "Cancelled")
                                    {
                                        documentInSignature.Status = "Declined";
                                    }
                                    if (!string.IsNullOrEmpty(docusignHistory))
                                    {
                                        documentInSignature.History = docusignHistory;
                                    }
                                    // The Declined status and the fetched history are saved on the
                                    // signature record before the activity message is queued.
                                    documentManager.UpdateDocumentSendForSignature(documentInSignature.PartitionKey, documentInSignature);


                                    string QueueText = string.Empty;
                                    QueueText += "<Message>";
                                    QueueText += "<TenantID>" + documentInSignature.PartitionKey + "</TenantID>";
                                    QueueText += "<ItemID>" + documentInSignature.RowKey + "</ItemID>";
                                    QueueText += "<ContractID>" + documentInSignature.ContractID + "</ContractID>";
                                    QueueText += "<Action>DocumentSignature</Action>";
                                    QueueText += "<ItemStatus>" + documentInSignature.Status + "</ItemStatus>";
                                    QueueText += "<ItemCategory>DocumentSignature</ItemCategory>";
                                    QueueText += "<isUpdate>" + true.ToString() + "</isUpdate>";
                                    QueueText += "<Contract>ContractActivity</Contract>";
                                    QueueText += "</Message>";
                                    QueueStorageHandler qHandler = new QueueStorageHandler("contracts");
                                    qHandler.InsertMessage(QueueText);

                                    //Signature Activity

                                    if (documentEntity != null)
                                    {
                                        string docName = "'" + documentEntity.DocumentName + "'";
                                        UserActivityEntity userActivityEntity = new UserActivityEntity();
                                        userActivityEntity.ActionType = "Others";
                                        userActivityEntity.Activity = "Declined Signature: " + docName;
                                        userActivityEntity.Object = "Document";
                                        userActivityEntity.ObjectID = documentEntity.RowKey;
                                        if (!string.IsNullOrEmpty(documentEntity.ContractID) && documentEntity.ContractID.Length > 2)
                                        {
                                            userActivityEntity.ParentObject = "Contract";
                                            userActivityEntity.ParentObjectID = documentEntity.ContractID;
                                        }
                                        else
                                        {
                                            userActivityEntity.ParentObject = "";
                                            userActivityEntity.ParentObjectID = "";
                                        }
                                        // The activity is attributed to the decliner's name taken
                                        // from the envelope.
                                        userActivityEntity.UserID = UserName;
                                        userActivityEntity.ContractTitle = documentEntity.ContractTitle;
                                        new UserActivityManager().CreateUserActivity(documentInSignature.PartitionKey, userActivityEntity);



                                    }
                                }
                            }


                        }

                    }
                    else if (Convert.ToString(row["Status"]) == "Voided")
                    {
                        // Voided branch. Unlike the Declined branch, it notifies and e-mails every
                        // involved user before the configuration is checked; only the rollback and
                        // the change to Cancelled need all four configuration values.
                        ContractsEntity contract = new ContractsEntity();
                        AccountManager.AccountManager accountmanager = new AccountManager.AccountManager();
                        DocumentManager documentManager = new DocumentManager();
                        ContractManager contractmanager = new ContractManager();
                        UtilityManager utilityManager = new UtilityManager();
                        DocumentInSignature documentInSignature = null;
                        IEnumerable<DocumentInSignature> documentInSignatures = documentManager.GetDocumentSendForSignature("", Convert.ToString(row["EnvelopeID"]), "", "");
                        if (documentInSignatures.Count() > 0)
                        {
                            documentInSignature = documentInSignatures.FirstOrDefault();

                            string dateFormat = "MM/dd/yyyy"; string fromEmailID = "no-reply@notifications.example";
                            string notificationEmailHeader = ""; string notificationEmailFooter = ""; string notificationEmailFooterUrl = "";
                            AccountSettingEntity accSettings = accountmanager.GetAccountSettingDetails(documentInSignature.PartitionKey);
                            if (accSettings != null && !string.IsNullOrEmpty(accSettings.DateFormat))
                            {
                                dateFormat = accSettings.DateFormat.ToLower().Replace("mm", "MM");
                            }
                            if (accSettings != null && !string.IsNullOrEmpty(accSettings.NotificationEmail) && accSettings.CompanyBrandingFeature == true)
                            {
                                fromEmailID = accSettings.NotificationEmail;
                            }
                            if (accSettings != null && !string.IsNullOrEmpty(accSettings.EmailHeader))
                            {
                                notificationEmailHeader = accSettings.EmailHeader;
                            }
                            if (accSettings != null && !string.IsNullOrEmpty(accSettings.EmailFooter))
                            {
                                notificationEmailFooter = accSettings.EmailFooter;
                            }
                            if (accSettings != null && !string.IsNullOrEmpty(accSettings.EmailFooterUrl))
                            {
                                notificationEmailFooterUrl = accSettings.EmailFooterUrl;
                            }
                            string UsersInvolved = documentInSignature.CreatedBy + ";" + documentInSignature.CC;
                            Hashtable receiver = contractmanager.GetUserFromGroupAndUser(documentInSignature.PartitionKey, documentInSignature.ContractID, UsersInvolved);

                            contract = contractmanager.GetContractDetails(documentInSignature.PartitionKey, "", documentInSignature.ContractID, "", "");



                            string Surl = accountmanager.GetAccountDetail(documentInSignature.PartitionKey).HostURL;

                            string ext = documentInSignature.DocumentURL.Split('/').Last().Split('.').Last();


                            if (ext != "" && ext.ToLower() == "pdf")
                            {
                                viewFormat = "";
                                viewFormat = "<br/><br/><table cellpadding=\"5\" cellspacing=\"2\" style=\"width: 100%;\"><tbody>";
                                viewFormat += "<tr><td style=\"padding:5px 5px 3px 0px;color:#a6a6a6;font-size:13px\" align=\"left\" width=\"25%\">Contract Record Title: </td><td width=\"70%\"><a style=\"text-decoration: none; color: #0072c6; font-size: 13px;\" href=\"" + SiteURL + "/Contracts/ContractDetails?ContractID=" + documentInSignature.ContractID + "&SPHostUrl=" + Surl + "\"><font color=\"#44A6D8\" style=\"font-family: verdana;text-decoration: underline;\">" + contract.ContractTitle + "</font></a></td></tr></tbody></table>";

                            }
                            else
                            {
                                viewFormat = "";
                                viewFormat = "<br/><br/><table cellpadding=\"5\" cellspacing=\"2\" style=\"width: 100%;\"><tbody>";
                                viewFormat += "<tr><td style=\"padding:5px 5px 3px 0px;color:#a6a6a6;font-size:13px\" align=\"left\" width=\"25%\">Contract Record Title: </td><td width=\"70%\"><a style=\"text-decoration: none; color: #0072c6; font-size: 13px;\" href=\"" + SiteURL + "/Contracts/ContractDetails?ContractID=" + documentInSignature.ContractID + "&SPHostUrl=" + Surl + "\"><font color=\"#44A6D8\" style=\"font-family: verdana;text-decoration: underline;\">" + contract.ContractTitle + "</font></a></td></tr></tbody></table>";

                            }
                            foreach (DictionaryEntry r in receiver)
                            {
                                if (!string.IsNullOrEmpty(Convert.ToString(r.Key)))
                                {
                                    NotificationsEntity notificationEntity = new NotificationsEntity();
                                    notificationEntity.ContractID = "";
                                    notificationEntity.Category = "Document";
                                    notificationEntity.NotificationDate = DateTime.UtcNow;
                                    notificationEntity.SeriesID = BlobStorageHandler.GenerateRowKey();
                                    notificationEntity.NotificationTitle = "Voided: Document sent for signature";
                                    notificationEntity.UserDismissed = "No";
                                    notificationEntity.UserViewed = "No";
                                    notificationEntity.Priority = "Low";
                                    notificationEntity.NotificationDescription = "Document sent for signature has been voided."
                                + viewFormat;
                                    notificationEntity.UserID = Convert.ToString(r.Key);
                                    notificationmanager.CreateNotification(documentInSignature.PartitionKey, notificationEntity);
                                    // Subject and body are fixed texts plus the contract link.
                                    utilityManager.SendEmail(fromEmailID, Convert.ToString(r.Value), Convert.ToString(r.Key), UsersInvolved, "Voided: Document sent for signature",
                                        "Document sent for signature has been voided."
                            + viewFormat, dateFormat, "", true, notificationEmailHeader, notificationEmailFooter, notificationEmailFooterUrl);
                                }
                            }



                            StringReader srConfig = new StringReader(new LookupValuesManager().GetFeaturesByRowKey(documentInSignature.PartitionKey, "1").Configuration.Replace("&", "&amp;"));
                            DataSet dsConfig = new DataSet();
                            dsConfig.ReadXml(srConfig);
                            DataRow rowConfig = dsConfig.Tables[0].Rows[0];
                            string EnvKey = Convert.ToString(rowConfig["Key"]);
                            string UserName2 = Convert.ToString(rowConfig["UserName"]);
                            string Password2 = Convert.ToString(rowConfig["Password"]);
                            string account2 = Convert.ToString(rowConfig["AccountID"]);
                            string isLicensed1 = "";

                            if (dtStatus.Columns.Contains("IsLicensed"))
                            {
                                isLicensed1 = Convert.ToString(row["IsLicensed"]);
                            }

                            if (!string.IsNullOrEmpty(account2) && !string.IsNullOrEmpty(EnvKey) && !string.IsNullOrEmpty(UserName2) && !string.IsNullOrEmpty(Password2))
                            {
                                DocuSignAPI docusign = new DocuSignAPI(account2, EnvKey, UserName2, Password2, isLicensed1);

                                string docusignHistory = "";
                                try
                                {
                                    docusignHistory = docusign.GetDocumentDetails(documentInSignature.RowKey).InnerXml;
                                }
                                catch (Exception) { }



                                DocumentEntity document = null;
                                string[] DocIDs = documentInSignature.DocumentID.Split(';');
                                DocumentEntity documentEntity = null;

                                foreach (string strId in DocIDs)
                                {
                                    if (!string.IsNullOrEmpty(strId))
                                    {
                                        document = documentManager.GetDocumentDetails(documentInSignature.PartitionKey, strId.Split('~')[1]);
                                    }
                                    if (document != null)
                                    {

                                        documentEntity = document;
                                        if (documentInSignature.AutoUpdateStatus.ToLower() == "yes" && document.PreviousStatus != document.DocumentStatus)
                                        {
                                            document.DocumentStatus = document.PreviousStatus;
                                        }
                                        document.SentForSign = "";
                                        documentManager.UpdateDocument(documentInSignature.PartitionKey, strId.Split('~')[1], document);
                                    }
                                }

                                // A record not yet Declined or Cancelled becomes Cancelled.
                                if (documentInSignature.Status != "Declined" && documentInSignature.Status != "Cancelled")
                                {
                                    documentInSignature.Status = "Cancelled";
                                }
                                if (!string.IsNullOrEmpty(docusignHistory))
                                {
                                    documentInSignature.History = docusignHistory;
                                }
                                documentManager.UpdateDocumentSendForSignature(documentInSignature.PartitionKey, documentInSignature);

                                {
                                    string QueueText = string.Empty;
                                    QueueText += "<Message>";
                                    QueueText += "<TenantID>" + documentInSignature.PartitionKey + "</TenantID>";
                                    QueueText += "<ItemID>" + documentInSignature.RowKey + "</ItemID>";
                                    QueueText += "<ContractID>" + documentInSignature.ContractID + "</ContractID>";
                                    QueueText += "<Action>DocumentSignature</Action>";
                                    QueueText += "<ItemStatus>" + documentInSignature.Status + "</ItemStatus>";
                                    QueueText += "<ItemCategory>DocumentSignature</ItemCategory>";
                                    QueueText += "<isUpdate>" + true.ToString() + "</isUpdate>";
                                    QueueText += "<Contract>ContractActivity</Contract>";
                                    QueueText += "</Message>";
                                    QueueStorageHandler qHandler = new QueueStorageHandler("contracts");
                                    qHandler.InsertMessage(QueueText);

                                    //Signature Activity

                                    if (documentEntity != null)
                                    {
                                        string docName = "'" + documentEntity.DocumentName + "'";
                                        UserActivityEntity userActivityEntity = new UserActivityEntity();
                                        userActivityEntity.ActionType = "Others";
                                        userActivityEntity.Activity = "Declined Signature: " + docName;
                                        userActivityEntity.Object = "Document";
                                        userActivityEntity.ObjectID = documentEntity.RowKey;
                                        if (!string.IsNullOrEmpty(documentEntity.ContractID) && documentEntity.ContractID.Length > 2)
                                        {
                                            userActivityEntity.ParentObject = "Contract";
                                            userActivityEntity.ParentObjectID = documentEntity.ContractID;
                                        }
                                        else
                                        {
                                            userActivityEntity.ParentObject = "";
                                            userActivityEntity.ParentObjectID = "";
                                        }
                                        // Attributed to the user who sent the document for
                                        // signature.
                                        userActivityEntity.UserID = documentInSignature.CreatedBy;
                                        userActivityEntity.ContractTitle = documentEntity.ContractTitle;
                                        new UserActivityManager().CreateUserActivity(documentInSignature.PartitionKey, userActivityEntity);
                                    }
                                }
                            }
                        }



                    }



                }
                // Acknowledges with Success for every handled or ignored status.
                return Json("Success", JsonRequestBehavior.AllowGet);
            }
            catch (Exception Ex)
            {
                new eContracts365ErrorLog().LogError(Ex, "DocumentsController : CallbackDocuSign", "", LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] {  });
                return Json(Ex.Message, JsonRequestBehavior.AllowGet);
            }
        }

        #endregion

        #region Add From Advanced DocuSign

        /// <summary>
        /// Return point after a document was sent through the advanced signing flow. The query key
        /// selects a staged AdvancedDocuSign record. For the Send event, the stored details are
        /// applied through updatedocusignentry and the staged record is deleted. The user is then
        /// redirected to the contract or document page.
        /// </summary>
        public ActionResult AdvancedDocusign()
        {
            string accountId = string.Empty;
            string eventName = string.Empty;
            string envelopeId = string.Empty;
            string contractId = string.Empty;
            string key = string.Empty;
            string isContract = string.Empty;
            try
            {
                envelopeId = Request.QueryString["envelopeId"];
                eventName = Request.QueryString["event"];
                key = Request.QueryString["key"];
                accountId = Request.QueryString["accountId"];

                // Without both accountId and key, the user is sent to the Documents page with
                // isContract set to contracts.
                if (!string.IsNullOrEmpty(accountId) && !string.IsNullOrEmpty(key))
                {
                    DocumentManager documentManager = new DocumentManager();

                    TableStorageHandler tableStorageHandler = new TableStorageHandler();
                    // If no staged record is returned for the key, reading its ContractID throws,
                    // and the catch returns the exception text as JSON instead of a redirect.
                    AdvancedDocuSign advanceDocuSign = documentManager.GetAdvanceDocuSignDetails(accountId, key);
                    contractId = advanceDocuSign.ContractID;
                    // The stored record's PartitionKey replaces the accountId from the query
                    // string; only an empty stored value falls back to the session's AccountID.
                    accountId = advanceDocuSign.PartitionKey;
                    isContract = Request.QueryString["isContract"];
                    if (string.IsNullOrEmpty(accountId))
                    {
                        if (Session["AccountID"] != null)
                        {
                            accountId = Convert.ToString(Session["AccountID"]);
                        }
                    }
                    // The update runs only for the Send event with an envelope, a contract and an
                    // account; any other event just redirects.
                    if (eventName == "Send" && !string.IsNullOrEmpty(envelopeId)
                        && !string.IsNullOrEmpty(contractId) && !string.IsNullOrEmpty(accountId))
                    {
                        string documentId = advanceDocuSign.DocumentID;
                        string autoUpdateStatus = advanceDocuSign.AutoUpdateStatus;
                        string userName = advanceDocuSign.UserName;
                        string externalSignee = advanceDocuSign.ExternalSignee;
                        string internalSignee = advanceDocuSign.InternalSignee;
                        string sendForSignatureTo = advanceDocuSign.SendForSignatureTo;
                        string documentURL = advanceDocuSign.DocumentURL;
                        string subject = advanceDocuSign.Subject;
                        string message = advanceDocuSign.Message;
                        string expDays = advanceDocuSign.ExpDays;
                        string signeeEmail = advanceDocuSign.SigneeEmail;
                        string cc = advanceDocuSign.CC;

                        updatedocusignentry(envelopeId, eventName, contractId, documentId, documentURL, accountId, autoUpdateStatus, userName, externalSignee, internalSignee, sendForSignatureTo, subject, message, expDays, signeeEmail, cc);
                        // Deleted after the update, so the staged details are applied once per
                        // key. updatedocusignentry logs its own errors and does not throw, so the
                        // deletion happens even if the update failed.
                        tableStorageHandler.Delete("AdvancedDocuSignDetails", advanceDocuSign, true);
                    }

                    // isContract Yes, or no value, leads to the contract details page; any other
                    // value leads to the Documents page carrying that value.
                    if (isContract == "Yes")
                    {
                        return RedirectToAction("ContractDetails", "Contracts", new { ContractID = contractId });
                    }
                    else if (string.IsNullOrEmpty(isContract))
                    {
                        return RedirectToAction("ContractDetails", "Contracts", new { ContractID = contractId });
                    }
                    return RedirectToAction("Documents", "Contracts", new { isContract = isContract });
                }
                else
                {
                    return RedirectToAction("Documents", "Contracts", new { isContract = "contracts" });
                }

            }
            catch (Exception Ex)
            {
                new eContracts365ErrorLog().LogError(Ex, "DocumentsController : AdvancedDocusign", "", LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] { envelopeId, eventName, contractId });
                return Json(Ex.Message, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Applies a completed send. For each document ID it updates the linked contract's signees,
        /// permissions and possibly status, marks the document as sent and finalized, and queues
        /// follow-up messages. It then creates the DocumentInSignature record keyed by envelopeId,
        /// which the callbacks later look up. Errors are logged and not rethrown.
        /// </summary>
        private void updatedocusignentry(string envelopeId, string eventstatus, string contractid, string documentid, string strDocumentURL, string tenantID, string AutoUpdateStatus, string strUserName
            , string strExternalSignee, string strInternalSignee, string docSendForSignatureTo, string strSubject, string strSigneeMsg, string strExpIn, string strSigneeEmail, string strCC)
        {
            try
            {
                int i = 0;
                DocumentEntity document = null;
                IContractsEntity originalContract = new IContractsEntity();
                DocumentManager documenttmanager = new DocumentManager();
                ContractManager cBussinesLogic = new ContractManager();
                string documentIDs = "";
                string ContractID = "";
                string[] documentIDList = documentid.Split(';');
                // Entries that are empty or only spaces are dropped; the others keep their own
                // spacing.
                documentIDList = documentIDList.Where(d => !string.IsNullOrEmpty(d.Trim())).ToArray();
                string[] signeeschanged = new string[] { };

                foreach (string docid in documentIDList)
                {
                    i++;
                    if (string.IsNullOrEmpty(documentIDs))
                    {
                        // Numbers each document by position, so d1;d2 becomes 1~d1;2~d2, the
                        // format the callback handlers split on the tilde.
                        documentIDs = i + "~" + docid;
                    }
                    else
                    {
                        documentIDs = documentIDs + ";" + i + "~" + docid;
                    }
                    document = documenttmanager.GetDocumentDetails(tenantID, docid);

                    // A ContractID longer than two characters counts as linked. The last linked
                    // document's contract ID is the one stored on the signature record.
                    if (!string.IsNullOrEmpty(document.ContractID) && document.ContractID.Length > 2)
                    {
                        ContractID = document.ContractID;

                        ContractsEntity contract = null;

                        contract = cBussinesLogic.GetContractDetails(tenantID, "", ContractID, "", "");
                        string contractstatus = contract.Status;
                        if (contract != null)
                        {
                            bool updatedOnChange = false;
                            string prevContractStatuus = contract.Status;

                            // An automatic status update requires both AutoUpdateStatus Yes and a
                            // primary document. The contract then moves to Awaiting Signatures and
                            // is finalized if it was not already.
                            if (AutoUpdateStatus == "Yes" && document.IsPrimary == "Yes")
                            {
                                // The Undo link in the alert passes the status from before the
                                // change.
                                contract.StatusChangedAlert = "The status of this contract was automatically updated to 'Awaiting Signatures'. [<span class='right-float'><a href='javascript:void(0)' onclick='UndoStatus(\"" + contract.Status + "\")'>Undo</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='ManageStatus()'>Manage Status</a></span>] [<span class='right-float'><a href='javascript:void(0)' onclick='CloseStatusChangedAlert()'>Close</a></span>]";
                                contract.Status = "Awaiting Signatures";
                                if (contract.IsFinalized != "Yes")
                                {
                                    contract.IsFinalized = "Yes";
                                    contract.FinalizedBy = strUserName;
                                    contract.FinalizedDate = System.DateTime.UtcNow;
                                    updatedOnChange = true;
                                }

                            }

                            // Merges the new external signees into the stored list. a; b plus b;c
                            // splits into a, b, b and c, and after trimming and Distinct it is
                            // stored as a; b; c. Distinct compares case-sensitively.
                            string[] externalSignees = (contract.ExternalSignees + ";" + strExternalSignee).Split(';');
                            externalSignees = externalSignees.Where(d => !string.IsNullOrEmpty(d.Trim())).Select(d => d.Trim()).Distinct().ToArray();
                            contract.ExternalSignees = String.Join("; ", externalSignees);


                            string[] signees = (contract.Signees + ";" + strInternalSignee).Split(';');
                            signees = signees.Where(d => !string.IsNullOrEmpty(d.Trim())).Select(d => d.Trim()).Distinct().ToArray();
                            contract.Signees = String.Join("; ", signees);

                            // With custom permissions, only the new internal signees get
                            // read-write access; without them, all contract signees are added.
                            // Both paths run only when internal signees were passed.
                            if (contract.CustomPermission != "No" && !String.IsNullOrEmpty(strInternalSignee))
                            {
                                string[] ReadWriteSignees = (contract.ReadWritePermissions + ";" + strInternalSignee).Split(';');
                                ReadWriteSignees = ReadWriteSignees.Where(d => !string.IsNullOrEmpty(d.Trim())).Select(d => d.Trim()).Distinct().ToArray();
                                contract.ReadWritePermissions = String.Join("; ", ReadWriteSignees);
                            }
                            else if (contract.CustomPermission == "No" && !String.IsNullOrEmpty(strInternalSignee))
                            {
                                string[] ReadWriteSignees = (contract.ReadWritePermissions + ";" + contract.Signees).Split(';');
                                ReadWriteSignees = ReadWriteSignees.Where(d => !string.IsNullOrEmpty(d.Trim())).Select(d => d.Trim()).Distinct().ToArray();
                                contract.ReadWritePermissions = String.Join("; ", ReadWriteSignees);
                            }

                            //updating Last Activity
                            contract.LastActivity = "Document Sent for Signatures.";
                            contract.LastActivityBy = strUserName;
                            contract.LastActivityOn = System.DateTime.Now;

                            // The contract is saved before any of the messages below are queued.
                            cBussinesLogic.UpdateContract(tenantID, ContractID, contract, true);

                            // New internal signees trigger a PermissionUpdated contract message.
                            if (!string.IsNullOrEmpty(strInternalSignee))
                            {
                                cBussinesLogic.AddContractMessage(tenantID, ContractID, "PermissionUpdated", contract.ModifiedBy);
                            }


                            // One follow-up per linked document: a StatusUpdated message when the
                            // status was changed automatically, otherwise a
                            // ContractLabelAutoUpdate message on the relationaldata queue, with an
                            // AlertUpdatedOnFinalized branch checked in between.
                            if (AutoUpdateStatus == "Yes" && document.IsPrimary == "Yes")
                            {
                                string DocumentEntityString = "";
                                DocumentEntityString += "<Message>";
                                DocumentEntityString += "<TenantID>" + tenantID + "</TenantID>";
                                DocumentEntityString += "<ContractID>" + ContractID + "</ContractID>";
                                DocumentEntityString += "<PrevStatus>" + prevContractStatuus + "</PrevStatus>";
                                DocumentEntityString += "<CurStatus>Awaiting Signatures</CurStatus>";
                                DocumentEntityString += "<Contract>StatusUpdated</Contract>";
                                DocumentEntityString += "</Message>";
                                cBussinesLogic.AddContractMessage(DocumentEntityString);
                            }
                            else if (updatedOnChange)
                            {
                                string DocumentEntityString = "";
                                DocumentEntityString += "<Message>";
                                DocumentEntityString += "<TenantID>" + tenantID + "</TenantID>";
                                DocumentEntityString += "<ContractID>" + ContractID + "</ContractID>";
                                DocumentEntityString += "<Contract>AlertUpdatedOnFinalized</Contract>";
                                DocumentEntityString += "</Message>";
                                cBussinesLogic.AddContractMessage(DocumentEntityString);
                            }
                            else
                            {
                                string DocumentEntityString = "";
                                DocumentEntityString += "<Message>";
                                DocumentEntityString += "<TenantID>" + tenantID + "</TenantID>";
                                DocumentEntityString += "<ContractID>" + ContractID + "</ContractID>";
                                DocumentEntityString += "<RelationalData>ContractLabelAutoUpdate</RelationalData>";
                                DocumentEntityString += "</Message>";
                                QueueStorageHandler qHandlerRelational = new QueueStorageHandler("relationaldata");
                                qHandlerRelational.InsertMessage(DocumentEntityString);
                            }

                        }
                    }
                    // Runs for every document, with or without a contract.
                    document.SentForSign = docSendForSignatureTo;

                    // Same merge as for the contract lists, combining the document's signees with
                    // both new lists.
                    string[] DocSignee = (document.Signee + ";" + strExternalSignee + ";" + strInternalSignee).Split(';');
                    DocSignee = DocSignee.Where(d => !string.IsNullOrEmpty(d.Trim())).Select(d => d.Trim()).Distinct().ToArray();
                    document.Signee = String.Join("; ", DocSignee);
                    string orgDocStatus = string.Empty;
                    bool updatedOnChangeDoc = false;
                    // The current status is saved before it may change; the decline and void
                    // handlers restore it from PreviousStatus.
                    document.PreviousStatus = document.DocumentStatus;
                    // Compared case-insensitively here, while the contract block above requires
                    // exactly Yes.
                    if (AutoUpdateStatus.ToLower() == "yes")
                    {
                        orgDocStatus = document.DocumentStatus;
                        document.DocumentStatus = "Awaiting Signatures";
                        updatedOnChangeDoc = true;
                    }
                    if (document.IsFinalized != "Yes")
                    {
                        document.IsFinalized = "Yes";
                        document.FinalizedDate = DateTime.UtcNow;
                        document.FinalizedBy = strUserName;
                    }

                    documenttmanager.UpdateDocument(tenantID, docid, document);

                    // A DocumentStatusUpdated message goes out only when the status actually
                    // changed.
                    if (updatedOnChangeDoc && orgDocStatus != document.DocumentStatus)
                    {
                        ContractManager cm = new ContractManager();
                        string DocumentEntityString = "";
                        DocumentEntityString += "<Message>";
                        DocumentEntityString += "<TenantID>" + tenantID + "</TenantID>";
                        DocumentEntityString += "<DocumentURL>" + document.DocumentUrl + "</DocumentURL>";
                        DocumentEntityString += "<DocumentID>" + document.RowKey + "</DocumentID>";
                        DocumentEntityString += "<ContractID>" + document.ContractID + "</ContractID>";
                        DocumentEntityString += "<PrevStatus>" + orgDocStatus + "</PrevStatus>";
                        DocumentEntityString += "<CurStatus>" + document.DocumentStatus + "</CurStatus>";
                        DocumentEntityString += "<Contract>DocumentStatusUpdated</Contract>";
                        DocumentEntityString += "</Message>";
                        cm.AddContractMessage(DocumentEntityString);
                    }

                    // Every document gets an UpdateMetadataInO365 job on the documentautomation
                    // queue.
                    string QueueText = "";
                    QueueText += "<Message>";
                    QueueText += "<TenantID>" + tenantID + "</TenantID>";
                    QueueText += "<DocumentID>" + docid + "</DocumentID>";
                    QueueText += "<Document>UpdateMetadataInO365</Document>";
                    QueueText += "</Message>";
                    QueueStorageHandler qHandlerDocAuto = new QueueStorageHandler("documentautomation");
                    qHandlerDocAuto.InsertMessage(QueueText);
                }


                // Participants are the trimmed, distinct union of both signee lists.
                string[] Participants = (strExternalSignee + ";" + strInternalSignee).Trim().Split(';');
                Participants = Participants.Where(d => !string.IsNullOrEmpty(d.Trim())).ToArray();
                Participants = Participants.Select(d => d.Trim()).Distinct().ToArray();
                DocumentInSignature DocInSign = new DocumentInSignature();
                DocInSign.PartitionKey = tenantID;
                // RowKey is the envelope ID, which is how the callback handlers find this record.
                DocInSign.RowKey = envelopeId;
                // DocumentID stores the numbered list, for example 1~d1;2~d2.
                DocInSign.DocumentID = documentIDs;
                DocInSign.ContractID = ContractID;
                DocInSign.DocumentURL = strDocumentURL;
                DocInSign.Subject = strSubject;
                DocInSign.Message = strSigneeMsg;
                DocInSign.Signees = strSigneeEmail;
                DocInSign.CC = strCC;
                DocInSign.ExpIn = strExpIn;
                DocInSign.Status = "In Progress";
                DocInSign.AutoUpdateStatus = AutoUpdateStatus;
                DocInSign.CreatedBy = strUserName;
                DocInSign.Created = DateTime.UtcNow;
                DocInSign.ModifiedBy = strUserName;
                DocInSign.Modified = DateTime.UtcNow;
                DocInSign.Participants = String.Join("; ", Participants);
                documenttmanager.AddDocumentSendForSignature(tenantID, DocInSign);

                string DocumentEntityString1 = string.Empty;
                DocumentEntityString1 += "<Message>";
                DocumentEntityString1 += "<TenantID>" + DocInSign.PartitionKey + "</TenantID>";
                DocumentEntityString1 += "<ItemTitle>" + DocInSign.Message + "</ItemTitle>";
                DocumentEntityString1 += "<ItemID>" + DocInSign.RowKey + "</ItemID>";
                DocumentEntityString1 += "<ParentItemID>" + DocInSign.RowKey + "</ParentItemID>";
                DocumentEntityString1 += "<ParentItemName>" + DocInSign.Message + "</ParentItemName>";
                DocumentEntityString1 += "<ContractID>" + DocInSign.ContractID + "</ContractID>";
                DocumentEntityString1 += "<Action>DocumentSignature</Action>";
                DocumentEntityString1 += "<User>" + strUserName + "</User>";
                DocumentEntityString1 += "<ItemStatus>" + DocInSign.Status + "</ItemStatus>";
                // DateTime.Now is formatted with the server's current culture.
                DocumentEntityString1 += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                DocumentEntityString1 += "<ItemCategory>DocumentSignature</ItemCategory>";
                DocumentEntityString1 += "<isUpdate>" + false.ToString() + "</isUpdate>";
                DocumentEntityString1 += "<Contract>ContractActivity</Contract>";
                DocumentEntityString1 += "</Message>";
                QueueStorageHandler qHandler = new QueueStorageHandler("contracts");
                qHandler.InsertMessage(DocumentEntityString1);
                // Only the last document in the list gets a signature activity entry.
                if (document != null)
                {
                    //Signature Activity
                    string docName = "'" + document.DocumentName + "'";
                    UserActivityEntity userActivityEntity = new UserActivityEntity();
                    userActivityEntity.ActionType = "Others";

                    if (docSendForSignatureTo != "")
                    {
                        userActivityEntity.Activity = "Sent for Signature: " + docName + " Sent To: " + docSendForSignatureTo;
                    }
                    else
                    {
                        userActivityEntity.Activity = "Sent for Signature: " + docName;
                    }
                    userActivityEntity.Object = "Document";
                    userActivityEntity.ObjectID = document.RowKey;
                    if (!string.IsNullOrEmpty(document.ContractID) && document.ContractID.Length > 2)
                    {
                        userActivityEntity.ParentObject = "Contract";
                        userActivityEntity.ParentObjectID = document.ContractID;
                    }
                    else
                    {
                        userActivityEntity.ParentObject = "";
                        userActivityEntity.ParentObjectID = "";
                    }
                    userActivityEntity.UserID = strUserName;
                    userActivityEntity.ContractTitle = document.ContractTitle;
                    new UserActivityManager().CreateUserActivity(tenantID, userActivityEntity);
                }

            }
            catch (Exception Ex)
            {
                // Errors are only logged, so the caller continues as if the update had succeeded.
                new eContracts365ErrorLog().LogError(Ex, "DocumentsController : updatedocusignentry", tenantID, LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] { });
            }
        }


        #endregion

        #region Document Sign

        /// <summary>
        /// Returns signature details only when the configured Provider is Right Signature and an In
        /// Progress signature record exists for the document. The Echo Sign provider, any other
        /// provider, or a missing record all give Not Found.
        /// </summary>
        [HttpGet]
        public ActionResult GetSignatureDocumentDetail(string accountid, string documentid)
        {

            try
            {
                DocumentManager documentmanager = new DocumentManager();
                LookupValuesManager dbLookup = new LookupValuesManager();
                string UserName = string.Empty;
                string Password = string.Empty;
                // Same feature configuration parsing as the callbacks: ampersands are escaped,
                // then the first row of the first table is read.
                StringReader srConfig = new StringReader(dbLookup.GetFeaturesByRowKey(accountid, "1").Configuration.Replace("&", "&amp;"));
                DataSet dsConfig = new DataSet();
                dsConfig.ReadXml(srConfig);
                DataRow rowConfig = dsConfig.Tables[0].Rows[0];
                if (Convert.ToString(rowConfig["Provider"]) == "Echo Sign")
                {
                    return Json("Not Found", JsonRequestBehavior.AllowGet);
                }
                else if (Convert.ToString(rowConfig["Provider"]) == "Right Signature")
                {
                    IEnumerable<DocumentInSignature> documentInSignatures = documentmanager.GetDocumentSendForSignature(accountid, documentid, "", "In Progress");
                    if (documentInSignatures.Count() > 0)
                    {
                        DocumentInSignature documentInSignature = documentInSignatures.FirstOrDefault();
                        // The API key comes from the Key column of the same configuration row.
                        RightSignatureAPI rsign = new RightSignatureAPI(Convert.ToString(rowConfig["Key"]));
                        XDocument document = rsign.GetDocumentDetails(documentInSignature.RowKey);

                        return Json(document, JsonRequestBehavior.AllowGet);
                    }
                }
                return Json("Not Found", JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "DocumentsController : GetSignatureDocumentDetail", accountid, LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] { documentid });
                return Json(ex.Message, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Builds the account's business areas into one tree for the view. Each area is added to
        /// its parent's ChildrenData, and the root is the area whose ParentBusinessAreaID equals
        /// its own RowKey. Runs only when the session holds an AccountID.
        /// </summary>
        private void GetBusinessAreas()
        {
            if (Session["AccountID"] != null)
            {
                string TenantID = Convert.ToString(Session["AccountID"]);
                string BAData = "";
                // Keyed by RowKey; duplicate RowKeys make ToDictionary throw.
                Dictionary<string, BusinessAreasEntity> mapped = new General.General().GetBusinessAreas(TenantID).ToDictionary(loc => loc.RowKey);

                foreach (var location in mapped.Values)
                {
                    if (location.ParentBusinessAreaID != location.RowKey)
                    {
                        try
                        {
                            // A parent ID that is not in the dictionary throws
                            // KeyNotFoundException, which the empty catch ignores, so such areas
                            // are left out of the tree.
                            mapped[location.ParentBusinessAreaID].ChildrenData.Add(location);
                        }
                        catch
                        {
                        }
                    }
                }
                // First throws when no area is its own parent; with several roots, only the first
                // is used.
                var topLocations = mapped.Values.First(loc => loc.ParentBusinessAreaID == loc.RowKey);

                JsonSerializerSettings settings = new JsonSerializerSettings()
                {
                    ContractResolver = new CamelCasePropertyNamesContractResolver(),
                    Formatting = Newtonsoft.Json.Formatting.Indented
                };
                BAData = JsonConvert.SerializeObject(topLocations, settings);
                // Removes empty child arrays from the indented camel-case JSON, but only where the
                // text matches exactly, including the space after the colon and the trailing
                // comma.
                BAData = BAData.Replace("\"childrenData\": [],", "");

                // The view reads the tree from ViewBag.Source.
                ViewBag.Source = BAData;
            }
        }
        #endregion

        #region Collaboration

        [HttpGet]
        public ActionResult GetDocumentCollaborationUsers(string accountid, string collaborationid)
        {
            IEnumerable<DocumentCollaborationUser> documentCollaborationUserEntities = null;
            try
            {
                DocumentManager documentManager = new DocumentManager();
                documentCollaborationUserEntities = documentManager.GetDocumentCollaborationUsers(accountid, collaborationid);

                if (documentCollaborationUserEntities == null)
                {
                    return Json("No document found", JsonRequestBehavior.AllowGet);
                }
            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "DocumentsController : GetDocumentCollaborationUsers", accountid, LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] { collaborationid });
                return Json(ex.Message, JsonRequestBehavior.AllowGet);
            }
            return Json(documentCollaborationUserEntities, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Applies one collaborator action. In Progress or Editing sets the collaborator's status;
        /// InitApprove or InitReject records the initiator's decision on the uploaded version.
        /// Loggedin only skips the comment, while every other value, unknown ones included, still
        /// posts one. InitApprove copies the accepted version into Office 365 and reports the new
        /// version number; InitReject sends a rejection e-mail.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult PutDocumentAction(string accountid, string username, string code, string documentaction)
        {
            bool result = false, changeURL = false;
            string returnMessage = "";
            try
            {
                var request = HttpContext.Request;
                string CommentData = "";
                // comment and disclose are optional form fields; the comment text is used for In
                // Progress and InitReject.
                if (request.Form.AllKeys.Contains("comment"))
                {
                    CommentData = Convert.ToString(request.Form.GetValues("comment")[0]);
                }

                string DiscloseData = "";
                if (request.Form.AllKeys.Contains("disclose"))
                {
                    DiscloseData = Convert.ToString(request.Form.GetValues("disclose")[0]);
                }
                DocumentManager documentManager = new DocumentManager();
                DocumentCollaborationUser documentUser = null;
                DocumentCollaboration documentCollaboration = null;
                documentUser = documentManager.GetDocumentCollaborationUser(accountid, username, code);

                if (documentUser != null)
                {
                    documentCollaboration = documentManager.GetDocumentCollaborationDetail(accountid, documentUser.DocumentCollaborationID);
                    if (documentaction == "In Progress" || documentaction == "Editing")
                    {
                        documentUser.Status = documentaction;
                        // Starting a new round of editing clears any earlier approval.
                        if (documentaction == "In Progress")
                        {
                            documentUser.Approved = "";
                        }
                    }
                    if (documentaction == "InitReject" || documentaction == "InitApprove")
                    {
                        if (documentaction == "InitApprove")
                        {
                            documentUser.Approved = "Yes";
                            documentUser.ReadyToShare = "Yes";
                            // An accepted upload with a different name renames the collaboration's
                            // document to the uploaded name.
                            if (documentUser.UploadedDocumentName.Trim() != documentCollaboration.DocumentName.Trim())
                            {
                                documentCollaboration.DocumentName = documentUser.UploadedDocumentName;
                            }
                        }
                        else
                        {
                            // Rejection moves the current upload's URL and name into the Rejected
                            // fields and clears the current ones.
                            documentUser.Approved = "No";
                            documentUser.RejectedDocumentURL = documentUser.DocumentURL;
                            documentUser.RejectedDocumentName = documentUser.UploadedDocumentName;
                            documentUser.DocumentURL = "";
                            documentUser.UploadedDocumentName = "";
                        }
                    }
                    // Only these four actions save the collaborator record.
                    if (documentaction == "In Progress" || documentaction == "Editing" || documentaction == "InitReject" || documentaction == "InitApprove")
                    {
                        documentManager.CompleteDocumentCollaborationUser(accountid, documentUser);
                    }
                    if (changeURL)
                    {
                        documentCollaboration.DocumentURL = documentUser.DocumentURL;
                        documentManager.UpdateDocumentCollaboration(accountid, documentCollaboration);
                    }
                    else if (documentUser.Approved == "Yes" && documentUser.ReadyToShare == "Yes")
                    {
                        // Whenever the collaborator is approved and ready to share, the
                        // collaboration is marked ready as well, even for actions that did not
                        // change the approval.
                        documentCollaboration.ReadyToShare = "Yes";
                        documentManager.UpdateDocumentCollaboration(accountid, documentCollaboration);
                    }

                    // DocEntity feeds the activity fields below and, on InitApprove, is renamed
                    // and replaced in Office 365.
                    DocumentEntity DocEntity = documentManager.GetDocumentDetails(accountid, documentCollaboration.DocumentID);
                    UserActivityEntity userActivityEntity = new UserActivityEntity();
                    DocumentCollaborationComment documentCollaborationCommentEntity = new DocumentCollaborationComment();
                    oAuthManager.oAuthManager oauthManager = new oAuthManager.oAuthManager("");
                    userActivityEntity.ActionType = "Others";
                    if (documentaction == "In Progress")
                    {
                        userActivityEntity.Activity = "New version uploaded after editing.";
                        documentCollaborationCommentEntity.Comment = "New version uploaded by: " + documentUser.SendTo + "<br/> Comment: " + CommentData;
                        documentCollaborationCommentEntity.PostBy = documentUser.SendTo;
                    }
                    else if (documentaction == "Editing")
                    {
                        userActivityEntity.Activity = "Shared Document Downloaded for Editing.";
                        documentCollaborationCommentEntity.Comment = "Document downloaded for editing by: " + documentUser.SendTo;
                        documentCollaborationCommentEntity.PostBy = documentUser.SendTo;
                    }
                    else if (documentaction == "InitApprove")
                    {
                        userActivityEntity.Activity = "Shared Document Accepted by Initiator.";
                        documentCollaborationCommentEntity.Comment = "Document changes accepted by: " + documentCollaboration.CreatedBy;
                        documentCollaborationCommentEntity.PostBy = documentCollaboration.CreatedBy;
                    }
                    else if (documentaction == "InitReject")
                    {
                        userActivityEntity.Activity = "Shared Document Rejected by Initiator.";
                        documentCollaborationCommentEntity.Comment = "Document changes rejected by: " + documentCollaboration.CreatedBy + "<br/> Comment: " + CommentData;
                        documentCollaborationCommentEntity.PostBy = documentCollaboration.CreatedBy;
                    }

                    userActivityEntity.Object = "Document";
                    userActivityEntity.ObjectID = DocEntity.RowKey;
                    userActivityEntity.ParentObject = "";
                    userActivityEntity.ParentObjectID = "";
                    userActivityEntity.UserID = "Auto";
                    userActivityEntity.ContractTitle = DocEntity.ContractTitle;
                    documentCollaborationCommentEntity.DocumentCollaborationID = documentCollaboration.RowKey;


                    // Loggedin is the only action that posts no comment.
                    if (documentaction != "Loggedin")
                    {
                        documentManager.CreateDocumentCollaborationComment(accountid, documentCollaborationCommentEntity);
                    }

                    if (documentaction == "InitApprove")
                    {

                        string prevDocumentURL = DocEntity.DocumentUrl;
                        BlobStorageHandler blob = new BlobStorageHandler();
                        // Opens the accepted version from the blob URL that
                        // UploadNewVersionDocument stored on the collaborator record.
                        Stream myFileStream = blob.GetDocumentFromPath(documentUser.DocumentURL);
                        // The extension is the text after the last dot of the whole URL.
                        string DownloadedFileExtension = documentUser.DocumentURL.Split('.').LastOrDefault();
                        string DownloadedFileName = documentUser.DocumentURL.Split('/').LastOrDefault();
                        // Strips the _NV stamp and then the account, document and collaborator
                        // tokens, so Lease_A_D_U_NV plus a stamp and .docx becomes Lease.docx.
                        if (DownloadedFileName.Contains("_NV"))
                        {
                            DownloadedFileName = DownloadedFileName.Remove(DownloadedFileName.LastIndexOf("_NV")) + "." + DownloadedFileExtension;
                        }

                        string deleteString = "_" + DocEntity.PartitionKey;
                        string deleteDocIDstring = "_" + DocEntity.RowKey;
                        string deleteUserIDString = "_" + documentUser.RowKey;
                        DownloadedFileName = System.Text.RegularExpressions.Regex.Replace(DownloadedFileName, deleteString, "");
                        DownloadedFileName = System.Text.RegularExpressions.Regex.Replace(DownloadedFileName, deleteDocIDstring, "");
                        DownloadedFileName = System.Text.RegularExpressions.Regex.Replace(DownloadedFileName, deleteUserIDString, "");




                        DocEntity.DocumentName = DownloadedFileName;


                        // Replaces the last URL segment with the new name; String.Replace changes
                        // every occurrence of that segment's text in the URL.
                        DocEntity.DocumentUrl = DocEntity.DocumentUrl.Replace(DocEntity.DocumentUrl.Split('/').LastOrDefault(), DocEntity.DocumentName);

                        DocEntity.EditedOnline = "Yes";
                        // Replaces the document at the previous URL with the accepted content
                        // under the new name, passing an empty folder path where
                        // ShareDocumentCompleteByUser passes one.
                        oauthManager.ReplaceDocumentInO365(accountid, prevDocumentURL, "", DocEntity.DocumentUrl, DocEntity.DocumentName, myFileStream, documentCollaboration.CreatedBy);

                        
                        // Failures in the metadata and version lookups are logged but do not fail
                        // the action; returnMessage then stays empty.
                        try
                        {
                            if (!string.IsNullOrEmpty(DocEntity.DocumentUrl) && DocEntity != null)
                            {
                                oauthManager.UpdateDocumentMeta(accountid, DocEntity.DocumentUrl, DocEntity);
                            }


                            IEnumerable<DocumentVersions> lstversion = null;


                            lstversion = oauthManager.GetDocumentVersion(accountid, DocEntity.DocumentUrl).ToArray();
                            if (lstversion!=null)
                            {
                                string[] version = lstversion.Select(DV => DV.VersionNo).ToArray();
                                // After reversing, version[0] is the last entry GetDocumentVersion
                                // returned. An empty list makes version[0] throw into the catch
                                // below.
                                Array.Reverse(version);
                                version = version.Take(2).ToArray();
                                returnMessage = "Changes to <span style=\"font-weight:700\">" + DocEntity.DocumentName + "</span> have been accepted, and it has now been " +
                            "updated to version <span style=\"font-weight:700\"> "+ version[0] + "</span>.";
                                
                            }
                        }

                        catch (Exception ex)
                        {
                            new eContracts365ErrorLog().LogError(ex, "DocumentsController : PutDocumentAction", accountid, LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] { username, code });
                        }

                        // The acceptance e-mail is sent after the Office 365 replacement, with the
                        // disclose value from the form.
                        documentManager.AcceptDocumentEmail(accountid, documentCollaboration, DiscloseData, documentUser.RowKey);


                    }


                    if (documentaction == "InitReject")
                    {
                        string IsDisclosed = "";
                        // Disclose is passed as the text Yes or No.
                        IsDisclosed = !documentCollaboration.Disclose == true ? "No" : "Yes";
                        documentManager.RejectionDocumentEmail(accountid, documentCollaboration, IsDisclosed, documentUser.EmailID, documentUser.Code, CommentData);
                    }

                }
                // Reached even when no collaborator matched, so an unknown user name or code still
                // reports success.
                result = true;

            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "DocumentsController : PutDocumentAction", accountid, LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] { username, code });
                // A version message built before the failure is returned in place of the exception
                // text.
                return Json(new { succeedFlag = false, Message = returnMessage != "" ? returnMessage : ex.Message }, JsonRequestBehavior.AllowGet);
            }

            if (result)
            {
                return Json(new { succeedFlag = true, Message = returnMessage != "" ? returnMessage : "Action successful" }, JsonRequestBehavior.AllowGet);
            }
            else
            {
                return Json(new { succeedFlag = false, Message = returnMessage != "" ? returnMessage : "Action failed" }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Prepares the next sharing round. When both the collaboration and the collaborator hold a
        /// blob URL, the collaboration's blob is replaced by a fresh copy of the document and the
        /// collaborator's upload is deleted. Then the readiness, approval and upload fields are
        /// reset and the acceptance e-mail is sent.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult PutDocumentActionShare(string accountid, string username, string code)
        {
            bool result = false;
            string returnMessage = "";
            try
            {
                var request = HttpContext.Request;
                string CommentData = "";
                if (request.Form.AllKeys.Contains("comment"))
                {
                    CommentData = Convert.ToString(request.Form.GetValues("comment")[0]);
                }

                string DiscloseData = "";
                if (request.Form.AllKeys.Contains("disclose"))
                {
                    DiscloseData = Convert.ToString(request.Form.GetValues("disclose")[0]);
                }
                DocumentManager documentManager = new DocumentManager();
                DocumentCollaborationUser documentUser = null;
                DocumentCollaboration documentCollaboration = null;
                documentUser = documentManager.GetDocumentCollaborationUser(accountid, username, code);

                if (documentUser != null)
                {
                    documentCollaboration = documentManager.GetDocumentCollaborationDetail(accountid, documentUser.DocumentCollaborationID);
                    if (!string.IsNullOrEmpty(documentCollaboration.DocumentURL) && !string.IsNullOrEmpty(documentUser.DocumentURL))
                    {
                        BlobStorageHandler blob = new BlobStorageHandler();
                        // The old collaboration blob is deleted before the fresh copy is
                        // requested.
                        blob.DeleteFile(documentCollaboration.DocumentURL);
                        // SaveDocumentInBlobForCollaboration returns the new blob location. Only a
                        // non-empty location replaces the URL and removes the collaborator's
                        // upload.
                        string strDocLocation = documentManager.SaveDocumentInBlobForCollaboration(accountid, documentCollaboration.DocumentID);
                        if (!string.IsNullOrEmpty(strDocLocation))
                        {
                            documentCollaboration.DocumentURL = strDocLocation;
                            blob.DeleteFile(documentUser.DocumentURL);
                        }

                    }





                    // Resets both records, so the collaboration is no longer ready to share and
                    // the collaborator has no pending upload or decision.
                    documentCollaboration.ReadyToShare = "No";
                    documentUser.ReadyToShare = "No";
                    documentUser.DocumentURL = "";
                    documentUser.UploadedDocumentName = "";
                    documentUser.Approved = "";
                    documentUser.ReplaceUser = "";
                    documentManager.UpdateDocumentCollaboration(accountid, documentCollaboration);
                    documentManager.CompleteDocumentCollaborationUser(accountid, documentUser);

                    documentManager.AcceptedShareDocumentEmail(accountid, documentCollaboration, DiscloseData, documentUser.RowKey);


                }
                // Also reached when no collaborator matched.
                result = true;

            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "DocumentsController : PutDocumentActionShare", accountid, LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] { username, code });
                return Json(new { succeedFlag = false, Message = returnMessage != "" ? returnMessage : ex.Message }, JsonRequestBehavior.AllowGet);
            }

            if (result)
            {
                return Json(new { succeedFlag = true, Message = returnMessage != "" ? returnMessage : "Action successful" }, JsonRequestBehavior.AllowGet);
            }
            else
            {
                return Json(new { succeedFlag = false, Message = returnMessage != "" ? returnMessage : "Action failed" }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Updates the collaborator's free-text status in UserDescription and e-mails the change
        /// with the old value first; an empty old value is reported as NA. An unknown user name or
        /// code returns Action failed.
        /// </summary>
        [HttpPut]
        [AntiForgeryToken]
        public ActionResult PutUserStatus(string accountid, string username, string code, string userstatus)
        {
            bool result = false;
            try
            {

                DocumentManager documentManager = new DocumentManager();
                DocumentCollaborationUser documentUser = null;
                documentUser = documentManager.GetDocumentCollaborationUser(accountid, username, code);

                if (documentUser != null)
                {
                    string oldUserstatus = (documentUser.UserDescription != null && documentUser.UserDescription != "") ? documentUser.UserDescription : "NA";
                    documentUser.UserDescription = userstatus;
                    documentManager.CompleteDocumentCollaborationUser(accountid, documentUser);
                    DocumentCollaboration documentCollaboration = null;
                    documentCollaboration = documentManager.GetDocumentCollaborationDetail(accountid, documentUser.DocumentCollaborationID);
                    if (documentCollaboration != null)
                    {
                        documentManager.StatusUpdateEmail(accountid, documentCollaboration, documentUser.SendTo, oldUserstatus, userstatus);

                    }
                    result = true;

                }
            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "DocumentsController : PutUserStatus", accountid, LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] { username, code });
                return Json(ex.Message, JsonRequestBehavior.DenyGet);
            }

            if (result)
            {
                return Json("Action successful", JsonRequestBehavior.AllowGet);
            }
            else
            {
                return Json("Action failed", JsonRequestBehavior.DenyGet);
            }
        }

        /// <summary>
        /// Decodes the posted bytes as UTF-8 and replaces every line feed with a fixed marker
        /// string before returning the text as JSON. Carriage returns are kept, so CR LF becomes CR
        /// followed by the marker. A null array makes GetString throw, and the exception text is
        /// returned.
        /// </summary>
        [HttpPost]
        [AntiForgeryToken]
        public ActionResult PostByteArrayToString(byte[] byteArray)
        {
            string content = "";
            try
            {
                content = Encoding.UTF8.GetString(byteArray);
                string patternNewLine = "\n";
                content = Regex.Replace(content, patternNewLine, "Z25lSorv");

            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "DocumentsController : PostByteArrayToString", "", LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] { "" });
                return Json(ex.Message, JsonRequestBehavior.DenyGet);
            }

            return Json(content, JsonRequestBehavior.AllowGet);
        }

        #endregion

        #region Miscellaneous
        /// <summary>
        /// Adds a recipient who took over signing to the contract and to the signature record. A
        /// user of the account, found by e-mail, is added by user name to contract.Signees and by
        /// e-mail to the record. Anyone else is added to ExternalSignees as name followed by the
        /// e-mail in brackets. Both records are then saved, and errors are logged without being
        /// rethrown.
        /// </summary>
        private void AddNewSigneeInContract(DocumentInSignature DocInSign, string newsignee, string newsigneeName)
        {
            AccountManager.AccountManager accountmanager = new AccountManager.AccountManager();
            ContractManager contractmanager = new ContractManager();
            DocumentManager documentManager = new DocumentManager();
            try
            {

                ContractsEntity contract = contractmanager.GetContractDetails(DocInSign.PartitionKey, "", DocInSign.ContractID, "", "");
                UsersEntity user = accountmanager.GetUserDetails(DocInSign.PartitionKey, "", newsignee, "");
                if (user != null)
                {
                    // Contains is a substring test, so a user name that appears inside a longer
                    // listed name counts as present. A null Signees list throws into the catch.
                    if (!contract.Signees.Contains(user.UserName))
                    {
                        if (contract.Signees == "" || contract.Signees == null)
                        {
                            contract.Signees = user.UserName;
                        }
                        else
                        {
                            contract.Signees = contract.Signees + "; " + user.UserName;
                        }
                    }
                    if (!DocInSign.Signees.Contains(newsignee))
                    {
                        if (DocInSign.Signees == "" || DocInSign.Signees == null)
                        {
                            DocInSign.Signees = newsignee;
                        }
                        else
                        {
                            DocInSign.Signees = DocInSign.Signees + ";" + newsignee;
                        }
                        // Participants is extended with '; ', while Signees uses ';' without a
                        // space.
                        DocInSign.Participants = DocInSign.Participants + "; " + user.UserName;
                    }
                }
                else
                {
                    // External signees are checked by e-mail and stored with the name in front.
                    if (!contract.ExternalSignees.Contains(newsignee))
                    {
                        if (contract.ExternalSignees == "" || contract.ExternalSignees == null)
                        {
                            contract.ExternalSignees = newsigneeName + " (" + newsignee + ")";
                        }
                        else
                        {
                            contract.ExternalSignees = contract.ExternalSignees + "; " + newsigneeName + " (" + newsignee + ")"; ;
                        }
                    }
                    // For an external signee, the presence check runs on Participants rather than
                    // on Signees.
                    if (!DocInSign.Participants.Contains(newsignee))
                    {
                        if (DocInSign.Signees == "" || DocInSign.Signees == null)
                        {
                            DocInSign.Signees = newsignee;
                        }
                        else
                        {
                            DocInSign.Signees = DocInSign.Signees + ";" + newsignee;
                        }
                        DocInSign.Participants = DocInSign.Participants + "; " + newsigneeName + " (" + newsignee + ")";
                    }
                }
                // Both records are saved even when nothing was added.
                contractmanager.UpdateContract(DocInSign.PartitionKey, DocInSign.ContractID, contract, true);

                documentManager.UpdateDocumentSendForSignature(DocInSign.PartitionKey, DocInSign);

            }
            catch (Exception ex)
            {
                new eContracts365ErrorLog().LogError(ex, "DocumentsController : AddNewSigneeInContract", "", LogPriority.High.ToString(), ModuleType.Documents.ToString(), LogType.Code.ToString(), new string[] { "" });
            }



        }

        #endregion
    }
}
