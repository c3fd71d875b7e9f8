/*
 * Uploads, deletes and searches help documents on a tenant's SharePoint Online site through CSOM.
 * The upload, delete and search methods each start by reading the tenant's account record and
 * using its client id, secret and refresh token to get an access token and a client context.
 * Client id and secret go into static TokenHelper fields, so they are set on every call just
 * before the token request. Uploads walk or create a folder path under a location and copy the
 * stream. For .docx files they turn on track revisions with the Open XML SDK, staging the file in
 * role local storage inside an Azure role and in memory otherwise. Caught failures are logged
 * through a lazily created error log and become an empty URL, false or a short list instead of an
 * exception.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.Azure;
using Microsoft.Azure.ActiveDirectory.GraphClient;
using Microsoft.Azure.ActiveDirectory.GraphClient.Extensions;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;
using Microsoft.SharePoint.Client.Taxonomy;
using Microsoft.WindowsAzure.ServiceRuntime;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using TaxonomyLib;
using System.IO.Compression;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Serialization;
using System.Web;

namespace Cyvivik.eContracts365.oAuthManager
{
    public partial class oAuthManager
    {
        #region "Public Methods"
        /// <summary>
        /// Returns the uploaded document's URL, built from HostURL, the stripped location, each
        /// folder segment and DocumentName. The URL is assembled while folders are resolved, before
        /// the upload runs. An upload that only fell back to the unedited bytes still returns it.
        /// </summary>
        public string UploadHelpDocumentInO365(String TenantID, string LocationURL, string FolderName, string DocumentName, System.IO.Stream tplStream, DocumentEntity docEntity)
        {
            // Stays empty, and is returned empty, when the client context is null or the stripped
            // location is empty.
            string tReturn = string.Empty;
            try
            {
                AccountsEntity accountEntity = GetAccountDetail(TenantID);
                string siteUrl = accountEntity.HostURL;
                // A refresh token already held by this instance takes precedence over the one
                // stored on the account; the search method below always uses the account's.
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? accountEntity.RefreshToken : this.refreshToken;

                // TokenHelper's credentials are static and shared by every method here, so they
                // must be set for this tenant before GetAccessToken runs.
                TokenHelper.ClientId = accountEntity.ClientID;
                TokenHelper.ClientSecret = accountEntity.ClientSecret;

                var targetSite = new Uri(siteUrl);
                // The realm is read from the site URL, and the token is requested for the
                // SharePoint principal at the site's host.
                var accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, targetSite.Authority, TokenHelper.GetRealmFromTargetUrl(targetSite));
                string createdToken = accessToken.AccessToken;

                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(targetSite.ToString(), createdToken))
                {
                    // A null context skips all work and leaves the empty result.
                    if (clientContext != null)
                    {
                        // The timeout is in milliseconds: 4,000,000 ms is about 66.7 minutes.
                        clientContext.RequestTimeout = 4000000;
                        Web web = clientContext.Web;
                        Folder currentFolder = null;

                        // Removes the last slash and then the first, so "/HelpDocs/" becomes
                        // "/HelpDocs" and then "HelpDocs", and "/a/b/" becomes "a/b". With fewer
                        // than two slashes Remove gets -1 and throws, and the outer catch returns
                        // an empty string. "//" strips to empty, so nothing is uploaded.
                        LocationURL = LocationURL.Remove(LocationURL.LastIndexOf("/"), 1);

                        LocationURL = LocationURL.Remove(LocationURL.IndexOf("/"), 1);

                        if (!string.IsNullOrEmpty(LocationURL))
                        {
                            string configSiteUrl = string.Empty;
                            if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                                configSiteUrl = CloudConfigurationManager.GetSetting("SiteUrl");
                            else if (!string.IsNullOrEmpty(System.Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                                configSiteUrl = System.Convert.ToString(System.Web.Configuration.WebConfigurationManager.AppSettings.Get("SiteUrl"));

                            // Base of the returned URL; folder segments and the document name are
                            // appended below as each step succeeds.
                            tReturn = siteUrl + "/" + LocationURL;
                            // Loading the location root first makes a missing location fail early:
                            // ExecuteQuery throws and the outer catch returns an empty string.
                            currentFolder = clientContext.Web.GetFolderByServerRelativeUrl(LocationURL);
                            clientContext.Load(currentFolder);
                            clientContext.ExecuteQuery();

                            if (!string.IsNullOrEmpty(FolderName))
                            {

                                if (FolderName.Contains('/'))
                                {
                                    // Splits on '/', drops segments that are empty or all spaces,
                                    // and trims the rest, so "A/ B /" gives ["A", "B"].
                                    string[] arrSubFolderName = FolderName.Split('/').Where(XE => !string.IsNullOrEmpty(XE.TrimStart(new char[] { ' ' }))).Select(XT => XT.Trim()).ToArray();

                                    foreach (string strSubFolder in arrSubFolderName)
                                    {
                                        if (!string.IsNullOrEmpty(strSubFolder))
                                        {
                                            // The comparison is by value, so the first segment,
                                            // and any later segment with the same text, is looked
                                            // up directly under the location. Every other segment
                                            // is created under the folder reached so far.
                                            if (arrSubFolderName.FirstOrDefault() == strSubFolder)
                                            {
                                                // An existing first-level folder is reused; if
                                                // loading it throws, the catch creates it under the
                                                // location root.
                                                try
                                                {
                                                    currentFolder = clientContext.Web.GetFolderByServerRelativeUrl(LocationURL + "/" + strSubFolder);
                                                    clientContext.Load(currentFolder);
                                                    clientContext.ExecuteQuery();

                                                    tReturn = tReturn + "/" + strSubFolder;
                                                }
                                                catch (Exception)
                                                {
                                                    // After the failed query currentFolder refers to a
                                                    // folder that does not exist, so the root is
                                                    // reloaded before Folders.Add.
                                                    currentFolder = clientContext.Web.GetFolderByServerRelativeUrl(LocationURL);
                                                    clientContext.Load(currentFolder);
                                                    clientContext.ExecuteQuery();
                                                    currentFolder = currentFolder.Folders.Add(strSubFolder);
                                                    clientContext.Load(currentFolder);
                                                    clientContext.ExecuteQuery();

                                                    tReturn = tReturn + "/" + strSubFolder;
                                                }

                                            }
                                            else
                                            {
                                                // Later segments are added under the previous step's
                                                // folder without a lookup first.
                                                currentFolder = currentFolder.Folders.Add(strSubFolder);

                                                clientContext.Load(currentFolder);
                                                clientContext.ExecuteQuery();

                                                tReturn = tReturn + "/" + strSubFolder;
                                            }
                                        }

                                    }
                                }
                                else
                                {
                                    // A name with no slash is handled like the first segment
                                    // above, used as given without trimming: reused if it loads,
                                    // otherwise created under the location.
                                    try
                                    {
                                        currentFolder = clientContext.Web.GetFolderByServerRelativeUrl(LocationURL + "/" + FolderName);
                                        clientContext.Load(currentFolder);
                                        clientContext.ExecuteQuery();

                                        tReturn = tReturn + "/" + FolderName;
                                    }
                                    catch (Exception)
                                    {
                                        currentFolder = clientContext.Web.GetFolderByServerRelativeUrl(LocationURL);
                                        clientContext.Load(currentFolder);
                                        clientContext.ExecuteQuery();
                                        currentFolder = currentFolder.Folders.Add(FolderName);
                                        clientContext.Load(currentFolder);
                                        clientContext.ExecuteQuery();

                                        tReturn = tReturn + "/" + FolderName;
                                    }

                                }
                            }

                            // Adds a separator only when the URL does not already end with one.
                            tReturn = tReturn + (tReturn.EndsWith("/") ? DocumentName : "/" + DocumentName);

                            FileCreationInformation FileCreationInfo = new FileCreationInformation();
                            // The type comes from the text after the last dot, trimmed and
                            // lower-cased, so "Guide.DOCX " counts as docx. A name with no dot is
                            // compared whole.
                            string[] arrFilePart = DocumentName.Split('.');
                            byte[] fileContent = null;
                            if (arrFilePart.Last().Trim().ToLower() == "docx")
                            {
                                using (MemoryStream output = new MemoryStream())
                                {
                                    // Copies the template into a byte array in 64 KB chunks,
                                    // rewinding first when the stream allows it. Every fallback
                                    // below rebuilds a fresh stream from these same bytes.
                                    byte[] buffer = new byte[65536];
                                    int byteCount = 0;
                                    if (tplStream.CanSeek)
                                        tplStream.Seek(0, SeekOrigin.Begin);
                                    while ((byteCount = tplStream.Read(buffer, 0, buffer.Length)) > 0)
                                    {
                                        output.Write(buffer, 0, byteCount);
                                    }

                                    output.Seek(0, SeekOrigin.Begin);
                                    fileContent = output.ToArray();

                                }

                                // The writable copy is what the role branch writes to local
                                // storage.
                                MemoryStream documentReady2 = new MemoryStream(fileContent, true);


                                try
                                {
                                    // Inside an Azure role the document is edited as a file in the
                                    // role's local storage; elsewhere it is edited in memory.
                                    if (RoleEnvironment.IsAvailable)
                                    {
                                        var localStorage = RoleEnvironment.GetLocalResource("CyvivikLocalStorage");
                                        // The 32-hex-digit GUID prefix keeps two uploads of the
                                        // same name apart. GetLocalStoragePath throws if the name
                                        // climbs out of the storage root, and the catch below then
                                        // takes the in-memory path.
                                        string localFilePath = GetLocalStoragePath(localStorage.RootPath, Guid.NewGuid().ToString("N") + "_" + DocumentName);

                                        FileStream fs = new FileStream(localFilePath, FileMode.Create, FileAccess.ReadWrite);
                                        // The copied bytes become the temporary file;
                                        // documentReady2 is closed right after and not used again.
                                        documentReady2.WriteTo(fs);
                                        fs.Close();
                                        documentReady2.Close();
                                        // FileMode.Open with default access opens the file
                                        // read-write, which the editable package below needs.
                                        Stream dataStream = new FileStream(localFilePath, FileMode.Open);

                                        try
                                        {

                                            // Turns on track changes: a settings part and a
                                            // Settings root are created if missing, then a
                                            // TrackRevisions element set to true is appended and
                                            // saved.
                                            using (WordprocessingDocument wordDoc2 = WordprocessingDocument.Open(dataStream, true))
                                            {
                                                TrackRevisions trackRevision = new TrackRevisions();
                                                trackRevision.Val = new OnOffValue(true);
                                                if (wordDoc2.MainDocumentPart.DocumentSettingsPart == null)
                                                    wordDoc2.MainDocumentPart.AddNewPart<DocumentSettingsPart>();

                                                if (wordDoc2.MainDocumentPart.DocumentSettingsPart.Settings == null)
                                                    wordDoc2.MainDocumentPart.DocumentSettingsPart.Settings = new Settings();

                                                wordDoc2.MainDocumentPart.DocumentSettingsPart.Settings.AppendChild(trackRevision);
                                                wordDoc2.MainDocumentPart.DocumentSettingsPart.Settings.Save();
                                            }
                                            // Closing flushes the edited package to disk before
                                            // the file is read back and deleted.
                                            dataStream.Close();

                                            // The edited bytes are buffered in memory so the
                                            // temporary file can be deleted before the upload.
                                            Byte[] bytes = System.IO.File.ReadAllBytes(localFilePath);
                                            System.IO.File.Delete(localFilePath);
                                            Stream contentStream = new MemoryStream(bytes);
                                            FileCreationInfo.ContentStream = contentStream;
                                        }
                                        catch (DocumentFormat.OpenXml.Packaging.OpenXmlPackageException e)
                                        {
                                            // Only an invalid-hyperlink failure is repaired, found
                                            // by searching the exception text. Every other package
                                            // error uploads the original bytes unedited.
                                            if (e.ToString().Contains("Invalid Hyperlink"))
                                            {
                                                // Closed so the file can be reopened for the
                                                // hyperlink rewrite.
                                                dataStream.Close();

                                                using (var fileStream = new FileStream(localFilePath, System.IO.FileMode.OpenOrCreate, FileAccess.ReadWrite))
                                                {
                                                    // UriFixer rewrites each broken hyperlink in the
                                                    // package to the placeholder from FixUri. The same
                                                    // track-revisions edit is then retried, and a
                                                    // failure in the retry falls to the outer catch and
                                                    // the in-memory path.
                                                    UriFixer.FixInvalidUri(fileStream, brokenUri => FixUri(brokenUri));
                                                    fileStream.Close();
                                                }

                                                // A fresh stream, since the rewriting stream was
                                                // closed.
                                                Stream dataStream2 = new FileStream(localFilePath, FileMode.Open);

                                                using (WordprocessingDocument wordDoc2 = WordprocessingDocument.Open(dataStream2, true))
                                                {
                                                    TrackRevisions trackRevision = new TrackRevisions();
                                                    trackRevision.Val = new OnOffValue(true);

                                                    if (wordDoc2.MainDocumentPart.DocumentSettingsPart == null)
                                                        wordDoc2.MainDocumentPart.AddNewPart<DocumentSettingsPart>();

                                                    if (wordDoc2.MainDocumentPart.DocumentSettingsPart.Settings == null)
                                                        wordDoc2.MainDocumentPart.DocumentSettingsPart.Settings = new Settings();

                                                    wordDoc2.MainDocumentPart.DocumentSettingsPart.Settings.AppendChild(trackRevision);
                                                    wordDoc2.MainDocumentPart.DocumentSettingsPart.Settings.Save();
                                                }

                                                dataStream2.Close();

                                                // Same read-back and delete as the normal path, now
                                                // with the rewritten and edited package.
                                                Byte[] bytes = System.IO.File.ReadAllBytes(localFilePath);
                                                System.IO.File.Delete(localFilePath);
                                                Stream contentStream = new MemoryStream(bytes);
                                                FileCreationInfo.ContentStream = contentStream;
                                            }
                                            else
                                            {
                                                // Other package errors upload the bytes copied from
                                                // the template, without track revisions.
                                                MemoryStream memoryStream = new MemoryStream();
                                                memoryStream.Write(fileContent, 0, fileContent.Length);
                                                memoryStream.Seek(0, SeekOrigin.Begin);

                                                FileCreationInfo.ContentStream = memoryStream;
                                            }
                                        }
                                    }
                                    else
                                    {


                                        // An expandable MemoryStream lets the package grow when
                                        // the settings part is added. A stream over the fixed byte
                                        // array could not be resized.
                                        MemoryStream memoryStream = new MemoryStream();
                                        memoryStream.Write(fileContent, 0, fileContent.Length);

                                        try
                                        {
                                            using (WordprocessingDocument wordDoc3 = WordprocessingDocument.Open(memoryStream, true))
                                            {
                                                TrackRevisions trackRevision = new TrackRevisions();
                                                trackRevision.Val = new OnOffValue(true);
                                                if (wordDoc3.MainDocumentPart.DocumentSettingsPart == null)
                                                    wordDoc3.MainDocumentPart.AddNewPart<DocumentSettingsPart>();

                                                if (wordDoc3.MainDocumentPart.DocumentSettingsPart.Settings == null)
                                                    wordDoc3.MainDocumentPart.DocumentSettingsPart.Settings = new Settings();

                                                wordDoc3.MainDocumentPart.DocumentSettingsPart.Settings.AppendChild(trackRevision);
                                                wordDoc3.MainDocumentPart.DocumentSettingsPart.Settings.Save();
                                            }

                                            // Rewound so Files.Add reads the edited package from
                                            // its start.
                                            memoryStream.Seek(0, SeekOrigin.Begin);
                                            FileCreationInfo.ContentStream = memoryStream;
                                        }
                                        catch (DocumentFormat.OpenXml.Packaging.OpenXmlPackageException)
                                        {
                                            // A package the SDK cannot open is uploaded as copied,
                                            // without track revisions.
                                            memoryStream.Seek(0, SeekOrigin.Begin);
                                            FileCreationInfo.ContentStream = memoryStream;
                                        }

                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any other failure in the role branch, such as local storage
                                    // or file I/O errors or the path check, retries the same edit
                                    // in memory.
                                    try
                                    {
                                        // A new stream from the untouched byte array, so a
                                        // half-done role-branch edit does not carry over.
                                        MemoryStream memoryStream = new MemoryStream();
                                        memoryStream.Write(fileContent, 0, fileContent.Length);

                                        try
                                        {
                                            using (WordprocessingDocument wordDoc3 = WordprocessingDocument.Open(memoryStream, true))
                                            {
                                                TrackRevisions trackRevision = new TrackRevisions();
                                                trackRevision.Val = new OnOffValue(true);

                                                if (wordDoc3.MainDocumentPart.DocumentSettingsPart == null)
                                                    wordDoc3.MainDocumentPart.AddNewPart<DocumentSettingsPart>();

                                                if (wordDoc3.MainDocumentPart.DocumentSettingsPart.Settings == null)
                                                    wordDoc3.MainDocumentPart.DocumentSettingsPart.Settings = new Settings();

                                                wordDoc3.MainDocumentPart.DocumentSettingsPart.Settings.AppendChild(trackRevision);
                                                wordDoc3.MainDocumentPart.DocumentSettingsPart.Settings.Save();
                                            }

                                            memoryStream.Seek(0, SeekOrigin.Begin);
                                            FileCreationInfo.ContentStream = memoryStream;
                                        }
                                        catch (DocumentFormat.OpenXml.Packaging.OpenXmlPackageException)
                                        {

                                            memoryStream.Seek(0, SeekOrigin.Begin);
                                            FileCreationInfo.ContentStream = memoryStream;
                                        }
                                    }
                                    catch
                                    {
                                        // Last resort: the original bytes are uploaded from a new
                                        // stream and the error is logged, but the method
                                        // continues and still returns the URL.
                                        FileCreationInfo.ContentStream = new MemoryStream(fileContent, true);
                                        if (objErrorLog == null)
                                        {
                                            objErrorLog = new eContracts365ErrorLog();
                                        }
                                        // ex here is the exception from the role branch, not the
                                        // one from the in-memory retry.
                                        objErrorLog.LogError(ex, "oAuthManager : UploadHelpDocumentInO365", TenantID, LogPriority.High.ToString(), ModuleType.oAuthManager.ToString(), LogType.Exception.ToString(), new string[] { "LocationURL:" + LocationURL, "FolderName :" + FolderName, "DocumentName:" + DocumentName });
                                    }
                                }
                            }
                            else
                            {
                                // Non-docx files upload straight from the caller's stream. Seek on
                                // an unseekable stream throws NotSupportedException, which the
                                // outer catch turns into an empty result.
                                tplStream.Seek(0, SeekOrigin.Begin);
                                FileCreationInfo.ContentStream = tplStream;
                            }

                            // Overwrite replaces a same-named file. Url is the bare name, so the
                            // file is placed in currentFolder.
                            FileCreationInfo.Overwrite = true;
                            FileCreationInfo.Url = DocumentName;

                            // currentFolder is the last folder resolved or created, or the
                            // location root when no folder name was given.
                            Microsoft.SharePoint.Client.File file = currentFolder.Files.Add(FileCreationInfo);

                            clientContext.Load(file);
                            // A failed upload throws here, so the outer catch clears the URL
                            // already built in tReturn.
                            clientContext.ExecuteQuery();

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
                StringWriter objWriter = new StringWriter();
                // Serialises docEntity to XML so the log records the whole entity alongside the
                // inputs.
                XmlSerializer objXmlSerialize = new XmlSerializer(docEntity.GetType());
                objXmlSerialize.Serialize(objWriter, docEntity);
                string xmlString = objWriter.ToString();

                objErrorLog.LogError(ex, "oAuthManager : UploadHelpDocumentInO365", TenantID, LogPriority.High.ToString(), ModuleType.oAuthManager.ToString(), LogType.Exception.ToString(), new string[] { LocationURL, FolderName, DocumentName, xmlString });
                // Any caught failure returns an empty string rather than a partial URL.
                tReturn = "";
            }
            return tReturn;
        }

        /// <summary>
        /// Deletes the folder at an absolute LocationURL. It returns true only after the delete
        /// query succeeds; any exception is logged and gives false.
        /// </summary>
        public bool DeleteHelpFolderFromO365(String TenantID, string LocationURL)
        {
            bool isDeleted = false;
            string tempSharePointLocationUrl = string.Empty;
            try
            {
                tempSharePointLocationUrl = LocationURL;
                AccountsEntity accountEntity = GetAccountDetail(TenantID);
                string siteUrl = accountEntity.HostURL;
                string refreshToken = string.IsNullOrEmpty(this.refreshToken) ? accountEntity.RefreshToken : this.refreshToken;

                // Strips the host so the depth check sees only the path: HostURL + "/sites/x"
                // leaves "/sites/x".
                tempSharePointLocationUrl = tempSharePointLocationUrl.Replace(accountEntity.HostURL, "");

                // Needs at least two non-empty levels after the host. "sites/x" splits into two
                // parts and passes, while a single level like "Docs" returns false with no
                // request. An empty second part, as in "a//b", also skips the delete.
                if (tempSharePointLocationUrl.TrimStart('/').TrimEnd('/').Split('/').Length > 1)
                {
                    if (!string.IsNullOrEmpty(tempSharePointLocationUrl.TrimStart('/').TrimEnd('/').Split('/')[1]))
                    {
                        // Set per call because these static fields are shared with the other
                        // methods.
                        TokenHelper.ClientId = accountEntity.ClientID;
                        TokenHelper.ClientSecret = accountEntity.ClientSecret;

                        var targetSite = new Uri(siteUrl);
                        var accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, targetSite.Authority, TokenHelper.GetRealmFromTargetUrl(targetSite));
                        string createdToken = accessToken.AccessToken;

                        using (var clientContext = TokenHelper.GetClientContextWithAccessToken(targetSite.ToString(), createdToken))
                        {
                            if (clientContext != null)
                            {
                                Folder currentFolder = null;

                                if (!string.IsNullOrEmpty(LocationURL))
                                {
                                    // LocationURL must be absolute for new Uri. Its AbsolutePath
                                    // is unescaped, so %20 becomes a space, giving the
                                    // server-relative folder path.
                                    Uri docUrl = new Uri(LocationURL);
                                    currentFolder = clientContext.Web.GetFolderByServerRelativeUrl(System.Uri.UnescapeDataString(docUrl.AbsolutePath));
                                    clientContext.Load(currentFolder);
                                    // A missing folder makes this throw, which lands in the catch
                                    // and returns false.
                                    clientContext.ExecuteQuery();

                                    if (currentFolder != null)
                                    {
                                        // DeleteObject only queues the delete; the next
                                        // ExecuteQuery sends it, and isDeleted is set only after
                                        // that succeeds.
                                        currentFolder.DeleteObject();
                                        clientContext.ExecuteQuery();
                                        isDeleted = true;
                                    }
                                }
                            }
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
                objErrorLog.LogError(ex, "oAuthManager : DeleteHelpFolderFromO365", TenantID, LogPriority.High.ToString(), ModuleType.oAuthManager.ToString(), LogType.Exception.ToString(), new string[] { LocationURL });
            }
            return isDeleted;
        }

        /// <summary>
        /// Runs a SharePoint search for the keyword and returns one DocumentEntity per row of the
        /// first result table, holding the row's Path and HitHighlightedSummary. On any error the
        /// list is returned as filled so far.
        /// </summary>
        public List<DocumentEntity> SearchHelpDocument(string TenantID, string SearchKeyword, string MatchExact = "")
        {

            List<DocumentEntity> listDocumentEntity = new List<DocumentEntity>();

            try
            {
                AccountsEntity accountEntity = GetAccountDetail(TenantID);
                string siteUrl = accountEntity.HostURL;
                // Unlike upload and delete, this always uses the account's stored refresh token
                // and ignores one held by the instance.
                string refreshToken = accountEntity.RefreshToken;
                string clientId = accountEntity.ClientID;
                string clientSecret = accountEntity.ClientSecret;

                TokenHelper.ClientId = clientId;
                TokenHelper.ClientSecret = clientSecret;

                var targetSite = new Uri(siteUrl);
                var accessToken = TokenHelper.GetAccessToken(refreshToken, TokenHelper.SharePointPrincipal, targetSite.Authority, TokenHelper.GetRealmFromTargetUrl(targetSite));
                string createdToken = accessToken.AccessToken;

                using (var clientContext = TokenHelper.GetClientContextWithAccessToken(targetSite.ToString(), createdToken))
                {
                    // 2,000,000 ms, about 33.3 minutes.
                    clientContext.RequestTimeout = 2000000;
                    Web web = clientContext.Web;

                    ListCollection collList = web.Lists;

                    // Loads the lists titled HelpDocuments. The query text set below is the
                    // keyword alone, so this code adds no list or path filter to the search.
                    IEnumerable<List> results = clientContext.LoadQuery(collList.Where(list => list.Title == "HelpDocuments"));
                    clientContext.ExecuteQuery();

                    string[] arrSearchKeyWord = SearchKeyword.Split(',');
                    // For "Exact Keyword" the keyword is wrapped in double quotes for a phrase
                    // search, so contract terms becomes "contract terms". Any other value,
                    // including the empty default, sends the keyword as typed, commas included.
                    if (MatchExact == "Exact Keyword")
                        SearchKeyword = "\"" + SearchKeyword + "\"";
                    Microsoft.SharePoint.Client.Search.Query.KeywordQuery keywordQuery = null;
                    Microsoft.SharePoint.Client.Search.Query.SearchExecutor searchExec = null;

                    keywordQuery = new Microsoft.SharePoint.Client.Search.Query.KeywordQuery(clientContext);
                    clientContext.ExecuteQuery();

                    searchExec = new Microsoft.SharePoint.Client.Search.Query.SearchExecutor(clientContext);

                    keywordQuery = new Microsoft.SharePoint.Client.Search.Query.KeywordQuery(clientContext);
                    searchExec = new Microsoft.SharePoint.Client.Search.Query.SearchExecutor(clientContext);

                    keywordQuery.QueryText = SearchKeyword;

                    // Duplicates are kept, so near-identical documents each return a row.
                    keywordQuery.TrimDuplicates = false;
                    ClientResult<ResultTableCollection> clientResult = searchExec.ExecuteQuery(keywordQuery);
                    // clientResult is filled only by this ExecuteQuery; searchExec.ExecuteQuery
                    // above just queues the search.
                    clientContext.ExecuteQuery();


                    // Only the first result table is read; each row is a property dictionary keyed
                    // by managed property name.
                    foreach (IDictionary<string, object> row in clientResult.Value[0].ResultRows)
                    {
                        // Convert.ToString turns a null property into an empty string. A missing
                        // key throws, which ends the loop and returns the rows added so far.
                        listDocumentEntity.Add(new DocumentEntity() { DocumentUrl = Convert.ToString(row["Path"]), HighlightedSummary = Convert.ToString(row["HitHighlightedSummary"]) });
                    }

                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logged as SearchDocument with the keyword as sent, quoted when exact matching
                // was requested.
                objErrorLog.LogError(ex, "oAuthManager : SearchDocument", TenantID, LogPriority.High.ToString(), ModuleType.oAuthManager.ToString(), LogType.Exception.ToString(), new string[] { SearchKeyword });
            }
            return listDocumentEntity;
        }
        #endregion

        #region "Private Methods"

        /// <summary>
        /// Replacement callback for UriFixer: every broken hyperlink, whatever its text, gets the
        /// same fixed placeholder URI, so the package opens without the original targets.
        /// </summary>
        static Uri FixUri(string brokenUri)
        {
            return new Uri("http://broken-link/");
        }

        /// <summary>
        /// Builds a path for fileName inside rootPath and throws UnauthorizedAccessException if the
        /// resolved path leaves it. Relative roots resolve from the current directory, while
        /// Path.Combine keeps an absolute root as it is.
        /// </summary>
        private static string GetLocalStoragePath(string rootPath, string fileName)
        {
            string basePath = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, rootPath));
            // The trailing separator stops a sibling such as "root2" from passing the prefix check
            // for "root".
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            // rootPath and fileName are joined by plain concatenation, so rootPath is expected to
            // end with a separator. GetFullPath resolves ".." parts: "<guid>_..\..\x.docx" enters
            // folder "<guid>_..", climbs back to the root, then climbs out of it and is rejected.
            string fullPath = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, rootPath + fileName));
            // Case-insensitive, as Windows paths are.
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Document name resolves outside the local storage folder.");
            return fullPath;
        }

        /// <summary>
        /// Returns the parent folder URL, ending in a slash: query and fragment are dropped, a
        /// trailing slash is trimmed, and "." is resolved against the result. So
        /// .../sites/a/Doc.docx?x=1 gives .../sites/a/, and .../sites/a/b/ also gives .../sites/a/.
        /// </summary>
        public string GetParentUrl(string documentURL)
        {
            Uri u1 = new Uri(documentURL);
            Uri u2 = new Uri(u1.GetComponents(UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.UriEscaped));
            Uri parent = new Uri(u2.AbsoluteUri.TrimEnd('/'));

            // Resolving "." keeps everything up to the last slash, which is why the trailing slash
            // was trimmed first.
            return new Uri(parent, ".").OriginalString;
        }

        #endregion


    }
}
