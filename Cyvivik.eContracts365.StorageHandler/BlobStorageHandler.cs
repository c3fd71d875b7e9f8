/*
 * Wraps Azure Blob Storage for reading, writing, listing and deleting files, using an account
 * connection string built once from settings looked up first in cloud configuration and then in
 * web.config app settings. Most public methods take a "container/blob" path, split it on '/', get
 * a container reference (creating the container when missing) and then act on one block blob.
 * Uploads either send a whole stream or file in one call, or cut the bytes into 2,000,000-byte
 * blocks that are staged and then committed as a list. The public methods mostly catch their own
 * errors: storage errors go to the shared error log object and other errors to Trace, and callers
 * get null, an empty string or nothing in place of an exception.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
namespace Cyvivik.eContracts365.StorageHandler
{
    public class BlobStorageHandler
    {
        /// <summary>
        /// Shared by every public method for logging StorageException; the catch blocks rebuild it
        /// if it has become null before logging.
        /// </summary>
        eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
        /// <summary>
        /// Block size in bytes used by GetFileBlocks; every block but the last is exactly this
        /// long, so a 5,000,000-byte file becomes blocks of 2,000,000, 2,000,000 and 1,000,000
        /// bytes.
        /// </summary>
        const int MaxBlockSize = 2000000;
        #region Get Settings
        /// <summary>
        /// Account name for the connection string: the cloud configuration setting wins when
        /// non-empty, otherwise the web.config appSetting of the same key, otherwise null.
        /// </summary>
        private static string StorageName
        {
            get
            {
                if (!String.IsNullOrEmpty(CloudConfigurationManager.GetSetting("StorageName")))
                    return CloudConfigurationManager.GetSetting("StorageName");
                else if (!String.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("StorageName"))))
                    return Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("StorageName"));
                else
                    return null;
            }
        }
        /// <summary>
        /// Same lookup order as StorageName, for the account key.
        /// </summary>
        private static string StorageKey
        {
            get
            {
                if (!String.IsNullOrEmpty(CloudConfigurationManager.GetSetting("StorageKey")))
                    return CloudConfigurationManager.GetSetting("StorageKey");
                else if (!String.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("StorageKey"))))
                    return Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("StorageKey"));
                else
                    return null;
            }
        }
        /// <summary>
        /// Same lookup order as StorageName, for the endpoint suffix.
        /// </summary>
        private static string StorageDomain
        {
            get
            {
                if (!String.IsNullOrEmpty(CloudConfigurationManager.GetSetting("StorageDomain")))
                    return CloudConfigurationManager.GetSetting("StorageDomain");
                else if (!String.IsNullOrEmpty(Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("StorageDomain"))))
                    return Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("StorageDomain"));
                else
                    return null;
            }
        }
        /// <summary>
        /// Built once, when the class's static fields are initialised, so settings changed
        /// afterwards are not reflected in this value. A null setting is formatted as an empty
        /// string, leaving for example "AccountName=;" in the text.
        /// </summary>
        static string strConn = String.Format("DefaultEndpointsProtocol=https;AccountName={0};AccountKey={1};EndpointSuffix={2}", StorageName, StorageKey, StorageDomain);
        /// <summary>
        /// Parses strConn on every access, so each call gets a fresh account object; Parse throws
        /// on a malformed string, and the callers' catch blocks then handle that.
        /// </summary>
        private static CloudStorageAccount CloudStorageAccount
        {
            get
            {
                if (strConn != null)
                    return CloudStorageAccount.Parse(strConn);
                else
                    return null;
            }
        }
        /// <summary>
        /// Creates a new blob client on each access; nothing is cached between calls.
        /// </summary>
        private CloudBlobClient CloudBlobClient
        {
            get
            {
                return CloudStorageAccount.CreateCloudBlobClient();
            }

        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Reads a whole blob into memory and returns it as a stream positioned at the start, or
        /// null when any step fails. The path must be "container/blob", and only the first two
        /// '/'-separated parts are used, so "docs/a/b.pdf" reads blob "a" in container "docs".
        /// </summary>
        public System.IO.Stream GetFileFromPath(string path)
        {
            MemoryStream fileStream = null;

            try
            {
                // A path with no '/' makes strPath[1] throw IndexOutOfRangeException; the general
                // catch below traces it and the method returns null.
                string[] strPath = path.Split('/');
                string containerName = strPath[0];
                string fileName = strPath[1];

                CloudBlobContainer container = CloudBlobClient.GetContainerReference(containerName);
                // Creates the container if it is missing, so reading from a new container name
                // leaves an empty container behind, and the read then fails with StorageException
                // because the blob does not exist.
                container.CreateIfNotExists();
                if (container != null)
                {
                    CloudBlockBlob blockBlob = container.GetBlockBlobReference(fileName);
                    if (blockBlob != null)
                    {
                        // FetchAttributes loads the blob's properties from the service so that
                        // Properties.Length holds the real size used to allocate the buffer.
                        blockBlob.FetchAttributes();
                        byte[] arrByte = new byte[blockBlob.Properties.Length];
                        // DownloadToByteArray fills the buffer from index 0; the MemoryStream then
                        // wraps that same array and is readable from position 0.
                        blockBlob.DownloadToByteArray(arrByte, 0);
                        fileStream = new MemoryStream(arrByte);
                    }
                }
            }
            catch (StorageException ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Storage errors go to the application error log with high priority under the
                // Document module; the label text passed here is fixed for each method.
                objErrorLog.LogError(ex, "BlobStorageHandler : InsertMessage", "", LogPriority.High.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString(), ex.Message);

            }
            catch (Exception ex)
            {
                // Non-storage failures, such as a malformed path, are only written to Trace; the
                // method then returns null.
                Trace.TraceError("BlobStorageHandler : Insert : " + path + " : " + ex.Message);
            }
            finally
            {
                // The finally block runs after success and after a caught failure alike, so this
                // "Pass" trace line is written in both cases.
                Trace.TraceInformation("BlobStorageHandler : Insert : " + path + " : Pass");
            }
            return fileStream;
        }
        public System.IO.Stream GetDocumentFromPath(string path)
        {
            MemoryStream fileStream = null;

            try
            {
                string[] strPath = path.Split('/');
                string containerName = strPath[3];
                string fileName = strPath[4];

                CloudBlobContainer container = CloudBlobClient.GetContainerReference(containerName);
                container.CreateIfNotExists();
                if (container != null)
                {
                    CloudBlockBlob blockBlob = container.GetBlockBlobReference(fileName);
                    if (blockBlob != null)
                    {
                        blockBlob.FetchAttributes();
                        byte[] arrByte = new byte[blockBlob.Properties.Length];
                        blockBlob.DownloadToByteArray(arrByte, 0);
                        fileStream = new MemoryStream(arrByte);
                    }
                }
            }
            catch (StorageException ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "BlobStorageHandler : Insert", "", LogPriority.High.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString(), ex.Message);

            }
            catch (Exception ex)
            {
                Trace.TraceError("BlobStorageHandler : Insert : " + path + " : " + ex.Message);
            }
            finally
            {
                Trace.TraceInformation("BlobStorageHandler : Insert : " + path + " : Pass");
            }
            return fileStream;
        }
        /// <summary>
        /// Uploads a stream to the "container/blob" given in path and returns the blob's URI, or an
        /// empty string if anything fails. An existing blob of that name is overwritten.
        /// </summary>
        public string SaveFile(Stream stream, string path)
        {
            string url = "";
            try
            {
                string[] strPath = path.Split('/');
                string containerName = strPath[0];
                string fileName = strPath[1];

                CloudBlobContainer container = CloudBlobClient.GetContainerReference(containerName);
                container.CreateIfNotExists();
                if (container != null)
                {
                    // Sets the container to Blob-level public access, so each blob is readable
                    // anonymously through the returned URL while the container listing stays
                    // private. This runs on every save.
                    container.SetPermissions(new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Blob });
                    // Fetches container properties with a one-hour MaximumExecutionTime; a failure
                    // here throws and skips the upload.
                    container.FetchAttributes(null, new BlobRequestOptions { MaximumExecutionTime = new TimeSpan(1, 0, 0) });
                    CloudBlockBlob blockBlob = container.GetBlockBlobReference(fileName);

                    if (blockBlob != null)
                    {
                        // UploadFromStream sends the stream in one call; url is set only after the
                        // upload returns, so a failed upload leaves it empty.
                        blockBlob.UploadFromStream(stream);
                        url = blockBlob.Uri.ToString();
                    }
                }
            }
            catch (StorageException ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "BlobStorageHandler : Insert", "", LogPriority.High.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString(), ex.Message);

            }
            catch (Exception ex)
            {
                Trace.TraceError("BlobStorageHandler : Insert : " + path + " : " + ex.Message);
            }
            finally
            {
                Trace.TraceInformation("BlobStorageHandler : Insert : " + path + " : Pass");
            }
            return url;
        }
        /// <summary>
        /// Same as SaveFile(Stream, string), but the container name is given separately, so path is
        /// used whole as the blob name and may contain '/'. For example, ("docs", "inbox/a.pdf")
        /// writes blob "inbox/a.pdf".
        /// </summary>
        public string SaveFile(Stream stream, string containername, string path)
        {
            string url = "";
            try
            {

                CloudBlobContainer container = CloudBlobClient.GetContainerReference(containername);
                container.CreateIfNotExists();
                if (container != null)
                {
                    container.SetPermissions(new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Blob });
                    container.FetchAttributes(null, new BlobRequestOptions { MaximumExecutionTime = new TimeSpan(1, 0, 0) });
                    CloudBlockBlob blockBlob = container.GetBlockBlobReference(path);

                    if (blockBlob != null)
                    {
                        blockBlob.UploadFromStream(stream);
                        url = blockBlob.Uri.ToString();
                    }
                }
            }
            catch (StorageException ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "BlobStorageHandler : Insert", "", LogPriority.High.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString(), ex.Message);

            }
            catch (Exception ex)
            {
                Trace.TraceError("BlobStorageHandler : Insert : " + path + " : " + ex.Message);
            }
            finally
            {
                Trace.TraceInformation("BlobStorageHandler : Insert : " + path + " : Pass");
            }
            return url;
        }
        /// <summary>
        /// Downloads "container/blob" to the local file filepath, replacing its contents; errors
        /// are logged or traced and not rethrown.
        /// </summary>
        public void DowloadBLobToFile(string path, string filepath)
        {
            try
            {
                string[] strPath = path.Split('/');
                string containerName = strPath[0];
                string fileName = strPath[1];

                CloudBlobContainer container = CloudBlobClient.GetContainerReference(containerName);
                container.CreateIfNotExists();
                if (container != null)
                {
                    CloudBlockBlob blockBlob = container.GetBlockBlobReference(fileName);
                    // This braceless if governs only the existence check and the file creation;
                    // the DownloadToFile call below runs in either case.
                    if (blockBlob != null)
                        if (!System.IO.File.Exists(filepath))
                        {
                            // Creates an empty file and releases its handle at once, so
                            // DownloadToFile can open it.
                            System.IO.File.Create(filepath).Dispose();
                        }
                    // FileMode.Create creates or truncates the file, so any earlier content is
                    // replaced by the blob's bytes.
                    blockBlob.DownloadToFile(filepath, System.IO.FileMode.Create);
                }
            }
            catch (StorageException ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "BlobStorageHandler : DowloadBLobToFile", "", LogPriority.High.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString(), ex.Message);

            }
            catch (Exception ex)
            {
                Trace.TraceError("BlobStorageHandler : DowloadBLobToFile : " + path + " : " + ex.Message);
            }
            finally
            {
                Trace.TraceInformation("TableStorageHandler : DowloadBLobToFile : " + path + " : Pass");
            }
        }
        /// <summary>
        /// Uploads the local file named by filename to the "container/blob" given in path and
        /// returns the blob URI, or an empty string on failure.
        /// </summary>
        public string SaveFile(string filename, string path)
        {
            string url = "";
            try
            {
                string[] strPath = path.Split('/');
                string containerName = strPath[0];
                string fileName = strPath[1];

                CloudBlobContainer container = CloudBlobClient.GetContainerReference(containerName);
                container.CreateIfNotExists();
                if (container != null)
                {
                    container.SetPermissions(new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Blob });
                    container.FetchAttributes(null, new BlobRequestOptions { MaximumExecutionTime = new TimeSpan(1, 0, 0) });

                    CloudBlockBlob blockBlob = container.GetBlockBlobReference(fileName);

                    if (blockBlob != null)
                    {
                        blockBlob.UploadFromFile(filename);
                        url = blockBlob.Uri.ToString();
                    }
                }
            }
            catch (StorageException ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "BlobStorageHandler : SaveFile", "", LogPriority.High.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString(), ex.Message);

            }
            catch (Exception ex)
            {
                Trace.TraceError("BlobStorageHandler : SaveFile : " + path + " : " + ex.Message);
            }
            finally
            {
                Trace.TraceInformation("TableStorageHandler : SaveFile : " + path + " : Pass");
            }
            return url;
        }
        /// <summary>
        /// Deletes "container/blob" if it exists; a missing blob is not an error, and the container
        /// is created if it was missing.
        /// </summary>
        public void DeleteFile(string path)
        {
            try
            {

                string[] strPath = path.Split('/');
                string containerName = strPath[0];
                string fileName = strPath[1];

                CloudBlobContainer container = CloudBlobClient.GetContainerReference(containerName);
                container.CreateIfNotExists();
                if (container != null)
                {
                    // GetBlobReference gives a type-neutral reference, so the delete works
                    // whatever kind of blob is stored under the name.
                    CloudBlob blob = container.GetBlobReference(fileName);
                    blob.DeleteIfExists();
                }
            }
            catch (StorageException ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "BlobStorageHandler : DeleteFile", "", LogPriority.High.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString(), ex.Message);

            }
            catch (Exception ex)
            {
                Trace.TraceError("BlobStorageHandler : DeleteFile : " + path + " : " + ex.Message);
            }
            finally
            {
                Trace.TraceInformation("BlobStorageHandler : DeleteFile : " + path + " : Pass");
            }
        }
        /// <summary>
        /// Returns the top-level items of a container, creating the container first if needed.
        /// </summary>
        public IList<IListBlobItem> ListContainerContents(string containerName)
        {
            CloudBlobContainer container = null;

            try
            {
                container = CloudBlobClient.GetContainerReference(containerName);
                container.CreateIfNotExists();
            }
            catch (StorageException ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "BlobStorageHandler : DeleteFile", "", LogPriority.High.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString(), ex.Message);

            }
            catch (Exception ex)
            {
                Trace.TraceError("BlobStorageHandler : Insert : " + containerName + " : " + ex.Message);
            }
            finally
            {
                Trace.TraceInformation("BlobStorageHandler : Insert : " + containerName + " : Pass");
            }

            // The listing runs outside the try, so its storage errors reach the caller. ListBlobs
            // with no prefix and the default hierarchical listing returns blobs and virtual
            // directories at the root; ToList enumerates every page at once.
            return container.ListBlobs().ToList();
        }
        /// <summary>
        /// Buffers the whole stream in memory, splits it with GetFileBlocks and uploads it block by
        /// block, committing the block list at the end. Returns the blob URI, or an empty string on
        /// failure.
        /// </summary>
        public string SaveFileWithBlocks(Stream stream, string path)
        {
            string url = "";
            try
            {
                string[] strPath = path.Split('/');
                string containerName = strPath[0];
                string fileName = strPath[1];

                CloudBlobContainer container = CloudBlobClient.GetContainerReference(containerName);
                container.CreateIfNotExists();
                if (container != null)
                {
                    container.SetPermissions(new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Blob });
                    container.FetchAttributes(null, new BlobRequestOptions { MaximumExecutionTime = new TimeSpan(1, 0, 0) });
                    CloudBlockBlob blockBlob = container.GetBlockBlobReference(fileName);

                    if (blockBlob != null)
                    {
                        var blockIds = new HashSet<string>();
                        using (var memoryStream = new MemoryStream())
                        {
                            // CopyTo reads from the stream's current position to its end, so a
                            // stream that has already been read to the end yields zero bytes.
                            stream.CopyTo(memoryStream);
                            byte[] fileBytesAsArray = memoryStream.ToArray();
                            foreach (var block in GetFileBlocks(fileBytesAsArray))
                            {
                                using (var ms = new MemoryStream(block.Content))
                                {
                                    ms.Position = 0;
                                    // PutBlock stages the block as uncommitted under its Id; the
                                    // blob's visible content does not change until PutBlockList.
                                    blockBlob.PutBlock(block.Id, ms, null, null, new BlobRequestOptions { MaximumExecutionTime = new TimeSpan(1, 0, 0) });
                                    blockIds.Add(block.Id);
                                }
                            }
                            // Committing the list makes the staged blocks the blob's content and
                            // replaces whatever the blob held before.
                            blockBlob.PutBlockList(blockIds);


                            url = blockBlob.Uri.ToString();
                        }
                    }
                }
            }
            catch (StorageException ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "BlobStorageHandler : SaveFileWithBlocks", "", LogPriority.High.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString(), ex.Message);

            }
            catch (Exception ex)
            {
                Trace.TraceError("BlobStorageHandler : SaveFileWithBlocks : " + path + " : " + ex.Message);
            }
            finally
            {
                Trace.TraceInformation("TableStorageHandler : SaveFileWithBlocks : " + path + " : Pass");
            }
            return url;
        }
        /// <summary>
        /// Same as the Stream overload, but takes the bytes directly and skips the in-memory copy.
        /// </summary>
        public string SaveFileWithBlocks(byte[] stream, string path)
        {
            string url = "";
            try
            {
                string[] strPath = path.Split('/');
                string containerName = strPath[0];
                string fileName = strPath[1];

                CloudBlobContainer container = CloudBlobClient.GetContainerReference(containerName);
                container.CreateIfNotExists();
                if (container != null)
                {
                    container.SetPermissions(new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Blob });
                    container.FetchAttributes(null, new BlobRequestOptions { MaximumExecutionTime = new TimeSpan(1, 0, 0) });
                    CloudBlockBlob blockBlob = container.GetBlockBlobReference(fileName);

                    if (blockBlob != null)
                    {
                        var blockIds = new HashSet<string>();
                        foreach (var block in GetFileBlocks(stream))
                        {
                            using (var ms = new MemoryStream(block.Content))
                            {
                                ms.Position = 0;
                                blockBlob.PutBlock(block.Id, ms, null, null, new BlobRequestOptions { MaximumExecutionTime = new TimeSpan(1, 0, 0) });
                                blockIds.Add(block.Id);
                            }
                        }
                        blockBlob.PutBlockList(blockIds);
                        url = blockBlob.Uri.ToString();
                    }
                }
            }
            catch (StorageException ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "BlobStorageHandler : SaveFile", "", LogPriority.High.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString(), ex.Message);

            }
            catch (Exception ex)
            {
                Trace.TraceError("BlobStorageHandler : Insert : " + path + " : " + ex.Message);
            }
            finally
            {
                Trace.TraceInformation("TableStorageHandler : Insert : " + path + " : Pass");
            }
            return url;
        }
        /// <summary>
        /// Cuts fileContent into MaxBlockSize chunks, each with a Base64 Id, and returns no blocks
        /// for empty input. The loop continues while the last chunk was full-size. For 5,000,000
        /// bytes, the third pass starts at 4,000,000; since 4,000,000 + 2,000,000 exceeds the
        /// length, bufferSize becomes 1,000,000, that block is added and the loop stops.
        /// </summary>
        private IEnumerable<FileBlock> GetFileBlocks(byte[] fileContent)
        {
            // FileBlock does not override equality, so this HashSet compares by reference and
            // keeps every chunk.
            var blocks = new HashSet<FileBlock>();
            if (fileContent.Length == 0)
                return new HashSet<FileBlock>();
            // Numbering starts at 10000, so every Id up to 99999 has five digits and encodes to a
            // Base64 string of the same length, which the blob service requires within one blob.
            // For example, 10000 becomes "10000" and then "MTAwMDA=".
            var blockNumber = 10000;
            var startIndex = 0;
            var bufferSize = MaxBlockSize;
            while (bufferSize == MaxBlockSize)
            {
                if (startIndex + bufferSize > fileContent.Length)
                    bufferSize = fileContent.Length - startIndex;
                var block = new byte[bufferSize];
                Array.Copy(fileContent, startIndex, block, 0, bufferSize);
                blocks.Add(new FileBlock { Content = block, Id = Convert.ToBase64String(Encoding.UTF8.GetBytes(blockNumber.ToString(CultureInfo.InvariantCulture))) });
                startIndex += bufferSize;
                blockNumber++;
            }
            return blocks;
        }
        /// <summary>
        /// Returns a reference to the block blob at "container/blob" without checking that it
        /// exists, or null on failure. Like the save methods, it also creates the container and
        /// sets it to public Blob access.
        /// </summary>
        public CloudBlob GetBlockBlob(string path)
        {
            CloudBlob blockBlob = null;

            try
            {

                string[] strPath = path.Split('/');
                string containerName = strPath[0];
                string fileName = strPath[1];

                CloudBlobContainer container = CloudBlobClient.GetContainerReference(containerName);
                container.CreateIfNotExists();
                if (container != null)
                {
                    container.SetPermissions(new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Blob });
                    container.FetchAttributes(null, new BlobRequestOptions { MaximumExecutionTime = new TimeSpan(1, 0, 0) });
                    blockBlob = container.GetBlockBlobReference(fileName);

                }
            }
            catch (StorageException ex)
            {

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "BlobStorageHandler : SaveFile", "", LogPriority.High.ToString(), ModuleType.Document.ToString(), LogType.Error.ToString(), ex.Message);

            }
            catch (Exception ex)
            {
                Trace.TraceError("BlobStorageHandler : Get : " + path + " : " + ex.Message);
            }
            finally
            {
                Trace.TraceInformation("TableStorageHandler : Get : " + path + " : Pass");
            }
            return blockBlob;
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// One chunk of an upload: Id is the Base64 block ID passed to PutBlock and PutBlockList,
        /// and Content holds that chunk's bytes.
        /// </summary>
        internal class FileBlock
        {
            public string Id { get; set; }
            public byte[] Content { get; set; }
        }


        #endregion
    }
}
