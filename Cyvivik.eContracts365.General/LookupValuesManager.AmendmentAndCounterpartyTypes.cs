/*
 * Keeps per-account lookup lists of unit, amendment, counterparty and document types as XML text
 * inside the account's settings entity. Every method loads the settings through GetSettings and
 * works on one XML string property. Write methods stamp ModifiedBy and Modified on the entity
 * before passing it to UpdateSettings. Add methods splice a new entry into the text before the
 * closing Setting tag. Rename and delete methods parse the text only to read the matched entry's
 * CreatedBy and Modified values, then rebuild that entry's exact serialized text and replace or
 * remove it by string replacement. Each method catches every exception, logs it with the method
 * name, account and inputs, and returns its default result instead of throwing.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using System.Web;
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.UtilityManager;

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        /// <summary>
        /// Encodes the angle brackets of a lookup value so that it stays text inside the stored XML
        /// </summary>
        private static string EscapeLookupText(string value)
        {
            // A null value stays null. Only angle brackets are encoded, so "A<B" becomes "A&lt;B",
            // while an ampersand is written raw and left for the readers' escaping step to handle.
            return value == null ? null : value.Replace("<", "&lt;").Replace(">", "&gt;");
        }

        #region Unit Type Functions
        /// <summary>
        /// Delete Unit Type from Lookup Values
        /// </summary>
        /// <param name="accountID">accountID</param>
        /// <param name="unitType">unitType</param>
        /// <param name="userName">String</param>
        
        public void DeleteUnitType(string accountID, string unitType, string userName)
        {
            // These are filled from the matched entry below. If nothing matches they stay empty,
            // the rebuilt key normally does not occur in the text, and the list is saved with only
            // ModifiedBy and Modified changed.
            var unitCreatedBy = "";
            var unitModified = "";
            SettingsEntity objSettingsEntity = null;
            try
            {
                // The storage handler field is created here when this instance has none yet. The
                // same guard opens every method in this file.
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                objSettingsEntity = GetSettings(accountID);

                // Each entry in this text is a UnitTypes element that holds UnitType, CreatedBy
                // and Modified children.
                var strLookupValues = Convert.ToString(objSettingsEntity.UnitTypes);

                var xmlDoc = new XDocument();
                // HtmlEncode escapes ampersands and quotes as well as angle brackets. The next
                // line restores only the brackets, so tags become markup again while raw
                // ampersands become parseable. For example, <UnitType>R&D</UnitType> becomes
                // <UnitType>R&amp;D</UnitType>, which parses to R&D. A stored "&lt;" becomes
                // "&amp;lt;", which parses as the literal text "&lt;".
                strLookupValues = HttpUtility.HtmlEncode(strLookupValues);
                strLookupValues = strLookupValues.Replace("&lt;", "<").Replace("&gt;", ">");

                // The parsed document is used only to read values. The deletion itself is applied
                // to the encoded string, not to this document.
                xmlDoc = XDocument.Parse(strLookupValues);

                // Matching ignores case and surrounding spaces. An entry without a UnitType child
                // makes Value throw, which goes to the catch block before anything is saved.
                var elements =
                    from e in
                        xmlDoc.Descendants("UnitTypes")
                    where e.Element("UnitType").Value.Trim().ToLower() == unitType.Trim().ToLower()
                    select e;

                // If several entries match, the CreatedBy and Modified of the last one are kept.
                foreach (XElement e in elements)
                {
                    unitCreatedBy = e.Element("CreatedBy").Value;
                    unitModified = e.Element("Modified").Value;
                }

                // The removal key is built from unitType as passed and HTML-encoded to match the
                // working text. The entry is therefore removed only when its stored name equals
                // that text exactly. A case or spacing difference that the query above tolerates
                // leaves the key unmatched. Every occurrence of the key is removed.
                strLookupValues =
                    strLookupValues.Replace(
                        "<UnitTypes>" + "<UnitType>" + HttpUtility.HtmlEncode(unitType) + "</UnitType>" + "<CreatedBy>" +
                        unitCreatedBy + "</CreatedBy>" + "<Modified>" + unitModified + "</Modified>" + "</UnitTypes>", "");

                // Decoding reverses the earlier encoding, turning "&amp;" back into "&" and
                // "&amp;lt;" back into "&lt;", so the remaining entries keep the form they were
                // stored in.
                strLookupValues = HttpUtility.HtmlDecode(strLookupValues);

                //Update UnitType in Settings entity
                objSettingsEntity.UnitTypes = strLookupValues;
                // ModifiedBy and Modified stamp the settings row as a whole, separately from each
                // entry's own CreatedBy and Modified. The time is in UTC.
                objSettingsEntity.ModifiedBy = userName;
                objSettingsEntity.Modified = DateTime.UtcNow;

                //Set settings


                UpdateSettings(accountID, objSettingsEntity);
            }
            catch (Exception ex)
            {
                // The error logger is created lazily the same way. After logging, the method
                // returns normally, so a failed delete looks the same to the caller as a
                // successful one.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                // The final array carries the call's inputs into the log entry next to the method
                // name and account.
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteUnitType",
                                     accountID,
                                     LogPriority.Normal.ToString(),
                                     ModuleType.Locations.ToString(),
                                     LogType.NonPagedError.ToString(),
                                     new[] { unitType, userName });
            }
        }

        /// <summary>
        /// checks whether the unit type exist or not
        /// </summary>
        /// <param name="accountID">accountID</param>
        /// <param name="oldUnitType">oldUnitType</param>
        /// <param name="newUnitType">newUnitType</param>
        /// <returns>bool</returns>
        
        public bool CheckUnitTypeExist(string accountID, string oldUnitType, string newUnitType)
        {
            SettingsEntity objSettingsEntity = null;
            // The method returns false when the two names are equal, when no entry matches, and
            // when anything throws, including a failed parse.
            var _bExist = false;
            var strLookupValues = "";
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                // The settings are read even when the names are equal and no search follows.
                objSettingsEntity = GetSettings(accountID);

                // get the data for the unit type from the Settings

                strLookupValues = Convert.ToString(objSettingsEntity.UnitTypes);


                // if the new unit type and the old unit type is different then compare it and check whether it aleady exists or not
                if (oldUnitType != newUnitType)
                {
                    // The guard compares old and new ordinally and with case, but the search
                    // ignores case. For example, renaming "Lease" to "lease" passes the guard, the
                    // search finds the existing "Lease" entry itself, and the method returns true.
                    var xmlDoc = new XDocument();
                    // This is the same encoding step as in DeleteUnitType, so raw ampersands in
                    // stored names still parse.
                    strLookupValues = HttpUtility.HtmlEncode(strLookupValues);
                    strLookupValues = strLookupValues.Replace("&lt;", "<").Replace("&gt;", ">");

                    xmlDoc = XDocument.Parse(strLookupValues);

                    var elements =
                        from e in
                            xmlDoc.Descendants("UnitTypes")
                        where e.Element("UnitType").Value.Trim().ToLower() == newUnitType.Trim().ToLower()
                        select e;

                    // Any number of matches counts as existing.
                    if (elements.Count() > 0)
                    {
                        _bExist = true;
                    }
                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : CheckUnitTypeExist",
                                     accountID,
                                     LogPriority.Normal.ToString(),
                                     ModuleType.Locations.ToString(),
                                     LogType.NonPagedError.ToString(),
                                     new[] { oldUnitType, newUnitType });
            }
            return _bExist;
        }
        #endregion

        #region Amendment Types
        /// <summary>
        /// Gets the amendment types from settings table
        /// </summary>
        /// <param name="accountID">accountID</param>
        /// <returns>list of items</returns>
        public List<LookupType> GetAmendmentTypes(string accountID)
        {
            SettingsEntity objSettingsEntity = null;
            // The result stays null when the stored text is empty or when reading fails, so
            // callers get null rather than an empty list in both cases.
            List<LookupType> AmendmentTypes = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                //Get settings
                objSettingsEntity = GetSettings(accountID);

                var strAmendmentTypes = Convert.ToString(objSettingsEntity.AmendmentTypes);

                if (!string.IsNullOrEmpty(strAmendmentTypes))
                {
                    // Each "&" is escaped so that stray ampersands parse. Existing entities such
                    // as "&amp;" become "&amp;amp;" and are read back literally rather than
                    // decoded.
                    strAmendmentTypes = strAmendmentTypes.Replace("&", "&amp;");
                    var xmlDoc = XDocument.Parse(strAmendmentTypes);

                    // Entries are read only as direct children of the root. A missing
                    // AmendmentType or CreatedBy child gives null, but the DateTime cast throws on
                    // a missing or malformed Modified. In that case the whole list stays null. The
                    // list is then ordered by the TypeName key.
                    if (xmlDoc.Root != null)
                        AmendmentTypes = xmlDoc.Root.Elements("AmendmentTypes").Select(r => new LookupType
                        {
                            TypeName = (string)r.Element("AmendmentType"),
                            CreatedBy = (string)r.Element("CreatedBy"),
                            Modified = (DateTime)r.Element("Modified")
                        }).OrderBy("TypeName").ToList();
                }
            }

            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : GetAmendmentTypes",
                                     accountID,
                                     LogPriority.Normal.ToString(),
                                     ModuleType.Amendments.ToString(),
                                     LogType.NonPagedError.ToString());
            }
            return AmendmentTypes;
        }
        /// <summary>
        /// Add Amendment Type
        /// </summary>
        /// <param name="accountID">accountID</param>
        /// <param name="amendmentType">amendmentType</param>
        /// <param name="userName">userName</param>
        public void AddAmendmentType(string accountID, string amendmentType, string userName)
        {
            SettingsEntity objSettingsEntity = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                //Get settings
                objSettingsEntity = GetSettings(accountID);

                var strAmendmentTypes = Convert.ToString(objSettingsEntity.AmendmentTypes);
                // The name and user are angle-escaped before being spliced in, so "A<B" is written
                // as "A&lt;B". Ampersands stay raw.
                var amendmentTypeText = EscapeLookupText(amendmentType);
                var userNameText = EscapeLookupText(userName);

                // With existing text, the new entry is inserted just before the closing Setting
                // tag and becomes the last child of the root. If the text has no "</Setting>",
                // nothing changes and the list is saved as it was. With empty text, a new Setting
                // root is created that holds only this entry.
                if (!string.IsNullOrEmpty(strAmendmentTypes))
                {
                    // The "o" round-trip format writes an ISO 8601 time that the DateTime cast in
                    // GetAmendmentTypes parses back.
                    strAmendmentTypes = strAmendmentTypes.Replace("</Setting>", "<AmendmentTypes>" + "<AmendmentType>" + amendmentTypeText +
                                "</AmendmentType>" + "<CreatedBy>" + userNameText + "</CreatedBy>" + "<Modified>" + DateTime.UtcNow.ToString("o") +
                                "</Modified>" + "</AmendmentTypes>" + "</Setting>");
                }


                else
                    strAmendmentTypes = "<Setting>" + "<AmendmentTypes>" + "<AmendmentType>" + amendmentTypeText +
                                "</AmendmentType>" + "<CreatedBy>" + userNameText + "</CreatedBy>" + "<Modified>" + DateTime.UtcNow.ToString("o") +
                                "</Modified>" + "</AmendmentTypes>" + "</Setting>";

                //Update AmendmentType in Settings entity
                objSettingsEntity.AmendmentTypes = strAmendmentTypes;
                // ModifiedBy takes the user name as given, not the escaped copy written into the
                // entry.
                objSettingsEntity.ModifiedBy = userName;
                objSettingsEntity.Modified = DateTime.UtcNow;

                //Add settings
                UpdateSettings(accountID, objSettingsEntity);

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : AddAmendmentType",
                                     accountID,
                                     LogPriority.Normal.ToString(),
                                     ModuleType.Amendments.ToString(),
                                     LogType.NonPagedError.ToString(),
                                     new[] { amendmentType, userName });
            }
        }

        /// <summary>
        /// Update Amendment Type
        /// </summary>
        /// <param name="accountID">accountID</param>
        /// <param name="oldAmendmentType">oldAmendmentType</param>
        /// <param name="newAmendmentType">newAmendmentType</param>
        /// <param name="userName">userName</param>
        public void UpdateAmendmentType(string accountID, string oldAmendmentType, string newAmendmentType, string userName)
        {
            // These are captured from the matched old entry so that the rebuilt key below equals
            // its serialized text. They stay empty when nothing matches.
            var amendmenttCreatedBy = "";
            var amendmentModified = "";
            SettingsEntity objSettingsEntity = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                objSettingsEntity = GetSettings(accountID);

                var strAmendmentTypes = Convert.ToString(objSettingsEntity.AmendmentTypes);

                var xmlDoc = new XDocument();
                // This step escapes ampersands and quotes while keeping tags as markup, the same
                // as in DeleteUnitType.
                strAmendmentTypes = HttpUtility.HtmlEncode(strAmendmentTypes);
                strAmendmentTypes = strAmendmentTypes.Replace("&lt;", "<").Replace("&gt;", ">");

                xmlDoc = XDocument.Parse(strAmendmentTypes);

                // The query finds the old entry ignoring case and spaces. The replacement key,
                // however, needs the name exactly as read back. A name stored as "A&lt;B" is
                // returned by GetAmendmentTypes as "A&lt;B", and its HtmlEncode, "A&amp;lt;B",
                // matches the working text.
                var elements =
                    from e in
                        xmlDoc.Descendants("AmendmentTypes")
                    where e.Element("AmendmentType").Value.Trim().ToLower() == oldAmendmentType.Trim().ToLower()
                    select e;

                // If several entries match, the last one supplies CreatedBy and Modified.
                foreach (XElement e in elements)
                {
                    amendmenttCreatedBy = e.Element("CreatedBy").Value;
                    amendmentModified = e.Element("Modified").Value;
                }

                // Renaming rebuilds the old entry's text to find it and writes a new one in its
                // place, keeping CreatedBy and giving a new Modified time. The new name is
                // angle-escaped and then HTML-encoded so it matches the encoded working text. For
                // example, "A<B" becomes "A&lt;B" and then "A&amp;lt;B", and after the decode
                // below it is stored as "A&lt;B".
                strAmendmentTypes =
                    strAmendmentTypes.Replace(
                        "<AmendmentTypes>" + "<AmendmentType>" + HttpUtility.HtmlEncode(oldAmendmentType) + "</AmendmentType>" + "<CreatedBy>" +
                        amendmenttCreatedBy + "</CreatedBy>" + "<Modified>" + amendmentModified + "</Modified>" + "</AmendmentTypes>", "<AmendmentTypes>" + "<AmendmentType>" + HttpUtility.HtmlEncode(EscapeLookupText(newAmendmentType)) +
                                                                                                                                               "</AmendmentType>" + "<CreatedBy>" + amendmenttCreatedBy + "</CreatedBy>" + "<Modified>" + DateTime.UtcNow.ToString("o") +
                                                                                                                                               "</Modified>" + "</AmendmentTypes>");

                // Decoding undoes the working encoding for the whole list, including the new
                // entry, so its "A&amp;lt;B" is stored as "A&lt;B".
                strAmendmentTypes = HttpUtility.HtmlDecode(strAmendmentTypes);

                //Update AmendmentType in Settings entity
                objSettingsEntity.AmendmentTypes = strAmendmentTypes;
                // The entity-level stamp is set whether or not the replacement found the old
                // entry.
                objSettingsEntity.ModifiedBy = userName;
                objSettingsEntity.Modified = DateTime.UtcNow;

                //Set settings
                UpdateSettings(accountID, objSettingsEntity);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : UpdateAmendmentType",
                                     accountID,
                                     LogPriority.Normal.ToString(),
                                     ModuleType.Amendments.ToString(),
                                     LogType.NonPagedError.ToString(),
                                     new[] { oldAmendmentType, newAmendmentType, userName });
            }
        }

        /// <summary>
        /// Delete Amendment Type
        /// </summary>
        /// <param name="accountID">accountID</param>
        /// <param name="amendmentType">amendmentType</param>
        /// <param name="userName">userName</param>
        public void DeleteAmendmentType(string accountID, string amendmentType, string userName)
        {
            // These are filled from the entry being deleted and stay empty when no entry matches
            // its name.
            var amendmenttCreatedBy = "";
            var amendmentModified = "";
            SettingsEntity objSettingsEntity = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                objSettingsEntity = GetSettings(accountID);

                var strAmendmentTypes = Convert.ToString(objSettingsEntity.AmendmentTypes);

                var xmlDoc = new XDocument();
                // This step escapes ampersands and quotes while keeping tags as markup, so raw
                // ampersands in stored names parse.
                strAmendmentTypes = HttpUtility.HtmlEncode(strAmendmentTypes);
                strAmendmentTypes = strAmendmentTypes.Replace("&lt;", "<").Replace("&gt;", ">");

                xmlDoc = XDocument.Parse(strAmendmentTypes);

                // The search ignores case and spaces, but removal below still needs amendmentType
                // to equal the stored name exactly.
                var elements =
                    from e in
                        xmlDoc.Descendants("AmendmentTypes")
                    where e.Element("AmendmentType").Value.Trim().ToLower() == amendmentType.Trim().ToLower()
                    select e;

                foreach (XElement e in elements)
                {
                    amendmenttCreatedBy = e.Element("CreatedBy").Value;
                    amendmentModified = e.Element("Modified").Value;
                }

                // Replacing the rebuilt entry with an empty string removes it and leaves the root
                // and the other entries exactly as written.
                strAmendmentTypes =
                    strAmendmentTypes.Replace(
                        "<AmendmentTypes>" + "<AmendmentType>" + HttpUtility.HtmlEncode(amendmentType) + "</AmendmentType>" + "<CreatedBy>" +
                        amendmenttCreatedBy + "</CreatedBy>" + "<Modified>" + amendmentModified + "</Modified>" + "</AmendmentTypes>", "");

                // Decoding restores the stored form of the remaining entries before the text is
                // saved back.
                strAmendmentTypes = HttpUtility.HtmlDecode(strAmendmentTypes);

                //Update AmendmentType in Settings entity
                objSettingsEntity.AmendmentTypes = strAmendmentTypes;
                objSettingsEntity.ModifiedBy = userName;
                objSettingsEntity.Modified = DateTime.UtcNow;

                //Set settings
                UpdateSettings(accountID, objSettingsEntity);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : DeleteAmendmentType",
                                     accountID,
                                     LogPriority.Normal.ToString(),
                                     ModuleType.Amendments.ToString(),
                                     LogType.NonPagedError.ToString(),
                                     new[] { amendmentType, userName });
            }
        }

        /// <summary>
        /// check Amendment Type exist
        /// </summary>
        /// <param name="accountID">accountID</param>
        /// <param name="oldAmendmentType">oldAmendmentType</param>
        /// <param name="newAmendmentType">newAmendmentType</param>
        /// <returns>bool</returns>
        public bool CheckAmendmentTypeExist(string accountID, string oldAmendmentType, string newAmendmentType)
        {
            SettingsEntity objSettingsEntity = null;
            var strAmendmentTypes = "";
            // The method returns false when the names are equal, when no entry matches, and when
            // anything throws.
            var _bExist = false;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                //Get settings
                objSettingsEntity = GetSettings(accountID);

                strAmendmentTypes = Convert.ToString(objSettingsEntity.AmendmentTypes);

                //If amendment type is changed
                if (oldAmendmentType != newAmendmentType)
                {
                    // The guard above is ordinal and case-sensitive, while this search ignores
                    // case and spaces. For example, renaming "Renewal" to "renewal " finds
                    // "Renewal" and returns true.
                    XDocument xmlDoc = new XDocument();
                    strAmendmentTypes = HttpUtility.HtmlEncode(strAmendmentTypes);
                    strAmendmentTypes = strAmendmentTypes.Replace("&lt;", "<").Replace("&gt;", ">");

                    xmlDoc = XDocument.Parse(strAmendmentTypes);

                    var elements = from e in xmlDoc.Descendants("AmendmentTypes")
                                   where e.Element("AmendmentType").Value.Trim().ToLower() == newAmendmentType.Trim().ToLower()
                                   select e;

                    // Any number of matches, including the entry being renamed, counts as
                    // existing.
                    if (elements.Count() > 0)
                    {
                        _bExist = true;
                    }
                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : CheckAmendmentTypeExist",
                                     accountID,
                                     LogPriority.Normal.ToString(),
                                     ModuleType.Amendments.ToString(),
                                     LogType.NonPagedError.ToString(),
                                     new[] { oldAmendmentType, newAmendmentType });
            }
            return _bExist;
        }
        #endregion

        #region CounterParty Types
        /// <summary>
        /// Gets the counterparty types from settings table
        /// </summary>
        /// <param name="accountID">accountID</param>
        /// <returns>list of items</returns>
        public List<LookupType> GetCounterpartyTypes(string accountID)
        {
            SettingsEntity objSettingsEntity = null;
            // The result stays null when the stored text is empty or when reading fails.
            List<LookupType> CounterPartyTypes = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                //Get settings
                objSettingsEntity = GetSettings(accountID);

                var strCounterpartyTypes = Convert.ToString(objSettingsEntity.CounterpartyTypes);

                if (!string.IsNullOrEmpty(strCounterpartyTypes))
                {
                    // As with amendment types, each ampersand is escaped before parsing, so stored
                    // entities are read back literally.
                    strCounterpartyTypes = strCounterpartyTypes.Replace("&", "&amp;");
                    var xmlDoc = XDocument.Parse(strCounterpartyTypes);

                    // Only entries that have a CreatedBy child are listed. Others are skipped
                    // rather than yielding a type with a null creator. Modified must still be
                    // present and parseable, or the cast throws and the result stays null.
                    if (xmlDoc.Root != null)
                        CounterPartyTypes = xmlDoc.Root.Elements("CounterpartyTypes").Where(r => r.Element("CreatedBy") != null).Select(r => new LookupType
                        {
                            TypeName = (string)r.Element("CounterpartyType"),
                            CreatedBy = (string)r.Element("CreatedBy"),
                            Modified = (DateTime)r.Element("Modified")
                        }).OrderBy("TypeName").ToList();
                }
            }

            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : GetCounterpartyTypes",
                                     accountID,
                                     LogPriority.Normal.ToString(),
                                     ModuleType.Counterparty.ToString(),
                                     LogType.NonPagedError.ToString());
            }
            return CounterPartyTypes;
        }

        /// <summary>
        /// Add Counterparty Type
        /// </summary>
        /// <param name="accountID">accountID</param>
        /// <param name="counterpartyType">counterpartyType</param>
        /// <param name="userName">userName</param>
        /// 
        public void AddCounterpartyType(string accountID, string counterpartyType, string userName)
        {
            SettingsEntity objSettingsEntity = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                //Get settings
                objSettingsEntity = GetSettings(accountID);

                var strCounterpartyTypes = Convert.ToString(objSettingsEntity.CounterpartyTypes);
                // The name and user are angle-escaped before being spliced in, and ampersands stay
                // raw. A null user gives a null copy, which concatenates as nothing, leaving an
                // empty CreatedBy.
                var counterpartyTypeText = EscapeLookupText(counterpartyType);
                var userNameText = EscapeLookupText(userName);

                // With existing text, the entry goes just before the closing Setting tag. Text
                // without that tag is saved unchanged. Empty text gets a new Setting root holding
                // only this entry.
                if (!string.IsNullOrEmpty(strCounterpartyTypes))
                {
                    strCounterpartyTypes = strCounterpartyTypes.Replace("</Setting>", "<CounterpartyTypes>" + "<CounterpartyType>" + counterpartyTypeText +
                                "</CounterpartyType>" + "<CreatedBy>" + userNameText + "</CreatedBy>" + "<Modified>" + DateTime.UtcNow.ToString("o") +
                                "</Modified>" + "</CounterpartyTypes>" + "</Setting>");
                }
                else
                    strCounterpartyTypes = "<Setting>" + "<CounterpartyTypes>" + "<CounterpartyType>" + counterpartyTypeText +
                               "</CounterpartyType>" + "<CreatedBy>" + userNameText + "</CreatedBy>" + "<Modified>" + DateTime.UtcNow.ToString("o") +
                               "</Modified>" + "</CounterpartyTypes>" + "</Setting>";

                //Update CounterpartyType in Settings entity
                objSettingsEntity.CounterpartyTypes = strCounterpartyTypes;
                // A null or empty user name is stored in ModifiedBy as an empty string, so the
                // entity never receives null here.
                if (string.IsNullOrEmpty(userName))
                {
                    objSettingsEntity.ModifiedBy = "";
                }
                else
                {
                    objSettingsEntity.ModifiedBy = userName;
                }
                
                objSettingsEntity.Modified = DateTime.UtcNow;

                //Add settings
                UpdateSettings(accountID, objSettingsEntity);


            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : AddCounterpartyType",
                                     accountID,
                                     LogPriority.Normal.ToString(),
                                     ModuleType.Counterparty.ToString(),
                                     LogType.NonPagedError.ToString(),
                                    new[] { counterpartyType, userName });
            }
        }

        
        /// <summary>
        /// Updates Counterparty Type in EContracts Settings
        /// </summary>
        /// <param name="accountID">accountID</param>
        /// <param name="oldCounterpartyType">oldCounterpartyType</param>
        /// <param name="newCounterpartyType">newCounterpartyType</param>
        /// <param name="userName">String</param>
        /// 

        public void UpdateCounterpartyType(string accountID, string oldCounterpartyType, string newCounterpartyType, string userName)
        {
            SettingsEntity objSettingsEntity = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                objSettingsEntity = GetSettings(accountID);

                // These are captured from the matched old entry so that the rebuilt key equals its
                // serialized text. They stay empty when nothing matches.
                var counterpartyCreatedBy = "";
                var counterpartyModified = "";

                var strCounterpartyTypes = Convert.ToString(objSettingsEntity.CounterpartyTypes);

                var xmlDoc = new XDocument();
                // This step escapes ampersands and quotes while keeping tags as markup, the same
                // as for amendment types.
                strCounterpartyTypes = HttpUtility.HtmlEncode(strCounterpartyTypes);
                strCounterpartyTypes = strCounterpartyTypes.Replace("&lt;", "<").Replace("&gt;", ">");

                xmlDoc = XDocument.Parse(strCounterpartyTypes);

                // The search ignores case and spaces. The replacement key still needs
                // oldCounterpartyType exactly as read back, for example "A&lt;B" for a name stored
                // from "A<B".
                var elements =
                    from e in
                        xmlDoc.Descendants("CounterpartyTypes")
                    where e.Element("CounterpartyType").Value.Trim().ToLower() == oldCounterpartyType.Trim().ToLower()
                    select e;

                // If several entries match, the last one supplies CreatedBy and Modified.
                foreach (XElement e in elements)
                {
                    counterpartyCreatedBy = e.Element("CreatedBy").Value;
                    counterpartyModified = e.Element("Modified").Value;
                }

                // The counterparty rename also matches by exact serialized text. CreatedBy is
                // carried over and Modified is reset to the current time in XML date form.
                strCounterpartyTypes =
                    strCounterpartyTypes.Replace(
                        "<CounterpartyTypes>" + "<CounterpartyType>" + HttpUtility.HtmlEncode(oldCounterpartyType) + "</CounterpartyType>" + "<CreatedBy>" +
                        counterpartyCreatedBy + "</CreatedBy>" + "<Modified>" + counterpartyModified + "</Modified>" + "</CounterpartyTypes>", "<CounterpartyTypes>" + "<CounterpartyType>" + HttpUtility.HtmlEncode(EscapeLookupText(newCounterpartyType)) +
                                                                                                                                               "</CounterpartyType>" + "<CreatedBy>" + counterpartyCreatedBy + "</CreatedBy>" + "<Modified>" + DateTime.UtcNow.ToString("o") +
                                                                                                                                               "</Modified>" + "</CounterpartyTypes>");

                // Decoding undoes the working encoding for the whole list, so the new name is
                // stored angle-escaped and the other entries keep their stored form.
                strCounterpartyTypes = HttpUtility.HtmlDecode(strCounterpartyTypes);

                //Update CounterpartyType in Settings entity
                objSettingsEntity.CounterpartyTypes = strCounterpartyTypes;
                // The entity stamp is set whether or not the old entry was found and replaced.
                objSettingsEntity.ModifiedBy = userName;
                objSettingsEntity.Modified = DateTime.UtcNow;

                //Set settings
                UpdateSettings(accountID, objSettingsEntity);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : UpdateCounterpartyType",
                                     accountID,
                                     LogPriority.Normal.ToString(),
                                     ModuleType.Counterparty.ToString(),
                                     LogType.NonPagedError.ToString(),
                                     new[] { oldCounterpartyType, newCounterpartyType, userName });
            }
        }

        /// <summary>
        /// Delete Counter Party Type
        /// </summary>
        /// <param name="accountID">accountID</param>
        /// <param name="counterpartyType">counterpartyType</param>
        /// <param name="userName">userName</param>
        public void DeleteCounterpartyType(string accountID, string counterpartyType, string userName)
        {
            SettingsEntity objSettingsEntity = null;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                // These are filled from the entry being deleted and stay empty when no entry
                // matches.
                var counterpartyCreatedBy = "";
                var counterpartyModified = "";

                objSettingsEntity = GetSettings(accountID);

                var strCounterpartyTypes = Convert.ToString(objSettingsEntity.CounterpartyTypes);

                var xmlDoc = new XDocument();
                // This step escapes ampersands and quotes while keeping tags as markup, so raw
                // ampersands in stored names parse.
                strCounterpartyTypes = HttpUtility.HtmlEncode(strCounterpartyTypes);
                strCounterpartyTypes = strCounterpartyTypes.Replace("&lt;", "<").Replace("&gt;", ">");

                xmlDoc = XDocument.Parse(strCounterpartyTypes);

                // The search ignores case and spaces, but removal below still needs
                // counterpartyType to equal the stored name exactly.
                var elements =
                    from e in
                        xmlDoc.Descendants("CounterpartyTypes")
                    where e.Element("CounterpartyType").Value.Trim().ToLower() == counterpartyType.Trim().ToLower()
                    select e;

                foreach (XElement e in elements)
                {
                    counterpartyCreatedBy = e.Element("CreatedBy").Value;
                    counterpartyModified = e.Element("Modified").Value;
                }

                // Replacing the rebuilt entry with an empty string removes it and leaves the other
                // entries as written.
                strCounterpartyTypes =
                    strCounterpartyTypes.Replace(
                        "<CounterpartyTypes>" + "<CounterpartyType>" + HttpUtility.HtmlEncode(counterpartyType) + "</CounterpartyType>" + "<CreatedBy>" +
                        counterpartyCreatedBy + "</CreatedBy>" + "<Modified>" + counterpartyModified + "</Modified>" + "</CounterpartyTypes>", "");

                // Decoding restores the stored form of the remaining entries before saving.
                strCounterpartyTypes = HttpUtility.HtmlDecode(strCounterpartyTypes);

                //Update counterpartyType in Settings entity
                objSettingsEntity.CounterpartyTypes = strCounterpartyTypes;
                objSettingsEntity.ModifiedBy = userName;
                objSettingsEntity.Modified = DateTime.UtcNow;


                // The settings are saved even when no entry was removed, which still updates
                // ModifiedBy and Modified.
                UpdateSettings(accountID, objSettingsEntity);
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }


                objErrorLog.LogError(ex, "LookupValuesManager : DeleteCounterpartyType",
                                     accountID,
                                     LogPriority.Normal.ToString(),
                                     ModuleType.Counterparty.ToString(),
                                     LogType.NonPagedError.ToString(),
                                     new[] { counterpartyType, userName });
            }
        }

        /// <summary>
        /// Checks whether the entered Counterparty Type is already existing
        /// </summary>
        /// <param name="accountID">accountID</param>
        /// <param name="oldCounterpartyType">oldCounterpartyType</param>
        /// <param name="newCounterpartyType">newCounterpartyType</param>
        /// <returns>bool</returns>
        public bool CheckCounterpartyTypeExist(string accountID, string oldCounterpartyType, string newCounterpartyType)
        {
            SettingsEntity objSettingsEntity = null;
            var strCounterpartyTypes = "";
            // The method returns false when the names are equal, when no entry matches, and when
            // anything throws.
            var _bExist = false;
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                //Get settings
                objSettingsEntity = GetSettings(accountID);

                strCounterpartyTypes = Convert.ToString(objSettingsEntity.CounterpartyTypes);

                //If counterparty type is changed
                if (oldCounterpartyType != newCounterpartyType)
                {
                    // The guard above is ordinal and case-sensitive, while this search ignores
                    // case and spaces. A change of case alone therefore finds the existing entry
                    // and returns true.
                    var xmlDoc = new XDocument();
                    strCounterpartyTypes = HttpUtility.HtmlEncode(strCounterpartyTypes);
                    strCounterpartyTypes = strCounterpartyTypes.Replace("&lt;", "<").Replace("&gt;", ">");

                    xmlDoc = XDocument.Parse(strCounterpartyTypes);

                    var elements =
                        from e in
                            xmlDoc.Descendants("CounterpartyTypes")
                        where e.Element("CounterpartyType").Value.Trim().ToLower() == newCounterpartyType.Trim().ToLower()
                        select e;

                    // Any number of matches counts as existing.
                    if (elements.Count() > 0)
                    {
                        _bExist = true;
                    }
                }

            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : CheckCounterpartyTypeExist",
                                     accountID,
                                     LogPriority.Normal.ToString(),
                                     ModuleType.Counterparty.ToString(),
                                     LogType.NonPagedError.ToString(),
                                     new[] { oldCounterpartyType, newCounterpartyType });
            }
            return _bExist;
        }
        #endregion

        #region Document Types
        /// <summary>
        /// Gets the document types from settings table
        /// </summary>
        /// <param name="accountID">accountID</param>
        /// <returns>list of items</returns>
        public List<LookupType> GetDocumentTypes(string accountID)
        {
            SettingsEntity objSettingsEntity = null;
            // Unlike the other getters, this one starts as an empty list. The list is replaced
            // only after ToList completes, so callers get an empty list rather than null when
            // there is no text or reading fails.
            var DocumentTypes = new List<LookupType>();
            try
            {
                if (objTableStorage == null)
                    objTableStorage = new TableStorageHandler();

                //Get settings
                objSettingsEntity = GetSettings(accountID);

                var strDocumentTypes = Convert.ToString(objSettingsEntity.DocumentTypes);

                if (!string.IsNullOrEmpty(strDocumentTypes))
                {
                    // As with the other getters, each ampersand is escaped before parsing, so
                    // stored entities are read back literally.
                    strDocumentTypes = strDocumentTypes.Replace("&", "&amp;");
                    var xmlDoc = XDocument.Parse(strDocumentTypes);

                    // Each DocumentTypes child is read tolerantly. A missing DocumentType or
                    // ContractArea gives an empty string, and a missing Created gives null. Only a
                    // Created value that is present but unparseable makes the read fail. CreatedBy
                    // and Modified are not read for document types.
                    if (xmlDoc.Root != null)
                        DocumentTypes = xmlDoc.Root.Elements("DocumentTypes").Select(r => new LookupType
                        {
                            TypeName = r.Element("DocumentType") != null ? (string)r.Element("DocumentType") : "",
                            ContractArea = r.Elements("ContractArea").Count() > 0 ? (r.Element("ContractArea") != null ? (string)r.Element("ContractArea") : "") : "",
                            Created = (r.Element("Created") != null ? (DateTime?)r.Element("Created") : null)

                        }).OrderBy("TypeName").ToList();
                }
            }

            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }

                objErrorLog.LogError(ex, "LookupValuesManager : GetDocumentTypes",
                                     accountID,
                                     LogPriority.Normal.ToString(),
                                     ModuleType.Documents.ToString(),
                                     LogType.NonPagedError.ToString());
            }
            return DocumentTypes;
        }

        #endregion
    }
}
