// Stand-in for DocuSign's SOAP API 3.0 (DSAPIService) and the service proxy that the project generated for it
// (namespace Cyvivik.eContracts365.DocumentManager.DocuSignDemo): only the members DocuSignAPI and DocumentManager call.
// The client is a real WCF ClientBase, so that the caller's OperationContextScope and its X-DocuSign-Authentication
// header work as they do with the real proxy; its operations are answered in process from an in-memory store of
// envelopes, and no request is sent. As the service does, a call without the authentication header is refused.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;

namespace Cyvivik.eContracts365.DocumentManager.DocuSignDemo
{
    /// <summary>
    /// The stand-in's own static entry point (not part of the proxy): the envelopes the service holds, and what a
    /// recipient does at the service (sign).
    /// </summary>
    public static class DocuSignStandIn
    {
        internal class StoredEnvelope
        {
            public string AccountId;
            public Envelope Envelope;
            public EnvelopeStatusCode Status;
            public DateTime Created;
            public DateTime Completed;
            public string VoidReason;
            public List<string> Events = new List<string>();
        }

        internal static readonly object Sync = new object();
        internal static readonly Dictionary<string, StoredEnvelope> Envelopes = new Dictionary<string, StoredEnvelope>();

        /// <summary>Every recipient signs the envelope: it becomes Completed.</summary>
        public static void SignEnvelope(string envelopeID)
        {
            lock (Sync)
            {
                StoredEnvelope stored = DSAPIServiceSoapClient.Find(envelopeID);
                stored.Status = EnvelopeStatusCode.Completed;
                stored.Completed = DateTime.UtcNow;
                foreach (Recipient recipient in stored.Envelope.Recipients ?? new Recipient[0])
                    stored.Events.Add("Signed by " + recipient.UserName);
            }
        }
    }

    [ServiceContract]
    public interface DSAPIServiceSoap
    {
        [OperationContract]
        EnvelopeStatus RequestStatusEx(string EnvelopeID);
    }

    /// <summary>The generated client of DSAPIService.</summary>
    public class DSAPIServiceSoapClient : ClientBase<DSAPIServiceSoap>, DSAPIServiceSoap
    {
        public DSAPIServiceSoapClient()
            : base(new BasicHttpsBinding(), new EndpointAddress("https://127.0.0.1/api/3.0/dsapi.asmx"))
        {
        }

        internal static DocuSignStandIn.StoredEnvelope Find(string envelopeID)
        {
            DocuSignStandIn.StoredEnvelope stored;
            if (envelopeID == null || !DocuSignStandIn.Envelopes.TryGetValue(envelopeID, out stored))
                throw new FaultException("ENVELOPE_DOES_NOT_EXIST: The envelope specified is invalid.");
            return stored;
        }

        /// <summary>The service refuses a call whose X-DocuSign-Authentication header is missing or incomplete.</summary>
        private static void Authenticate()
        {
            object property = null;
            if (OperationContext.Current != null)
                OperationContext.Current.OutgoingMessageProperties.TryGetValue(HttpRequestMessageProperty.Name, out property);
            HttpRequestMessageProperty request = property as HttpRequestMessageProperty;
            string credentials = request == null ? null : request.Headers["X-DocuSign-Authentication"];
            if (string.IsNullOrEmpty(credentials))
                throw new FaultException("USER_AUTHENTICATION_FAILED: The user name or password is not correct.");
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(credentials);
            foreach (string name in new[] { "Username", "Password", "IntegratorKey" })
            {
                XmlNode node = xml.DocumentElement.SelectSingleNode(name);
                if (node == null || string.IsNullOrEmpty(node.InnerText))
                    throw new FaultException("USER_AUTHENTICATION_FAILED: The user name or password is not correct.");
            }
        }

        private static EnvelopeStatus Store(Envelope envelope, EnvelopeStatusCode status)
        {
            Authenticate();
            if (envelope.Documents == null || envelope.Documents.Length == 0 || envelope.Documents.Any(d => d == null || d.PDFBytes == null))
                throw new FaultException("ENVELOPE_HAS_NO_DOCUMENTS: The envelope has no document.");
            if (envelope.Recipients == null || envelope.Recipients.Length == 0)
                throw new FaultException("ENVELOPE_HAS_NO_RECIPIENTS: The envelope has no recipient.");
            string id = Guid.NewGuid().ToString();
            lock (DocuSignStandIn.Sync)
            {
                DocuSignStandIn.StoredEnvelope stored = new DocuSignStandIn.StoredEnvelope
                {
                    AccountId = envelope.AccountId,
                    Envelope = envelope,
                    Status = status,
                    Created = DateTime.UtcNow
                };
                stored.Events.Add(status == EnvelopeStatusCode.Sent ? "Sent" : "Created");
                DocuSignStandIn.Envelopes[id] = stored;
            }
            return Status(id);
        }

        private static EnvelopeStatus Status(string envelopeID)
        {
            lock (DocuSignStandIn.Sync)
            {
                DocuSignStandIn.StoredEnvelope stored = Find(envelopeID);
                return new EnvelopeStatus
                {
                    EnvelopeID = envelopeID,
                    Status = stored.Status,
                    Created = stored.Created,
                    Completed = stored.Completed,
                    Email = stored.Envelope.Recipients.Select(r => r.Email).FirstOrDefault(),
                    Subject = stored.Envelope.Subject,
                    RecipientStatuses = stored.Envelope.Recipients.Select(r => new RecipientStatus
                    {
                        Email = r.Email,
                        UserName = r.UserName,
                        Status = stored.Status == EnvelopeStatusCode.Completed ? RecipientStatusCode.Completed : RecipientStatusCode.Sent
                    }).ToArray()
                };
            }
        }

        public EnvelopeStatus CreateAndSendEnvelope(Envelope Envelope)
        {
            return Store(Envelope, EnvelopeStatusCode.Sent);
        }

        public EnvelopeStatus CreateEnvelope(Envelope Envelope)
        {
            return Store(Envelope, EnvelopeStatusCode.Created);
        }

        /// <summary>The URL of the sender's view of a created envelope; it returns to ReturnURL.</summary>
        public string RequestSenderToken(string EnvelopeID, string AccountID, string ReturnURL)
        {
            Authenticate();
            Find(EnvelopeID);
            return "https://127.0.0.1/Member/StartInSession.aspx?StartConsole=1&t=" + Guid.NewGuid() + "&DocuEnvelope=" + EnvelopeID + "&send=1&ReturnURL=" + Uri.EscapeDataString(ReturnURL);
        }

        public EnvelopeStatus RequestStatusEx(string EnvelopeID)
        {
            Authenticate();
            return Status(EnvelopeID);
        }

        public Envelope RequestEnvelope(string EnvelopeID, bool IncludeDocumentBytes)
        {
            Authenticate();
            // IncludeDocumentBytes is ignored, and the stored Envelope object itself is returned,
            // document bytes included. The service sends a copy over SOAP, and sends no bytes when
            // the flag is false.
            lock (DocuSignStandIn.Sync)
                return Find(EnvelopeID).Envelope;
        }

        /// <summary>The envelope's documents, then its certificate of completion as the last PDF.</summary>
        public DocumentPDFs RequestDocumentPDFsEx(string EnvelopeID)
        {
            Authenticate();
            lock (DocuSignStandIn.Sync)
            {
                DocuSignStandIn.StoredEnvelope stored = Find(EnvelopeID);
                List<DocumentPDF> pdfs = stored.Envelope.Documents.Select(d => new DocumentPDF { Name = d.Name, PDFBytes = d.PDFBytes }).ToList();
                // The certificate of completion here is a line of UTF-8 text, not the PDF the
                // service returns.
                pdfs.Add(new DocumentPDF { Name = "Summary", PDFBytes = Encoding.UTF8.GetBytes("Certificate of completion: envelope " + EnvelopeID + ", " + stored.Status) });
                return new DocumentPDFs { DocumentPDF = pdfs.ToArray() };
            }
        }

        public XmlNode EnvelopeAuditEvents(string EnvelopeID)
        {
            Authenticate();
            lock (DocuSignStandIn.Sync)
            {
                DocuSignStandIn.StoredEnvelope stored = Find(EnvelopeID);
                XmlDocument xml = new XmlDocument();
                XmlElement root = xml.CreateElement("AuditEvents");
                xml.AppendChild(root);
                foreach (string action in stored.Events)
                {
                    // Each event holds only an Action element. The service's audit events also
                    // carry fields such as the user and the time.
                    XmlElement evt = xml.CreateElement("Event");
                    XmlElement field = xml.CreateElement("Action");
                    field.InnerText = action;
                    evt.AppendChild(field);
                    root.AppendChild(evt);
                }
                return root;
            }
        }

        public void DeleteEnvelopes(DeleteEnvelopesArg DeleteEnvelopesArg)
        {
            Authenticate();
            lock (DocuSignStandIn.Sync)
            {
                foreach (string id in DeleteEnvelopesArg.EnvelopeIds)
                    if (Find(id).AccountId == DeleteEnvelopesArg.AccountId)
                        DocuSignStandIn.Envelopes.Remove(id);
            }
        }

        public void VoidEnvelope(string EnvelopeID, string Reason)
        {
            Authenticate();
            lock (DocuSignStandIn.Sync)
            {
                DocuSignStandIn.StoredEnvelope stored = Find(EnvelopeID);
                // The service voids only sent or delivered envelopes, but this check also lets a
                // Created draft be voided.
                if (stored.Status == EnvelopeStatusCode.Completed || stored.Status == EnvelopeStatusCode.Voided)
                    throw new FaultException("ENVELOPE_CANNOT_VOID_INVALID_STATE: Only envelopes in the Sent or Delivered state may be voided.");
                stored.Status = EnvelopeStatusCode.Voided;
                stored.VoidReason = Reason;
                stored.Events.Add("Voided: " + Reason);
            }
        }
    }

    public class Envelope
    {
        public string AccountId { get; set; }
        public Document[] Documents { get; set; }
        public Recipient[] Recipients { get; set; }
        public Tab[] Tabs { get; set; }
        public string Subject { get; set; }
        public string EmailBlurb { get; set; }
        public Notification Notification { get; set; }
        public EventNotification EventNotification { get; set; }
    }

    public class Document
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public byte[] PDFBytes { get; set; }
        public string FileExtension { get; set; }
    }

    public class Recipient
    {
        public string ID { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public RecipientTypeCode Type { get; set; }
        public ushort RoutingOrder { get; set; }
        public bool RoutingOrderSpecified { get; set; }
    }

    public enum RecipientTypeCode { Signer }

    public class Tab
    {
        public string RecipientID { get; set; }
        public TabTypeCode Type { get; set; }
        public AnchorTab AnchorTabItem { get; set; }
    }

    public enum TabTypeCode { InitialHere, SignHere, FullName, DateSigned, Title }

    public class AnchorTab
    {
        public string AnchorTabString { get; set; }
        public double XOffset { get; set; }
        public double YOffset { get; set; }
        public UnitTypeCode Unit { get; set; }
        public bool IgnoreIfNotPresent { get; set; }
        public bool IgnoreIfNotPresentSpecified { get; set; }
        public bool CaseSensitive { get; set; }
        public bool CaseSensitiveSpecified { get; set; }
        public bool MatchWholeWord { get; set; }
        public bool MatchWholeWordSpecified { get; set; }
    }

    public enum UnitTypeCode { Mms }

    public class Notification
    {
        public Expirations Expirations { get; set; }
    }

    public class Expirations
    {
        public bool ExpireEnabled { get; set; }
        public string ExpireAfter { get; set; }
    }

    public class EventNotification
    {
        public string URL { get; set; }
        public bool LoggingEnabled { get; set; }
        public bool RequireAcknowledgment { get; set; }
        public bool UseSoapInterface { get; set; }
        public bool IncludeCertificateWithSoap { get; set; }
        public bool SignMessageWithX509Cert { get; set; }
        public bool IncludeDocuments { get; set; }
        public bool IncludeEnvelopeVoidReason { get; set; }
        public bool IncludeTimeZone { get; set; }
        public bool IncludeSenderAccountAsCustomField { get; set; }
        public bool IncludeCertificateOfCompletion { get; set; }
        public EnvelopeEvent[] EnvelopeEvents { get; set; }
        public RecipientEvent[] RecipientEvents { get; set; }
    }

    public class EnvelopeEvent
    {
        public EnvelopeEventStatusCode EnvelopeEventStatusCode { get; set; }
    }

    public enum EnvelopeEventStatusCode { Completed, Declined, Voided }

    public class RecipientEvent
    {
        public RecipientEventStatusCode RecipientEventStatusCode { get; set; }
    }

    public enum RecipientEventStatusCode { Sent, Delivered, Completed, Declined }

    public class EnvelopeStatus
    {
        public string EnvelopeID { get; set; }
        public EnvelopeStatusCode Status { get; set; }
        public DateTime Created { get; set; }
        public DateTime Completed { get; set; }
        public string Email { get; set; }
        public string Subject { get; set; }
        public RecipientStatus[] RecipientStatuses { get; set; }
    }

    public enum EnvelopeStatusCode { Created, Sent, Completed, Voided }

    public class RecipientStatus
    {
        public string Email { get; set; }
        public string UserName { get; set; }
        public RecipientStatusCode Status { get; set; }
    }

    public enum RecipientStatusCode { Sent, Completed }

    public class DocumentPDFs
    {
        public DocumentPDF[] DocumentPDF { get; set; }
    }

    public class DocumentPDF
    {
        public string Name { get; set; }
        public byte[] PDFBytes { get; set; }
    }

    public class DeleteEnvelopesArg
    {
        public string AccountId { get; set; }
        public string[] EnvelopeIds { get; set; }
    }
}
