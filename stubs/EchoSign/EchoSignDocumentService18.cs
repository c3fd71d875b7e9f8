// Stand-in for EchoSign's (Adobe Sign's) SOAP document service, version 18, and the web reference the project
// generated for it (namespace Cyvivik.eContracts365.DocumentManager.com.echosign.secure): only the members
// EchoSignatureAPI calls, answered in process from an in-memory store of documents; no request is sent. As the
// service does, a call without an API key is refused and an unknown document key is an error.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Services.Protocols;

namespace Cyvivik.eContracts365.DocumentManager.com.echosign.secure
{
    /// <summary>
    /// The stand-in's own static entry point (not part of the web reference): the documents the service holds, and
    /// what a signer does at the service (sign or decline).
    /// </summary>
    public static class EchoSignStandIn
    {
        internal class StoredDocument
        {
            public string ApiKey;
            public string Name;
            public byte[] File;
            public AgreementStatus Status;
            public List<DocumentHistoryEvent> Events = new List<DocumentHistoryEvent>();
        }

        internal static readonly object Sync = new object();
        internal static readonly Dictionary<string, StoredDocument> Documents = new Dictionary<string, StoredDocument>();

        /// <summary>The signer e-signs the document: it becomes SIGNED.</summary>
        public static void Sign(string documentKey, string signerEmail)
        {
            lock (Sync)
            {
                StoredDocument stored = EchoSignDocumentService18.Find(documentKey);
                stored.Status = AgreementStatus.SIGNED;
                stored.Events.Add(new DocumentHistoryEvent { date = DateTime.UtcNow, description = "Document e-signed by " + signerEmail });
            }
        }

        /// <summary>The signer declines to sign: the agreement is ABORTED, and the service calls the site back with that status.</summary>
        public static void Decline(string documentKey, string signerEmail)
        {
            lock (Sync)
            {
                StoredDocument stored = EchoSignDocumentService18.Find(documentKey);
                // The real service calls the site back here; in this stub nothing is sent, and
                // only the stored status and history change.
                stored.Status = AgreementStatus.ABORTED;
                stored.Events.Add(new DocumentHistoryEvent { date = DateTime.UtcNow, description = "Document declined by " + signerEmail });
            }
        }
    }

    /// <summary>The generated client of EchoSignDocumentService18.</summary>
    public class EchoSignDocumentService18
    {
        internal static EchoSignStandIn.StoredDocument Find(string documentKey)
        {
            EchoSignStandIn.StoredDocument stored;
            if (documentKey == null || !EchoSignStandIn.Documents.TryGetValue(documentKey, out stored))
                throw new SoapException("INVALID_DOCUMENT_KEY", SoapException.ClientFaultCode);
            return stored;
        }

        private static void CheckKey(string apiKey)
        {
            // Any non-empty API key passes in this stub, whereas the real service refuses a key it
            // does not recognise.
            if (string.IsNullOrEmpty(apiKey))
                throw new SoapException("INVALID_API_KEY", SoapException.ClientFaultCode);
        }

        private static string Store(string apiKey, string name, FileInfo[] fileInfos, AgreementStatus status, string action)
        {
            CheckKey(apiKey);
            if (fileInfos == null || fileInfos.Length == 0 || fileInfos[0] == null || fileInfos[0].file == null)
                throw new SoapException("MISSING_REQUIRED_ARGUMENT: fileInfos", SoapException.ClientFaultCode);
            string key = Guid.NewGuid().ToString("N").ToUpperInvariant();
            lock (EchoSignStandIn.Sync)
            {
                EchoSignStandIn.StoredDocument stored = new EchoSignStandIn.StoredDocument { ApiKey = apiKey, Name = name, File = fileInfos[0].file, Status = status };
                stored.Events.Add(new DocumentHistoryEvent { date = DateTime.UtcNow, description = action });
                EchoSignStandIn.Documents[key] = stored;
            }
            return key;
        }

        /// <summary>The account's users: the stand-in's account has none registered.</summary>
        public GetUsersInAccountResult getUsersInAccount(string apiKey)
        {
            CheckKey(apiKey);
            return new GetUsersInAccountResult { userListForAccount = new UserInfo[0] };
        }

        public GetUsersInGroupResult getUsersInGroup(string apiKey, string groupKey)
        {
            CheckKey(apiKey);
            return new GetUsersInGroupResult { userListForGroup = new UserInfo[0] };
        }

        public DocumentKey[] sendDocument(string apiKey, SenderInfo senderInfo, DocumentCreationInfo documentCreationInfo)
        {
            if (documentCreationInfo.recipients == null || documentCreationInfo.recipients.Length == 0)
                throw new SoapException("MISSING_REQUIRED_ARGUMENT: recipients", SoapException.ClientFaultCode);
            // Unlike the real service, this stub sends no email to the recipients and never calls
            // the callbackInfo URL; it only stores the document and records the send in its
            // history.
            string key = Store(apiKey, documentCreationInfo.name, documentCreationInfo.fileInfos, AgreementStatus.OUT_FOR_SIGNATURE,
                               "Document sent out for signature to " + string.Join(", ", documentCreationInfo.recipients));
            return new[] { new DocumentKey { documentKey = key } };
        }

        public LibraryDocumentCreationResult createLibraryDocument(string apiKey, SenderInfo senderInfo, LibraryDocumentCreationInfo libraryDocumentCreationInfo)
        {
            string key = Store(apiKey, libraryDocumentCreationInfo.name, libraryDocumentCreationInfo.fileInfos, AgreementStatus.DOCUMENT_LIBRARY, "Document added to the library");
            return new LibraryDocumentCreationResult { documentKey = key };
        }

        public DocumentInfo getDocumentInfo(string apiKey, string documentKey)
        {
            CheckKey(apiKey);
            lock (EchoSignStandIn.Sync)
            {
                EchoSignStandIn.StoredDocument stored = Find(documentKey);
                return new DocumentInfo { documentKey = documentKey, name = stored.Name, status = stored.Status, events = stored.Events.ToArray() };
            }
        }

        public byte[] getLatestDocument(string apiKey, string documentKey)
        {
            CheckKey(apiKey);
            lock (EchoSignStandIn.Sync)
                return Find(documentKey).File;
        }

        /// <summary>
        /// notifySigner is ignored in this stub and no email is sent, whereas the real service
        /// notifies the signers when it is true.
        /// </summary>
        public CancelDocumentResult cancelDocument(string apiKey, string documentKey, string comment, bool notifySigner)
        {
            CheckKey(apiKey);
            lock (EchoSignStandIn.Sync)
            {
                EchoSignStandIn.StoredDocument stored = Find(documentKey);
                if (stored.Status != AgreementStatus.OUT_FOR_SIGNATURE)
                    return new CancelDocumentResult { result = CancelDocumentResultEnum.DOCUMENT_NOT_EDITABLE };
                stored.Status = AgreementStatus.ABORTED;
                stored.Events.Add(new DocumentHistoryEvent { date = DateTime.UtcNow, description = comment });
                return new CancelDocumentResult { result = CancelDocumentResultEnum.CANCELLED };
            }
        }
    }

    public class SecurityOptions
    {
    }

    public class UserInfo
    {
        public string email { get; set; }
        public string userKey { get; set; }
    }

    public class SenderInfo
    {
        public string email { get; set; }
        public string userKey { get; set; }
    }

    public class GetUsersInAccountResult
    {
        public UserInfo[] userListForAccount { get; set; }
    }

    public class GetUsersInGroupResult
    {
        public UserInfo[] userListForGroup { get; set; }
    }

    public class FileInfo
    {
        public FileInfo(string fileName, string url, byte[] file)
        {
            this.fileName = fileName;
            this.url = url;
            this.file = file;
        }

        public string fileName { get; set; }
        public string url { get; set; }
        public byte[] file { get; set; }
    }

    public enum SignatureType { ESIGN }

    public enum SignatureFlow { SENDER_SIGNATURE_NOT_REQUIRED, SENDER_SIGNS_LAST }

    public class DocumentCreationInfo
    {
        public DocumentCreationInfo(string[] recipients, string[] ccs, string name, string message, FileInfo[] fileInfos,
                                    SecurityOptions securityOptions, SignatureType signatureType, SignatureFlow signatureFlow, int daysUntilSigningDeadline)
        {
            this.recipients = recipients;
            this.ccs = ccs;
            this.name = name;
            this.message = message;
            this.fileInfos = fileInfos;
            this.securityOptions = securityOptions;
            this.signatureType = signatureType;
            this.signatureFlow = signatureFlow;
            this.daysUntilSigningDeadline = daysUntilSigningDeadline;
        }

        public string[] recipients { get; set; }
        public string[] ccs { get; set; }
        public string name { get; set; }
        public string message { get; set; }
        public FileInfo[] fileInfos { get; set; }
        public SecurityOptions securityOptions { get; set; }
        public SignatureType signatureType { get; set; }
        public SignatureFlow signatureFlow { get; set; }
        public int daysUntilSigningDeadline { get; set; }
        public CallbackInfo callbackInfo { get; set; }
    }

    public class CallbackInfo
    {
        public string signedDocumentUrl { get; set; }
    }

    public class DocumentKey
    {
        public string documentKey { get; set; }
    }

    public enum LibrarySharingMode { ACCOUNT }

    public class LibraryDocumentCreationInfo
    {
        public string name { get; set; }
        public FileInfo[] fileInfos { get; set; }
        public LibrarySharingMode librarySharingMode { get; set; }
    }

    public class LibraryDocumentCreationResult
    {
        public string documentKey { get; set; }
    }

    public enum AgreementStatus { OUT_FOR_SIGNATURE, SIGNED, ABORTED, DOCUMENT_LIBRARY }

    /// <summary>Read back as XML by the web application (DocumentHistoryEvent, description).</summary>
    public class DocumentInfo
    {
        public string documentKey { get; set; }
        public string name { get; set; }
        public AgreementStatus? status { get; set; }
        public DocumentHistoryEvent[] events { get; set; }
    }

    public class DocumentHistoryEvent
    {
        public DateTime date { get; set; }
        public string description { get; set; }
    }

    public enum CancelDocumentResultEnum { CANCELLED, DOCUMENT_NOT_EDITABLE }

    public class CancelDocumentResult
    {
        public CancelDocumentResultEnum? result { get; set; }
    }
}
