// Stand-in for RightSignature's REST API (XML over HTTPS, one API token per account) and its .NET client class
// RightSignatureAPI, which the project calls from its DocumentManager namespace: only the members DocumentManager and
// the web application call, answered in process from an in-memory store of documents; no request is sent. As the
// service does, a request without an API token is refused and an unknown guid is an error.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Cyvivik.eContracts365.DocumentManager
{
    public class RightSignatureAPI
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, XElement> Documents = new Dictionary<string, XElement>();

        private readonly string apiKey;

        public RightSignatureAPI(string apiKey)
        {
            this.apiKey = apiKey;
        }

        private void CheckKey()
        {
            if (string.IsNullOrEmpty(apiKey))
                throw new WebException("The remote server returned an error: (401) Unauthorized.");
        }

        /// <summary>
        /// Sends a document (base64) for signature to the signees, copying the cc's; answers
        /// &lt;document&gt;&lt;status&gt;sent&lt;/status&gt;&lt;guid&gt;...&lt;/guid&gt;&lt;/document&gt;.
        /// </summary>
        public XDocument SendDocument(string base64Document, string fileName, string subject, string description, string signees, string cc, string expiresIn)
        {
            CheckKey();
            byte[] bytes = Convert.FromBase64String(base64Document);
            if (bytes.Length == 0)
                throw new WebException("The remote server returned an error: (422) Unprocessable Entity.");
            string guid = Guid.NewGuid().ToString("N").ToUpperInvariant();
            XElement document = new XElement("document",
                new XElement("guid", guid),
                new XElement("state", "pending"),
                new XElement("original-filename", fileName),
                new XElement("subject", subject),
                new XElement("message", description),
                new XElement("expires-in", expiresIn),
                new XElement("recipients",
                    (signees ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => new XElement("recipient", new XElement("email", s.Trim()), new XElement("role-id", "signer"))),
                    (cc ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => new XElement("recipient", new XElement("email", s.Trim()), new XElement("role-id", "cc")))));
            lock (Sync)
                Documents[guid] = document;
            return new XDocument(new XElement("document", new XElement("status", "sent"), new XElement("guid", guid)));
        }

        /// <summary>The document's details: guid, state, file name, subject, message and recipients.</summary>
        public XDocument GetDocumentDetails(string guid)
        {
            CheckKey();
            lock (Sync)
            {
                XElement document;
                if (guid == null || !Documents.TryGetValue(guid, out document))
                    throw new WebException("The remote server returned an error: (404) Not Found.");
                return new XDocument(new XElement(document));
            }
        }
    }
}
