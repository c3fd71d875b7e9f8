/*
 * Reads and writes per-account lookup data in Azure Table storage: contract statuses in the
 * "ContractStatus" table, terms in the "Terms" table, and term categories and roles kept as XML
 * text in the account's settings row. Every method uses the account ID as the PartitionKey, so one
 * account never sees another account's rows. The storage handler and error logger are shared
 * fields of this partial class; each method creates them on first use. Every public method catches
 * the exceptions thrown in its body, logs them with the inputs, and then returns null, false or
 * nothing instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.UtilityManager;

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        /// <summary>
        /// Returns the account's statuses for one contract stage, sorted by status name. The stage
        /// must match exactly, because the filter uses Equal on the ContractStage property. No
        /// match gives an empty sequence; a storage error gives null.
        /// </summary>
        public IEnumerable<ContractStatusEntity> GetContractStatusByStageAll(string accountID, string contractStage)
        {
            IEnumerable<ContractStatusEntity> result = null;
            try
            {
                // The handler is created only when it is first needed, and any method of this
                // class may be the first to need it, so each one repeats this check.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("ContractStatus");
                // Creating the table here lets the query run against a new storage account.
                // Without it, the first query there would fail with a missing-table error, and the
                // method would return null.
                table.CreateIfNotExists();
                TableQuery<ContractStatusEntity> query = new TableQuery<ContractStatusEntity>()
                       .Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("ContractStage", QueryComparisons.Equal, contractStage)));
                // ToList loads every matching row before the sort, so the OrderBy runs in memory
                // over the loaded list and does not query storage again.
                result = table.ExecuteQuery<ContractStatusEntity>(query).ToList().OrderBy(a => a.ContractStatus);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractStatusByStageAll", accountID, LogPriority.Medium.ToString(), ModuleType.ContractManagement.ToString(), LogType.Appication.ToString(),
                    new string[] { contractStage });
            }
            return result;
        }

        /// <summary>
        /// Finds one status row in the account. The status ID and status name are optional filters,
        /// and only the non-empty ones are added. For example, ID "" and name "Draft" filter on
        /// PartitionKey and ContractStatus only. If both are empty, the account's first row is
        /// returned.
        /// </summary>
        public ContractStatusEntity GetContractStatusDetails(string accountID, string contractStatusID, string contractStatus)
        {
            ContractStatusEntity result = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("ContractStatus");
                table.CreateIfNotExists();
                // The account filter is always present. The optional filters are joined to it with
                // And, so they can only narrow the match.
                string filter = TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID);
                if (!string.IsNullOrEmpty(contractStatusID))
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, contractStatusID));
                }
                if (!string.IsNullOrEmpty(contractStatus))
                {
                    filter = TableQuery.CombineFilters(filter, TableOperators.And, TableQuery.GenerateFilterCondition("ContractStatus", QueryComparisons.Equal, contractStatus));
                }                             
                TableQuery<ContractStatusEntity> query = new TableQuery<ContractStatusEntity>()
                      .Where(filter);
                IEnumerable<ContractStatusEntity> contractStatusEntity = table.ExecuteQuery<ContractStatusEntity>(query);
                // With no match the result stays null. With several matches, the first row the
                // service returns is used. The table service returns rows in PartitionKey then
                // RowKey order.
                if (contractStatusEntity.Count() > 0) 
                    result = contractStatusEntity.First();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractStatusDetails", accountID, LogPriority.Medium.ToString(), ModuleType.ContractManagement.ToString(), LogType.Appication.ToString(),
                    new string[] { contractStatusID, contractStatus });
            }
            return result;
        }

        /// <summary>
        /// Stores a new status for the account. The method sets both keys itself, so any keys
        /// already on the entity are overwritten.
        /// </summary>
        public void AddContractStatus(string accountID, ContractStatusEntity contractStatus)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The entity is changed in place, so after the call the caller's object carries
                // the account ID and the new row key.
                contractStatus.PartitionKey = accountID;
                contractStatus.RowKey = objTableStorage.GenerateRowKey();
                objTableStorage.Insert("ContractStatus", contractStatus, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // On failure the whole entity is serialized to XML and passed to the log, so the
                // log records every value that was being saved.
                System.IO.StringWriter sw = new System.IO.StringWriter();
                System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(contractStatus.GetType());
                xs.Serialize(sw, contractStatus);
                objErrorLog.LogError(ex, "LookupValuesManager : AddContractStatus", accountID, LogPriority.High.ToString(), ModuleType.ContractManagement.ToString(), LogType.Appication.ToString(),
                    new string[] { sw.ToString() });
            }
        }

        /// <summary>
        /// Inserts the entity without touching its keys, unlike AddContractStatus. The caller must
        /// set PartitionKey and RowKey before calling.
        /// </summary>
        public void ImportContractStatus(string accountID, ContractStatusEntity contractStatus)
        {
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                objTableStorage.Insert("ContractStatus", contractStatus, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                System.IO.StringWriter sw = new System.IO.StringWriter();
                System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(contractStatus.GetType());
                xs.Serialize(sw, contractStatus);
                objErrorLog.LogError(ex, "LookupValuesManager : ImportContractStatus", accountID, LogPriority.High.ToString(), ModuleType.ContractManagement.ToString(), LogType.Appication.ToString(),
                    new string[] { sw.ToString() });
            }
        }

        /// <summary>
        /// Overwrites the status stored under the given account and row key with the caller's
        /// values. Only the creation fields and an empty name are filled in from the stored row.
        /// </summary>
        public void UpdateContractStatus(string accountID, string statusID, ContractStatusEntity contractStatus)
        {
            try
            {
                ContractStatusEntity ContractStatusEntityTemp = new ContractStatusEntity();
                // The lookup is filtered by the row key only. If nothing matches, the result is
                // null and the next line throws. The exception is logged and nothing is written.
                ContractStatusEntityTemp = GetContractStatusDetails(accountID, statusID, null);

                // The creation fields are taken from the stored row, so the merge writes back the
                // values already stored for them. An empty status name keeps the stored name.
                contractStatus.Created = ContractStatusEntityTemp.Created;
                contractStatus.CreatedBy = ContractStatusEntityTemp.CreatedBy;
                // An empty or null name counts as "not supplied". For example, a name of "" with a
                // stored name of "Active" saves "Active".
                if (string.IsNullOrEmpty(contractStatus.ContractStatus))
                    contractStatus.ContractStatus = ContractStatusEntityTemp.ContractStatus;
                
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // The keys come from the parameters and not from the entity, so the merge always
                // targets the row that was read above.
                contractStatus.PartitionKey = accountID;
                contractStatus.RowKey = statusID;
                // An ETag of "*" makes the merge unconditional, so it replaces the stored values
                // even if the row changed after it was read.
                contractStatus.ETag = "*";
                objTableStorage.Merge("ContractStatus", contractStatus, true);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                System.IO.StringWriter sw = new System.IO.StringWriter();
                System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(contractStatus.GetType());
                xs.Serialize(sw, contractStatus);
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateContractStatus", accountID, LogPriority.High.ToString(), ModuleType.ContractManagement.ToString(), LogType.Appication.ToString(),
                    new string[] { statusID, sw.ToString() });
            }
        }
        
        /// <summary>
        /// Returns all terms of the account, sorted by title. No terms gives an empty sequence; a
        /// storage error gives null.
        /// </summary>
        public IEnumerable<TermsEntity> GetTerms(string accountID)
        {
            IEnumerable<TermsEntity> result = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("Terms");
                table.CreateIfNotExists();
                TableQuery<TermsEntity> query = new TableQuery<TermsEntity>()
                       .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                // The rows are loaded into a list first and then sorted in memory by TermTitle.
                result = table.ExecuteQuery<TermsEntity>(query).ToList().OrderBy(a => a.TermTitle);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetTerms", accountID, LogPriority.Medium.ToString(), ModuleType.GlobalLookup.ToString(), LogType.Appication.ToString(),
                    new string[] { });
            }
            return result;
        }

        /// <summary>
        /// Looks up one term by account and row key. Because both keys are given, at most one row
        /// can match, and the result is null when none does.
        /// </summary>
        public TermsEntity GetTermDetails(string accountID, string termID)
        {
            TermsEntity result = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // This method builds its own table client from the storage account instead of
                // calling GetTableReference on the handler. It still reads the same "Terms" table.
                Microsoft.WindowsAzure.Storage.CloudStorageAccount storageAccount = objTableStorage.GetCloudStorageAccount();
                // Create the table client.
                CloudTableClient tableClient = storageAccount.CreateCloudTableClient();
                // Retrieve a reference to the table.
                CloudTable table = tableClient.GetTableReference("Terms");
                table.CreateIfNotExists();
                // Create the table query.
                TableQuery<TermsEntity> query = new TableQuery<TermsEntity>()
                      .Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, termID)));
                IEnumerable<TermsEntity> termsEntity = table.ExecuteQuery<TermsEntity>(query);
                if (termsEntity.Count() > 0)
                    result = termsEntity.First();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetTermDetails", accountID, LogPriority.Medium.ToString(), ModuleType.GlobalLookup.ToString(), LogType.Appication.ToString(),
                    new string[] { termID });
            }
            return result;
        }

        /// <summary>
        /// Looks up a term by exact title inside the account. Titles are not keys, so several rows
        /// may share one. In that case the first row in key order is returned.
        /// </summary>
        public TermsEntity GetTermDetailsByTermTitle(string accountID, string termTitle)
        {
            TermsEntity result = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                
                CloudTable table = objTableStorage.GetTableReference("Terms");
                table.CreateIfNotExists();
                // Create the table query.
                TableQuery<TermsEntity> query = new TableQuery<TermsEntity>()
                      .Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("TermTitle", QueryComparisons.Equal, termTitle)));
                // Title matching is exact and case-sensitive because the filter uses Equal. For
                // example, "NDA" does not find a term stored as "nda".
                IEnumerable<TermsEntity> termsEntity = table.ExecuteQuery<TermsEntity>(query);
                if (termsEntity.Count() > 0)
                    result = termsEntity.First();

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetTermDetailsByTermTitle", accountID, LogPriority.Medium.ToString(), ModuleType.GlobalLookup.ToString(), LogType.Appication.ToString(),
                    new string[] { termTitle });
            }
            return result;
        }

        /// <summary>
        /// Returns the account's terms whose TermCategory equals the given text exactly, sorted by
        /// title.
        /// </summary>
        public IEnumerable<TermsEntity> GetTermsByCategory(string accountID, string category)
        {
            IEnumerable<TermsEntity> result = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                CloudTable table = objTableStorage.GetTableReference("Terms");
                table.CreateIfNotExists();
                TableQuery<TermsEntity> query = new TableQuery<TermsEntity>()
                       .Where(TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID), TableOperators.And, TableQuery.GenerateFilterCondition("TermCategory", QueryComparisons.Equal, category)));
                result = table.ExecuteQuery<TermsEntity>(query).ToList().OrderBy(a => a.TermTitle);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetTermsByCategory", accountID, LogPriority.Medium.ToString(), ModuleType.GlobalLookup.ToString(), LogType.Appication.ToString(),
                    new string[] { category});
            }
            return result;
        }


        /// <summary>
        /// Reads the category names from the XML kept in the settings TermCategories field. The
        /// text looks like Setting &gt; TermsCategories &gt; Category. Returns null when the field
        /// is empty, the text has no root, or parsing fails.
        /// </summary>
        public List<LookupType> GetTermsCategory(string accountID)
        {
            SettingsEntity settings = null;
            List<LookupType> termsCategory = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // If GetSettings returns null, the next line throws. That exception is logged, and
                // the method returns null.
                settings = GetSettings(accountID);
                string inputXml = Convert.ToString(settings.TermCategories);
                // An empty field skips parsing, so the method returns null, not an empty list.
                if (!string.IsNullOrEmpty(inputXml))
                {
                    // Bare ampersands are not valid XML. Turning each "&" into "&amp;" lets a name
                    // such as "R&D" parse, and it reads back as "R&D".
                    inputXml = inputXml.Replace("&", "&amp;") ;
                    System.Xml.Linq.XDocument xDoc = System.Xml.Linq.XDocument.Parse(inputXml);
                    if (xDoc.Root != null)
                    {
                        // Each direct TermsCategories child of the root becomes one entry. A
                        // wrapper with no Category element gives an entry whose TypeName is null.
                        // The list is sorted by the TypeName property, which is passed by name as
                        // a string.
                        termsCategory = (from r in xDoc.Root.Elements("TermsCategories")
                                        select new LookupType
                                        {
                                            TypeName = (string)r.Element("Category")
                                        }).OrderBy("TypeName").ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetTermsCategory", accountID, LogPriority.Medium.ToString(), ModuleType.GlobalLookup.ToString(), LogType.Appication.ToString(),
                    new string[] { });
            }
            return termsCategory;
        }

        /// <summary>
        /// Reads role names from the same settings text as GetTermsCategory. It takes the Role
        /// element of each Roles child of the root, and sorts the names the same way.
        /// </summary>
        public List<LookupType> GetUserRoles(string accountID)
        {
            SettingsEntity settings = null;
            List<LookupType> Roles = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                settings = GetSettings(accountID);
                // Roles are read from the TermCategories field, so any role entries must be stored
                // inside that XML.
                string inputXml = Convert.ToString(settings.TermCategories);
                if (!string.IsNullOrEmpty(inputXml))
                {
                    inputXml = inputXml.Replace("&", "&amp;");
                    System.Xml.Linq.XDocument xDoc = System.Xml.Linq.XDocument.Parse(inputXml);
                    if (xDoc.Root != null)
                    {
                        // A text with no Roles children gives an empty list; an empty field gives
                        // null.
                        Roles = (from r in xDoc.Root.Elements("Roles")
                                        select new LookupType
                                        {
                                            TypeName = (string)r.Element("Role")
                                        }).OrderBy("TypeName").ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetUserRoles", accountID, LogPriority.Medium.ToString(), ModuleType.GlobalLookup.ToString(), LogType.Appication.ToString(),
                    new string[] { });
            }
            return Roles;
        }

        /// <summary>
        /// Appends one category to the account's settings XML and saves it. Existing names are not
        /// checked here, so adding a name twice stores it twice.
        /// </summary>
        public void AddTermsCategory(string accountID, string termsCategory, string userName)
        {
            SettingsEntity settings = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // This runs before the settings are read, so a name that contains "<" throws here.
                // The exception is logged, and nothing is saved.
                EnsureCategoryText(termsCategory);
                settings = GetSettings(accountID);
                string contentToAdd = Convert.ToString(settings.TermCategories);
                // When the field already has text, the new wrapper is placed just before the
                // closing Setting tag. Replace acts on every "</Setting>" in the text.
                if (!string.IsNullOrEmpty(contentToAdd))
                {
                    // The name is joined into the XML as raw text. Only "<" is rejected, so a name
                    // such as "R&D" is stored with a bare ampersand. The readers above rely on
                    // that.
                    contentToAdd = contentToAdd.Replace("</Setting>", "<TermsCategories><Category>" + termsCategory + "</Category></TermsCategories></Setting>");
                }
                else
                {
                    // An empty field starts a new document that holds just this one category.
                    contentToAdd = "<Setting><TermsCategories><Category>" + termsCategory + "</Category></TermsCategories></Setting>";
                }
                settings.TermCategories = contentToAdd;
                settings.ModifiedBy = userName;
                settings.Modified = DateTime.UtcNow;
                UpdateSettings(accountID, settings);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex , "LookupValuesManager : AddTermsCategory", accountID, LogPriority.Medium.ToString(), ModuleType.GlobalLookup.ToString(), LogType.Appication.ToString(),
                    new string[] { termsCategory, userName });
            }
        }

        /// <summary>
        /// Renames a category by swapping its whole TermsCategories fragment in the stored text.
        /// Both names are checked for "&lt;" first.
        /// </summary>
        public void UpdateTermsCategory(string accountID, string oldTermsCategory, string newTermsCategory, string userName)
        {
            SettingsEntity settings = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                EnsureCategoryText(oldTermsCategory);
                EnsureCategoryText(newTermsCategory);
                settings = GetSettings(accountID);
                string content = Convert.ToString(settings.TermCategories);
                // The old fragment must match the stored text exactly, including case and spacing.
                // If it does not match, the text stays the same, but it is still saved with a new
                // Modified time. Every matching fragment is renamed.
                content = content.Replace("<TermsCategories><Category>" + oldTermsCategory + "</Category></TermsCategories>", "<TermsCategories><Category>" + newTermsCategory + "</Category></TermsCategories>");
                settings.TermCategories = content;
                settings.ModifiedBy = userName;
                settings.Modified = DateTime.UtcNow;
                UpdateSettings(accountID, settings);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateTermsCategory", accountID, LogPriority.Medium.ToString(), ModuleType.GlobalLookup.ToString(), LogType.Appication.ToString(),
                    new string[] { oldTermsCategory, newTermsCategory, userName });
            }
        }

        /// <summary>
        /// Removes a category by deleting its exact TermsCategories fragment from the stored text,
        /// and then saves the settings with the user and the current UTC time.
        /// </summary>
        public void DeleteTermsCategory(string accountID, string termsCategory, string userName)
        {
            SettingsEntity settings = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                EnsureCategoryText(termsCategory);
                settings = GetSettings(accountID);
                string content = Convert.ToString(settings.TermCategories);
                // Every copy of the fragment is removed. A name that differs only in case or
                // spacing is not removed.
                content = content.Replace("<TermsCategories><Category>" + termsCategory + "</Category></TermsCategories>", "");
                settings.TermCategories = content;
                settings.ModifiedBy = userName;
                settings.Modified = DateTime.UtcNow;
                UpdateSettings(accountID, settings);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteTermsCategory", accountID, LogPriority.Medium.ToString(), ModuleType.GlobalLookup.ToString(), LogType.Appication.ToString(),
                    new string[] { termsCategory, userName });
            }
        }

        /// <summary>
        /// Reports whether another category already uses the new name. When the old and new names
        /// are equal, the method returns false without parsing, so a rename to the same name is
        /// allowed.
        /// </summary>
        public bool CheckTermsCategoryExist(string accountID, string oldTermsCategory, string newTermsCategory)
        {
            SettingsEntity settings = null;
            bool isCategoryExists = false;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                settings = GetSettings(accountID);
                string content = Convert.ToString(settings.TermCategories);
                // The settings are read before this check, so even an unchanged name still loads
                // them.
                if (oldTermsCategory != newTermsCategory)
                {
                    System.Xml.Linq.XDocument xDoc = new System.Xml.Linq.XDocument();
                    // HtmlEncode escapes the ampersands, quotes and angle brackets in the stored
                    // text. The next line turns the angle brackets back, so the tags still parse
                    // while ampersands inside values are escaped. Example:
                    // "<Category>R&D</Category>" becomes
                    // "&lt;Category&gt;R&amp;D&lt;/Category&gt;" and then
                    // "<Category>R&amp;D</Category>".
                    content = System.Web.HttpUtility.HtmlEncode(content);
                    content = content.Replace("&lt;", "<").Replace("&gt;", ">");
                    xDoc = System.Xml.Linq.XDocument.Parse(content);
                    // The search looks at TermsCategories elements at any depth. Names are
                    // compared after trimming and lowercasing. For example, a stored "Legal"
                    // matches a new name of " legal ", and the method returns true.
                    var notExists = from x in xDoc.Descendants("TermsCategories")
                                    where x.Element("Category").Value.Trim().ToLower() == newTermsCategory.Trim().ToLower()
                                    select x;
                    // An empty or unparsable settings text throws in Parse instead of reaching
                    // here. The exception is logged, and the method returns false.
                    if (notExists.Count() > 0)
                    {
                        isCategoryExists = true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : CheckTermsCategoryExist", accountID, LogPriority.Medium.ToString(), ModuleType.GlobalLookup.ToString(), LogType.Appication.ToString(),
                    new string[] { oldTermsCategory, newTermsCategory});
            }
            return isCategoryExists;
        }

        /// <summary>
        /// Throws when the name contains "&lt;", so a name cannot add tags to the stored XML. A
        /// null name passes. Other characters, such as "&amp;" or "&gt;", also pass.
        /// </summary>
        private static void EnsureCategoryText(string category)
        {
            if (category != null && category.IndexOf('<') >= 0)
            {
                throw new ArgumentException("Category text must not contain markup.", "category");
            }
        }
    }
}
