#region Using Directives

/// <summary>
/// System namespace imports
/// </summary>
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Microsoft Azure Namespaces
/// </summary>
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;

/// <summary>
/// 1. Cyvivik Table Entities
/// </summary>
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;

#endregion

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        /// <summary>
        /// Reads and writes rows for contract fields, terms, term categories, document templates
        /// and summary templates in Azure Table storage, and also holds a small recursive factorial
        /// helper. Each row uses the account or tenant ID as its PartitionKey. Every storage method
        /// creates the shared objTableStorage handler on first use. On an exception it creates
        /// objErrorLog if needed and logs the method name and its inputs instead of rethrowing.
        /// Readers build a TableQuery filter and return the matches, or null after a logged
        /// failure; create methods assign fresh keys, while import methods insert the caller's keys
        /// unchanged.
        /// </summary>
        public IEnumerable<ContractFieldsEntity> GetContractFieldsbyCustomFieldGroup(string accountID, string CustomFieldGroup)
        {
            IEnumerable<ContractFieldsEntity> Entities = null;

            try
            {
                // The handler is created lazily and then kept in the field, so later calls on this
                // instance reuse it.
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                CloudTable objTable = objTableStorage.GetTableReference("ContractFields");
                // This makes sure the table exists before it is queried, so an account with no
                // rows yet gets an empty result rather than an error for a missing table.
                objTable.CreateIfNotExists();
                // Both conditions must match: the row belongs to this account and its
                // CustomFieldsGroupName equals the trimmed group name. For example, " Legal "
                // matches a stored "Legal". A null group name throws at Trim, which is caught and
                // logged.
                TableQuery<ContractFieldsEntity> entityResult = new TableQuery<ContractFieldsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("CustomFieldsGroupName", QueryComparisons.Equal, CustomFieldGroup.Trim())));
                // ExecuteQuery returns a lazily evaluated sequence, so the rows are fetched from
                // storage when the caller enumerates the result, not inside this try block.
                Entities = objTable.ExecuteQuery(entityResult);
            }
            catch (Exception ex)
            {
                //Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                // The group name is passed as the extra logged parameter so the failing query can
                // be identified.
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFieldsbyCustomFieldGroup", accountID, LogPriority.Error.ToString(), ModuleType.Contracts.ToString(),
                            LogType.Web.ToString(), new string[] { CustomFieldGroup });
            }
            // Null here means the query failed and was logged; callers must check before
            // enumerating.
            return Entities;

        }
        /// <summary>
        /// Works like GetContractFieldsbyCustomFieldGroup, but filters on FieldName instead of the
        /// group name.
        /// </summary>
        public IEnumerable<ContractFieldsEntity> GetContractFieldsbyFieldName(string accountID, string fieldName)
        {
            IEnumerable<ContractFieldsEntity> Entities = null;

            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                CloudTable objTable = objTableStorage.GetTableReference("ContractFields");
                objTable.CreateIfNotExists();
                // Only fieldName is trimmed; accountID is compared exactly as given.
                TableQuery<ContractFieldsEntity> entityResult = new TableQuery<ContractFieldsEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("FieldName", QueryComparisons.Equal, fieldName.Trim())));
                Entities = objTable.ExecuteQuery(entityResult);
            }
            catch (Exception ex)
            {
                //Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractFieldsbyFieldName", accountID, LogPriority.Error.ToString(), ModuleType.Contracts.ToString(),
                            LogType.Web.ToString(), new string[] { fieldName });
            }
            return Entities;

        }
        /// <summary>
        /// Computes n! recursively, for example factR(4) = factR(3) * 4 = 6 * 4 = 24. Zero and
        /// negative n return 1. Because 13! is larger than the int range, only n up to 12 gives the
        /// true factorial.
        /// </summary>
        public int factR(int n)
        {
            if (n <= 1) return 1; else { int result = factR(n - 1) * n; return result; }
        }

        /// <summary>
        /// Stores a new term under the account partition. Any keys already on term are overwritten,
        /// so the caller's object carries the assigned keys after the call.
        /// </summary>
        public void CreateTerm(string accountID, TermsEntity term)
        {
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                if (objTableStorage != null)
                {
                    term.PartitionKey = accountID;
                    // GenerateRowKey supplies the row key, so the caller does not choose the term
                    // ID.
                    term.RowKey = objTableStorage.GenerateRowKey();
                    TableResult outTableResult = objTableStorage.InsertItem("Terms", term, true);
                }
            }
            catch (Exception ex)
            {
                //Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                // On failure the whole term is serialized to XML so the log records exactly what
                // could not be inserted.
                System.IO.StringWriter writer = new System.IO.StringWriter();
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(term.GetType());
                serializer.Serialize(writer, term);

                // Term operations log under ModuleType.Person with High priority.
                objErrorLog.LogError(ex, "LookupValuesManager : CreateTerm", accountID, LogPriority.High.ToString(), ModuleType.Person.ToString(),
                            LogType.Web.ToString(), new string[] { writer.ToString() });
            }

        }
        /// <summary>
        /// Unlike CreateTerm, this inserts term exactly as given, so the caller must already have
        /// set PartitionKey and RowKey; accountID is used only for logging.
        /// </summary>
        public void ImportTerm(string accountID, TermsEntity term)
        {
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                TableResult outTableResult = objTableStorage.InsertItem("Terms", term, true);

               
            }
            catch (Exception ex)
            {
                //Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                System.IO.StringWriter writer = new System.IO.StringWriter();
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(term.GetType());
                serializer.Serialize(writer, term);

                objErrorLog.LogError(ex, "LookupValuesManager : ImportTerm", accountID, LogPriority.High.ToString(), ModuleType.Person.ToString(),
                            LogType.Web.ToString(), new string[] { writer.ToString() });
            }

        }
        /// <summary>
        /// Deletes a term by passing the stored entity returned by GetTermDetails to Delete, rather
        /// than building an entity from the two IDs. Any failure, including a failed lookup, is
        /// logged with termID.
        /// </summary>
        public void DeleteTerm(string accountID, string termID)
        {
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                TermsEntity TData = this.GetTermDetails(accountID, termID);
                objTableStorage.Delete("Terms", TData, true);
            }
            catch (Exception ex)
            {
                //Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteTerm", accountID, LogPriority.High.ToString(), ModuleType.Person.ToString(),
                            LogType.Web.ToString(), new string[] { termID });
            }

        }
        /// <summary>
        /// Replaces a term's stored values with those in term. It keeps the original Created value
        /// and addresses the row by accountID and termID, whatever keys term carried before.
        /// </summary>
        public void UpdateTerm(string accountID, string termID, TermsEntity term)
        {
            try
            {                
                TermsEntity TData = null;
                // The stored row is read first only so that its Created value can be copied onto
                // term, which keeps the creation stamp unchanged by updates. If the lookup yields
                // null, that copy throws, the error is logged and nothing is written.
                TData = this.GetTermDetails(accountID, termID);

                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                //Strore created Stat
                term.Created = TData.Created;

                term.PartitionKey = accountID;
                term.RowKey = termID;
                // In Azure Table storage the wildcard ETag "*" makes the write unconditional, so
                // it goes ahead even if the row changed since it was read.
                term.ETag = "*";
                objTableStorage.Merge("Terms", term, true);

            }
            catch (Exception ex)
            {
                //Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                System.IO.StringWriter writer = new System.IO.StringWriter();
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(term.GetType());
                serializer.Serialize(writer, term);

                // Both the target termID and the XML of the new values are logged, so the
                // attempted change can be reconstructed.
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateTerm", accountID, LogPriority.High.ToString(), ModuleType.Person.ToString(),
                            LogType.Web.ToString(), new string[] { termID, writer.ToString() });
            }
        }

        /// <summary>
        /// Returns every term category in the account's partition, without sorting or further
        /// filtering.
        /// </summary>
        public IEnumerable<TermCategoryEntity> GetTermCategory(string accountID)
        {
            IEnumerable<TermCategoryEntity> Entities = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                CloudTable objTable = objTableStorage.GetTableReference("TermCategory");
                objTable.CreateIfNotExists();
                // Filtering on PartitionKey alone returns all rows for the account.
                TableQuery<TermCategoryEntity> entityResult = new TableQuery<TermCategoryEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                Entities = objTable.ExecuteQuery(entityResult);
            }
            catch (Exception ex)
            {
                //Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                // An empty array is logged as the extra parameters because the account ID is the
                // only input.
                objErrorLog.LogError(ex, "LookupValuesManager : GetTermCategory", accountID, LogPriority.Error.ToString(), ModuleType.Person.ToString(),
                            LogType.Web.ToString(), new string[0]);
            }
            return Entities;
        }

        /// <summary>
        /// Inserts a document template under the tenant partition with a generated row key. It
        /// returns true after the insert call and false after a logged failure. Unlike
        /// AddSummeryTemplate, it does not create the table first.
        /// </summary>
        public bool AddTemplateDocument(string tenantID, DocumentTemplateEntity docEntity)
        {
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                docEntity.PartitionKey = tenantID;
                docEntity.RowKey = objTableStorage.GenerateRowKey();
                // Only exceptions decide the result; the value returned by InsertItem is not
                // examined.
                objTableStorage.InsertItem("TemplateDocuments", docEntity, true);
                return true;
            }
            catch (Exception ex)
            {
                //Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                System.IO.StringWriter writer = new System.IO.StringWriter();
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(docEntity.GetType());
                serializer.Serialize(writer, docEntity);

                objErrorLog.LogError(ex, "LookupValuesManager : AddTemplateDocument", tenantID, LogPriority.High.ToString(), ModuleType.Settings.ToString(),
                            LogType.Web.ToString(), new string[] { writer.ToString() });
                return false;
            }
        }

        //Add Contract Summery Template
        public bool AddSummeryTemplate(string tenantID, SummeryTemplateEntity SumEntity)
        {
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                // The summary-template table is created here if missing, so the first template for
                // a new store can be inserted.
                CloudTable objTable = objTableStorage.GetTableReference("TemplateSummery");
                objTable.CreateIfNotExists();

                SumEntity.PartitionKey = tenantID;
                // A new RowKey is generated on every call, so adding the same template twice
                // stores two rows.
                SumEntity.RowKey = objTableStorage.GenerateRowKey();
                objTableStorage.InsertItem("TemplateSummery", SumEntity, true);
                return true;
            }
            catch (Exception ex)
            {
                //Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                System.IO.StringWriter writer = new System.IO.StringWriter();
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(SumEntity.GetType());
                serializer.Serialize(writer, SumEntity);

                objErrorLog.LogError(ex, "LookupValuesManager : AddSummeryTemplate", tenantID, LogPriority.High.ToString(), ModuleType.Settings.ToString(),
                            LogType.Web.ToString(), new string[] { writer.ToString() });
                return false;
            }
        }
        /// <summary>
        /// Returns all summary templates for the account, ordered by TemplateName.
        /// </summary>
        public IEnumerable<SummeryTemplateEntity> GetSummeryTemplateDocuments(string accountID)
        {
            IEnumerable<SummeryTemplateEntity> Entities = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();
                CloudTable objTable = objTableStorage.GetTableReference("TemplateSummery");
                objTable.CreateIfNotExists();
                TableQuery<SummeryTemplateEntity> entityResult = new TableQuery<SummeryTemplateEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                // ToList runs the query inside the try block, so storage errors here are caught
                // and logged. The ordering is then done in memory by TemplateName.
                Entities = objTable.ExecuteQuery(entityResult).ToList().OrderBy(a => a.TemplateName);
            }
            catch (Exception ex)
            {
                //Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : GetSummeryTemplateDocuments", accountID, LogPriority.High.ToString(), ModuleType.Settings.ToString(),
                            LogType.Web.ToString(), new string[0]);
            }
            return Entities;
        }

        /// <summary>
        /// Deletes a summary template by first loading it with GetSummeryTemplate and then passing
        /// that entity to Delete. Any failure is logged with entityID.
        /// </summary>
        public void DeleteSummeryTemplate(string accountID, string entityID)
        {
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                SummeryTemplateEntity docEntity = GetSummeryTemplate(accountID, entityID);
                objTableStorage.Delete("TemplateSummery", docEntity, true);
            }
            catch (Exception ex)
            {
                //Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteTemplateDocument", accountID, LogPriority.High.ToString(), ModuleType.Settings.ToString(),
                            LogType.Web.ToString(), new string[] { entityID });
            }
        }
        /// <summary>
        /// Looks up a single summary template by account and row key. It returns null when no row
        /// matches or when the query fails.
        /// </summary>
        public SummeryTemplateEntity GetSummeryTemplate(string accountID, string entityID)
        {
            SummeryTemplateEntity Entities = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                CloudTable objTable = objTableStorage.GetTableReference("TemplateSummery");
                objTable.CreateIfNotExists();
                // Filtering on both PartitionKey and RowKey matches at most one row, because the
                // two keys together identify a table row.
                TableQuery<SummeryTemplateEntity> entityResult = new TableQuery<SummeryTemplateEntity>().Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, entityID)));
                IEnumerable<SummeryTemplateEntity> entity = objTable.ExecuteQuery(entityResult);
                // The Count check means Entities stays null when nothing matches, and
                // FirstOrDefault takes the single match otherwise.
                if (entity.Count() > 0)
                    Entities = entity.FirstOrDefault();
            }
            catch (Exception ex)
            {
                //Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : GetSummeryTemplate", accountID, LogPriority.High.ToString(), ModuleType.Settings.ToString(),
                            LogType.Web.ToString(), new string[] { entityID });
            }
            return Entities;
        }

        /// <summary>
        /// Writes summaryTemplate over the row with key templateID. Unlike UpdateTerm, it reads
        /// nothing first, so no stored values such as Created are copied onto it.
        /// </summary>
        public void UpdateSummeryTemplate(string accountID, string templateID, SummeryTemplateEntity summeryTemplate)
        {
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                summeryTemplate.PartitionKey = accountID;
                summeryTemplate.RowKey = templateID;
                // The wildcard ETag makes the merge go ahead regardless of the row's current
                // version.
                summeryTemplate.ETag = "*";
                objTableStorage.Merge("TemplateSummery", summeryTemplate, true);
            }
            catch (Exception ex)
            {
                //Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                System.IO.StringWriter writer = new System.IO.StringWriter();
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(summeryTemplate.GetType());
                serializer.Serialize(writer, summeryTemplate);

                objErrorLog.LogError(ex, "LookupValuesManager : UpdateSummeryTemplate", accountID, LogPriority.High.ToString(), ModuleType.Settings.ToString(),
                            LogType.Web.ToString(), new string[] { templateID, writer.ToString() });
            }
        }
        /// <summary>
        /// Loads all of the account's summary templates and returns the first one whose
        /// ContractType equals ConType, or null if none match or the query fails.
        /// </summary>
        public SummeryTemplateEntity GetSummeryTemplateByConType(string accountID, string ConType)
        {
            SummeryTemplateEntity Entities = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();
                CloudTable objTable = objTableStorage.GetTableReference("TemplateSummery");
                objTable.CreateIfNotExists();
                TableQuery<SummeryTemplateEntity> entityResult = new TableQuery<SummeryTemplateEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                // The templates are sorted by TemplateName before matching. This ordering decides
                // which row wins when several share a contract type.
                IEnumerable<SummeryTemplateEntity> entity = objTable.ExecuteQuery(entityResult).ToList().OrderBy(a => a.TemplateName);
                if (entity.Count() > 0)
                {
                    // ContractType is compared with plain string equality, so the case must match.
                    // For example, if templates "B" and "A" both have ContractType "Lease", a call
                    // with "Lease" returns "A" because it sorts first.
                    Entities = entity.FirstOrDefault(ST => ST.ContractType == ConType);
                }
            }
            catch (Exception ex)
            {
                //Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                objErrorLog.LogError(ex, "LookupValuesManager : GetSummeryTemplateByConType", accountID, LogPriority.High.ToString(), ModuleType.Settings.ToString(),
                            LogType.Web.ToString(), new string[] { ConType });
            }
            return Entities;
        }

        /// <summary>
        /// Inserts a document template with whatever PartitionKey and RowKey it already carries;
        /// tenantID is used only for logging. It returns true after the insert call and false after
        /// a logged failure.
        /// </summary>
        public bool ImportTemplateDocument(string tenantID, DocumentTemplateEntity docEntity)
        {
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                objTableStorage.InsertItem("TemplateDocuments", docEntity, true);
                return true;
            }
            catch (Exception ex)
            {
                //Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                System.IO.StringWriter writer = new System.IO.StringWriter();
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(docEntity.GetType());
                serializer.Serialize(writer, docEntity);

                objErrorLog.LogError(ex, "LookupValuesManager : ImportTemplateDocument", tenantID, LogPriority.High.ToString(), ModuleType.Settings.ToString(),
                            LogType.Web.ToString(), new string[] { writer.ToString() });
                return false;
            }
        }
        /// <summary>
        /// Returns all document templates for the account, sorted by TemplateName in memory after
        /// ToList has run the query inside the try block.
        /// </summary>
        public IEnumerable<DocumentTemplateEntity> GetTemplateDocuments(string accountID)
        {
            IEnumerable<DocumentTemplateEntity> Entities = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();
                CloudTable objTable = objTableStorage.GetTableReference("TemplateDocuments");
                objTable.CreateIfNotExists();
                TableQuery<DocumentTemplateEntity> entityResult = new TableQuery<DocumentTemplateEntity>().Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                Entities = objTable.ExecuteQuery(entityResult).ToList().OrderBy(a => a.TemplateName);
            }
            catch (Exception ex)
            {
                //Log Error
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();
                // A failure here is logged with High priority under ModuleType.Settings, like the
                // other template methods.
                objErrorLog.LogError(ex, "LookupValuesManager : GetTemplateDocuments", accountID, LogPriority.High.ToString(), ModuleType.Settings.ToString(),
                            LogType.Web.ToString(), new string[0]);
            }
            return Entities;
        }
    }
}
