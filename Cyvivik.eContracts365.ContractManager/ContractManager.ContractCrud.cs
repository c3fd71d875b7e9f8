using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;

using LinqKit;

using Microsoft.WindowsAzure.Storage.Table;

using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.UtilityManager;

namespace Cyvivik.eContracts365.ContractManager
{
    public partial class ContractManager
    {
        #region"Contract CRUD Operations"

        /// <summary>
        /// Updates the details of a single Contract
        /// </summary>
        /// <param name="AccountID">Id of the account being passed</param>
        /// <param name="ContractID">Id of the contract being updated</param>
        /// <param name="ContractRecord">Details of the Contract being passed in an ContractsEntity object</param>
        public void UpdateContract(string accountID, string contractID, ContractsEntity contractRecord, bool updateCache =true)
        {
            string strContractError = contractRecord != null ? "'" + contractRecord.ContractTitle + "'" : "";
            try
            {

                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                contractRecord.PartitionKey = accountID;
                contractRecord.RowKey = contractID;

                // A null Description is stored as an empty string, so the record never carries a
                // missing description.
                contractRecord.Description = contractRecord.Description != null ? contractRecord.Description : "";

                //Get current contract
                var contractResult = GetContractDetails(accountID, "", contractID, "", "");
                // The stored contract's PreviousStatus is read before the write, so the status
                // logic compares against what is persisted, not against the incoming record.
                contractRecord = UpdateContractStatus(accountID, contractRecord, contractResult.PreviousStatus);

                // The stored Status is passed here, so related contracts see the value from before
                // this update.
                UpdateRelatedContractStatus(accountID, contractRecord, contractResult.Status);

                var result = objTableStorage.InsertOrUpdate("Contracts", contractRecord, updateCache);

                // The draft-submitted message is sent only when the stored record was a draft and
                // the new one is not. Resaving a submitted contract sends nothing. It runs after
                // the write, so a failed write skips the message.
                if(contractResult.IsDraft == "Yes" && contractRecord.IsDraft != "Yes") { 
                    
                        string strQueueMessage = string.Empty;
                        strQueueMessage += "<Message>";
                        strQueueMessage += "<TenantID>" + contractRecord.PartitionKey + "</TenantID>";
                        strQueueMessage += "<ContractID>" + contractRecord.RowKey + "</ContractID>";
                        strQueueMessage += "<Contract>DraftSubmitted</Contract>";
                        strQueueMessage += "</Message>";
                        objQueueStorage.InsertMessage(strQueueMessage);
                 }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                System.IO.StringWriter writer = new System.IO.StringWriter();
                // The error path serializes contractRecord. If contractRecord is null, this throws
                // inside the catch block.
                XmlSerializer serializer = new XmlSerializer(contractRecord.GetType());
                serializer.Serialize(writer, contractRecord);

                string contractEntity = writer.ToString();

                objErrorLog.LogError(ex, "ContractManager : UpdateContract", accountID, LogPriority.Priority_1.ToString(), ModuleType.API.ToString(),
                       LogType.Exception.ToString(), contractID, contractEntity);

            }
        }

        /// <summary>
        /// Updates all the Contracts having the old contract area  in the given account with the given contract area
        /// </summary>
        /// <param name="accountID">Id of the account being passed</param>
        /// <param name="oldContractArea">Id of the contract Area that needs to be updated</param>
        /// <param name="ContractArea">new details for the contract area that are to be updated in the contracts</param>
        public void UpdateContractForBusinessArea(string accountID, string oldContractArea, BusinessAreasEntity ContractArea)
        {
            IEnumerable<ContractsEntity> contractsCollection = null;
            General.General objGeneral=new Cyvivik.eContracts365.General.General();
            List<ContractsEntity> toPeUpdatedList = new List<ContractsEntity>();
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                String newContractArea = ContractArea.BusinessAreaName;
                contractsCollection = GetContractsByContractAreaAll(accountID, oldContractArea);

                if (contractsCollection != null)
                {
                    foreach (var item in contractsCollection)
                    {
                        // The path segments are compared after trimming, so "A > B" and "A>B" both
                        // match. Only the first matching segment is renamed.
                        List<string> partsList = item.BusinessAreaPath.Split('>').ToList();
                        int oldNameIndex = partsList.FindIndex(x => x.Trim().Equals(oldContractArea));
                        if (oldNameIndex >= 0)
                            partsList[oldNameIndex] = newContractArea;

                        // The path is always rewritten with " > " separators, even when no segment
                        // matched.
                        item.BusinessAreaPath = String.Join(" > ", partsList.Select(x => x.Trim()));
                        // ContractArea is dereferenced at line 101, so it is never null by the
                        // time this null check runs.
                        item.ContractArea = newContractArea;
                        if(ContractArea!=null)                        
                            item.ContractAreaAdministrators = ContractArea.Owner; 
                        toPeUpdatedList.Add(item);                        
                    }
                    //We need to update only whose Business Area is changed  
                    //which is step 1 so no need to update further changes.
                    UpdateContractBulk(accountID, toPeUpdatedList.AsEnumerable());
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                System.IO.StringWriter writer = new System.IO.StringWriter();
                XmlSerializer serializer = new XmlSerializer(ContractArea.GetType());
                serializer.Serialize(writer, ContractArea);
                string contract = writer.ToString();
                objErrorLog.LogError(ex, "ContractManager : UpdateContractForBusinessArea", accountID, LogPriority.Priority_1.ToString(), ModuleType.API.ToString(),
                        LogType.Exception.ToString(), contract);
            }
        }


       

        /// <summary>
        /// Updates a lot of contracts in bulk based on the given list of contracts  
        /// </summary>
        /// <param name="AccountID">Id of the account being passed</param>
        /// <param name="contractRecords">List of the modified contract entities </param>
        public bool UpdateContractBulk(string accountID, IEnumerable<ContractsEntity> contractRecords)
        {
            try
            {

                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The true flag is passed the same way as updateCache in the other calls.
                return objTableStorage.InsertOrMergeBulk("Contracts", contractRecords, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                string contractEntity = "";
                // contractRecords may be a lazy sequence, so enumerating it again here re-runs its
                // source.
                foreach (ContractsEntity conEnt in contractRecords)
                {
                    System.IO.StringWriter writer = new System.IO.StringWriter();
                    XmlSerializer serializer = new XmlSerializer(conEnt.GetType());
                    serializer.Serialize(writer, conEnt);

                    contractEntity += writer.ToString();
                }

                objErrorLog.LogError(ex, "ContractManager : UpdateContractBulk", accountID, LogPriority.Priority_1.ToString(), ModuleType.API.ToString(),
                        LogType.Exception.ToString(), contractEntity);
                return false;
            }
        }

        /// <summary>
        /// Updates a lot of contracts in bulk based on the given list of contracts  
        /// </summary>
        /// <param name="AccountID">Id of the account being passed</param>
        /// <param name="contractRecords">List of the modified contract entities </param>
        public bool UpdateContractBulk(string accountID, IEnumerable<IContractsEntity> icontractRecords)
        {
            try
            {

                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The cast needs the items to be TableEntity instances, because ReplaceBulk
                // overwrites whole entities, unlike the merge overload above.
                return objTableStorage.ReplaceBulk("Contracts", (IEnumerable<TableEntity>)icontractRecords, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                string contractEntity = "";
                foreach (IContractsEntity conEnt in icontractRecords)
                {
                    System.IO.StringWriter writer = new System.IO.StringWriter();
                    XmlSerializer serializer = new XmlSerializer(conEnt.GetType());
                    serializer.Serialize(writer, conEnt);

                    contractEntity += writer.ToString();
                }

                objErrorLog.LogError(ex, "ContractManager : UpdateContractBulk", accountID, LogPriority.Priority_1.ToString(), ModuleType.API.ToString(),
                        LogType.Exception.ToString(), contractEntity);
                return false;
            }
        }

        /// <summary>
        /// Updates or Inserts the details of a single Contract
        /// </summary>
        /// <param name="AccountID">Id of the account being passed</param>
        /// <param name="ContractID">Id of the contract being updated</param>
        /// <param name="ContractRecord">Details of the Contract being passed in an ContractsEntity object</param>
        public void UpdateOrInsertContract(string accountID, string contractID, ContractsEntity contractRecord)
        {
            string strContractError = contractRecord != null ? "'" + contractRecord.ContractTitle + "'" : "";
            try
            {

                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                contractRecord.PartitionKey = accountID;
                contractRecord.RowKey = contractID;

                objTableStorage.MergeOrInsert("Contracts", contractRecord, true);
            }
            catch (Exception ex)
            {
                // A local error log is created here instead of the shared field, and it is logged
                // with priority 2.
                eContracts365ErrorLog objErrorLog = new eContracts365ErrorLog();
                System.IO.StringWriter writer = new System.IO.StringWriter();
                XmlSerializer serializer = new XmlSerializer(contractRecord.GetType());
                serializer.Serialize(writer, contractRecord);

                string contractEntity = writer.ToString();

                objErrorLog.LogError(ex, "ContractManager : UpdateOrInsertContract", accountID, LogPriority.Priority_2.ToString(), ModuleType.API.ToString(),
                       LogType.Exception.ToString(), contractID, contractEntity);

            }
        }



        /// <summary>
        /// Replaces the details of a single Contract. 
        /// Note that the DocumentKey and  DocumentID will be the same as the previous ones. Use this function to clean all the fields. 
        /// To update, use the UpdateContract function. 
        /// </summary>
        /// <param name="AccountID">Id of the account being passed</param>
        /// <param name="ContractID">Id of the contract being updated</param>
        /// <param name="ContractRecord">Details of the Contract being passed in an ContractsEntity object</param>
        public void ReplaceContract(string accountID, string contractID, ContractsEntity contractRecord)
        {
            string strContractError = contractRecord != null ? "'" + contractRecord.ContractTitle + "'" : "";
            try
            {

                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                contractRecord.PartitionKey = accountID;
                contractRecord.RowKey = contractID;

                objTableStorage.Replace("Contracts", contractRecord, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                System.IO.StringWriter writer = new System.IO.StringWriter();
                XmlSerializer serializer = new XmlSerializer(contractRecord.GetType());
                serializer.Serialize(writer, contractRecord);

                string contractEntity = writer.ToString();

                objErrorLog.LogError(ex, "ContractManager : ReplaceContract", accountID, LogPriority.Priority_1.ToString(), ModuleType.API.ToString(),
                       LogType.Exception.ToString(), contractID, contractEntity);

            }
        }

        /// <summary>
        /// Replaces the details of a single Contract. 
        /// Note that the DocumentKey and  DocumentID will be the same as the previous ones. Use this function to clean all the fields. 
        /// To update, use the UpdateContract function. 
        /// </summary>
        /// <param name="AccountID">Id of the account being passed</param>
        /// <param name="ContractID">Id of the contract being updated</param>
        /// <param name="ContractRecord">Details of the Contract being passed in an ContractsEntity object</param>
        public void ReplaceOrInsertContract(string accountID, string contractID, ContractsEntity contractRecord)
        {
            string strContractError = contractRecord != null ? "'" + contractRecord.ContractTitle + "'" : "";
            try
            {

                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                contractRecord.PartitionKey = accountID;
                contractRecord.RowKey = contractID;

                objTableStorage.ReplaceOrInsert("Contracts", contractRecord, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                System.IO.StringWriter writer = new System.IO.StringWriter();
                XmlSerializer serializer = new XmlSerializer(contractRecord.GetType());
                serializer.Serialize(writer, contractRecord);

                string contractEntity = writer.ToString();

                // The logged context reads "ReplaceContract", so entries from both replace methods
                // look the same in the log.
                objErrorLog.LogError(ex, "ContractManager : ReplaceContract", accountID, LogPriority.Priority_1.ToString(), ModuleType.API.ToString(),
                       LogType.Exception.ToString(), contractID, contractEntity);

            }
        }

        /// <summary>
        /// Duplicates the contract with the given contractID
        /// </summary>
        /// <param name="AccountID">Id of the account being passed</param>
        /// <param name="ContractID">Id of the contract being updated</param>
        public void DuplicateContract(string accountID, string contractID, string username)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                //Get current contract
                var contractResult = GetContractDetails(accountID, "", contractID, "", "");
                // The source contract is stamped with the duplicate activity and saved first. The
                // same object is then changed and reused as the copy.
                contractResult.LastActivityOn = DateTime.UtcNow;
                contractResult.LastActivityBy = username;
                contractResult.LastActivity = "Duplicate Contract Created";
                objTableStorage.InsertOrUpdate("Contracts", contractResult, true);
                contractResult.ContractTitle = contractResult.ContractTitle + "_Duplicate";
                contractResult.ContractNumber = contractResult.ContractNumber + "_Duplicate";
                // A new RowKey makes the copy a separate entity in the same account partition.
                contractResult.RowKey = objTableStorage.GenerateRowKey();
                contractResult.Created = DateTime.UtcNow;
                contractResult.CreatedBy = username;
                contractResult.Modified = DateTime.UtcNow;
                contractResult.ModifiedBy = username;
                contractResult.LastActivityOn = DateTime.UtcNow;
                contractResult.LastActivityBy = username;
                contractResult.LastActivity = "Contract Created";



                //Call queue to send email notification
                TableResult result = objTableStorage.InsertItem("Contracts", contractResult, true);
                if (result != null)
                {
                    string strQueueMessage = string.Empty;
                    strQueueMessage += "<Message>";
                    strQueueMessage += "<TenantID>" + contractResult.PartitionKey + "</TenantID>";
                    strQueueMessage += "<ContractID>" + contractResult.RowKey + "</ContractID>";
                    strQueueMessage += "<Contract>Created</Contract>";
                    strQueueMessage += "</Message>";

                    objQueueStorage.InsertMessage(strQueueMessage);
                }


            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : DuplicateContract", accountID, LogPriority.Priority_2.ToString(), ModuleType.API.ToString(),
                       LogType.Exception.ToString(), contractID, username);
            }
        }

        public void UpdateContract(string accountID, string contractID, IContractsEntity contractRecord, bool updateCache = true)
        {
            try
            {

                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                ((TableEntity)contractRecord).PartitionKey = accountID;
                ((TableEntity)contractRecord).RowKey = contractID;
                ((TableEntity)contractRecord).ETag = "*";

                //Get current contract
                var contractResult = GetContractDetails(accountID, "", contractID, "", "");

                var result = objTableStorage.Merge("Contracts", (TableEntity)contractRecord, updateCache);
                bool isDraftSubmitted = false;

                // The draft check runs only when the partial record carries IsDraft. Merges
                // without that property never trigger the message.
                if (contractRecord.ContainsKey("IsDraft") )
                {
                    if (contractResult.IsDraft == "Yes" && contractRecord["IsDraft"].StringValue != "Yes") {
                        isDraftSubmitted = true;
                    }

                }

                if(isDraftSubmitted) {
                    
                        string strQueueMessage = string.Empty;
                        strQueueMessage += "<Message>";
                        strQueueMessage += "<TenantID>" + ((TableEntity)contractRecord).PartitionKey + "</TenantID>";
                        strQueueMessage += "<ContractID>" + ((TableEntity)contractRecord).RowKey + "</ContractID>";
                        strQueueMessage += "<Contract>DraftSubmitted</Contract>";
                        strQueueMessage += "</Message>";
                        objQueueStorage.InsertMessage(strQueueMessage);
                 }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : UpdateContract", accountID, LogPriority.Priority_1.ToString(), ModuleType.API.ToString(),
                       LogType.Exception.ToString(), contractID);
            }
        }

        /// <summary>
        /// This function deletes the contract.
        /// </summary>
        /// <param name="AccountID">Id of the account being passed</param>
        /// <param name="contractID">Id of the contract being deleted</param>
        public void DeleteContract(string accountID, string contractID)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                //Get current contract
                var contractResult = GetContractDetails(accountID, "", contractID, "", "");
                // Delete is called twice on the same entity. The second call acts on one that has
                // already been removed.
                var result = objTableStorage.Delete("Contracts", contractResult, true);
                objTableStorage.Delete("Contracts", contractResult, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : DeleteContract", accountID, LogPriority.Priority_1.ToString(), ModuleType.API.ToString(),
                       LogType.Exception.ToString(), contractID);
            }
        }

        /// <summary>
        /// Adds the contract message to the queue. 
        /// </summary>
        /// <param name="accountID">Id of the account being passed</param>
        /// <param name="contractID">Id of the contract being deleted</param>
        /// <param name="updateType">Type to be updated</param>
        /// <param name="userName">Name of the user who is updating</param>
        public void AddContractMessage(string accountID, string contractID, string updateType, string userName)
        {
            try
            {
                //Call queue to send email notification
                string strQueueMessage = string.Empty;
                strQueueMessage += "<Message>";
                strQueueMessage += "<TenantID>" + accountID + "</TenantID>";
                strQueueMessage += "<ContractID>" + contractID + "</ContractID>";
                strQueueMessage += "<UserName>" + System.Security.SecurityElement.Escape(userName) + "</UserName>";
                strQueueMessage += "<Contract>" + updateType + "</Contract>";
                strQueueMessage += "</Message>";
                objQueueStorage.InsertMessage(strQueueMessage);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : AddContractMessage", accountID, LogPriority.Priority_2.ToString(), ModuleType.API.ToString(),
                        LogType.Exception.ToString(), contractID, updateType, userName);
            }
        }

        /// <summary>
        /// Updates the details for the Contract Number Generation.
        /// </summary>
        /// <param name="accountID">Id of the account being passed</param>
        /// <param name="rowKey">RowKey the contract being accessed.</param>
        /// <param name="contractNumberEntity">Details of the contract number being passed in a ContractNumberEntity object</param>
        public bool UpdateContractNumberEntity(string accountID, string rowKey, ContractNumberEntity contractNumberEntity)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                contractNumberEntity.PartitionKey = accountID;
                contractNumberEntity.RowKey = rowKey;

                //Merge the contract number entity. 
                objTableStorage.Merge("ContractNumbers", contractNumberEntity, true);
                return true;

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                System.IO.StringWriter writer = new System.IO.StringWriter();
                XmlSerializer serializer = new XmlSerializer(contractNumberEntity.GetType());
                serializer.Serialize(writer, contractNumberEntity);

                string cnEntity = writer.ToString();

                objErrorLog.LogError(ex, "ContractManager : UpdateContractNumberEntity", accountID, LogPriority.Priority_2.ToString(), ModuleType.API.ToString(),
                    LogType.Exception.ToString(), rowKey, cnEntity);
                return false;
            }
        }
        #endregion

        #region "Contract Number Generation"

        /// <summary>
        /// Generates the Contract Number
        /// </summary>
        /// <param name="AccountID">Id of the account being passed</param>
        /// <returns>A string containing the generated contract number</returns>
        public string GenerateContractNumber(string accountID, string username)
        {
            string strRowKey = string.Empty;
            string strContractPartitionKey = string.Empty;
            try
            {
                // strRowKey is always empty here, so this block always runs.
                if (string.IsNullOrEmpty(strRowKey))
                {
                    bool isAutonumber = false;
                    int arrayindex = -1;
                    bool isCreatedDateNumber = false;
                    string generatedContractNumber = string.Empty;
                    // If the account has no settings row, both flags stay false and the result is
                    // an empty string.
                    var contractNumberFormat = objUtilityManager.GetSingleEntityByAccountID<SettingsEntity>(accountID, "Settings");
                    if (contractNumberFormat != null)
                    {
                        string format = contractNumberFormat.ContractNumberFormat;
                        generatedContractNumber = format;
                        // Only tokens that stand alone between '-' separators are detected. A
                        // format such as "CN{Autoincrement}" is not split out, so it keeps its
                        // placeholder text unreplaced.
                        string[] delimett = format.Split('-');
                        arrayindex = Array.IndexOf(delimett, "{Autoincrement}");
                        if (arrayindex > -1)
                            isAutonumber = true;

                        if (delimett.Contains("{CreatedDate}"))
                            isCreatedDateNumber = true;
                    }

                    if (isCreatedDateNumber)
                    {
                        DateTime currentUtcDateTime = DateTime.UtcNow;
                        // The date is taken in UTC as month, day, then four-digit year, for
                        // example "01312024". Near midnight it can differ from the user's local
                        // date.
                        var currDate = currentUtcDateTime.ToString("MMddyyyy");
                        generatedContractNumber = generatedContractNumber.Replace("{CreatedDate}", currDate);

                    }

                    if (isAutonumber)
                    {

                        int oneTimeRequestNumber = 0;
                        // Contracts are sorted oldest first, so the loop below walks from the
                        // newest contract back. ElementAt(i) re-enumerates the ordered query on
                        // each pass, so a large account costs one full ordering per step.
                        var contractEntity = GetContracts(accountID).OrderBy(c => c.Created);
                        int contractsCount = contractEntity.Count();
                        // Start the search for the maximum generated number from the latest contract created. 
                        // If one of the contracts has the right format and the last number in the neme is an integer, search is stopped an the next free number is used. 
                        // If none of the contracts has the right foamt, number 1 is given. 
                        for (int i = contractsCount - 1; i >= 0; i--)
                        {
                            var contractfromDb = contractEntity.ElementAt(i);
                            string[] parsedContractNum = contractfromDb.ContractNumber.Split('-');
                            // The contract number is split on '-' like the format, and the token
                            // at the same position as "{Autoincrement}" is taken. Example: format
                            // "CN-{CreatedDate}-{Autoincrement}" gives arrayindex 2, and an
                            // existing number "CN-01312024-7" yields "7", so the new number ends
                            // in 8.
                            if (arrayindex < parsedContractNum.Length)
                            {
                                string strNumber = parsedContractNum[arrayindex];

                                // TryParse sets oneTimeRequestNumber to 0 when it fails, so a
                                // failing contract leaves nothing behind. Only the first parseable
                                // number found from the newest contract counts, not the largest
                                // one overall.
                                if (Int32.TryParse(strNumber, out oneTimeRequestNumber))
                                {
                                    break;
                                }
                            }
                        }
                        // With no contracts, or none with an integer at that position, the counter
                        // stays 0 and the first number given is 1.
                        oneTimeRequestNumber = oneTimeRequestNumber + 1;
                        generatedContractNumber = generatedContractNumber.Replace("{Autoincrement}", oneTimeRequestNumber.ToString());
                    }
                    strRowKey = generatedContractNumber;
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "ContractManager : GenerateContractNumber", accountID, LogPriority.Priority_2.ToString(), ModuleType.API.ToString(),
                                      LogType.Exception.ToString(), username);
            }
            // On any exception the empty string is returned, so callers must treat "" as "no
            // number generated".
            return strRowKey;
        }

        #endregion  
    }
}
