/*
 * Reads and writes per-account currency rows in the Currencies table and contract field group rows
 * in the ContractFieldGroups table of Azure Table storage, keeping each account's rows under a
 * PartitionKey equal to its account ID. Each method creates the shared objTableStorage handler on
 * first use, wraps its storage work in a try block, logs any exception through the shared
 * objErrorLog with its call arguments, and then returns null, false or nothing instead of
 * rethrowing. The currency write methods rely on GetBaseCurrency and GetCurrencyDetail. When an
 * incoming row is flagged as the base currency, the account's current base row is first switched
 * to "No", and a BaseCurrency update message may then be passed to General.AddMessage. The field
 * group methods only read, looking rows up by row key, order, group name or contract type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Serialization;
using System.IO;
using Microsoft.WindowsAzure.Storage.Table;

using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.ReportManager;
using Cyvivik.eContracts365.WorkflowManager;

namespace Cyvivik.eContracts365.General
{
    /// <summary>
    /// This class has all the methods required for lookup values management such as currency management
    /// </summary>
    public partial class LookupValuesManager
    {
        // Get Currency Details
        public CurrenciesEntity GetCurrencyDetail(
            string accountID, string currencyID, string currency, string abbreviation)
        {
            // Stays null when no row matches or when the query throws, so callers must handle a
            // null result.
            CurrenciesEntity currenciesEntity = null;

            try
            {
                // objTableStorage is shared by every method of the class and is created on first
                // use. Later calls reuse the same handler.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objCloudTable = objTableStorage.GetTableReference("Currencies");
                // Creates the table when it is missing, so a query against a fresh storage account
                // returns no rows instead of failing.
                objCloudTable.CreateIfNotExists();

                // Every lookup is scoped to one account's partition. The optional conditions below
                // are ANDed onto this one.
                string filter = TableQuery.GenerateFilterCondition("PartitionKey",
                                    QueryComparisons.Equal, accountID);

                // Any argument that is null or empty is left out of the filter. For example,
                // currencyID "" with currency "Euro" and abbreviation null yields PartitionKey eq
                // accountID and Currency eq 'Euro'.
                if (!string.IsNullOrEmpty(currencyID))
                {
                    filter = TableQuery.CombineFilters(filter,
                                        TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, currencyID));
                }

                if (!string.IsNullOrEmpty(currency))
                {
                    filter = TableQuery.CombineFilters(filter,
                                        TableOperators.And, TableQuery.GenerateFilterCondition("Currency", QueryComparisons.Equal, currency));
                }

                if (!string.IsNullOrEmpty(abbreviation))
                {
                    filter = TableQuery.CombineFilters(filter,
                                        TableOperators.And, TableQuery.GenerateFilterCondition("Abbreviation", QueryComparisons.Equal, abbreviation));
                }

                TableQuery<CurrenciesEntity> query = new TableQuery<CurrenciesEntity>().Where(filter);
                var results = objCloudTable.ExecuteQuery<CurrenciesEntity>(query);

                // Only the first match is kept. Table storage returns a partition's rows in RowKey
                // order, so when several rows match, the one with the lowest RowKey wins.
                if (results.Count() > 0)
                    currenciesEntity = results.First();
            }
            catch (Exception ex)
            {
                // The error log object is also created lazily and kept for later failures.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Failures are logged at Low priority along with the search arguments. The method
                // then returns null, as if nothing had been found.
                objErrorLog.LogError(ex, "LookupValuesManager : GetCurrencyDetail", accountID, LogPriority.Low.ToString(),
                    ModuleType.Lookup.ToString(), LogType.Exception.ToString(), currencyID, currency, abbreviation);
            }

            return currenciesEntity;
        }

        // Check Currency Exist In Account
        public bool CheckCurrencyExist(string accountID, string currency)
        {
            // Returns false both when no row matches and when the query fails, so a storage error
            // reads as "not present".
            bool exist = false;
            CurrenciesEntity objCurrencies = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objCloudTable = objTableStorage.GetTableReference("Currencies");
                objCloudTable.CreateIfNotExists();

                // Matches the exact Currency string within the account. Table storage string
                // comparison is case-sensitive, so "euro" and "Euro" count as different
                // currencies.
                TableQuery<CurrenciesEntity> query = new TableQuery<CurrenciesEntity>().Where(
                                    TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey",
                                    QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("Currency", QueryComparisons.Equal, currency)));
                // FirstOrDefault stops at the first matching row and yields null when there is
                // none.
                objCurrencies = objCloudTable.ExecuteQuery(query).FirstOrDefault();

                if (objCurrencies != null)
                {
                    exist = true;
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : CheckCurrencyExist", accountID, LogPriority.Low.ToString(),
                    ModuleType.Lookup.ToString(), LogType.Exception.ToString(), currency);
            }

            return exist;
        }

        // Add Currency If Not Exist In Account
        public void AddCurrencyIfNotExist(string accountID, string currency, string userName)
        {
            try
            {
                // Nothing is written when the account already has a row with this Currency name.
                if (!CheckCurrencyExist(accountID, currency))
                {
                    // Only a name for which GetMasterCurrencyByName returns a row gets added. For
                    // any other name the method ends quietly, without logging.
                    MasterCurrenciesEntity objMasterCurrency = GetMasterCurrencyByName(currency);

                    if (objMasterCurrency != null)
                    {
                        CurrenciesEntity currenciesEntity = new CurrenciesEntity();
                        // The stored name and abbreviation come from the master row, not from the
                        // currency argument.
                        currenciesEntity.Currency = objMasterCurrency.Currency;
                        currenciesEntity.Abbreviation = objMasterCurrency.Abbreviation;
                        // Rows added this way are never made the base currency, so AddCurrency
                        // below neither demotes the existing base row nor sends a message.
                        currenciesEntity.BaseCurrency = "No";
                        // The translation rate starts at zero. Nothing here derives it from
                        // another currency.
                        currenciesEntity.TranslationRate = 0;
                        // Created and Modified are stored in UTC and come from two separate clock
                        // reads, so they can differ by a few ticks.
                        currenciesEntity.Created = DateTime.Now.ToUniversalTime();
                        currenciesEntity.CreatedBy = userName;
                        currenciesEntity.Modified = DateTime.Now.ToUniversalTime();
                        currenciesEntity.ModifiedBy = userName;

                        // AddCurrency assigns the account partition and a newly generated row key.
                        AddCurrency(accountID, currenciesEntity);
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : AddCurrencyIfNotExist", accountID, LogPriority.Low.ToString(),
                    ModuleType.Lookup.ToString(), LogType.Exception.ToString(), currency, userName);
            }
        }

        // Add Currency
        public void AddCurrency(string accountID, CurrenciesEntity currenciesEntity)
        {
            // Set whenever the new row is flagged as base, even when the account had no base row
            // before. ImportingCurrency behaves differently here.
            bool applyBaseCurrency = false;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // BaseCurrency is a "Yes"/"No" string and this is an exact, case-sensitive match,
                // so "yes" is treated as not base.
                if (currenciesEntity.BaseCurrency == "Yes")
                {
                    applyBaseCurrency = true;
                    CurrenciesEntity objCurrenciesEntity = null;
                    // The existing base row is demoted before the insert. If both writes succeed,
                    // the new row is the one carrying "Yes".
                    objCurrenciesEntity = GetBaseCurrency(accountID);
                    
                    if (objCurrenciesEntity != null)
                    {
                        objCurrenciesEntity.BaseCurrency = "No";
                        objTableStorage.Merge("Currencies", objCurrenciesEntity);
                    }
                }
                // Any PartitionKey or RowKey the caller set is overwritten: the partition is
                // always the account, and the row key is freshly generated.
                currenciesEntity.PartitionKey = accountID;
                currenciesEntity.RowKey = objTableStorage.GenerateRowKey();

                // Runs after the demotion merge. If this insert throws, that merge is not undone,
                // and the previous base row stays at "No".
                objTableStorage.InsertItem("Currencies", currenciesEntity);

                // The message is built only after InsertItem has returned, because a failed insert
                // jumps to the catch. Its body is a small XML document naming the tenant, the
                // BaseCurrency data set and an Update operation.
                if (applyBaseCurrency)
                {
                    string serviceBusOperation = "";
                    serviceBusOperation += "<Message>";
                    serviceBusOperation += "<TenantID>" + accountID + "</TenantID>";
                    serviceBusOperation += "<RelationalData>BaseCurrency</RelationalData>";
                    serviceBusOperation += "<Operation>Update</Operation>";
                    serviceBusOperation += "</Message>";

                    // Hands the XML string to AddMessage on a new General instance.
                    General objReport = new General();
                    objReport.AddMessage(serviceBusOperation);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The whole entity is serialized to XML so the log records exactly what was being
                // written. It is logged at High priority because a write failed.
                StringWriter sw1 = new StringWriter();
                XmlSerializer xmlSerializer1 = new XmlSerializer(currenciesEntity.GetType());
                xmlSerializer1.Serialize(sw1, currenciesEntity);
                objErrorLog.LogError(ex, "LookupValuesManager : AddCurrency", accountID, LogPriority.High.ToString(),
                    ModuleType.Lookup.ToString(), LogType.Exception.ToString(), sw1.ToString());
            }
        }

        // Import Currency
        public void ImportingCurrency(string accountID, CurrenciesEntity currenciesEntity)
        {
            // Unlike in AddCurrency, this is set only when an existing base row was actually found
            // and demoted. Importing an account's first base currency therefore sends no message.
            bool applyBaseCurrency = false;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                if (currenciesEntity.BaseCurrency == "Yes")
                {
                    CurrenciesEntity objCurrenciesEntity = null;
                    objCurrenciesEntity = GetBaseCurrency(accountID);
                    if (objCurrenciesEntity != null)
                    {
                        applyBaseCurrency = true;
                        objCurrenciesEntity.BaseCurrency = "No";
                        objTableStorage.Merge("Currencies", objCurrenciesEntity);
                    }
                }
                // Inserted with whatever PartitionKey and RowKey the caller already set on the
                // entity. Nothing here assigns them, so imported rows keep their given keys.
                objTableStorage.InsertItem("Currencies", currenciesEntity);

                if (applyBaseCurrency)
                {
                    string serviceBusOperation = "";
                    serviceBusOperation += "<Message>";
                    serviceBusOperation += "<TenantID>" + accountID + "</TenantID>";
                    serviceBusOperation += "<RelationalData>BaseCurrency</RelationalData>";
                    serviceBusOperation += "<Operation>Update</Operation>";
                    serviceBusOperation += "</Message>";

                    General objReport = new General();
                    objReport.AddMessage(serviceBusOperation);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logged with the serialized entity at High priority, the same way AddCurrency
                // does it.
                StringWriter sw1 = new StringWriter();
                XmlSerializer xmlSerializer1 = new XmlSerializer(currenciesEntity.GetType());
                xmlSerializer1.Serialize(sw1, currenciesEntity);
                objErrorLog.LogError(ex, "LookupValuesManager : ImportingCurrency", accountID, LogPriority.High.ToString(),
                    ModuleType.Lookup.ToString(), LogType.Exception.ToString(), sw1.ToString());
            }
        }

        // Update Currency
        public void UpdateCurrency(string accountID, string currencyID, CurrenciesEntity currenciesEntity)
        {
            // True only when a different row was the base and has just been demoted.
            bool applyBaseCurrency = false;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                CurrenciesEntity objCurrenciesEntity = null;
                if (currenciesEntity.BaseCurrency == "Yes")
                {
                    objCurrenciesEntity = GetBaseCurrency(accountID);
                    if (objCurrenciesEntity != null)
                    {
                        // Skips demotion when the stored base row is the row being updated. The
                        // comparison uses the RowKey the caller set on currenciesEntity, because
                        // RowKey is taken from currencyID only further down.
                        if (objCurrenciesEntity.RowKey != currenciesEntity.RowKey)
                        {
                            applyBaseCurrency = true;
                            objCurrenciesEntity.BaseCurrency = "No";
                            objTableStorage.Merge("Currencies", objCurrenciesEntity);
                        }
                    }
                }
                objCurrenciesEntity = null;

                // Reloads the stored row so its creation audit fields can be carried over into the
                // merge, in place of whatever Created and CreatedBy the caller sent.
                objCurrenciesEntity = GetCurrencyDetail(accountID, currencyID, "", "");
                currenciesEntity.PartitionKey = accountID;
                currenciesEntity.RowKey = currencyID;
                // An ETag of "*" makes the merge unconditional, so it overwrites the row even if
                // it changed after it was read.
                currenciesEntity.ETag = "*";

                // If no row exists for currencyID, objCurrenciesEntity is null here. This read
                // then throws and the update ends in the catch without merging, while any demotion
                // done above stays in place.
                currenciesEntity.Created = objCurrenciesEntity.Created;
                currenciesEntity.CreatedBy = objCurrenciesEntity.CreatedBy;

                objTableStorage.Merge("Currencies", currenciesEntity);

                // Sent only after the merge succeeds, and only if another row lost base status.
                if (applyBaseCurrency)
                {
                    string serviceBusOperation = "";
                    serviceBusOperation += "<Message>";
                    serviceBusOperation += "<TenantID>" + accountID + "</TenantID>";
                    serviceBusOperation += "<RelationalData>BaseCurrency</RelationalData>";
                    serviceBusOperation += "<Operation>Update</Operation>";
                    serviceBusOperation += "</Message>";

                    General objReport = new General();
                    objReport.AddMessage(serviceBusOperation);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                StringWriter sw1 = new StringWriter();
                // The serialized entity already carries the PartitionKey, RowKey and ETag assigned
                // above whenever the failure happened after those lines.
                XmlSerializer xmlSerializer1 = new XmlSerializer(currenciesEntity.GetType());
                xmlSerializer1.Serialize(sw1, currenciesEntity);
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateCurrency", accountID, LogPriority.High.ToString(),
                    ModuleType.Lookup.ToString(), LogType.Exception.ToString(), currencyID, sw1.ToString());
            }
        }

        // Delete Currency
        public void DeleteCurrency(string accountID, string currencyID)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CurrenciesEntity objCurrenciesEntity = null;
                // A null or empty currencyID skips the lookup, and a missing row leaves nothing to
                // delete. Neither case deletes anything or writes a log entry.
                if (!string.IsNullOrEmpty(currencyID))
                    objCurrenciesEntity = GetCurrencyDetail(accountID, currencyID, "", "");

                if (objCurrenciesEntity != null)
                {
                    // Base status is not checked here. Deleting the base row leaves the account
                    // without one and sends no message.
                    objTableStorage.Delete("Currencies", objCurrenciesEntity);
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteCurrency", accountID, LogPriority.High.ToString(),
                    ModuleType.Lookup.ToString(), LogType.Exception.ToString(), currencyID);
            }
        }

        // Get Base Currency
        public CurrenciesEntity GetBaseCurrency(string accountID)
        {
            // Null means either the account has no row with BaseCurrency "Yes" or the query
            // failed. Add, Import and Update treat both cases as "no base to demote".
            CurrenciesEntity currenciesEntity = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objCloudTable = objTableStorage.GetTableReference("Currencies");
                objCloudTable.CreateIfNotExists();

                // Base status is stored as the string "Yes", so the filter compares text rather
                // than a boolean.
                TableQuery<CurrenciesEntity> query = new TableQuery<CurrenciesEntity>().Where(
                                        TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey",
                                        QueryComparisons.Equal, accountID),
                                        TableOperators.And, TableQuery.GenerateFilterCondition("BaseCurrency", QueryComparisons.Equal, "Yes")));
                var results = objCloudTable.ExecuteQuery(query);
                // If several rows carry "Yes", only the one with the lowest RowKey is returned, so
                // only that row gets demoted by the write methods.
                if (results.Count() > 0)
                    currenciesEntity = results.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetBaseCurrency", accountID, LogPriority.Low.ToString(),
                    ModuleType.Lookup.ToString(), LogType.Exception.ToString());
            }

            return currenciesEntity;
        }

        // Get Contract Field Group Details
        public ContractFieldGroupsEntity GetContractFieldGroupDetails(string accountID, string entityID)
        {
            // Null on no match or on error.
            ContractFieldGroupsEntity contractFieldGroupsEntity = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objCloudTable = objTableStorage.GetTableReference("ContractFieldGroups");
                objCloudTable.CreateIfNotExists();

                // PartitionKey and RowKey together identify at most one row, so this is a point
                // lookup.
                TableQuery<ContractFieldGroupsEntity> query = new TableQuery<ContractFieldGroupsEntity>().Where(
                                        TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey",
                                        QueryComparisons.Equal, accountID),
                                        TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, entityID)));
                var results = objCloudTable.ExecuteQuery(query);
                if (results.Count() > 0)
                    contractFieldGroupsEntity = results.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Field group errors are logged under the Contract module rather than Lookup.
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFieldGroupDetails", accountID, LogPriority.Low.ToString(),
                    ModuleType.Contract.ToString(), LogType.Exception.ToString(), entityID);
            }

            return contractFieldGroupsEntity;
        }

        // Get Contract Field Group Details By Order
        public ContractFieldGroupsEntity GetContractFieldGroupDetailsByOrder(string accountID, string order, string contractTypeID)
        {
            ContractFieldGroupsEntity contractFieldGroupsEntity = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objCloudTable = objTableStorage.GetTableReference("ContractFieldGroups");
                objCloudTable.CreateIfNotExists();

                // Order is compared as a string, so "2" and "02" are different values. Both Order
                // and ContractTypeID must match within the account.
                TableQuery<ContractFieldGroupsEntity> query = new TableQuery<ContractFieldGroupsEntity>().Where(
                                        TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey",
                                        QueryComparisons.Equal, accountID),
                                        TableOperators.And, TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("Order",
                                        QueryComparisons.Equal, order), TableOperators.And, TableQuery.GenerateFilterCondition("ContractTypeID"
                                        , QueryComparisons.Equal, contractTypeID)
                                        )));
                var results = objCloudTable.ExecuteQuery(query);
                // When nothing matches this combination of order and contract type, the method
                // returns null.
                if (results.Count() > 0)
                    contractFieldGroupsEntity = results.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFieldGroupDetailsByOrder", accountID, LogPriority.Low.ToString(),
                    ModuleType.Contract.ToString(), LogType.Exception.ToString(), order, contractTypeID);
            }

            return contractFieldGroupsEntity;
        }

        // Get Contract Field Group Details By Group
        public ContractFieldGroupsEntity GetContractFieldGroupDetailsByGroup(string accountID, string groupName)
        {
            ContractFieldGroupsEntity contractFieldGroupsEntity = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objCloudTable = objTableStorage.GetTableReference("ContractFieldGroups");
                objCloudTable.CreateIfNotExists();

                // Matches the group name across all of the account's contract types. When the same
                // name exists for several types, the row with the lowest RowKey is returned, and
                // the three-argument overload narrows this to one type.
                TableQuery<ContractFieldGroupsEntity> query = new TableQuery<ContractFieldGroupsEntity>().Where(
                                        TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey",
                                        QueryComparisons.Equal, accountID),
                                        TableOperators.And, TableQuery.GenerateFilterCondition("FieldGroup",
                                        QueryComparisons.Equal, groupName)
                                        ));
                var results = objCloudTable.ExecuteQuery(query);
                if (results.Count() > 0)
                    contractFieldGroupsEntity = results.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFieldGroupDetailsByGroup", accountID, LogPriority.Low.ToString(),
                    ModuleType.Contract.ToString(), LogType.Exception.ToString(), groupName);
            }

            return contractFieldGroupsEntity;
        }

        // Get Contract Field Group Details By Group
        public ContractFieldGroupsEntity GetContractFieldGroupDetailsByGroup(string accountID, string groupName, string contractTypeID)
        {
            ContractFieldGroupsEntity contractFieldGroupsEntity = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable objCloudTable = objTableStorage.GetTableReference("ContractFieldGroups");
                objCloudTable.CreateIfNotExists();

                // Adds ContractTypeID to the group name match, so the result belongs to one
                // contract type.
                TableQuery<ContractFieldGroupsEntity> query = new TableQuery<ContractFieldGroupsEntity>().Where(
                                        TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey",
                                        QueryComparisons.Equal, accountID),
                                        TableOperators.And, TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("FieldGroup",
                                        QueryComparisons.Equal, groupName), TableOperators.And, TableQuery.GenerateFilterCondition("ContractTypeID"
                                        , QueryComparisons.Equal, contractTypeID)
                                        )));
                var results = objCloudTable.ExecuteQuery(query);
                if (results.Count() > 0)
                    contractFieldGroupsEntity = results.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logs under the same method name as the two-argument overload. The extra
                // contractTypeID argument tells the two entries apart.
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFieldGroupDetailsByGroup", accountID, LogPriority.Low.ToString(),
                    ModuleType.Contract.ToString(), LogType.Exception.ToString(), groupName, contractTypeID);
            }

            return contractFieldGroupsEntity;
        }

        // Get Contract Field Groups
        public IEnumerable<ContractFieldGroupsEntity> GetContractFieldGroups(string accountID)
        {
            // Stays null only when something fails before the query is started.
            IEnumerable<ContractFieldGroupsEntity> enableContractFieldGroups = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // Gets the table through a table client built from the handler's storage account,
                // instead of through the handler's GetTableReference.
                var storageAccount = objTableStorage.GetCloudStorageAccount();
                var tableClient = storageAccount.CreateCloudTableClient();
                CloudTable objCloudTable = tableClient.GetTableReference("ContractFieldGroups");
                objCloudTable.CreateIfNotExists();

                TableQuery<ContractFieldGroupsEntity> query = new TableQuery<ContractFieldGroupsEntity>().Where(
                                        TableQuery.GenerateFilterCondition("PartitionKey",
                                        QueryComparisons.Equal, accountID));

                // ExecuteQuery returns a lazily evaluated sequence. Rows are fetched as the caller
                // enumerates it, so storage errors raised during enumeration occur outside this
                // try block.
                enableContractFieldGroups = objCloudTable.ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFieldGroups", accountID, LogPriority.Low.ToString(),
                    ModuleType.Contract.ToString(), LogType.Exception.ToString());
            }

            // Returns every field group row in the account's partition, with no further filtering
            // or ordering beyond Table storage's RowKey order.
            return enableContractFieldGroups;
        }
    }
}
