/*
 * Reads per-account lookup data from Azure Table storage: the field definitions stored on a
 * contract-type row, and the contract-status rows. Every method follows the same path. It creates
 * the shared objTableStorage handler if it is still null, gets the table by name and creates it if
 * absent, then runs a query filtered on PartitionKey equal to the account ID. The three metadata
 * readers decode a UTF-8 byte property into XML and turn each Metadata element into a field
 * object, while the four status readers sort the returned rows. Any exception is logged through
 * the shared objErrorLog, which is created on the first failure, and the method then returns null.
 */
namespace Cyvivik.eContracts365.General
{
    using Cyvivik.eContracts365.ErrorLogManager;
    using Cyvivik.eContracts365.StorageHandler;
    using Cyvivik.eContracts365.TableEntities;
    using Microsoft.WindowsAzure.Storage.Table;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Xml.Linq;

    /// <summary>
    /// LookupValuesManager to hanlde all below Table Storage tables - entities 
    /// ContractTypes, ContractStatus, Users, Counterparty
    /// </summary>
    public partial class LookupValuesManager
    {
        /// <summary>
        /// Get Contract Metadata By ContractTypeId from ContractTypes
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="contractTypeID"></param>
        /// <returns></returns>
        public List<ContractTypeMetadata> GetContractTypeMetadata(string accountID, string contractTypeID)
        {
            // The list stays null unless parsing reaches the projection. Callers therefore get
            // null for a missing row, empty metadata or any failure, and an empty list only when
            // the XML has no Metadata children.
            ContractTypesEntity objContractTypes = null;
            List<ContractTypeMetadata> objContractFieldList = null;
            try
            {
                // objTableStorage is a field shared by every method of the class; it is built on
                // first use and reused by later calls.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                var objTable = objTableStorage.GetTableReference("ContractTypes");
                // Creating the table when it is absent lets the query below run on an account's
                // first use; against a new, empty table the query finds nothing and First throws,
                // which ends in the catch.
                objTable.CreateIfNotExists();
                // PartitionKey holds the account ID and RowKey the contract type ID, and Table
                // storage keys are unique per table, so this pair matches at most one entity.
                TableQuery<ContractTypesEntity> objResolver =
                    new TableQuery<ContractTypesEntity>().Where(
                        TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq",
                                accountID), "and",
                            TableQuery.GenerateFilterCondition("RowKey", "eq", contractTypeID)));
                // First throws InvalidOperationException when no row matches; the exception is
                // caught below, logged, and turns into a null return rather than an empty list.
                objContractTypes = (from a in objTable.ExecuteQuery(objResolver) select a).First();
                // The XML is stored as bytes in MetadataInBytes and decoded as UTF-8 into the
                // entity's Metadata property; a null byte property yields an empty string, which
                // skips parsing and leaves the result null.
                objContractTypes.Metadata = objContractTypes.MetadataInBytes != null ? Encoding.UTF8.GetString(objContractTypes.MetadataInBytes) : "";
                string CUSTOMFIELDSSTRING = Convert.ToString(objContractTypes.Metadata);
                if (!string.IsNullOrEmpty(CUSTOMFIELDSSTRING))
                {
                    // The ampersand replacement must run before XDocument.Parse, because an
                    // unescaped '&' makes the parse throw. The replacement also rewrites existing
                    // entities such as '&lt;', so stored metadata should contain only bare
                    // ampersands.
                    CUSTOMFIELDSSTRING = CUSTOMFIELDSSTRING.Replace("&", "&amp;");
                    // Every bare '&' was rewritten to '&amp;' just above, so this parse accepts
                    // text with raw ampersands. An ampersand that was already escaped becomes
                    // '&amp;amp;' and reads back as the literal text '&amp;'. Any other parse
                    // error is caught below and the method returns null.
                    XDocument customFields = XDocument.Parse(CUSTOMFIELDSSTRING);
                    if (customFields.Root != null)
                    {
                        // Only direct children of the root named Metadata become fields, and the
                        // root's own name is not checked. For
                        // <Fields><Metadata><FieldName>Amount</FieldName></Metadata></Fields> the
                        // list holds one item with FieldName "Amount", Newform, Finalizingfrom and
                        // Closeoutform set to "Show", DefaultURL set to "", and every other
                        // property null.
                        objContractFieldList = (from r in customFields.Root.Elements("Metadata")
                                                select new ContractTypeMetadata()
                                                {
                                                    // The explicit string conversion of XElement returns
                                                    // null for a missing child element, so absent tags
                                                    // leave properties null instead of throwing.
                                                    // Newform, Finalizingfrom and Closeoutform fall back
                                                    // to "Show" when the tag is missing or empty, so
                                                    // both <Newform/> and no tag give "Show", while
                                                    // <Newform>Hide</Newform> keeps "Hide". DefaultURL
                                                    // only replaces a missing tag with an empty string.
                                                    FieldName = (string)r.Element("FieldName"),
                                                    FieldType = (string)r.Element("FieldType"),
                                                    FieldDisplayName = (string)r.Element("FieldDisplayName"),
                                                    ChoiceValues = (string)r.Element("ChoiceValues"),
                                                    Description = (string)r.Element("Description"),
                                                    FieldGroup = (string)r.Element("FieldGroup"),
                                                    FieldHelp = (string)r.Element("FieldHelp"),
                                                    HelpText = (string)r.Element("HelpText"),
                                                    FeaturedMetadata = (string)r.Element("FeaturedMetadata"),
                                                    FinancialField = (string)r.Element("FinancialField"),
                                                    Newform = (string)r.Element("Newform") != null && (string)r.Element("Newform") != "" ? (string)r.Element("Newform") : "Show",
                                                    Country = (string)r.Element("Country"),
                                                    CommentYes = (string)r.Element("CommentYes"),
                                                    CommentNo = (string)r.Element("CommentNo"),
                                                    CommentRequired = (string)r.Element("CommentRequired"),
                                                    Finalizingfrom = (string)r.Element("Finalizingfrom") != null && (string)r.Element("Finalizingfrom") != "" ? (string)r.Element("Finalizingfrom") : "Show",
                                                    Closeoutform = (string)r.Element("Closeoutform") != null && (string)r.Element("Closeoutform") != "" ? (string)r.Element("Closeoutform") : "Show",
                                                    CustomFieldsGroupName = (string)r.Element("CustomFieldsGroupName"),
                                                    DefaultURL = (string)r.Element("DefaultURL") != null ? (string)r.Element("DefaultURL") : ""
                                                }).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                // objErrorLog is another shared field, built the first time any method here fails
                // and reused afterwards.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The log entry records the method name, the account ID and, as the last argument,
                // the contract type ID, under the LookupValues module at normal priority; the
                // exception is not rethrown.
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractTypeMetadata", accountID, LogPriority.NormalAlert.ToString(), ModuleType.LookupValues.ToString(), LogType.Exception.ToString(), contractTypeID);
            }
            // After a caught exception this returns the initial null.
            return objContractFieldList;
        }

        /// <summary>
        /// Runs the same lookup and parse as GetContractTypeMetadata but builds
        /// ContractFieldsEntity objects with the same defaults. The materialized List is returned
        /// through the IEnumerable type, so repeated enumeration does not query storage again.
        /// </summary>
        public IEnumerable<ContractFieldsEntity> GetIEnumContractTypeMetadata(string accountID, string contractTypeID)
        {
            ContractTypesEntity objContractTypes = null;
            List<ContractFieldsEntity> objContractFieldList = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                var objTable = objTableStorage.GetTableReference("ContractTypes");
                objTable.CreateIfNotExists();
                TableQuery<ContractTypesEntity> objResolver =
                    new TableQuery<ContractTypesEntity>().Where(
                        TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq",
                                accountID), "and",
                            TableQuery.GenerateFilterCondition("RowKey", "eq", contractTypeID)));
                // As in GetContractTypeMetadata, no matching row makes First throw, and the method
                // returns null.
                objContractTypes = (from a in objTable.ExecuteQuery(objResolver) select a).First();
                objContractTypes.Metadata = objContractTypes.MetadataInBytes != null ? Encoding.UTF8.GetString(objContractTypes.MetadataInBytes) : "";
                string CUSTOMFIELDSSTRING = Convert.ToString(objContractTypes.Metadata);
                if (!string.IsNullOrEmpty(CUSTOMFIELDSSTRING))
                {
                    // Same ampersand handling as GetContractTypeMetadata: bare '&' becomes '&amp;'
                    // before parsing, and escaped entities get double-escaped.
                    CUSTOMFIELDSSTRING = CUSTOMFIELDSSTRING.Replace("&", "&amp;");
                    // A parse failure here is caught below and logged under this method's own
                    // name.
                    XDocument customFields = XDocument.Parse(CUSTOMFIELDSSTRING);
                    if (customFields.Root != null)
                    {
                        // This projection differs from GetContractTypeMetadata only in the target
                        // type; all three metadata readers read the same element names, so a
                        // renamed tag has to change in each to keep them consistent.
                        objContractFieldList = (from r in customFields.Root.Elements("Metadata")
                                                select new ContractFieldsEntity()
                                                {
                                                    // Newform, Finalizingfrom and Closeoutform use the
                                                    // same "Show" fallback, and DefaultURL the same
                                                    // empty-string fallback, as the first reader.
                                                    FieldName = (string)r.Element("FieldName"),
                                                    FieldType = (string)r.Element("FieldType"),
                                                    FieldDisplayName = (string)r.Element("FieldDisplayName"),
                                                    ChoiceValues = (string)r.Element("ChoiceValues"),
                                                    Description = (string)r.Element("Description"),
                                                    FieldGroup = (string)r.Element("FieldGroup"),
                                                    FieldHelp = (string)r.Element("FieldHelp"),
                                                    HelpText = (string)r.Element("HelpText"),
                                                    FeaturedMetadata = (string)r.Element("FeaturedMetadata"),
                                                    FinancialField = (string)r.Element("FinancialField"),
                                                    Country = (string)r.Element("Country"),
                                                    CommentYes = (string)r.Element("CommentYes"),
                                                    CommentNo = (string)r.Element("CommentNo"),
                                                    CommentRequired = (string)r.Element("CommentRequired"),
                                                    Newform = (string)r.Element("Newform") != null && (string)r.Element("Newform") != "" ? (string)r.Element("Newform") : "Show",
                                                    Finalizingfrom = (string)r.Element("Finalizingfrom") != null && (string)r.Element("Finalizingfrom") != "" ? (string)r.Element("Finalizingfrom") : "Show",
                                                    Closeoutform = (string)r.Element("Closeoutform") != null && (string)r.Element("Closeoutform") != "" ? (string)r.Element("Closeoutform") : "Show",
                                                    CustomFieldsGroupName = (string)r.Element("CustomFieldsGroupName"),
                                                    DefaultURL = (string)r.Element("DefaultURL") != null ? (string)r.Element("DefaultURL") : ""
                                                }).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The contract type ID is passed as the final log argument so the failing row can
                // be identified.
                objErrorLog.LogError(ex, "LookupValuesManager : GetIEnumContractTypeMetadata", accountID, LogPriority.NormalAlert.ToString(), ModuleType.LookupValues.ToString(), LogType.Exception.ToString(), contractTypeID);
            }
            return objContractFieldList;
        }
        /// <summary>
        /// Get Contract Metadata By ContractType from ContractTypes
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="contractTypeName"></param>
        /// <returns></returns>
        public List<ContractTypeMetadata> GetContractTypeMetadataByType(string accountID, string contractTypeName)
        {
            ContractTypesEntity objContractTypes = null;
            List<ContractTypeMetadata> objContractFieldList = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                var objTable = objTableStorage.GetTableReference("ContractTypes");
                objTable.CreateIfNotExists();
                // The second condition filters on the ContractType property instead of RowKey, so
                // it matches the stored type name. Several rows in one account can share a name;
                // First takes the first one returned, and Table storage returns rows in
                // PartitionKey then RowKey order.
                TableQuery<ContractTypesEntity> objResolver =
                    new TableQuery<ContractTypesEntity>().Where(
                        TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", "eq",
                                accountID), "and",
                            TableQuery.GenerateFilterCondition("ContractType", "eq", contractTypeName)));
                // An unknown type name makes First throw, ending in a null return just as a
                // missing ID does in the other readers.
                objContractTypes = (from a in objTable.ExecuteQuery(objResolver) select a).First();
                objContractTypes.Metadata = objContractTypes.MetadataInBytes != null ? Encoding.UTF8.GetString(objContractTypes.MetadataInBytes) : "";
                string CUSTOMFIELDSSTRING = Convert.ToString(objContractTypes.Metadata);
                if (!string.IsNullOrEmpty(CUSTOMFIELDSSTRING))
                {
                    // Ampersands are escaped before parsing in the same way as in the two readers
                    // above.
                    CUSTOMFIELDSSTRING = CUSTOMFIELDSSTRING.Replace("&", "&amp;");
                    XDocument customFields = XDocument.Parse(CUSTOMFIELDSSTRING);
                    if (customFields.Root != null)
                    {
                        // The projection and defaults here are the same as in
                        // GetContractTypeMetadata.
                        objContractFieldList = (from r in customFields.Root.Elements("Metadata")
                                                select new ContractTypeMetadata()
                                                {
                                                    FieldName = (string)r.Element("FieldName"),
                                                    FieldType = (string)r.Element("FieldType"),
                                                    FieldDisplayName = (string)r.Element("FieldDisplayName"),
                                                    ChoiceValues = (string)r.Element("ChoiceValues"),
                                                    Description = (string)r.Element("Description"),
                                                    FieldGroup = (string)r.Element("FieldGroup"),
                                                    FieldHelp = (string)r.Element("FieldHelp"),
                                                    HelpText = (string)r.Element("HelpText"),
                                                    FeaturedMetadata = (string)r.Element("FeaturedMetadata"),
                                                    FinancialField = (string)r.Element("FinancialField"),
                                                    Country = (string)r.Element("Country"),
                                                    CommentYes = (string)r.Element("CommentYes"),
                                                    CommentNo = (string)r.Element("CommentNo"),
                                                    CommentRequired = (string)r.Element("CommentRequired"),
                                                    Newform = (string)r.Element("Newform") != null && (string)r.Element("Newform") != "" ? (string)r.Element("Newform") : "Show",
                                                    Finalizingfrom = (string)r.Element("Finalizingfrom") != null && (string)r.Element("Finalizingfrom") != "" ? (string)r.Element("Finalizingfrom") : "Show",
                                                    Closeoutform = (string)r.Element("Closeoutform") != null && (string)r.Element("Closeoutform") != "" ? (string)r.Element("Closeoutform") : "Show",
                                                    CustomFieldsGroupName = (string)r.Element("CustomFieldsGroupName"),
                                                    DefaultURL = (string)r.Element("DefaultURL") != null ? (string)r.Element("DefaultURL") : ""
                                                }).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Here the type name, not an ID, is the last log argument.
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractTypeMetadataByType", accountID, LogPriority.NormalAlert.ToString(), ModuleType.LookupValues.ToString(), LogType.Exception.ToString(), contractTypeName);
            }
            return objContractFieldList;
        }

        /// <summary>
        /// Get Contract Status from ContractStatus
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns></returns>
        public IEnumerable<ContractStatusEntity> GetContractStatuses(string accountID)
        {
            // The result stays null if anything before the assignment throws; an account with no
            // status rows gets an empty sequence instead.
            IEnumerable<ContractStatusEntity> objContractStatusList = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                // All four status methods read the ContractStatus table; ContractTypes is used
                // only by the metadata readers.
                var objTable = objTableStorage.GetTableReference("ContractStatus");
                objTable.CreateIfNotExists();
                // Only PartitionKey is filtered, so every status row of the account is returned,
                // whatever its stage or Active flag.
                TableQuery<ContractStatusEntity> objResolver =
                    new TableQuery<ContractStatusEntity>().Where(
                        TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID));

                // ToList runs the query and collects all result pages inside the try. The orderby
                // is deferred, though: the sort by ContractStatus runs each time the caller
                // enumerates the result, outside this try block.
                objContractStatusList = (from a in objTable.ExecuteQuery(objResolver).ToList() orderby a.ContractStatus select a);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Status failures are logged under the AccountManager module, unlike the metadata
                // readers, and carry no extra identifier.
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractStatuses", accountID, LogPriority.NormalAlert.ToString(), ModuleType.AccountManager.ToString(), LogType.Exception.ToString());
            }
            return objContractStatusList;
        }
        /// <summary>
        /// Get Contract Status from ContractStatus order by CLM
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns></returns>
        public IEnumerable<ContractStatusEntity> GetContractStatusOrderByCLM(string accountID)
        {
            IEnumerable<ContractStatusEntity> objContractStatusList = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                var objTable = objTableStorage.GetTableReference("ContractStatus");
                objTable.CreateIfNotExists();
                TableQuery<ContractStatusEntity> objResolver =
                    new TableQuery<ContractStatusEntity>().Where(
                        TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID));

                // The query matches GetContractStatuses; only the sort key changes, to CLMOrder,
                // using that property's default comparer.
                objContractStatusList = (from a in objTable.ExecuteQuery(objResolver).ToList() orderby a.CLMOrder select a);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractStatusOrderByCLM", accountID, LogPriority.NormalAlert.ToString(), ModuleType.AccountManager.ToString(), LogType.Exception.ToString());
            }
            return objContractStatusList;
        }

        /// <summary>
        /// Get Pipeline Contract Status from ContractStatus order by CLM
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns></returns>
        public IEnumerable<ContractStatusEntity> GetPipelineContractStatusOrderByCLM(string accountID)
        {
            IEnumerable<ContractStatusEntity> objContractStatusList = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                var objTable = objTableStorage.GetTableReference("ContractStatus");
                objTable.CreateIfNotExists();

                string initialFilter = TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID);
                // Combined with the account filter, this returns only statuses whose ContractStage
                // equals "Pipeline".
                string statusFilter = TableQuery.GenerateFilterCondition("ContractStage", "eq", "Pipeline");
                string finalFilter = TableQuery.CombineFilters(initialFilter, "and", statusFilter);

                TableQuery<ContractStatusEntity> objResolver =
                    new TableQuery<ContractStatusEntity>().Where(finalFilter);

                // These rows are sorted by CLMOrder when enumerated, as in
                // GetContractStatusOrderByCLM.
                objContractStatusList = (from a in objTable.ExecuteQuery(objResolver).ToList() orderby a.CLMOrder select a);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetPipelineContractStatusOrderByCLM", accountID, LogPriority.NormalAlert.ToString(), ModuleType.AccountManager.ToString(), LogType.Exception.ToString());
            }
            return objContractStatusList;
        }

        /// <summary>
        /// Get Active Contract Status from ContractStatus order by CLM
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns></returns>
        public IEnumerable<ContractStatusEntity> GetActiveContractStatusOrderByCLM(string accountID)
        {
            IEnumerable<ContractStatusEntity> objContractStatusList = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                var objTable = objTableStorage.GetTableReference("ContractStatus");
                objTable.CreateIfNotExists();

                string initialFilter = TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID);
                // The "ne" comparison selects, within the account, the statuses whose
                // ContractStage is not "Pipeline", the opposite set to
                // GetPipelineContractStatusOrderByCLM.
                string statusFilter = TableQuery.GenerateFilterCondition("ContractStage", "ne", "Pipeline");
                string finalFilter = TableQuery.CombineFilters(initialFilter, "and", statusFilter);

                TableQuery<ContractStatusEntity> objResolver =
                    new TableQuery<ContractStatusEntity>().Where(finalFilter);

                // The sort by CLMOrder is deferred until the caller enumerates, like the other
                // status readers.
                objContractStatusList = (from a in objTable.ExecuteQuery(objResolver).ToList() orderby a.CLMOrder select a);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetActiveContractStatusOrderByCLM", accountID, LogPriority.NormalAlert.ToString(), ModuleType.AccountManager.ToString(), LogType.Exception.ToString());
            }
            return objContractStatusList;
        }

        /// <summary>
        /// Get Contract Status by Stage from ContractStatus
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns></returns>
        public IEnumerable<ContractStatusEntity> GetContractStatusByStage(string accountID, string contractStage)
        {
            IEnumerable<ContractStatusEntity> objContractStatusList = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }

                var objTable = objTableStorage.GetTableReference("ContractStatus");
                objTable.CreateIfNotExists();

                string initialFilter = TableQuery.GenerateFilterCondition("PartitionKey", "eq", accountID);
                string statusFilter = TableQuery.GenerateFilterCondition("ContractStage", "eq", contractStage);
                string finalFilter = TableQuery.CombineFilters(initialFilter, "and", statusFilter);
                // Three conditions are joined with "and": Active is true, PartitionKey equals the
                // account ID, and ContractStage equals the given stage. For contractStage
                // "Pipeline" this returns the rows of GetPipelineContractStatusOrderByCLM without
                // the inactive ones, ordered by name instead of CLMOrder.
                string stateMentFilter = TableQuery.GenerateFilterConditionForBool("Active", "eq", true);
                string FinalstateMentFilter = TableQuery.CombineFilters(stateMentFilter, "and", finalFilter);

                TableQuery<ContractStatusEntity> objResolver =
                    new TableQuery<ContractStatusEntity>().Where(FinalstateMentFilter);

                // The sort by ContractStatus is deferred until enumeration, as in the other status
                // readers.
                objContractStatusList = (from a in objTable.ExecuteQuery(objResolver).ToList() orderby a.ContractStatus select a);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The requested stage is logged as the extra argument so the failing query can be
                // told apart.
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractStatusByStage", accountID, LogPriority.NormalAlert.ToString(), ModuleType.AccountManager.ToString(), LogType.Exception.ToString(), contractStage);
            }
            return objContractStatusList;
        }



    }
}
