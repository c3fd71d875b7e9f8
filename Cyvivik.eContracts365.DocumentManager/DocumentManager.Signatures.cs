/*
 * Stores, queries and sends documents for signature. Rows in the "DocumentInSignature" Azure table
 * are merged or filtered, and documents are downloaded as bytes and passed to the
 * RightSignatureAPI or EchoSignatureAPI wrapper. Every public method shares the objTableStorage
 * and objErrorLog fields, and whichever method first needs them creates them. No method lets an
 * exception escape: each logs it through objErrorLog and reports failure through its return value
 * (false, null, a "Fail" pair or an empty string).
 */
using System;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Xml.Serialization;
using System.IO;
using Microsoft.WindowsAzure.Storage.Table;
using System.Collections.Generic;
using Cyvivik.eContracts365.oAuthManager;
using System.Xml.Linq;
using System.Linq;
using System.Web;

namespace Cyvivik.eContracts365.DocumentManager
{
    public partial class DocumentManager
    {
        /// <summary>
        /// Merges documentRecord into the "DocumentInSignature" table and returns true. On any
        /// exception it logs the record serialized as XML and returns false.
        /// </summary>
        public bool UpdateDocumentSendForSignature(string tenantID, DocumentInSignature documentRecord)
        {   
            try
            {
                // The handler is created on first use and reused by later calls on the same
                // instance.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                objTableStorage.Merge("DocumentInSignature", documentRecord, true);
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The whole record is serialized with XmlSerializer so the log holds the exact
                // entity whose merge failed.
                StringWriter stWriter = new StringWriter();
                XmlSerializer xmlser = new XmlSerializer(documentRecord.GetType());
                xmlser.Serialize(stWriter, documentRecord);
                string xml = stWriter.ToString();

                objErrorLog.LogError(ex, "DocumentManager : " + "UpdateDocumentSendForSignature", tenantID, LogPriority.Medium.ToString(), ModuleType.PDFDocument.ToString(), LogType.WCFAPI.ToString(), xml);
                return false;
            }

        }

        /// <summary>
        /// Returns rows of "DocumentInSignature" that match every non-empty argument, joined with
        /// And. Returns null if anything throws.
        /// </summary>
        public IEnumerable<DocumentInSignature> GetDocumentSendForSignature(string tenantID, string signID, string documentID, string status)
        {
            IEnumerable<DocumentInSignature> lstDocSend = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // CreateIfNotExists means a query against a new storage account returns an empty
                // result rather than failing for a missing table.
                CloudTable cloudTable = objTableStorage.GetTableReference("DocumentInSignature");
                // Create the table if it doesn't exist.
                cloudTable.CreateIfNotExists();

                // Each condition is added only when its argument is non-empty. For example,
                // tenantID "t1" with status "Sent" gives "(PartitionKey eq 't1') and (Status eq
                // 'Sent')", and signID and documentID are ignored.
                string filter = string.Empty;

                // tenantID is checked first, so the filter is always empty here and its condition
                // becomes the start of the filter.
                if (!string.IsNullOrEmpty(tenantID))
                {
                    if (string.IsNullOrEmpty(filter))
                    {
                        filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);
                    }
                }

                if (!string.IsNullOrEmpty(signID))
                {
                    if (string.IsNullOrEmpty(filter))
                    {
                        filter = TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, signID);
                    }
                    else
                    {
                        filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, signID));
                    }
                }

                if (!string.IsNullOrEmpty(status))
                {
                    if (string.IsNullOrEmpty(filter))
                    {
                        filter = TableQuery.GenerateFilterCondition("Status", QueryComparisons.Equal, status);
                    }
                    else
                    {
                        filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("Status", QueryComparisons.Equal, status));
                    }
                }

                if (!string.IsNullOrEmpty(documentID))
                {
                    if (string.IsNullOrEmpty(filter))
                    {
                        filter = TableQuery.GenerateFilterCondition("DocumentID", QueryComparisons.Equal, documentID);
                    }
                    else
                    {
                        filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("DocumentID", QueryComparisons.Equal, documentID));
                    }
                }

                TableQuery<DocumentInSignature> queryDoc = new TableQuery<DocumentInSignature>()
                    .Where(filter);

                // lstDocSend stays null if any step above throws, and the method returns that
                // null.
                lstDocSend = cloudTable.ExecuteQuery(queryDoc);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "DocumentManager : " + "GetDocumentSendForSignature", tenantID, LogPriority.High.ToString(), ModuleType.PDFDocument.ToString(), LogType.WCFAPI.ToString(), signID, documentID, status);
            }

            return lstDocSend;
        }

        /// <summary>
        /// Returns rows for the tenant whose Signed column equals the signed argument, always
        /// narrowed to Status "In Progress".
        /// </summary>
        public IEnumerable<DocumentInSignature> GetDocumentSigned(string tenantID, string signed)
        {
            IEnumerable<DocumentInSignature> lstDocSend = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CloudTable cloudTable = objTableStorage.GetTableReference("DocumentInSignature");
                // Create the table if it doesn't exist.
                cloudTable.CreateIfNotExists();

                string filter = string.Empty;

                if (!string.IsNullOrEmpty(tenantID))
                {
                    if (string.IsNullOrEmpty(filter))
                    {
                        filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, tenantID);
                    }
                }

                if (!string.IsNullOrEmpty(signed))
                {
                    if (string.IsNullOrEmpty(filter))
                    {
                        filter = TableQuery.GenerateFilterCondition("Signed", QueryComparisons.Equal, signed);
                    }
                    else
                    {
                        filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("Signed", QueryComparisons.Equal, signed));
                    }
                }

                // The "In Progress" condition is appended unconditionally, after the optional
                // tenant and signed conditions.
                filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("Status", QueryComparisons.Equal, "In Progress"));

                TableQuery<DocumentInSignature> queryDoc = new TableQuery<DocumentInSignature>()
                    .Where(filter);

                lstDocSend = cloudTable.ExecuteQuery(queryDoc);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The signed value is logged with tenantID so the failing query can be reproduced.
                objErrorLog.LogError(ex, "DocumentManager : " + "GetDocumentSigned", tenantID, LogPriority.High.ToString(), ModuleType.PDFDocument.ToString(), LogType.WCFAPI.ToString(), signed);
            }

            return lstDocSend;
        }


        /// <summary>
        /// Returns a two-element array: {"OK", guid from the service reply} on success, {"Fail",
        /// exception message} on error. It returns {null, null} when no document bytes are
        /// returned.
        /// </summary>
        public string[] SendDocumentForSignature(string apikey, string tenantID, string documentID, string documentURL, string subject, string description, string htSignees, string htCC, string expireIn)
        {
            string[] result = new string[2];
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                byte[] byteDoc = null;
                // The empty string is passed as the oAuthManager constructor argument.
                oAuthManager.oAuthManager objOAuth = new oAuthManager.oAuthManager("");
                // Get document in byte array
                byteDoc = objOAuth.GetDocumentInByte(tenantID, documentURL);

                // A null download skips the send, and result keeps its default nulls.
                if (byteDoc != null)
                {
                    RightSignatureAPI apiSign = new RightSignatureAPI(apikey);

                    // The document travels as Base64 text, and InsertLineBreaks wraps it every 76
                    // characters.
                    string strByteDoc = Convert.ToBase64String(byteDoc, Base64FormattingOptions.InsertLineBreaks);
                    // The file name is the last URL segment. ".../Shared Documents/My
                    // Contract.pdf" becomes "My Contract.pdf", then "My+Contract.pdf" after
                    // UrlEncode.
                    string strDocName = documentURL.Split('/').Last();
                    strDocName = HttpUtility.UrlEncode(strDocName); // encode document name to support space 

                    // The encoded strDocName above is what reaches the service as the file name.
                    XDocument xmlReport = apiSign.SendDocument(strByteDoc, strDocName, subject, description, htSignees, htCC, expireIn);
                    // Only the first element named "guid" anywhere in the reply is used. If the
                    // reply has none, guidElement is null, reading Value throws, and the catch
                    // turns the result into {"Fail", message}.
                    var guidElement = xmlReport.Descendants().FirstOrDefault(n => n.Name == "guid");

                    result[0] = "OK";
                    result[1] = guidElement.Value;
                }


            }
            catch (Exception ex)
            {
                // The exception message is returned to the caller in place of the guid.
                result[0] = "Fail";
                result[1] = ex.Message;

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The API key is logged as "***". The other request values, including the
                // recipient lists, are logged as given.
                objErrorLog.LogError(ex, "DocumentManager : " + "SendDocumentForSignature", tenantID, LogPriority.High.ToString(), ModuleType.PDFDocument.ToString(), LogType.WCFAPI.ToString(), "***", documentID, documentURL, subject, description, htSignees, htCC, expireIn);
            }

            return result;
        }

        /// <summary>
        /// Sends the document through EchoSignatureAPI and returns that call's result array
        /// unchanged. It returns {null, null} when the download gives no bytes or apikey is empty,
        /// and {"Fail", message} on an exception.
        /// </summary>
        public string[] SendDocumentForSignatureEcho(string apikey, string tenantID, string documentID, string documentURL, string subject, string description, string[] htSignees, string[] htCC, string expireIn, string strSelfSign, string strUserEmail, string groupKey)
        {
            string[] result = new string[2];
            byte[] byteDoc = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                oAuthManager.oAuthManager objOAuth = new oAuthManager.oAuthManager("");
                // Get document in byte array
                byteDoc = objOAuth.GetDocumentInByte(tenantID, documentURL);

                if (byteDoc != null)
                {
                    // Without an API key nothing is sent, and result stays {null, null}.
                    if (!string.IsNullOrEmpty(apikey))
                    {
                        // The caller's subject is replaced by the document's file name. That name
                        // is passed to the service as the subject and, unencoded, as the document
                        // name.
                        subject = documentURL.Split('/').Last();
                        EchoSignatureAPI apiSign = new EchoSignatureAPI(apikey, groupKey);
                        // expireIn must parse as an Int32. Text such as "7d" throws
                        // FormatException and ends in the catch, while a null expireIn converts to
                        // 0.
                        result = apiSign.SendDocument(documentURL.Split('/').Last(), byteDoc, subject, description, htSignees, htCC, strSelfSign, Convert.ToInt32(expireIn), strUserEmail);

                    }
                }
            }
            catch (Exception ex)
            {
                result[0] = "Fail";
                result[1] = ex.Message;

                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The recipient arrays are joined with commas so they fit the string log
                // arguments.
                string strSignee = string.Join(",", htSignees);
                string strCC = string.Join(",", htCC);

                // strUserEmail and groupKey are left out of this log entry, and the API key is
                // logged as "***".
                objErrorLog.LogError(ex, "DocumentManager : " + "SendDocumentForSignatureEcho", tenantID, LogPriority.High.ToString(), ModuleType.PDFDocument.ToString(), LogType.WCFAPI.ToString(), "***", documentID, documentURL, subject, description, strSignee, strCC, expireIn, strSelfSign);
            }

            return result;
        }

        /// <summary>
        /// Asks EchoSignatureAPI to cancel documentID on behalf of strUser and returns the
        /// service's reply. It returns "" when apikey is empty or the call throws.
        /// </summary>
        public string StopDocumentInSignatureEcho(string apikey, string tenantID, string documentID, string strUser, string groupKey)
        {
            string result = "";

            try
            {
                if (!string.IsNullOrEmpty(apikey))
                {
                    EchoSignatureAPI apiSign = new EchoSignatureAPI(apikey, groupKey);
                    result = apiSign.CancelDocument(documentID, strUser);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Only tenantID and documentID are recorded; the remaining detail slots are filled
                // with empty strings.
                objErrorLog.LogError(ex, "DocumentManager : " + "StopDocumentInSignatureEcho", tenantID, LogPriority.High.ToString(), ModuleType.PDFDocument.ToString(), LogType.WCFAPI.ToString(), "***", documentID, "", "", "", "", "", "", "");
            }

            // An empty string means either no call was made or the cancel failed; the caller
            // cannot tell these apart from the return value alone.
            return result;

        }
    }
}
