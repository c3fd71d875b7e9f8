/*
 * Checks a contract's Word document against its stored contract record, reads template and
 * contract document rows from Azure Table storage, and sends stored files to DocuSign for
 * signature. MismatchedMetadata loads the contract row and the document file, compares each
 * content control tagged "Contracts" with the matching contract field, and saves a yes/no flag
 * plus an XML report on the document row. The two DocuSign senders fetch each blob as bytes, wrap
 * them as numbered documents and hand them to DocuSignAPI only when every file was found and all
 * credentials are present. Each method catches its own exceptions, logs them through the lazily
 * created error log and returns a default or partial result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.ErrorLogManager;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.UtilityManager;
using System.IO;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.DocumentManager.DocuSignDemo;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Cyvivik.eContracts365.DocumentManager
{
    public partial class DocumentManager
    {
        /// <summary>
        /// This function will check for mismatch metadata in the Document. This function will compare the metadata in db and the document.
        /// If any metadata mismatch then it will update the docEntity object.
        /// </summary>
        public void MismatchedMetadata(string TenantID, DocumentEntity docEntity)
        {
            // Any exception in the load, parse or save steps is logged in the catch below, so a
            // failure leaves docEntity unsaved and the caller sees no error.
            try
            {
                // Starts false and is set true by the first control whose document value differs
                // from the contract value; it is never reset.
                bool isMetadataMismatch = false;
                // The report is built by string concatenation as one <contentcontrols> root with a
                // <contentcontrol> child per compared control.
                string distinctXML = "<contentcontrols>";

                // Check for metadata mismatch is valid contract id is there
                if ((docEntity.ContractID != null) && (docEntity.ContractID != ""))
                {

                    // Get the contract details from Table Storage
                    ContractManager.ContractManager objContractManager = new ContractManager.ContractManager();
                    // The new instance is replaced at once by the lookup result, which is read
                    // like a property bag: Count, ContainsKey and an indexer giving typed values
                    // with a PropertyType.
                    IContractsEntity objIContractsEntity = new IContractsEntity();
                    // Looks up the contract row in the "Contracts" table whose RowKey equals the
                    // document's ContractID, inside the document's own partition.
                    objIContractsEntity = objUtilityManager.GetSingleEntity<IContractsEntity>(docEntity.PartitionKey, "Contracts", "RowKey", docEntity.ContractID);

                    // Get the document library field settings from table storage
                    DocumentLibrarySettingEntity objDocSet = null;
                    // The document settings are read only when the contract lookup returned some
                    // properties.
                    if (objIContractsEntity.Count != 0)
                    {
                        objDocSet = objUtilityManager.GetSingleEntityByAccountID<DocumentLibrarySettingEntity>(docEntity.PartitionKey, "DocumentSettings");
                    }

                    // Get the document stream object from Azure Blob using PartitionKey and DocumentURL
                    oAuthManager.oAuthManager objOAuthManager = new oAuthManager.oAuthManager("");
                    // This using has no braces, so it covers just the following if statement and
                    // the stream is disposed once that whole block finishes.
                    using (FileStream finalDoc = objOAuthManager.GetDocumentInFileStream(docEntity.PartitionKey, docEntity.DocumentUrl))

                    if ((finalDoc != null) && (docEntity.DocumentUrl.Split(new Char[] { '.' }).Last().ToLower() == "docx") && (docEntity.CreationMode == "Template"))
                    {
                        // Opened as editable, but the loop only reads content control properties
                        // and text.
                        using (WordprocessingDocument wdDoc = WordprocessingDocument.Open(finalDoc, true))
                        {

                        // Descendants() walks the full tree, so both block-level and inline
                        // controls are found, including controls nested inside other controls.
                        IEnumerable<OpenXmlElement> sdts = wdDoc.MainDocumentPart.RootElement.Descendants().Where(
                        e => e is SdtBlock || e is SdtRun);

                        foreach (OpenXmlElement item in sdts)
                        {
                            // A null cast result means the element is an SdtRun, handled in the
                            // else branch.
                            SdtBlock block = item as SdtBlock;
                            // Empty strings are the defaults when a control has no alias, no tag
                            // or no text, so missing parts compare as "".
                            string alias = "";
                            string tag = "";
                            string docValue = "";
                            string contValue = "";

                            if (block != null)
                            {
                                // The alias is the control's display name and is used below as the
                                // contract property name to compare against.
                                if (block.SdtProperties.GetFirstChild<SdtAlias>() != null)
                                    alias = block.SdtProperties.GetFirstChild<SdtAlias>().Val.Value;

                                if (block.SdtProperties.GetFirstChild<Tag>() != null)
                                    tag = block.SdtProperties.GetFirstChild<Tag>().Val.Value;

                                if (block.SdtContentBlock.HasChildren)
                                {
                                    // For block content with children, the text of the last
                                    // child's last child is taken, for example the last run of the
                                    // last paragraph; when that last child has no children, the
                                    // whole block text is used.
                                    if (block.GetFirstChild<SdtContentBlock>().LastChild.LastChild == null)
                                        docValue = block.SdtContentBlock.InnerText;
                                    else
                                        docValue = block.GetFirstChild<SdtContentBlock>().LastChild.LastChild.InnerText;
                                }
                                else
                                    docValue = block.SdtContentBlock.InnerText;
                            }
                            else
                            {
                                // Only SdtBlock and SdtRun pass the filter above, so this cast
                                // gets a run here.
                                SdtRun run = item as SdtRun;
                                if (run.SdtProperties.GetFirstChild<SdtAlias>() != null)
                                    alias = run.SdtProperties.GetFirstChild<SdtAlias>().Val.Value;

                                if (run.SdtProperties.GetFirstChild<Tag>() != null)
                                    tag = run.SdtProperties.GetFirstChild<Tag>().Val.Value;

                                // When the run content holds more than one child, only the last
                                // child's text is kept; otherwise all of its text is used.
                                if (run.SdtContentRun.Count() > 1)
                                    docValue = run.SdtContentRun.LastChild.InnerText;
                                else
                                    docValue = run.SdtContentRun.InnerText;
                            }
                            // Controls with any other tag are skipped and never appear in the XML
                            // report.
                            if (tag == "Contracts")
                            {
                                // When the contract has no property with this alias, contValue
                                // stays "", so any non-empty text in the document counts as a
                                // mismatch.
                                if (objIContractsEntity.ContainsKey(alias))
                                {
                                    // Dates are compared by date part only; time of day and offset
                                    // are dropped.
                                    if (objIContractsEntity[alias].PropertyType == EdmType.DateTime)
                                    {
                                        if (objIContractsEntity[alias].DateTimeOffsetValue.HasValue)
                                        {
                                            // In a custom format string "/" is the current
                                            // culture's date separator, so the expected text
                                            // depends on the server culture, e.g. 03/07/2024 under
                                            // en-US.
                                            contValue = objIContractsEntity[alias].DateTimeOffsetValue.Value.Date.ToString("MM/dd/yyyy");
                                        }
                                    }
                                    else if (objIContractsEntity[alias].PropertyType == EdmType.Double)
                                    {
                                        // Only these two money fields get currency formatting;
                                        // other doubles fall through to plain ToString().
                                        if (alias == "BaseContractValue" || alias == "ContractValue")
                                        {
                                            if (objIContractsEntity[alias].DoubleValue.HasValue)
                                            {
                                                string valStr = objIContractsEntity[alias].DoubleValue.Value.ToString();
                                                // Going through the double's string form yields a
                                                // decimal for culture-specific "C" formatting; both
                                                // conversions use the current culture.
                                                Decimal dec = Convert.ToDecimal(valStr);
                                                // The currency display style is read from the
                                                // account's Settings row on every matching control,
                                                // not once per document.
                                                SettingsEntity objCurrent = objUtilityManager.GetSingleEntityByAccountID<SettingsEntity>(docEntity.PartitionKey, "Settings");

                                                // en-GB "C" formats 1234.5 as "£1,234.50"; dropping
                                                // the first character removes the pound sign and
                                                // leaves "1,234.50".
                                                if (objCurrent.CurrencyDisplayStyle == "UK")
                                                {
                                                    String moneyformat = dec.ToString("C", new CultureInfo("en-GB"));
                                                    moneyformat = moneyformat.Substring(1);
                                                    contValue = moneyformat;
                                                }
                                                else if (objCurrent.CurrencyDisplayStyle == "CAN")
                                                {
                                                    // fr-FR "C" formats 1234.5 as "1 234,50 €"; the
                                                    // comma becomes a dot and the last two characters
                                                    // (space and euro sign) are removed, giving "1
                                                    // 234.50" with the French group separator.
                                                    String moneyformat = dec.ToString("C", new CultureInfo("fr-FR"));
                                                    moneyformat = moneyformat.Replace(',', '.');
                                                    moneyformat = moneyformat.Remove(moneyformat.Length - 2);
                                                    contValue = moneyformat;
                                                }
                                                else if (objCurrent.CurrencyDisplayStyle == "EU")
                                                {
                                                    // Formats with the sq-AL culture and removes the
                                                    // last four characters of the result.
                                                    String moneyformat = dec.ToString("C", new CultureInfo("sq-AL"));
                                                    moneyformat = moneyformat.Remove(moneyformat.Length - 4);
                                                    contValue = moneyformat;
                                                }
                                                // A zero amount is blanked so it matches an empty
                                                // control, e.g. 0 under "UK" gives "£0.00", then
                                                // "0.00", then "". Styles other than UK, CAN and EU
                                                // leave contValue "" for every amount.
                                                if (contValue == "0.00" || contValue == "0,00")
                                                {
                                                    contValue = "";
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (objIContractsEntity[alias].DoubleValue.HasValue)
                                            {
                                                // Non-money doubles use the default ToString(), so
                                                // 2.5 gives "2.5" under a culture with a dot decimal
                                                // separator.
                                                contValue = objIContractsEntity[alias].DoubleValue.Value.ToString();
                                            }
                                        }
                                    }
                                    else if (objIContractsEntity[alias].PropertyType == EdmType.Int32)
                                    {
                                        // A null Int32 leaves contValue "", which matches only an
                                        // empty control.
                                        if (objIContractsEntity[alias].Int32Value.HasValue)
                                        {
                                            contValue = objIContractsEntity[alias].Int32Value.Value.ToString();
                                        }
                                    }
                                    else if (objIContractsEntity[alias].PropertyType == EdmType.Binary)
                                    {
                                    }
                                    else
                                    {
                                        // Strings and every other type not listed above are
                                        // compared by their StringValue.
                                        contValue = objIContractsEntity[alias].StringValue;
                                    }
                                }
                                // Added to remove newline characters from the metadata.
                                contValue = Regex.Replace(contValue, @"\t|\n|\r", "");
                                // Tabs, newlines and carriage returns are removed from both sides
                                // so line breaks inside a control don't count as a difference.
                                docValue = Regex.Replace(docValue, @"\t|\n|\r", "");

                                // Here we prepare a temporary xml which will hold the metadata key-values in contract and in documents.
                                distinctXML += "<contentcontrol><metadata>" + System.Security.SecurityElement.Escape(alias) + "</metadata><contractvalue>" + System.Security.SecurityElement.Escape(contValue) + "</contractvalue><documentvalue>" + System.Security.SecurityElement.Escape(docValue) + "</documentvalue>";
                                // Compare metadata in contract and in documents. If found mismatch then flag mismatch entry.
                                if (contValue.Trim() == docValue.Trim())
                                    distinctXML += "<isidentical>yes</isidentical>";
                                else
                                {
                                    distinctXML += "<isidentical>no</isidentical>";
                                    // One differing control is enough to mark the whole document
                                    // as mismatched.
                                    isMetadataMismatch = true;
                                }
                                // Each control entry is closed only after its <isidentical> flag,
                                // so entries are complete before the next is appended.
                                distinctXML += "</contentcontrol>";
                            }
                        }
                        }
                        // Closes the root only inside the template .docx branch, after the
                        // document has been read.
                        distinctXML += "</contentcontrols>";
                    }
                    //Code added for mismatch metadata
                    if (isMetadataMismatch)
                        docEntity.IsMetadataMismatch = "Yes";
                    else
                        docEntity.IsMetadataMismatch = "No";
                    // The report is stored on the entity as UTF-8 bytes rather than as a string.
                    docEntity.ContractAndDocumentMetadata = Encoding.UTF8.GetBytes(distinctXML);
                    // Saving goes through a fresh DocumentManager instance, so state on this
                    // instance plays no part in the update.
                    DocumentManager objDocumentManager = new DocumentManager();
                    // Persists the mismatch flag and report by the document's RowKey under the
                    // given tenant.
                    objDocumentManager.UpdateDocumentOnly(TenantID, docEntity.RowKey, docEntity);
                }
            }
            catch (Exception ex)
            {
                // The error logger is created on first use and then kept on the instance for later
                // catches.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // TenantID is passed both as the account and as the extra logged parameter.
                objErrorLog.LogError(ex, "DocumentManager : MismatchedMetadata", TenantID, LogPriority.Medium.ToString(), ModuleType.Document.ToString(), LogType.AZURE.ToString(), TenantID);
            }
        }


        #region Get Template Documents

        /// <summary>
        /// This function will return the template documents of the account
        /// </summary>
        /// <param name="accountID">Context Id</param>
        /// <returns>returns TableEntity collection</returns>
        public IEnumerable<DocumentTemplateEntity> GetTemplateDocuments(string accountID)
        {
            // Stays null when the query throws, so callers must tell null (failure) from an empty
            // list (no templates).
            IEnumerable<DocumentTemplateEntity> templateDocCollection = null;

            // Table creation and query errors are logged and not rethrown.
            try
            {
                // The storage handler is created lazily and shared by the methods of this
                // instance.
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                // Template rows live in the "TemplateDocuments" table, partitioned by account ID.
                CloudTable objCloudTable = objTableStorage.GetTableReference("TemplateDocuments");
                // Creating the table if missing makes a first query on a new account return an
                // empty list rather than fail.
                objCloudTable.CreateIfNotExists();

                // Filters by partition only, so every template row of the account is returned.
                TableQuery<DocumentTemplateEntity> search =
                    new TableQuery<DocumentTemplateEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                // ToList() runs the query here, so storage errors surface inside this try instead
                // of when the caller enumerates.
                templateDocCollection = objCloudTable.ExecuteQuery(search).ToList();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : GetTemplateDocuments", accountID, LogPriority.Medium.ToString(), ModuleType.Document.ToString(), LogType.AZURE.ToString());
            }
            return templateDocCollection;
        }

        #endregion

        #region Get Documents

        /// <summary>
        /// This function will return single table entity based on the entered parameters
        /// </summary>
        /// <param name="accountID">PartitionKey</param>
        /// <param name="actualDocId">ActualDocID</param>
        /// <returns>returns TableEntity</returns>
        public DocumentEntity GetDocumentsByActualDocID(string accountID, string actualDocId)
        {
            // Returned as null when nothing matches or when the lookup fails.
            DocumentEntity entity = null;

            // Query failures are logged and the method returns null.
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                // Documents are read from the "ContractDocuments" table.
                CloudTable objCloudTable = objTableStorage.GetTableReference("ContractDocuments");
                objCloudTable.CreateIfNotExists();
                // The filter needs both the partition (account) and the ActualDocID column to
                // match.
                TableQuery<DocumentEntity> search =
                    new TableQuery<DocumentEntity>().Where(
                    TableQuery.CombineFilters(
                        TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                        TableOperators.And,
                        TableQuery.GenerateFilterCondition("ActualDocID", QueryComparisons.Equal, actualDocId)
                        )
                    );

                // Among matching rows the first whose NotoDisplay is not "True" is returned;
                // hidden rows are skipped even when they are the only match.
                entity = objCloudTable.ExecuteQuery(search).FirstOrDefault(d => d.NotoDisplay != "True");
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The actual document ID is logged as the extra parameter.
                objErrorLog.LogError(ex, "DocumentManager : GetDocumentsByDocumentUrl", accountID, LogPriority.Medium.ToString(), ModuleType.Document.ToString(), LogType.AZURE.ToString(), actualDocId);
            }

            return entity;
        }

        #endregion

        #region DocuSign

        /// <summary>
        /// Sends the document to DocuSign and returns the envelopeId and status. 
        /// </summary>
        public string[] SendDocumentForSignatureDocuV2(List<DocumentSignee> docSignee, string AccountId, string IsLicensed,
            string IntegratorKey, string Username, string Password, string tenantID, string documentID,
            string documentURL, string subject, string description, string expDays)
        {
            // Slot 0 holds status or "Fail" and slot 1 holds the message; both stay null when a
            // file is missing or any credential is empty.
            string[] strresult = new string[2];
            // Reused for each file in turn; only the current file's bytes are kept here.
            byte[] byteDoc = null;

            // Any exception turns the result into {"Fail", message} in the catch below.
            try
            {
                // Created lazily and not used again in this method.
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                // Blob access goes through the oAuth manager, which returns each file as a byte
                // array.
                oAuthManager.oAuthManager objOAuthManager = new oAuthManager.oAuthManager("");

                // URLs are '|'-separated and IDs ';'-separated, e.g. "a/x.pdf|b/y.docx|" gives two
                // URLs after the empty entries are removed.
                string[] multipleDocumentURL = documentURL.Split('|');
                string[] multipleDocumentID = documentID.Split(';');
                // Entries that are empty or whitespace are dropped so trailing separators don't
                // create empty documents.
                multipleDocumentURL = multipleDocumentURL.Where(d => !String.IsNullOrEmpty(d.Trim())).ToArray();
                multipleDocumentID = multipleDocumentID.Where(d => !String.IsNullOrEmpty(d.Trim())).ToArray();

                // One slot per remaining URL, filled in the same order.
                DocuSignDemo.Document[] documents = new DocuSignDemo.Document[multipleDocumentURL.Length];

                // k is both the next slot index and the basis for each document's 1-based ID.
                int k = 0;
                string tempFileName = string.Empty;
                bool isFileAvailable = true;
                foreach (string strdocumentUrl in multipleDocumentURL)
                {
                    // A null result means the blob could not be fetched for this tenant.
                    byteDoc = objOAuthManager.GetDocumentInByte(tenantID, strdocumentUrl);

                    if (byteDoc != null)
                    {
                        string[] docNames = strdocumentUrl.Split('/');

                        // The file name is the last '/' segment of the URL, e.g.
                        // "tenant/docs/nda.pdf" gives "nda.pdf".
                        tempFileName = docNames.Last();

                        DocuSignDemo.Document document = new DocuSignDemo.Document();
                        document.PDFBytes = byteDoc;
                        document.Name = tempFileName;
                        // The extension is the text after the last dot, so "nda.pdf" gives "pdf"
                        // and a name with no dot gives the whole name.
                        document.FileExtension = tempFileName.Split('.').Last();
                        // IDs run "1", "2", ... in URL order.
                        document.ID = Convert.ToString(k + 1);
                        documents[k] = document;
                        k++;
                    }
                    else
                    {
                        // One missing file stops the loop and cancels the whole send; nothing is
                        // sent for the files already read.
                        isFileAvailable = false;
                        break;
                    }
                }
                if (isFileAvailable)
                {
                    // All four DocuSign credentials must be non-empty; otherwise no send is
                    // attempted and the result stays empty.
                    if (!string.IsNullOrEmpty(AccountId) && !string.IsNullOrEmpty(IntegratorKey)
                        && !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password))
                    {
                        DocuSignAPI objDocusign = new DocuSignAPI(AccountId, IntegratorKey, Username, Password, IsLicensed);
                        // The API result replaces the two-slot array, so its length and contents
                        // come from SendDocumentV2.
                        strresult = objDocusign.SendDocumentV2(docSignee, documents, subject, description, expDays);
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure status and exception message are returned to the caller instead of a
                // thrown exception.
                strresult[0] = "Fail";
                strresult[1] = ex.Message;
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Signees are joined using their ToString() output to give one logged parameter.
                string paras = string.Join(",", docSignee);
                // The password is logged as "******" while the other inputs are logged as given.
                objErrorLog.LogError(ex, "DocumentManager : SendDocumentForSignatureDocu", AccountId, LogPriority.Medium.ToString(),
                    ModuleType.Document.ToString(), LogType.AZURE.ToString(), paras, IntegratorKey, Username, "******", tenantID, documentID,
                    documentURL, subject, description);
            }
            return strresult;
        }

        /// <summary>
        /// Sends the document to DocuSign and returns the envelopeId and status. 
        /// </summary>
        public string[] SendDocumentForSignatureAdvancedDocuV2(List<DocumentSignee> docSignee, string AccountId, string ContractID,
            string IsLicensed, string IntegratorKey, string Username, string Password, string tenantID, string documentID,
            string documentURL, string subject, string description, string expDays, string AutoUpdateStatus,
            string strUserName, string strExternalSignee, string strInternalSignee, string docSendForSignatureTo,
            string strSigneeEmail, string strCC, string isContracts)
        {
            // Three slots here; slot 0 takes "Fail" and slot 1 the message on exception, and all
            // stay null when nothing is sent.
            string[] strresult = new string[3];
            byte[] byteDoc = null;
            // Passed to DocuSignAPI to choose whether contract data is taken from the document.
            bool fetchContractsDataFromDocument = false;

            try
            {
                // A missing feature row leaves the toggle off.
                FeaturesEntity objnotoFeatures = null;
                // Getting the feature entity object.
                objnotoFeatures = objUtilityManager.GetSingleEntity<FeaturesEntity>(tenantID, "Features", "RowKey", "14"); // FeatureID 14 for FECTTD toggle
                // Only the exact value "ON" enables the toggle; any other status, including "on",
                // leaves it off.
                if (objnotoFeatures != null && objnotoFeatures.Status == "ON")
                {
                    fetchContractsDataFromDocument = true;
                }

                // Created lazily and not used again in this method.
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                oAuthManager.oAuthManager objOAuthManager = new oAuthManager.oAuthManager("");

                // Same splitting as in the basic sender: URLs by '|', IDs by ';', empty entries
                // removed.
                string[] multipleDocumentURL = documentURL.Split('|');
                string[] multipleDocumentID = documentID.Split(';');
                // The filtered URL and ID arrays are also handed to the API below, so their order
                // must stay in line with the document IDs.
                multipleDocumentURL = multipleDocumentURL.Where(d => !String.IsNullOrEmpty(d.Trim())).ToArray();
                multipleDocumentID = multipleDocumentID.Where(d => !String.IsNullOrEmpty(d.Trim())).ToArray();

                // One slot per URL, filled in the same order as the URLs.
                DocuSignDemo.Document[] documents = new DocuSignDemo.Document[multipleDocumentURL.Length];

                // k gives both the slot index and the 1-based document ID.
                int k = 0;
                string tempFileName = string.Empty;
                bool isFileAvailable = true;
                foreach (string strdocumentUrl in multipleDocumentURL)
                {
                    // A null result means the blob could not be fetched for this tenant.
                    byteDoc = objOAuthManager.GetDocumentInByte(tenantID, strdocumentUrl);

                    if (byteDoc != null)
                    {
                        // The file name is taken from the last '/' segment of the URL.
                        string[] docNames = strdocumentUrl.Split('/');

                        // Kept only for the current iteration; each document copies it into its
                        // own Name.
                        tempFileName = docNames.Last();

                        DocuSignDemo.Document document = new DocuSignDemo.Document();
                        document.PDFBytes = byteDoc;
                        document.Name = tempFileName;
                        document.FileExtension = tempFileName.Split('.').Last();
                        // IDs are "1", "2", ... in URL order, matching the array positions.
                        document.ID = Convert.ToString(k + 1);
                        documents[k] = document;
                        k++;
                    }
                    else
                    {
                        // A missing file cancels the whole send and leaves the result empty.
                        isFileAvailable = false;
                        break;
                    }
                }
                // Reached with every slot filled, since any missing file set the flag false.
                if (isFileAvailable)
                {
                    // All four credentials must be present before DocuSign is called.
                    if (!string.IsNullOrEmpty(AccountId) && !string.IsNullOrEmpty(IntegratorKey)
                        && !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password))
                    {
                        // IsLicensed is passed through unchanged to the DocuSign client.
                        DocuSignAPI objDocusign = new DocuSignAPI(AccountId, IntegratorKey, Username, Password, IsLicensed);

                        // Beyond the documents, this passes the contract ID, status auto-update
                        // option, signee and CC details and the contract-data toggle to
                        // SendDocumentV2Advanced.
                        strresult = objDocusign.SendDocumentV2Advanced(ContractID, docSignee, documents, subject,
                            description, expDays, fetchContractsDataFromDocument, multipleDocumentURL, multipleDocumentID,
                            tenantID, AutoUpdateStatus, strUserName, strExternalSignee, strInternalSignee, docSendForSignatureTo,
                            strSigneeEmail, strCC, isContracts);
                    }
                }
            }
            catch (Exception ex)
            {
                // Still the local three-slot array here, since a throwing API call never assigns
                // its result.
                strresult[0] = "Fail";
                strresult[1] = ex.Message;
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Signees are joined using their ToString() output to give one logged parameter.
                string paras = string.Join(",", docSignee);
                // Logged under the basic sender's name with the password masked.
                objErrorLog.LogError(ex, "DocumentManager : SendDocumentForSignatureDocu", AccountId, LogPriority.Medium.ToString(),
                    ModuleType.Document.ToString(), LogType.AZURE.ToString(), paras, IntegratorKey, Username, "******", tenantID, documentID,
                    documentURL, subject, description);
            }
            // Either the API's array, the failure pair or the untouched empty array.
            return strresult;
        }
        #endregion
    }
}
