/*
 * Sends documents for electronic signature through the DocuSign SOAP service and reads back
 * envelope status, signed PDFs and audit details. An instance holds one account's credentials.
 * Each public method builds an XML credentials header, opens a service client, attaches the header
 * inside an OperationContextScope and makes one service call. The send methods build an envelope
 * with one recipient per signee, an expiry in days and an event subscription whose callback points
 * at SiteUrl plus "/Documents/CallbackDocuSign". SendDocumentV2 and SendDocumentV2Advanced also
 * place five anchor-text tabs per signee. Every public method first needs all four credential
 * strings non-empty and catches and logs any exception inside its try block, reporting failure
 * only through its return value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Azure;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Net;
using System.Web.Configuration;
using System.Xml;
using System.IO;
using System.Net.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Cyvivik.eContracts365.DocumentManager.DocuSignDemo;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;

namespace Cyvivik.eContracts365.DocumentManager
{
    /// <summary>
    /// Each instance is bound to one account through its constructor arguments, and the methods
    /// share nothing but those fields and the error logger, so separate instances can serve
    /// separate accounts. No call order is needed: any public method can be called on its own after
    /// construction.
    /// </summary>
    public class DocuSignAPI
    {
        #region ---------------------Private Memebers ----------------
        /// <summary>
        /// Resolves the public base URL of the site. The cloud service setting wins; if it is
        /// empty, the web.config appSettings value is used; if both are empty the result is null. A
        /// null result is concatenated as an empty string, so the callback URL becomes just
        /// "/Documents/CallbackDocuSign".
        /// </summary>
        private static string SiteUrl
        {
            get
            {
                // Each branch reads the setting a second time to return it, so the value checked
                // and the value returned come from two separate reads of the same source.
                if (!string.IsNullOrEmpty(CloudConfigurationManager.GetSetting("SiteUrl")))
                    return CloudConfigurationManager.GetSetting("SiteUrl");
                else if (!string.IsNullOrEmpty(Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"))))
                    return Convert.ToString(WebConfigurationManager.AppSettings.Get("SiteUrl"));
                else
                    return null;
            }
        }

        /// <summary>
        /// The account user name. It is inserted as is between the Username tags of the
        /// authentication header built by every method.
        /// </summary>
        private string username = "";
        /// <summary>
        /// The account password. It goes into the same header, and if it is empty every method
        /// skips its service call.
        /// </summary>
        private string password = "";
        /// <summary>
        /// The integrator key, the third value in the authentication header and the third field the
        /// credential guard checks.
        /// </summary>
        private string integratorKey = "";
        /// <summary>
        /// The account ID. It is set on new envelopes and on delete requests, and passed to the
        /// error log as the context of every logged failure.
        /// </summary>
        private string accountId = "";
        /// <summary>
        /// Only the exact, case-sensitive string "Yes" switches a client to the fixed endpoint
        /// address. Any other value, including null or "yes", keeps the address from the client's
        /// configuration.
        /// </summary>
        private string isLicensed = "";
        /// <summary>
        /// One logger per instance. Each catch block re-creates it if it has become null before
        /// logging.
        /// </summary>
        eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
        #endregion

        /// <summary>
        /// Stores the five values without checking them. Empty credentials are not rejected here:
        /// they make every method return its default result without contacting the service.
        /// </summary>
        public DocuSignAPI(string AccountID, string IntegratorKey, string Username, string Password, string IsLicensed)
        {
            username = Username;
            password = Password;
            integratorKey = IntegratorKey;
            accountId = AccountID;
            isLicensed = IsLicensed;
        }



        #region ------------------------Public Methods ---------------------------------

        /// <summary>
        /// Sends one document to the signees in a single step. The result has two elements: [0] is
        /// "OK" or "Fail", and [1] is the new envelope ID on success, the exception message on
        /// failure, or "" when a credential is missing (no log entry is written in that case). No
        /// tabs are added here, so signature fields come only from the document itself.
        /// </summary>
        public string[] SendDocument(List<DocumentSignee> docSignee, string docname, byte[] filebytes, string subject, string testMessage, string expDays)
        {
            string[] retValue = new string[2];
            retValue[0] = "Fail";
            retValue[1] = "";

            try
            {
                // If any of the four credential values is null or empty, the whole body is skipped
                // and the default {"Fail", ""} is returned.
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(integratorKey) && !string.IsNullOrEmpty(accountId))
                {
                    // ServicePointManager.SecurityProtocol is a process-wide static setting, so
                    // this forces TLS 1.2 for every later outbound connection in the application
                    // domain, not only this call.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    Envelope enve = new Envelope();
                    // The message text becomes the email body that the service sends to
                    // recipients.
                    enve.EmailBlurb = testMessage;

                    // Expire emails after x number of days.
                    Notification notif = new Notification();
                    Expirations expir = new Expirations();
                    expir.ExpireEnabled = true;
                    // The day count is passed through as a string and is not parsed or
                    // range-checked here, so any value the service rejects surfaces through the
                    // catch block as "Fail".
                    expir.ExpireAfter = expDays;
                    notif.Expirations = expir;
                    enve.Notification = notif;
                    List<DocuSignDemo.Tab> t = new List<DocuSignDemo.Tab>();

                    // Each signee's Order is used twice: as the recipient ID string and, via
                    // Convert.ToUInt16, as the routing order. For example, Order "2" gives ID "2"
                    // and routing order 2. A non-numeric Order throws FormatException and a value
                    // above 65535 throws OverflowException, and either one ends in the catch
                    // block. RoutingOrderSpecified must be true, or the serializer leaves
                    // RoutingOrder out of the request.
                    Recipient[] recips = docSignee.Select(u => new Recipient()
                    {
                        Email = u.Email,
                        UserName = u.Name,
                        Type = RecipientTypeCode.Signer,
                        ID = u.Order,
                        RoutingOrder = Convert.ToUInt16(u.Order),
                        RoutingOrderSpecified = true
                    }).ToArray();
                    enve.Recipients = recips;
                    Document doc = new Document();
                    doc.PDFBytes = filebytes;
                    doc.Name = docname;
                    // The extension is the text after the last dot. "offer.v2.pdf" gives "pdf",
                    // and a name with no dot gives the whole name.
                    doc.FileExtension = (docname.Split('.')).Last();
                    // The only document in the envelope, so the fixed ID "1" cannot clash with
                    // another document.
                    doc.ID = "1";
                    enve.Documents = new Document[] { doc };
                    enve.Subject = subject;
                    // The header carries the user name, password and integrator key as one XML
                    // string. The values are concatenated raw, not XML-escaped.
                    string XMLDSCred = "<DocuSignCredentials><Username>" + username + "</Username><Password>" + password + "</Password><IntegratorKey>" + integratorKey + "</IntegratorKey></DocuSignCredentials>";
                    EnvelopeEvent en = new EnvelopeEvent();
                    en.EnvelopeEventStatusCode = EnvelopeEventStatusCode.Completed;
                    // Subscribes the callback to the envelope reaching completed, declined or
                    // voided.
                    EnvelopeEvent[] envEvents = { new EnvelopeEvent(){ EnvelopeEventStatusCode=EnvelopeEventStatusCode.Completed},
                                                  new EnvelopeEvent(){ EnvelopeEventStatusCode=EnvelopeEventStatusCode.Declined},
                                                  new EnvelopeEvent(){ EnvelopeEventStatusCode=EnvelopeEventStatusCode.Voided}
                                                };
                    // Also subscribes to each recipient's sent, delivered, completed and declined
                    // transitions, so the callback can follow progress one signer at a time.
                    RecipientEvent[] recEvents = { new RecipientEvent(){ RecipientEventStatusCode= RecipientEventStatusCode.Sent     },
                                                   new RecipientEvent(){ RecipientEventStatusCode= RecipientEventStatusCode.Delivered},
                                                   new RecipientEvent(){ RecipientEventStatusCode= RecipientEventStatusCode.Completed },
                                                   new RecipientEvent(){ RecipientEventStatusCode= RecipientEventStatusCode.Declined  }
                    };
                    EventNotification notifications = new EventNotification();
                    notifications.EnvelopeEvents = envEvents;
                    // The URL the service posts event messages to. It depends on SiteUrl being
                    // resolvable from configuration.
                    notifications.URL = SiteUrl + "/Documents/CallbackDocuSign";
                    notifications.LoggingEnabled = true;
                    // With acknowledgement required, the callback endpoint has to answer each
                    // posted event.
                    notifications.RequireAcknowledgment = true;
                    // UseSoapInterface false means events are posted as plain XML rather than as
                    // SOAP calls, which is why the certificate and signing options below are
                    // switched off.
                    notifications.UseSoapInterface = false;
                    notifications.IncludeCertificateWithSoap = false;
                    notifications.SignMessageWithX509Cert = false;
                    // The callback payload also carries the documents, the void reason, the time
                    // zone, the sender account and the certificate of completion, so the callback
                    // handler can store the signed result without another call.
                    notifications.IncludeDocuments = true;
                    notifications.IncludeEnvelopeVoidReason = true;
                    notifications.IncludeTimeZone = true;
                    notifications.IncludeSenderAccountAsCustomField = true;
                    notifications.IncludeCertificateOfCompletion = true;
                    notifications.RecipientEvents = recEvents;
                    enve.EventNotification = notifications;

                    enve.AccountId = accountId;
                    // The using block disposes the client after the call, whether the call
                    // succeeds or throws.
                    using (DSAPIServiceSoapClient Uploads = new DSAPIServiceSoapClient())
                    {
                        // Only licensed accounts are redirected to the production endpoint. Other
                        // accounts use the address configured for the client.
                        if (isLicensed == "Yes")
                            Uploads.Endpoint.Address = new EndpointAddress("https://www.docusign.net/api/3.0/dsapi.asmx");
                        // The scope makes OperationContext.Current refer to this client's channel.
                        // The header is attached to the outgoing message properties inside it, so
                        // it applies only to calls made before the scope ends.
                        using (new OperationContextScope(Uploads.InnerChannel))
                        {
                            var httpRequestProperty = new HttpRequestMessageProperty();
                            httpRequestProperty.Headers.Add("X-DocuSign-Authentication", XMLDSCred);
                            // Storing the property under HttpRequestMessageProperty.Name is what
                            // makes WCF add the authentication header to the HTTP request.
                            OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = httpRequestProperty;

                            // Creates the envelope and sends it to the recipients in one call. The
                            // returned status supplies the envelope ID that callers keep for later
                            // status and download calls.
                            EnvelopeStatus EnvelopeStatus = Uploads.CreateAndSendEnvelope(enve);
                            retValue[0] = "OK";
                            retValue[1] = EnvelopeStatus.EnvelopeID;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception, including the Order conversion errors above, turns the result
                // into "Fail" with the exception message in [1].
                retValue[0] = "Fail";
                retValue[1] = ex.Message;
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // string.Join uses each signee's ToString() to build the log text.
                var signees = string.Join(",", docSignee);
                // The file bytes are decoded as UTF-8 text so they can be written to the log with
                // the other request values.
                var filecontent = Encoding.UTF8.GetString(filebytes);
                // The trailing array records the signees, document name, file content, subject and
                // message of the failed request.
                objErrorLog.LogError(ex, "DocuSignAPI : SendDocument", accountId, LogPriority.Error.ToString(), ModuleType.DocuSign.ToString(), LogType.Exception.ToString(), new string[]{signees ,docname,filecontent,subject, testMessage});
            }
            return retValue;
        }


        /// <summary>
        /// Like SendDocument, but the caller supplies ready-made Document objects, including their
        /// IDs, and anchor tabs are added for every signee. The result has the same two-element
        /// shape: status, then envelope ID or error message.
        /// </summary>
        public string[] SendDocumentV2(List<DocumentSignee> docSignee, Document[] documents, string subject, string testMessage, string expDays)
        {
            string[] retValue = new string[2];
            retValue[0] = "Fail";
            retValue[1] = "";

            try
            {
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(integratorKey) && !string.IsNullOrEmpty(accountId))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    Envelope enve = new Envelope();
                    enve.EmailBlurb = testMessage;

                    // Expire emails after x number of days.
                    Notification notif = new Notification();
                    Expirations expir = new Expirations();
                    expir.ExpireEnabled = true;
                    expir.ExpireAfter = expDays;
                    notif.Expirations = expir;
                    enve.Notification = notif;
                    List<DocuSignDemo.Tab> t = new List<DocuSignDemo.Tab>();

                    Recipient[] recips = docSignee.Select(u => new Recipient()
                    {
                        Email = u.Email,
                        UserName = u.Name,
                        Type = RecipientTypeCode.Signer,
                        ID = u.Order,
                        RoutingOrder = Convert.ToUInt16(u.Order),
                        RoutingOrderSpecified = true
                    }).ToArray();
                    enve.Recipients = recips;
                    // The array is used exactly as given. Document IDs and extensions must already
                    // be set by the caller.
                    enve.Documents = documents;
                    enve.Subject = subject;
                    string XMLDSCred = "<DocuSignCredentials><Username>" + username + "</Username><Password>" + password + "</Password><IntegratorKey>" + integratorKey + "</IntegratorKey></DocuSignCredentials>";
                    EnvelopeEvent en = new EnvelopeEvent();
                    en.EnvelopeEventStatusCode = EnvelopeEventStatusCode.Completed;
                    EnvelopeEvent[] envEvents = { new EnvelopeEvent(){ EnvelopeEventStatusCode=EnvelopeEventStatusCode.Completed},
                                                  new EnvelopeEvent(){ EnvelopeEventStatusCode=EnvelopeEventStatusCode.Declined},
                                                  new EnvelopeEvent(){ EnvelopeEventStatusCode=EnvelopeEventStatusCode.Voided}
                                                };
                    RecipientEvent[] recEvents = { new RecipientEvent(){ RecipientEventStatusCode= RecipientEventStatusCode.Sent     },
                                                   new RecipientEvent(){ RecipientEventStatusCode= RecipientEventStatusCode.Delivered},
                                                   new RecipientEvent(){ RecipientEventStatusCode= RecipientEventStatusCode.Completed },
                                                   new RecipientEvent(){ RecipientEventStatusCode= RecipientEventStatusCode.Declined  }
                    };
                    EventNotification notifications = new EventNotification();
                    notifications.EnvelopeEvents = envEvents;
                    notifications.URL = SiteUrl + "/Documents/CallbackDocuSign";
                    notifications.LoggingEnabled = true;
                    notifications.RequireAcknowledgment = true;
                    notifications.UseSoapInterface = false;
                    notifications.IncludeCertificateWithSoap = false;
                    notifications.SignMessageWithX509Cert = false;
                    notifications.IncludeDocuments = true;
                    notifications.IncludeEnvelopeVoidReason = true;
                    notifications.IncludeTimeZone = true;
                    notifications.IncludeSenderAccountAsCustomField = true;
                    notifications.IncludeCertificateOfCompletion = true;
                    notifications.RecipientEvents = recEvents;
                    enve.EventNotification = notifications;

                    enve.AccountId = accountId;

                    int count = 0;
                    // The tab array has exactly five slots per signee, filled in order by count:
                    // sign, initial, date signed, title, full name. With 3 signees it has 15
                    // slots, and signee j fills indexes 5j to 5j+4. Adding or removing a tab in
                    // the loop means changing the multiplier too.
                    enve.Tabs = new DocuSignDemo.Tab[5 * docSignee.Count()];
                    for (int j = 0; j < docSignee.Count(); j++)
                    {

                        DocumentSignee docSign = docSignee[j];

                        // Each anchor places its field at zero millimetre offset from the
                        // placeholder text. Because of IgnoreIfNotPresent, a placeholder missing
                        // from the documents drops that tab instead of failing the send.
                        AnchorTab anchorsign = new AnchorTab();
                        anchorsign.XOffset = 0;
                        anchorsign.YOffset = 0;
                        anchorsign.Unit = UnitTypeCode.Mms;
                        anchorsign.IgnoreIfNotPresent = true;
                        anchorsign.IgnoreIfNotPresentSpecified = true;
                        anchorsign.CaseSensitive = false;
                        // CaseSensitiveSpecified is false, so CaseSensitive is left out of the
                        // request and the service default applies. The other Specified flags are
                        // true, so their values are sent.
                        anchorsign.CaseSensitiveSpecified = false;
                        anchorsign.MatchWholeWord = true;
                        anchorsign.MatchWholeWordSpecified = true;
                        // The placeholder text is built from Order, so a signee with Order "2" is
                        // placed at "{sign_2}" in the documents.
                        anchorsign.AnchorTabString = "{sign_" + docSign.Order + "}";
                        Tab signhere = new Tab();
                        // RecipientID matches the recipient ID set from the same Order above,
                        // which ties the tab to that signee.
                        signhere.RecipientID = docSign.Order;
                        signhere.Type = TabTypeCode.SignHere;
                        signhere.AnchorTabItem = anchorsign;
                        enve.Tabs[count] = signhere;
                        count++;

                        AnchorTab anchorinitial = new AnchorTab();
                        anchorinitial.XOffset = 0;
                        anchorinitial.YOffset = 0;
                        anchorinitial.Unit = UnitTypeCode.Mms;
                        anchorinitial.IgnoreIfNotPresent = true;
                        anchorinitial.IgnoreIfNotPresentSpecified = true;
                        anchorinitial.CaseSensitive = false;
                        anchorinitial.CaseSensitiveSpecified = false;
                        anchorinitial.MatchWholeWord = true;
                        anchorinitial.MatchWholeWordSpecified = true;
                        // Initials go where the document contains "{initial_" plus the signee's
                        // Order and "}".
                        anchorinitial.AnchorTabString = "{initial_" + docSign.Order + "}";
                        Tab initialhere = new Tab();
                        initialhere.RecipientID = docSign.Order;
                        initialhere.Type = TabTypeCode.InitialHere;
                        initialhere.AnchorTabItem = anchorinitial;
                        enve.Tabs[count] = initialhere;
                        count++;

                        AnchorTab anchorDate = new AnchorTab();
                        anchorDate.XOffset = 0;
                        anchorDate.YOffset = 0;
                        anchorDate.Unit = UnitTypeCode.Mms;
                        anchorDate.IgnoreIfNotPresent = true;
                        anchorDate.IgnoreIfNotPresentSpecified = true;
                        anchorDate.CaseSensitive = false;
                        anchorDate.CaseSensitiveSpecified = false;
                        anchorDate.MatchWholeWord = true;
                        anchorDate.MatchWholeWordSpecified = true;
                        // The date-signed field for the signee is anchored at "{datesigned_" plus
                        // Order plus "}".
                        anchorDate.AnchorTabString = "{datesigned_" + docSign.Order + "}";
                        Tab dateSign = new Tab();
                        dateSign.RecipientID = docSign.Order;
                        dateSign.Type = TabTypeCode.DateSigned;
                        dateSign.AnchorTabItem = anchorDate;
                        enve.Tabs[count] = dateSign;
                        count++;


                        AnchorTab anchorTitle = new AnchorTab();
                        anchorTitle.XOffset = 0;
                        anchorTitle.YOffset = 0;
                        anchorTitle.Unit = UnitTypeCode.Mms;
                        anchorTitle.IgnoreIfNotPresent = true;
                        anchorTitle.IgnoreIfNotPresentSpecified = true;
                        anchorTitle.CaseSensitive = false;
                        anchorTitle.CaseSensitiveSpecified = false;
                        anchorTitle.MatchWholeWord = true;
                        anchorTitle.MatchWholeWordSpecified = true;
                        // The title field is anchored at "{title_" plus Order plus "}".
                        anchorTitle.AnchorTabString = "{title_" + docSign.Order + "}";
                        Tab titleGet = new Tab();
                        titleGet.RecipientID = docSign.Order;
                        titleGet.Type = TabTypeCode.Title;
                        titleGet.AnchorTabItem = anchorTitle;
                        enve.Tabs[count] = titleGet;
                        count++;


                        AnchorTab anchorfullname = new AnchorTab();
                        anchorfullname.XOffset = 0;
                        anchorfullname.YOffset = 0;
                        anchorfullname.Unit = UnitTypeCode.Mms;
                        anchorfullname.IgnoreIfNotPresent = true;
                        anchorfullname.IgnoreIfNotPresentSpecified = true;
                        anchorfullname.CaseSensitive = false;
                        anchorfullname.CaseSensitiveSpecified = false;
                        anchorfullname.MatchWholeWord = true;
                        anchorfullname.MatchWholeWordSpecified = true;
                        // The full-name field, the fifth and last slot for this signee, is
                        // anchored at "{fullname_" plus Order plus "}".
                        anchorfullname.AnchorTabString = "{fullname_" + docSign.Order + "}";
                        Tab fullnameGet = new Tab();
                        fullnameGet.RecipientID = docSign.Order;
                        fullnameGet.Type = TabTypeCode.FullName;
                        fullnameGet.AnchorTabItem = anchorfullname;
                        enve.Tabs[count] = fullnameGet;
                        count++;
                    }

                    // The send step is the same as in SendDocument: optional endpoint override,
                    // header scope, then CreateAndSendEnvelope.
                    using (DSAPIServiceSoapClient Uploads = new DSAPIServiceSoapClient())
                    {
                        if (isLicensed == "Yes")
                            Uploads.Endpoint.Address = new EndpointAddress("https://www.docusign.net/api/3.0/dsapi.asmx");
                        using (new OperationContextScope(Uploads.InnerChannel))
                        {
                            var httpRequestProperty = new HttpRequestMessageProperty();
                            httpRequestProperty.Headers.Add("X-DocuSign-Authentication", XMLDSCred);
                            OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = httpRequestProperty;

                            EnvelopeStatus EnvelopeStatus = Uploads.CreateAndSendEnvelope(enve);
                            retValue[0] = "OK";
                            retValue[1] = EnvelopeStatus.EnvelopeID;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                retValue[0] = "Fail";
                retValue[1] = ex.Message;
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                var signees = string.Join(",",docSignee);
                // The log keeps the signees, subject and message. The documents themselves are not
                // logged here.
                objErrorLog.LogError(ex, "DocuSignAPI : SendDocument", accountId, LogPriority.Error.ToString(), ModuleType.DocuSign.ToString(), LogType.Exception.ToString(), new string[] { signees, subject, testMessage });
            }
            return retValue;
        }



        /// <summary>
        /// Builds the same tabbed envelope as SendDocumentV2 and, when docusignAdvFeature is true,
        /// creates it without sending it. It then saves the request details to table storage and
        /// returns a sender-view URL in [2] so the user can finish and send the envelope. When
        /// docusignAdvFeature is false, no service operation is called and the result stays
        /// {"Fail", "", ""}.
        /// </summary>
        public string[] SendDocumentV2Advanced(string ContractID, List<DocumentSignee> docSignee, Document[] documents, string subject, string testMessage, string expDays, bool docusignAdvFeature, string[] documentURLArr, string[] documentIDArr, string tenantID, string AutoUpdateStatus, string strUserName, string strExternalSignee, string strInternalSignee, string docSendForSignatureTo, string strSigneeEmail, string strCC, string isContracts)
        {
            string[] retValue = new string[3];
            retValue[0] = "Fail";
            retValue[1] = "";
            retValue[2] = "";

            // Both arrays are joined before the try block, so a null array throws
            // ArgumentNullException straight to the caller. For example, {"12","15"} becomes
            // "12;15", and URLs are joined with "|".
            string documentIDs = string.Join(";", documentIDArr);
            string documentURLs = string.Join("|", documentURLArr);
            try
            {
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(integratorKey) && !string.IsNullOrEmpty(accountId))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    Envelope enve = new Envelope();
                    enve.EmailBlurb = testMessage;

                    // Expire emails after x number of days.
                    Notification notif = new Notification();
                    Expirations expir = new Expirations();
                    expir.ExpireEnabled = true;
                    expir.ExpireAfter = expDays;
                    notif.Expirations = expir;
                    enve.Notification = notif;
                    List<DocuSignDemo.Tab> t = new List<DocuSignDemo.Tab>();

                    Recipient[] recips = docSignee.Select(u => new Recipient()
                    {
                        Email = u.Email,
                        UserName = u.Name,
                        Type = RecipientTypeCode.Signer,
                        ID = u.Order,
                        RoutingOrder = Convert.ToUInt16(u.Order),
                        RoutingOrderSpecified = true
                    }).ToArray();
                    enve.Recipients = recips;
                    enve.Documents = documents;
                    enve.Subject = subject;
                    string XMLDSCred = "<DocuSignCredentials><Username>" + username + "</Username><Password>" + password + "</Password><IntegratorKey>" + integratorKey + "</IntegratorKey></DocuSignCredentials>";
                    EnvelopeEvent en = new EnvelopeEvent();
                    en.EnvelopeEventStatusCode = EnvelopeEventStatusCode.Completed;
                    EnvelopeEvent[] envEvents = { new EnvelopeEvent(){ EnvelopeEventStatusCode=EnvelopeEventStatusCode.Completed},
                                                  new EnvelopeEvent(){ EnvelopeEventStatusCode=EnvelopeEventStatusCode.Declined},
                                                  new EnvelopeEvent(){ EnvelopeEventStatusCode=EnvelopeEventStatusCode.Voided}
                                                };
                    RecipientEvent[] recEvents = { new RecipientEvent(){ RecipientEventStatusCode= RecipientEventStatusCode.Sent     },
                                                   new RecipientEvent(){ RecipientEventStatusCode= RecipientEventStatusCode.Delivered},
                                                   new RecipientEvent(){ RecipientEventStatusCode= RecipientEventStatusCode.Completed },
                                                   new RecipientEvent(){ RecipientEventStatusCode= RecipientEventStatusCode.Declined  }
                    };
                    EventNotification notifications = new EventNotification();
                    notifications.EnvelopeEvents = envEvents;
                    notifications.URL = SiteUrl + "/Documents/CallbackDocuSign";
                    notifications.LoggingEnabled = true;
                    notifications.RequireAcknowledgment = true;
                    notifications.UseSoapInterface = false;
                    notifications.IncludeCertificateWithSoap = false;
                    notifications.SignMessageWithX509Cert = false;
                    notifications.IncludeDocuments = true;
                    notifications.IncludeEnvelopeVoidReason = true;
                    notifications.IncludeTimeZone = true;
                    notifications.IncludeSenderAccountAsCustomField = true;
                    notifications.IncludeCertificateOfCompletion = true;
                    notifications.RecipientEvents = recEvents;
                    enve.EventNotification = notifications;

                    enve.AccountId = accountId;

                    int count = 0;
                    // The tab layout is the same as in SendDocumentV2: five tabs per signee,
                    // filled in the order sign, initial, date signed, title, full name.
                    enve.Tabs = new DocuSignDemo.Tab[5 * docSignee.Count()];
                    for (int j = 0; j < docSignee.Count(); j++)
                    {

                        DocumentSignee docSign = docSignee[j];

                        AnchorTab anchorsign = new AnchorTab();
                        anchorsign.XOffset = 0;
                        anchorsign.YOffset = 0;
                        anchorsign.Unit = UnitTypeCode.Mms;
                        anchorsign.IgnoreIfNotPresent = true;
                        anchorsign.IgnoreIfNotPresentSpecified = true;
                        anchorsign.CaseSensitive = false;
                        anchorsign.CaseSensitiveSpecified = false;
                        anchorsign.MatchWholeWord = true;
                        anchorsign.MatchWholeWordSpecified = true;
                        anchorsign.AnchorTabString = "{sign_" + docSign.Order + "}";
                        Tab signhere = new Tab();
                        signhere.RecipientID = docSign.Order;
                        signhere.Type = TabTypeCode.SignHere;
                        signhere.AnchorTabItem = anchorsign;
                        enve.Tabs[count] = signhere;
                        count++;

                        AnchorTab anchorinitial = new AnchorTab();
                        anchorinitial.XOffset = 0;
                        anchorinitial.YOffset = 0;
                        anchorinitial.Unit = UnitTypeCode.Mms;
                        anchorinitial.IgnoreIfNotPresent = true;
                        anchorinitial.IgnoreIfNotPresentSpecified = true;
                        anchorinitial.CaseSensitive = false;
                        anchorinitial.CaseSensitiveSpecified = false;
                        anchorinitial.MatchWholeWord = true;
                        anchorinitial.MatchWholeWordSpecified = true;
                        anchorinitial.AnchorTabString = "{initial_" + docSign.Order + "}";
                        Tab initialhere = new Tab();
                        initialhere.RecipientID = docSign.Order;
                        initialhere.Type = TabTypeCode.InitialHere;
                        initialhere.AnchorTabItem = anchorinitial;
                        enve.Tabs[count] = initialhere;
                        count++;

                        AnchorTab anchorDate = new AnchorTab();
                        anchorDate.XOffset = 0;
                        anchorDate.YOffset = 0;
                        anchorDate.Unit = UnitTypeCode.Mms;
                        anchorDate.IgnoreIfNotPresent = true;
                        anchorDate.IgnoreIfNotPresentSpecified = true;
                        anchorDate.CaseSensitive = false;
                        anchorDate.CaseSensitiveSpecified = false;
                        anchorDate.MatchWholeWord = true;
                        anchorDate.MatchWholeWordSpecified = true;
                        anchorDate.AnchorTabString = "{datesigned_" + docSign.Order + "}";
                        Tab dateSign = new Tab();
                        dateSign.RecipientID = docSign.Order;
                        dateSign.Type = TabTypeCode.DateSigned;
                        dateSign.AnchorTabItem = anchorDate;
                        enve.Tabs[count] = dateSign;
                        count++;


                        AnchorTab anchorTitle = new AnchorTab();
                        anchorTitle.XOffset = 0;
                        anchorTitle.YOffset = 0;
                        anchorTitle.Unit = UnitTypeCode.Mms;
                        anchorTitle.IgnoreIfNotPresent = true;
                        anchorTitle.IgnoreIfNotPresentSpecified = true;
                        anchorTitle.CaseSensitive = false;
                        anchorTitle.CaseSensitiveSpecified = false;
                        anchorTitle.MatchWholeWord = true;
                        anchorTitle.MatchWholeWordSpecified = true;
                        anchorTitle.AnchorTabString = "{title_" + docSign.Order + "}";
                        Tab titleGet = new Tab();
                        titleGet.RecipientID = docSign.Order;
                        titleGet.Type = TabTypeCode.Title;
                        titleGet.AnchorTabItem = anchorTitle;
                        enve.Tabs[count] = titleGet;
                        count++;


                        AnchorTab anchorfullname = new AnchorTab();
                        anchorfullname.XOffset = 0;
                        anchorfullname.YOffset = 0;
                        anchorfullname.Unit = UnitTypeCode.Mms;
                        anchorfullname.IgnoreIfNotPresent = true;
                        anchorfullname.IgnoreIfNotPresentSpecified = true;
                        anchorfullname.CaseSensitive = false;
                        anchorfullname.CaseSensitiveSpecified = false;
                        anchorfullname.MatchWholeWord = true;
                        anchorfullname.MatchWholeWordSpecified = true;
                        anchorfullname.AnchorTabString = "{fullname_" + docSign.Order + "}";
                        Tab fullnameGet = new Tab();
                        fullnameGet.RecipientID = docSign.Order;
                        fullnameGet.Type = TabTypeCode.FullName;
                        fullnameGet.AnchorTabItem = anchorfullname;
                        enve.Tabs[count] = fullnameGet;
                        count++;
                    }

                    using (DSAPIServiceSoapClient Uploads = new DSAPIServiceSoapClient())
                    {
                        if (isLicensed == "Yes")
                            Uploads.Endpoint.Address = new EndpointAddress("https://www.docusign.net/api/3.0/dsapi.asmx");
                        using (new OperationContextScope(Uploads.InnerChannel))
                        {
                            var httpRequestProperty = new HttpRequestMessageProperty();
                            httpRequestProperty.Headers.Add("X-DocuSign-Authentication", XMLDSCred);
                            OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = httpRequestProperty;
                            // All of the storage and sender-view work depends on this flag.
                            if(docusignAdvFeature == true)                            
                            {
                                // CreateEnvelope only creates the envelope. Recipients are not
                                // emailed until the sender completes it in the view opened by the
                                // URL requested below.
                                EnvelopeStatus EnvelopeStatus = Uploads.CreateEnvelope(enve);
                                retValue[0] = "OK";
                                retValue[1] = EnvelopeStatus.EnvelopeID;

                                // The saved row holds everything needed to resume this request
                                // later: the tenant as partition key, a generated row key, the
                                // joined document IDs and URLs, and the original send options.
                                TableStorageHandler tblStorageHandler = new TableStorageHandler();
                                AdvancedDocuSign objDocuSignAdv = new AdvancedDocuSign();
                                objDocuSignAdv.PartitionKey = tenantID;
                                objDocuSignAdv.ContractID = ContractID;
                                objDocuSignAdv.RowKey = tblStorageHandler.GenerateRowKey();
                                objDocuSignAdv.DocumentID = documentIDs;
                                objDocuSignAdv.DocumentURL = documentURLs;
                                objDocuSignAdv.ExpDays = expDays;
                                objDocuSignAdv.AutoUpdateStatus = AutoUpdateStatus;
                                objDocuSignAdv.CC = strCC;
                                objDocuSignAdv.UserName = strUserName;
                                objDocuSignAdv.InternalSignee = strInternalSignee;
                                objDocuSignAdv.ExternalSignee = strExternalSignee;
                                objDocuSignAdv.SendForSignatureTo = docSendForSignatureTo;
                                objDocuSignAdv.SigneeEmail = strSigneeEmail;
                                objDocuSignAdv.IsContract = isContracts;
                                objDocuSignAdv.Created = DateTime.UtcNow;
                                objDocuSignAdv.Modified = DateTime.UtcNow;
                                objDocuSignAdv.Subject = subject;
                                objDocuSignAdv.Message = testMessage;
                                // The row is written before the sender token is requested, so the
                                // row key in the return URL already exists. If this insert throws,
                                // the envelope has still been created, but the catch block reports
                                // "Fail".
                                tblStorageHandler.Insert("AdvancedDocuSignDetails", objDocuSignAdv, true);

                                // The third argument is the return URL used after the sender view
                                // closes. It carries the row key and the tenant ID so the
                                // AdvancedDocusign page can load the saved row.
                                string SenderViewURL = Uploads.RequestSenderToken(EnvelopeStatus.EnvelopeID, accountId, SiteUrl + "/Documents/AdvancedDocusign?key=" + objDocuSignAdv.RowKey+"&accountId="+tenantID);
                                retValue[2] = SenderViewURL;
                            }                            
                        }
                    }
                }                

            }
            catch (Exception ex)
            {
                retValue[0] = "Fail";
                retValue[1] = ex.Message;

                // All three elements are reset, so a failure after the envelope was created still
                // reports no envelope ID and no sender URL.
                retValue[2] = "";
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                var signees = string.Join(",", docSignee);                
                objErrorLog.LogError(ex, "DocuSignAPI : SendDocument", accountId, LogPriority.Error.ToString(), ModuleType.DocuSign.ToString(), LogType.Exception.ToString(), new string[] { signees, subject, testMessage });
            }
            return retValue;
        }


        /// <summary>
        /// Returns the envelope's status as the enum member name, for example "Completed". It
        /// returns "" when a credential is missing or the call fails, and failures are logged with
        /// the envelope ID.
        /// </summary>
        public string getDocumentStatus(string EnvelopeID)
        {
            
            string retStatus = "";
            try
            {
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(integratorKey) && !string.IsNullOrEmpty(accountId))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    string XMLDSCred = "<DocuSignCredentials><Username>" + username + "</Username><Password>" + password + "</Password><IntegratorKey>" + integratorKey + "</IntegratorKey></DocuSignCredentials>";
                    // This client is not wrapped in a using block, unlike the clients in the send
                    // methods.
                    DSAPIServiceSoapClient Uploads = new DSAPIServiceSoapClient();
                    if (isLicensed == "Yes")
                        Uploads.Endpoint.Address = new EndpointAddress("https://www.docusign.net/api/3.0/dsapi.asmx");
                    using (new OperationContextScope(Uploads.InnerChannel))
                    {
                        var httpRequestProperty = new HttpRequestMessageProperty();
                        httpRequestProperty.Headers.Add("X-DocuSign-Authentication", XMLDSCred);
                        OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = httpRequestProperty;

                        EnvelopeStatus es = Uploads.RequestStatusEx(EnvelopeID);
                        // ToString on the status enum gives the member name, not a number.
                        retStatus = es.Status.ToString();
                    }
                }


            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocuSignAPI : getDocumentStatus", accountId, LogPriority.Error.ToString(), ModuleType.DocuSign.ToString(), LogType.Exception.ToString(), new string[] { EnvelopeID });
            }
            return retStatus;
        }

        /// <summary>
        /// Requests the envelope's PDFs and returns a MemoryStream built from the bytes the loop
        /// below picks. It returns null when a credential is missing, when the call fails, or when
        /// the loop body never runs.
        /// </summary>
        public Stream GetSignedDocument(string EnvelopeID)
        {
            Stream fileMemStream = null;
            try
            {
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(integratorKey) && !string.IsNullOrEmpty(accountId))
                {

                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    string XMLDSCred = "<DocuSignCredentials><Username>" + username + "</Username><Password>" + password + "</Password><IntegratorKey>" + integratorKey + "</IntegratorKey></DocuSignCredentials>";
                    DSAPIServiceSoapClient Uploads = new DSAPIServiceSoapClient();
                    if (isLicensed == "Yes")
                        Uploads.Endpoint.Address = new EndpointAddress("https://www.docusign.net/api/3.0/dsapi.asmx");
                    using (new OperationContextScope(Uploads.InnerChannel))
                    {
                        var httpRequestProperty = new HttpRequestMessageProperty();
                        httpRequestProperty.Headers.Add("X-DocuSign-Authentication", XMLDSCred);
                        OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = httpRequestProperty;

                        // The reply's DocumentPDF array holds one entry per PDF returned for the
                        // envelope.
                        DocumentPDFs pdfs = Uploads.RequestDocumentPDFsEx(EnvelopeID);
                        DocumentPDF[] docPDFs = pdfs.DocumentPDF;
                        for (int i = 0; i < docPDFs.Length - 1; i++)
                        {
                            byte[] pdfBytes = docPDFs[i].PDFBytes;
                            fileMemStream = new MemoryStream(pdfBytes);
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
                objErrorLog.LogError(ex, "DocuSignAPI : GetSignedDocument", accountId, LogPriority.Error.ToString(), ModuleType.DocuSign.ToString(), LogType.Exception.ToString(), new string[] { EnvelopeID });
            }
            return fileMemStream;
        }


        /// <summary>
        /// Returns the envelope's PDF entries exactly as the service sends them, leaving the choice
        /// among them to the caller. It returns null when a credential is missing or the call
        /// fails.
        /// </summary>
        public DocumentPDF[] GetSignedDocumentPDF(string EnvelopeID)
        {
            DocumentPDF[] docPDFs = null;

            try
            {
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(integratorKey) && !string.IsNullOrEmpty(accountId))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    string XMLDSCred = "<DocuSignCredentials><Username>" + username + "</Username><Password>" + password + "</Password><IntegratorKey>" + integratorKey + "</IntegratorKey></DocuSignCredentials>";
                    DSAPIServiceSoapClient Uploads = new DSAPIServiceSoapClient();
                    if (isLicensed == "Yes")
                        Uploads.Endpoint.Address = new EndpointAddress("https://www.docusign.net/api/3.0/dsapi.asmx");
                    using (new OperationContextScope(Uploads.InnerChannel))
                    {
                        var httpRequestProperty = new HttpRequestMessageProperty();
                        httpRequestProperty.Headers.Add("X-DocuSign-Authentication", XMLDSCred);
                        OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = httpRequestProperty;

                        DocumentPDFs pdfs = Uploads.RequestDocumentPDFsEx(EnvelopeID);
                        docPDFs = pdfs.DocumentPDF;                        
                    }
                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocuSignAPI : GetSignedDocumentPDF", accountId, LogPriority.Error.ToString(), ModuleType.DocuSign.ToString(), LogType.Exception.ToString(), new string[] { EnvelopeID });
            }
            return docPDFs;
        }


        /// <summary>
        /// Combines three service calls (envelope definition, status and audit events) into one XML
        /// document rooted at DocumentInfo. The document contains the dates, sender email, subject,
        /// status, expiry days, email body, one Users element per recipient and the raw audit
        /// events. When a credential is missing or any step throws, it returns an empty XmlDocument
        /// with no root element.
        /// </summary>
        public XmlDocument GetDocumentDetails(string EnvelopeID)
        {
            XmlDocument xmlDocRet = new XmlDocument();

            try
            {
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(integratorKey) && !string.IsNullOrEmpty(accountId))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    string XMLDSCred = "<DocuSignCredentials><Username>" + username + "</Username><Password>" + password + "</Password><IntegratorKey>" + integratorKey + "</IntegratorKey></DocuSignCredentials>";
                    DSAPIServiceSoapClient Uploads = new DSAPIServiceSoapClient();
                    if (isLicensed == "Yes")
                        Uploads.Endpoint.Address = new EndpointAddress("https://www.docusign.net/api/3.0/dsapi.asmx");
                    using (new OperationContextScope(Uploads.InnerChannel))
                    {
                        var httpRequestProperty = new HttpRequestMessageProperty();
                        httpRequestProperty.Headers.Add("X-DocuSign-Authentication", XMLDSCred);
                        OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = httpRequestProperty;

                        Envelope requestEnvelo = null;
                        requestEnvelo = Uploads.RequestEnvelope(EnvelopeID, false);

                        // A null Notification throws here and sends control to the catch block,
                        // which returns an empty document.
                        Expirations envExpire = requestEnvelo.Notification.Expirations;
                        EnvelopeStatus envStatus = Uploads.RequestStatusEx(EnvelopeID);
                        // An envelope without expiry settings gives an empty ExpiresIn element.
                        string expAfter = envExpire != null ? envExpire.ExpireAfter : "";
                        XmlNode xmlnodeAudits = Uploads.EnvelopeAuditEvents(EnvelopeID);
                        // Values are inserted as raw text, so dates appear in their ToString form
                        // and the content is not XML-escaped here.
                        string strDetails = "<DocumentInfo><Completed>" + envStatus.Completed + "</Completed><Created>" + envStatus.Created + "</Created>" +
                                            "<Email>" + envStatus.Email + "</Email><Subject>" + envStatus.Subject + "</Subject><Status>" + envStatus.Status +
                                            "</Status><ExpiresIn>" + expAfter + "</ExpiresIn><EmailBlurb>" + requestEnvelo.EmailBlurb + "</EmailBlurb><Recipients>";
                        // Each recipient status adds one Users element with email, status and user
                        // name, in the order the service returns them.
                        foreach (RecipientStatus recStatus in envStatus.RecipientStatuses)
                        {
                            strDetails += "<Users><Email>" + recStatus.Email + "</Email>" +
                                            "<Status>" + recStatus.Status + "</Status>" +
                                            "<UserName>" + recStatus.UserName + "</UserName></Users>";
                        }
                            
                        // The audit events' inner XML is inserted unchanged inside DocEvents.
                        strDetails = strDetails + "</Recipients><DocEvents>" + xmlnodeAudits.InnerXml + "</DocEvents>" + "</DocumentInfo>";
                        // Escapes only bare ampersands. "R&D" becomes "R&amp;D", while existing
                        // entities such as "&amp;", "&lt;" or "&#38;" are left as they are.
                        // Without this step, an ampersand in a subject or name would make LoadXml
                        // throw.
                        strDetails = Regex.Replace(strDetails, "&(?!(amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);)", "&amp;");
                        // LoadXml throws on any other malformed content, such as a raw "<" in a
                        // value, and the catch block then returns the empty document.
                        xmlDocRet.LoadXml(strDetails);

                    }
                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocuSignAPI : GetDocumentDetails", accountId, LogPriority.Error.ToString(), ModuleType.DocuSign.ToString(), LogType.Exception.ToString(), new string[] { EnvelopeID });
            }

            return xmlDocRet;
        }

        /// <summary>
        /// Deletes one envelope by wrapping its ID in the batch delete argument along with the
        /// account ID. The returned XmlDocument is always new and empty, whether or not the delete
        /// succeeded, so success can only be seen in the error log.
        /// </summary>
        public XmlDocument DeleteEnvelope(string EnvelopeID)
        {
            XmlDocument xmlDocRet = new XmlDocument();
            try
            {
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(integratorKey) && !string.IsNullOrEmpty(accountId))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    string XMLDSCred = "<DocuSignCredentials><Username>" + username + "</Username><Password>" + password + "</Password><IntegratorKey>" + integratorKey + "</IntegratorKey></DocuSignCredentials>";
                    DSAPIServiceSoapClient Uploads = new DSAPIServiceSoapClient();
                    if (isLicensed == "Yes")
                        Uploads.Endpoint.Address = new EndpointAddress("https://www.docusign.net/api/3.0/dsapi.asmx");
                    using (new OperationContextScope(Uploads.InnerChannel))
                    {
                        var httpRequestProperty = new HttpRequestMessageProperty();
                        httpRequestProperty.Headers.Add("X-DocuSign-Authentication", XMLDSCred);
                        OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = httpRequestProperty;

                        DeleteEnvelopesArg delenvo = new DeleteEnvelopesArg();
                        delenvo.AccountId = accountId;
                        // A one-element array: only the given envelope is included in the request.
                        delenvo.EnvelopeIds = new string[] { EnvelopeID };
                        Uploads.DeleteEnvelopes(delenvo);

                    }
                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocuSignAPI : GetDocumentDetails", accountId, LogPriority.Error.ToString(), ModuleType.DocuSign.ToString(), LogType.Exception.ToString(), new string[] { EnvelopeID });
            }

            return xmlDocRet;
        }
        /// <summary>
        /// Voids one envelope, passing the caller's reason to the service. Like DeleteEnvelope, it
        /// always returns a new empty XmlDocument, and failures appear only in the error log with
        /// the envelope ID.
        /// </summary>
        public XmlDocument VoidEnvelope(string EnvelopeID, string Reason)
        {
            XmlDocument xmlDocRet = new XmlDocument();

            try
            {
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(integratorKey) && !string.IsNullOrEmpty(accountId))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    string XMLDSCred = "<DocuSignCredentials><Username>" + username + "</Username><Password>" + password + "</Password><IntegratorKey>" + integratorKey + "</IntegratorKey></DocuSignCredentials>";
                    DSAPIServiceSoapClient Uploads = new DSAPIServiceSoapClient();
                    if (isLicensed == "Yes")
                        Uploads.Endpoint.Address = new EndpointAddress("https://www.docusign.net/api/3.0/dsapi.asmx");
                    using (new OperationContextScope(Uploads.InnerChannel))
                    {
                        var httpRequestProperty = new HttpRequestMessageProperty();
                        httpRequestProperty.Headers.Add("X-DocuSign-Authentication", XMLDSCred);
                        OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = httpRequestProperty;

                        // The reason string is passed through unchecked.
                        Uploads.VoidEnvelope(EnvelopeID, Reason);

                    }
                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocuSignAPI : GetDocumentDetails", accountId, LogPriority.Error.ToString(), ModuleType.DocuSign.ToString(), LogType.Exception.ToString(), new string[] { EnvelopeID });
            }

            return xmlDocRet;
        }
        #endregion

    }
}
