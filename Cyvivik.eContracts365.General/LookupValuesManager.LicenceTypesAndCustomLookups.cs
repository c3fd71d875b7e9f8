/*
 * Manages per-account lookup data in Azure Table Storage: contract types, contract statuses,
 * business areas, contract term types and custom lookups, plus a list of licence types kept as an
 * XML string inside the account's settings entity. Each method creates the shared table storage
 * handler and error log fields on first use and filters on the account's partition. On any
 * exception a method logs it and returns null, false or whatever it had assigned so far, rather
 * than throwing. Licence types are read by parsing that XML, but they are added, renamed and
 * deleted by plain string replacement on the stored text. Updates and deletions therefore only
 * match entries laid out exactly as AddLicenceType writes them. Changes are saved through
 * UpdateSettings or the handler's Merge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Configuration;
using System.Xml.Linq;
using Cyvivik.eContracts365.UtilityManager;
namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        public IEnumerable<ContractTypesEntity> DeleteDocumentTemplateFromContractTypes(string accountID, string DocumentTempName)
        {
            // Stays null if the query fails. Once assigned, it is returned even when a later step
            // throws.
            IEnumerable<ContractTypesEntity> contractTypesEntity = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable objtable = objTableStorage.GetTableReference("ContractTypes");
                // Creates the table on first use, so a new store is queried as an empty table
                // instead of raising an error.
                objtable.CreateIfNotExists();
                TableQuery<ContractTypesEntity> query = new TableQuery<ContractTypesEntity>().Where(
                            TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));
                // ToList runs the storage query once; the ordering and the projection below work
                // in memory over that list.
                contractTypesEntity = objtable.ExecuteQuery(query).ToList().OrderBy(a => a.ContractType);
                // Metadata is stored as UTF-8 bytes; this decodes it into the Metadata string,
                // using an empty string when no bytes are stored.
                contractTypesEntity = contractTypesEntity.Select(c => { c.Metadata = c.MetadataInBytes == null ? "" : System.Text.Encoding.UTF8.GetString(c.MetadataInBytes); return c; });
                // Contains is a substring test on the whole list, so a name such as "Lease" also
                // selects a type whose list holds only "Lease Agreement". A null DocumentTemplate
                // throws here, and the exception goes to the catch block.
                List<ContractTypesEntity> contractTypes = contractTypesEntity.Where(p => p.DocumentTemplate.Contains(DocumentTempName.Trim())).ToList();
                if (contractTypes.Count() > 0)
                {
                    foreach (var contractType in contractTypes)
                    {
                        // Example: "A;B;C" with name "B" splits into A, B, C, and Remove drops the
                        // first exact "B". Join then gives "A;C". A list without an exact match is
                        // written back unchanged.
                        List<string> templateNames = contractType.DocumentTemplate.Split(';').ToList<string>();
                        templateNames.Remove(DocumentTempName.Trim());
                        contractType.DocumentTemplate = string.Join(";", templateNames.ToArray());
                        contractType.MetadataInBytes = Encoding.UTF8.GetBytes(Convert.ToString(contractType.Metadata != null ? contractType.Metadata : ""));
                        contractType.Metadata = "";
                        // Each changed contract type is written back one by one. A failure part
                        // way leaves the earlier merges saved.
                        objTableStorage.Merge("ContractTypes", contractType, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error log is shared by all methods and created the first time any of them
                // fails.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteDocumentTemplateFromContractTypes", accountID, LogPriority.Normal.ToString(), ModuleType.ContractType.ToString(), LogType.Database.ToString());
            }
            // Returns the ordered sequence whether or not any contract type referenced the
            // template.
            return contractTypesEntity;
        }

        /// <summary>
        /// Returns every ContractStatus row in the account's partition as a list, or null if the
        /// table access or query fails.
        /// </summary>
        public IEnumerable<ContractStatusEntity> GetGlobalContractStausSettings(string accountID)
        {
            IEnumerable<ContractStatusEntity> contractStatus = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable objtable = objTableStorage.GetTableReference("ContractStatus");
                objtable.CreateIfNotExists();
                TableQuery<ContractStatusEntity> query = new TableQuery<ContractStatusEntity>().Where(
                                       TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                contractStatus = objtable.ExecuteQuery(query).ToList();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetGlobalContractStausSettings", accountID, "");
            }
            return contractStatus;
        }

        /// <summary>
        /// Reads licence types from the settings XML. The expected shape is a root whose
        /// LicenceTypes children each hold LicenceType, CreatedBy and Modified. Returns null when
        /// no list is stored, when the settings are missing, or when parsing fails.
        /// </summary>
        public List<LookupType> GetLicenceTypes(string accountID)
        {
            SettingsEntity objSettings = null;
            List<LookupType> contractTypeList = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                objSettings = GetSettings(accountID);
                // A missing or empty list skips parsing and leaves the result null rather than an
                // empty list.
                var ctList = Convert.ToString(objSettings.LicenceTypes);
                if (!string.IsNullOrEmpty(ctList))
                {
                    // AddLicenceType writes names without escaping, and XDocument.Parse rejects a
                    // bare "&". Escaping every ampersand first lets a name like "R&D" parse.
                    ctList = ctList.Replace("&", "&amp;");
                    XDocument xDoc = XDocument.Parse(ctList);

                    if (xDoc.Root != null)
                    {
                        // A missing LicenceType or CreatedBy becomes null through the string cast.
                        // The DateTime cast throws on a missing Modified, so the whole call then
                        // returns null through the catch block.
                        var xctList = xDoc.Root.Elements("LicenceTypes").Select(r => new LookupType()
                        {
                            TypeName = (string)r.Element("LicenceType"),
                            CreatedBy = (string)r.Element("CreatedBy"),
                            Modified = (DateTime)r.Element("Modified")
                        }
                        );
                        // ToList forces the deferred Select, so conversion errors surface here
                        // inside the try.
                        contractTypeList = xctList.OrderBy("TypeName").ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetLicenceTypes", accountID, LogPriority.Normal.ToString(), ModuleType.Settings.ToString(), LogType.Database.ToString());
            }
            return contractTypeList;
        }

        /// <summary>
        /// Appends a licence type entry to the settings XML and saves the settings. The name and
        /// user are inserted as raw text, and duplicates are not checked here.
        /// CheckLicenceTypeExist does that check separately.
        /// </summary>
        public void AddLicenceType(string accountID, string LicenceType, string userName)
        {
            SettingsEntity objSettings = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                objSettings = GetSettings(accountID);
                string ctList = Convert.ToString(objSettings.LicenceTypes);
                if (!string.IsNullOrEmpty(ctList))
                {
                    // Replaces the closing root tag with the new entry followed by that tag, so
                    // the entry becomes the root's last child. Modified uses the round-trip "o"
                    // format, which the DateTime cast in GetLicenceTypes reads back.
                    ctList = ctList.Replace("</Setting>", "<LicenceTypes><LicenceType>" + LicenceType + "</LicenceType><CreatedBy>" + userName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></LicenceTypes></Setting>");
                }
                else
                {
                    // With no stored list, a new Setting root is built around the single entry.
                    ctList = "<Setting><LicenceTypes><LicenceType>" + LicenceType + "</LicenceType><CreatedBy>" + userName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></LicenceTypes></Setting>";
                }
                objSettings.LicenceTypes = ctList;
                objSettings.ModifiedBy = userName;
                objSettings.Modified = DateTime.UtcNow;
                // Saves the whole settings entity. If this throws, the exception is logged and
                // nothing is reported to the caller.
                UpdateSettings(accountID, objSettings);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : AddLicenceType", accountID, LogPriority.Normal.ToString(), ModuleType.Settings.ToString(), LogType.Database.ToString(), LicenceType, userName);
            }
        }

        /// <summary>
        /// Renames a licence type. The XML is parsed only to recover the matching entry's CreatedBy
        /// and Modified text. The serialized entry is then rebuilt and swapped for one with the new
        /// name, the same CreatedBy and a fresh Modified.
        /// </summary>
        public void UpdateLicenceType(string accountID, string oldLicenceType, string newLicenceType, string userName)
        {
            string createdBy = "";
            string modified = "";
            SettingsEntity objSettings = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                objSettings = GetSettings(accountID);
                string ctList = Convert.ToString(objSettings.LicenceTypes);
                var licenceDoc = new XDocument();
                licenceDoc = XDocument.Parse(ctList);
                // Exact, case-sensitive match on the name. An entry without a LicenceType element
                // throws here and the exception goes to the catch block.
                var elements = licenceDoc.Descendants("LicenceTypes").Where(x => x.Element("LicenceType").Value == oldLicenceType);
                // If several entries share the name, the values from the last one are kept.
                foreach (XElement el in elements)
                {
                    createdBy = el.Element("CreatedBy").Value;
                    modified = el.Element("Modified").Value;
                }
                // The search string must equal the stored text character for character. Example:
                // entry "Gold" by "ann" becomes "Silver" by "ann" with a new timestamp. If no
                // entry matched, createdBy and modified stay empty, nothing is replaced, and the
                // settings are still saved with the new ModifiedBy.
                ctList = ctList.Replace("<LicenceTypes><LicenceType>" + oldLicenceType + "</LicenceType><CreatedBy>" + createdBy + "</CreatedBy><Modified>" + modified + "</Modified></LicenceTypes>", "<LicenceTypes><LicenceType>" + newLicenceType + "</LicenceType><CreatedBy>" + createdBy + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></LicenceTypes>");
                objSettings.LicenceTypes = ctList;
                objSettings.ModifiedBy = userName;
                objSettings.Modified = DateTime.UtcNow;
                UpdateSettings(accountID, objSettings);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateLicenceType", accountID, LogPriority.Normal.ToString(), ModuleType.Settings.ToString(), LogType.Database.ToString(), oldLicenceType, newLicenceType, userName);
            }
        }

        /// <summary>
        /// Deletes a licence type by rebuilding its serialized entry from the parsed CreatedBy and
        /// Modified values, then removing that exact text from the stored string.
        /// </summary>
        public void DeleteLicenceType(string accountID, string licenceType, string userName)
        {
            string createdBy = "";
            string modified = "";
            SettingsEntity objSettings = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                objSettings = GetSettings(accountID);
                string ctList = Convert.ToString(objSettings.LicenceTypes);
                var licenceDoc = new XDocument();
                licenceDoc = XDocument.Parse(ctList);
                var elements = licenceDoc.Descendants("LicenceTypes").Where(x => x.Element("LicenceType").Value == licenceType);
                foreach (XElement el in elements)
                {
                    createdBy = el.Element("CreatedBy").Value;
                    modified = el.Element("Modified").Value;
                }
                // string.Replace removes every identical copy of the fragment. If nothing matched,
                // the text is unchanged but the settings are still saved.
                ctList = ctList.Replace("<LicenceTypes><LicenceType>" + licenceType + "</LicenceType><CreatedBy>" + createdBy + "</CreatedBy><Modified>" + modified + "</Modified></LicenceTypes>", "");
                objSettings.LicenceTypes = ctList;
                objSettings.ModifiedBy = userName;
                objSettings.Modified = DateTime.UtcNow;
                UpdateSettings(accountID, objSettings);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteLicenceType", accountID, LogPriority.Normal.ToString(), ModuleType.Settings.ToString(), LogType.Database.ToString(), licenceType, userName);
            }
        }

        /// <summary>
        /// Returns true when an entry other than the one being renamed already uses newLicenceType.
        /// Names are compared after trimming and lower-casing, so "Gold " and "gold" count as
        /// equal. When old and new are equal, the check is skipped and false is returned.
        /// </summary>
        public bool CheckLicenceTypeExist(string accountID, string oldLicenceType, string newLicenceType)
        {
            SettingsEntity objSettings = null;
            bool isExist = false;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                objSettings = GetSettings(accountID);
                string ctList = Convert.ToString(objSettings.LicenceTypes);
                if (oldLicenceType != newLicenceType)
                {
                    var licenceDoc = new XDocument();
                    // HtmlEncode escapes ampersands, angle brackets and quotes. Restoring only the
                    // angle brackets keeps the tags while leaving "&amp;" and "&quot;", so stored
                    // names containing "&" parse.
                    ctList = System.Web.HttpUtility.HtmlEncode(ctList);
                    ctList = ctList.Replace("&lt;", "<").Replace("&gt;", ">");
                    // An empty or missing list makes Parse throw, so the method logs the error and
                    // answers false.
                    licenceDoc = XDocument.Parse(ctList);
                    var elements = licenceDoc.Descendants("LicenceTypes").Where(x => x.Element("LicenceType").Value.Trim().ToLower() == newLicenceType.Trim().ToLower());
                    // Count runs the deferred filter; any match at all marks the name as taken.
                    if (elements.Count() > 0)
                    {
                        isExist = true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : CheckLicenceTypeExist", accountID, LogPriority.High.ToString(), ModuleType.Issues.ToString(), LogType.Database.ToString(), oldLicenceType, newLicenceType);
            }
            return isExist;
        }

        /// <summary>
        /// Returns the first row in the account's partition whose LookupName equals customLookupID.
        /// Returns null when none is found or the query fails.
        /// </summary>
        public CustomLookUpEntity GetCustomLookups(string accountID, string customLookupID)
        {
            CustomLookUpEntity objCustom = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable objtable = objTableStorage.GetTableReference("CustomLookups");
                objtable.CreateIfNotExists();
                TableQuery<CustomLookUpEntity> query = new TableQuery<CustomLookUpEntity>().Where(
                    TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                        TableOperators.And, TableQuery.GenerateFilterCondition("LookupName", QueryComparisons.Equal, customLookupID)));
                IEnumerable<CustomLookUpEntity> customLookup = objtable.ExecuteQuery(query);
                if (customLookup.Count() > 0)
                    objCustom = customLookup.First();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetSettings", accountID, LogPriority.Normal.ToString(), ModuleType.Settings.ToString(), LogType.Database.ToString());
            }
            return objCustom;
        }

        public List<LookupType> GetCustomLookupNew(string accountID, string customLookup)
        {
            CustomLookUpEntity objCustom = null;
            List<LookupType> customLookups = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                objCustom = GetCustomLookups(accountID, customLookup);
                var customLookupsList = Convert.ToString(objCustom.XMLLookupFields);
                if (!string.IsNullOrEmpty(customLookupsList))
                {
                    customLookupsList = customLookupsList.Replace("&", "&amp;");
                    XDocument xDoc = XDocument.Parse(customLookupsList);

                    if (xDoc.Root != null)
                    {
                        var xctList = xDoc.Root.Elements("CustomLookups").Select(r => new LookupType()
                        {
                            TypeName = (string)r.Element("CustomLookupsValue"),
                            CreatedBy = (string)r.Element("CreatedBy"),
                            Modified = (DateTime)r.Element("Modified")
                        }
                        );
                        customLookups = xctList.OrderBy("TypeName").ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetMilestoneTypes", accountID, LogPriority.Normal.ToString(), ModuleType.CustomLookups.ToString(), LogType.Database.ToString());
            }
            return customLookups;
        }

        /// <summary>
        /// BusinessAreaName may hold several names separated by ";". For each name, the first
        /// stored area found for it loses documenttype from its DocumentTypes list. Afterwards the
        /// caller's entity holds only the last name in BusinessAreaName.
        /// </summary>
        public void RemoveDocTypeinBusinessArea(string accountID, BusinessAreasEntity businessArea, string documenttype)
        {
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable objtable = objTableStorage.GetTableReference("BusinessAreas");
                objtable.CreateIfNotExists();
                string businessAreaNames = businessArea.BusinessAreaName;
                foreach (string mbusinessArea in businessAreaNames.Split(';'))
                {
                    // Puts one name into the passed entity, which is then handed to
                    // GetBusinessAreaByName.
                    businessArea.BusinessAreaName = mbusinessArea;
                    var matchingAreas = GetBusinessAreaByName(accountID, businessArea);
                    // When no stored area matches, this is null and the next line throws. Areas
                    // already merged stay changed, and the remaining names are skipped.
                    BusinessAreasEntity storedArea = matchingAreas.FirstOrDefault();
                    List<string> typeNames = storedArea.DocumentTypes.Split(';').ToList<string>();
                    // Removes only the first exact occurrence. Example: "NDA;SOW" minus "NDA"
                    // gives "SOW".
                    typeNames.Remove(documenttype);
                    storedArea.DocumentTypes = string.Join(";", typeNames.ToArray());
                    objTableStorage.Merge("BusinessAreas", storedArea, true);
                }

            }

            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Serializes the business area into the log entry. It shows the name set by the
                // last loop pass, not the caller's original list.
                StringWriter swBusinessArea = new StringWriter();
                XmlSerializer xsBusinessArea = new XmlSerializer(businessArea.GetType());
                xsBusinessArea.Serialize(swBusinessArea, businessArea);
                string businessAreaInputString = swBusinessArea.ToString();
                objErrorLog.LogError(ex, "LookupValuesManager : RemoveDocTypeinBusinessArea", accountID, LogPriority.High.ToString(), ModuleType.BusinessAreas.ToString(), LogType.Database.ToString(), businessAreaInputString, documenttype);
            }
            finally
            {

            }
        }

        /// <summary>
        /// Returns the first contract type in the account whose ContractType equals the given name
        /// exactly. Returns null when none matches or on error.
        /// </summary>
        public ContractTypesEntity GetContractTypeByName(string accountID, string ContractTypeName)
        {
            ContractTypesEntity contractTypeEntity = null;
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable objtable = objTableStorage.GetTableReference("ContractTypes");
                objtable.CreateIfNotExists();
                TableQuery<ContractTypesEntity> query = new TableQuery<ContractTypesEntity>().Where(
                    TableQuery.CombineFilters(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID),
                    TableOperators.And, TableQuery.GenerateFilterCondition("ContractType", QueryComparisons.Equal, ContractTypeName)));
                contractTypeEntity = objtable.ExecuteQuery(query).FirstOrDefault();
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractTypeByName", accountID, LogPriority.Normal.ToString(), ModuleType.ContractType.ToString(), LogType.Database.ToString(), ContractTypeName);
            }
            return contractTypeEntity;

        }

        /// <summary>
        /// Stores a contract term type and returns true, or logs and returns false. Its table
        /// position comes from the entity's own keys; accountID is only used for logging.
        /// </summary>
        public bool AddContractTermTypeEntity(string accountID, ContractTermTypeEntity contractTermTypeEntity)
        {
            try
            {
                if (objTableStorage == null) { objTableStorage = new TableStorageHandler(); }
                CloudTable objtable = objTableStorage.GetTableReference("ContractTermTypes");
                objtable.CreateIfNotExists();
                // With ETag "*", the write does not check the stored row's version.
                contractTermTypeEntity.ETag = "*";

                // InsertOrMerge adds the row if its keys are new. Otherwise it merges the entity's
                // properties into the existing row.
                TableOperation mergeOperation = TableOperation.InsertOrMerge(contractTermTypeEntity);
                objtable.Execute(mergeOperation);
                return true;
            }

            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // The failing entity is serialized to XML so the log entry records the input that
                // was being saved.
                StringWriter swContractTypes = new StringWriter();
                XmlSerializer xsContractTypes = new XmlSerializer(contractTermTypeEntity.GetType());
                xsContractTypes.Serialize(swContractTypes, contractTermTypeEntity);
                string contractTypeInputString = swContractTypes.ToString();
                objErrorLog.LogError(ex, "LookupValuesManager : AddContractTermTypeEntity", accountID, LogPriority.High.ToString(), ModuleType.Settings.ToString(), LogType.Database.ToString(), contractTypeInputString);
                return false;
            }
        }
    }
}
