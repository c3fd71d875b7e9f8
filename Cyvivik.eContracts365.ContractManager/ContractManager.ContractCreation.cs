/*
 * Reads, creates, imports and shares contract records stored per account in the "Contracts" table.
 * The search methods load an account's contracts through GetContracts, drop recycled and draft
 * rows, and narrow by keyword, class and user permission. CreateContract fills defaults from the
 * contract type, may rebuild the contract number, derives status and finalized flags, inserts the
 * row and queues two activity messages. InsertContract does a smaller insert under a lock on the
 * instance, and ImportContract stores a record unchanged. The storage, error-log, utility and
 * document helpers are instance fields created on first use and reused across calls. Exceptions
 * are logged rather than rethrown, and each method signals failure through its return value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Web;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using LinqKit;
using System.IO;
using System.Security;


using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;

using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.General;
using Cyvivik.eContracts365.UtilityManager;
using Cyvivik.eContracts365.DocumentManager;
using Cyvivik.eContracts365.oAuthManager;
using Cyvivik.eContracts365.TableEntities;


namespace Cyvivik.eContracts365.ContractManager
{
    /// <summary>
    /// This class has methods which tells anything about Contracts
    /// </summary>
    public partial class ContractManager
    {
        /// <summary>
        /// This function is used to fetch the searched contracts
        /// </summary>
        /// <param name="accountID">Unique id to distinguish the accounts</param>
        /// <param name="userID">Unique id to distinguish the users present in the account</param>
        /// <param name="searchKeyword">String we need to search for</param>
        /// <returns>Returns Entity for contracts schema</returns>
        public IEnumerable<ContractsEntity> GetSearchedContracts(string accountID, string userID, string searchKeyword)
        {
            // Trimming first means " lease " and "lease" match the same contracts. A null keyword
            // is left null and skips the keyword filter below.
            if (!string.IsNullOrEmpty(searchKeyword))
                searchKeyword = searchKeyword.Trim();

            // Stays null if GetContracts throws, which is what the caller then receives.
            IEnumerable<ContractsEntity> contractList = null;
            try
            {
                contractList = GetContracts(accountID);
                // A contract counts only when InRecycleBin is anything but "Yes" and IsDraft is
                // exactly "No" or empty; a null IsDraft fails both tests and is excluded. Where is
                // deferred, so no filtering runs until the sequence is enumerated.
                contractList = contractList.Where(contract => contract.InRecycleBin != "Yes" && (contract.IsDraft == "No" || contract.IsDraft == ""));

                // With an empty keyword every non-recycled, non-draft contract is kept.
                if (!string.IsNullOrEmpty(searchKeyword))
                {
                    // Case-insensitive substring match across the listed text fields, where a hit
                    // in any one field keeps the contract. For example, the keyword "NDA" matches
                    // a title "Mutual nda" because both sides are lowered before Contains.
                    contractList = contractList.Where(u => u.ContractTitle.ToLower().Contains(searchKeyword.ToLower()) ||
                                                        u.ContractNumber.ToLower().Contains(searchKeyword.ToLower()) ||
                                                        u.Description.ToLower().Contains(searchKeyword.ToLower()) ||
                                                        u.ContractType.ToLower().Contains(searchKeyword.ToLower()) ||
                                                        u.Counterparty.ToLower().Contains(searchKeyword.ToLower()) ||
                                                        u.ContractArea.ToLower().Contains(searchKeyword.ToLower()) ||
                                                        u.Status.ToLower().Contains(searchKeyword.ToLower()) ||
                                                        u.ContractArea.ToLower().Contains(searchKeyword.ToLower()) ||
                                                        u.Stage.ToLower().Contains(searchKeyword.ToLower()) ||
                                                        u.Tags.ToLower().Contains(searchKeyword.ToLower()) ||
                                                        u.TransactionType.ToLower().Contains(searchKeyword.ToLower()) ||
                                                        u.ContractClass.ToLower().Contains(searchKeyword.ToLower()) ||
                                                        u.CompanyProfile.ToLower().Contains(searchKeyword.ToLower()) ||
                                                          u.OriginatingParty.ToLower().Contains(searchKeyword.ToLower()) ||
                                                        u.RelatedContract.ToLower().Contains(searchKeyword.ToLower()));
                }

                // An empty userID skips permission filtering, so every matching contract in the
                // account is returned.
                if (!string.IsNullOrEmpty(userID))
                {
                    //GetContractsByPermission has to be applied always at the end as the any after this function will lead to 
                    //Operation is not valid due to the current state of the object exception
                    List<ContractsEntity> result = GetContractsByPermission(accountID, userID, contractList);
                    // GetContractsByPermission returns a List, so the deferred filters above have
                    // run by this point and the result is materialised.
                    contractList = result;
                }
            }
            catch (Exception ex)
            {
                // The error logger is created once and kept in the shared field for later calls.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The user and keyword are logged with the exception so the failing search can be
                // reproduced.
                objErrorLog.LogError(ex, "ContractManager : GetSearchedContracts", accountID, LogPriority.Normal.ToString(), ModuleType.Contract.ToString(), LogType.CrashRelated.ToString(), userID, searchKeyword);
            }

            // After a caught exception, this returns whatever contractList held when the throw
            // happened: null if loading failed, otherwise an earlier, less filtered stage.
            return contractList;
        }
        /// <summary>
        /// This function is used to fetch the Contracts based on ContractClass
        /// </summary>
        /// <param name="accountID">Unique id to distinguish the accounts</param>
        /// <param name="contractClass">Unique name for the contract class</param>
        /// <returns>Returns Entity for contracts schema</returns>
        public IEnumerable<ContractsEntity> GetContractsByContractClass(string accountID, string contractClass)
        {
            IEnumerable<ContractsEntity> contractList = null;
            try
            {
                contractList = GetContracts(accountID);
                // The class must match exactly and case-sensitively. The recycle-bin and draft
                // rules are the same as in GetSearchedContracts, and the filter is deferred until
                // the caller enumerates.
                contractList = contractList.Where(c => c.InRecycleBin != "Yes" && (c.IsDraft == "No" || c.IsDraft == "") && c.ContractClass == contractClass);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GetContractsByContractClass", accountID, LogPriority.Normal.ToString(), ModuleType.Contract.ToString(), LogType.CrashRelated.ToString(), contractClass);
            }

            // Returns null when GetContracts throws, because the exception is logged here instead
            // of rethrown.
            return contractList;
        }

        private void Lock()
        {
            // Blocks until the shared mutex is acquired. Every call must be matched by Unlock on
            // the same thread, because a mutex can only be released by its owner.
            _mutex.WaitOne();
        }

        private void Unlock()
        {
            // Releases the mutex taken in Lock; calling it on a thread that does not own the mutex
            // throws.
            _mutex.ReleaseMutex();
        }

        /// <summary>
        /// Completes and stores a new contract, then queues two activity messages for it. The
        /// return value is an error flag: false after a successful insert and queueing, true when
        /// any step threw and was logged.
        /// </summary>
        public bool CreateContract(string accountID, IContractsEntity contractRecord)
        {
            string contractArea = contractRecord["ContractArea"].StringValue;
            // Builds the business-area key in the form "BusinessArea~ContractArea", for example
            // "Legal~Procurement", which the numbering helper uses.
            string area = contractRecord["BusinessArea"].StringValue + "~" + contractArea;
            string contractType = contractRecord["ContractType"].StringValue;
            string contractTitle = "'" + contractRecord["ContractTitle"].StringValue + "'";
            LookupValuesManager lem = new LookupValuesManager();
            TableResult tblRes;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                ((Microsoft.WindowsAzure.Storage.Table.TableEntity)contractRecord).PartitionKey = accountID;
                ((Microsoft.WindowsAzure.Storage.Table.TableEntity)contractRecord).RowKey = objTableStorage.GenerateRowKey();

                // Statuses listed here mark a contract as still in the pipeline. For these
                // statuses, IsFinalized and AlertsEnabled are set to "No" further down.
                List<string> lstInActiveStages = new List<string>() { "New", "Reviewed", "Negotiation Complete", "Approved", "Awaiting Approval", "In Negotiation", "Awaiting Review" };
                ContractsEntity lastContractRow = null;

                // Defaults come from the contract type only when a type with that name is found
                // for the account; otherwise the record keeps whatever it already has.
                if (contractRecord.ContainsKey("ContractType"))
                {
                    ContractTypesEntity objContractType = new ContractTypesEntity();
                    objContractType = GetContractTypeDetailsByTypeName(accountID, contractType);

                    if (objContractType != null)
                    {
                        // Amendable defaults to "Yes" only if the caller did not supply it.
                        if (!contractRecord.ContainsKey("Amendable"))
                            contractRecord.Add("Amendable", "Yes");

                        // ContractTermType is copied from the type when the key is absent or its
                        // value is empty, so a caller-supplied value is kept.
                        if (!contractRecord.ContainsKey("ContractTermType"))
                            contractRecord.Add("ContractTermType", objContractType.ContractTermType);
                        else if (string.IsNullOrEmpty(contractRecord["ContractTermType"].StringValue))
                            contractRecord["ContractTermType"].StringValue = objContractType.ContractTermType;

                    }
                }


                lastContractRow = null;

                // The number is rebuilt only when the record carries both a non-empty
                // ContractNumber and a non-empty AutoIncrmentNumber, and an existing contract in
                // the account already has that number.
                if (contractRecord.ContainsKey("ContractNumber") && contractRecord.ContainsKey("AutoIncrmentNumber"))
                {
                    string contractNumber = contractRecord["ContractNumber"].StringValue;
                    if (!string.IsNullOrEmpty(contractNumber) && !string.IsNullOrEmpty(contractRecord["AutoIncrmentNumber"].StringValue))
                        lastContractRow = GetContractDetails(accountID, "", "", "", contractNumber);
                }


                if (lastContractRow != null)
                {
                    // Returns the new number as ordered segments, where each Key names the segment
                    // kind and each Value holds its text. Concatenating the Values in order gives
                    // the full number, and the "Auto Increment Number" segment is also kept
                    // separately in sANo.
                    List<KeyValuePair<string, string>> splitContractNo = GenerateContractNumber1(accountID, lastContractRow.CreatedBy, area, contractType);
                    string sCNo = "";
                    string sANo = "";
                    if (contractRecord.ContainsKey("CompanyProfile"))
                    {
                        String vCompanyProfile = contractRecord["CompanyProfile"].StringValue;
                        // "0" and "--Select--" are treated like an empty profile, so no
                        // legal-entity substitution happens for them.
                        if (vCompanyProfile != null && vCompanyProfile != "" && vCompanyProfile != "0" && vCompanyProfile != "--Select--")
                        {
                            if (objUtilityManager == null)
                            {
                                objUtilityManager = new UtilityManager.UtilityManager();
                            }
                            // The contract area is looked up by its URL-decoded name, so an
                            // encoded value such as "Sales%20Ops" finds the "Sales Ops" area.
                            BusinessAreasEntity ltContractArea = (BusinessAreasEntity)objUtilityManager.GetContractAreaDetailsByName(accountID, HttpUtility.UrlDecode(contractArea));
                            
                            // When the company profile equals the area's own legal entity, the
                            // else branch below keeps the generated segments unchanged.
                            if (ltContractArea.LegalEntity != vCompanyProfile)
                            {
                                // Sorting by name means FirstOrDefault picks the alphabetically
                                // first entry when several legal entities share a name.
                                IEnumerable<LegalEntity> legalEnt = objUtilityManager.GetEntitiesByAccountID<LegalEntity>(accountID, "LegalEntities").OrderBy(a => a.LegalEntityName);
                                IEnumerable<LegalEntity> legAreaEnt = null;
                                IEnumerable<LegalEntity> legconEnt = null;
                                legAreaEnt = legalEnt.Where(le => le.LegalEntityName == ltContractArea.LegalEntity);
                                legconEnt = legalEnt.Where(lecon => lecon.LegalEntityName == vCompanyProfile);

                                if (legAreaEnt != null)
                                {
                                    // legAreaEnt is a Where result and is never null, so this
                                    // check always passes; when no legal entity has the area's
                                    // name (e.g. an area of several entities) the abbreviation is
                                    // null and the number takes the company profile's below.
                                    string strContractArea = legAreaEnt.FirstOrDefault()?.Abbreviation;
                                    if (strContractArea != null && strContractArea != "" && legconEnt != null)
                                    {
                                        string strCompantProfile = legconEnt.FirstOrDefault()?.Abbreviation ?? "";
                                        foreach (KeyValuePair<string, string> knvPr in splitContractNo)
                                        {
                                            // When the company profile differs from the area's
                                            // legal entity, the "Legal Entity Name" segment is
                                            // replaced by the company profile's abbreviation.
                                            if (knvPr.Key.IndexOf("Legal Entity Name") > -1) //Legal Entity NameReplace with Entity Abbreviation
                                                sCNo += strCompantProfile;
                                            else
                                                sCNo += knvPr.Value.ToString();
                                            if (knvPr.Key.IndexOf("Auto Increment Number") > -1)
                                                sANo = knvPr.Value.ToString();
                                        }
                                    }
                                    else if (legalEnt != null)
                                    {
                                        // Selects the legal entities named after the company
                                        // profile. In the loop below, a missing abbreviation is
                                        // null, and concatenating null adds nothing to sCNo.
                                        legconEnt = legalEnt.Where(Fin => Fin.LegalEntityName == vCompanyProfile);
                                        if (legconEnt != null)
                                        {
                                            foreach (KeyValuePair<string, string> knvPr in splitContractNo)
                                            {
                                                if (knvPr.Key.IndexOf("Legal Entity Name") > -1) //Legal Entity NameReplace with Entity Abbreviation
                                                    sCNo += legconEnt.Select(le => le.Abbreviation).FirstOrDefault();
                                                else
                                                    sCNo += knvPr.Value.ToString();
                                                // Whether or not the record already has
                                                // AutoIncrmentNumber, the value of the "Auto
                                                // Increment Number" segment is kept in sANo.
                                                if (knvPr.Key.IndexOf("Auto Increment Number") > -1 && !contractRecord.ContainsKey("AutoIncrmentNumber"))
                                                    sANo = knvPr.Value.ToString();
                                                else if (knvPr.Key.IndexOf("Auto Increment Number") > -1 && contractRecord.ContainsKey("AutoIncrmentNumber"))
                                                {
                                                    sANo = knvPr.Value.ToString();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // The profile matches the area's legal entity, so the number is
                                // the generated segments joined as they are.
                                foreach (KeyValuePair<string, string> knvPr in splitContractNo)
                                {
                                    sCNo += knvPr.Value.ToString();
                                    if (knvPr.Key.IndexOf("Auto Increment Number") > -1 && !contractRecord.ContainsKey("AutoIncrmentNumber"))
                                        sANo = knvPr.Value.ToString();
                                    else if (knvPr.Key.IndexOf("Auto Increment Number") > -1 && contractRecord.ContainsKey("AutoIncrmentNumber"))
                                    {
                                        sANo = knvPr.Value.ToString();
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // No CompanyProfile key: the number is the generated segments joined as
                        // they are.
                        foreach (KeyValuePair<string, string> knvPr in splitContractNo)
                        {
                            sCNo += knvPr.Value.ToString();
                            if (knvPr.Key.IndexOf("Auto Increment Number") > -1 && !contractRecord.ContainsKey("AutoIncrmentNumber"))
                                sANo = knvPr.Value.ToString();
                            else if (knvPr.Key.IndexOf("Auto Increment Number") > -1 && contractRecord.ContainsKey("AutoIncrmentNumber"))
                            {
                                sANo = knvPr.Value.ToString();
                            }
                        }
                    }

                    // Overwrites the number the caller supplied with the rebuilt one.
                    contractRecord["ContractNumber"].StringValue = sCNo;
                    if (!contractRecord.ContainsKey("AutoIncrmentNumber"))
                        contractRecord.Add("AutoIncrmentNumber", "");
                    else
                    {
                        if (sANo != "")
                            contractRecord["AutoIncrmentNumber"].StringValue = sANo;
                        else
                            contractRecord["AutoIncrmentNumber"].StringValue = sANo;
                    }
                }
                // Created defaults to the current UTC time; a caller-supplied value is kept.
                if (!contractRecord.ContainsKey("Created"))
                    contractRecord.Add("Created", DateTime.UtcNow);
                if (contractRecord.ContainsKey("EndDate"))
                {
                    // Status is derived only when the caller gave none, and Expired is checked
                    // before Active. A contract that started last year and ended yesterday becomes
                    // "Expired"; one that started yesterday and ends next month becomes "Active".
                    // The comparison uses local dates, not UTC.
                    if (contractRecord["EndDate"].DateTimeOffsetValue != null && contractRecord["EndDate"].DateTimeOffsetValue.Value.Date <= DateTime.Now.Date && !contractRecord.ContainsKey("Status"))
                    {
                        contractRecord.Add("Status", "Expired");
                    }
                }
                if (contractRecord.ContainsKey("StartDate"))
                {
                    if (contractRecord["StartDate"].DateTimeOffsetValue != null && contractRecord["StartDate"].DateTimeOffsetValue.Value.Date <= DateTime.Now.Date && !contractRecord.ContainsKey("Status"))
                    {
                        contractRecord.Add("Status", "Active");
                    }
                }
                // With no dates on or before today and no supplied status, the contract starts as
                // "New".
                if (!contractRecord.ContainsKey("Status"))
                    contractRecord.Add("Status", "New");

                // Finalized state follows the final status. "Active" gives IsFinalized "Yes",
                // FinalizedBy taken from ModifiedBy and FinalizedDate set to now (UTC). A pipeline
                // status such as "New" gives "No", an empty FinalizedBy and a null date.
                string isFinalizedFlag = "Yes";
                string finalizedBy = contractRecord["ModifiedBy"].StringValue; ;
                DateTime? finalizedDate = DateTime.UtcNow;
                if (lstInActiveStages.Contains(contractRecord["Status"].StringValue))
                {
                    isFinalizedFlag = "No";
                    finalizedBy = "";
                    finalizedDate = null;
                }
                // These four fields are always set from the derived values, replacing anything the
                // caller passed.
                if (!contractRecord.ContainsKey("IsFinalized"))
                    contractRecord.Add("IsFinalized", isFinalizedFlag);
                else
                    contractRecord["IsFinalized"].StringValue = isFinalizedFlag;
                if (!contractRecord.ContainsKey("FinalizedBy"))
                    contractRecord.Add("FinalizedBy", finalizedBy);
                else
                    contractRecord["FinalizedBy"].StringValue = finalizedBy;
                if (!contractRecord.ContainsKey("FinalizedDate"))
                    contractRecord.Add("FinalizedDate", finalizedDate);
                else
                    contractRecord["FinalizedDate"].DateTimeOffsetValue = finalizedDate;
                // Alerts follow the finalized flag, so pipeline contracts start with alerts off.
                if (!contractRecord.ContainsKey("AlertsEnabled"))
                    contractRecord.Add("AlertsEnabled", isFinalizedFlag);
                else
                    contractRecord["AlertsEnabled"].StringValue = isFinalizedFlag;

                // Insert happens only after every default and derived field is set, so the stored
                // row and the queued messages agree.
                tblRes = objTableStorage.InsertItem("Contracts", (TableEntity)contractRecord, true);

                AddContractMessage(tblRes, contractRecord);

                //After the insertion of the contract into the table Contracts notification is inserted into the queue to insert records into change log table
                string strMessage2 = string.Empty;
                // Activity message for the change log. Text values go through
                // SecurityElement.Escape so characters such as "<" and "&" cannot break the XML;
                // the generated RowKey is used as both ItemID and ContractID.
                strMessage2 += "<Message>";
                strMessage2 += "<TenantID>" + SecurityElement.Escape(accountID) + "</TenantID>";
                strMessage2 += "<ItemTitle>" + SecurityElement.Escape(contractRecord["ContractTitle"].StringValue) + "</ItemTitle>";
                strMessage2 += "<ItemID>" + ((TableEntity)contractRecord).RowKey + "</ItemID>";
                strMessage2 += "<ParentItemID></ParentItemID>";
                strMessage2 += "<ParentItemName></ParentItemName>";
                strMessage2 += "<ContractID>" + ((TableEntity)contractRecord).RowKey + "</ContractID>";
                strMessage2 += "<Action>ContractCreation</Action>";
                strMessage2 += "<User>" + SecurityElement.Escape(contractRecord["CreatedBy"].StringValue) + "</User>";
                strMessage2 += "<ItemStatus>" + SecurityElement.Escape(contractRecord["Status"].StringValue) + "</ItemStatus>";
                if (contractRecord.ContainsKey("IsFinalized"))
                {
                    // Pipeline contracts are reported as "Pipeline" and finalized ones as
                    // "Contract".
                    if (contractRecord["IsFinalized"].StringValue == "No")
                        strMessage2 += "<ItemCategory>Pipeline</ItemCategory>";
                    else
                        strMessage2 += "<ItemCategory>Contract</ItemCategory>";
                }
                else
                    strMessage2 += "<ItemCategory>Contract</ItemCategory>";
                // Local time formatted with the current culture. The boolean is written as
                // "False".
                strMessage2 += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                strMessage2 += "<isUpdate>" + false + "</isUpdate>";
                strMessage2 += "<Contract>ContractActivity</Contract>";
                strMessage2 += "</Message>";
                //add message to the queue    
                QueueStorageHandler objQueueStorage = new QueueStorageHandler("contracts");
                objQueueStorage.InsertMessage(strMessage2);


                // Same fields as the first message; only ItemCategory differs, using
                // "PipelineStatus" or "ContractStatus".
                string strMessage1 = string.Empty;
                strMessage1 += "<Message>";
                strMessage1 += "<TenantID>" + SecurityElement.Escape(accountID) + "</TenantID>";
                strMessage1 += "<ItemTitle>" + SecurityElement.Escape(contractRecord["ContractTitle"].StringValue) + "</ItemTitle>";
                strMessage1 += "<ItemID>" + ((TableEntity)contractRecord).RowKey + "</ItemID>";
                strMessage1 += "<ParentItemID></ParentItemID>";
                strMessage1 += "<ParentItemName></ParentItemName>";
                strMessage1 += "<ContractID>" + ((TableEntity)contractRecord).RowKey + "</ContractID>";
                strMessage1 += "<Action>ContractCreation</Action>";
                strMessage1 += "<User>" + SecurityElement.Escape(contractRecord["CreatedBy"].StringValue) + "</User>";
                strMessage1 += "<ItemStatus>" + SecurityElement.Escape(contractRecord["Status"].StringValue) + "</ItemStatus>";
                if (contractRecord.ContainsKey("IsFinalized"))
                {
                    if (contractRecord["IsFinalized"].StringValue == "No")
                        strMessage1 += "<ItemCategory>PipelineStatus</ItemCategory>";
                    else
                        strMessage1 += "<ItemCategory>ContractStatus</ItemCategory>";
                }
                else
                    strMessage1 += "<ItemCategory>ContractStatus</ItemCategory>";
                strMessage1 += "<ActionStartDate>" + DateTime.Now + "</ActionStartDate>";
                strMessage1 += "<isUpdate>" + false + "</isUpdate>";
                strMessage1 += "<Contract>ContractActivity</Contract>";
                strMessage1 += "</Message>";
                //add message to the queue    
                objQueueStorage.InsertMessage(strMessage1);

                // False here means success, the opposite of how SendContractCopy uses its return
                // value.
                return false;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : CreateContract", accountID, LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.CrashRelated.ToString());
                // The exception is logged at high priority and reported to the caller as true.
                return true;
            }
        }

        /// <summary>
        /// Synchronized locks on this instance for the whole call, so concurrent inserts through
        /// the same manager run one at a time. Holding that lock is also what allows
        /// Monitor.PulseAll(this) below.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]  //can be declared with a method like this OR inside with "lock(this)"
        public void InsertContract(IContractsEntity contractRecord, TableResult tblRes)
        {

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // Works directly against the table reference instead of going through InsertItem
                // as CreateContract does.
                CloudTable table = objTableStorage.GetTableReference("Contracts");

                ContractsEntity lastContractRow = null;


                if (contractRecord.ContainsKey("ContractNumber"))
                {
                    if (!String.IsNullOrEmpty(contractRecord["ContractNumber"].StringValue))
                    {
                        // Looks up an existing row in the same partition whose AutoIncrmentNumber
                        // matches the incoming one; with no match the supplied number is kept.
                        string combinedFilter = TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, ((TableEntity)contractRecord).PartitionKey), "and",
                        TableQuery.GenerateFilterCondition("AutoIncrmentNumber", QueryComparisons.Equal, contractRecord["AutoIncrmentNumber"].StringValue));//here auto incr# should be checked instead of contractnumber
                        TableQuery<ContractsEntity> query = new TableQuery<ContractsEntity>().Where(combinedFilter);
                        lastContractRow = table.ExecuteQuery(query).FirstOrDefault();
                    }
                }
                // A match means the incoming auto-increment value is already taken, so a fresh
                // number is generated with the existing row's creator.
                if (lastContractRow != null)
                {
                    string area = contractRecord["BusinessArea"].StringValue + "~" + contractRecord["ContractArea"].StringValue;
                    string contractType = contractRecord["ContractType"].StringValue;

                    // The partition key is the account ID, as set by CreateContract.
                    var splitContractNo = GenerateContractNumber1(((TableEntity)contractRecord).PartitionKey, lastContractRow.CreatedBy, area, contractType);
                    string sCNo = "";
                    string sANo = "";
                    // The segments are joined in order into the contract number, and the "Auto
                    // Increment Number" segment becomes the new auto-increment value.
                    foreach (KeyValuePair<string, string> knvPr in splitContractNo)
                    {
                        sCNo += knvPr.Value.ToString();
                        if (knvPr.Key.IndexOf("Auto Increment Number") > -1)
                        {
                            sANo = knvPr.Value.ToString();
                        }
                    }
                    contractRecord["ContractNumber"].StringValue = sCNo;
                    contractRecord["AutoIncrmentNumber"].StringValue = sANo;
                }
                // Created and Modified are both stamped with the insert time in UTC.
                contractRecord.Add("Created", DateTime.UtcNow);
                contractRecord.Add("Modified", DateTime.UtcNow);
                TableOperation operation = TableOperation.Insert((ITableEntity)contractRecord);
                // The insert fails if a row with the same PartitionKey and RowKey already exists,
                // and the exception goes to the catch. The result replaces the parameter only
                // inside this method, because tblRes is not passed by ref.
                tblRes = table.Execute(operation);

                if (tblRes != null)
                {
                    string strMessage = string.Empty;
                    strMessage += "<Message>";
                    strMessage += "<TenantID>" + SecurityElement.Escape(((TableEntity)contractRecord).PartitionKey) + "</TenantID>";
                    strMessage += "<ContractID>" + ((TableEntity)contractRecord).RowKey + "</ContractID>";
                    // A record carrying DuplicatedFrom is announced as "Duplicated" together with
                    // its source ID; any other record is announced as "Created".
                    if (contractRecord.ContainsKey("DuplicatedFrom"))
                    {
                        strMessage += "<Contract>Duplicated</Contract>";
                        strMessage += "<DuplicateContract>" + SecurityElement.Escape(contractRecord["DuplicatedFrom"].StringValue) + "</DuplicateContract>";
                    }
                    else
                    {
                        strMessage += "<Contract>Created</Contract>";
                    }

                    strMessage += "</Message>";

                    objQueueStorage.InsertMessage(strMessage);

                }
                // Wakes every thread waiting on this instance's monitor. It runs only after a
                // successful insert, because an exception skips straight to the catch.
                Monitor.PulseAll(this);
            }
            catch (Exception ex)
            {
                eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
                // Failures are logged under the partition key with the table name "Contracts", and
                // the caller is not told that the insert failed.
                objErrorLog.LogError(ex, "TableStorageHandler : InsertItem", ((TableEntity)contractRecord).PartitionKey, "Contracts");
            }
        }

        /// <summary>
        /// Stores the record exactly as given, with no defaults, no numbering and no queued
        /// messages, so the caller must set the keys and every field. Returns true when the insert
        /// threw.
        /// </summary>
        public bool ImportContract(string accountID, IContractsEntity contractRecord)
        {

            bool errorCheck = false;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                TableResult tblRes = objTableStorage.InsertItem("Contracts", (TableEntity)contractRecord, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : ImportContract", accountID, LogPriority.High.ToString(), ModuleType.Contract.ToString(), LogType.CrashRelated.ToString());
                errorCheck = true;
            }
            return errorCheck;
        }

        #region Share
        public bool SendContractCopy(string tenantID, string ContractTitle, string sendBy, string description, Hashtable sendTo,
            List<DocumentEntity> DocList)
        {
            List<System.IO.Stream> docStream = new List<System.IO.Stream>();
            List<string> docName = new List<string>();
            if (objDocumentManager == null)
            {
                objDocumentManager = new DocumentManager.DocumentManager();
            }

            try
            {
                // Default date format, used when the account has no setting.
                string dateFormat = "MM/dd/yyyy";
                string notificationEmailID = "no-reply@mailer.example";
                string emailHeader = "";
                string emailFooter = "";
                string emailFooterURL = "";

                AccountSettingEntity objAccountSetting = objUtilityManager.GetSingleEntityByAccountID<AccountSettingEntity>(tenantID, "AccountSetting");

                if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.DateFormat))
                    dateFormat = objAccountSetting.DateFormat.ToLower().Replace("mm", "MM");
                if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.NotificationEmail))
                {
                    // The sender address changes to the account's notification address only when
                    // that address is set and company branding is enabled.
                    if(objAccountSetting.CompanyBrandingFeature)
                        notificationEmailID = objAccountSetting.NotificationEmail;
                }
                if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.EmailHeader))
                {
                    emailHeader = objAccountSetting.EmailHeader;
                }
                if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.EmailFooter))
                {
                    emailFooter = objAccountSetting.EmailFooter;
                }
                if (objAccountSetting != null && !string.IsNullOrEmpty(objAccountSetting.EmailFooterUrl))
                {
                    emailFooterURL = objAccountSetting.EmailFooterUrl;
                }

                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                oAuthManager.oAuthManager objOauthManager = new oAuthManager.oAuthManager("");
                // Each document is downloaded as bytes through the oAuth manager. A document whose
                // bytes come back null is skipped, so docStream and docName stay aligned index by
                // index.
                foreach (DocumentEntity objdoc in DocList)
                {
                    Byte[] bytes = null;
                    bytes = objOauthManager.GetDocumentInByte(tenantID, objdoc.DocumentUrl);
                    if (bytes != null)
                    {
                        System.IO.Stream stream = new System.IO.MemoryStream(bytes);
                        docStream.Add(stream);
                        string sFileName = objdoc.DocumentName;
                        docName.Add(sFileName);
                    }
                }

                AccountsEntity entity = objUtilityManager.GetSingleEntityByAccountID<AccountsEntity>(tenantID, "Accounts");
                // Aggregate throws on an empty sequence, so an empty sendTo ends in the catch and
                // returns false. Hashtable gives no fixed order, so the order of recipients is not
                // defined.
                string emaillist = sendTo.Cast<DictionaryEntry>().Select(a => a.Value.ToString() + "(" + a.Key.ToString() + ")").Reverse().Aggregate((i, j) => i + "; " + j);

                ContractManager cManager = new ContractManager();

                //List all recipients
                string to = sendTo.Cast<DictionaryEntry>().Select(a => a.Value).Aggregate((i, j) => i + "; " + j).ToString();

                string toAddress = "";
                string toName = "";
                // The keys are the addresses and the values are the names. Each entry adds a
                // trailing ";", so keys K1, K2 with names N1, N2 give "K1;K2;" and "N1;N2;".
                foreach (DictionaryEntry objentry in sendTo)
                {
                    toAddress += Convert.ToString(objentry.Key) + ";";
                    toName += Convert.ToString(objentry.Value) + ";";
                }

                // The subject is "Copy of Contract: " followed by the title, and the downloaded
                // documents go along as attachments.
                objUtilityManager.SendEmailShareStream(notificationEmailID, toAddress, toName, to, "", description, "Copy of Contract: " + ContractTitle, docStream, docName,
                    dateFormat, emailHeader, emailFooter, emailFooterURL);

                // True here means the email was handed off, the opposite of CreateContract's error
                // flag.
                return true;
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                string Mailparams = "";
                string toparams = "";
                // Recipients are logged as "key:value;" pairs so the failed send can be traced.
                foreach (DictionaryEntry objentry in sendTo)
                {
                    toparams = toparams + Convert.ToString(objentry.Key) + ":" + Convert.ToString(objentry.Value) + ";";
                }

                foreach (DocumentEntity doc in DocList)
                {
                    // Each document is serialized to XML and appended after a ";" so that its full
                    // details are kept in the log entry.
                    XmlSerializer xsSubmit = new XmlSerializer(doc.GetType());
                    var subReq = doc;

                    StringWriter sww = new StringWriter();
                    xsSubmit.Serialize(sww, subReq);
                    Mailparams = Mailparams + ";" + sww.ToString(); // Your XML

                }
                objErrorLog.LogError(ex, "ContractManager : SendContractCopy", tenantID, LogPriority.Normal.ToString(), ModuleType.Contract.ToString(), LogType.CrashRelated.ToString(), ContractTitle, sendBy, description, toparams, Mailparams);
                // Any failure, including an empty recipient list or a failed download, is logged
                // and returned as false.
                return false;
            }
        }


        #endregion

    }
}
