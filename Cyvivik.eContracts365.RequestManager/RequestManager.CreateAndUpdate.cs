/*
 * Stores contract requests as rows of the "Requests" table, keyed by tenant ID as PartitionKey and
 * a request ID as RowKey, and posts XML messages to storage queues when a request is created or a
 * draft is submitted. CreateRequest inserts a row, then queues a notification message (unless the
 * row is a draft) and two activity-log messages to the "contracts" queue. The two
 * BaseCurrencyConversion overloads fill BaseContractValue and BaseContractValueCurrency from the
 * tenant's base currency row. The UpdateRequest overloads read the stored row before merging, so
 * they can compare its IsDraft with the incoming one. The table handler and error log are instance
 * fields created on first use; objQueueStorage is used as is, with no creation here, and failures
 * are logged rather than thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Collections.Generic;
using LinqKit;
using System.Xml.Serialization;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.UtilityManager;

namespace Cyvivik.eContracts365.RequestManager
{
    public partial class RequestManager
    {
        #region Create Request

        /// <summary>
        /// Inserts a new request and queues its messages. Result starts true and only a caught
        /// exception sets it false, so a null InsertItem result still returns true, though no
        /// message is then sent.
        /// </summary>
        public bool CreateRequest(string accountID, IRequestEntity requestRecord)
        {
            bool Result = true;
            try
            {
                if (this.objTableStorage == null)
                    this.objTableStorage = new TableStorageHandler();

                // Any keys the caller set are overwritten: the tenant becomes the partition and a
                // fresh row key is generated, which the queued messages then carry as RequestID
                // and ItemID.
                requestRecord.PartitionKey = accountID;
                requestRecord.RowKey = objTableStorage.GenerateRowKey();

                TableResult objIRequestEntity = objTableStorage.InsertItem("Requests", requestRecord, true);

                // Anything that throws after this point leaves the row already stored while the
                // method returns false.
                if (objIRequestEntity != null)
                {
                    string queueMessage = string.Empty;
                    // Drafts get no notification message, but the two activity-log messages below
                    // are still queued for them.
                    if (requestRecord["IsDraft"].StringValue != "Yes")
                    {
                        queueMessage = string.Empty;
                        queueMessage += "<Message>";
                        // SecurityElement.Escape replaces <, >, &, quotes and apostrophes with XML
                        // entities, so field values cannot break the hand-built message structure.
                        queueMessage += "<TenantID>" + SecurityElement.Escape(requestRecord.PartitionKey) + "</TenantID>";
                        queueMessage += "<RequestID>" + SecurityElement.Escape(requestRecord.RowKey) + "</RequestID>";
                        queueMessage += "<BusinessAreaOwners>" + SecurityElement.Escape(requestRecord["BusinessAreaOwners"].StringValue) + "</BusinessAreaOwners>";
                        queueMessage += "<ContractAreaAdministrators>" + SecurityElement.Escape(requestRecord["ContractAreaAdministrators"].StringValue) + "</ContractAreaAdministrators>";
                        queueMessage += "<Requestor>" + SecurityElement.Escape(requestRecord["Requestor"].StringValue) + "</Requestor>";
                        // AssignedTo is the only optional field here; BusinessAreaOwners,
                        // ContractAreaAdministrators and Requestor are read without a key check.
                        if (requestRecord.ContainsKey("AssignedTo"))
                        {
                            queueMessage += "<AssignedTo>" + SecurityElement.Escape(requestRecord["AssignedTo"].StringValue) + "</AssignedTo>";
                        }
                        queueMessage += "<Request>Created</Request>";
                        queueMessage += "</Message>";
                        objQueueStorage.InsertMessage(queueMessage);
                    }

                    //Update contract Activity log table
                    queueMessage = string.Empty;
                    queueMessage += "<Message>";
                    queueMessage += "<TenantID>" + SecurityElement.Escape(accountID) + "</TenantID>";
                    queueMessage += "<ItemTitle>" + SecurityElement.Escape(requestRecord["RequestTitle"].StringValue) + "</ItemTitle>";
                    queueMessage += "<ItemID>" + SecurityElement.Escape(requestRecord.RowKey) + "</ItemID>";
                    queueMessage += "<ParentItemID></ParentItemID>";
                    queueMessage += "<ParentItemName></ParentItemName>";
                    // ContractID repeats the request's own RowKey, and the parent item tags stay
                    // empty, because the request is logged as the contract item itself.
                    queueMessage += "<ContractID>" + SecurityElement.Escape(requestRecord.RowKey) + "</ContractID>";
                    queueMessage += "<Action>ContractCreation</Action>";
                    queueMessage += "<User>" + SecurityElement.Escape(requestRecord["CreatedBy"].StringValue) + "</User>";
                    queueMessage += "<ItemStatus>" + SecurityElement.Escape(requestRecord["Status"].StringValue) + "</ItemStatus>";
                    queueMessage += "<ItemCategory>Request</ItemCategory>";
                    // DateTime.Now is concatenated with its default ToString, so the text is local
                    // server time in the current culture's format.
                    queueMessage += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                    // bool.ToString yields "False", with a capital F.
                    queueMessage += "<isUpdate>" + false.ToString() + "</isUpdate>";

                    queueMessage += "<Contract>ContractActivity</Contract>";
                    queueMessage += "</Message>";
                    // Both activity messages go to this separate "contracts" queue, while the
                    // notification above goes to objQueueStorage.
                    QueueStorageHandler objQueueStorageContract = new QueueStorageHandler("contracts");
                    objQueueStorageContract.InsertMessage(queueMessage);

                    queueMessage = string.Empty;
                    queueMessage += "<Message>";
                    queueMessage += "<TenantID>" + SecurityElement.Escape(accountID) + "</TenantID>";
                    queueMessage += "<ItemTitle>" + SecurityElement.Escape(requestRecord["RequestTitle"].StringValue) + "</ItemTitle>";
                    queueMessage += "<ItemID>" + SecurityElement.Escape(requestRecord.RowKey) + "</ItemID>";
                    queueMessage += "<ParentItemID></ParentItemID>";
                    queueMessage += "<ParentItemName></ParentItemName>";
                    queueMessage += "<ContractID>" + SecurityElement.Escape(requestRecord.RowKey) + "</ContractID>";
                    queueMessage += "<Action>ContractCreation</Action>";
                    queueMessage += "<User>" + SecurityElement.Escape(requestRecord["CreatedBy"].StringValue) + "</User>";
                    queueMessage += "<ItemStatus>" + SecurityElement.Escape(requestRecord["Status"].StringValue) + "</ItemStatus>";
                    // Identical to the first activity message except for ItemCategory
                    // "RequestStatus"; DateTime.Now is read again, so the two timestamps can
                    // differ slightly.
                    queueMessage += "<ItemCategory>RequestStatus</ItemCategory>";
                    queueMessage += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                    queueMessage += "<isUpdate>" + false.ToString() + "</isUpdate>";

                    queueMessage += "<Contract>ContractActivity</Contract>";
                    queueMessage += "</Message>";
                    objQueueStorageContract.InsertMessage(queueMessage);
                }
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }
                // Failures are logged with HIGH priority and the tenant ID, and the caller sees
                // only the false result.
                this.objErrorLog.LogError(ex, "RequestManager : CreateRequest", accountID, LogPriority.HIGH.ToString(), ModuleType.RequestManager.ToString(), LogType.TEXT.ToString());

                Result = false;
            }

            return Result;
        }

        #endregion

        /// <summary>
        /// Works on the dynamic record in place and returns the same instance. Nothing changes
        /// unless a ContractValue key exists. The base currency is the tenant's Currencies row
        /// whose BaseCurrency is "Yes".
        /// </summary>
        public IRequestEntity BaseCurrencyConversion(string TenantID, IRequestEntity requestRecord)
        {
            try
            {
                if (requestRecord.ContainsKey("ContractValue")) 
                {
                    General.LookupValuesManager lookMgr = new LookupValuesManager();
                    CurrenciesEntity baseCurrency = null;
                    baseCurrency = objUtilityManager.GetSingleEntity<CurrenciesEntity>(TenantID, "Currencies", "BaseCurrency", "Yes");

                    // The else branch below handles the case where this test fails.
                    if (baseCurrency != null && requestRecord.ContainsKey("ContractCurrency"))
                    {
                        // A currency equal to the base abbreviation, empty or "0" counts as the
                        // base currency. The value is copied unconverted and ContractCurrency is
                        // rewritten to the base code, so "" or "0" becomes, for example, "USD".
                        if (requestRecord["ContractCurrency"].StringValue == baseCurrency.Abbreviation || requestRecord["ContractCurrency"].StringValue == "" || requestRecord["ContractCurrency"].StringValue == "0")
                        {
                            if (requestRecord.ContainsKey("ContractCurrency"))  requestRecord["ContractCurrency"].StringValue = baseCurrency.Abbreviation; else requestRecord.Add("ContractCurrency", baseCurrency.Abbreviation);
                            if (requestRecord.ContainsKey("BaseContractValueCurrency")) requestRecord["BaseContractValueCurrency"].StringValue = baseCurrency.Abbreviation; else requestRecord.Add("BaseContractValueCurrency", baseCurrency.Abbreviation);
                            if (requestRecord.ContainsKey("BaseContractValue")) requestRecord["BaseContractValue"].DoubleValue = Convert.ToDouble(requestRecord["ContractValue"].DoubleValue); else requestRecord.Add("BaseContractValue", Convert.ToDouble(requestRecord["ContractValue"].DoubleValue));
                        }
                        else
                        {
                            CurrenciesEntity objCurrencyEntity = null;
                            // Looks up the contract currency by its abbreviation alone; if no row
                            // is found, both base fields keep whatever values they already had.
                            objCurrencyEntity = lookMgr.GetCurrencyDetail(TenantID, "", "", requestRecord["ContractCurrency"].StringValue);
                            if (objCurrencyEntity != null)
                            {
                                if (requestRecord.ContainsKey("BaseContractValueCurrency")) requestRecord["BaseContractValueCurrency"].StringValue = baseCurrency.Abbreviation; else requestRecord.Add("BaseContractValueCurrency", baseCurrency.Abbreviation);
                                // Example: ContractValue 1000 in a currency with TranslationRate
                                // 1.1 stores BaseContractValue 1100, tagged with the base
                                // currency's abbreviation.
                                if (requestRecord.ContainsKey("BaseContractValue")) requestRecord["BaseContractValue"].DoubleValue = Convert.ToDouble(requestRecord["ContractValue"].DoubleValue * objCurrencyEntity.TranslationRate); else requestRecord.Add("BaseContractValue", Convert.ToDouble(requestRecord["ContractValue"].DoubleValue * objCurrencyEntity.TranslationRate));
                            }
                        }
                    }
                    else
                    {
                        // Without a ContractCurrency key, both currency fields default to the base
                        // currency, and the value is copied unconverted as BaseContractValue.
                        if (requestRecord.ContainsKey("ContractCurrency")) requestRecord["ContractCurrency"].StringValue = baseCurrency.Abbreviation; else requestRecord.Add("ContractCurrency", baseCurrency.Abbreviation);
                        if (requestRecord.ContainsKey("BaseContractValueCurrency")) requestRecord["BaseContractValueCurrency"].StringValue = baseCurrency.Abbreviation; else requestRecord.Add("BaseContractValueCurrency", baseCurrency.Abbreviation);
                        if (requestRecord.ContainsKey("BaseContractValue")) requestRecord["BaseContractValue"].DoubleValue = Convert.ToDouble(requestRecord["ContractValue"].DoubleValue); else requestRecord.Add("BaseContractValue", Convert.ToDouble(requestRecord["ContractValue"].DoubleValue));
                    }
                }

                // The record is returned even when nothing was changed, for example when there is
                // no ContractValue key or the currency lookup failed.
                return requestRecord;
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }
                // The record is serialized to XML and attached to the log entry; an exception
                // raised by this serialization escapes to the caller. Fields set before the
                // failure stay set on the returned record.
                StringWriter stringwriter = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(requestRecord.GetType());
                serializer.Serialize(stringwriter, requestRecord);
                this.objErrorLog.LogError(ex, "RequestManager : BaseCurrencyConversion", TenantID, LogPriority.MEDIUM.ToString(), ModuleType.RequestManager.ToString(), LogType.TEXT.ToString(), stringwriter.ToString());
                return requestRecord;
            }
        }

        /// <summary>
        /// Typed-entity version of the conversion. Unlike the dynamic version, it never rewrites
        /// ContractCurrency, and it leaves the record unchanged when no base currency row is found.
        /// </summary>
        public RequestEntity BaseCurrencyConversion(string TenantID, RequestEntity ltRequest)
        {
            try
            {
                General.LookupValuesManager lookMgr = new LookupValuesManager();
                CurrenciesEntity baseCurrency = null;
                baseCurrency = objUtilityManager.GetSingleEntity<CurrenciesEntity>(TenantID, "Currencies", "BaseCurrency", "Yes");
                if (baseCurrency != null)
                {
                    // A null or empty currency is treated as the base currency: the value is
                    // copied 1:1 and only BaseContractValueCurrency is set.
                    if (string.IsNullOrEmpty(ltRequest.ContractCurrency))
                    {
                        ltRequest.BaseContractValueCurrency = baseCurrency.Abbreviation;
                        ltRequest.BaseContractValue = ltRequest.ContractValue;
                    }
                    else if (ltRequest.ContractCurrency == baseCurrency.Abbreviation || ltRequest.ContractCurrency == "" || ltRequest.ContractCurrency == "0")
                    {
                        ltRequest.BaseContractValueCurrency = baseCurrency.Abbreviation;
                        ltRequest.BaseContractValue = ltRequest.ContractValue;
                    }
                    else
                    {
                        CurrenciesEntity objCurrencyEntity = null;
                        objCurrencyEntity = lookMgr.GetCurrencyDetail(TenantID, "", "", ltRequest.ContractCurrency);
                        if (objCurrencyEntity != null)
                        {
                            ltRequest.BaseContractValueCurrency = baseCurrency.Abbreviation;
                            // Example: ContractValue 500 with a TranslationRate of 0.8 gives
                            // BaseContractValue 400 in the base currency. An unknown currency
                            // leaves both base fields untouched.
                            ltRequest.BaseContractValue = ltRequest.ContractValue * objCurrencyEntity.TranslationRate;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter stringwriter = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(ltRequest.GetType());
                serializer.Serialize(stringwriter, ltRequest);
                this.objErrorLog.LogError(ex, "RequestManager : BaseCurrencyConversion", TenantID, LogPriority.MEDIUM.ToString(), ModuleType.RequestManager.ToString(), LogType.TEXT.ToString());
            }
            // The same instance is returned whether or not an exception was caught.
            return ltRequest;
        }

        #region Update Request

        /// <summary>
        /// Writes many typed requests with one InsertOrMergeBulk call and returns its result, or
        /// false after a caught exception. The keys are not set here, so each record must already
        /// carry its PartitionKey and RowKey.
        /// </summary>
        public bool UpdateRequestBulk(string accountID, IEnumerable<RequestEntity> requestRecord)
        {
            bool Result = false;

            try
            {
                if (this.objTableStorage == null)
                    this.objTableStorage = new TableStorageHandler();

                bool requestEntity = objTableStorage.InsertOrMergeBulk("Requests", requestRecord, true);
                Result = requestEntity;
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }
                // xmlInputData collects the serialized input for the log entry; it stays empty
                // when the collection has no items.
                string xmlInputData = "";
                foreach (RequestEntity curRecord in requestRecord)
                {
                    StringWriter stringwriter = new StringWriter();
                    XmlSerializer serializer = new XmlSerializer(requestRecord.GetType());
                    serializer.Serialize(stringwriter, requestRecord);
                    xmlInputData = stringwriter.ToString();
                }

                // The bulk failure is logged under the "UpdateRequest" label with HIGH priority.
                this.objErrorLog.LogError(ex, "RequestManager : UpdateRequest", accountID, LogPriority.HIGH.ToString(), ModuleType.RequestManager.ToString(), LogType.TEXT.ToString(), xmlInputData);
            }

            return Result;
        }

        /// <summary>
        /// Merges a typed request into the stored row and queues a "Created" notification when a
        /// stored draft is submitted. Failures are only logged, so the caller cannot tell whether
        /// the merge happened.
        /// </summary>
        public void UpdateRequest(string accountID, string requestID, RequestEntity requestRecord)
        {
            try
            {
                if (this.objTableStorage == null)
                    this.objTableStorage = new TableStorageHandler();

                requestRecord.PartitionKey = accountID;
                requestRecord.RowKey = requestID;
                // A null Description is stored as an empty string; a non-null one keeps its value.
                requestRecord.Description = requestRecord.Description == null ? "" : requestRecord.Description = requestRecord.Description;

                // The stored row is read before the merge so that its IsDraft and Status reflect
                // the state before this update.
                IRequestEntity ltExistingRequest = this.GetRequestDetailsAll(accountID, requestID);

                // UpdateRequestStatus receives the stored status, or "" when the stored row has no
                // Status, and its returned entity is the one merged.
                requestRecord = UpdateRequestStatus(accountID, requestRecord, ltExistingRequest.ContainsKey("Status") ? ltExistingRequest["Status"].StringValue : "");

                // Merge updates only the properties present on the entity and keeps other stored
                // columns.
                TableResult objIRequestEntitys = this.objTableStorage.Merge("Requests", requestRecord, true);

                bool blnIsDraftToSubmit = false;
                bool blnIsSubmitToDraft = false;
                // If the stored row has no IsDraft key, both flags stay false, so no notification
                // is sent and the owner comparison below may still run.
                if (ltExistingRequest.ContainsKey("IsDraft"))
                {
                    if (ltExistingRequest["IsDraft"].StringValue == "Yes" && requestRecord.IsDraft != "Yes")
                        blnIsDraftToSubmit = true; // A flag is set if 'Draft' record is submitted
                    else if (requestRecord.IsDraft == "Yes")
                        blnIsSubmitToDraft = true; // A flag is set if submitted record saved as 'Draft'
                }

                if (blnIsDraftToSubmit)
                {
                    // Same message shape as in CreateRequest, but each role field is added only
                    // when it is non-empty.
                    string queueMessage = string.Empty;
                    queueMessage += "<Message>";
                    queueMessage += "<TenantID>" + SecurityElement.Escape(requestRecord.PartitionKey) + "</TenantID>";
                    queueMessage += "<RequestID>" + SecurityElement.Escape(requestRecord.RowKey) + "</RequestID>";
                    if (!string.IsNullOrEmpty(requestRecord.BusinessAreaOwners))
                    {
                        queueMessage += "<BusinessAreaOwners>" + SecurityElement.Escape(requestRecord.BusinessAreaOwners) + "</BusinessAreaOwners>";
                    }
                    if (!string.IsNullOrEmpty(requestRecord.ContractAreaAdministrators))
                    {
                        queueMessage += "<ContractAreaAdministrators>" + SecurityElement.Escape(requestRecord.ContractAreaAdministrators) + "</ContractAreaAdministrators>";
                    }
                    if (!string.IsNullOrEmpty(requestRecord.Requestor))
                    { 
                        queueMessage += "<Requestor>" + SecurityElement.Escape(requestRecord.Requestor) + "</Requestor>";
                    }
                    if (!string.IsNullOrEmpty(requestRecord.AssignedTo))
                    {
                        queueMessage += "<AssignedTo>" + SecurityElement.Escape(requestRecord.AssignedTo) + "</AssignedTo>";
                    }
                    queueMessage += "<Request>Created</Request>";
                    queueMessage += "</Message>";
                    objQueueStorage.InsertMessage(queueMessage);// Request for sending emails while submitting 'Draft' records
                }
                else if (ltExistingRequest != null)
                {
                    // Owners are compared only when the record is not being saved back as a draft.
                    if (ltExistingRequest.ContainsKey("AssignedTo") && !blnIsSubmitToDraft)
                    {
                        string PrevContractOwner = ltExistingRequest["AssignedTo"].StringValue;
                        string CurContractOwner = requestRecord.AssignedTo;

                        // Converting the ';' seperated AzureAD Id string to Arrary
                        string[] PrevContractOwnerArr = PrevContractOwner.Split(';');
                        string[] CurContractOwnerArr = CurContractOwner.Split(';');

                        // Filtering the Contract Owners and Sorting them into New and Removed
                        PrevContractOwnerArr = PrevContractOwnerArr.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray<string>();
                        CurContractOwnerArr = CurContractOwnerArr.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray<string>();

                        // Example: stored "a; b;c;" and incoming "b;d" are trimmed to [a,b,c] and
                        // [b,d]; RemovedContractOwners becomes [a,c] and CurContractOwnerArr is
                        // reduced to the newly added [d].
                        string[] RemovedContractOwners = PrevContractOwnerArr.Where(n => !CurContractOwnerArr.Contains(n.Trim())).Select(n => n.Trim()).Distinct().ToArray<string>();
                        CurContractOwnerArr = CurContractOwnerArr.Where(n => !PrevContractOwnerArr.Contains(n.Trim())).Select(n => n.Trim()).Distinct().ToArray<string>();
                    }
                }
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }
                // The typed record and the request ID are both attached to the log entry.
                StringWriter stringwriter = new StringWriter();
                XmlSerializer serializer = new XmlSerializer(requestRecord.GetType());
                serializer.Serialize(stringwriter, requestRecord);
                this.objErrorLog.LogError(ex, "RequestManager : UpdateRequest", accountID, LogPriority.HIGH.ToString(), ModuleType.RequestManager.ToString(), LogType.TEXT.ToString(), requestID, stringwriter.ToString());
            }
        }

        /// <summary>
        /// Dynamic-record version of the update. It returns false when an exception was caught
        /// and logged.
        /// </summary>
        public bool UpdateRequest(string accountID, string requestID, IRequestEntity requestRecord)
        {
            bool Result = true;
            try
            {
                if (this.objTableStorage == null)
                    this.objTableStorage = new TableStorageHandler();

                requestRecord.PartitionKey = accountID;
                requestRecord.RowKey = requestID;
                // A "*" ETag makes the merge unconditional, so it succeeds whatever version of the
                // row is stored.
                requestRecord.ETag = "*";

                // The stored row is read before the merge so that the draft test compares the old
                // IsDraft with the new one.
                IRequestEntity ltExistingRequest = this.GetRequestDetailsAll(accountID, requestID);

                TableResult objIRequestEntitys = this.objTableStorage.Merge("Requests", requestRecord, true);

                bool blnIsDraftToSubmit = false;
                bool blnIsSubmitToDraft = false;
                // Unlike the typed overload, the transition is tested only when the incoming
                // record carries IsDraft, and the stored row's IsDraft is then read without a key
                // check.
                if (requestRecord.ContainsKey("IsDraft"))
                {
                    if (ltExistingRequest["IsDraft"].StringValue == "Yes" && requestRecord["IsDraft"].StringValue != "Yes")
                        blnIsDraftToSubmit = true; // A flag is set if 'Draft' record is submitted
                    else if (requestRecord["IsDraft"].StringValue == "Yes")
                        blnIsSubmitToDraft = true; // A flag is set if submitted record saved as 'Draft'
                }

                if (blnIsDraftToSubmit)
                {
                    string queueMessage = string.Empty;
                    queueMessage += "<Message>";
                    queueMessage += "<TenantID>" + SecurityElement.Escape(requestRecord.PartitionKey) + "</TenantID>"; ;
                    queueMessage += "<RequestID>" + SecurityElement.Escape(requestRecord.RowKey) + "</RequestID>";

                    // Each role field is added only when the incoming record contains its key, so
                    // a partial update can queue a message without owners.
                    if (requestRecord.ContainsKey("BusinessAreaOwners"))
                    {
                        queueMessage += "<BusinessAreaOwners>" + SecurityElement.Escape(requestRecord["BusinessAreaOwners"].StringValue) + "</BusinessAreaOwners>";
                    }
                    if (requestRecord.ContainsKey("ContractAreaAdministrators"))
                    {
                        queueMessage += "<ContractAreaAdministrators>" + SecurityElement.Escape(requestRecord["ContractAreaAdministrators"].StringValue) + "</ContractAreaAdministrators>";
                    }
                    if (requestRecord.ContainsKey("Requestor"))
                    {
                        queueMessage += "<Requestor>" + SecurityElement.Escape(requestRecord["Requestor"].StringValue) + "</Requestor>";
                    }
                    if (requestRecord.ContainsKey("AssignedTo"))
                    {
                        queueMessage += "<AssignedTo>" + SecurityElement.Escape(requestRecord["AssignedTo"].StringValue) + "</AssignedTo>";
                    }
                    queueMessage += "<Request>Created</Request>";
                    queueMessage += "</Message>";
                    objQueueStorage.InsertMessage(queueMessage);// Request for sending emails while submitting 'Draft' records
                }
                else if (ltExistingRequest != null)
                {
                    if (ltExistingRequest.ContainsKey("AssignedTo") && !blnIsSubmitToDraft)
                    {
                        string PrevContractOwner = ltExistingRequest["AssignedTo"].StringValue;
                        // The incoming AssignedTo is read without a key check, while the stored
                        // one was checked above.
                        string CurContractOwner = requestRecord["AssignedTo"].StringValue;

                        // Converting the ';' seperated AzureAD Id string to Arrary
                        string[] PrevContractOwnerArr = PrevContractOwner.Split(';');
                        string[] CurContractOwnerArr = CurContractOwner.Split(';');

                        // Filtering the Contract Owners and Sorting them into New and Removed
                        PrevContractOwnerArr = PrevContractOwnerArr.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray<string>();
                        CurContractOwnerArr = CurContractOwnerArr.Where(n => n.Trim() != "").Select(n => n.Trim()).Distinct().ToArray<string>();

                        string[] RemovedContractOwners = PrevContractOwnerArr.Where(n => !CurContractOwnerArr.Contains(n.Trim())).Select(n => n.Trim()).Distinct().ToArray<string>();
                        // As in the typed overload, CurContractOwnerArr ends with only the owners
                        // not present in the stored list.
                        CurContractOwnerArr = CurContractOwnerArr.Where(n => !PrevContractOwnerArr.Contains(n.Trim())).Select(n => n.Trim()).Distinct().ToArray<string>();
                    }
                }
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }
                // Only the request ID is attached here, not the record, and Result becomes false.
                this.objErrorLog.LogError(ex, "RequestManager : UpdateRequest", accountID, LogPriority.HIGH.ToString(), ModuleType.RequestManager.ToString(), LogType.TEXT.ToString(), requestID);
                Result = false;
            }


            return Result;
        }

         #endregion

        #region Delete Request

        /// <summary>
        /// Reads the row first and passes that entity to Delete, rather than building one from the
        /// keys. Errors are logged with an empty tenant field and the request ID, and nothing is
        /// returned.
        /// </summary>
        public void DeleteRequest(string accountID, string requestID)
        {
            try
            {
                if (this.objTableStorage == null)
                    this.objTableStorage = new TableStorageHandler();

                RequestEntity objIRequestEntitys = this.GetRequestDetails(accountID, requestID, "");
                this.objTableStorage.Delete("Requests", objIRequestEntitys, true);
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }
                this.objErrorLog.LogError(ex, "RequestManager : DeleteRequest", "", LogPriority.HIGH.ToString(), ModuleType.RequestManager.ToString(), LogType.TEXT.ToString(), requestID);
            }
        }

        #endregion

        #region Read Request

        /// <summary>
        /// Returns the first matching request, or null when none matches or an exception is caught.
        /// The filter always fixes PartitionKey to the tenant, then adds RowKey when requestID is
        /// set; otherwise it adds RequestTitle when that is set; otherwise it matches every request
        /// of the tenant.
        /// </summary>
        public RequestEntity GetRequestDetails(string accountID, string UserID, string requestID, string requestTitle)
        {
            RequestEntity entityObject = null;
            try
            {
                if (this.objTableStorage == null)
                    this.objTableStorage = new TableStorageHandler();
                CloudTable requestTable = this.objTableStorage.GetTableReference("Requests");
                // Creating the table if needed lets a query against a tenant with no requests yet
                // return nothing instead of failing.
                requestTable.CreateIfNotExists();

                string filterPrimaryKey = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                if (!string.IsNullOrEmpty(requestID))
                {
                    filterPrimaryKey = TableQuery.CombineFilters(filterPrimaryKey, TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, requestID));
                }
                else if (!string.IsNullOrEmpty(requestTitle))
                {
                    // The title is used only when requestID is empty; if several requests share
                    // the title, the first one returned by the query wins.
                    filterPrimaryKey = TableQuery.CombineFilters(filterPrimaryKey, TableOperators.And, TableQuery.GenerateFilterCondition("RequestTitle", QueryComparisons.Equal, requestTitle));
                }

                TableQuery<RequestEntity> EntityQuery = new TableQuery<RequestEntity>().Where(filterPrimaryKey);
                // Count() followed by First() below enumerates this query result twice.
                IEnumerable<RequestEntity> EntityResult = requestTable.ExecuteQuery(EntityQuery);

                if (!string.IsNullOrEmpty(UserID))
                {
                    // With a user ID, the rows are first narrowed by GetRequestsByPermission, so a
                    // request the user may not see yields null, the same as a missing one.
                    List<RequestEntity> UserAuth = GetRequestsByPermission(accountID, UserID, EntityResult);
                    if (UserAuth.Count() > 0)
                    {
                        entityObject = UserAuth.First();
                    }
                }
                else
                {
                    if (EntityResult.Count() > 0)
                    {
                        entityObject = EntityResult.First();
                    }
                }
            }
            catch (Exception ex)
            {
                if (this.objErrorLog == null)
                {
                    this.objErrorLog = new eContracts365ErrorLog();
                }
                // On failure, both identifiers are logged with MEDIUM priority and entityObject
                // stays null.
                this.objErrorLog.LogError(ex, "RequestManager : GetRequestDetails", accountID, LogPriority.MEDIUM.ToString(), ModuleType.RequestManager.ToString(), LogType.TEXT.ToString(), requestID, requestTitle);
            }

            return entityObject;
        }

        #endregion
    }
}
