/*
 * Keeps per-account lists of named lookup values and unit types, each stored as an XML string on
 * the account's SettingsEntity, and edits them in place. Every public method loads the entity with
 * GetSettings and works on one XML field. Each write stamps ModifiedBy and Modified and then saves
 * the whole entity back with UpdateSettings. An edit first parses the XML to find the matching
 * entry and read its CreatedBy and Modified text. It then swaps or removes that entry's exact
 * fragment by string replacement. Every exception is logged through the shared error log and not
 * rethrown, so callers see at most a default return value.
 */
using Cyvivik.eContracts365.ErrorLogManager;
using Cyvivik.eContracts365.StorageHandler;
using Cyvivik.eContracts365.TableEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Web;
using Cyvivik.eContracts365.UtilityManager;

namespace Cyvivik.eContracts365.General
{
    public partial class LookupValuesManager
    {
        #region Public Methods (Lookup Value)
        /// <summary>
        /// Update Standard Lookup Value
        /// </summary>
        /// <param name="accountID">accountID</param>
        /// <param name="oldstandardlookupvalue">oldstandardlookupvalue</param>
        /// <param name="newstandardlookupvalue">newstandardlookupvalue</param>
        /// <param name="userName">userName</param>
        /// <param name="oLookupType">oLookupType</param>
        /// <since>21-March-2018</since>
        public void UpdateStandardLookupValue(String accountID, String oldstandardlookupvalue, String newstandardlookupvalue, string userName, string oLookupType)
        {
            // createdby and Modified are filled by the match loop below and stay empty when no
            // entry matches.
            string createdby = "";
            string Modified = "";
            SettingsEntity objSettings = null;
            try
            {
                // Creates the shared storage handler once, before GetSettings and UpdateSettings
                // run. Later calls on this instance reuse it.
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // If GetSettings gives back null, reading a field below throws. The catch then
                // logs the error and nothing is saved.
                objSettings = GetSettings(accountID);

                // oLookupType picks the field, container tag and value tag. Case labels match
                // case-sensitively, and any other name falls to default.
                switch (oLookupType)
                {
                    case "AreasofModification":
                        {
                            // Convert.ToString turns a null field into "". XDocument.Parse rejects
                            // that, so a list with no entries throws and is logged rather than
                            // updated.
                            string AreasofModification = Convert.ToString(objSettings.AreasofModification);
                            XDocument AreasofModificationXmlDoc = new XDocument();
                            // HtmlEncode escapes ampersands and quotes so text such as "R&D"
                            // parses as XML. Restoring &lt; and &gt; afterwards keeps the element
                            // tags. For example, "<X>R&D</X>" becomes "<X>R&amp;D</X>".
                            AreasofModification = HttpUtility.HtmlEncode(AreasofModification);
                            AreasofModification = AreasofModification.Replace("&lt;", "<").Replace("&gt;", ">");

                            // The parse only serves to find the entry. The edit itself is made on
                            // the encoded string, so the fragment built below must match that
                            // encoded form.
                            AreasofModificationXmlDoc = XDocument.Parse(AreasofModification);
                            // Compares trimmed, lower-cased text, so a stored " Net " matches
                            // "net". Each container must hold an AreasofModification child, or
                            // Value on the null element throws.
                            var AreasofModificationQuery = from x in AreasofModificationXmlDoc.Descendants("AreasofModifications")
                                                           where x.Element("AreasofModification").Value.Trim().ToLower() == oldstandardlookupvalue.Trim().ToLower()
                                                           select x;
                            // If several entries match, the last one's CreatedBy and Modified win.
                            // They are read from the parsed tree, so they are decoded text.
                            foreach (XElement Item in AreasofModificationQuery)
                            {
                                createdby = Item.Element("CreatedBy").Value;
                                Modified = Item.Element("Modified").Value;
                            }
                            // Replace is ordinal, so old must equal the stored name exactly, case
                            // and spacing included, for the fragment to be found, and every
                            // identical copy is swapped. HtmlEncode turns old "R&D" into
                            // "R&amp;D", which is how the encoded string holds it. The new name is
                            // escaped twice: "A<B" becomes "A&lt;B", then "A&amp;lt;B". The
                            // timestamp uses the round-trip "o" format.
                            AreasofModification = AreasofModification.Replace("<AreasofModifications><AreasofModification>" + HttpUtility.HtmlEncode(oldstandardlookupvalue) + "</AreasofModification><CreatedBy>" + createdby + "</CreatedBy><Modified>" + Modified +
                                "</Modified></AreasofModifications>", "<AreasofModifications><AreasofModification>" + HttpUtility.HtmlEncode(EscapeAngleBrackets(newstandardlookupvalue)) + "</AreasofModification><CreatedBy>" + createdby +
                                "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></AreasofModifications>");

                            // Decoding undoes the earlier HtmlEncode across the whole string.
                            // "R&amp;D" returns to "R&D" and "A&amp;lt;B" to "A&lt;B", so the new
                            // name keeps its escaped bracket.
                            AreasofModification = HttpUtility.HtmlDecode(AreasofModification);

                            // Only the in-memory entity changes here. Nothing is persisted until
                            // UpdateSettings runs after the switch.
                            objSettings.AreasofModification = AreasofModification;
                            break;
                        }
                    // Same steps on SendNoticesfor, whose entries are SendNotices containers
                    // holding a SendNotice value.
                    case "SendNoticesfor":
                        {
                            string SendNoticesfor = Convert.ToString(objSettings.SendNoticesfor);

                            XDocument SendNoticeforXmlDoc = new XDocument();
                            SendNoticesfor = HttpUtility.HtmlEncode(SendNoticesfor);
                            SendNoticesfor = SendNoticesfor.Replace("&lt;", "<").Replace("&gt;", ">");

                            SendNoticeforXmlDoc = XDocument.Parse(SendNoticesfor);
                            var SendNoticeforQuery = from x in SendNoticeforXmlDoc.Descendants("SendNotices")
                                                     where x.Element("SendNotice").Value.Trim().ToLower() == oldstandardlookupvalue.Trim().ToLower()
                                                     select x;
                            foreach (XElement Item in SendNoticeforQuery)
                            {
                                createdby = Item.Element("CreatedBy").Value;
                                Modified = Item.Element("Modified").Value;
                            }
                            // The fragment uses SendNotices and SendNotice tags, so it must match
                            // the tags the query above searched.
                            SendNoticesfor = SendNoticesfor.Replace("<SendNotices><SendNotice>" + HttpUtility.HtmlEncode(oldstandardlookupvalue) + "</SendNotice><CreatedBy>" + createdby + "</CreatedBy><Modified>" + Modified +
                                "</Modified></SendNotices>", "<SendNotices><SendNotice>" + HttpUtility.HtmlEncode(EscapeAngleBrackets(newstandardlookupvalue)) + "</SendNotice><CreatedBy>" + createdby +
                                "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></SendNotices>");

                            SendNoticesfor = HttpUtility.HtmlDecode(SendNoticesfor);

                            objSettings.SendNoticesfor = SendNoticesfor;
                            break;
                        }
                    // Same steps on ProcurementCategory, with ProcurementCategories containers
                    // holding a ProcurementCategory value.
                    case "ProcurementCategory":
                        {
                            string ProcurementCategory = Convert.ToString(objSettings.ProcurementCategory);
                            XDocument ProcurementCategoryXmlDoc = new XDocument();
                            ProcurementCategory = HttpUtility.HtmlEncode(ProcurementCategory);
                            ProcurementCategory = ProcurementCategory.Replace("&lt;", "<").Replace("&gt;", ">");

                            ProcurementCategoryXmlDoc = XDocument.Parse(ProcurementCategory);
                            var ProcurementCategoryQuery = from x in ProcurementCategoryXmlDoc.Descendants("ProcurementCategories")
                                                           where x.Element("ProcurementCategory").Value.Trim().ToLower() == oldstandardlookupvalue.Trim().ToLower()
                                                           select x;
                            foreach (XElement Item in ProcurementCategoryQuery)
                            {
                                createdby = Item.Element("CreatedBy").Value;
                                Modified = Item.Element("Modified").Value;
                            }
                            ProcurementCategory = ProcurementCategory.Replace("<ProcurementCategories><ProcurementCategory>" + HttpUtility.HtmlEncode(oldstandardlookupvalue) + "</ProcurementCategory><CreatedBy>" + createdby + "</CreatedBy><Modified>" + Modified +
                                "</Modified></ProcurementCategories>", "<ProcurementCategories><ProcurementCategory>" + HttpUtility.HtmlEncode(EscapeAngleBrackets(newstandardlookupvalue)) + "</ProcurementCategory><CreatedBy>" + createdby +
                                "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></ProcurementCategories>");
                            ProcurementCategory = HttpUtility.HtmlDecode(ProcurementCategory);
                            objSettings.ProcurementCategory = ProcurementCategory;
                            break;
                        }
                    // Same steps on RemediesorDamages, with Remedies containers holding a Remedy
                    // value.
                    case "RemediesorDamages":
                        {
                            string RemediesorDamages = Convert.ToString(objSettings.RemediesorDamages);
                            XDocument RemediesorDamagesXmlDoc = new XDocument();
                            RemediesorDamages = HttpUtility.HtmlEncode(RemediesorDamages);
                            RemediesorDamages = RemediesorDamages.Replace("&lt;", "<").Replace("&gt;", ">");

                            RemediesorDamagesXmlDoc = XDocument.Parse(RemediesorDamages);
                            var RemediesorDamagesQuery = from x in RemediesorDamagesXmlDoc.Descendants("Remedies")
                                                         where x.Element("Remedy").Value.Trim().ToLower() == oldstandardlookupvalue.Trim().ToLower()
                                                         select x;
                            foreach (XElement Item in RemediesorDamagesQuery)
                            {
                                createdby = Item.Element("CreatedBy").Value;
                                Modified = Item.Element("Modified").Value;
                            }
                            RemediesorDamages = RemediesorDamages.Replace(
                                "<Remedies><Remedy>" + HttpUtility.HtmlEncode(oldstandardlookupvalue) + "</Remedy><CreatedBy>" + createdby + "</CreatedBy><Modified>" + Modified + "</Modified></Remedies>",
                                 "<Remedies><Remedy>" + HttpUtility.HtmlEncode(EscapeAngleBrackets(newstandardlookupvalue)) + "</Remedy><CreatedBy>" + createdby + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></Remedies>");
                            RemediesorDamages = HttpUtility.HtmlDecode(RemediesorDamages);

                            objSettings.RemediesorDamages = RemediesorDamages;
                            break;
                        }

                    // Same steps on ClauseCategory, with ClauseCategories containers holding a
                    // ClauseCategory value.
                    case "ClauseCategory":
                        {
                            string ClauseCategory = Convert.ToString(objSettings.ClauseCategory);
                            XDocument ClauseCategoryXmlDoc = new XDocument();
                            ClauseCategory = HttpUtility.HtmlEncode(ClauseCategory);
                            ClauseCategory = ClauseCategory.Replace("&lt;", "<").Replace("&gt;", ">");

                            ClauseCategoryXmlDoc = XDocument.Parse(ClauseCategory);
                            var ClauseCategoryQuery = from x in ClauseCategoryXmlDoc.Descendants("ClauseCategories")
                                                      where x.Element("ClauseCategory").Value.Trim().ToLower() == oldstandardlookupvalue.Trim().ToLower()
                                                      select x;
                            foreach (XElement Item in ClauseCategoryQuery)
                            {
                                createdby = Item.Element("CreatedBy").Value;
                                Modified = Item.Element("Modified").Value;
                            }
                            ClauseCategory = ClauseCategory.Replace("<ClauseCategories><ClauseCategory>" + HttpUtility.HtmlEncode(oldstandardlookupvalue) + "</ClauseCategory><CreatedBy>" + createdby + "</CreatedBy><Modified>" + Modified +
                                "</Modified></ClauseCategories>", "<ClauseCategories><ClauseCategory>" + HttpUtility.HtmlEncode(EscapeAngleBrackets(newstandardlookupvalue)) + "</ClauseCategory><CreatedBy>" + createdby +
                                "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></ClauseCategories>");
                            ClauseCategory = HttpUtility.HtmlDecode(ClauseCategory);
                            objSettings.ClauseCategory = ClauseCategory;
                            break;
                        }

                    // An unknown oLookupType changes no list, yet the stamping and save below
                    // still run.
                    default: break;
                }
                // Runs on every path through the switch. A rename that matched nothing still
                // records this user and time on the entity.
                objSettings.ModifiedBy = userName;
                objSettings.Modified = DateTime.UtcNow;

                // Writes the whole entity back. If this throws, the catch logs it and the edited
                // lists are not stored.
                UpdateSettings(accountID, objSettings);
            }

            catch (Exception ex)
            {
                // Creates the shared error logger on first need. The exception is logged at High
                // priority under the LookupValues module and then swallowed, so the caller cannot
                // tell the rename failed.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateStandardLookupValue", accountID, LogPriority.High.ToString(), ModuleType.LookupValues.ToString(), LogType.General.ToString(), oldstandardlookupvalue, newstandardlookupvalue, userName);
            }
        }

        /// <summary>
        /// Delete Standard Lookup Value
        /// </summary>
        /// <param name="accountID">accountID</param>
        /// <param name="standardlookupvalue">standardlookupvalue</param>
        /// <param name="userName">userName</param>
        /// <param name="oLookupType">oLookupType</param>
        /// <since>21-March-2018</since>

        public void DeleteStandardLookupValue(String accountID, String standardlookupvalue, string userName, string oLookupType)
        {
            // Removes one entry from the list chosen by oLookupType by replacing its exact stored
            // fragment with an empty string. Finding the entry and encoding follow the same steps
            // as UpdateStandardLookupValue.
            string createdby = "";
            string Modified = "";
            SettingsEntity objSettings = null;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // A null entity or an empty field throws on access or on parse. The catch logs it
                // and nothing is saved.
                objSettings = GetSettings(accountID);

                // Case labels are the same five names as the rename. Any other value falls to
                // default and removes nothing.
                switch (oLookupType)
                {
                    case "AreasofModification":
                        {
                            string AreasofModification = Convert.ToString(objSettings.AreasofModification);
                            XDocument AreasofModificationXmlDoc = new XDocument();
                            AreasofModification = HttpUtility.HtmlEncode(AreasofModification);
                            AreasofModification = AreasofModification.Replace("&lt;", "<").Replace("&gt;", ">");

                            AreasofModificationXmlDoc = XDocument.Parse(AreasofModification);
                            // Trimmed, lower-cased match on the value tag. A container without
                            // that tag makes Value throw.
                            var AreasofModificationQuery = from x in AreasofModificationXmlDoc.Descendants("AreasofModifications")
                                                           where x.Element("AreasofModification").Value.Trim().ToLower() == standardlookupvalue.Trim().ToLower()
                                                           select x;
                            // The last matching entry supplies CreatedBy and Modified. These must
                            // equal the stored text for the fragment below to be found.
                            foreach (XElement Item in AreasofModificationQuery)
                            {
                                createdby = Item.Element("CreatedBy").Value;
                                Modified = Item.Element("Modified").Value;
                            }
                            // Every copy of the exact fragment is removed. If standardlookupvalue
                            // differs from the stored name in case or spacing, nothing is removed
                            // and the string is kept as it was.
                            AreasofModification = AreasofModification.Replace("<AreasofModifications><AreasofModification>" + HttpUtility.HtmlEncode(standardlookupvalue) + "</AreasofModification><CreatedBy>" + createdby + "</CreatedBy><Modified>" + Modified +
                                "</Modified></AreasofModifications>", "");

                            // Undoes the encode step so the remaining entries are stored in their
                            // original form.
                            AreasofModification = HttpUtility.HtmlDecode(AreasofModification);

                            objSettings.AreasofModification = AreasofModification;
                            break;
                        }
                    // Same removal on SendNoticesfor, with SendNotices containers and SendNotice
                    // values.
                    case "SendNoticesfor":
                        {
                            string SendNoticesfor = Convert.ToString(objSettings.SendNoticesfor);

                            XDocument SendNoticeforXmlDoc = new XDocument();
                            SendNoticesfor = HttpUtility.HtmlEncode(SendNoticesfor);
                            SendNoticesfor = SendNoticesfor.Replace("&lt;", "<").Replace("&gt;", ">");

                            SendNoticeforXmlDoc = XDocument.Parse(SendNoticesfor);
                            var SendNoticeforQuery = from x in SendNoticeforXmlDoc.Descendants("SendNotices")
                                                     where x.Element("SendNotice").Value.Trim().ToLower() == standardlookupvalue.Trim().ToLower()
                                                     select x;
                            foreach (XElement Item in SendNoticeforQuery)
                            {
                                createdby = Item.Element("CreatedBy").Value;
                                Modified = Item.Element("Modified").Value;
                            }
                            SendNoticesfor = SendNoticesfor.Replace("<SendNotices><SendNotice>" + HttpUtility.HtmlEncode(standardlookupvalue) + "</SendNotice><CreatedBy>" + createdby + "</CreatedBy><Modified>" + Modified +
                                "</Modified></SendNotices>", "");

                            SendNoticesfor = HttpUtility.HtmlDecode(SendNoticesfor);

                            objSettings.SendNoticesfor = SendNoticesfor;
                            break;
                        }
                    // Same removal on ProcurementCategory, with ProcurementCategories containers
                    // and ProcurementCategory values.
                    case "ProcurementCategory":
                        {
                            string ProcurementCategory = Convert.ToString(objSettings.ProcurementCategory);
                            XDocument ProcurementCategoryXmlDoc = new XDocument();
                            ProcurementCategory = HttpUtility.HtmlEncode(ProcurementCategory);
                            ProcurementCategory = ProcurementCategory.Replace("&lt;", "<").Replace("&gt;", ">");

                            ProcurementCategoryXmlDoc = XDocument.Parse(ProcurementCategory);
                            var ProcurementCategoryQuery = from x in ProcurementCategoryXmlDoc.Descendants("ProcurementCategories")
                                                           where x.Element("ProcurementCategory").Value.Trim().ToLower() == standardlookupvalue.Trim().ToLower()
                                                           select x;
                            foreach (XElement Item in ProcurementCategoryQuery)
                            {
                                createdby = Item.Element("CreatedBy").Value;
                                Modified = Item.Element("Modified").Value;
                            }
                            ProcurementCategory = ProcurementCategory.Replace("<ProcurementCategories><ProcurementCategory>" + HttpUtility.HtmlEncode(standardlookupvalue) + "</ProcurementCategory><CreatedBy>" + createdby + "</CreatedBy><Modified>" + Modified +
                                "</Modified></ProcurementCategories>", "");
                            ProcurementCategory = HttpUtility.HtmlDecode(ProcurementCategory);
                            objSettings.ProcurementCategory = ProcurementCategory;
                            break;
                        }
                    // Same removal on RemediesorDamages, with Remedies containers and Remedy
                    // values.
                    case "RemediesorDamages":
                        {
                            string RemediesorDamages = Convert.ToString(objSettings.RemediesorDamages);
                            XDocument RemediesorDamagesXmlDoc = new XDocument();
                            RemediesorDamages = HttpUtility.HtmlEncode(RemediesorDamages);
                            RemediesorDamages = RemediesorDamages.Replace("&lt;", "<").Replace("&gt;", ">");

                            RemediesorDamagesXmlDoc = XDocument.Parse(RemediesorDamages);
                            var RemediesorDamagesQuery = from x in RemediesorDamagesXmlDoc.Descendants("Remedies")
                                                         where x.Element("Remedy").Value.Trim().ToLower() == standardlookupvalue.Trim().ToLower()
                                                         select x;
                            foreach (XElement Item in RemediesorDamagesQuery)
                            {
                                createdby = Item.Element("CreatedBy").Value;
                                Modified = Item.Element("Modified").Value;
                            }
                            RemediesorDamages = RemediesorDamages.Replace(
                                "<Remedies><Remedy>" + HttpUtility.HtmlEncode(standardlookupvalue) + "</Remedy><CreatedBy>" + createdby + "</CreatedBy><Modified>" + Modified + "</Modified></Remedies>",
                                 "");
                            RemediesorDamages = HttpUtility.HtmlDecode(RemediesorDamages);

                            objSettings.RemediesorDamages = RemediesorDamages;
                            break;
                        }
                    // Same removal on ClauseCategory, with ClauseCategories containers and
                    // ClauseCategory values.
                    case "ClauseCategory":
                        {
                            string ClauseCategory = Convert.ToString(objSettings.ClauseCategory);
                            XDocument ClauseCategoryXmlDoc = new XDocument();
                            ClauseCategory = HttpUtility.HtmlEncode(ClauseCategory);
                            ClauseCategory = ClauseCategory.Replace("&lt;", "<").Replace("&gt;", ">");

                            ClauseCategoryXmlDoc = XDocument.Parse(ClauseCategory);
                            var ClauseCategoryQuery = from x in ClauseCategoryXmlDoc.Descendants("ClauseCategories")
                                                      where x.Element("ClauseCategory").Value.Trim().ToLower() == standardlookupvalue.Trim().ToLower()
                                                      select x;
                            foreach (XElement Item in ClauseCategoryQuery)
                            {
                                createdby = Item.Element("CreatedBy").Value;
                                Modified = Item.Element("Modified").Value;
                            }
                            ClauseCategory = ClauseCategory.Replace("<ClauseCategories><ClauseCategory>" + HttpUtility.HtmlEncode(standardlookupvalue) + "</ClauseCategory><CreatedBy>" + createdby + "</CreatedBy><Modified>" + Modified +
                                "</Modified></ClauseCategories>", "");
                            ClauseCategory = HttpUtility.HtmlDecode(ClauseCategory);
                            objSettings.ClauseCategory = ClauseCategory;
                            break;
                        }
                    // An unknown type removes nothing, but the entity is still stamped and saved
                    // below.
                    default: break;
                }



                // As in the rename, stamps and saves even when no fragment was removed.
                objSettings.ModifiedBy = userName;
                objSettings.Modified = DateTime.UtcNow;

                UpdateSettings(accountID, objSettings);
            }

            catch (Exception ex)
            {
                // Logs at High priority under LookupValues with the value and user, then swallows
                // the error. The caller gets no sign that the delete failed.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : DeleteStandardLookupValue", accountID, LogPriority.High.ToString(), ModuleType.LookupValues.ToString(), LogType.General.ToString(), standardlookupvalue, userName);
            }
        }

        /// <summary>
        /// Check lookuptype is exist
        /// </summary>
        /// <param name="accountID">accountID</param>
        /// <param name="oldstandardlookupvalue">oldstandardlookupvalue</param>
        /// <param name="newstandardlookupvalue">newstandardlookupvalue</param>
        /// <param name="oLookupType">oLookupType</param>
        /// <since>23-March-2018</since>
        public bool CheckStandardLookupValueExist(String accountID, String oldstandardlookupvalue, String newstandardlookupvalue, string oLookupType)
        {
            // Returns true only when newstandardlookupvalue already names an entry in the chosen
            // list, ignoring case and outer whitespace. False covers no clash, an unchanged value,
            // an unknown type, an empty list and any error.
            SettingsEntity objSettings = null; bool isLookupExist = false;
            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                // Settings are read fresh on each call, so the answer reflects the stored lists at
                // this moment.
                objSettings = GetSettings(accountID);
                string xmltag = string.Empty; string strLookupType = string.Empty; string lookupSource = string.Empty;

                // Ordinal comparison. An unchanged value skips the search and returns false. A
                // case-only change such as "Net" to "net" is still searched and finds "Net"
                // itself, so it returns true.
                if (oldstandardlookupvalue != newstandardlookupvalue)
                {

                    // Only records which field, container tag and value tag to search. These
                    // mirror the tags used by the update and delete paths.
                    switch (oLookupType)
                    {
                        case "AreasofModification":
                            {

                                lookupSource = Convert.ToString(objSettings.AreasofModification);
                                xmltag = "AreasofModifications";
                                strLookupType = "AreasofModification";
                            }
                            break;
                        case "SendNoticesfor":
                            {

                                lookupSource = Convert.ToString(objSettings.SendNoticesfor);
                                xmltag = "SendNotices";
                                strLookupType = "SendNotice";

                            }
                            break;
                        case "ProcurementCategory":
                            {

                                lookupSource = Convert.ToString(objSettings.ProcurementCategory);
                                xmltag = "ProcurementCategories";
                                strLookupType = "ProcurementCategory";
                            
                            }
                            break;
                        case "RemediesorDamages":
                            {

                                lookupSource = Convert.ToString(objSettings.RemediesorDamages);
                                xmltag = "Remedies";
                                strLookupType = "Remedy";
                              
                            }
                            break;
                        case "ClauseCategory":
                                {

                                    lookupSource = Convert.ToString(objSettings.ClauseCategory);
                                    xmltag = "ClauseCategories";
                                    strLookupType = "ClauseCategory";
                                    
                                }
                                break;

                    }
                    // An unknown type or an empty field leaves lookupSource empty, so false is
                    // returned without parsing.
                    if (!string.IsNullOrEmpty(lookupSource))
                    {
                        XDocument xmlDoc = new XDocument();
                        // Same encode-then-restore-tags step as the update path, so an ampersand
                        // in a stored value does not break the parse.
                        lookupSource = HttpUtility.HtmlEncode(lookupSource);
                        lookupSource = lookupSource.Replace("&lt;", "<").Replace("&gt;", ">");
                        xmlDoc = XDocument.Parse(lookupSource);
                        // A container lacking the value tag makes Value throw. The catch logs it
                        // and false is returned.
                        var query = from x in xmlDoc.Descendants(xmltag)
                                    where x.Element(strLookupType).Value.Trim().ToLower() == newstandardlookupvalue.Trim().ToLower()
                                    select x;

                        // Count enumerates the matches. Any number above zero marks the new name
                        // as already taken.
                        if (query.Count() > 0)
                        {
                            isLookupExist = true;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Logs at High priority with both values. isLookupExist stays false, so an error
                // reads as no clash.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : CheckStandardLookupValueExist", accountID, LogPriority.High.ToString(), ModuleType.LookupValues.ToString(), LogType.General.ToString(), oldstandardlookupvalue, newstandardlookupvalue);
            }
            return isLookupExist;
        }
        #endregion


        #region Public Methods (Unit Type)
        /// <summary>
        /// Get the Unit Types
        /// </summary>
        /// <param name="accountID">The ID of the account from which the unit types will be fetched.</param>
        /// <returns>List of unit types</returns>
        /// <since>1-Jan-2018</since>
        public List<LookupType> GetUnitTypes(string accountID)
        {
            // UnitTypes stays null when the field is empty or an error occurs, so callers get null
            // rather than an empty list.
            SettingsEntity objSettings = null;
            List<LookupType> UnitTypes = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                objSettings = GetSettings(accountID);
                // Convert.ToString gives "" for a null field, which skips parsing and leaves the
                // result null.
                string xmlstrng = Convert.ToString(objSettings.UnitTypes);
                if (!string.IsNullOrEmpty(xmlstrng))
                {
                    // Every ampersand becomes "&amp;", so "Kg&Lbs" parses. Text already holding an
                    // entity such as "&lt;" is read back as those four literal characters. Tags
                    // are left as they are, unlike the HtmlEncode path used by the writers.
                    xmlstrng = xmlstrng.Replace("&", "&amp;");
                    XDocument doc = XDocument.Parse(xmlstrng);
                    // A document always has a root after a successful parse of an element, so this
                    // mainly guards the projection below.
                    if (doc.Root != null)
                    {
                        // Reads only UnitTypes elements directly under the root. A missing
                        // UnitType or CreatedBy yields null, but a missing or unparseable Modified
                        // throws on the DateTime cast, so one bad entry makes the whole call log
                        // and return null. The projection is passed with the key name "TypeName"
                        // to OrderByHelper.OrderBy and then materialised with ToList.
                        UnitTypes = OrderByHelper.OrderBy(doc.Root.Elements("UnitTypes").Select(r => new LookupType
                        {
                            TypeName = (string)r.Element("UnitType"),
                            CreatedBy = (string)r.Element("CreatedBy"),
                            Modified = (DateTime)r.Element("Modified")
                        }), "TypeName").ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                // Logged under the UnitTypes module at High priority. The caller receives null.
                objErrorLog.LogError(ex, "LookupValuesManager : GetUnitTypes", accountID, LogPriority.High.ToString(), ModuleType.UnitTypes.ToString(), LogType.General.ToString());

            }
            return UnitTypes;
        }
        /// <summary>
        /// Add the Unit Type
        /// </summary>
        /// <param name="accountID">accountID</param>
        /// <param name="UnitType">UnitType</param> 
        /// <param name="userName">userName</param>
        /// <since>21-March-2018</since>
        public void AddUnitType(string accountID, string UnitType, string userName)
        {
            // Appends a unit type to the settings XML with the caller as CreatedBy and the current
            // UTC time as Modified. No duplicate check is made here.
            SettingsEntity objSettings = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                objSettings = GetSettings(accountID);

                // A null field becomes "", which takes the branch that builds a new document.
                string UnitTypes = Convert.ToString(objSettings.UnitTypes);
                // The entry is inserted just before the closing Setting tag, so the stored string
                // must end its root with "</Setting>", and every occurrence of that tag gets a
                // copy. Only angle brackets are escaped. Ampersands stay raw and are handled by
                // the readers.
                if (!string.IsNullOrEmpty(UnitTypes))
                {
                    // Modified is written in XML date form, so GetUnitTypes can parse it back.
                    UnitTypes = UnitTypes.Replace("</Setting>", "<UnitTypes><UnitType>" + EscapeAngleBrackets(UnitType) + "</UnitType><CreatedBy>" + EscapeAngleBrackets(userName) + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></UnitTypes></Setting>");
                }
                else
                {
                    // First unit type: builds a Setting root holding the one entry, in the shape
                    // GetUnitTypes parses.
                    UnitTypes = "<Setting><UnitTypes><UnitType>" + EscapeAngleBrackets(UnitType) + "</UnitType><CreatedBy>" + EscapeAngleBrackets(userName) + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></UnitTypes></Setting>";
                }

                // The new XML, user and time are set together and saved below in one
                // UpdateSettings call.
                objSettings.UnitTypes = UnitTypes;
                objSettings.ModifiedBy = userName;
                objSettings.Modified = DateTime.UtcNow;

                UpdateSettings(accountID, objSettings);

            }

            catch (Exception ex)
            {
                // Logged under UnitTypes with the name and user. The caller cannot tell the add
                // failed.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : AddUnitType", accountID, LogPriority.High.ToString(), ModuleType.UnitTypes.ToString(), LogType.General.ToString(), UnitType, userName);
            }
        }
        /// <summary>
        /// Update Unit Type
        /// </summary>
        /// <param name="accountID">accountID</param>
        /// <param name="oldUnitType">oldUnitType</param>
        /// <param name="newUnitType">newUnitType</param>
        /// <param name="userName">userName</param>
        /// <since>21-March-2018</since>
        public void UpdateUnitType(String accountID, String oldUnitType, String newUnitType, string userName)
        {
            // Renames a unit type in the settings XML, then in the products that use it. The
            // settings part follows the same encode, find, replace and decode steps as
            // UpdateStandardLookupValue.
            string createdby = "";
            string Modified = "";
            SettingsEntity objSettings = null;
            IEnumerable<ProductsEntity> objProductList = null;

            try
            {
                if (objTableStorage == null)
                {
                    objTableStorage = new TableStorageHandler();
                }
                objSettings = GetSettings(accountID);
                // A null or empty field becomes "", which XDocument.Parse rejects, so the call
                // logs and changes nothing.
                string UnitTypes = Convert.ToString(objSettings.UnitTypes);
                XDocument UnitTypesXmlDoc = new XDocument();
                UnitTypes = HttpUtility.HtmlEncode(UnitTypes);
                UnitTypes = UnitTypes.Replace("&lt;", "<").Replace("&gt;", ">");

                UnitTypesXmlDoc = XDocument.Parse(UnitTypes);
                // Matched on trimmed, lower-cased text. The last match supplies CreatedBy and
                // Modified for the exact fragment below.
                var UnitTypesQuery = from x in UnitTypesXmlDoc.Descendants("UnitTypes")
                                     where x.Element("UnitType").Value.Trim().ToLower() == oldUnitType.Trim().ToLower()
                                     select x;
                foreach (XElement Item in UnitTypesQuery)
                {
                    createdby = Item.Element("CreatedBy").Value;
                    Modified = Item.Element("Modified").Value;
                }
                // Swaps the exact stored fragment for one with the new name, the same CreatedBy
                // and a round-trip timestamp that GetUnitTypes can cast back to DateTime.
                // oldUnitType must equal the stored text exactly, case included, for the fragment
                // to be found.
                UnitTypes = UnitTypes.Replace("<UnitTypes><UnitType>" + HttpUtility.HtmlEncode(oldUnitType) + "</UnitType><CreatedBy>" + createdby + "</CreatedBy><Modified>" + Modified + "</Modified></UnitTypes>",
                                "<UnitTypes><UnitType>" + HttpUtility.HtmlEncode(EscapeAngleBrackets(newUnitType)) + "</UnitType><CreatedBy>" + createdby + "</CreatedBy><Modified>" + DateTime.UtcNow.ToString("o") + "</Modified></UnitTypes>");

                // Restores the stored escaping. An escaped "<" in the new name stays as "&lt;".
                UnitTypes = HttpUtility.HtmlDecode(UnitTypes);

                // Stamped even when no fragment was replaced.
                objSettings.UnitTypes = UnitTypes;
                objSettings.ModifiedBy = userName;
                objSettings.Modified = DateTime.UtcNow;

                // Settings are saved before any product is touched. If the product loop throws,
                // settings keep the new name while products not yet reached keep the old one.
                UpdateSettings(accountID, objSettings);

                //Update product units
                objProductList = objGeneral.GetProducts(accountID).OrderBy(x => x.ProductName);
                // Only products whose whole Units value equals the old name are selected, using
                // an ordinal, case-sensitive comparison.
                // ToList fixes the set before any product is updated.
                objProductList = objProductList.Where(x => string.Equals(x.Units, oldUnitType, StringComparison.Ordinal)).ToList();
                // Each product gets the raw new name, not the escaped form written to settings,
                // and is saved one at a time under its RowKey.
                foreach (var productItem in objProductList)
                {
                    string productID = productItem.RowKey;
                    productItem.Units = newUnitType;
                    objGeneral.UpdateProduct(accountID, productID, productItem);
                }

            }

            catch (Exception ex)
            {
                // Logged under UnitTypes with both names and the user, then swallowed.
                if (objErrorLog == null)
                {
                    objErrorLog = new eContracts365ErrorLog();
                }
                objErrorLog.LogError(ex, "LookupValuesManager : UpdateUnitType", accountID, LogPriority.High.ToString(), ModuleType.UnitTypes.ToString(), LogType.General.ToString(), oldUnitType, newUnitType, userName);
            }
        }

        /// <summary>
        /// Replaces only &lt; and &gt; with entities, so a name can sit inside an element without
        /// opening a tag; for example "a&lt;b&gt;" becomes "a&amp;lt;b&amp;gt;". Null and empty
        /// input are returned unchanged, and ampersands are left for the readers to escape.
        /// </summary>
        private static string EscapeAngleBrackets(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            return value.Replace("<", "&lt;").Replace(">", "&gt;");
        }

        #endregion
    }
}
