/*
 * Reads and edits three lookup lists kept per account: document types, contract pricing types and
 * billing frequencies. Each list is an XML string on the SettingsEntity that GetSettings returns,
 * with one repeated child element per entry under a Setting root. Get methods parse that string
 * into LookupType lists and hand them to OrderByHelper.OrderBy with the name TypeName. Add methods
 * splice a new entry in before the closing Setting tag. Update and Delete methods edit an
 * HTML-encoded copy by plain text replacement. Every method that changes a list stamps the entity
 * and passes it to UpdateSettings, and every method catches and logs all exceptions, so failures
 * show up only as a null list, a false result or an unsaved edit.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using Cyvivik.eContracts365.UtilityManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Cyvivik.eContracts365.General
{
    /// <summary>
    /// To manage values for all look ups used in the app
    /// </summary>
    public partial class LookupValuesManager
    {
        /// <summary>
        /// To Get Document Type from AccountConfig from settings table
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns></returns>
        public List<LookupType> GetDocumentTypes(string accountID, string ContractArea)
        {
            // Returns null, not an empty list, when the stored string is empty or any step throws.
            // An empty list comes back only when the XML parses but no entry passes the filter.
            SettingsEntity objSettings = null;
            List<LookupType> lstDocumentTypes = null;
            try
            {
                //Note : Call TableStorageHandler
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                objSettings = GetSettings(accountID); //For Getting settings against account ID

                string strDocumentTypes = Convert.ToString(objSettings.DocumentTypes);
                if (!string.IsNullOrEmpty(strDocumentTypes))
                {
                    // Escapes raw ampersands before parsing, because the Add methods splice names
                    // into the XML unescaped. A stored R&D would otherwise make XDocument.Parse
                    // throw; once parsed, TypeName reads back as R&D.
                    strDocumentTypes = strDocumentTypes.Replace("&", "&amp;");

                    XDocument xDoc = XDocument.Parse(strDocumentTypes);
                    // Keeps an entry when it has no ContractArea child or its ContractArea text
                    // equals the argument (ordinal, case-sensitive). With ContractArea Sales,
                    // entries tagged Sales and untagged entries come back, but entries tagged
                    // Legal do not. A null argument matches only untagged entries, because the
                    // string cast of a missing element is null.
                    if (xDoc.Root != null)
                    {
                        //Get the document type based on contract area.Display all the old document if the contract area is null 
                        lstDocumentTypes = OrderByHelper.OrderBy<LookupType>((from r in xDoc.Root.Elements("DocumentTypes")
                                            where (r.Elements("ContractArea").Count() == 0 ||  (string)r.Element("ContractArea") == ContractArea )
                                              select new LookupType()
                                              {
                                                  // TypeName is null for an entry without a
                                                  // DocumentType child, and ContractArea is null for
                                                  // untagged entries.
                                                  TypeName = (string)r.Element("DocumentType"),
                                                  ContractArea = (string)r.Element("ContractArea"),

                                              }), "TypeName").ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged with the contract area and swallowed, so the caller
                // receives null.
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                //Note : Call ErrorLog method
                objErrorLog.LogError(ex, "LookupValuesManager : GetDocumentTypes", accountID, LogPriority.Low.ToString(), ModuleType.Settings.ToString(), LogType.Azure.ToString(), ContractArea);
            }
            return lstDocumentTypes;
        }

        /// <summary>
        /// To Get Document Type Which This Does not belongs to particular contract area from AccountConfig from settings table
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns></returns>
        public List<LookupType> GetDocumentTypesExcludeContractArea(string accountID)
        {
            // Uses the same parse as GetDocumentTypes but keeps only entries with no ContractArea
            // child, so every item returned has a null ContractArea. Entries written by
            // AddDocumentType always fall in this set.
            SettingsEntity objSettings = null;
            List<LookupType> lstDocumentTypes = null;
            try
            {
                //Note : Call TableStorageHandler
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                objSettings = GetSettings(accountID); //For Getting settings against account ID

                string strDocumentTypes = Convert.ToString(objSettings.DocumentTypes);
                if (!string.IsNullOrEmpty(strDocumentTypes))
                {
                    // Needed for the same reason as in GetDocumentTypes: names are stored with
                    // unescaped ampersands.
                    strDocumentTypes = strDocumentTypes.Replace("&", "&amp;");

                    XDocument xDoc = XDocument.Parse(strDocumentTypes);
                    if (xDoc.Root != null)
                    {
                        //Get only the document types that have no contract area
                        lstDocumentTypes = OrderByHelper.OrderBy<LookupType>((from r in xDoc.Root.Elements("DocumentTypes")
                                            where (r.Elements("ContractArea").Count() == 0)
                                            select new LookupType()
                                            {
                                                TypeName = (string)r.Element("DocumentType"),
                                                ContractArea = (string)r.Element("ContractArea"),

                                            }), "TypeName").ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                //Note : Call ErrorLog method
                objErrorLog.LogError(ex, "LookupValuesManager : GetDocumentTypesExcludeContractArea", accountID, LogPriority.Low.ToString(), ModuleType.Settings.ToString(), LogType.Azure.ToString());
            }
            // Null on an empty list or on any failure, as in GetDocumentTypes.
            return lstDocumentTypes;
        }

        public void AddDocumentType(string accountID, string documentType, string userName)
        {
            // Appends one entry by splicing text rather than editing XML, so the value goes in
            // unescaped and a duplicate name is added without complaint. CheckDocumentTypeExist is
            // the method here that reports a clash.
            SettingsEntity objSettings = null;
            try
            {
                //Note : Call TableStorageHandler
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                //Note : Get particular account settings
                objSettings = GetSettings(accountID);

                string strDocumentType = Convert.ToString(objSettings.DocumentTypes);

                //Note : Update the existing entity 
                if (!string.IsNullOrEmpty(strDocumentType))
                {
                    // Inserting in front of the closing Setting tag makes the new entry the root's
                    // last child. If the stored text has no </Setting>, Replace matches nothing
                    // and the unchanged string is saved. The entry gets a Created stamp in
                    // round-trip format and no ContractArea, so GetDocumentTypes returns it for
                    // every contract area.
                    strDocumentType = strDocumentType.Replace("</Setting>", "<DocumentTypes><DocumentType>" + documentType + "</DocumentType>" +
                        "<Created>" + DateTime.UtcNow.ToString("o") + "</Created></DocumentTypes></Setting>");
                }
                else
                {
                    // An empty list starts a fresh Setting root that holds just this entry.
                    strDocumentType = "<Setting><DocumentTypes><DocumentType>" + documentType +
                       "</DocumentType><Created>" + DateTime.UtcNow.ToString("o") + "</Created></DocumentTypes></Setting>";
                }

                //Note : Set the new document types to the entity
                objSettings.DocumentTypes = strDocumentType;
                // ModifiedBy and Modified stamp the whole settings entity; Created inside the
                // entry is the only per-entry time.
                objSettings.ModifiedBy = userName;
                objSettings.Modified = DateTime.UtcNow;

                //Note : Call UpdateSettings() method to update the document types
                UpdateSettings(accountID, objSettings);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed and the method returns normally either way, so
                // the caller cannot tell a saved entry from a failed one.
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                //Note : Call ErrorLog Method
                objErrorLog.LogError(ex, "LookupValuesManager : AddDocumentType", accountID, LogPriority.Low.ToString(), ModuleType.Settings.ToString(), LogType.Azure.ToString(), documentType, userName);
            }
        }

        public void UpdateDocumentType(string accountID, string oldDocumentType, string newDocumentType, string userName)
        {
            // Renames by text replacement only: the entry's Created and any ContractArea stay as
            // they are. No XML is parsed, so an unknown old name leaves the string unchanged, and
            // it is still saved.
            SettingsEntity objSettings = null;
            try
            {
                //Note : Call TableStorageHandler
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                //Note : Get particular account settings
                objSettings = GetSettings(accountID);

                string strDocumentTypes = Convert.ToString(objSettings.DocumentTypes);

                // Encoding the whole string and then turning &lt; and &gt; back into < and >
                // restores the tags but leaves values encoded. For example, R&D becomes R&amp;D,
                // which is exactly what the search text built with HtmlEncode(oldDocumentType)
                // produces.
                strDocumentTypes = HttpUtility.HtmlEncode(strDocumentTypes);
                strDocumentTypes = strDocumentTypes.Replace("&lt;", "<").Replace("&gt;", ">");
                // The match is ordinal and case-sensitive, and string.Replace changes every
                // occurrence, so two entries with the same exact name are both renamed.
                strDocumentTypes = strDocumentTypes.Replace("<DocumentType>" + HttpUtility.HtmlEncode(oldDocumentType) + "</DocumentType>",
                    "<DocumentType>" + HttpUtility.HtmlEncode(newDocumentType) + "</DocumentType>");

                // Decoding returns values to the raw form that the Add and Get methods work with.
                strDocumentTypes = HttpUtility.HtmlDecode(strDocumentTypes);

                //Note : Set the new document types to the entity
                objSettings.DocumentTypes = strDocumentTypes;
                objSettings.ModifiedBy = userName;
                objSettings.Modified = DateTime.UtcNow;

                //Note : Call UpdateSettings() method to update the document types
                UpdateSettings(accountID, objSettings);
            }
            catch (Exception ex)
            {
                // Logged and swallowed; the stored list is left as it was because UpdateSettings
                // is never reached.
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                //Note : Call ErrorLog method
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateDocumentType", accountID, LogPriority.Low.ToString(), ModuleType.Settings.ToString(), LogType.Azure.ToString(), oldDocumentType, newDocumentType, userName);
            }
        }

        //To Delete Document Type
        public void DeleteDocumentType(string accountID, string documentType, string contractArea, string userName)
        {
            // strCreated receives the matched entry's Created text, because the removal pattern
            // below must reproduce the full stored entry.
            string strCreated = "";
            SettingsEntity objSettings = null;
            try
            {
                //Note : Call TableStorageHandler
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                //Note : Get particular account settings
                objSettings = GetSettings(accountID);

                string strDocumentTypes = Convert.ToString(objSettings.DocumentTypes);

                XDocument xDoc = new XDocument();
                // Same encode-then-restore-tags step as in UpdateDocumentType. It also lets
                // XDocument.Parse accept ampersands inside values.
                strDocumentTypes = HttpUtility.HtmlEncode(strDocumentTypes);
                strDocumentTypes = strDocumentTypes.Replace("&lt;", "<").Replace("&gt;", ">");
                // An empty or null list makes this step or the one before it throw, so the catch
                // logs it and nothing is saved.
                xDoc = XDocument.Parse(strDocumentTypes);
                // Matches on the trimmed, lower-cased name, so Lease with a trailing space or
                // lease both find a stored Lease. An entry without a DocumentType child throws
                // when the query is enumerated below.
                var docType = xDoc.Descendants("DocumentTypes").Where(x => x.Element("DocumentType").Value.Trim().ToLower() == documentType.Trim().ToLower());
                foreach (var el in docType)
                {
                    // When several entries match, the last one's Created wins. With no match,
                    // strCreated stays empty, the pattern below finds nothing, and the list is
                    // saved unchanged.
                    strCreated = el.Element("Created").Value;
                }
                //Based on the contract area replacing the old document type and it's values
                if (string.IsNullOrEmpty(contractArea))
                {
                    // Without a contract area, the pattern is an untagged entry. The name is
                    // HTML-encoded to fit the encoded string but compared with exact case, so
                    // documentType must match the stored spelling even though the lookup above
                    // ignored case.
                    strDocumentTypes = strDocumentTypes.Replace("<DocumentTypes><DocumentType>" + HttpUtility.HtmlEncode(documentType) +
                  "</DocumentType><Created>" + strCreated + "</Created></DocumentTypes>", "");
                }
                else
                {
                    // With a contract area, the pattern places ContractArea after Created; a
                    // tagged entry is removed only when stored in that order with no whitespace
                    // between elements.
                    strDocumentTypes = strDocumentTypes.Replace("<DocumentTypes><DocumentType>" + HttpUtility.HtmlEncode(documentType) +
                 "</DocumentType><Created>" + strCreated + "</Created><ContractArea>" + contractArea + "</ContractArea></DocumentTypes>", "");
                }
              
                // Decoding restores raw values, which the Get methods then escape themselves when
                // parsing.
                strDocumentTypes = HttpUtility.HtmlDecode(strDocumentTypes);
                //Note : Set the new document types to the entity
                objSettings.DocumentTypes = strDocumentTypes;
                objSettings.ModifiedBy = userName;
                objSettings.Modified = DateTime.UtcNow;

                //Note : Call UpdateSettings() method to update the document types
                UpdateSettings(accountID, objSettings);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, and the entity is not saved.
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                //Note : Call Errorlog method
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteDocumentType", accountID, LogPriority.Low.ToString(), ModuleType.Settings.ToString(), LogType.Azure.ToString(), documentType, contractArea, userName);
            }
        }

        //To Check Document Type Is Exist or Not
        public bool CheckDocumentTypeExist(string accountID, string oldDocumentType, string newDocumentType)
        {
            // Returns true when newDocumentType, trimmed and lower-cased, equals some stored name.
            // Passing the same string for old and new returns false without reading the list.
            SettingsEntity objSettings = null;
            bool blnDocTypeExist = false;

            try
            {
                //Note : Call TableStorageHandler
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                //Note : Get particular account settings
                objSettings = GetSettings(accountID);

                string strDocumentTypes = Convert.ToString(objSettings.DocumentTypes);
                // The shortcut compares exactly and with case. So old Lease and new lease go on to
                // the lookup, which ignores case, finds the stored Lease and returns true.
                if (oldDocumentType != newDocumentType)
                {
                    XDocument xDoc = new XDocument();
                    strDocumentTypes = HttpUtility.HtmlEncode(strDocumentTypes);
                    strDocumentTypes = strDocumentTypes.Replace("&lt;", "<").Replace("&gt;", ">");
                    xDoc = XDocument.Parse(strDocumentTypes);
                    // Every DocumentTypes entry is checked whatever its ContractArea, so a name
                    // used under any area counts as existing.
                    var cntValue = xDoc.Descendants("DocumentTypes").Where(x => x.Element("DocumentType").Value.Trim().ToLower() == newDocumentType.Trim().ToLower());
                    if (cntValue.Count() > 0)
                    {
                        blnDocTypeExist = true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                //Note : Call LogError method
                objErrorLog.LogError(ex, "LookupValuesManager : CheckDocumentTypeExist", accountID, LogPriority.Low.ToString(), ModuleType.Settings.ToString(), LogType.Azure.ToString(), oldDocumentType, newDocumentType);
            }
            // False also comes back when anything throws, such as an empty or unparsable list, so
            // false alone does not show that the name is free.
            return blnDocTypeExist;
        }
        /// <summary>
        /// For Getting the Contract Pricing Type
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns></returns>
        public List<LookupType> GetContractPricingTypes(string accountID)
        {
            // Parses pricing types the same way as GetDocumentTypes but without any filter, and
            // also carries each entry's CreatedBy and Modified.
            SettingsEntity objSettings = null;
            List<LookupType> lstPricingTypes = null;
            try
            {
                //For Calling the Table Storage Method
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                objSettings = GetSettings(accountID); //For Getting settings against account ID

                string ContractPricingtypes = Convert.ToString(objSettings.ContractPricingType);
                if (!string.IsNullOrEmpty(ContractPricingtypes))
                {
                    // Escapes unescaped ampersands from AddContractPricingType so the parse
                    // succeeds.
                    ContractPricingtypes = ContractPricingtypes.Replace("&", "&amp;");

                    XDocument xDoc = XDocument.Parse(ContractPricingtypes);
                    if (xDoc.Root != null)
                    {
                        lstPricingTypes = OrderByHelper.OrderBy<LookupType>((from r in xDoc.Root.Elements("ContractPricingTypes")
                                           select new LookupType()
                                           {
                                               // The explicit DateTime cast on Modified throws when
                                               // an entry lacks that element or its text is not a
                                               // valid XML date. Because this runs inside ToList,
                                               // one such entry makes the whole call return null.
                                               TypeName = (string)r.Element("ContractPricingType"),
                                               CreatedBy = (string)r.Element("CreatedBy"),
                                               Modified = (DateTime)r.Element("Modified")
                                           }), "TypeName").ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged under the Object_Manager module; the caller gets null.
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                //Note : Call ErrorLog method
                objErrorLog.LogError(ex, "LookupValuesManager : GetContractPricingTypes", accountID, LogPriority.Low.ToString(), ModuleType.Object_Manager.ToString(), LogType.Azure.ToString());
            }
            return lstPricingTypes;
        }

        /// <summary>
        /// For Adding Contract Pricing Type
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="contractPricingType"></param>
        /// <param name="userName"></param>
        public void AddContractPricingType(string accountID, string contractPricingType, string userName)
        {
            // Uses the same splicing as AddDocumentType, but each entry records the adding user in
            // CreatedBy and then the time in Modified. The Update and Delete methods rebuild
            // exactly this layout to locate an entry.
            SettingsEntity objSettings = null;
            try
            {
                //For Calling the TableStorage Method
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                //Note : Get particular account settings
                objSettings = GetSettings(accountID);

                string strContractPricingType = Convert.ToString(objSettings.ContractPricingType);

                //Note : Update the existing entity 
                if (!string.IsNullOrEmpty(strContractPricingType))
                {
                    // The Modified stamp uses round-trip format, which the DateTime cast in
                    // GetContractPricingTypes reads back. userName goes in unescaped, like the
                    // type name.
                    strContractPricingType = strContractPricingType.Replace("</Setting>", "<ContractPricingTypes><ContractPricingType>" + contractPricingType +
                        "</ContractPricingType><CreatedBy>" + userName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></ContractPricingTypes></Setting>");
                }
                else
                {
                    // An empty list starts a new Setting root with this single entry.
                    strContractPricingType = "<Setting><ContractPricingTypes><ContractPricingType>" + contractPricingType +
                       "</ContractPricingType><CreatedBy>" + userName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></ContractPricingTypes></Setting>";
                }

                //Note : Set the new contract pricing types to the entity
                objSettings.ContractPricingType = strContractPricingType;
                objSettings.ModifiedBy = userName;
                objSettings.Modified = DateTime.UtcNow;

                //Note : Call UpdateSettings() method to update the contract pricing types
                UpdateSettings(accountID, objSettings);
            }
            catch (Exception ex)
            {
                // Logged and swallowed; the caller gets no failure signal.
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                //Note : Call ErrorLog Method
                objErrorLog.LogError(ex, "LookupValuesManager : AddContractPricingType", accountID, LogPriority.Low.ToString(), ModuleType.Object_Manager.ToString(), LogType.Azure.ToString(), contractPricingType, userName);
            }
        }

        /// <summary>
        /// For Updating the Contract Pricing Type
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="oldContractPricingType"></param>
        /// <param name="newContractPricingType"></param>
        /// <param name="userName"></param>
        public void UpdateContractPricingType(string accountID, string oldContractPricingType, string newContractPricingType, string userName)
        {
            // strUserName and strCreated capture the matched entry's CreatedBy and Modified text,
            // because the replacement pattern must reproduce the whole stored entry.
            string strCreated = "";
            string strUserName = "";
            SettingsEntity objSettings = null;
            try
            {
                //For Calling the TableStorage Method
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                //Note : Get particular account settings
                objSettings = GetSettings(accountID);

                string strContractPricingTypeList = Convert.ToString(objSettings.ContractPricingType);

                XDocument xDoc = new XDocument();
                // Encodes the values while restoring the tags, so both the parse and the encoded
                // search pattern below line up with ampersands in names.
                strContractPricingTypeList = HttpUtility.HtmlEncode(strContractPricingTypeList);
                strContractPricingTypeList = strContractPricingTypeList.Replace("&lt;", "<").Replace("&gt;", ">");
                xDoc = XDocument.Parse(strContractPricingTypeList);
                // The lookup ignores case and surrounding spaces. An entry missing its
                // ContractPricingType, CreatedBy or Modified element throws during the loop below,
                // and the catch logs it.
                var cntValue = xDoc.Descendants("ContractPricingTypes").Where(x => x.Element("ContractPricingType").Value.Trim().ToLower() == oldContractPricingType.Trim().ToLower());
                foreach (var el in cntValue)
                {
                    // The last matching entry supplies both values. With no match, both stay
                    // empty, the pattern matches nothing, and the unchanged list is saved.
                    strUserName = el.Element("CreatedBy").Value;
                    strCreated = el.Element("Modified").Value;
                }
                // Replaces the whole entry, keeping CreatedBy and giving it the current UTC time
                // as Modified. For example, Fixed with CreatedBy admin and an older stamp becomes
                // Fixed Fee with CreatedBy admin and a new stamp. The name is compared with exact
                // case, so oldContractPricingType must match the stored spelling.
                strContractPricingTypeList = strContractPricingTypeList.Replace("<ContractPricingTypes><ContractPricingType>" + HttpUtility.HtmlEncode(oldContractPricingType) +
                "</ContractPricingType><CreatedBy>" + strUserName + "</CreatedBy><Modified>" + strCreated + "</Modified></ContractPricingTypes>",
                 "<ContractPricingTypes><ContractPricingType>" + HttpUtility.HtmlEncode(newContractPricingType) +
                 "</ContractPricingType><CreatedBy>" + strUserName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></ContractPricingTypes>");

                // Decoding returns names to the raw form the Add and Get methods use.
                strContractPricingTypeList = HttpUtility.HtmlDecode(strContractPricingTypeList);

                //Note : Set the new contract pricing types to the entity
                objSettings.ContractPricingType = strContractPricingTypeList;
                // The entity-level stamps record who made this edit, separately from CreatedBy
                // inside the entry.
                objSettings.ModifiedBy = userName;
                objSettings.Modified = DateTime.UtcNow;

                //Note : Call UpdateSettings() method to update the contract pricing types
                UpdateSettings(accountID, objSettings);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                //Note : Call ErrorLog method
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateContractPricingType", accountID, LogPriority.Low.ToString(), ModuleType.Object_Manager.ToString(), LogType.Azure.ToString(), oldContractPricingType, newContractPricingType, userName);
            }
        }

        /// <summary>
        /// For Deleting the Contract Pricing Type
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="contractPricingType"></param>
        /// <param name="userName"></param>
        public void DeleteContractPricingType(string accountID, string contractPricingType, string userName)
        {
            // Captures CreatedBy and Modified so the full entry text can be rebuilt for removal.
            string strCreated = "";
            string strUserName = "";
            SettingsEntity objSettings = null;
            try
            {
                //For Calling the TableStorage Method
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                //Note : Get particular account settings
                objSettings = GetSettings(accountID);

                string strContractPricingTypeList = Convert.ToString(objSettings.ContractPricingType);


                XDocument xDoc = new XDocument();
                strContractPricingTypeList = HttpUtility.HtmlEncode(strContractPricingTypeList);
                strContractPricingTypeList = strContractPricingTypeList.Replace("&lt;", "<").Replace("&gt;", ">");
                xDoc = XDocument.Parse(strContractPricingTypeList);
                // Matches on the trimmed, lower-cased name; with duplicates, the loop below keeps
                // the last entry's values.
                var cntValue = xDoc.Descendants("ContractPricingTypes").Where(x => x.Element("ContractPricingType").Value.Trim().ToLower() == contractPricingType.Trim().ToLower());
                foreach (var el in cntValue)
                {
                    strUserName = el.Element("CreatedBy").Value;
                    strCreated = el.Element("Modified").Value;
                }
                // Removes only an exact copy of the layout AddContractPricingType writes. If
                // nothing matches, the list is saved unchanged.
                strContractPricingTypeList = strContractPricingTypeList.Replace("<ContractPricingTypes><ContractPricingType>" + HttpUtility.HtmlEncode(contractPricingType) +
                "</ContractPricingType><CreatedBy>" + strUserName + "</CreatedBy><Modified>" + strCreated + "</Modified></ContractPricingTypes>", "");

                // Decoding restores raw values before the entity is saved.
                strContractPricingTypeList = HttpUtility.HtmlDecode(strContractPricingTypeList);

                //Note : Set the new contract pricing types to the entity
                objSettings.ContractPricingType = strContractPricingTypeList;
                objSettings.ModifiedBy = userName;
                objSettings.Modified = DateTime.UtcNow;

                //Note : Call UpdateSettings() method to update the contract pricing types
                UpdateSettings(accountID, objSettings);
            }
            catch (Exception ex)
            {
                // Logged under Object_Manager and swallowed; the list is not saved.
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                //Note : Call Errorlog method
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteContractPricingType", accountID, LogPriority.Low.ToString(), ModuleType.Object_Manager.ToString(), LogType.Azure.ToString(), contractPricingType, userName);
            }
        }

        /// <summary>
        /// For Checking the Contract Pricing Type is Exist or not
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="oldContractPricingType"></param>
        /// <param name="newContractPricingType"></param>
        /// <returns></returns>
        public bool CheckContractPricingTypeExist(string accountID, string oldContractPricingType, string newContractPricingType)
        {
            // Returns true when newContractPricingType, trimmed and lower-cased, matches any
            // stored pricing type.
            SettingsEntity objSettings = null;
            bool blnContractPricingTypeExist = false;

            try
            {
                //For Calling the TableStorage Method
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                //Note : Get particular account settings
                objSettings = GetSettings(accountID);

                string strContractPricingTypeList = Convert.ToString(objSettings.ContractPricingType);
                // The exact, case-sensitive shortcut means old Monthly Fee with new monthly fee
                // still runs the lookup, which finds the stored entry and returns true.
                if (oldContractPricingType != newContractPricingType)
                {
                    XDocument xDoc = new XDocument();
                    strContractPricingTypeList = HttpUtility.HtmlEncode(strContractPricingTypeList);
                    strContractPricingTypeList = strContractPricingTypeList.Replace("&lt;", "<").Replace("&gt;", ">");
                    xDoc = XDocument.Parse(strContractPricingTypeList);
                    var cntValue = xDoc.Descendants("ContractPricingTypes").Where(x => x.Element("ContractPricingType").Value.Trim().ToLower() == newContractPricingType.Trim().ToLower());
                    if (cntValue.Count() > 0)
                    {
                        blnContractPricingTypeExist = true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                //Note : Call LogError method
                objErrorLog.LogError(ex, "LookupValuesManager : CheckContractPricingTypeExist", accountID, LogPriority.Low.ToString(), ModuleType.Object_Manager.ToString(), LogType.Azure.ToString(), oldContractPricingType, newContractPricingType);
            }
            // False is also the result after any exception, including an empty or unparsable list.
            return blnContractPricingTypeExist;
        }
        /// <summary>
        /// To Get Billing Frequency
        /// </summary>
        /// <param name="accountID"></param>
        /// <returns></returns>
        public List<LookupType> GetBillingFrequency(string accountID)
        {
            // Builds the billing frequency list the same way as GetContractPricingTypes, reading
            // BillingFrequencys entries under the root.
            SettingsEntity objSettings = null;
            List<LookupType> lstBillingFrequency = null;
            try
            {
                //Note : Call TableStorageHandler
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                objSettings = GetSettings(accountID); //For Getting settings against account ID

                string strBillingFrequency = Convert.ToString(objSettings.BillingFrequency);
                if (!string.IsNullOrEmpty(strBillingFrequency))
                {
                    // Escapes raw ampersands that AddBillingFrequency stores unescaped.
                    strBillingFrequency = strBillingFrequency.Replace("&", "&amp;");

                    XDocument xDoc = XDocument.Parse(strBillingFrequency);
                    if (xDoc.Root != null)
                    {
                        // The element names BillingFrequencys and BillingFrequency must match what
                        // AddBillingFrequency writes, or no entries are found.
                        lstBillingFrequency = OrderByHelper.OrderBy<LookupType>((from r in xDoc.Root.Elements("BillingFrequencys")
                                               select new LookupType()
                                           {
                                               // As with pricing types, a missing or malformed
                                               // Modified in any entry throws, and the whole call
                                               // returns null.
                                               TypeName = (string)r.Element("BillingFrequency"),
                                               CreatedBy = (string)r.Element("CreatedBy"),
                                               Modified = (DateTime)r.Element("Modified")
                                           }), "TypeName").ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                //Note : Call ErrorLog method
                objErrorLog.LogError(ex, "LookupValuesManager : GetBillingFrequency", accountID, LogPriority.Low.ToString(), ModuleType.Finance.ToString(), LogType.Azure.ToString());
            }

            // Null when the stored string is empty or anything failed.
            return lstBillingFrequency;
        }

        /// <summary>
        /// To Add Billing Frequency
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="billingFrequency"></param>
        /// <param name="userName"></param>
        public void AddBillingFrequency(string accountID, string billingFrequency, string userName)
        {
            // Appends an entry with CreatedBy and Modified in the same order the Update method
            // rebuilds to find it.
            SettingsEntity objSettings = null;
            try
            {
                //Note : Call TableStorageHandler
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                //Note : Get particular account settings
                objSettings = GetSettings(accountID);

                string strBillingFrequency = Convert.ToString(objSettings.BillingFrequency);

                //Note : Update the existing entity 
                if (!string.IsNullOrEmpty(strBillingFrequency))
                {
                    // Splices the entry in front of </Setting>; a string without that tag is saved
                    // unchanged.
                    strBillingFrequency = strBillingFrequency.Replace("</Setting>", "<BillingFrequencys><BillingFrequency>" + billingFrequency +
                        "</BillingFrequency><CreatedBy>" + userName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></BillingFrequencys></Setting>");
                }
                else
                {
                    // Starts a new Setting root when the account has no billing frequencies yet.
                    strBillingFrequency = "<Setting><BillingFrequencys><BillingFrequency>" + billingFrequency +
                       "</BillingFrequency><CreatedBy>" + userName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></BillingFrequencys></Setting>";
                }

                //Note : Set the new billing frequencies to the entity
                objSettings.BillingFrequency = strBillingFrequency;
                objSettings.ModifiedBy = userName;
                objSettings.Modified = DateTime.UtcNow;

                //Note : Call UpdateSettings() method to update the billing frequencies
                UpdateSettings(accountID, objSettings);
            }
            catch (Exception ex)
            {
                // Logged under the Finance module and swallowed.
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                //Note : Call ErrorLog Method
                objErrorLog.LogError(ex, "LookupValuesManager : AddBillingFrequency", accountID, LogPriority.Low.ToString(), ModuleType.Finance.ToString(), LogType.Azure.ToString(), billingFrequency, userName);
            }
        }

        /// <summary>
        /// For Updating the Billing Frequency
        /// </summary>
        /// <param name="accountID"></param>
        /// <param name="oldBillingFrequency"></param>
        /// <param name="newBillingFrequency"></param>
        /// <param name="userName"></param>
        public void UpdateBillingFrequency(string accountID, string oldBillingFrequency, string newBillingFrequency, string userName)
        {
            // Holds the matched entry's CreatedBy and Modified text, so the replacement pattern
            // can reproduce the whole stored entry.
            string strCreated = "";
            string strUserName = "";
            SettingsEntity objSettings = null;
            try
            {
                //Note : Call TableStorageHandler
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                //Note : Get particular account settings
                objSettings = GetSettings(accountID);

                string strBillingFrequencyList = Convert.ToString(objSettings.BillingFrequency);

                XDocument xDoc = new XDocument();
                // Keeps tags literal but values encoded, so the parse accepts ampersands and the
                // encoded name in the pattern matches.
                strBillingFrequencyList = HttpUtility.HtmlEncode(strBillingFrequencyList);
                strBillingFrequencyList = strBillingFrequencyList.Replace("&lt;", "<").Replace("&gt;", ">");
                xDoc = XDocument.Parse(strBillingFrequencyList);
                // Matches on the trimmed, lower-cased name. An entry missing an expected child
                // throws inside the loop and is logged.
                var cntValue = xDoc.Descendants("BillingFrequencys").Where(x => x.Element("BillingFrequency").Value.Trim().ToLower() == oldBillingFrequency.Trim().ToLower());
                foreach (var el in cntValue)
                {
                    // The last matching entry wins. With no match, the values stay empty and the
                    // replacement below has no effect.
                    strUserName = el.Element("CreatedBy").Value;
                    strCreated = el.Element("Modified").Value;
                }
                // Swaps in the new name, keeps CreatedBy and refreshes Modified to the current UTC
                // time. The old name must match the stored case exactly for the replacement to
                // take effect.
                strBillingFrequencyList = strBillingFrequencyList.Replace("<BillingFrequencys><BillingFrequency>" + HttpUtility.HtmlEncode(oldBillingFrequency) +
                "</BillingFrequency><CreatedBy>" + strUserName + "</CreatedBy><Modified>" + strCreated + "</Modified></BillingFrequencys>",
                 "<BillingFrequencys><BillingFrequency>" + HttpUtility.HtmlEncode(newBillingFrequency) +
                 "</BillingFrequency><CreatedBy>" + strUserName + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></BillingFrequencys>");

                // Decoding restores raw values before saving.
                strBillingFrequencyList = HttpUtility.HtmlDecode(strBillingFrequencyList);

                //Note : Set the new billing frequencies to the entity
                objSettings.BillingFrequency = strBillingFrequencyList;
                // The entity-level stamps record this edit's user and time.
                objSettings.ModifiedBy = userName;
                objSettings.Modified = DateTime.UtcNow;

                //Note : Call UpdateSettings() method to update the billing frequencies
                UpdateSettings(accountID, objSettings);
            }
            catch (Exception ex)
            {
                // Logged under Finance and swallowed; the stored list stays as it was.
                if (objErrorLog == null)
                    objErrorLog = new eContracts365ErrorLog();

                //Note : Call ErrorLog method
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateBillingFrequency", accountID, LogPriority.Low.ToString(), ModuleType.Finance.ToString(), LogType.Azure.ToString(), oldBillingFrequency, newBillingFrequency, userName);
            }
        }
    }
}
