using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Table;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.ErrorLogManager;
using System.Configuration;
using System.Xml;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.WindowsAzure.Storage.Table.Queryable;
using System.Net.Mail;
using System.Security.Cryptography;
using Cyvivik.eContracts365.ContractManager;
using Cyvivik.eContracts365.StorageHandler;
using System.Web;
using Cyvivik.eContracts365.UtilityManager;

namespace Cyvivik.eContracts365.General
{
    /// <summary>
    /// Contract eContracts365 LookupValues Methods to interact with eContracts365.LookupValues Service
    /// </summary>
    public partial class LookupValuesManager
    {
        #region BillingFrequency
        public void DeleteBillingFrequency(string accountID, string billingFrequency, string userName)
        {
            string createdBy = "";
            string modified = "";
            SettingsEntity setting = null;
            try
            {
                //Initialize objTableStorage Object, if it is null
                if (objTableStorage == null)
                {
                    //Instantiate TableStorageHandler Class to objTableStorage Object
                    objTableStorage = new TableStorageHandler();
                }
                setting = GetSettings(accountID);
                string BillingFrequency = Convert.ToString(setting.BillingFrequency);
                XDocument doc = new XDocument();
                // Encoding the whole setting and then restoring only the angle brackets turns any
                // ampersand or quote in stored values into an entity, so the text parses as XML
                // even when a value holds a bare ampersand. Tag structure is kept because "<" and
                // ">" are put back.
                BillingFrequency = HttpUtility.HtmlEncode(BillingFrequency);
                BillingFrequency = BillingFrequency.Replace("&lt;", "<").Replace("&gt;", ">");
                doc = XDocument.Parse(BillingFrequency);
                // Each "BillingFrequencys" element is one entry; the match ignores case and
                // surrounding spaces. If several entries match, the loop below keeps the CreatedBy
                // and Modified of the last one.
                var queryMirror = from x in doc.Descendants("BillingFrequencys")
                                  where x.Element("BillingFrequency").Value.Trim().ToLower() == billingFrequency.Trim().ToLower()
                                  select x;
                foreach (XElement element in queryMirror)
                {
                    createdBy = element.Element("CreatedBy").Value;
                    modified = element.Element("Modified").Value;
                }

                // The removal matches the exact serialized text of one entry, so it only takes
                // effect when the stored markup has no whitespace between tags and the CreatedBy
                // and Modified values read above equal the stored text. If no element matched,
                // createdBy and modified stay empty and the string usually matches nothing, so the
                // setting is saved unchanged.
                BillingFrequency = BillingFrequency.Replace("<BillingFrequencys><BillingFrequency>"
                    + HttpUtility.HtmlEncode(billingFrequency) + "</BillingFrequency><CreatedBy>"
                    + createdBy + "</CreatedBy><Modified>"
                    + modified + "</Modified></BillingFrequencys>", "");

                // Reverses the entity encoding applied before parsing, so the stored text goes
                // back to its original form minus the removed entry.
                BillingFrequency = HttpUtility.HtmlDecode(BillingFrequency);

                setting.BillingFrequency = BillingFrequency;
                setting.ModifiedBy = userName;
                setting.Modified = System.DateTime.UtcNow;
                UpdateSettings(accountID, setting);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Errors are logged and not rethrown, so callers cannot tell a failed delete from
                // a successful one.
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteBillingFrequency", accountID, LogPriority.Normal.ToString(),
                    ModuleType.Lookup.ToString(), LogType.Get.ToString(),
                    new String[] { billingFrequency, userName });
            }
        }
        public Boolean CheckBillingFrequencyExist(string accountID, string oldBillingFrequency, string newBillingFrequency)
        {
            SettingsEntity setting = null;
            bool isExist = false;
            try
            {
                //Initialize objTableStorage Object, if it is null
                if (objTableStorage == null)
                {
                    //Instantiate TableStorageHandler Class to objTableStorage Object
                    objTableStorage = new TableStorageHandler();
                }
                setting = GetSettings(accountID);
                string BillingFrequency = Convert.ToString(setting.BillingFrequency);
                // When the old and new names are equal the check is skipped and false is returned,
                // so renaming an entry to itself is never reported as a duplicate. The comparison
                // here is case sensitive, while the lookup below is not.
                if (oldBillingFrequency != newBillingFrequency)
                {
                    XDocument doc = new XDocument();
                    BillingFrequency = HttpUtility.HtmlEncode(BillingFrequency);
                    BillingFrequency = BillingFrequency.Replace("&lt;", "<").Replace("&gt;", ">");
                    doc = XDocument.Parse(BillingFrequency);
                    var queryBillingFrequency = from x in doc.Descendants("BillingFrequencys")
                                                where x.Element("BillingFrequency").Value.Trim().ToLower() == newBillingFrequency.Trim().ToLower()
                                                select x;
                    // Any entry whose trimmed, lower-cased name equals the new name counts as a
                    // duplicate, including the entry being renamed when only its case or spacing
                    // changes.
                    if (queryBillingFrequency.Count() > 0)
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
                objErrorLog.LogError(ex, "LookupValuesManager : CheckBillingFrequencyExist", accountID, LogPriority.Normal.ToString(),
                    ModuleType.Lookup.ToString(), LogType.Get.ToString(),
                    new String[] { oldBillingFrequency, newBillingFrequency });
            }
            // Returns false when settings cannot be read or parsed, because the exception is
            // logged and swallowed.
            return isExist;
        }

        #endregion

        #region PaymentType

        public List<LookupType> GetPaymentTypes(string accountID)
        {
            SettingsEntity setting = null;
            List<LookupType> result = null;
            try
            {
                //Initialize objTableStorage Object, if it is null
                if (objTableStorage == null)
                {
                    //Instantiate TableStorageHandler Class to objTableStorage Object
                    objTableStorage = new TableStorageHandler();
                }

                string PaymentTypes = string.Empty;

                setting = GetSettings(accountID);

                PaymentTypes = Convert.ToString(setting.PaymentTypes);
                if (!string.IsNullOrEmpty(PaymentTypes))
                {
                    // Escaping '&' before parsing
                    PaymentTypes = PaymentTypes.Replace("&", "&amp;");
                    XDocument toParse = XDocument.Parse(PaymentTypes);
                    if (toParse.Root != null)
                    {
                        // Entries are read only from direct children of the root; a missing
                        // Modified element makes the DateTime cast throw, which is logged and
                        // yields null.
                        result = (from r in toParse.Root.Elements("PaymentTypes")
                                  select new LookupType()
                                  {
                                      TypeName = (string)r.Element("PaymentType"),
                                      CreatedBy = (string)r.Element("CreatedBy"),
                                      Modified = (DateTime)r.Element("Modified")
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
                objErrorLog.LogError(ex, "LookupValuesManager : GetPaymentTypes", accountID, LogPriority.Normal.ToString(),
                    ModuleType.Lookup.ToString(), LogType.Get.ToString(), new String[] { });
            }

            // Null when the setting is empty, the root is missing or parsing fails; callers must
            // handle null as well as an empty list.
            return result;
        }

        public void AddPaymentType(string accountID, string paymentType, string userName)
        {
            SettingsEntity setting = null;
            try
            {
                //Initialize objTableStorage Object, if it is null
                if (objTableStorage == null)
                {
                    //Instantiate TableStorageHandler Class to objTableStorage Object
                    objTableStorage = new TableStorageHandler();
                }
                setting = GetSettings(accountID);
                string PaymentTypes = Convert.ToString(setting.PaymentTypes);
                // No duplicate check is made here; callers are expected to use
                // CheckPaymentTypeExist first.
                if (!string.IsNullOrEmpty(PaymentTypes))
                {
                    // The new entry is inserted by replacing the closing root tag, so it always
                    // lands last. This assumes exactly one "</Setting>" in the stored text. The
                    // Modified value is DateTime.UtcNow written in XML date format, so the
                    // DateTime cast can read it back regardless of the current culture.
                    PaymentTypes = PaymentTypes.Replace("</Setting>", "<PaymentTypes><PaymentType>" + EscapeAngleBrackets(paymentType) + "</PaymentType><CreatedBy>" + EscapeAngleBrackets(userName) + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") +
                                                                        "</Modified></PaymentTypes></Setting>");
                }
                else
                {
                    // With no stored payment types a new single-entry Setting root is built.
                    PaymentTypes = "<Setting>" + "<PaymentTypes><PaymentType>" + EscapeAngleBrackets(paymentType) + "</PaymentType><CreatedBy>" + EscapeAngleBrackets(userName) + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") +
                                                                        "</Modified></PaymentTypes></Setting>";
                }
                setting.PaymentTypes = PaymentTypes;
                setting.ModifiedBy = userName;
                setting.Modified = System.DateTime.UtcNow;
                UpdateSettings(accountID, setting);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : AddPaymentType", accountID, LogPriority.Normal.ToString(),
                    ModuleType.Lookup.ToString(), LogType.Get.ToString(),
                    new String[] { paymentType, userName });
            }
        }
        public void UpdatePaymentType(string accountID, string oldpaymentType, string newpaymentType, string userName)
        {
            string createdBy = "";
            string modified = "";
            SettingsEntity setting = null;
            try
            {
                //Initialize objTableStorage Object, if it is null
                if (objTableStorage == null)
                {
                    //Instantiate TableStorageHandler Class to objTableStorage Object
                    objTableStorage = new TableStorageHandler();
                }
                setting = GetSettings(accountID);
                string PaymentTypes = Convert.ToString(setting.PaymentTypes);
                XDocument doc = new XDocument();
                PaymentTypes = HttpUtility.HtmlEncode(PaymentTypes);
                PaymentTypes = PaymentTypes.Replace("&lt;", "<").Replace("&gt;", ">");
                doc = XDocument.Parse(PaymentTypes);

                // Case and surrounding spaces are ignored when finding the old entry; if several
                // match, the last one's CreatedBy and Modified are used.
                var queryMirror = from x in doc.Descendants("PaymentTypes")
                                  where x.Element("PaymentType").Value.Trim().ToLower() == oldpaymentType.Trim().ToLower()
                                  select x;
                foreach (XElement element in queryMirror)
                {
                    createdBy = element.Element("CreatedBy").Value;
                    modified = element.Element("Modified").Value;
                }

                // Rewrites the matched entry by exact string replacement, keeping its CreatedBy
                // and giving it a new Modified time. The old name is HTML-encoded to match the
                // text as encoded above; the new name is escaped for angle brackets and then
                // encoded, so after HtmlDecode below it is stored with "&lt;" and "&gt;", the same
                // form AddPaymentType writes.
                PaymentTypes = PaymentTypes.Replace("<PaymentTypes><PaymentType>"
                    + HttpUtility.HtmlEncode(oldpaymentType) + "</PaymentType><CreatedBy>"
                    + createdBy + "</CreatedBy><Modified>"
                    + modified + "</Modified></PaymentTypes>", "<PaymentTypes><PaymentType>"
                    + HttpUtility.HtmlEncode(EscapeAngleBrackets(newpaymentType)) + "</PaymentType><CreatedBy>"
                    + createdBy + "</CreatedBy><Modified>"
                    + DateTime.UtcNow.ToString("o") + "</Modified></PaymentTypes>");

                // Restores the encoded ampersands and quotes so the stored text keeps its original
                // escaping.
                PaymentTypes = HttpUtility.HtmlDecode(PaymentTypes);

                setting.PaymentTypes = PaymentTypes;
                setting.ModifiedBy = userName;
                setting.Modified = System.DateTime.UtcNow;
                UpdateSettings(accountID, setting);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : UpdatePaymentType", accountID, LogPriority.Normal.ToString(),
                    ModuleType.Lookup.ToString(), LogType.Get.ToString(),
                    new String[] { oldpaymentType, newpaymentType, userName });
            }
        }

        public void DeletePaymentType(string accountID, string paymentType, string userName)
        {
            string createdBy = "";
            string modified = "";
            SettingsEntity setting = null;
            try
            {
                //Initialize objTableStorage Object, if it is null
                if (objTableStorage == null)
                {
                    //Instantiate TableStorageHandler Class to objTableStorage Object
                    objTableStorage = new TableStorageHandler();
                }
                setting = GetSettings(accountID);
                string PaymentTypes = Convert.ToString(setting.PaymentTypes);
                XDocument doc = new XDocument();
                PaymentTypes = HttpUtility.HtmlEncode(PaymentTypes);
                PaymentTypes = PaymentTypes.Replace("&lt;", "<").Replace("&gt;", ">");
                doc = XDocument.Parse(PaymentTypes);

                var queryMirror = from x in doc.Descendants("PaymentTypes")
                                  where x.Element("PaymentType").Value.Trim().ToLower() == paymentType.Trim().ToLower()
                                  select x;
                foreach (XElement element in queryMirror)
                {
                    createdBy = element.Element("CreatedBy").Value;
                    modified = element.Element("Modified").Value;
                }

                // Removal relies on the same exact-text match as the update path; when no entry
                // matched, the setting is saved unchanged apart from ModifiedBy and Modified.
                PaymentTypes = PaymentTypes.Replace("<PaymentTypes><PaymentType>"
                    + HttpUtility.HtmlEncode(paymentType) + "</PaymentType><CreatedBy>"
                    + createdBy + "</CreatedBy><Modified>"
                    + modified + "</Modified></PaymentTypes>", "");
                PaymentTypes = HttpUtility.HtmlDecode(PaymentTypes);

                setting.PaymentTypes = PaymentTypes;
                setting.ModifiedBy = userName;
                setting.Modified = System.DateTime.UtcNow;
                UpdateSettings(accountID, setting);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : DeletePaymentType", accountID, LogPriority.Normal.ToString(),
                    ModuleType.Lookup.ToString(), LogType.Get.ToString(),
                    new String[] { paymentType, userName });
            }
        }

        public Boolean CheckPaymentTypeExist(string accountID, string oldPaymentType, string newPaymentType)
        {
            SettingsEntity setting = null;
            bool isExist = false;
            try
            {
                //Initialize objTableStorage Object, if it is null
                if (objTableStorage == null)
                {
                    //Instantiate TableStorageHandler Class to objTableStorage Object
                    objTableStorage = new TableStorageHandler();
                }
                setting = GetSettings(accountID);
                string PaymentTypes = Convert.ToString(setting.PaymentTypes);
                // Equal old and new names skip the check and return false, so an unchanged name is
                // never reported as a duplicate.
                if (oldPaymentType != newPaymentType)
                {
                    XDocument doc = new XDocument();
                    PaymentTypes = HttpUtility.HtmlEncode(PaymentTypes);
                    PaymentTypes = PaymentTypes.Replace("&lt;", "<").Replace("&gt;", ">");
                    doc = XDocument.Parse(PaymentTypes);
                    var queryPaymentType = from x in doc.Descendants("PaymentTypes")
                                           where x.Element("PaymentType").Value.Trim().ToLower() == newPaymentType.Trim().ToLower()
                                           select x;
                    if (queryPaymentType.Count() > 0)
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
                objErrorLog.LogError(ex, "LookupValuesManager : CheckPaymentTypeExist", accountID, LogPriority.Normal.ToString(),
                    ModuleType.Lookup.ToString(), LogType.Get.ToString(),
                    new String[] { oldPaymentType, newPaymentType });
            }
            return isExist;
        }

        #endregion

        #region LegalEntity

        public LegalEntity GetCompanyProfile(string accountID)
        {
            LegalEntity legalEntity = null;
            try
            {
                //Initialize objTableStorage Object, if it is null
                if (objTableStorage == null)
                {
                    //Instantiate TableStorageHandler Class to objTableStorage Object
                    objTableStorage = new TableStorageHandler();
                }
                //Get CloudTable Object Reference for LegalEntities table service.
                CloudTable tableRef = objTableStorage.GetTableReference("LegalEntities");
                // Create the table if it doesn't exist.
                tableRef.CreateIfNotExists();
                // The primary entity is the one whose PrimaryLegalEntitiy property equals "Yes"
                // within the account's partition. If more than one does, the first returned by the
                // table service is used.
                TableQuery<LegalEntity> _Query = new TableQuery<LegalEntity>().Where(
                TableQuery.CombineFilters(
                TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID)
                , TableOperators.And,
                TableQuery.GenerateFilterCondition("PrimaryLegalEntitiy", QueryComparisons.Equal, "Yes")));

                //Get Item from Legal entity table.
                var resultItem = tableRef.ExecuteQuery<LegalEntity>(_Query);

                //If object returns not null, assign result item.
                if (resultItem.Count() > 0)
                    legalEntity = resultItem.FirstOrDefault<LegalEntity>();
            }
            catch (Exception ex)
            {
                //Initialize objErrorLog Object, if it is null
                if (objErrorLog == null)
                {
                    //Instantiate eContracts365ErrorLog Class to objErrorLog Object
                    objErrorLog = new eContracts365ErrorLog();
                }
                //Log the error into the eContracts365 Error Log system
                objErrorLog.LogError(ex, "LookupValuesManager : GetCompanyProfile", accountID,
                    LogPriority.Normal.ToString(), ModuleType.Lookup.ToString(), LogType.Get.ToString(), new string[] { });

            }
            return legalEntity;
        }

        public IEnumerable<LegalEntity> GetLegalEntities(string accountID)
        {
            IEnumerable<LegalEntity> legalEntities = null;
            try
            {
                //Initialize objTableStorage Object, if it is null
                if (objTableStorage == null)
                {
                    //Instantiate TableStorageHandler Class to objTableStorage Object
                    objTableStorage = new TableStorageHandler();
                }
                //Get CloudTable Object Reference for LegalEntities table service.
                CloudTable tableRef = objTableStorage.GetTableReference("LegalEntities");
                // Create the table if it doesn't exist.
                tableRef.CreateIfNotExists();
                // Entities with no PrimaryLegalEntitiy property are not matched by the NotEqual
                // filter in table storage, so they are left out of this list.
                TableQuery<LegalEntity> _Query = new TableQuery<LegalEntity>().Where(
                TableQuery.CombineFilters(
                TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID)
                , TableOperators.And,
                TableQuery.GenerateFilterCondition("PrimaryLegalEntitiy", QueryComparisons.NotEqual, "Yes")));

                //Get Item from Legal entity table.
                legalEntities = tableRef.ExecuteQuery<LegalEntity>(_Query).OrderBy(a => a.LegalEntityName);
            }
            catch (Exception ex)
            {
                //Initialize objErrorLog Object, if it is null
                if (objErrorLog == null)
                {
                    //Instantiate eContracts365ErrorLog Class to objErrorLog Object
                    objErrorLog = new eContracts365ErrorLog();
                }
                //Log the error into the eContracts365 Error Log system
                objErrorLog.LogError(ex, "LookupValuesManager : GetLegalEntities", accountID,
                    LogPriority.Normal.ToString(), ModuleType.Lookup.ToString(), LogType.Get.ToString(), new string[] { });

            }
            return legalEntities;
        }

        public IEnumerable<LegalEntity> GetLegalEntitiesAll(string accountID)
        {
            IEnumerable<LegalEntity> legalEntities = null;
            try
            {
                //Initialize objTableStorage Object, if it is null
                if (objTableStorage == null)
                {
                    //Instantiate TableStorageHandler Class to objTableStorage Object
                    objTableStorage = new TableStorageHandler();
                }
                //Get CloudTable Object Reference for LegalEntities table service.
                CloudTable tableRef = objTableStorage.GetTableReference("LegalEntities");
                // Create the table if it doesn't exist.
                tableRef.CreateIfNotExists();
                TableQuery<LegalEntity> _Query = new TableQuery<LegalEntity>().Where(
                TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID));

                //Get Item from Legal entity table.
                legalEntities = tableRef.ExecuteQuery<LegalEntity>(_Query).OrderBy(a => a.LegalEntityName);
            }
            catch (Exception ex)
            {
                //Initialize objErrorLog Object, if it is null
                if (objErrorLog == null)
                {
                    //Instantiate eContracts365ErrorLog Class to objErrorLog Object
                    objErrorLog = new eContracts365ErrorLog();
                }
                //Log the error into the eContracts365 Error Log system
                objErrorLog.LogError(ex, "LookupValuesManager : GetLegalEntitiesAll", accountID,
                    LogPriority.Normal.ToString(), ModuleType.Lookup.ToString(), LogType.Get.ToString(), new string[] { });

            }
            return legalEntities;
        }
        public LegalEntity GetLegalEntityDetail(string accountID, string entityID)
        {
            LegalEntity legalEntity = null;
            try
            {
                //Initialize objTableStorage Object, if it is null
                if (objTableStorage == null)
                {
                    //Instantiate TableStorageHandler Class to objTableStorage Object
                    objTableStorage = new TableStorageHandler();
                }
                //Get CloudTable Object Reference for LegalEntities table service.
                CloudTable tableRef = objTableStorage.GetTableReference("LegalEntities");
                // Create the table if it doesn't exist.
                tableRef.CreateIfNotExists();

                // PartitionKey plus RowKey identifies at most one entity.
                TableQuery<LegalEntity> _Query = new TableQuery<LegalEntity>().Where(
                TableQuery.CombineFilters(
                TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID)
                , TableOperators.And,
                TableQuery.GenerateFilterCondition("RowKey", QueryComparisons.Equal, entityID)));

                //Get Item from Legal entity table.
                var resultItem = tableRef.ExecuteQuery<LegalEntity>(_Query);

                //If object returns not null, assign result item.
                if (resultItem.Count() > 0)
                    legalEntity = resultItem.FirstOrDefault<LegalEntity>();
            }
            catch (Exception ex)
            {
                //Initialize objErrorLog Object, if it is null
                if (objErrorLog == null)
                {
                    //Instantiate eContracts365ErrorLog Class to objErrorLog Object
                    objErrorLog = new eContracts365ErrorLog();
                }
                //Log the error into the eContracts365 Error Log system
                objErrorLog.LogError(ex, "LookupValuesManager : GetLegalEntityDetail", accountID,
                    LogPriority.Normal.ToString(), ModuleType.Lookup.ToString(), LogType.Get.ToString(), new string[] { entityID });

            }
            return legalEntity;
        }

        public LegalEntity GetLegalEntityDetailByName(string accountID, string legalEntityName)
        {
            LegalEntity legalEntity = null;
            try
            {
                //Initialize objTableStorage Object, if it is null
                if (objTableStorage == null)
                {
                    //Instantiate TableStorageHandler Class to objTableStorage Object
                    objTableStorage = new TableStorageHandler();
                }
                //Get CloudTable Object Reference for LegalEntities table service.
                CloudTable tableRef = objTableStorage.GetTableReference("LegalEntities");
                // Create the table if it doesn't exist.
                tableRef.CreateIfNotExists();

                // The name match is exact and case sensitive; with duplicate names the first
                // entity returned is used.
                TableQuery<LegalEntity> _Query = new TableQuery<LegalEntity>().Where(
                TableQuery.CombineFilters(
                TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, accountID)
                , TableOperators.And,
                TableQuery.GenerateFilterCondition("LegalEntityName", QueryComparisons.Equal, legalEntityName)));

                //Get Item from Legal entity table.
                var resultItem = tableRef.ExecuteQuery<LegalEntity>(_Query);

                //If object returns not null, assign result item.
                if (resultItem.Count() > 0)
                    legalEntity = resultItem.FirstOrDefault<LegalEntity>();
            }
            catch (Exception ex)
            {
                //Initialize objErrorLog Object, if it is null
                if (objErrorLog == null)
                {
                    //Instantiate eContracts365ErrorLog Class to objErrorLog Object
                    objErrorLog = new eContracts365ErrorLog();
                }
                //Log the error into the eContracts365 Error Log system
                objErrorLog.LogError(ex, "LookupValuesManager : GetLegalEntityDetailByName", accountID,
                    LogPriority.Normal.ToString(), ModuleType.Lookup.ToString(), LogType.Get.ToString(), new string[] { legalEntityName });

            }
            return legalEntity;
        }

        public void AddLegalEntity(string accountID, LegalEntity legalEntity)
        {
            try
            {
                //Initialize objTableStorage Object, if it is null
                if (objTableStorage == null)
                {
                    //Instantiate TableStorageHandler Class to objTableStorage Object
                    objTableStorage = new TableStorageHandler();
                }

                // The partition is always the account and the row key is newly generated, so any
                // keys already set on the passed entity are replaced.
                legalEntity.PartitionKey = accountID;
                legalEntity.RowKey = objTableStorage.GenerateRowKey();

                objTableStorage.InsertItem("LegalEntities", legalEntity, true);

                //Add Currency to list if not exist in list
                AddCurrencyIfNotExist(accountID, legalEntity.DefaultCurrency, legalEntity.ModifiedBy);

            }

            catch (Exception ex)
            {
                //Initialize objErrorLog Object, if it is null
                if (objErrorLog == null)
                {
                    //Instantiate eContracts365ErrorLog Class to objErrorLog Object
                    objErrorLog = new eContracts365ErrorLog();
                }
                //Log the error into the eContracts365 Error Log system
                System.IO.StringWriter writer = new System.IO.StringWriter();
                // The entity is serialized to XML for the log so its full contents are kept; this
                // throws if legalEntity is null, and that exception leaves the method uncaught.
                System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(legalEntity.GetType());
                x.Serialize(writer, legalEntity);
                objErrorLog.LogError(ex, "LookupValuesManager : AddLegalEntity", accountID,
                    LogPriority.Critical.ToString(), ModuleType.Lookup.ToString(), LogType.Get.ToString(), new string[] { writer.ToString() });
            }
        }

        public void ImportLegalEntity(string accountID, LegalEntity legalEntity)
        {
            try
            {
                //Initialize objTableStorage Object, if it is null
                if (objTableStorage == null)
                {
                    //Instantiate TableStorageHandler Class to objTableStorage Object
                    objTableStorage = new TableStorageHandler();
                }
                // Unlike AddLegalEntity, the keys on the passed entity are used as given, so the
                // caller must set PartitionKey and RowKey.
                objTableStorage.InsertItem("LegalEntities", legalEntity, true);

                //Add Currency to list if not exist in list
                AddCurrencyIfNotExist(accountID, legalEntity.DefaultCurrency, legalEntity.ModifiedBy);
            }

            catch (Exception ex)
            {
                //Initialize objErrorLog Object, if it is null
                if (objErrorLog == null)
                {
                    //Instantiate eContracts365ErrorLog Class to objErrorLog Object
                    objErrorLog = new eContracts365ErrorLog();
                }
                //Log the error into the eContracts365 Error Log system
                System.IO.StringWriter writer = new System.IO.StringWriter();
                // Same serialization for the log as in AddLegalEntity, with the same failure when
                // legalEntity is null.
                System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(legalEntity.GetType());
                x.Serialize(writer, legalEntity);
                objErrorLog.LogError(ex, "LookupValuesManager : ImportLegalEntity", accountID,
                       LogPriority.Critical.ToString(), ModuleType.Lookup.ToString(), LogType.Get.ToString(), new string[] { writer.ToString() });
            }
        }
        #endregion LegalEntity

    }
}
